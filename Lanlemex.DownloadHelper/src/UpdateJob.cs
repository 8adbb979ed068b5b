/*
 * Carries out one update attempt against a signed release plan: load and vet the plan, pick a
 * patch or the full package, check disk space, download into a per-version folder under
 * UpdateState.Root, verify the installer's signature, wait for or end processes running from the
 * install root, run the installer, and relaunch the product. LoadPlan must run first because
 * Directory and every later step read Plan; ChooseMethod then fills Patch, NeededLarge and _set,
 * which Set, CheckSpace, Download, VerifySetup and Install all depend on. Expected errors are
 * turned into UpdateFailure with flags that callers use to record network problems, count
 * permanent failures or fall back from a patch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Lanlemex.DownloadHelper
{
    sealed class UpdateJob
    {
        readonly UpdateArgs _args;
        /// <summary>
        /// Null until LoadPlan succeeds; callers check this before recording failures against a
        /// version.
        /// </summary>
        public Plan Plan;
        public PatchInfo Patch;            // non-null while the current attempt uses the patch method
        /// <summary>
        /// Large files whose local copies do not match the plan, downloaded and applied only with a
        /// patch.
        /// </summary>
        public readonly List<LargeFile> NeededLarge = new List<LargeFile>();
        Plan _set;                         // the items actually downloaded this round

        /// <summary>
        /// Downloads for a version always go to Root\&lt;version&gt;, so a later attempt at the
        /// same version reuses the folder.
        /// </summary>
        public string Directory => Path.Combine(UpdateState.Root, Plan.Version);
        /// <summary>
        /// Without a patch, _set is null and the whole plan is downloaded.
        /// </summary>
        public Plan Set => _set ?? Plan;
        public bool UsePatch => Patch != null;

        public UpdateJob(UpdateArgs args) { _args = args; }

        /// <summary>
        /// Throws UpdateFailure for unreachable servers, malformed plans, no newer version and
        /// rollback; on success Plan is set.
        /// </summary>
        public void LoadPlan(UpdateState state)
        {
            try { Plan = Release.Load(); }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            { throw new UpdateFailure("连不上更新服务器", true, true, false); }
            catch (Exception ex) when (ex is InvalidDataException || ex is KeyNotFoundException
                || ex is InvalidCastException || ex is ArgumentException || ex is InvalidOperationException)
            { throw new UpdateFailure("更新信息校验没通过", false, false, false); }

            // Example: current 2.1.0 and plan 2.1.0 is rejected in update mode but accepted in
            // repair mode, which reinstalls the same version; an older plan is always rejected.
            int cmp = SemVer.Compare(Plan.Version, _args.CurrentVersion);
            if (cmp < 0 || (cmp == 0 && _args.Mode != "repair"))
                throw new UpdateFailure("没有更新的版本", false, false, false);
            // Anti-rollback: a signed file that is *older* than one we already saw refuses to install.
            if (DateTime.TryParse(state.LastSignedAtUtc, null, DateTimeStyles.RoundtripKind, out var seen)
                && Plan.SignedAtUtc < seen.ToUniversalTime())
                throw new UpdateFailure("更新信息比上次见到的旧", false, false, false);
        }

        /// <summary>
        /// Uses a patch from the current version when one exists (and neither repair mode nor an earlier
        /// patch failure rules it out); otherwise the full package.
        /// </summary>
        public void ChooseMethod(UpdateState state, Action<string> status)
        {
            // Resets to the full package first, so a repeat call never keeps a patch or large-file
            // list from an earlier choice.
            UseFullPackage();
            if (_args.Mode == "repair" || state.PatchFailedVersion == Plan.Version) return;
            // The patch must start from exactly the installed version string; otherwise the full
            // package is used.
            var patch = Plan.Patches.FirstOrDefault(p => p.From == _args.CurrentVersion);
            if (patch == null) return;

            status("正在核对本机文件…");
            // Large files are checked against a hash cache so unchanged files need not be
            // downloaded again; the cache is saved afterwards to keep any hashes it computed.
            var cache = HashCache.Load();
            foreach (var large in Plan.LargeFiles)
                if (!cache.Matches(LocalPath(large.Path), large.Size, large.Sha256))
                    NeededLarge.Add(large);
            cache.Save();

            Patch = patch;
            // The download set holds the patch file plus each needed large file named by its
            // SHA-256, which is the name ApplyLargeFiles later looks for in Directory.
            _set = new Plan { Version = Plan.Version, Notes = Plan.Notes, SignedAtUtc = Plan.SignedAtUtc };
            _set.Files.Add(patch.File);
            foreach (var large in NeededLarge)
                _set.Files.Add(new Item { Name = large.Sha256, Url = large.Url, Sha256 = large.Sha256, Size = large.Size });
            UpdateState.Log($"用补丁更新：{patch.From} → {Plan.Version}，另需下载大文件 {NeededLarge.Count} 个");
        }

        public void UseFullPackage()
        {
            Patch = null;
            NeededLarge.Clear();
            _set = null;
        }

        string LocalPath(string rel)
        {
            // Plan paths use forward slashes; they are resolved against the install root and
            // normalised, so segments like ".." are applied before the check.
            string full = Path.GetFullPath(Path.Combine(_args.InstallRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator matters: with root C:\App, a path resolving to C:\App2\x
            // would pass a plain prefix test but is rejected here, as is anything that climbs
            // above the root.
            if (!full.StartsWith(_args.InstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UpdateFailure("更新信息里的文件路径不合法", false, true, false);
            return full;
        }

        public void CheckSpace()
        {
            // Files already in the version folder belong to this download and will be reused or
            // overwritten, so their size counts as free; only top-level files are summed.
            long already = System.IO.Directory.Exists(Directory)
                ? new DirectoryInfo(Directory).GetFiles().Sum(f => f.Length) : 0;
            long free = new DriveInfo(Path.GetPathRoot(UpdateState.Root)).AvailableFreeSpace + already;
            // Requires 20% headroom: a 500 MB set needs 600 MB available.
            if (free < (long)(Set.Total * 1.2))
                throw new UpdateFailure("磁盘空间不足，暂时无法更新", false, false, false);
        }

        public void Download(Action<long> progress, Action<string> status, CancellationToken token)
        {
            try
            {
                // Background "download" mode passes 6 to the downloader, the windowed modes 3.
                new Downloader(Set, Directory, progress, status, _args.Mode == "download" ? 6 : 3).Run(token);
            }
            catch (InvalidDataException) { throw new UpdateFailure("下载的文件校验没通过", false, true, false); }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            { throw new UpdateFailure("下载没能完成", true, true, false); }
            catch (UnauthorizedAccessException) { throw new UpdateFailure("下载的文件写不进磁盘", false, false, false); }
        }

        public string VerifySetup()
        {
            string setup = Path.Combine(Directory, Set.Setup.Name);
            // When a patch is in use, a signature failure is flagged as a patch problem, which
            // lets RunAsync retry with the full package.
            if (!CodeSignature.IsOurs(setup, out var reason))
                throw new UpdateFailure((UsePatch ? "补丁" : "安装包") + reason, false, true, UsePatch);
            return setup;
        }

        /// <summary>
        /// Returns false if the launching process outlives the patience; otherwise returns whether
        /// any processes running from the install root are gone within about 15 s, with a forced
        /// kill at the end.
        /// </summary>
        public bool WaitForProductExit(TimeSpan patience)
        {
            DateTime deadline = DateTime.UtcNow + patience;
            try
            {
                // Waits only for the time left before the deadline; GetProcessById throws
                // ArgumentException when the process has already exited.
                if (_args.Pid > 0)
                {
                    using (var p = Process.GetProcessById(_args.Pid))
                        if (!p.WaitForExit((int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds)))
                            return false;
                }
            }
            catch (ArgumentException) { /* already gone */ }

            // The 15-second grace period starts after the launching process is handled, not from
            // the original deadline.
            DateTime kill = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                var running = InstallRootProcesses();
                if (running.Count == 0) return true;
                if (DateTime.UtcNow > kill)
                {
                    // Processes that cannot be killed or have already exited are skipped; the
                    // final recheck decides the result.
                    foreach (var p in running)
                        try { p.Kill(); p.WaitForExit(5000); }
                        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException) { }
                    return InstallRootProcesses().Count == 0;
                }
                // Polls twice a second.
                Thread.Sleep(500);
            }
        }

        List<Process> InstallRootProcesses()
        {
            var mine = new List<Process>();
            // The updater itself is excluded so it never waits on or kills its own process.
            int self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            {
                if (p.Id == self) continue;
                try
                {
                    // Reading MainModule can fail for protected or exiting processes; those are
                    // left out rather than counted.
                    string path = p.MainModule?.FileName;
                    if (path != null && path.StartsWith(_args.InstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        mine.Add(p);
                }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException) { }
            }
            return mine;
        }

        /// <summary>
        /// Runs the installer for the currently chosen method (full package or patch). For a patch
        /// it also puts the needed large files in place afterwards.
        /// </summary>
        public void Install(string setup)
        {
            // A full-package failure keeps its own flags; for a patch, every failure is rethrown
            // as a patch problem so RunAsync falls back to the full package.
            if (!UsePatch) { RunInstaller(setup); return; }
            try
            {
                RunInstaller(setup);
                ApplyLargeFiles();
            }
            catch (UpdateFailure ex)
            { throw new UpdateFailure("补丁没装上：" + ex.Message, false, true, true); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is NotSupportedException)
            { throw new UpdateFailure("大文件没能放到位", false, true, true); }
        }

        /// <summary>
        /// Each downloaded large file is staged next to its target and then swapped in, so the
        /// target is replaced in a single step.
        /// </summary>
        void ApplyLargeFiles()
        {
            var cache = HashCache.Load();
            // Records, one relative path per line in UTF-8 without a byte order mark, large files
            // created where none existed before.
            string listFile = Path.Combine(_args.InstallRoot, "resources", "lanlemex-extra-files.txt");
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(listFile));
            foreach (var large in NeededLarge)
            {
                string downloaded = Path.Combine(Directory, large.Sha256);
                string target = LocalPath(large.Path);
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target));
                bool existed = File.Exists(target);
                string temp = target + ".lanlemex-update";
                // A leftover staging file from an earlier attempt is removed, since Move fails
                // when the destination exists.
                if (File.Exists(temp)) File.Delete(temp);
                // On the same volume the download is moved; across volumes it is copied and the
                // download stays in Directory until Cleanup.
                if (string.Equals(Path.GetPathRoot(downloaded), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase))
                    File.Move(downloaded, temp);
                else
                    File.Copy(downloaded, temp);
                if (existed)
                    File.Replace(temp, target, null);
                else
                {
                    File.Move(temp, target);
                    File.AppendAllText(listFile, large.Path.Replace('/', '\\') + Environment.NewLine, new UTF8Encoding(false));
                }
                // Records the new file's hash so later checks against the cache can match it.
                cache.Remember(target, large.Sha256);
            }
            // Paths to remove also pass through LocalPath, so entries outside the install root
            // throw instead of deleting.
            foreach (string rel in Patch.RemoveLarge)
            {
                string path = LocalPath(rel);
                if (File.Exists(path)) File.Delete(path);
            }
            cache.Save();
        }

        void RunInstaller(string setup)
        {
            // Extra installer arguments come from configuration metadata and are passed unchanged.
            string extra = Config.Meta("LanlemexInstallerArgs");
            int code;
            try
            {
                var psi = new ProcessStartInfo(setup, extra) { UseShellExecute = false, WorkingDirectory = Directory };
                using (var p = Process.Start(psi))
                {
                    // A 30-minute limit; the exit code is read only after the process has ended.
                    if (!p.WaitForExit((int)TimeSpan.FromMinutes(30).TotalMilliseconds))
                        throw new UpdateFailure("安装超时", false, true, false);
                    code = p.ExitCode;
                }
            }
            catch (Win32Exception) { throw new UpdateFailure("没能启动安装程序", false, true, false); }
            if (code != 0)
                throw new UpdateFailure($"安装程序没有完成（{code}）", false, true, false);

            // The registry check rejects only a readable, parseable version that differs from the
            // plan; a missing or unparseable entry is accepted.
            string installed = InstalledVersion();
            if (installed != null && SemVer.TryParse(installed, out _) && SemVer.Compare(installed, Plan.Version) != 0)
                throw new UpdateFailure("安装后版本仍是 " + installed, false, true, false);
        }

        /// <summary>
        /// Returns the DisplayVersion of the first uninstall entry whose InstallLocation equals the
        /// install root, searching the current user before the machine and the 64-bit view before
        /// the 32-bit one; null if none match.
        /// </summary>
        string InstalledVersion()
        {
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    try
                    {
                        using (var root = RegistryKey.OpenBaseKey(
                            hive == Registry.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, view))
                        using (var un = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            if (un == null) continue;
                            foreach (string name in un.GetSubKeyNames())
                                using (var k = un.OpenSubKey(name))
                                {
                                    // Surrounding spaces, quotes and trailing backslashes are
                                    // stripped before comparing, so "C:\App\" matches C:\App.
                                    string loc = (k?.GetValue("InstallLocation") as string)?.Trim().Trim('"').TrimEnd('\\');
                                    if (string.IsNullOrEmpty(loc)) continue;
                                    if (!string.Equals(Path.GetFullPath(loc), _args.InstallRoot, StringComparison.OrdinalIgnoreCase)) continue;
                                    // This returns the match's DisplayVersion even when it is
                                    // null, ending the search.
                                    return k.GetValue("DisplayVersion") as string;
                                }
                        }
                    }
                    catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException || ex is ArgumentException) { }
            return null;
        }

        /// <summary>
        /// Only failures to start the process are logged; the result does not affect the update
        /// outcome.
        /// </summary>
        public void Relaunch()
        {
            try
            {
                string exe = _args.ProductExe;
                if (!File.Exists(exe))
                {
                    // When the recorded executable is missing, it falls back to the only .exe in
                    // the install root, ignoring names that start with "unins" or the
                    // uninstaller's prefix; zero or several candidates launch nothing.
                    var cands = System.IO.Directory.GetFiles(_args.InstallRoot, "*.exe")
                        .Where(f => !Path.GetFileName(f).StartsWith("unins", StringComparison.OrdinalIgnoreCase)
                                 && !Path.GetFileName(f).StartsWith("卸载", StringComparison.Ordinal)).ToArray();
                    exe = cands.Length == 1 ? cands[0] : null;
                }
                if (exe != null)
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
            }
            catch (Win32Exception ex) { UpdateState.Log("重新打开软件失败：" + ex.Message); }
        }

        /// <summary>
        /// Deletes the whole version folder, downloads included; failures leave it in place.
        /// </summary>
        public void Cleanup()
        {
            try { System.IO.Directory.Delete(Directory, true); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }
}
