using System;
using System.Windows.Forms;

namespace LongerLauncher_velbetro
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // TLS 1.2 강제 (구형 .NET Fx 안전망). Tls13을 함께 강제하면 TLS 1.3이 없는 구형 Windows에서는 협상이 실패함
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;

            var cfg = LauncherConfig.Load();
            // Set before any T string is read. Only region "us" selects English, and every other
            // value falls back to Korean.
            T.En = cfg.Region == "us";

            // 진단 모드: 창 없이 패치 로직만 끝까지 돌리고 종료 코드로 결과 보고 (배포 판단용)
            if (Array.IndexOf(args, "--selftest") >= 0)
            {
                // Runs before install, relaunch and the mutex, so a self-test never shows UI. Exit
                // code 0 means nothing was left to patch.
                Environment.Exit(SelfTest.Run(cfg));
            }

            // 매 실행마다 자가 설치를 확인하고 필요하면 설치된 위치에서 재실행.
            if (Installer.InstallAndRelaunchIfNeeded(args)) return;

            Installer.CleanupOld();   // 남은 new/old 빌드 정리

            // longer:// 프로토콜 등록(사이트·Discord 딥링크)
            LaunchRequest.RegisterProtocol();
            var startupReq = LaunchRequest.FromArgs(args);

            // 중복 실행 방지: 이미 떠 있으면 deep-link를 저장하거나 안내 후 종료.
            // "--wait"(자가 재실행 신규 프로세스)면 이전 인스턴스가 mutex를 놓을 때까지 잠시 대기 —
            // 안 그러면 신규 인스턴스가 곧장 종료돼 UI가 없어짐.
            bool createdNew;
            using (var mutex = new System.Threading.Mutex(true, "Local\\LongerLauncher_velbetro", out createdNew))
            {
                if (!createdNew && Array.IndexOf(args, "--wait") >= 0)
                {
                    // Only a "--wait" relaunch waits, for at most 15 seconds. An abandoned mutex
                    // counts as acquired.
                    try { createdNew = mutex.WaitOne(15000); }
                    catch (System.Threading.AbandonedMutexException) { createdNew = true; }
                }

                if (!createdNew)
                {
                    if (startupReq != null) startupReq.SavePending();
                    else MessageBox.Show(T.AlreadyRunning, T.Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(cfg, startupReq));
                // Releasing is only valid from the thread that owns the mutex, so a failure here
                // is swallowed and disposal still runs.
                try { mutex.ReleaseMutex(); }
                catch { /* 해제 실패는 무시 */ }
            }
        }
    }
}
