using System;
using System.IO;
using System.Runtime.Serialization;

namespace LongerLauncher_velbetro
{
    // Launcher's own settings — %LOCALAPPDATA%\Longer\launcher.json.
    [DataContract]
    public class LauncherConfig
    {
        [DataMember(Name = "patchUrl")] public string PatchUrl = "https://portal.example/patch/";
        // kr/us. When unset, Load picks it from the UI culture. Also drives the news API: KR and US notice tables are separate.
        [DataMember(Name = "region")] public string Region = "";
        public string NoticeApi { get {
            // Any region other than "us" uses the kr endpoint.
            return Region == "us" ? "https://us.portal.example/api/notices?limit=6&region=us"
                                  : "https://portal.example/api/notices?limit=6&region=kr"; } }
        public string NoticePage(int id) { return (Region == "us" ? "https://us.portal.example" : "https://portal.example") + "/notice/" + id; }

        // LONGER_LAUNCHER_ROOT overrides %LOCALAPPDATA%\Longer for this process only, so a test
        // install keeps its own launcher.json, game dir and records apart from the real install.
        // When the variable is not set, Root stays LocalAppData.
        public static string Root { get {
            var e = Environment.GetEnvironmentVariable("LONGER_LAUNCHER_ROOT");
            // An empty variable counts as unset, the same as in IsTestRoot.
            return string.IsNullOrEmpty(e) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Longer") : e; } }
        public static bool IsTestRoot { get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LONGER_LAUNCHER_ROOT")); } }
        public static string GameDir { get { return Path.Combine(Root, "Game"); } }
        static string FilePath { get { return Path.Combine(Root, "launcher.json"); } }

        public static LauncherConfig Load()
        {
            LauncherConfig c = null;
            try { if (File.Exists(FilePath)) c = Json.Read<LauncherConfig>(File.ReadAllBytes(FilePath)); }
            catch { c = null; }
            if (c == null) c = new LauncherConfig();
            // A file with "patchUrl" missing or empty still ends up with the built-in default.
            if (string.IsNullOrEmpty(c.PatchUrl)) c.PatchUrl = new LauncherConfig().PatchUrl;
            // The trailing slash lets relative paths be appended directly, e.g. ".../patch"
            // becomes ".../patch/".
            if (!c.PatchUrl.EndsWith("/")) c.PatchUrl += "/";
            // Only a Korean UI culture gives kr. Every other culture gives us.
            if (c.Region != "kr" && c.Region != "us") c.Region = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko" ? "kr" : "us";
            // Write a first copy so anyone hand-editing this file has a template (and sees the default).
            try { Directory.CreateDirectory(Root); if (!File.Exists(FilePath)) File.WriteAllBytes(FilePath, Json.Write(c)); }
            catch { /* read-only install dir etc -- keep defaults */ }
            return c;
        }
    }
}
