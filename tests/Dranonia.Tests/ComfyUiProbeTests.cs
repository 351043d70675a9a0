/*
 * Tests LocalComfyUiHealthProbe against a loopback port that is reserved and then released, so
 * nothing listens there until a ComfyUiStandIn is opened on it. Each probe result is compared as a
 * tuple of endpoint, availability, version and error. The cases cover a reachable server, a closed
 * port and a wrong path.
 */
using System.Net;
using System.Net.Sockets;
using Dranonia.Stubs;

namespace Dranonia.Tests;

public sealed class ComfyUiProbeTests
{
    /// <summary>
    /// Binding to port 0 makes the OS pick a free port. The listener is stopped before returning,
    /// so the probe or ComfyUiStandIn can bind that port next.
    /// </summary>
    private static Uri FreeLoopbackEndpoint()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    [Fact]
    public async Task LocalServerIsReportedWithItsVersion()
    {
        var endpoint = FreeLoopbackEndpoint();
        using var server = new ComfyUiStandIn(endpoint);

        var health = await new LocalComfyUiHealthProbe().ProbeAsync(endpoint);

        // The expected version is the ComfyUiStandIn assembly's version, and a null Error marks a
        // healthy result.
        Assert.Equal((endpoint, true, typeof(ComfyUiStandIn).Assembly.GetName().Version!.ToString(), null), (health.Endpoint, health.IsAvailable, health.Version, health.Error));
    }

    [Fact]
    public async Task MissingOrWrongServerIsUnavailable()
    {
        var endpoint = FreeLoopbackEndpoint();
        var closed = await new LocalComfyUiHealthProbe().ProbeAsync(endpoint);
        Assert.Equal((false, "本地服务未响应"), (closed.IsAvailable, closed.Error));

        // Before the server exists the port refuses connections, so the probe reports no response.
        // Once it is up, the 'other/' path is answered with 404, which also counts as unavailable.
        using var server = new ComfyUiStandIn(endpoint);
        var wrongPath = await new LocalComfyUiHealthProbe().ProbeAsync(new Uri(endpoint, "other/"));
        Assert.Equal((false, "服务返回 404"), (wrongPath.IsAvailable, wrongPath.Error));
    }
}
