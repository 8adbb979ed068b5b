/*
 * Tests Downloader against a local HttpListener that serves a fixed 300000-byte body, covering a
 * fresh download, resuming from a partial file, short and overlong responses, and hash mismatches.
 * The constructor starts a background loop that counts each request, records its Range header and
 * passes the context to the replaceable _serve delegate, so a test changes the server's behaviour
 * by assigning that field. PlanFor builds a one-file plan whose SHA-256 and size come from the
 * bytes the test expects. Run downloads that plan into a per-test temp directory with two retries.
 * Dispose closes the listener, which ends the loop, and deletes the directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Lanlemex.DownloadHelper.Tests
{
    public class DownloaderTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dh-download-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener _server = new HttpListener();
        readonly string _url;
        /// <summary>
        /// Byte i is (i * 7) truncated to a byte, so the content varies along the file; for
        /// example, byte 40 is 280 - 256 = 24.
        /// </summary>
        readonly byte[] _body = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
        /// <summary>
        /// Incremented with Interlocked on the listener thread; tests read it only after Run has
        /// returned.
        /// </summary>
        int _requests;
        string _lastRange;
        Action<HttpListenerContext> _serve;

        public DownloaderTests()
        {
            // Binding to port 0 lets the OS choose a free loopback port; the probe is stopped at
            // once so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _url = "http://127.0.0.1:" + port + "/file";
            _server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _server.Start();
            // The loop reads this field on every request, so a test may replace it before calling
            // Run.
            _serve = ServeRange;
            Task.Run(() =>
            {
                while (_server.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext blocks until a request arrives; once Dispose closes the listener
                    // it throws, and the loop returns.
                    try { context = _server.GetContext(); } catch (Exception) { return; }
                    Interlocked.Increment(ref _requests);
                    // Stored before _serve runs because ServeRange parses this field to choose the
                    // starting offset for the same request.
                    _lastRange = context.Request.Headers["Range"];
                    _serve(context);
                }
            });
        }

        public void Dispose()
        {
            _server.Close();
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        // Serves the body, or its tail from a "bytes=N-" range.
        void ServeRange(HttpListenerContext context) => Send(context, _body, _lastRange == null ? 0 : int.Parse(_lastRange.Substring(6).TrimEnd('-')));

        /// <summary>
        /// Writes count bytes starting at from, or the rest of the body when count is null. Any
        /// nonzero start is answered as 206: from 1000 gives "bytes 1000-299999/300000" and a
        /// length of 299000. With from 0 and a count, the status stays 200 and Content-Length
        /// equals the count, so a truncated body looks complete from its headers.
        /// </summary>
        static void Send(HttpListenerContext context, byte[] body, int from, int? count = null)
        {
            int length = count ?? body.Length - from;
            if (from > 0)
            {
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
            }
            context.Response.ContentLength64 = length;
            context.Response.OutputStream.Write(body, from, length);
            context.Response.Close();
        }

        Plan PlanFor(byte[] expected)
        {
            string hash;
            // Lowercase hex with no separators, the form the plan's Sha256 field is given in.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(expected)).Replace("-", "").ToLowerInvariant();
            var plan = new Plan { Version = "2.0.0" };
            plan.Files.Add(new Item { Name = "setup.exe", Url = _url, Sha256 = hash, Size = expected.Length });
            return plan;
        }

        /// <summary>
        /// Both callback arguments are no-ops, and retries is 2, which sets the request counts
        /// expected below.
        /// </summary>
        void Run(Plan plan) => new Downloader(plan, _dir, _ => { }, _ => { }, retries: 2).Run(CancellationToken.None);

        [Fact]
        public void Downloads_and_checks_a_fresh_file()
        {
            Run(PlanFor(_body));
            Assert.Equal(_body, File.ReadAllBytes(Path.Combine(_dir, "setup.exe")));
            // A finished download leaves no .part file behind.
            Assert.False(File.Exists(Path.Combine(_dir, "setup.exe.part")));
            // A second run finds the file in place and fetches nothing.
            Run(PlanFor(_body));
            // The count stays at 1 because the second run sent no request.
            Assert.Equal(1, _requests);
        }

        [Fact]
        public void Resumes_from_a_part_file()
        {
            Directory.CreateDirectory(_dir);
            // A part file holding the first 1000 bytes should make the downloader ask for
            // "bytes=1000-", which ServeRange answers with the remaining 299000 bytes.
            File.WriteAllBytes(Path.Combine(_dir, "setup.exe.part"), _body.Take(1000).ToArray());
            Run(PlanFor(_body));
            Assert.Equal("bytes=1000-", _lastRange);
            Assert.Equal(_body, File.ReadAllBytes(Path.Combine(_dir, "setup.exe")));
        }

        [Fact]
        public void A_short_body_is_resumed()
        {
            int calls = 0;
            _serve = context =>
            {
                // The first reply sends only 1000 bytes with a matching Content-Length and status
                // 200. The downloader must detect the short file itself and resume from byte 1000.
                if (Interlocked.Increment(ref calls) == 1) Send(context, _body, 0, 1000);
                else ServeRange(context);
            };
            Run(PlanFor(_body));
            Assert.Equal("bytes=1000-", _lastRange);
            Assert.Equal(_body, File.ReadAllBytes(Path.Combine(_dir, "setup.exe")));
        }

        [Fact]
        public void A_body_longer_than_stated_fails_after_the_retries()
        {
            // Bytes written past the stated size are no progress: the retries run out instead of
            // the download starting over for ever.
            var run = Task.Run(() => Run(PlanFor(_body.Take(1000).ToArray())));
            // The plan expects 1000 bytes but the server sends 300000. The 60-second wait makes a
            // download that restarts endlessly fail the test instead of hanging it.
            Assert.True(((IAsyncResult)run).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60)));
            // Run throws inside Task.Run, so the fault shows up as the inner exception of the
            // task's AggregateException.
            Assert.IsType<IOException>(run.Exception.InnerException);
            // Two requests, one for each of the two allowed retries.
            Assert.Equal(2, _requests);
        }

        [Fact]
        public void A_hash_mismatch_is_retried_once_then_fails()
        {
            var other = (byte[])_body.Clone();
            // Flipping the low bit of the first byte changes the expected hash but not the size,
            // so only the hash check can catch it.
            other[0] ^= 1;
            Assert.Throws<InvalidDataException>(() => Run(PlanFor(other)));
            Assert.Equal(2, _requests);
            // A file that fails verification is not left under its final name.
            Assert.False(File.Exists(Path.Combine(_dir, "setup.exe")));
        }
    }
}
