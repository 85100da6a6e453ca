/*
 * Supplies UI text, choosing Korean or English on each property read from the static En flag.
 * Program sets En from the region before any window is shown. Because nothing is cached, changing
 * En later affects only strings read afterwards. Title and WhatsNew return the same text in both
 * languages.
 */
namespace LongerLauncher_velbetro
{
    // 문자열. LauncherConfig의 region("kr" = KO, "us" = EN)에 따라 표시.
    public static class T
    {
        /// <summary>
        /// Shared mutable flag; the default false yields Korean.
        /// </summary>
        public static bool En;
        /// <summary>
        /// Both arguments are built before S runs, so the formatting methods format both languages
        /// and return one.
        /// </summary>
        static string S(string ko, string en) { return En ? en : ko; }

        public static string Title      { get { return "Longer"; } }
        public static string Notices    { get { return S("공지사항", "Notices"); } }
        public static string WhatsNew   { get { return "WHAT'S NEW"; } }
        public static string NoNotices  { get { return S("등록된 공지가 없습니다", "No notices yet"); } }
        public static string NoticeFail { get { return S("공지를 불러오지 못했습니다", "Could not load notices"); } }
        public static string Start      { get { return S("게임 시작", "Play"); } }
        public static string Exit       { get { return S("종료", "Exit"); } }
        public static string Retry     { get { return S("다시 시도", "Retry"); } }
        public static string Checking   { get { return S("버전 확인 중...", "Checking version..."); } }
        /// <summary>
        /// With En true, Verifying(3, 10) gives "Verifying files 3/10".
        /// </summary>
        public static string Verifying(int i, int n)                   { return S(string.Format("파일 확인 중 {0}/{1}", i, n), string.Format("Verifying files {0}/{1}", i, n)); }
        /// <summary>
        /// pct and mb are inserted as given, so the caller does the rounding and unit formatting;
        /// for example, Downloading(2, 5, 40, "12 MB") gives "Downloading 2/5 (40%, 12 MB)".
        /// </summary>
        public static string Downloading(int i, int n, int pct, string mb) { return S(string.Format("패치 받는 중 {0}/{1} ({2}%, {3})", i, n, pct, mb), string.Format("Downloading {0}/{1} ({2}%, {3})", i, n, pct, mb)); }
        /// <summary>
        /// The text already adds the "v" prefix, so the caller passes the bare version: "1.2" gives
        /// "Up to date (v1.2)".
        /// </summary>
        public static string UpToDate(string v) { return S("최신 버전입니다 (v" + v + ")", "Up to date (v" + v + ")"); }
        public static string Failed     { get { return S("패치 중에 문제가 발생했습니다.", "A problem occurred while patching."); } }
        public static string LauncherUpdate { get { return S("런처를 업데이트하는 중...", "Updating the launcher..."); } }
        public static string StartFail  { get { return S("게임을 실행하지 못했습니다.", "Could not start the game."); } }
        public static string Maintenance { get { return S("서버 점검 중입니다. 점검이 끝나면 게임을 시작할 수 있습니다.", "Servers are under maintenance. You can play once it is over."); } }
        /// <summary>
        /// Program shows this when another instance holds the mutex and no deep link was passed.
        /// </summary>
        public static string AlreadyRunning { get { return S("Longer 런처가 이미 실행 중입니다.", "The Longer launcher is already running."); } }
    }
}
