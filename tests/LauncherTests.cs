/*
 * Exercises the launcher end to end against an in-process HTTP server. Each test instance points
 * LONGER_LAUNCHER_ROOT at a fresh temp folder, writes a launcher.json aimed at the local server
 * and loads the config; tests then put response bodies into the served map, which a background
 * thread answers by exact path or with 404. Publish gzips file texts under their sha256 and
 * returns a matching manifest that is neither served nor signed, so tests pass it straight to
 * Patcher or UpdateFromAsync. Until pumps the WinForms message loop while polling, which the
 * window test needs for its async handlers to run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LongerLauncher_velbetro;
using Xunit;

// LONGER_LAUNCHER_ROOT is one variable for the whole process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets a fresh root and a portal on 127.0.0.1 serving what the test puts under `served`.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Long enough for LaunchRequest.Parse to accept, unlike the short ticket tested below.
    /// </summary>
    const string Ticket = "player42.0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    const string Link = "longer://launch?ticket=" + Ticket + "&region=kr";
    /// <summary>
    /// A new folder per test instance, so files left by another test don't interfere.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "longer-test-" + Guid.NewGuid().ToString("N"));
    readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
    readonly HttpListener portal = new HttpListener();
    readonly HttpClient http = new HttpClient();
    readonly LauncherConfig cfg;

    public LauncherTests()
    {
        Environment.SetEnvironmentVariable("LONGER_LAUNCHER_ROOT", root);
        // Port 0 asks the system for a free port; the probe is stopped at once and the
        // HttpListener then takes that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        portal.Prefixes.Add(url);
        portal.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        Directory.CreateDirectory(root);
        // patchUrl has no trailing slash here; the settings test shows Load adds one.
        File.WriteAllText(ConfigPath, "{\"patchUrl\":\"" + url + "patch\",\"region\":\"kr\"}");
        cfg = LauncherConfig.Load();
    }

    public void Dispose()
    {
        portal.Close();
        Environment.SetEnvironmentVariable("LONGER_LAUNCHER_ROOT", null);
        try { Directory.Delete(root, true); } catch { }
    }

    string ConfigPath { get { return Path.Combine(root, "launcher.json"); } }

    /// <summary>
    /// Answers one request at a time until portal.Close makes GetContext throw, which ends the
    /// loop.
    /// </summary>
    void Serve()
    {
        try
        {
            while (true)
            {
                var c = portal.GetContext();
                byte[] body;
                // The lock guards served against tests writing to it during a lookup.
                lock (served) served.TryGetValue(c.Request.Url.AbsolutePath, out body);
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }
        catch { /* closed */ }
    }

    /// <summary>
    /// Paths are relative to /patch/, matching what Patcher.Url builds from the configured patch
    /// URL.
    /// </summary>
    void Serve(string path, string body) { lock (served) served["/patch/" + path] = Encoding.UTF8.GetBytes(body); }

    // Publishes files (path, text, path, text, ...) as the portal does: files/<sha256>.gz and a manifest.
    Manifest Publish(params string[] pathsAndTexts)
    {
        var files = new List<ManifestFile>();
        for (int i = 0; i < pathsAndTexts.Length; i += 2)
        {
            var bytes = Encoding.UTF8.GetBytes(pathsAndTexts[i + 1]);
            var f = new ManifestFile { Path = pathsAndTexts[i], Size = bytes.Length, Sha256 = Sha(bytes) };
            // Keyed by content hash, so identical texts share one entry.
            lock (served) served["/patch/files/" + f.Sha256 + ".gz"] = Gzip(bytes);
            files.Add(f);
        }
        // The first path doubles as the game executable, and the version is always "2".
        return new Manifest { Version = "2", Exe = pathsAndTexts[0], Files = files.ToArray() };
    }

    /// <summary>
    /// Same lowercase hex form as Patcher, so hashes compare equal.
    /// </summary>
    static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

    static byte[] Gzip(byte[] b)
    {
        var ms = new MemoryStream();
        using (var z = new GZipStream(ms, CompressionMode.Compress)) z.Write(b, 0, b.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// Fails after 60 seconds; DoEvents lets continuations posted to the WinForms context run on
    /// this thread.
    /// </summary>
    static void Until(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(60), "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void Install_CopiesItselfIntoTheRootAndTheInstalledCopyRegistersTheScheme()
    {
        var home = Path.Combine(root, "home");
        var installed = Path.Combine(home, ".local/share/Longer", Installer.ExeName);
        var command = Path.Combine(home, ".mono/registry/CurrentUser/software/classes/longer/shell/open/command/values.xml");
        // Runs the built launcher as a separate process with a link argument, HOME redirected into
        // the test root and the root variable removed, so it installs as a fresh user would.
        var psi = new ProcessStartInfo("mono", "\"" + typeof(Installer).Assembly.Location + "\" \"" + Link + "\"") { UseShellExecute = false };
        psi.EnvironmentVariables.Remove("LONGER_LAUNCHER_ROOT");
        psi.EnvironmentVariables["HOME"] = home;
        try
        {
            Process.Start(psi).WaitForExit();
            // Waits until the scheme's open command file names the copy installed under HOME.
            Until(() => File.Exists(command) && File.ReadAllText(command).Contains(installed));
        }
        finally { Process.Start("pkill", "-f " + home).WaitForExit(); }
    }

    [Fact]
    public void Settings_TemplateIsWrittenAndRegionPicksTheNotices()
    {
        // Without launcher.json, Load writes a template and uses its default patch URL.
        File.Delete(ConfigPath);
        Assert.Equal("https://portal.example/patch/", LauncherConfig.Load().PatchUrl);
        Assert.Contains("\"patchUrl\"", File.ReadAllText(ConfigPath));
        File.WriteAllText(ConfigPath, "{\"patchUrl\":\"https://portal.example/beta\",\"region\":\"us\"}");
        var c = LauncherConfig.Load();
        Assert.Equal("https://portal.example/beta/", c.PatchUrl);
        // Region us switches the notice page host as well as the patch settings.
        Assert.Equal("https://us.portal.example/notice/7", c.NoticePage(7));
    }

    [Fact]
    public void SelfTest_RefusesAManifestWithoutAValidSignature()
    {
        Serve("manifest.json", "{\"version\":\"2\",\"exe\":\"Longer.exe\",\"files\":[]}");
        // Served under the name derived from the manifest bytes, so verification fails on the
        // signature's length rather than on a missing file.
        Serve(Signature.SigName(served["/patch/manifest.json"]), Convert.ToBase64String(new byte[32]));
        // SelfTest reports failure as exit code 1 and a line in launcher.log.
        Assert.Equal(1, SelfTest.Run(cfg));
        Assert.Contains("[selftest] FAIL System.IO.InvalidDataException: manifest signature length", File.ReadAllText(Path.Combine(root, "launcher.log")));
    }

    [Fact]
    public async Task Patch_ListsWhatDiffersAndAppliesIt()
    {
        var m = Publish("Longer.exe", "game", "Data\\a.txt", "aaa");
        var p = new Patcher(cfg, http);
        // Nothing is installed yet, so both files are needed.
        Assert.Equal(2, p.Diff(m, null).Count);
        await p.ApplyAsync(m, p.Diff(m, null), null, CancellationToken.None);
        Assert.Equal("aaa", File.ReadAllText(Path.Combine(LauncherConfig.GameDir, "Data", "a.txt")));
        Assert.Empty(p.Diff(m, null));
        File.Delete(Path.Combine(root, "local_index.json"));   // no record: hashed, found good
        Assert.Empty(p.Diff(m, null));
        // Same length as "game" but a new write time, so the record no longer matches and hashing
        // flags only this file.
        File.WriteAllText(Path.Combine(LauncherConfig.GameDir, "Longer.exe"), "gamf");
        Assert.Equal("Longer.exe", p.Diff(m, null).Single().Path);
    }

    [Fact]
    public async Task Downloads_ThatDoNotMatchTheirSha256AreRefused()
    {
        var m = Publish("Longer.exe", "game");
        // Wrong content under the expected hash name, so the check after decompressing must reject
        // it.
        served["/patch/files/" + m.Files[0].Sha256 + ".gz"] = Gzip(Encoding.UTF8.GetBytes("evil"));
        Directory.CreateDirectory(LauncherConfig.GameDir);
        File.WriteAllText(Path.Combine(LauncherConfig.GameDir, "Longer.exe"), "old");
        var p = new Patcher(cfg, http);
        await Assert.ThrowsAsync<InvalidDataException>(() => p.ApplyAsync(m, p.Diff(m, null), null, CancellationToken.None));
        // Only the original file remains: the temporary files were deleted and the installed one
        // untouched.
        Assert.Equal(new[] { "Longer.exe" }, Directory.GetFiles(LauncherConfig.GameDir).Select(Path.GetFileName));
        Assert.Equal("old", File.ReadAllText(Path.Combine(LauncherConfig.GameDir, "Longer.exe")));

        Serve("new/LongerLauncher.exe", "launcher v9");
        // The hash given is the game file's, so the launcher bytes can't match it.
        var l = new ManifestLauncher { Version = "9.0", Url = "new/LongerLauncher.exe", Sha256 = m.Files[0].Sha256 };
        await Assert.ThrowsAsync<InvalidDataException>(() => p.FetchLauncherAsync(l, CancellationToken.None));
        l.Sha256 = Sha(Encoding.UTF8.GetBytes("launcher v9"));
        Assert.Equal("launcher v9", Encoding.UTF8.GetString(await p.FetchLauncherAsync(l, CancellationToken.None)));
    }

    [Fact]
    public void Link_GivesTheGameItsTicketAndAPendingOneIsTakenOnce()
    {
        Assert.Null(LaunchRequest.Parse("longer://launch?ticket=short.abc&region=kr"));
        var r = LaunchRequest.Parse(Link.Replace("kr", "us"));
        Assert.Equal("-launchTicket " + Ticket + " -launchRegion us", r.GameArgs);
        r.SavePending();
        Assert.Equal(r.GameArgs, LaunchRequest.TakePending().GameArgs);
        // A pending ticket is removed when taken, so a second take finds none.
        Assert.Null(LaunchRequest.TakePending());
    }

    [Fact]
    public void Window_EndsAtRetryWithoutASignatureAndStartsTheLinkedGameOnceUpToDateOutOfMaintenance()
    {
        // The form's async continuations need a WinForms context on this thread, pumped by Until.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // No signature file is served for this manifest, so Check ends at Retry.
        Serve("manifest.json", "{}");
        Serve("status.json", "{\"maintenance\":true,\"message\":\"점검\",\"messageEn\":\"down\"}");
        // The script writes its arguments to args.txt in its working directory.
        var m = Publish("game.sh", "#!/bin/sh\necho \"$@\" > args.txt\n");
        var game = Path.Combine(LauncherConfig.GameDir, "game.sh");
        var args = Path.Combine(LauncherConfig.GameDir, "args.txt");
        using (var form = new MainForm(cfg, LaunchRequest.Parse(Link)))
        {
            var retry = form.Controls.OfType<Button>().Single(b => b.Text == T.Retry);
            var play = form.Controls.OfType<Button>().Single(b => b.Text == T.Start);
            Func<string, bool> shows = s => form.Controls.Cast<Control>().Any(c => c.Text == s);
            form.Show();
            Until(() => retry.Visible);
            Assert.True(shows(T.Failed) && shows(T.Maintenance + " 점검"));
            Until(() => form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Any(i => i.Text == T.NoticeFail));

            // Applies the unsigned manifest directly through UpdateFromAsync to install the files.
            var update = form.UpdateFromAsync(m);
            Until(() => update.IsCompleted);
            // Maintenance is still on, so Play stays off and the link request is held.
            Assert.True(shows(T.UpToDate("2")) && !play.Enabled && File.Exists(game));
            // The downloaded script needs execute permission before the launcher can start it.
            Process.Start("chmod", "+x " + game).WaitForExit();

            Serve("status.json", "{\"maintenance\":false}");
            // Retry re-reads status, now out of maintenance, but fails again on the signature and
            // clears manifest.
            retry.PerformClick();
            Until(() => retry.Visible);
            update = form.UpdateFromAsync(m);
            // With maintenance off, setting manifest lets UpdatePlay start the held request; the
            // trailing newline shows the script finished writing.
            Until(() => update.IsCompleted && File.Exists(args) && File.ReadAllText(args).EndsWith("\n"));
            Assert.True(play.Enabled && !shows(T.Maintenance + " 점검"));
        }
        // The original link's region kr reaches the game, as the request was used only once.
        Assert.Equal("-launchTicket " + Ticket + " -launchRegion kr", File.ReadAllText(args).Trim());
    }
}
