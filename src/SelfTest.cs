/*
 * Runs one unattended patch pass and reports the outcome through an exit code. It fetches the
 * manifest, diffs it, applies the needed files, then diffs again, logging each stage to
 * launcher.log. Patcher is driven synchronously, with no progress callback and no cancellation.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace LongerLauncher_velbetro
{
    // 배포 판단용 무인 검증: 매니페스트 가져오기 → diff → 다운로드·적용 → 다시 diff →
    // 결과를 launcher.log 에 기록하고 종료 코드로 보고.
    public static class SelfTest
    {
        /// <summary>
        /// Returns 0 only when the second diff is empty, and 1 when files remain or any exception
        /// is thrown.
        /// </summary>
        public static int Run(LauncherConfig cfg)
        {
            string log = Path.Combine(LauncherConfig.Root, "launcher.log");
            // The logger swallows its own errors, so a failed log write cannot change the exit
            // code.
            Action<string> L = s => { try { Directory.CreateDirectory(LauncherConfig.Root);
                File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss ") + "[selftest] " + s + Environment.NewLine); } catch {} };
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
                {
                    var patcher = new Patcher(cfg, http);
                    var manifest = patcher.FetchManifestAsync(CancellationToken.None).GetAwaiter().GetResult();
                    var need = patcher.Diff(manifest, null);
                    L("manifest v" + manifest.Version + " files " + manifest.Files.Length + " need " + need.Count);
                    patcher.ApplyAsync(manifest, need, null, CancellationToken.None).GetAwaiter().GetResult();
                    // A second diff checks the result instead of trusting ApplyAsync; the exe
                    // check is only logged and does not affect the return value.
                    var after = patcher.Diff(manifest, null);
                    L("after apply need " + after.Count + " exe " + File.Exists(Path.Combine(LauncherConfig.GameDir, manifest.Exe)));
                    return after.Count == 0 ? 0 : 1;
                }
            }
            catch (Exception ex) { L("FAIL " + ex); return 1; }
        }
    }
}
