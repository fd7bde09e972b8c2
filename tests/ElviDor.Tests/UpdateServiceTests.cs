/*
 * These tests check the update check against a local HttpListener, which the ELVIDOR_UPDATE_URL
 * variable makes the service call. Each Check starts ServeOnce before calling CheckForUpdateAsync,
 * so exactly one request is answered, and then awaits it. A newer version is returned with its
 * relative url resolved against the server. An equal version gives null with no error, an
 * unparsable version gives null with LastError naming it, and an unreachable port gives null with
 * an error.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElviDor.Services;
using Xunit;

namespace ElviDor.Tests;

[Collection("Environment")]
public class UpdateServiceTests
{
    /// <summary>
    /// Port 0 makes the OS choose a free port, and stopping the probe frees it for the listener,
    /// or, at 272, leaves it with nothing listening.
    /// </summary>
    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task ServeOnce(HttpListener listener, string body)
    {
        var context = await listener.GetContextAsync();
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        // Closing the response ends it, so the client's request can complete.
        context.Response.Close();
    }

    [Fact]
    public async Task CheckForUpdateFindsANewerVersionOnlyAndReportsFailures()
    {
        var prefix = $"http://127.0.0.1:{FreeLoopbackPort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Environment.SetEnvironmentVariable("ELVIDOR_UPDATE_URL", prefix + "filecopytool/version.json");
        try
        {
            var service = new UpdateService();
            async Task<UpdateService.UpdateInfo?> Check(string body)
            {
                // The wait for a request is started before the check, and served is awaited
                // afterwards so that any server-side exception still fails the test.
                var served = ServeOnce(listener, body);
                var info = await service.CheckForUpdateAsync();
                await served;
                return info;
            }

            var newer = await Check("""{ "version": "99.0.0", "url": "/filecopytool/ElviDor.exe" }""");
            // The relative url /filecopytool/ElviDor.exe is resolved against the update URL,
            // giving prefix plus that path.
            Assert.Equal(new UpdateService.UpdateInfo("99.0.0", prefix + "filecopytool/ElviDor.exe"), newer);

            var current = UpdateService.CurrentVersion.ToString();
            Assert.Null(await Check($$"""{ "version": "{{current}}", "url": "/filecopytool/ElviDor.exe" }"""));
            Assert.Null(service.LastError);

            Assert.Null(await Check("""{ "version": "pas-une-version", "url": "/x" }"""));
            Assert.Contains("pas-une-version", service.LastError);

            Environment.SetEnvironmentVariable("ELVIDOR_UPDATE_URL", $"http://127.0.0.1:{FreeLoopbackPort()}/filecopytool/version.json");
            Assert.Null(await service.CheckForUpdateAsync());
            Assert.NotNull(service.LastError);
        }
        finally
        {
            // The variable is cleared even if an assertion fails, so later tests do not call a
            // dead listener.
            Environment.SetEnvironmentVariable("ELVIDOR_UPDATE_URL", null);
        }
    }
}
