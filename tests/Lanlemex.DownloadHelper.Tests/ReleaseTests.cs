/*
 * Checks three static helpers, plus SemVer. Release.Verify must accept one fixed manifest only
 * with its matching signature envelope and refuse any changed field. Release.SafeRelative must
 * allow only paths that stay inside a directory. Config.AllowedFileUrl must admit only the HTTPS
 * file URLs listed as allowed. The version test pins the ordering SemVer has to share with the
 * membership side. SignatureFile builds the JSON envelope from alg, kid and sig, so each refused
 * case changes exactly one of them.
 */
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Lanlemex.DownloadHelper.Tests
{
    public class ReleaseTests
    {
        // Signed, when this test was written, by the private half of the test key this build embeds
        // under the main key id; the private half was not kept.
        const string Manifest = "{\"product\":\"testproduct\",\"version\":\"2.0.0\"}";
        const string Signature = "iV3upW1/k4uxjHhTj6Bo7tWgzzeew691Bfs4EaDu6SvQg7i13Em8Yg93D+wxqkyfS+bDjeBZWhOM39SraCGXwQ==";

        /// <summary>
        /// The default arguments produce the one envelope Verify accepts; each case below overrides
        /// a single field.
        /// </summary>
        static byte[] SignatureFile(string alg = "ES256", string kid = "lanlemex-update-main-2026", string sig = Signature) =>
            Encoding.UTF8.GetBytes("{\"alg\":\"" + alg + "\",\"kid\":\"" + kid + "\",\"sig\":\"" + sig + "\"}");

        [Fact]
        public void Verify_accepts_the_embedded_key_and_refuses_the_rest()
        {
            var manifest = Encoding.UTF8.GetBytes(Manifest);
            Assert.True(Release.Verify(manifest, SignatureFile()));
            // Changing a single character of the manifest must invalidate the signature.
            Assert.False(Release.Verify(Encoding.UTF8.GetBytes(Manifest.Replace("2.0.0", "2.0.1")), SignatureFile()));
            Assert.False(Release.Verify(manifest, SignatureFile(kid: "someone-else")));
            // The backup key is trusted too, but it did not make this signature.
            Assert.False(Release.Verify(manifest, SignatureFile(kid: "lanlemex-update-backup-2026")));
            // Only the algorithm name differs here, so Verify must refuse an alg it does not
            // expect even when the signature itself is valid.
            Assert.False(Release.Verify(manifest, SignatureFile(alg: "ES384")));
            Assert.False(Release.Verify(manifest, SignatureFile(sig: "AAAA")));
            // An envelope with no fields yields false rather than an exception.
            Assert.False(Release.Verify(manifest, Encoding.UTF8.GetBytes("{}")));
        }

        /// <summary>
        /// Both slash kinds are accepted as separators. Segments that are "..", "." or empty are
        /// refused, as are rooted paths, drive-letter paths and the empty string.
        /// </summary>
        [Theory]
        [InlineData("data/big.bin", true)]
        [InlineData("data\\big.bin", true)]
        [InlineData("../escape.bin", false)]
        [InlineData("a//b", false)]
        [InlineData("./a", false)]
        [InlineData("/etc/passwd", false)]
        [InlineData("\\share\\x", false)]
        [InlineData("C:/Windows/x", false)]
        [InlineData("", false)]
        public void Relative_paths_stay_inside(string path, bool safe) => Assert.Equal(safe, Release.SafeRelative(path));

        /// <summary>
        /// Host matching ignores case and accepts subdomains. A lookalike host with a further
        /// suffix is refused, as are plain HTTP, an explicit port, user info and a string that does
        /// not parse as a URL.
        /// </summary>
        [Theory]
        [InlineData("https://release-host.example/releases/x.exe", true)]
        [InlineData("https://dl.release-host.example/x.exe", true)]
        [InlineData("https://WWW.release-host.example/x.exe", true)]
        [InlineData("http://release-host.example/x.exe", false)]
        [InlineData("https://release-host.example:8443/x.exe", false)]
        [InlineData("https://user@release-host.example/x.exe", false)]
        [InlineData("https://release-host.example.evil.example/x.exe", false)]
        [InlineData("not a url", false)]
        public void Files_come_only_from_our_hosts(string url, bool allowed) => Assert.Equal(allowed, Config.AllowedFileUrl(url));

        [Fact]
        public void Versions_order_like_the_membership_checker()
        {
            // Parts are compared as numbers, not as text, so 10 is greater than 9.
            Assert.True(SemVer.Compare("1.2.10", "1.2.9") > 0);
            // A leading v is ignored, missing parts count as zero, and build metadata after + does
            // not affect order.
            Assert.Equal(0, SemVer.Compare("v1.2", "1.2.0.0+build"));
            // A release sorts above its own prerelease.
            Assert.True(SemVer.Compare("1.0", "1.0-beta") > 0);
            // rc10 sorts below rc9, so prerelease labels compare as text rather than by the number
            // inside them.
            Assert.True(SemVer.Compare("1.0-rc10", "1.0-rc9") < 0);
            Assert.False(SemVer.TryParse("1.2-", out _));
            Assert.False(SemVer.TryParse("1.2.3.4.5", out _));
            Assert.False(SemVer.TryParse("1.x", out _));
            // Compare throws on a string that does not parse, instead of giving it an order.
            Assert.Throws<System.ArgumentException>(() => SemVer.Compare("1.0", "later"));
        }
    }
}
