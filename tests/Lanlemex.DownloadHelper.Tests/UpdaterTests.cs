/*
 * Tests the updater parts that need no network. UpdateArgs must parse a command line and re-quote
 * it so it survives a process start. UpdateState's attempt record must be written with the JSON
 * keys the membership side's AutoUpdatePolicy reads. HashCache must reuse stored hashes.
 * UpdateJob.ChooseMethod must pick between a patch and a full download. Each test gets a fresh
 * install directory, and UpdateState.Root is deleted before and after each test so records from
 * other runs do not carry over. JobFor builds a plan with an installer, two large files (one
 * already present with the right hash) and a patch from the current version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Lanlemex.DownloadHelper.Tests
{
    public class UpdaterTests : IDisposable
    {
        readonly string _install = Path.Combine(Path.GetTempPath(), "dh-install-" + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            Directory.CreateDirectory(_install);
            // UpdateState.Root is a single shared location, so it is emptied here to make Load
            // start from no record.
            if (Directory.Exists(UpdateState.Root)) Directory.Delete(UpdateState.Root, true);
        }

        public void Dispose()
        {
            Directory.Delete(_install, true);
            if (Directory.Exists(UpdateState.Root)) Directory.Delete(UpdateState.Root, true);
        }

        /// <summary>
        /// Lowercase hex SHA-256, the same form the plan's Sha256 fields use.
        /// </summary>
        static string Sha(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

        [Fact]
        public void Command_line_round_trips_and_bad_input_is_refused()
        {
            // The exe path contains spaces and quotes, and the install root ends in a separator.
            // This exercises the quoting, and the next assertion shows Parse strips the trailing
            // separator.
            var args = UpdateArgs.Parse(new[] { "--mode", "repair", "--product-exe", Path.Combine(_install, "my \"app\".exe"),
                "--current", "1.2.0", "--install-root", _install + Path.DirectorySeparatorChar, "--pid", "42" });
            Assert.Equal(_install, args.InstallRoot);
            // relocated: true adds a flag that Parse reads back as Relocated.
            var line = args.ToCommandLine(relocated: true);
            // Read back the way a started process receives its arguments.
            var again = UpdateArgs.Parse(SplitLikeWindows(line));
            Assert.True(again.Relocated);
            Assert.Equal((args.Mode, args.ProductExe, args.CurrentVersion, args.InstallRoot, args.Pid),
                (again.Mode, again.ProductExe, again.CurrentVersion, again.InstallRoot, again.Pid));

            // Each of these gives null: an unknown mode, a current version that is not a version,
            // a missing install root, a --pid with no value, and an unknown option.
            Assert.Null(UpdateArgs.Parse(new[] { "--mode", "sideways", "--product-exe", "a.exe", "--current", "1.0", "--install-root", _install }));
            Assert.Null(UpdateArgs.Parse(new[] { "--mode", "update", "--product-exe", "a.exe", "--current", "one", "--install-root", _install }));
            Assert.Null(UpdateArgs.Parse(new[] { "--mode", "update", "--product-exe", "a.exe", "--current", "1.0" }));
            Assert.Null(UpdateArgs.Parse(new[] { "--mode", "update", "--product-exe", "a.exe", "--current", "1.0", "--install-root", _install, "--pid" }));
            Assert.Null(UpdateArgs.Parse(new[] { "--mode", "update", "--colour", "red" }));
        }

        // The Windows rules for splitting a command line into arguments.
        static string[] SplitLikeWindows(string line)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // A run of backslashes is literal unless a quote follows. Before a quote, each
                // pair yields one backslash, and an odd count turns the quote into a literal:
                // three backslashes then a quote give one backslash and a quote.
                if (c == '\\')
                {
                    int count = 0;
                    while (i < line.Length && line[i] == '\\') { count++; i++; }
                    // The i-- steps back so the loop's i++ lands on the character after the
                    // backslashes. With an even count, that character is the quote, which then
                    // toggles quoting.
                    if (i < line.Length && line[i] == '"') { current.Append('\\', count / 2); if (count % 2 == 1) current.Append('"'); else i--; }
                    else { current.Append('\\', count); i--; }
                    // The any flag marks that an argument has begun. The quote branch sets it too,
                    // which is how an empty quoted pair still produces an empty argument.
                    any = true;
                }
                else if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) result.Add(current.ToString()); current.Clear(); any = false; }
                else { current.Append(c); any = true; }
            }
            // Adds the last argument, since the line need not end with a space.
            if (any) result.Add(current.ToString());
            return result.ToArray();
        }

        [Fact]
        public void State_is_written_with_the_keys_AutoUpdatePolicy_reads()
        {
            var state = UpdateState.Load();
            // After one network problem and one failure, the file is expected to hold failures 1
            // and a retryAfter in the future.
            state.RecordNetworkProblem("2.0.0");
            state.RecordFailure("2.0.0");
            state.ReadyVersion = "2.0.0";
            state.Save();

            // The file is read with JavaScriptSerializer rather than UpdateState.Load, so the
            // check is on the raw JSON keys and value types.
            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(UpdateState.Root, "update-attempts.json")));
            Assert.Equal("2.0.0", values["version"]);
            Assert.Equal(1, values["failures"]);
            Assert.Equal("2.0.0", values["readyVersion"]);
            Assert.True(DateTimeOffset.TryParse((string)values["retryAfter"], out var retryAfter) && retryAfter > DateTimeOffset.UtcNow);

            var loaded = UpdateState.Load();
            Assert.Equal((state.Version, state.Failures, state.RetryAfterUtc), (loaded.Version, loaded.Failures, loaded.RetryAfterUtc));
            // A second failure for the same version raises the count to 2 and clears ReadyVersion.
            loaded.RecordFailure("2.0.0");
            Assert.Equal((2, ""), (loaded.Failures, loaded.ReadyVersion));
            // A record for another version starts again from nothing.
            loaded.RecordFailure("2.1.0");
            Assert.Equal((1, ""), (loaded.Failures, loaded.RetryAfterUtc));
        }

        [Fact]
        public void Hash_cache_hashes_again_only_after_a_change()
        {
            string path = Path.Combine(_install, "big.bin");
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            string right = Sha(new byte[] { 1, 2, 3 });
            // With no stored entry, Matches hashes the file; a wrong size alone is enough to give
            // false.
            var cache = HashCache.Load();
            Assert.True(cache.Matches(path, 3, right));
            Assert.False(cache.Matches(path, 4, right));
            cache.Save();

            File.WriteAllBytes(path, new byte[] { 9, 9, 9 });
            // The content changes while the size stays 3, and the write time moves five minutes
            // ahead. The stored entry then no longer fits, so Matches hashes again and sees the
            // new bytes.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(5));
            Assert.False(HashCache.Load().Matches(path, 3, right));

            var remembered = HashCache.Load();
            remembered.Remember(path, right);
            // Remembered by size and time, the stored hash is trusted without reading the file.
            Assert.True(remembered.Matches(path, 3, right));
        }

        UpdateJob JobFor(string mode, out Plan plan)
        {
            var args = UpdateArgs.Parse(new[] { "--mode", mode, "--product-exe", Path.Combine(_install, "app.exe"), "--current", "1.0.0", "--install-root", _install });
            // have.bin holds the single byte 1, matching the first large file's hash and size, so
            // only data/need.bin is missing.
            File.WriteAllBytes(Path.Combine(_install, "have.bin"), new byte[] { 1 });
            plan = new Plan { Version = "2.0.0" };
            plan.Files.Add(new Item { Name = "setup.exe", Url = "https://release-host.example/setup.exe", Sha256 = new string('a', 64), Size = 100 });
            plan.LargeFiles.Add(new LargeFile { Path = "have.bin", Url = "https://release-host.example/a", Sha256 = Sha(new byte[] { 1 }), Size = 1 });
            plan.LargeFiles.Add(new LargeFile { Path = "data/need.bin", Url = "https://release-host.example/b", Sha256 = new string('b', 64), Size = 5 });
            // The patch starts from 1.0.0, the same as --current, so it applies to this install.
            plan.Patches.Add(new PatchInfo { From = "1.0.0", File = new Item { Name = "patch.exe", Url = "https://release-host.example/patch.exe", Sha256 = new string('c', 64), Size = 10 } });
            return new UpdateJob(args) { Plan = plan };
        }

        [Fact]
        public void Method_is_a_patch_unless_repairing_or_the_patch_failed_before()
        {
            var job = JobFor("update", out var plan);
            job.ChooseMethod(new UpdateState(), _ => { });
            Assert.True(job.UsePatch);
            // The patch set holds the patch plus the missing large file, named by its hash, while
            // have.bin is skipped. Total is 10 + 5 = 15.
            Assert.Equal(new[] { "patch.exe", new string('b', 64) }, job.Set.Files.ConvertAll(f => f.Name));
            Assert.Equal(15, job.Set.Total);

            // A PatchFailedVersion equal to the plan's version turns patching off, and the full
            // plan itself becomes the set.
            job.ChooseMethod(new UpdateState { PatchFailedVersion = "2.0.0" }, _ => { });
            Assert.False(job.UsePatch);
            Assert.Same(plan, job.Set);

            var repair = JobFor("repair", out _);
            // Repair mode does not patch here even with an empty state record.
            repair.ChooseMethod(new UpdateState(), _ => { });
            Assert.False(repair.UsePatch);
        }
    }
}
