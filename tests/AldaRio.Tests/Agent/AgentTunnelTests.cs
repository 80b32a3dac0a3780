using System.Net;
using System.Net.Sockets;
using System.Text;
using AldaRio.Client;
using AldaRio.Shared;
using Xunit;
using static AldaRio.Tests.Agent.AgentHarness;

namespace AldaRio.Tests.Agent;

// Node B publishes a local service, node A listens for its key; traffic goes A -> stand-in server -> B.
public sealed class AgentTunnelTests
{
    /// <summary>
    /// Reads exactly `length` bytes, so callers pass a byte count rather than a character count.
    /// The timeout makes a stalled relay fail the test instead of hanging it.
    /// </summary>
    private static async Task<string> ReadTextAsync(NetworkStream stream, int length)
    {
        var buffer = new byte[length];
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(WaitTime);
        return Encoding.UTF8.GetString(buffer);
    }

    [Fact]
    public async Task Tcp_route_echoes_and_carries_half_close_and_close_both_ways()
    {
        await using var harness = await StartAsync();
        // Completes when the echo service reads end of stream, which shows that the half-close
        // crossed the relay.
        var serviceSawEof = new TaskCompletionSource();
        var echo = StartTcpEcho(serviceSawEof);
        var listenPort = FreeTcpPort();
        // B connects first so the key is already published when A starts listening for it.
        await harness.ConnectAsync("tcp-b", [Publish("tcp-echo", Port(echo))]);
        await harness.ConnectAsync("tcp-a", [Listen("tcp-echo", listenPort)]);

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, listenPort);
        var stream = client.GetStream();
        await stream.WriteAsync("hello through the relay"u8.ToArray());
        // 23 is the byte length of the ASCII text written above.
        Assert.Equal("hello through the relay", await ReadTextAsync(stream, 23));

