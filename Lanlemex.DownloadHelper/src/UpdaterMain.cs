/*
 * Entry point for the updater executable: parses the arguments, relaunches from a copy of itself
 * under UpdateState.Root unless already relocated, and lets one instance per product run at a
 * time. "download" mode fetches and verifies the update without a window; the other modes show
 * UpdateForm and start its run once the window is shown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Lanlemex.DownloadHelper
{
    static class UpdaterMain
    {
        public static int Run(string[] argv)
        {
            // Unparseable arguments exit with code 2.
            var args = UpdateArgs.Parse(argv);
            if (args == null) return 2;

            // If the copy starts, this instance exits with 0 and the copy carries the work; if
            // copying fails, it continues from its current location.
            if (!args.Relocated && Relocate(args)) return 0;

            using (var single = new Mutex(true, "Lanlemex.Updater." + Config.Product, out bool first))
            {
                // A second instance exits quietly with 0; the mutex is held until this block ends.
                if (!first) return 0;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                if (args.Mode == "download") return RunBackground(args);

                var form = new UpdateForm(args);
                // Starting the run from Shown means the window is visible and has a handle before
                // status updates arrive.
                form.Shown += async (s, e) => await form.RunAsync();
                Application.Run(form);
                return 0;
            }
        }

        static bool Relocate(UpdateArgs args)
        {
            try
            {
                string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string dir = Path.Combine(UpdateState.Root, "程序");
                Directory.CreateDirectory(dir);
                string copy = Path.Combine(dir, Path.GetFileName(self));
                File.Copy(self, copy, overwrite: true);
                // The copy gets the same arguments plus the relocated flag, so it does not try to
                // relocate again.
                Process.Start(new ProcessStartInfo(copy, args.ToCommandLine(relocated: true))
                { UseShellExecute = false, WorkingDirectory = dir });
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception)
            {
                UpdateState.Log("复制更新程序失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>Silent background download, without a window.</summary>
        static int RunBackground(UpdateArgs args)
        {
            var state = UpdateState.Load();
            var job = new UpdateJob(args);
            try
            {
                // Background downloads run at below-normal priority to stay out of the user's way.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
                job.LoadPlan(state);
                job.ChooseMethod(state, _ => { });
                job.CheckSpace();
                job.Download(_ => { }, _ => { }, CancellationToken.None);
                job.VerifySetup();
                // ReadyVersion marks a verified download waiting on disk; a later completed
                // install clears it.
                state.ReadyVersion = job.Plan.Version;
                UpdateForm.SaveQuietly(state);
                UpdateState.Log("后台下载完成：" + job.Plan.Version);
            }
            catch (UpdateFailure f)
            {
                // Failure bookkeeping matches UpdateForm.RunAsync, but there is no patch fallback
                // here.
                if (job.Plan != null)
                {
                    if (f.Network) state.RecordNetworkProblem(job.Plan.Version);
                    else if (f.Permanent) { state.RecordFailure(job.Plan.Version); job.Cleanup(); }
                    UpdateForm.SaveQuietly(state);
                }
                UpdateState.Log("后台下载失败：" + f.Message);
                // Any failure exits with 1 and success with 0.
                return 1;
            }
            catch (Exception ex)
            {
                UpdateState.Log("后台下载意外错误：" + ex.GetType().Name);
                return 1;
            }
            return 0;
        }
    }
}
