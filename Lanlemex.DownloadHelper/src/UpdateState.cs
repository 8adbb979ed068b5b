using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Lanlemex.DownloadHelper
{
    /// <summary>
    /// The updater's record of attempts, in update-attempts.json under Root. AutoUpdatePolicy (Lanlemex.Membership)
    /// reads the same file with the same keys: version, failures, retryAfter, readyVersion.
    /// </summary>
    sealed class UpdateState
    {
        const string FileName = "update-attempts.json";

        /// <summary>How long a version waits after a network problem before it is tried again.</summary>
        static readonly TimeSpan NetworkPause = TimeSpan.FromHours(1);

        public string Version = "";
        public int Failures;
        public string RetryAfterUtc = "";
        public string ReadyVersion = "";
        public string PatchFailedVersion = "";
        public string LastSignedAtUtc = "";

        public static string Root => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanlemex", "Membership", Config.Product);

        /// <summary>A missing or unreadable file gives an empty record.</summary>
        public static UpdateState Load()
        {
            var state = new UpdateState();
            try
            {
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Root, FileName)));
                if (values == null) return state;
                state.Version = Text(values, "version");
                state.Failures = values.TryGetValue("failures", out var failures) && failures is int count ? count : 0;
                state.RetryAfterUtc = Text(values, "retryAfter");
                state.ReadyVersion = Text(values, "readyVersion");
                state.PatchFailedVersion = Text(values, "patchFailedVersion");
                state.LastSignedAtUtc = Text(values, "lastSignedAt");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { }
            return state;
        }

        static string Text(Dictionary<string, object> values, string key) => values.TryGetValue(key, out var value) ? value as string ?? "" : "";

        public void Save()
        {
            Directory.CreateDirectory(Root);
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                ["version"] = Version, ["failures"] = Failures, ["retryAfter"] = RetryAfterUtc, ["readyVersion"] = ReadyVersion,
                ["patchFailedVersion"] = PatchFailedVersion, ["lastSignedAt"] = LastSignedAtUtc,
            });
            // Written beside and moved over, so a reader never sees half a file.
            string path = Path.Combine(Root, FileName), temporary = path + ".tmp";
            File.WriteAllText(temporary, json, new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
        }

        /// <summary>
        /// A failed attempt at a version; the second one for the same version makes AutoUpdatePolicy give up.
        /// Its downloaded files are gone, so it is no longer ready for a silent update.
        /// </summary>
        public void RecordFailure(string version)
        {
            Switch(version);
            Failures++;
            if (ReadyVersion == version) ReadyVersion = "";
        }

        /// <summary>A network problem pauses the version for a while without counting as a failure.</summary>
        public void RecordNetworkProblem(string version)
        {
            Switch(version);
            RetryAfterUtc = DateTime.UtcNow.Add(NetworkPause).ToString("o");
        }

        void Switch(string version)
        {
            if (Version == version) return;
            Version = version;
            Failures = 0;
            RetryAfterUtc = "";
        }

        public static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(Root);
                File.AppendAllText(Path.Combine(Root, "update.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Remembers the SHA-256 of large installed files by path, size and write time, so a patch check
    /// hashes only files that changed since they were last seen.
    /// </summary>
    sealed class HashCache
    {
        const string FileName = "hash-cache.json";
        Dictionary<string, object> _entries = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static HashCache Load()
        {
            var cache = new HashCache();
            try
            {
                var entries = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(UpdateState.Root, FileName)));
                if (entries != null) cache._entries = new Dictionary<string, object>(entries, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { }
            return cache;
        }

        public bool Matches(string path, long size, string sha256)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != size) return false;
            string known = _entries.TryGetValue(path, out var entry) ? entry as string : null;
            // An entry is "length|write ticks|hash"; any change of length or time means hashing again.
            string stamp = info.Length + "|" + info.LastWriteTimeUtc.Ticks + "|";
            string hash = known != null && known.StartsWith(stamp, StringComparison.Ordinal) ? known.Substring(stamp.Length) : null;
            if (hash == null)
            {
                hash = Downloader.Hash(path, CancellationToken.None);
                _entries[path] = stamp + hash;
            }
            return string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase);
        }

        public void Remember(string path, string sha256)
        {
            var info = new FileInfo(path);
            _entries[path] = info.Length + "|" + info.LastWriteTimeUtc.Ticks + "|" + sha256.ToLowerInvariant();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(UpdateState.Root);
                File.WriteAllText(Path.Combine(UpdateState.Root, FileName), new JavaScriptSerializer().Serialize(_entries), new UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }
}
