/*
 * Fetches a product's release manifest and its detached signature, checks an ECDSA P-256 signature
 * over the raw manifest bytes against keys held in assembly metadata, and only then parses the
 * manifest into a Plan, rejecting unsafe paths and hosts outside the allowed set. Downloader then
 * walks Plan.Files in order. It reuses any file already on disk whose size and SHA-256 match, and
 * otherwise streams the file into a .part file with HTTP range resumption, hashes it and renames
 * it into place. The progress callback always receives a running total: finished files plus the
 * bytes of the file in flight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Lanlemex.DownloadHelper {
    /// <summary>
    /// Settings come from AssemblyMetadata attributes on this assembly; Meta uses First, so an
    /// absent key throws instead of returning null.
    /// </summary>
    static class Config {
        public static string Meta(string key) {
            return typeof(Config).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }

        public static string Product { get { return Meta("LanlemexProduct"); } }
        public static string Title { get { return Meta("LanlemexTitle"); } }

        /// <summary>
        /// Maps a signature file's kid to a base64 public key blob; a kid not in this table makes
        /// Verify return false.
        /// </summary>
        public static readonly Dictionary<string, string> Keys = new Dictionary<string, string> {
            { "lanlemex-update-main-2026", Meta("LanlemexKeyMain") },
            { "lanlemex-update-backup-2026", Meta("LanlemexKeyBackup") },
        };

        public static string BaseUrl { get { return "https://release-host.example/releases/"; } }

        // 更新包只能来自自己的服务器，签名清单校验之外再收一道口：签名挡伪造，这道挡被当作跳板的主机。
        public static bool AllowedFileUrl(string value) {
            Uri url;
            // Accepts only absolute https URLs on the default port with no user-info part, whose
            // IDN-normalised lowercase host is one of the three names below; an otherwise matching
            // URL on port 8443, or any http URL, is refused.
            if (!Uri.TryCreate(value, UriKind.Absolute, out url) || !String.IsNullOrEmpty(url.UserInfo)) {
                return false;
            }
            string host = url.IdnHost.ToLowerInvariant();
            return url.Scheme == Uri.UriSchemeHttps && url.IsDefaultPort
                && (host == "release-host.example" || host == "www.release-host.example" || host == "dl.release-host.example");
        }
    }

    // 验的是下载回来的字节，不是解析结果：一个被截了尾或带了怪字段的文件照样能读，可装不上对的东西。
    static class Release {
        /// <summary>
        /// Reads the whole response into memory with 20-second timeouts and throws
        /// InvalidDataException once more than limit bytes have arrived; HTTP errors surface from
        /// GetResponse as WebException.
        /// </summary>
        internal static byte[] Get(string url, int limit) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            using (WebResponse response = request.GetResponse())
            using (Stream reader = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream()) {
                // 边读边设上限，不能只到响应头查一眼。
                byte[] buffer = new byte[16384];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0) {
                    memory.Write(buffer, 0, count);
                    if (memory.Length > limit) throw new InvalidDataException("too large");
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// The signature file is JSON with alg, kid and sig. Only ES256 with a known kid is
        /// accepted, and sig is checked over the exact downloaded bytes. Malformed JSON, missing
        /// fields, non-string values, bad base64 or a key blob shorter than 64 bytes all land in
        /// the catch and return false instead of throwing.
        /// </summary>
        public static bool Verify(byte[] data, byte[] signatureFile) {
            try {
                Dictionary<string, object> document = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(signatureFile));
                string public64;
                if ((string)document["alg"] != "ES256" || !Config.Keys.TryGetValue((string)document["kid"], out public64)) {
                    return false;
                }
                byte[] blob = Convert.FromBase64String(public64);               // 末尾 64 字节是 x||y
                byte[] ecdsa = new byte[72];                                    // BCRYPT_ECDSA_PUBLIC_P256_MAGIC + 长度 + x + y
                // Blob header: a magic value, then the coordinate length in bytes, 32 for P-256.
                BitConverter.GetBytes(0x31534345).CopyTo(ecdsa, 0);
                BitConverter.GetBytes(32).CopyTo(ecdsa, 4);
                // Only the last 64 bytes of the stored key are used, so any bytes before them are
                // ignored.
                Array.Copy(blob, blob.Length - 64, ecdsa, 8, 64);
                using (CngKey key = CngKey.Import(ecdsa, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng verifier = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 }) {
                    // VerifyData hashes data with SHA-256 itself; sig must decode to the 64-byte
                    // r||s form that ECDsaCng takes.
                    return verifier.VerifyData(data, Convert.FromBase64String((string)document["sig"]));
                }
            } catch (Exception ex) when (ex is FormatException || ex is KeyNotFoundException || ex is InvalidCastException
                || ex is CryptographicException || ex is ArgumentException) {
                return false;
            }
        }

        /// <summary>
        /// Text without an offset is read as UTC, and text with one is converted, so a time ending
        /// in +08:00 comes back eight hours earlier; null or unparseable text returns false.
        /// </summary>
        static bool TryUtc(string text, out DateTime value) {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);
        }

        /// <summary>
        /// Accepts a relative path only with no leading slash or backslash, no colon, and no empty,
        /// "." or ".." segment once backslashes count as slashes: "data\pack.bin" passes, while
        /// "data/../x", "a//b" and a trailing "/" fail.
        /// </summary>
        internal static bool SafeRelative(string rel) {
            // 签名校验保护不了路径的拼法：一个有效期内的清单完全可以写 "C:/Windows/System32/sc.exe"。
            if (String.IsNullOrEmpty(rel) || rel.StartsWith("/") || rel.StartsWith("\\") || rel.IndexOf(':') >= 0) {
                return false;
            }
            return !rel.Replace('\\', '/').Split('/').Any(part => part == ".." || part == "." || part.Length == 0);
        }

        /// <summary>
        /// Manifest is capped at 256 KiB and its .sig at 4 KiB. A broken rule throws
        /// InvalidDataException, while a missing required key or a wrong JSON type throws
        /// KeyNotFoundException or InvalidCastException from the indexers and casts.
        /// </summary>
        public static Plan Load() {
            string url = Config.BaseUrl + Config.Product + "/latest.json";
            byte[] data = Get(url, 262144);
            // 验的是这一行记下来的原文：没签下来的东西连看都不看，清单格式变了也不会绕开校验去解析它。
            if (!Verify(data, Get(url + ".sig", 4096))) {
                throw new InvalidDataException("signature");
            }
            Dictionary<string, object> document = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
            // A validly signed manifest for another product is refused here.
            if ((string)document["product"] != Config.Product) throw new InvalidDataException("product");
            Plan plan = new Plan { Version = (string)document["version"] };
            object remark;
            string words;
            // notes is optional; a missing or non-string value leaves Notes empty.
            if (document.TryGetValue("notes", out remark) && (words = remark as string) != null) {
                plan.Notes = words;
            }
            // signed_at must be present and parse, but only expires_at is compared with the clock.
            if (!document.TryGetValue("signed_at", out remark) || !TryUtc(remark as string, out plan.SignedAtUtc)) {
                throw new InvalidDataException("signed_at");
            }
            DateTime deadline;
            // The deadline must lie strictly after the current UTC time.
            if (!document.TryGetValue("expires_at", out remark) || !TryUtc(remark as string, out deadline) || deadline <= DateTime.UtcNow) {
                throw new InvalidDataException("expired");
            }
            foreach (Dictionary<string, object> f in (ArrayList)document["files"]) {
                Item file = new Item { Name = (string)f["name"], Url = (string)f["url"], Sha256 = (string)f["sha256"], Size = Convert.ToInt64(f["size"]) };
                // A name equal to its own Path.GetFileName has no directory part, so combining it
                // with the download folder stays inside that folder.
                if (file.Name != Path.GetFileName(file.Name) || !Config.AllowedFileUrl(file.Url)) throw new InvalidDataException("file");
                plan.Files.Add(file);
            }
            // Exactly one file may end in .exe, case-insensitively; Plan.Setup and InstallAsync
            // both pick that entry.
            if (plan.Files.Count == 0 || plan.Files.Count(f => f.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) != 1) throw new InvalidDataException("files");
            object records;
            ArrayList need;
            // large_files and patches are optional, and a value that is not a JSON array is
            // skipped.
            if (document.TryGetValue("large_files", out records)) {
                need = records as ArrayList;
                if (need != null) foreach (Dictionary<string, object> entry in need) {
                    LargeFile large = new LargeFile {
                        Path = (string)entry["path"], Url = (string)entry["url"],
                        Sha256 = (string)entry["sha256"], Size = Convert.ToInt64(entry["size"]),
                    };
                    if (!SafeRelative(large.Path) || !Config.AllowedFileUrl(large.Url) || large.Sha256 == null || large.Sha256.Length != 64) {
                        throw new InvalidDataException("large");
                    }
                    plan.LargeFiles.Add(large);
                }
            }
            ArrayList deltas;
            if (document.TryGetValue("patches", out records)) {
                deltas = records as ArrayList;
                if (deltas != null) foreach (Dictionary<string, object> entry in deltas) {
                    Dictionary<string, object> patched = (Dictionary<string, object>)entry["file"];
                    PatchInfo patch = new PatchInfo {
                        From = (string)entry["from"],
                        File = new Item {
                            Name = (string)patched["name"], Url = (string)patched["url"],
                            Sha256 = (string)patched["sha256"], Size = Convert.ToInt64(patched["size"]),
                        },
                    };
                    // One bad patch or remove_large entry rejects the whole manifest.
                    if (patch.File.Name != Path.GetFileName(patch.File.Name) || !patch.File.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !Config.AllowedFileUrl(patch.File.Url)) {
                        throw new InvalidDataException("patch");
                    }
                    object doomed;
                    if (entry.TryGetValue("remove_large", out doomed)) {
                        ArrayList list = doomed as ArrayList;
                        if (list != null) foreach (object path in list) {
                            if (!SafeRelative(path as string)) throw new InvalidDataException("patch");
                            patch.RemoveLarge.Add((string)path);
                        }
                    }
                    plan.Patches.Add(patch);
                }
            }
            return plan;
        }
    }

    /// <summary>
    /// Sha256 must be lowercase hex to match, since Downloader compares it by exact string equality
    /// with Hash output.
    /// </summary>
    sealed class Item {
        public string Name;
        public string Url;
        public string Sha256;
        public long Size;
    }

    sealed class Plan {
        public string Version;
        public DateTime SignedAtUtc;
        public string Notes = "";
        public List<Item> Files = new List<Item>();
        public List<LargeFile> LargeFiles = new List<LargeFile>();
        public List<PatchInfo> Patches = new List<PatchInfo>();

        /// <summary>
        /// Relies on Load having checked that exactly one file ends in .exe.
        /// </summary>
        public Item Setup {
            get { return Files.First(f => f.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// Counts Files only, not LargeFiles or Patches; progress and free-space checks use this
        /// figure.
        /// </summary>
        public long Total {
            get { return Files.Sum(f => f.Size); }
        }
    }

    sealed class LargeFile {
        public string Path;
        public string Url;
        public string Sha256;
        public long Size;
    }

    sealed class PatchInfo {
        public string From;
        public Item File;
        public List<string> RemoveLarge = new List<string>();
    }

    /// <summary>
    /// Downloads all files of one Plan into one folder on the calling thread; _done only grows and
    /// counts bytes of completed files.
    /// </summary>
    sealed class Downloader {
        readonly int _retries;
        readonly Plan _plan;
        readonly string _dir;
        readonly Action<long> _progress;
        readonly Action<string> _status;
        long _done;

        /// <summary>
        /// retries is how many consecutive failed rounds without new bytes Fetch tolerates per file
        /// before rethrowing.
        /// </summary>
        public Downloader(Plan plan, string dir, Action<long> progress, Action<string> status, int retries = 6) {
            _plan = plan;
            _dir = dir;
            _progress = progress;
            _status = status;
            _retries = retries;
        }

        /// <summary>
        /// Reads in 1 MiB blocks, checking the token between blocks so a pause can abandon a large
        /// hash, and returns lowercase hex without dashes.
        /// </summary>
        internal static string Hash(string path, CancellationToken token) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576)) {
                byte[] buffer = new byte[1048576];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, count, null, 0);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// A file with a stale or wrong copy in place is deleted, then Fetch rebuilds it from its
        /// .part file.
        /// </summary>
        public void Run(CancellationToken token) {
            Directory.CreateDirectory(_dir);
            foreach (Item file in _plan.Files) {
                token.ThrowIfCancellationRequested();
                string target = Path.Combine(_dir, file.Name);
                // 上次已经下完并核对得上的文件直接算进进度
                if (File.Exists(target) && new FileInfo(target).Length == file.Size && Hash(target, token) == file.Sha256) {
                    _done += file.Size;
                    _progress(_done);
                } else {
                    File.Delete(target);
                    Fetch(file, target, token);
                }
            }
        }

        /// <summary>
        /// The download stays in target + ".part" and is moved to target only after its hash
        /// matches, so target never holds an unverified file. A .part larger than expected is
        /// discarded; one of exactly the expected size goes straight to hashing.
        /// </summary>
        void Fetch(Item item, string target, CancellationToken token) {
            string part = target + ".part";
            int failures = 0;
            int mismatches = 0;
            while (true) {
                token.ThrowIfCancellationRequested();
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                if (have > item.Size) {
                    File.Delete(part);
                    have = 0;
                }
                try {
                    if (have < item.Size) {
                        Transfer(item, part, have, token);
                    }
                    _status("正在核对文件…");
                    if (Hash(part, token) != item.Sha256) {
                        File.Delete(part);
                        // A first mismatch deletes the .part and restarts from zero; a second ends
                        // this file with InvalidDataException.
                        if (++mismatches >= 2) throw new InvalidDataException("hash");
                        continue;
                    }
                    File.Move(part, target);
                    _done += item.Size;
                    _progress(_done);
                    _status("正在下载…");
                    return;
                } catch (Exception ex) when (ex is WebException || ex is IOException) {
                    // 这一轮有新字节落盘（且没超出清单大小）就重新计数，原地踏步或写过头都算一次失败
                    long now = File.Exists(part) ? new FileInfo(part).Length : 0;
                    failures = now > have && now <= item.Size ? 0 : failures + 1;
                    if (failures >= _retries) throw;
                    _status("网络不稳定，正在重试…");
                    _progress(_done);
                    // Backoff is 2 << failures seconds capped at 30: 4, 8, 16, then 30. Waiting on
                    // the token's handle lets a pause cut the sleep short, and the loop's check
                    // then throws.
                    token.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Min(30, 2 << failures)));
                }
            }
        }

        /// <summary>
        /// Resumes with a Range header from the given offset; registering Abort on the token lets a
        /// pause interrupt a blocked request.
        /// </summary>
        void Transfer(Item item, string part, long from, CancellationToken token) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(item.Url);
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            if (from > 0) {
                request.AddRange(from);
            }
            using (token.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                bool partial = response.StatusCode == HttpStatusCode.PartialContent;
                if (from > 0 && !partial) {
                    from = 0;   // 服务器不认续传，从头写
                }
                using (Stream stream = response.GetResponseStream())
                using (FileStream output = new FileStream(part, partial ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1048576)) {
                    byte[] buffer = new byte[262144];
                    long position = from;
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
                        token.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, count);
                        position += count;
                        // Reports completed files plus this file's bytes so far, resumed ones
                        // included.
                        _progress(_done + position);
                    }
                    // A stream ending early throws IOException, which Fetch retries, resuming from
                    // the new length.
                    if (position != item.Size) {
                        throw new IOException("short");
                    }
                }
            }
        }
    }
}
