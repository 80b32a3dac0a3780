using System.Net;
using System.Net.Sockets;
using System.Text;
using AldaRio.Client;
using AldaRio.Shared;
using AldaRio.StubServer;
using Stub = AldaRio.StubServer.StubServer;

namespace AldaRio.Tests.Agent;

// Agents connected to the in-process stand-in server on 127.0.0.1; everything is disposed with the harness.
internal sealed class AgentHarness : IAsyncDisposable
{
    public static readonly TimeSpan WaitTime = TimeSpan.FromSeconds(10);
    private readonly List<ProxyClientAgent> _agents = [];

    private AgentHarness(Stub server)
    {
        Server = server;
        // A unique e-mail makes IssueAccessKey create a new key instead of returning one already
        // held by that address.
        AccessKey = server.IssueAccessKey($"agent-{Guid.NewGuid():N}@tests.local");
    }

    public Stub Server { get; }

    public string AccessKey { get; }

    public static ProxyConnectionSettings Direct => new(ProxyConnectionMode.Direct, null, false, null, null);

    public static async Task<AgentHarness> StartAsync(StubServerOptions? options = null)
        => new(await Stub.StartAsync(options));

    public async Task<ProxyClientAgent> ConnectAsync(string nodeId, IReadOnlyCollection<LocalRouteEntry>? routes = null, string? accessKey = null, Action<ProxyClientAgent>? configure = null, ProxyConnectionSettings? proxySettings = null)
    {
        var agent = new ProxyClientAgent();
        // The agent is tracked before connecting, so it is still disposed with the harness if the
        // connect throws or times out.
        _agents.Add(agent);
        // Runs before ConnectAsync so handlers see the first state change and any agreement
        // prompt.
        configure?.Invoke(agent);
        await agent.ConnectAsync(Server.WebSocketUrl, accessKey ?? AccessKey, nodeId, "tests", nodeId, routes ?? [], proxySettings ?? Direct, CancellationToken.None).WaitAsync(WaitTime);
        return agent;
    }

    public static LocalRouteEntry Publish(string key, int port, TransportKind transport = TransportKind.Tcp)
        => new() { Kind = RouteKind.Publish, Transport = transport, DisplayName = key, RouteKey = key, LocalHost = "127.0.0.1", LocalPort = port };

    public static LocalRouteEntry Listen(string key, int port, TransportKind transport = TransportKind.Tcp)
        => new() { Kind = RouteKind.Listen, Transport = transport, DisplayName = key, RemoteRouteKey = key, LocalHost = "127.0.0.1", LocalPort = port };

    // A local TCP echo service: echoes each connection until the client finishes sending, then closes it; `finished` completes at that end.
    public static TcpListener StartTcpEcho(TaskCompletionSource? finished = null) => StartTcpServer(async client =>
    {
        try
        {
            // Copying the stream onto itself echoes it; this ends when the client shuts down its
            // sending side. A reset (IOException) is swallowed so `finished` still completes.
            await client.GetStream().CopyToAsync(client.GetStream());
        }
        catch (IOException)
        {
        }

        finished?.TrySetResult();
    });

    // An HTTP CONNECT proxy on 127.0.0.1: hands each request line to `requestLine`, then tunnels a CONNECT to the host:port it names.
    public static TcpListener StartConnectProxy(Action<string?> requestLine) => StartTcpServer(async inbound =>
    {
        var stream = inbound.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var line = await reader.ReadLineAsync();
        requestLine(line);
        // Skips the remaining header lines up to the blank line, or to end of stream (null).
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
        {
        }

        // Anything other than a three-part CONNECT line gets no response, and the connection is
        // closed.
        if (line?.Split(' ') is not ["CONNECT", var target, _])
        {
            return;
        }

        using var outbound = new TcpClient();
        await outbound.ConnectAsync(target[..target.LastIndexOf(':')], int.Parse(target[(target.LastIndexOf(':') + 1)..]));
        await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        // The tunnel ends as soon as either direction finishes; both sockets are then disposed.
        await Task.WhenAny(stream.CopyToAsync(outbound.GetStream()), outbound.GetStream().CopyToAsync(stream));
    });

    // Listens on 127.0.0.1 and serves each accepted connection on its own task, closing it when `serve` ends.
    private static TcpListener StartTcpServer(Func<TcpClient, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Fire-and-forget accept loop; it ends only when accepting throws, as happens after the
        // listener is stopped.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                // Each client gets its own task so a long-lived connection does not block further
                // accepts.
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        await serve(client);
                    }
                });
            }
        });
        return listener;
    }

    public static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    public static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static int FreeUdpPort()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    // The first value an event hands over that matches (subscribe with `h => agent.Event += h`).
    public static Task<T> NextAsync<T>(Action<Action<T>> subscribe, Func<T, bool>? match = null, TimeSpan? timeout = null)
    {
        // Runs continuations asynchronously so the awaiting test does not resume inline on the
        // thread raising the event.
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value =>
        {
            if (match?.Invoke(value) ?? true)
            {
                // Only the first match counts; the handler stays subscribed and later values are
                // ignored.
                next.TrySetResult(value);
            }
        });
        // Throws TimeoutException if nothing matches in time.
        return next.Task.WaitAsync(timeout ?? WaitTime);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var agent in _agents)
        {
            await agent.DisposeAsync();
        }

        // The server is disposed last, after every agent has been disposed.
        await Server.DisposeAsync();
    }
}
