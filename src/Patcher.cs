/*
 * Compares a signed manifest against the game folder and brings the folder up to date file by
 * file. FetchManifestAsync verifies the signature before parsing; Diff walks every listed file,
 * trusting an index record whose size, write time and hash still match, hashing the rest;
 * ApplyAsync downloads each needed file by its sha256 name, checks it and moves it into place.
 * Diff and ApplyAsync share state only through the index file, which both load and save, so they
 * must run in that order and not at once. Progress is reported as a percentage plus a status line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace LongerLauncher_velbetro
{
    // 패치: 서명된 manifest.json → 바뀐 파일 찾기(Diff) → files/<sha256>.gz 받아서 적용.
    // 설치된 파일 기록은 Root\local_index.json (크기·수정 시각이 같으면 다시 해시하지 않음).
    // 진행 상황은 (퍼센트, 상태 문구)로 보고.
    public class Patcher
    {
        readonly LauncherConfig cfg;
        readonly HttpClient http;
        /// <summary>
        /// Computed on each access, so it follows the current LauncherConfig.Root.
        /// </summary>
        static string IndexPath { get { return Path.Combine(LauncherConfig.Root, "local_index.json"); } }

        public Patcher(LauncherConfig cfg, HttpClient http) { this.cfg = cfg; this.http = http; }

        // PatchUrl 기준 상대 주소 또는 절대 주소.
        public string Url(string path) { return new Uri(new Uri(cfg.PatchUrl), path).ToString(); }

        // 서명이 없거나 틀리면 예외 — 매니페스트 없음.
        public async Task<Manifest> FetchManifestAsync(CancellationToken ct)
        {
            // The signature is checked on the raw bytes before parsing, so nothing from an
            // unverified body is read.
            var body = await GetBytesAsync(Url("manifest.json"), ct);
            Signature.Verify(body, await GetBytesAsync(Url(Signature.SigName(body)), ct));
            return Json.Read<Manifest>(body);
        }

        // 런처 자체 업데이트: sha256 이 맞을 때만 바이트를 돌려준다.
        public async Task<byte[]> FetchLauncherAsync(ManifestLauncher l, CancellationToken ct)
        {
            // Going through Url, l.Url may be relative to the patch URL or absolute.
            var bytes = await GetBytesAsync(Url(l.Url), ct);
            // Compared as lowercase hex from Hex, so the manifest's Sha256 must be lowercase to
            // match.
            using (var sha = SHA256.Create())
                if (Hex(sha.ComputeHash(bytes)) != l.Sha256) throw new InvalidDataException("launcher sha256 mismatch");
            return bytes;
        }

        async Task<byte[]> GetBytesAsync(string url, CancellationToken ct)
        {
            using (var r = await http.GetAsync(url, ct))
            {
                // A non-success status throws here, which Check turns into the Retry state.
                r.EnsureSuccessStatusCode();
                return await r.Content.ReadAsByteArrayAsync();
            }
        }

        /// <summary>
        /// Returns the manifest entries whose local copy is missing or differs; files on disk that
        /// the manifest doesn't list are ignored. A file that hashes correctly but had no matching
        /// record gets one, so the next run takes the fast path.
        /// </summary>
        public List<ManifestFile> Diff(Manifest m, IProgress<Tuple<int, string>> progress)
        {
            string version;
            // The stored version is written back unchanged; only ApplyAsync moves it to a new
            // version.
            var index = LoadIndex(out version);
            var need = new List<ManifestFile>();
            for (int i = 0; i < m.Files.Length; i++)
            {
                var f = m.Files[i];
                // Percent counts files already done, e.g. file 3 of 4 reports 2*100/4 = 50; an
                // empty Files array skips the loop, so there is no division by zero.
                if (progress != null) progress.Report(Tuple.Create(i * 100 / m.Files.Length, T.Verifying(i + 1, m.Files.Length)));
                var fi = new FileInfo(LocalPath(f.Path));
                LocalFile rec;
                // The recorded hash must equal the manifest's, so a record from an older version
                // fails even when size and time are unchanged.
                if (fi.Exists && index.TryGetValue(f.Path, out rec) && rec.Size == fi.Length
                    && rec.MTimeTicks == fi.LastWriteTimeUtc.Ticks && rec.Sha256 == f.Sha256) continue;
                // Size is compared first so a wrong-sized file is queued without being hashed.
                if (fi.Exists && fi.Length == f.Size && HashFile(fi.FullName) == f.Sha256) index[f.Path] = Record(f, fi);
                else need.Add(f);
            }
            // Saved even when nothing is needed, to keep records added above.
            SaveIndex(version, index);
            return need;
        }

        // 받은 파일은 옆에 풀고 크기·sha256 확인 후 제자리로 옮긴다. 틀리면 예외, 설치된 파일은 그대로.
        public async Task ApplyAsync(Manifest m, List<ManifestFile> need, IProgress<Tuple<int, string>> progress, CancellationToken ct)
        {
            string version;
            var index = LoadIndex(out version);
            // Progress is by compressed bytes over all needed files; Math.Max keeps the divisor at
            // least 1 for an empty list. E.g. 3 MB done of 12 MB reports 25.
            long total = Math.Max(1, need.Sum(f => f.Gz)), done = 0;
            var buf = new byte[81920];
            for (int i = 0; i < need.Count; i++)
            {
                var f = need[i];
                // Writing to .gz and .new beside the target means the installed file is replaced
                // only after all checks pass.
                string dst = LocalPath(f.Path), gz = dst + ".gz", tmp = dst + ".new";
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                try
                {
                    // ResponseHeadersRead lets the body stream through the 80 KB buffer instead of
                    // being buffered whole.
                    using (var r = await http.GetAsync(Url("files/" + f.Sha256 + ".gz"), HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        r.EnsureSuccessStatusCode();
                        using (var s = await r.Content.ReadAsStreamAsync())
                        using (var o = File.Create(gz))
                            for (int n; (n = await s.ReadAsync(buf, 0, buf.Length, ct)) > 0; )
                            {
                                o.Write(buf, 0, n);
                                done += n;
                                // Capped at 100 in case more bytes arrive than the manifest's Gz
                                // sizes add up to.
                                int pct = (int)Math.Min(100, done * 100 / total);
                                if (progress != null) progress.Report(Tuple.Create(pct, T.Downloading(i + 1, need.Count, pct,
                                    string.Format("{0:0.0}/{1:0.0} MB", done / 1048576.0, total / 1048576.0))));
                            }
                    }
                    using (var z = new GZipStream(File.OpenRead(gz), CompressionMode.Decompress))
                    using (var o = File.Create(tmp))
                        z.CopyTo(o);
                    // Size is checked before the hash so a truncated or oversized result fails
                    // without hashing.
                    if (new FileInfo(tmp).Length != f.Size || HashFile(tmp) != f.Sha256)
                        throw new InvalidDataException("sha256 mismatch: " + f.Path);
                    // File.Move here takes no overwrite flag, so the old file is deleted first.
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(tmp, dst);
                }
                finally { File.Delete(gz); File.Delete(tmp); }
                // Reached only after a successful move; the finally has already removed the
                // temporary files either way.
                index[f.Path] = Record(f, new FileInfo(dst));
                // Saved after each file under the old version, so an interrupted run keeps
                // finished files and the next Diff skips them.
                SaveIndex(version, index);
            }
            // The new version is recorded only after every needed file is applied.
            SaveIndex(m.Version, index);
        }

        /// <summary>
        /// Manifest paths use backslashes and are mapped to the local separator, e.g. Data\a.txt
        /// becomes Data/a.txt on Unix.
        /// </summary>
        static string LocalPath(string path) { return Path.Combine(LauncherConfig.GameDir, path.Replace('\\', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// Size and time come from the disk, the hash from the manifest; callers pass only files
        /// already checked against that hash.
        /// </summary>
        static LocalFile Record(ManifestFile f, FileInfo fi)
        {
            return new LocalFile { Path = f.Path, Size = fi.Length, MTimeTicks = fi.LastWriteTimeUtc.Ticks, Sha256 = f.Sha256 };
        }

        static Dictionary<string, LocalFile> LoadIndex(out string version)
        {
            version = null;
            var map = new Dictionary<string, LocalFile>();
            try
            {
                var idx = Json.Read<LocalIndex>(File.ReadAllBytes(IndexPath));
                version = idx.Version;
                // A duplicate path keeps the last record; a missing or unreadable index yields an
                // empty map and null version.
                foreach (var f in idx.Files) map[f.Path] = f;
            }
            catch { /* 기록 없음/깨짐 → 전부 해시 */ }
            return map;
        }

        static void SaveIndex(string version, Dictionary<string, LocalFile> map)
        {
            Directory.CreateDirectory(LauncherConfig.Root);
            File.WriteAllBytes(IndexPath, Json.Write(new LocalIndex { Version = version, Files = map.Values.ToArray() }));
        }

        static string HashFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var s = File.OpenRead(path))
                return Hex(sha.ComputeHash(s));
        }

        /// <summary>
        /// BitConverter gives dash-separated pairs; removing dashes and lowercasing turns bytes AB
        /// 01 into ab01.
        /// </summary>
        static string Hex(byte[] h) { return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant(); }
    }
}
