/*
 * Runs a single-instance Windows Forms window that loads and verifies the release plan once shown,
 * shows size, destination and free space, then downloads on a thread-pool thread with pause and
 * resume through one button. Worker callbacks store only the latest byte count and post repaints
 * to the UI thread, which throttles them. After a full download it starts the plan's .exe, waits,
 * and deletes the download folder only on exit code 0. Main either hands off to the updater role
 * or opens this window under a per-product mutex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lanlemex.DownloadHelper {
    sealed class MainForm : Form {
        static readonly Color Accent = LanlemexTheme.Accent;

        readonly Label _title = new Label();
        readonly Label _status = new Label();
        readonly Label _detail = new Label();
        readonly Label _where = new Label();
        readonly Panel _bar = new Panel();
        readonly Button _action = new Button();
        readonly Button _change = new Button();
        readonly Stopwatch _speedClock = new Stopwatch();

        CancellationTokenSource _cancel;
        Plan _plan;
        string _dir;
        /// <summary>
        /// Bar fill from 0 to 1, read by the bar's Paint handler.
        /// </summary>
        double _fraction;
        /// <summary>
        /// Written by the worker through Interlocked and read on the UI thread.
        /// </summary>
        long _shown;      // Downloader 往 _progress 传的是累计值
        /// <summary>
        /// Byte total at the first repaint after Start; speed counts from here so resumed bytes
        /// don't inflate it, and 0 means not yet taken.
        /// </summary>
        long _speedBytes;
        bool _working;
        Action _once;     // 下一次点按钮时改做的事，只用一次
        DateTime _lastPaint;

        public MainForm() {
            Text = "Lanlemex " + Config.Title + " 安装";
            Font = new Font("Microsoft YaHei UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(520, 250);
            BackColor = Color.White;
            try {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch (ArgumentException) {
            }

            Place(_title, 28, 24, 464, 36);
            _title.Font = new Font(Font.FontFamily, 15f, FontStyle.Bold);
            _title.Text = Config.Title;

            Place(_status, 28, 72, 464, 24);
            _status.Text = "正在获取下载信息…";

            Place(_bar, 28, 104, 464, 10);
            _bar.BackColor = Color.FromArgb(230, 236, 238);
            _bar.Paint += (s, e) => {
                using (SolidBrush brush = new SolidBrush(Accent)) e.Graphics.FillRectangle(brush, 0, 0, (int)(_bar.Width * _fraction), _bar.Height);
            };

            Place(_detail, 28, 122, 464, 22);
            _detail.ForeColor = LanlemexTheme.Muted;

            Place(_where, 28, 150, 464, 40);
            _where.ForeColor = LanlemexTheme.Muted;

            Place(_action, 372, 202, 120, 32);
            _action.Text = "开始下载";
            _action.Enabled = false;
            _action.FlatStyle = FlatStyle.Flat;
            _action.BackColor = Accent;
            _action.ForeColor = Color.White;
            _action.FlatAppearance.BorderSize = 0;
            // While working the button pauses; otherwise a pending one-shot action runs, cleared
            // first so it can't repeat, and with none pending it starts or resumes.
            _action.Click += (s, e) => {
                if (_working) {
                    Stop();
                    return;
                }
                Action again = _once;
                _once = null;
                if (again != null) {
                    again();
                } else {
                    Start();
                }
            };

            Place(_change, 240, 202, 120, 32);
            _change.Text = "更改位置";
            _change.Enabled = false;
            _change.FlatStyle = FlatStyle.Flat;
            _change.Click += (s, e) => PickFolder();

            FormClosing += OnClosing;
            Shown += async (s, e) => await PrepareAsync();
        }

        void Place(Control c, int x, int y, int w, int h) {
            c.Location = new Point(x, y);
            c.Size = new Size(w, h);
            Controls.Add(c);
        }

        /// <summary>
        /// Below 1 GiB shows whole mebibytes rounded down, at least 1: 5,000,000 bytes gives 4 MB
        /// and 0 gives 1 MB; from 1 GiB up it shows one decimal, such as 1.5 GB.
        /// </summary>
        static string Human(long b) {
            return b < 1073741824L ? String.Format("{0} MB", Math.Max(1, b >> 20)) : String.Format("{0:0.0} GB", b / 1073741824.0);
        }

        /// <summary>
        /// Per product and version, so a restart finds the same .part files and a new version
        /// starts in a fresh folder.
        /// </summary>
        static string DefaultDir(string version) {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanlemex", "下载", Config.Product, version);
        }

        /// <summary>
        /// Network and I/O failures get the connection message; every other listed failure gets the
        /// verification message. Both arm RetryOnce for the next click.
        /// </summary>
        async Task PrepareAsync() {
            try {
                _plan = await Task.Run(() => Release.Load());
            } catch (Exception ex) when (ex is WebException || ex is IOException
                || ex is InvalidDataException || ex is KeyNotFoundException || ex is InvalidCastException || ex is ArgumentException) {
                _status.Text = ex is WebException || ex is IOException ? "连不上下载服务器，请检查网络后重试。" : "下载信息校验失败，请到官网重新下载。";
                _action.Text = "重试";
                _action.Enabled = true;
                _once = RetryOnce;
                return;
            }
            _dir = DefaultDir(_plan.Version);
            _status.Text = "版本 " + _plan.Version + "，需要下载 " + Human(_plan.Total);
            ShowWhere();
            _action.Enabled = _change.Enabled = true;
            if (Environment.GetCommandLineArgs().Contains("--auto")) {
                Start();   // 自动模式：清单就位后直接开始下载
            }
        }

        async void RetryOnce() {
            _action.Enabled = false;
            _action.Text = "开始下载";
            _status.Text = "正在获取下载信息…";
            await PrepareAsync();
        }

        void ShowWhere() {
            string root = Path.GetPathRoot(_dir);
            long? free = FreeSpace(root);
            long need = _plan.Total + 1073741824L;   // 另留 1 GB 给安装和校验
            // With free space unknown (null), the lifted comparison is false, so no warning and no
            // space line appear.
            _where.ForeColor = free < need ? Color.FromArgb(180, 58, 47) : LanlemexTheme.Muted;
            _where.Text = "临时存放到：" + _dir + (free == null ? "" : "\n" + root + " 盘剩余 " + Human(free.Value) + (free < need ? "，空间不够，请更改位置" : "；安装完成后自动删除"));
        }

        // DriveInfo takes only a drive's root; a network share (\\server\share) has none, so its
        // free space is unknown (null) and neither warns nor blocks.
        static long? FreeSpace(string root) {
            try {
                return new DriveInfo(root).AvailableFreeSpace;
            } catch (ArgumentException) {
                return null;
            }
        }

        void PickFolder() {
            using (FolderBrowserDialog d = new FolderBrowserDialog()) {
                d.Description = "选择临时存放下载文件的位置";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Product and version subfolders are appended as in DefaultDir; a cancelled dialog
                // keeps the previous folder.
                _dir = Path.Combine(d.SelectedPath, "Strovo下载", Config.Product, _plan.Version);
                ShowWhere();
            }
        }

        /// <summary>
        /// Only requests cancellation; the button stays disabled until Start's await returns and
        /// re-enables it.
        /// </summary>
        void Stop() {
            if (_cancel != null) _cancel.Cancel();
            _action.Enabled = false;
            _status.Text = "正在暂停…";
        }

        async void Start() {
            long? free = FreeSpace(Path.GetPathRoot(_dir));
            // Top-level files already present count toward the need: with a 10 GB plan, 4 GB
            // present and 8 GB free, 12 GB covers the 11 GB required. Unknown free space makes the
            // sum null and the check pass.
            long present = Directory.Exists(_dir) ? new DirectoryInfo(_dir).GetFiles().Sum(f => f.Length) : 0;
            if (free + present < _plan.Total + 1073741824) {
                _status.Text = "临时存放位置的空间不够，请更改位置。";
                return;
            }
            _working = true;
            _cancel = new CancellationTokenSource();
            _action.Text = "暂停";
            _change.Enabled = false;
            _status.Text = "正在下载…";
            _speedClock.Restart();
            _speedBytes = 0;
            CancellationToken token = _cancel.Token;
            // Downloader calls the status callback on the worker, so it posts to the UI thread.
            Downloader job = new Downloader(_plan, _dir, Report, s => BeginInvoke(new Action(() => _status.Text = s)));
            string failed = null;
            try {
                await Task.Run(() => job.Run(token));
            } catch (OperationCanceledException) {
                failed = "已暂停，点“继续”接着下载。";
            } catch (WebException) when (token.IsCancellationRequested) {
                failed = "已暂停，点“继续”接着下载。";
            } catch (Exception ex) when (ex is WebException || ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException) {
                failed = ex is InvalidDataException ? "文件核对一直不通过，请稍后重试。" : ex is WebException ? "网络中断，点“继续”接着下载。" : "写入文件失败，请检查磁盘空间或更改位置。";
            }
            _working = false;
            _action.Enabled = true;
            _change.Enabled = true;
            // The one-shot action stays unset, so the next click calls Start again and resumes
            // from the files on disk.
            if (failed != null) {
                _status.Text = failed;
                _action.Text = "继续";
                return;
            }
            await InstallAsync();
        }

        /// <summary>
        /// Posts a repaint only when the total changed.
        /// </summary>
        void Report(long bytes) {
            if (Interlocked.Exchange(ref _shown, bytes) == bytes) return;
            BeginInvoke(new Action(Paint));
        }

        void Paint() {
            DateTime now = DateTime.UtcNow;
            // At most one repaint per 200 ms; skipped posts are covered by the next change.
            if ((now - _lastPaint).TotalMilliseconds < 200) return;
            _lastPaint = now;
            long bytes = Interlocked.Read(ref _shown);
            _fraction = Math.Min(1, (double)bytes / _plan.Total);
            _bar.Invalidate();
            double seconds = _speedClock.Elapsed.TotalSeconds;
            if (_speedBytes == 0) _speedBytes = bytes;
            // Speed appears after the first second. Example: 60 MB over the baseline after 10 s is
            // 6 MB/s; 600 MB left takes 100 s, shown as 2 minutes.
            double speed = seconds > 1 ? (bytes - _speedBytes) / seconds : 0;
            double left = speed > 0 ? (_plan.Total - bytes) / speed : 0;
            _detail.Text = Human(bytes) + " / " + Human(_plan.Total) + (speed > 0
                ? "\u3000" + Human((long)speed) + "/秒\u3000约剩 " + (left >= 3600 ? String.Format("{0:0.0} 小时", left / 3600) : String.Format("{0:0} 分钟", Math.Max(1, left / 60)))
                : "");
        }

        async Task InstallAsync() {
            _fraction = 1;
            _bar.Invalidate();
            _status.Text = "下载完成，正在安装，请按安装向导操作…";
            _action.Enabled = _change.Enabled = false;
            string setup = Path.Combine(_dir, _plan.Files.First(f => f.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).Name);
            int code;
            try {
                string arguments = Environment.GetCommandLineArgs().Contains("--auto") ? "/S" : "";
                using (Process process = Process.Start(new ProcessStartInfo(setup, arguments) { UseShellExecute = true, WorkingDirectory = _dir })) {
                    await Task.Run(() => process.WaitForExit());
                    code = process.ExitCode;
                }
            } catch (Win32Exception) {
                _status.Text = "没能启动安装程序。下载的文件还在，可以点“重新安装”。";
                _action.Text = "重新安装";
                _action.Enabled = true;
                return;
            }
            if (code != 0) {
                _status.Text = "安装没有完成。下载的文件还在，可以点“继续”重新安装。";
                _action.Text = "继续";
                _action.Enabled = true;
                return;
            }
            try {
                // Deletion errors are ignored because the installer already returned 0.
                Directory.Delete(_dir, true);
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
            }
            _status.Text = "安装完成，可以关闭这个窗口了。";
            _detail.Text = "";
            _where.Text = "";
            if (Environment.GetCommandLineArgs().Contains("--auto")) {
                Close();
            } else {
                _action.Text = "完成";
                _action.Enabled = true;
                _once = Close;
            }
        }

        /// <summary>
        /// Asks only during a download; confirming cancels the worker and leaves the .part files
        /// for resuming later.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e) {
            if (!_working) return;
            if (MessageBox.Show(this, "下载还没完成。关闭后再次打开可以接着下载。确定关闭吗？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                e.Cancel = true;
                return;
            }
            if (_cancel != null) _cancel.Cancel();
        }
    }

    static class Program {
        /// <summary>
        /// Windows Forms dialogs such as FolderBrowserDialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args) {
            // Every HttpWebRequest in the process uses TLS 1.2, with at most four concurrent
            // connections per host.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 4;
            // A build whose metadata names the updater role never shows this window; its exit code
            // comes from UpdaterMain.Run.
            if (Config.Meta("LanlemexRole") == "updater") {
                return UpdaterMain.Run(args);
            }
            bool owned;
            // The mutex is held until Application.Run returns; a second launch for the same
            // product exits with 0 and shows nothing.
            using (Mutex once = new Mutex(true, "Lanlemex.DownloadHelper." + Config.Product, out owned)) {
                if (!owned) return 0;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            return 0;
        }
    }
}