        // Only our send side is closed. The echo must see EOF through the relay and then close its
        // own side.
        client.Client.Shutdown(SocketShutdown.Send);
        await serviceSawEof.Task.WaitAsync(WaitTime);
        // A read of 0 bytes means the far side closed its send direction. The timeout tells this
        // apart from a hang.
        Assert.Equal(0, await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(WaitTime));
        echo.Stop();
    }

    [Fact]
    public async Task Published_route_reaches_its_target_through_the_route_proxy()
    {
        await using var harness = await StartAsync();
        var echo = StartTcpEcho();
        var connectLine = new TaskCompletionSource<string?>();
        var proxy = StartConnectProxy(line => connectLine.TrySetResult(line));
        var route = Publish("proxied-echo", Port(echo));
        // Manual mode with resolved settings: B dials its target through the CONNECT proxy, not
        // directly.
        route.TargetProxyMode = RouteTargetProxyMode.Manual;
        route.ResolvedTargetProxySettings = new ProxyConnectionSettings(ProxyConnectionMode.Manual, $"127.0.0.1:{Port(proxy)}", false, null, null);
        var listenPort = FreeTcpPort();
        await harness.ConnectAsync("proxied-b", [route]);
        await harness.ConnectAsync("proxied-a", [Listen("proxied-echo", listenPort)]);

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, listenPort);
        await client.GetStream().WriteAsync("via proxy"u8.ToArray());
        Assert.Equal("via proxy", await ReadTextAsync(client.GetStream(), 9));
        // The proxy is asked for the echo's address, not for the local listener port.
        Assert.Equal($"CONNECT 127.0.0.1:{Port(echo)} HTTP/1.1", await connectLine.Task.WaitAsync(WaitTime));
        proxy.Stop();
        echo.Stop();
    }

    [Fact]
    public async Task Published_route_in_current_settings_mode_reaches_its_target_through_the_connection_proxy()
    {
        await using var harness = await StartAsync();
        var echo = StartTcpEcho();
        var targetConnect = new TaskCompletionSource();
        var proxy = StartConnectProxy(line =>
        {
            // The same proxy can also carry other CONNECT lines, such as B's own connection, so
            // only the one for the echo port counts.
            if (line == $"CONNECT 127.0.0.1:{Port(echo)} HTTP/1.1")
            {
                targetConnect.TrySetResult();
            }
        });
        var listenPort = FreeTcpPort();
        var viaProxy = new ProxyConnectionSettings(ProxyConnectionMode.Manual, $"127.0.0.1:{Port(proxy)}", false, null, null);
        // The route keeps its default target proxy mode, so B's connection proxy is also used to
        // reach the target.
        await harness.ConnectAsync("current-b", [Publish("current-echo", Port(echo))], proxySettings: viaProxy);
        await harness.ConnectAsync("current-a", [Listen("current-echo", listenPort)]);

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, listenPort);
        await client.GetStream().WriteAsync("current"u8.ToArray());
        Assert.Equal("current", await ReadTextAsync(client.GetStream(), 7));
        await targetConnect.Task.WaitAsync(WaitTime);
        proxy.Stop();
        echo.Stop();
    }

    [Fact]
    public async Task Session_shows_in_the_snapshot_until_closed_and_an_unpublished_or_unreachable_route_closes_the_local_connection()
    {
        await using var harness = await StartAsync();
        var serviceSawEof = new TaskCompletionSource();
        var echo = StartTcpEcho(serviceSawEof);
        var (listenPort, orphanPort, deadPort) = (FreeTcpPort(), FreeTcpPort(), FreeTcpPort());
        // "session-dead" is published on a port with no listener. Nothing publishes the key behind
        // the orphan port.
        await harness.ConnectAsync("session-b", [Publish("session-echo", Port(echo)), Publish("session-dead", FreeTcpPort())]);
        var nodeA = await harness.ConnectAsync("session-a", [Listen("session-echo", listenPort), Listen("nobody-publishes", orphanPort), Listen("session-dead", deadPort)]);

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, listenPort);
        var stream = client.GetStream();
        await stream.WriteAsync("ping"u8.ToArray());
        Assert.Equal("ping", await ReadTextAsync(stream, 4));
        // Subscribe before requesting so the update is not missed. The filter skips snapshots
        // without the session.
        var snapshot = NextAsync<SnapshotResponseMessage>(h => nodeA.SnapshotUpdated += h, s => s.Sessions.Count > 0);
        await nodeA.RequestSnapshotAsync(CancellationToken.None);
        var session = Assert.Single((await snapshot).Sessions);
        Assert.Equal(("session-echo", "session-a", "session-b"), (session.RouteKey, session.ConsumerNodeId, session.ProviderNodeId));

        // Closing from A ends both ends: the service sees EOF and the local client reads 0 bytes.
        await nodeA.CloseSessionAsync(session.TunnelId, CancellationToken.None);
        await serviceSawEof.Task.WaitAsync(WaitTime);
        Assert.Equal(0, await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(WaitTime));
        Assert.Empty(harness.Server.GetSnapshot().Sessions);

        // The listener accepts these connections and then closes them, so they read 0 bytes rather
        // than being refused.
        foreach (var port in new[] { orphanPort, deadPort })
        {
            using var refused = new TcpClient();
            await refused.ConnectAsync(IPAddress.Loopback, port);
            Assert.Equal(0, await refused.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(WaitTime));
        }
        echo.Stop();
    }

    [Fact]
    public async Task Udp_route_carries_datagrams_both_ways()
    {
        await using var harness = await StartAsync();
        using var echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The loop ends with an exception once the UdpClient is disposed at the end of the test.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var datagram = await echo.ReceiveAsync();
                await echo.SendAsync(datagram.Buffer, datagram.RemoteEndPoint);
            }
        });
        var listenPort = FreeUdpPort();
        await harness.ConnectAsync("udp-b", [Publish("udp-echo", ((IPEndPoint)echo.Client.LocalEndPoint!).Port, TransportKind.Udp)]);
        var consumer = await harness.ConnectAsync("udp-a", [Listen("udp-echo", listenPort, TransportKind.Udp)]);

        using var client = new UdpClient();
        // Connecting fixes the remote, so replies are only taken from the listener.
        client.Connect(IPAddress.Loopback, listenPort);
        foreach (var text in new[] { "first datagram", "second datagram" })
        {
            await client.SendAsync(Encoding.UTF8.GetBytes(text));
            var reply = await client.ReceiveAsync().WaitAsync(WaitTime);
            Assert.Equal(text, Encoding.UTF8.GetString(reply.Buffer));
        }

        // With the server gone, each datagram that cannot be forwarded is dropped on its own; the listener keeps receiving.
        var reconnecting = NextAsync<string>(h => consumer.ConnectionStateChanged += h, state => state.StartsWith("Reconnecting", StringComparison.Ordinal));
        // Wait for the Reconnecting state before sending, so both datagrams take the disconnected
        // path.
        await harness.Server.DisposeAsync();
        await reconnecting;
        var drops = 0;
        // The counter is incremented atomically because log events may arrive on other threads.
        // The wait resolves on the second "dropped" line, showing each datagram was dropped
        // separately.
        var secondDrop = NextAsync<string>(h => consumer.LogReceived += h, line => line.Contains("dropped") && Interlocked.Increment(ref drops) == 2);
        await client.SendAsync("first lost"u8.ToArray());
        await client.SendAsync("second lost"u8.ToArray());
        await secondDrop;
    }
}
