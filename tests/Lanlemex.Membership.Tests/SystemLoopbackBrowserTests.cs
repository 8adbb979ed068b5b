using System.Net;
using System.Net.Sockets;
using Duende.IdentityModel.OidcClient.Browser;

namespace Lanlemex.Membership.Tests;

// Uses the stand-in system browser of stubs/SystemBrowser, which follows the start URL.
public sealed class SystemLoopbackBrowserTests
{
    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    static SystemLoopbackBrowserTests()
    {
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/SystemBrowser"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    [Fact]
    public async Task Returns_the_callback_that_the_browser_was_redirected_to()
    {
        var callback = $"http://127.0.0.1:{FreePort()}/callback";
        var authorizePort = FreePort();
        using var authorize = new HttpListener();
        authorize.Prefixes.Add($"http://127.0.0.1:{authorizePort}/");
        authorize.Start();
        // The authorize endpoint approves at once and redirects to the loopback redirect URI.
        var serve = Task.Run(async () =>
        {
            var context = await authorize.GetContextAsync();
            context.Response.Redirect(callback + "?code=abc&state=" + context.Request.QueryString["state"]);
            context.Response.Close();
        });

        var result = await new SystemLoopbackBrowser().InvokeAsync(new BrowserOptions(
            $"http://127.0.0.1:{authorizePort}/authorize?state=s1", callback) { Timeout = TimeSpan.FromSeconds(20) });
        await serve;
        Assert.Equal(BrowserResultType.Success, result.ResultType);
        Assert.Equal(callback + "?code=abc&state=s1", result.Response);
    }

    [Fact]
    public async Task Times_out_or_cancels_when_no_callback_comes()
    {
        var callback = $"http://127.0.0.1:{FreePort()}/callback";
        // Nothing listens at the start URL, so the browser never reaches the callback.
        var start = $"http://127.0.0.1:{FreePort()}/authorize";
        var timedOut = await new SystemLoopbackBrowser().InvokeAsync(new BrowserOptions(start, callback) { Timeout = TimeSpan.FromSeconds(1) });
        Assert.Equal(BrowserResultType.Timeout, timedOut.ResultType);

        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var cancelled = await new SystemLoopbackBrowser().InvokeAsync(new BrowserOptions(start, callback) { Timeout = TimeSpan.FromSeconds(30) }, cancel.Token);
        Assert.Equal(BrowserResultType.UserCancel, cancelled.ResultType);
    }
}
