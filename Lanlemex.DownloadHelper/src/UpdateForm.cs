/*
 * Shows a borderless progress window and drives one update or repair run through UpdateJob, from
 * loading the plan to relaunching the product. RunAsync runs each blocking job step on the thread
 * pool and awaits it, so it resumes on the UI thread and sets labels directly; Status and Progress
 * are handed to the job as callbacks and marshal through BeginInvoke instead. The _busy flag is
 * shared by the title bar's close button and the FormClosing handler to block user closing while
 * work is in flight. A failed patch install is retried once with the full package. Any other
 * failure ends in Finish, which either closes after a short delay or offers the download page.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lanlemex.DownloadHelper
{
    /// <summary>The progress window shown while updating or repairing.</summary>
    sealed class UpdateForm : Form
    {
        /// <summary>
        /// Also passed to UpdateJob; Mode decides between the repair and update wording, and
        /// between the repair and update checks in the job.
        /// </summary>
        readonly UpdateArgs _args;
        readonly UpdateJob _job;
        /// <summary>
        /// True from the start of RunAsync until a success or failure path clears it; read by the
        /// title bar's CanClose and by FormClosing.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Time of the last forwarded progress update, used to throttle repaints to roughly one
        /// every 150 ms.
        /// </summary>
        DateTime _lastPaint = DateTime.MinValue;

        readonly TitleStrip _titleBar = new TitleStrip();
        readonly Label _title = new Label(), _notes = new Label(), _status = new Label();
        readonly ProgressStrip _bar = new ProgressStrip();
        readonly PillButton _primary = new PillButton(true), _secondary = new PillButton(false);

        /// <summary>
        /// Control coordinates below are at 96 DPI and are scaled by AutoScaleMode.Dpi.
        /// </summary>
        public UpdateForm(UpdateArgs args, bool toast = false)
        {
            _args = args;
            _job = new UpdateJob(args);
            Text = "软件更新";
            Font = new Font("Microsoft YaHei UI", 9.5F);
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(480, 300);
            BackColor = Color.White;
            ShowInTaskbar = true;
            DoubleBuffered = true;
            // A missing or unreadable product executable just leaves the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(args.ProductExe); }
            catch (ArgumentException) { } catch (System.IO.IOException) { }

            Place(_titleBar, 0, 0, 480, 52);
            _titleBar.Caption = "软件更新";
            // Evaluated when the title bar asks, so SetBusy invalidates the strip to refresh the
            // button state.
            _titleBar.CanClose = () => !_busy;

            Place(_title, 28, 74, 424, 32);
            _title.Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold);
            _title.ForeColor = LanlemexTheme.Ink;
            _title.Text = args.Mode == "repair" ? "正在修复 Lanlemex" + Config.Title : "Lanlemex" + Config.Title + " 正在更新";

            Place(_notes, 28, 112, 424, 84);
            _notes.ForeColor = LanlemexTheme.Muted;
            _notes.Text = args.Mode == "repair" ? "检测到软件文件不完整或被修改，正在重新安装官方版本。" : "正在获取更新内容…";

            Place(_status, 28, 202, 424, 22);
            _status.ForeColor = LanlemexTheme.Label;
            _status.Text = "正在连接…";

            Place(_bar, 28, 230, 424, 6);

            Place(_primary, 312, 246, 140, 40);  _primary.Visible = false;
            Place(_secondary, 160, 246, 140, 40); _secondary.Visible = false;

            // Only user-initiated closes are blocked, and only while busy; the code paths that
            // call Close clear _busy first so their own close is not cancelled.
            FormClosing += (s, e) => { if (_busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
            StartPosition = FormStartPosition.CenterScreen;
            HandleCreated += (s, e) => LanlemexTheme.RoundCorners(this);
        }

        protected override CreateParams CreateParams
        {
            get { var p = base.CreateParams; p.ClassStyle |= 0x20000; return p; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // DrawRectangle covers width+1 by height+1 pixels, so at 480×300 the frame runs from
            // 0,0 to 479,299 and stays inside the client area.
            using (var pen = new Pen(LanlemexTheme.Line))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        void SetBusy(bool busy) { _busy = busy; _titleBar.Invalidate(); }

        void Place(Control c, int x, int y, int w, int h) { c.Location = new Point(x, y); c.Size = new Size(w, h); Controls.Add(c); }

        /// <summary>
        /// Called from worker threads; skipped before the window handle exists because BeginInvoke
        /// needs it.
        /// </summary>
        void Status(string text) { if (IsHandleCreated) BeginInvoke(new Action(() => { _status.Text = text; })); }

        void Progress(long bytes)
        {
            // Drops updates that arrive within 150 ms of the last one, so the final byte count may
            // not be painted; InstallDownloadedAsync then fills the bar.
            if ((DateTime.UtcNow - _lastPaint).TotalMilliseconds < 150 || !IsHandleCreated) return;
            _lastPaint = DateTime.UtcNow;
            // Clamped to 1 so an empty download set cannot divide by zero.
            long total = Math.Max(1, _job.Set.Total);
            BeginInvoke(new Action(() =>
            {
                _bar.Value = (double)bytes / total;
                _status.Text = "正在下载 " + Human(bytes) + " / " + Human(total);
            }));
        }

        /// <summary>
        /// Sizes of 1 GiB and above show one decimal place; smaller sizes are whole MiB with a
        /// floor of 1, so 300 KB shows as "1 MB" and 5,500,000 bytes as "5 MB".
        /// </summary>
        static string Human(long b)
        {
            if (b >= 1L << 30) return (b / 1073741824.0).ToString("0.0") + " GB";
            return Math.Max(1, b >> 20) + " MB";
        }

        /// <summary>
        /// Only failures end in Finish; the success path closes the window from
        /// InstallDownloadedAsync.
        /// </summary>
        public async Task RunAsync()
        {
            SetBusy(true);
            var state = UpdateState.Load();
            string failure = null;
            bool permanent = false;
            try
            {
                await Task.Run(() => _job.LoadPlan(state));
                ShowPlan();
                // ChooseMethod may decide on a patch, which changes what Set, the progress total
                // and VerifySetup use.
                await Task.Run(() => _job.ChooseMethod(state, Status));
                try
                {
                    await DownloadAndInstallAsync(state);
                }
                catch (UpdateFailure p) when (p.PatchProblem && _job.UsePatch)
                {
                    // Fallback applies only to failures flagged as patch problems while a patch
                    // was in use; recording PatchFailedVersion makes later ChooseMethod calls skip
                    // the patch for this version.
                    UpdateState.Log("补丁失败，改用完整安装包：" + p.Message);
                    state.PatchFailedVersion = _job.Plan.Version;
                    SaveQuietly(state);
                    _job.UseFullPackage();
                    _status.Text = "改为下载完整安装包…";
                    // A failure here is thrown from inside the catch block, so it reaches the
                    // outer UpdateFailure handler like any other.
                    await DownloadAndInstallAsync(state);
                }
            }
            catch (UpdateFailure f)
            {
                failure = f.Message;
                permanent = f.Permanent;
                if (_job.Plan != null)
                {
                    // State is only updated once a plan exists, because both records are keyed by
                    // its version.
                    if (f.Network) state.RecordNetworkProblem(_job.Plan.Version);
                    else if (f.Permanent) { state.RecordFailure(_job.Plan.Version); _job.Cleanup(); }
                    SaveQuietly(state);
                }
            }
            catch (Exception ex)
            {
                // Unexpected errors are treated as non-permanent, so they never trigger the
                // give-up screen; only the exception type name is logged.
                failure = "更新没能完成";
                UpdateState.Log(_args.Mode + " 意外错误：" + ex.GetType().Name);
            }
            if (failure != null)
            {
                UpdateState.Log(_args.Mode + " 失败：" + failure);
                // Gives up only when the failure is permanent and state.Failures has reached 2 or
                // more.
                Finish(failure, permanent && state.Failures >= 2);
            }
        }

        /// <summary>
        /// The download is skipped when nothing is downloaded; space check, download, then
        /// verify-and-install, each blocking step on the thread pool.
        /// </summary>
        async Task DownloadAndInstallAsync(UpdateState state)
        {
            await Task.Run(() => _job.CheckSpace());
            await Task.Run(() => _job.Download(Progress, Status, CancellationToken.None));
            await InstallDownloadedAsync(state);
        }

        void ShowPlan()
        {
            if (_args.Mode != "repair")
            {
                _title.Text = "Lanlemex" + Config.Title + " " + _job.Plan.Version + " 更新";
                _notes.Text = string.IsNullOrWhiteSpace(_job.Plan.Notes)
                    ? "这个版本修复了一些问题，改进了使用体验。"
                    : "更新内容：\n" + _job.Plan.Notes.Trim();
            }
            _status.Text = "正在下载…";
        }

        /// <summary>Verify the downloaded installer, wait for the product to close, run it, finish.</summary>
        public async Task InstallDownloadedAsync(UpdateState state)
        {
            // The bar is forced full here because throttled progress may have stopped short of the
            // total.
            SetBusy(true); _bar.Value = 1; _status.Text = "正在核对安装包签名…";
            string setup = await Task.Run(() => _job.VerifySetup());
            _status.Text = "等待软件关闭…";
            // A timeout becomes an UpdateFailure, which RunAsync turns into Finish with the
            // current version relaunched.
            if (!await Task.Run(() => _job.WaitForProductExit(TimeSpan.FromSeconds(60))))
                throw new UpdateFailure("软件没有关闭，这次先不更新", false, false, false);
            _status.Text = "正在安装，请稍候…";
            await Task.Run(() => _job.Install(setup));

            // Success resets the failure bookkeeping, and the signing time is stored in round-trip
            // format so LoadPlan can parse it for its rollback check.
            state.Version = _job.Plan.Version;
            state.Failures = 0; state.RetryAfterUtc = ""; state.ReadyVersion = "";
            state.LastSignedAtUtc = _job.Plan.SignedAtUtc.ToString("o");
            SaveQuietly(state);
            // Deletes the downloaded files for this version only after state is saved.
            _job.Cleanup();
            UpdateState.Log(_args.Mode + " 完成：" + _args.CurrentVersion + " → " + _job.Plan.Version);
            _status.Text = "更新完成，正在打开软件…";
            _job.Relaunch();
            // Clearing _busy before Close keeps the FormClosing handler from cancelling it; the
            // 1.2 s pause leaves the completion message visible.
            SetBusy(false);
            await Task.Delay(1200);
            Close();
        }

        /// <summary>
        /// The product is relaunched in both outcomes so the user is not left without the app.
        /// </summary>
        void Finish(string failure, bool giveUp)
        {
            SetBusy(false);
            _bar.Value = 0;
            _status.Text = giveUp ? "自动更新没能完成，请到官网下载新版本。" : failure + "，已为你打开当前版本。";
            _job.Relaunch();
            if (giveUp)
            {
                _bar.Visible = false;
                _primary.Text = "去官网下载"; _primary.Visible = true;
                // On give-up the window stays open until a button is used.
                _primary.Click += (s, e) => { OpenDownloadPage(); Close(); };
                _secondary.Text = "关闭"; _secondary.Visible = true;
                _secondary.Click += (s, e) => Close();
            }
            else
            {
                // A WinForms timer ticks on the UI thread; it stops itself so Close runs only
                // once, 2.5 s after the message appears.
                var t = new System.Windows.Forms.Timer { Interval = 2500 };
                t.Tick += (s, e) => { t.Stop(); Close(); };
                t.Start();
            }
        }

        internal static void OpenDownloadPage()
        {
            // UseShellExecute hands the address to the shell's default handler; a missing handler
            // is ignored.
            try { Process.Start(new ProcessStartInfo("https://vendor.example/download/") { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception) { }
        }

        /// <summary>
        /// Persisting state must not break the update or failure path, so disk and permission
        /// errors are swallowed and the state is simply not saved.
        /// </summary>
        internal static void SaveQuietly(UpdateState state)
        {
            try { state.Save(); } catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { }
        }
    }
}
