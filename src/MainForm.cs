/*
 * Builds the launcher window in code and drives one patch-and-launch cycle. When the window is
 * shown it reads server status, fetches the signed manifest through Patcher, and either
 * self-updates the launcher or verifies and downloads the changed game files, reporting progress
 * to the bar and status label; notices load alongside. The manifest and inMaintenance fields
 * together gate Play in UpdatePlay, which also starts the game at once when a link request is
 * waiting. Two UI timers keep polling: one picks up tickets left by a second launcher, the other
 * re-reads maintenance status, and any failure in Check shows Retry and is appended to
 * launcher.log.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LongerLauncher_velbetro
{
    // 런처 창(디자이너 없이 코드로 배치): 공지 | WHAT'S NEW 배너, 서버 상태, 패치 진행, 게임 시작.
    public class MainForm : Form
    {
        readonly LauncherConfig cfg;
        /// <summary>
        /// Shared with Patcher, so the same client and timeout serve notice, status, manifest and
        /// file requests.
        /// </summary>
        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        readonly Patcher patcher;
        readonly ListView notices = new ListView { View = View.Details, HeaderStyle = ColumnHeaderStyle.None, FullRowSelect = true, MultiSelect = false };
        readonly PictureBox banner = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
        readonly Label maintenance = new Label { ForeColor = Color.Firebrick };
        readonly Label status = new Label();
        readonly ProgressBar bar = new ProgressBar();
        readonly Button retry = new Button { Text = T.Retry, Visible = false };
        readonly Button play = new Button { Text = T.Start, Enabled = false };
        Manifest manifest;          // 최신 상태가 된 매니페스트 (null = 아직 확인 전/실패)
        bool inMaintenance;
        readonly Font bold;
        LaunchRequest request;      // longer:// 링크 또는 두 번째 런처가 남긴 티켓 — 한 번만 사용

        public MainForm(LauncherConfig cfg, LaunchRequest startupReq)
        {
            this.cfg = cfg;
            request = startupReq;
            patcher = new Patcher(cfg, http);
            Text = T.Title;
            ClientSize = new Size(760, 460);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            // Derived from the form's default font and reused for the section headings and for
            // pinned notice rows.
            bold = new Font(Font, FontStyle.Bold);
            Place(new Label { Text = T.Notices, Font = bold }, 12, 12, 360, 20);
            Place(notices, 12, 36, 360, 296);
            notices.Columns.Add("", 270);
            notices.Columns.Add("", 80);
            notices.ItemActivate += (s, e) =>
            {
                // Rows added for the empty or failure messages carry no Tag, so the null check
                // below skips them and only real notices open a page.
                var id = notices.SelectedItems[0].Tag;
                // Tag holds the notice Id stored by LoadNoticesAsync; a failure to open the page
                // is ignored.
                try { if (id != null) Process.Start(cfg.NoticePage((int)id)); }
                catch { /* 브라우저 없음 */ }
            };
            Place(new Label { Text = T.WhatsNew, Font = bold }, 388, 12, 360, 20);
            Place(banner, 388, 36, 360, 296);
            Place(maintenance, 12, 340, 736, 20);
            Place(status, 12, 364, 736, 20);
            Place(bar, 12, 388, 736, 18);
            // Retry reruns the whole Check, which clears manifest first, so Play stays off until a
            // new run succeeds.
            Place(retry, 452, 420, 92, 28).Click += (s, e) => Check();
            Place(play, 552, 420, 92, 28).Click += (s, e) => StartGame();
            Place(new Button { Text = T.Exit }, 656, 420, 92, 28).Click += (s, e) => Close();

            // 두 번째 런처가 저장한 티켓(pending)은 주기적으로 가져가고, 점검 상태는 가끔 다시 읽는다.
            var pending = new System.Windows.Forms.Timer { Interval = 2000 };
            // A pending ticket replaces any current request; UpdatePlay starts the game right away
            // if files are current and maintenance is off, otherwise the request waits for a later
            // UpdatePlay.
            pending.Tick += (s, e) => { var r = LaunchRequest.TakePending(); if (r != null) { request = r; UpdatePlay(); } };
            pending.Start();
            var statusTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            // Re-reading status each minute lets a finished maintenance re-enable Play through
            // UpdatePlay without another patch run.
            statusTimer.Tick += async (s, e) => await LoadStatusAsync();
            statusTimer.Start();
            // Check is async void and not awaited, so notices load while the patch check is still
            // running.
            Shown += async (s, e) => { Check(); await LoadNoticesAsync(); };
        }

        /// <summary>
        /// Returns the control so callers can attach a Click handler in the same expression.
        /// </summary>
        Control Place(Control c, int x, int y, int w, int h)
        {
            c.SetBounds(x, y, w, h);
            Controls.Add(c);
            return c;
        }

        async Task LoadNoticesAsync()
        {
            notices.Items.Clear();
            try
            {
                var list = Json.Read<Notice[]>(await http.GetByteArrayAsync(cfg.NoticeApi));
                // Sorting on a bool puts pinned notices (true) first; the sort is stable, so
                // server order is kept within each group.
                foreach (var n in list.OrderByDescending(n => n.IsPinned))
                {
                    var item = notices.Items.Add(n.Title);
                    // Keeps the text before the first T, so an ISO timestamp shows only its date;
                    // a missing CreatedAt shows as empty.
                    item.SubItems.Add((n.CreatedAt ?? "").Split('T')[0]);
                    item.Tag = n.Id;
                    if (n.IsPinned) item.Font = bold;
                }
                // The message row has no Tag, so activating it opens nothing.
                if (list.Length == 0) notices.Items.Add(T.NoNotices);
            }
            catch { notices.Items.Add(T.NoticeFail); }
        }

        // 읽을 수 없는 상태 = 점검 아님.
        async Task LoadStatusAsync()
        {
            ServerStatus s = null;
            // Any fetch or parse failure leaves s null.
            try { s = Json.Read<ServerStatus>(await http.GetByteArrayAsync(patcher.Url("status.json"))); }
            catch { }
            // Recomputed on every call, so a status that later reads false clears an earlier true.
            inMaintenance = s != null && s.Maintenance;
            maintenance.Text = inMaintenance ? T.Maintenance + " " + (T.En ? s.MessageEn : s.Message) : "";
            UpdatePlay();
        }

        /// <summary>
        /// Exceptions are caught here because an async void method has no task for a caller to
        /// observe.
        /// </summary>
        async void Check()
        {
            retry.Visible = false;
            // Cleared first because LoadStatusAsync calls UpdatePlay before the new manifest is
            // ready; this keeps Play disabled during the check.
            manifest = null;
            status.Text = T.Checking;
            bar.Value = 0;
            try
            {
                await LoadStatusAsync();
                // A missing or bad signature throws from FetchManifestAsync, so an unverified
                // manifest never reaches UpdateFromAsync.
                await UpdateFromAsync(await patcher.FetchManifestAsync(CancellationToken.None));
            }
            catch (Exception ex)
            {
                status.Text = T.Failed;
                retry.Visible = true;
                // Logging is best effort: a failed write is ignored and the Retry state still
                // stands.
                try { File.AppendAllText(Path.Combine(LauncherConfig.Root, "launcher.log"), DateTime.Now.ToString("HH:mm:ss ") + ex + Environment.NewLine); }
                catch { }
            }
        }

        // 검증된 매니페스트로 나머지 전부: 런처 업데이트 → 배너 → 확인 → 받기 → 최신.
        public async Task UpdateFromAsync(Manifest m)
        {
            Version v;
            // Only a parseable version strictly greater than the running one triggers self-update,
            // compared numerically, e.g. 1.10 is newer than 1.2.
            if (m.Launcher != null && Version.TryParse(m.Launcher.Version, out v) && v > Installer.CurrentVersion)
            {
                status.Text = T.LauncherUpdate;
                Installer.ReplaceSelfAndRestart(await patcher.FetchLauncherAsync(m.Launcher, CancellationToken.None));
                // The form closes right after handing over the verified bytes, so no game patching
                // happens in this run.
                Close();
                return;
            }
            if (!string.IsNullOrEmpty(m.Banner)) banner.LoadAsync(patcher.Url(m.Banner));
            // Progress captures the UI context here, so reports from the worker tasks below are
            // posted back to it and may touch the controls.
            var progress = new Progress<Tuple<int, string>>(p => { bar.Value = p.Item1; status.Text = p.Item2; });
            // Diff must finish before ApplyAsync, which reloads the index Diff saved and fetches
            // only the files Diff listed.
            var need = await Task.Run(() => patcher.Diff(m, progress));
            await Task.Run(() => patcher.ApplyAsync(m, need, progress, CancellationToken.None));
            bar.Value = 100;
            status.Text = T.UpToDate(m.Version);
            // Set only after every needed file is in place, so Play can't start a half-patched
            // game.
            manifest = m;
            UpdatePlay();
        }

        // 최신이고 점검이 아니면 Play 활성화, 링크로 온 요청이 있으면 바로 시작(원클릭).
        void UpdatePlay()
        {
            play.Enabled = manifest != null && !inMaintenance;
            // StartGame consumes the request, so each link or ticket launches at most once.
            if (play.Enabled && request != null) StartGame();
        }

        void StartGame()
        {
            // Cleared before starting, so a failed start doesn't retry the same ticket; without a
            // request the game starts with no arguments.
            var r = request;
            request = null;
            try
            {
                // The exe path from the manifest is relative to the game directory, which is also
                // the working directory.
                Process.Start(new ProcessStartInfo(Path.Combine(LauncherConfig.GameDir, manifest.Exe), r != null ? r.GameArgs : "")
                    { WorkingDirectory = LauncherConfig.GameDir });
            }
            catch { MessageBox.Show(T.StartFail, T.Title, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
