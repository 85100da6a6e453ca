using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LongerLauncher_velbetro
{
    // longer://launch?ticket=pid.sig&region=kr — the website's "Play" button. Ticket is opaque to
    // the launcher: we validate the shape and hand the whole string to the game as -launchTicket.
    // Registered under HKCU (no admin), so the installed exe works both as a normal entry point
    // AND as URL-scheme handler. A ticket can be saved as pending and consumed once later.
    public class LaunchRequest
    {
        public string Ticket;
        public string Region;   // "kr" | "us"

        /// <summary>
        /// The first part is 8 to 400 characters of letters, digits, '_' or '-'. After the dot come
        /// exactly 64 lowercase hex characters. Uppercase hex is rejected. The pattern admits no
        /// space, so GameArgs can pass the ticket unquoted.
        /// </summary>
        static readonly Regex TicketRe = new Regex(@"^[A-Za-z0-9_\-]{8,400}\.[0-9a-f]{64}$");
        static string PendingPath { get { return Path.Combine(LauncherConfig.Root, "pending_launch.txt"); } }

        // Scheme URL arrives as its own arg.
        public static LaunchRequest FromArgs(string[] args)
        {
            foreach (var a in args)
                if (a != null && a.StartsWith("longer://", StringComparison.OrdinalIgnoreCase)) return Parse(a);
            return null;
        }

        public static LaunchRequest Parse(string url)
        {
            try
            {
                var u = new Uri(url);
                string ticket = null, region = "kr";
                foreach (var kv in u.Query.TrimStart('?').Split('&'))
                {
                    var i = kv.IndexOf('=');
                    // This skips pairs with no '=' and pairs with an empty key. Keys are
                    // case-sensitive, and a repeated key keeps its last value.
                    if (i <= 0) continue;
                    var key = kv.Substring(0, i); var val = Uri.UnescapeDataString(kv.Substring(i + 1));
                    if (key == "ticket") ticket = val;
                    else if (key == "region") region = val;
                }
                if (ticket == null || !TicketRe.IsMatch(ticket)) return null;
                // An unknown region falls back to kr instead of rejecting the request.
                if (region != "kr" && region != "us") region = "kr";
                return new LaunchRequest { Ticket = ticket, Region = region };
            }
            catch { return null; }
        }

        public void SavePending()
        {
            // Region is not escaped because Parse only ever produces kr or us.
            try { File.WriteAllText(PendingPath, "longer://launch?region=" + Region + "&ticket=" + Uri.EscapeDataString(Ticket)); }
            catch { /* write failed -- user just launches again */ }
        }

        // Consume-once. Returns the request if one was pending (and still parses), else null.
        public static LaunchRequest TakePending()
        {
            try
            {
                if (!File.Exists(PendingPath)) return null;
                var s = File.ReadAllText(PendingPath);
                // The file is deleted before parsing, so a corrupt pending file is consumed once
                // and never retried.
                File.Delete(PendingPath);
                return Parse(s);
            }
            catch { return null; }
        }

        public string GameArgs { get { return "-launchTicket " + Ticket + " -launchRegion " + Region; } }

        // HKCU-only, no admin, and re-asserted on each call so a reinstall into a new Root heals it.
        // Test roots and non-installed copies skip it.
        public static void RegisterProtocol()
        {
            if (LauncherConfig.IsTestRoot || !Installer.IsInstalledCopy) return;
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\longer"))
                {
                    k.SetValue("", "URL:Longer Protocol");
                    k.SetValue("URL Protocol", "");
                    using (var i = k.CreateSubKey(@"DefaultIcon")) i.SetValue("", "\"" + Installer.InstalledExe + "\",0");
                    // %1 is quoted so the whole URL reaches FromArgs as one arg.
                    using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", "\"" + Installer.InstalledExe + "\" \"%1\"");
                }
            }
            catch { /* no registry write = just no one-click launch, nothing else breaks */ }
        }
    }
}
