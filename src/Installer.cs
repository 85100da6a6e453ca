using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace LongerLauncher_velbetro
{
    // Lets the downloaded exe (anywhere: Downloads, portable use) install itself into
    // %LOCALAPPDATA%\Longer\LongerLauncher.exe (writable without admin) + desktop/start
    // shortcuts, then re-launch from there.
    public static class Installer
    {
        public const string ExeName = "LongerLauncher.exe";
        public static string InstalledExe { get { return Path.Combine(LauncherConfig.Root, ExeName); } }
        public static string CurrentExe { get { return Assembly.GetExecutingAssembly().Location; } }
        public static bool IsInstalledCopy { get { return string.Equals(Path.GetFullPath(CurrentExe), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase); } }

        // Returns true if this process launched an installed copy and must exit. False if
        // already installed (run normally) OR if installing failed (e.g. locked file).
        public static bool InstallAndRelaunchIfNeeded(string[] args)
        {
            // Compares full paths case-insensitively, so a relative or differently cased launch
            // path still counts as the installed copy and no second install is attempted.
            if (IsInstalledCopy) return false;
            try
            {
                Directory.CreateDirectory(LauncherConfig.Root);
                // Overwrite is true, so running a newer download over an existing install replaces
                // the installed exe.
                File.Copy(CurrentExe, InstalledExe, true);   // overwrite = free reinstall/repair path

                // A test root only gets the exe copy. The real desktop and Start menu shortcuts
                // are left pointing at the real install.
                if (!LauncherConfig.IsTestRoot)
                {
                    CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Longer.lnk"));
                    var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Longer");
                    Directory.CreateDirectory(startMenu);
                    CreateShortcut(Path.Combine(startMenu, "Longer.lnk"));
                }

                Process.Start(new ProcessStartInfo(InstalledExe, QuoteArgs(args)) { UseShellExecute = true, WorkingDirectory = LauncherConfig.Root });
                // The caller must exit on true. Otherwise the downloaded copy and the installed
                // copy both keep running.
                return true;
            }
            catch { return false; }   // fall back to running from wherever it was downloaded
        }

        // Quote-wrap each arg so paths-with-spaces survive the shell-execute round trip.
        static string QuoteArgs(string[] args)
        {
            var parts = new System.Collections.Generic.List<string>();
            // An arg that contains a double quote is dropped, not escaped, so it never reaches the
            // relaunched copy. A null args array yields an empty string.
            foreach (var a in args ?? new string[0])
                if (a != null && a.IndexOf('"') < 0) parts.Add("\"" + a + "\"");
            return string.Join(" ", parts);
        }

        // WSH COM late-bound (no extra assembly needed).
        static void CreateShortcut(string lnkPath)
        {
            try
            {
                var t = Type.GetTypeFromProgID("WScript.Shell");
                // This throws if WScript.Shell is not registered. The catch below then skips the
                // shortcut.
                var shell = Activator.CreateInstance(t);
                object s = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                Type st = s.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { InstalledExe });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, s, new object[] { LauncherConfig.Root });
                // ",0" selects the first icon resource embedded in the exe.
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, s, new object[] { InstalledExe + ",0" });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, s, new object[] { "Longer" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
            }
            catch { /* cosmetic only; ignore */ }
        }

        public static void CleanupOld()
        {
            try
            {
                // The .old file is left behind by ReplaceSelfAndRestart.
                string old = CurrentExe + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch { /* still in use; next launch retries */ }
        }

        // Windows won't overwrite a RUNNING exe, so move the current one to .old first
        // (allowed for a running exe — it keeps the file handle, just gets a new path),
        // drop the new exe into the original path. Next launch's CleanupOld deletes .old.
        public static void ReplaceSelfAndRestart(byte[] newExe)
        {
            string cur = CurrentExe, old = cur + ".old", tmp = cur + ".new";
            // The new bytes are written first, so a failed write leaves the running exe at its
            // path untouched.
            File.WriteAllBytes(tmp, newExe);
            // File.Move throws if the destination exists, so a leftover .old from an earlier
            // update is removed first.
            if (File.Exists(old)) File.Delete(old);
            File.Move(cur, old);
            File.Move(tmp, cur);

            var psi = new ProcessStartInfo(cur, "--wait")
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(cur),
            };
            // This does not exit. The caller has to end this process after the new one starts.
            Process.Start(psi);
        }

        public static Version CurrentVersion { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
    }
}
