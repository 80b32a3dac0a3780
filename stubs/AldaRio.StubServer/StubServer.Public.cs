// Stand-in for the AldaRio relay server (not the real one): saved public endpoints and their HTTP/TCP traffic.
//
// HTTP endpoints (any mode but "tcp"): public host = {label}.{wildcard root}, e.g. myapp.app.localhost. A request reaches it on the stub's own
// port either with that Host header (http://myapp.app.localhost:{port}/path, or HttpRequestMessage.Headers.Host = "myapp.app.localhost")
// or by path: {BaseUrl}/public/myapp.app.localhost/path. It is forwarded to the owning node as PublicHttpRequestStart/Body and answered
// from PublicHttpResponseStart/Body (502 when the node is offline, answers with an error, or does not answer in 30 s).
// TCP endpoints (mode "tcp"): the stub listens on 127.0.0.1 at the public port (a free one when none is given) and forwards as
// PublicTcpOpen/Data/Close. The owner is the node publishing TargetRouteKey (its route's local target) or SourceNodeId with TargetHost/Port.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using AldaRio.Shared;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace AldaRio.StubServer;

public sealed partial class StubServer
{
    private readonly Dictionary<string, StubPublicEndpoint> _publicEndpoints = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, TcpListener> _publicTcpListeners = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<Guid, StubPublicHttpExchange> _httpExchanges = new();
    private readonly ConcurrentDictionary<Guid, StubPublicTcpConnection> _tcpConnections = new();

    private async Task HandleSavePublicEndpointAsync(StubNodeConnection sender, ClientPublicEndpointSaveMessage save)
    {
        var mode = string.IsNullOrWhiteSpace(save.Mode) ? "http" : save.Mode.Trim().ToLowerInvariant();
        var isTcp = mode == "tcp";
        var nodeId = (save.SourceNodeId ?? sender.NodeId).Trim().ToLowerInvariant();
        string? error = null;
        if (mode == "tls-sni")
        {
            error = "The stand-in server does not serve tls-sni publications.";
        }
        else if (string.IsNullOrWhiteSpace(save.TargetRouteKey) && (string.IsNullOrWhiteSpace(save.TargetHost) || save.TargetPort is not > 0))
        {
            error = "A target route key or a target host and port is required.";
        }

        StubPublicEndpoint? endpoint = null;
        TcpListener? oldListener = null;
        if (error is null)
        {
            lock (_gate)
            {
                var id = string.IsNullOrWhiteSpace(save.Id) ? "pe-" + Guid.NewGuid().ToString("N")[..12] : save.Id.Trim();
                _publicEndpoints.TryGetValue(id, out var existing);
                if (!string.IsNullOrWhiteSpace(save.Id) && existing is null)
                {
                    error = $"Public endpoint '{save.Id}' was not found.";
                }
                else
                {
                    var publicHost = isTcp
                        ? (string.IsNullOrWhiteSpace(save.PublicHost) ? "127.0.0.1" : save.PublicHost.Trim())
                        : !string.IsNullOrWhiteSpace(save.PublicHost)
                            ? save.PublicHost.Trim().ToLowerInvariant()
                            : $"{Slug(save.PublicHostLabel ?? nodeId)}.{WildcardRoot(save.PublicHostWildcard ?? "*.app.localhost")}";
                    var clash = _publicEndpoints.Values.FirstOrDefault(other => other.Id != id
                        && (isTcp
                            ? other.IsTcp && other.PublicPort == save.PublicPort && save.PublicPort is not null
                            : !other.IsTcp && string.Equals(other.PublicHost, publicHost, StringComparison.OrdinalIgnoreCase)));
                    if (clash is not null)
                    {
                        error = isTcp ? $"Public port {save.PublicPort} is already used." : $"Public host {publicHost} is already used.";
                    }
                    else
                    {
                        endpoint = new StubPublicEndpoint(id, save, mode, publicHost, nodeId, _emailsByKey.GetValueOrDefault(sender.AccessKey), existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow);
                        _publicEndpoints[id] = endpoint;
                        _publicTcpListeners.TryRemove(id, out oldListener);
                    }
                }
            }
        }

        oldListener?.Stop();
        if (endpoint is not null && endpoint.IsTcp && endpoint.Enabled)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, endpoint.PublicPort ?? 0);
                listener.Start();
                endpoint.PublicPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                _publicTcpListeners[endpoint.Id] = listener;
                _ = Task.Run(() => AcceptPublicTcpAsync(endpoint, listener));
            }
            catch (SocketException ex)
            {
                lock (_gate)
                {
                    _publicEndpoints.Remove(endpoint.Id);
                }

                error = $"Public port {endpoint.PublicPort} cannot be opened: {ex.Message}";
                endpoint = null;
            }
        }

        await sender.TrySendAsync(ProxyMessageKind.PublicEndpointAck, error is null
            ? new ClientPublicEndpointAckMessage(save.RequestId, true, $"Public endpoint {endpoint!.Id} saved: {AddressOf(endpoint, sender.BaseUrl)}.", ToView(endpoint, sender.BaseUrl))
            : new ClientPublicEndpointAckMessage(save.RequestId, false, error));
        if (error is null)
        {
            await BroadcastSnapshotsAsync();
        }
    }

    private async Task HandleDeletePublicEndpointAsync(StubNodeConnection sender, ClientPublicEndpointDeleteMessage delete)
    {
        bool removed;
        lock (_gate)
        {
            removed = _publicEndpoints.Remove(delete.Id ?? string.Empty);
        }

        if (_publicTcpListeners.TryRemove(delete.Id ?? string.Empty, out var listener))
        {
            listener.Stop();
        }

        await sender.TrySendAsync(ProxyMessageKind.PublicEndpointAck, removed
            ? new ClientPublicEndpointAckMessage(delete.RequestId, true, $"Public endpoint {delete.Id} deleted.")
            : new ClientPublicEndpointAckMessage(delete.RequestId, false, $"Public endpoint '{delete.Id}' was not found."));
        if (removed)
        {
            await BroadcastSnapshotsAsync();
        }
    }

    private static string Slug(string value)
    {
        var slug = new string(value.Trim().ToLowerInvariant().Select(ch => char.IsAsciiLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        return slug.Length == 0 ? "app" : slug;
    }

    private static string WildcardRoot(string wildcard)
    {
        var root = wildcard.Trim().ToLowerInvariant();
        return root.StartsWith("*.", StringComparison.Ordinal) ? root[2..] : root;
    }

    private static string AddressOf(StubPublicEndpoint endpoint, string baseUrl)
        => endpoint.IsTcp ? $"tcp://{endpoint.PublicHost}:{endpoint.PublicPort}" : $"http://{endpoint.PublicHost}:{new Uri(baseUrl).Port}";

    private List<ClientPublicEndpointView> BuildPublicEndpointViews(string baseUrl)
    {
        lock (_gate)
        {
            return _publicEndpoints.Values.OrderBy(e => e.CreatedAtUtc).Select(e => ToView(e, baseUrl)).ToList();
        }
    }

    private ClientPublicEndpointView ToView(StubPublicEndpoint e, string baseUrl)
    {
        var owner = ResolveOwner(e);
        return new ClientPublicEndpointView(
            e.Id, e.Enabled, e.Mode, e.PublicHost, e.PublicPort, AddressOf(e, baseUrl), e.UserEmail ?? string.Empty, e.NodeId, e.Save.SourceAppId ?? owner.Connection?.AppId ?? string.Empty,
            e.Save.TargetRouteKey ?? string.Empty, e.Save.TargetScheme ?? "http", owner.Host ?? string.Empty, owner.Port, e.Save.TargetPathPrefix ?? string.Empty,
            e.Save.TargetProxyMode ?? string.Empty, e.Save.AccessMode ?? "public",
            !e.Enabled ? "disabled" : owner.Connection is null ? "offline" : "active",
            !e.Enabled ? "The publication is disabled." : owner.Connection is null ? "The owning node is not connected." : "Serving.",
            e.IsTcp ? string.Empty : $"{e.PublicHost} must resolve to 127.0.0.1 (*.localhost does), or use {baseUrl}/public/{e.PublicHost}/.",
            e.CreatedAtUtc, e.UpdatedAtUtc);
    }

    private (StubNodeConnection? Connection, string? Host, int Port) ResolveOwner(StubPublicEndpoint endpoint)
    {
        lock (_gate)
        {
            if (!string.IsNullOrWhiteSpace(endpoint.Save.TargetRouteKey))
            {
                foreach (var connection in _connections.Where(c => c.Matches(endpoint.NodeId, endpoint.Save.SourceAppId)))
                {
                    var route = connection.Routes.FirstOrDefault(r => r.Kind == RouteKind.Publish && r.Enabled
                        && string.Equals(r.RouteKey?.Trim(), endpoint.Save.TargetRouteKey.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (route is not null)
                    {
                        return (connection, route.LocalHost, route.LocalPort);
                    }
                }

                return (null, null, 0);
            }

            return (_connections.FirstOrDefault(c => c.Matches(endpoint.NodeId, endpoint.Save.SourceAppId)), endpoint.Save.TargetHost, endpoint.Save.TargetPort ?? 0);
        }
    }

    private StubPublicEndpoint? FindHttpEndpoint(string host)
    {
        lock (_gate)
        {
            return _publicEndpoints.Values.FirstOrDefault(e => !e.IsTcp && string.Equals(e.PublicHost, host, StringComparison.OrdinalIgnoreCase));
        }
    }

    private async Task<bool> TryServePublicHttpByHostAsync(HttpContext context)
    {
        if (FindHttpEndpoint(context.Request.Host.Host) is not { } endpoint)
        {
            return false;
        }

        await ServePublicHttpAsync(context, endpoint, context.Request.Path + context.Request.QueryString);
        return true;
    }

    private async Task ServePublicHttpByPathAsync(HttpContext context)
    {
        var host = context.Request.RouteValues["publicHost"]?.ToString() ?? string.Empty;
        if (FindHttpEndpoint(host) is not { } endpoint)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            await context.Response.WriteAsync($"No public endpoint for {host}.");
            return;
        }

        await ServePublicHttpAsync(context, endpoint, "/" + (context.Request.RouteValues["path"]?.ToString() ?? string.Empty) + context.Request.QueryString);
    }

    private async Task ServePublicHttpAsync(HttpContext context, StubPublicEndpoint endpoint, string pathAndQuery)
    {
        var owner = ResolveOwner(endpoint);
        if (!endpoint.Enabled || owner.Connection is null)
        {
            context.Response.StatusCode = endpoint.Enabled ? StatusCodes.Status502BadGateway : StatusCodes.Status404NotFound;
            await context.Response.WriteAsync(endpoint.Enabled ? "The node serving this address is offline." : "This publication is disabled.");
            return;
        }

        var node = owner.Connection;
        var exchange = new StubPublicHttpExchange(node);
        var requestId = Guid.NewGuid();
        _httpExchanges[requestId] = exchange;
        try
        {
            var request = context.Request;
            var hasBody = request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0;
            var headers = request.Headers.ToDictionary(h => h.Key, h => h.Value.Select(v => v ?? string.Empty).ToArray(), StringComparer.OrdinalIgnoreCase);
            headers["Host"] = [endpoint.PublicHost];
            await node.SendAsync(ProxyMessageKind.PublicHttpRequestStart, new PublicHttpRequestStartMessage(
                requestId, endpoint.Id, request.Method, request.Scheme, endpoint.PublicHost, pathAndQuery,
                endpoint.Save.TargetScheme ?? "http", owner.Host ?? "127.0.0.1", owner.Port, endpoint.Save.TargetPathPrefix ?? string.Empty,
                headers, hasBody, endpoint.Save.TargetProxyMode), context.RequestAborted);
            if (hasBody)
            {
                var buffer = new byte[32 * 1024];
                int read;
                while ((read = await request.Body.ReadAsync(buffer, context.RequestAborted)) > 0)
                {
                    await node.SendAsync(ProxyMessageKind.PublicHttpRequestBody, new PublicHttpRequestBodyMessage(requestId, Convert.ToBase64String(buffer, 0, read)), context.RequestAborted);
                }

                await node.SendAsync(ProxyMessageKind.PublicHttpRequestBody, new PublicHttpRequestBodyMessage(requestId, string.Empty, Completed: true), context.RequestAborted);
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var started = false;
            await foreach (var part in exchange.Parts.Reader.ReadAllAsync(timeout.Token))
            {
                if (part.Start is { } start)
                {
                    started = true;
                    context.Response.StatusCode = start.StatusCode;
                    if (!string.IsNullOrWhiteSpace(start.ReasonPhrase))
                    {
                        context.Features.Get<IHttpResponseFeature>()!.ReasonPhrase = start.ReasonPhrase;
                    }

                    foreach (var (name, values) in start.Headers)
                    {
                        if (!name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                            && !name.Equals("Connection", StringComparison.OrdinalIgnoreCase)
                            && !name.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase))
                        {
                            context.Response.Headers[name] = values;
                        }
                    }

                    continue;
                }

                var body = part.Body!;
                if (!string.IsNullOrWhiteSpace(body.Error))
                {
                    if (started)
                    {
                        context.Abort();
                        return;
                    }

                    context.Response.StatusCode = StatusCodes.Status502BadGateway;
                    await context.Response.WriteAsync(body.Error, timeout.Token);
                    return;
                }

                if (!started)
                {
                    started = true;
                    context.Response.StatusCode = StatusCodes.Status200OK;
                }

                if (!string.IsNullOrEmpty(body.Data))
                {
                    await context.Response.Body.WriteAsync(Convert.FromBase64String(body.Data), timeout.Token);
                }

                if (body.Completed)
                {
                    return;
                }
            }

            if (!started)
            {
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
                await context.Response.WriteAsync(exchange.AbortReason ?? "The node closed the request.");
            }
            else
            {
                context.Abort();
            }
        }
        catch (OperationCanceledException)
        {
            await node.TrySendAsync(ProxyMessageKind.PublicHttpAbort, new PublicHttpAbortMessage(requestId, "The public request was cancelled or timed out."));
            if (!context.Response.HasStarted && !context.RequestAborted.IsCancellationRequested)
            {
                context.Response.StatusCode = StatusCodes.Status504GatewayTimeout;
            }
        }
        finally
        {
            _httpExchanges.TryRemove(requestId, out _);
        }
    }

    private void HandlePublicHttpResponseStart(PublicHttpResponseStartMessage start)
    {
        if (_httpExchanges.TryGetValue(start.RequestId, out var exchange))
        {
            exchange.Parts.Writer.TryWrite(new StubHttpPart(start, null));
        }
    }

    private async Task HandlePublicHttpResponseBodyAsync(PublicHttpResponseBodyMessage body)
    {
        if (_httpExchanges.TryGetValue(body.RequestId, out var exchange))
        {
            await exchange.Parts.Writer.WriteAsync(new StubHttpPart(null, body));
        }
    }

    private void HandlePublicHttpAbortFromNode(PublicHttpAbortMessage abort)
    {
        if (_httpExchanges.TryGetValue(abort.RequestId, out var exchange))
        {
            exchange.AbortReason = abort.Reason;
            exchange.Parts.Writer.TryComplete();
        }
    }

    private async Task AcceptPublicTcpAsync(StubPublicEndpoint endpoint, TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch
            {
                return;
            }

            _ = Task.Run(() => ServePublicTcpAsync(endpoint, client));
        }
    }

    private async Task ServePublicTcpAsync(StubPublicEndpoint endpoint, TcpClient client)
    {
        var owner = ResolveOwner(endpoint);
        if (owner.Connection is null)
        {
            client.Dispose();
            return;
        }

        var connectionId = Guid.NewGuid();
        var tcp = new StubPublicTcpConnection(owner.Connection, client);
        _tcpConnections[connectionId] = tcp;
        try
        {
            await owner.Connection.SendAsync(ProxyMessageKind.PublicTcpOpen, new PublicTcpOpenMessage(
                connectionId, endpoint.Id, "tcp", owner.Host ?? "127.0.0.1", owner.Port, endpoint.Save.TargetProxyMode), CancellationToken.None);
            if (!await tcp.Opened.Task.WaitAsync(TimeSpan.FromSeconds(15)))
            {
                return;
            }

            var stream = client.GetStream();
            var buffer = new byte[32 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                await owner.Connection.SendAsync(ProxyMessageKind.PublicTcpData, new PublicTcpDataMessage(connectionId, Convert.ToBase64String(buffer, 0, read)), CancellationToken.None);
            }

            if (!tcp.ClosedByNode)
            {
                await owner.Connection.TrySendAsync(ProxyMessageKind.PublicTcpClose, new PublicTcpCloseMessage(connectionId, "The public client closed the connection."));
            }
        }
        catch
        {
            if (!tcp.ClosedByNode)
            {
                await owner.Connection.TrySendAsync(ProxyMessageKind.PublicTcpClose, new PublicTcpCloseMessage(connectionId, "The public connection failed."));
            }
        }
        finally
        {
            _tcpConnections.TryRemove(connectionId, out _);
            client.Dispose();
        }
    }

    private void HandlePublicTcpOpened(PublicTcpOpenedMessage opened)
    {
        if (_tcpConnections.TryGetValue(opened.ConnectionId, out var tcp))
        {
            tcp.Opened.TrySetResult(opened.Accepted);
        }
    }

    private async Task HandlePublicTcpDataFromNodeAsync(PublicTcpDataMessage data)
    {
        if (_tcpConnections.TryGetValue(data.ConnectionId, out var tcp))
        {
            try
            {
                await tcp.Client.GetStream().WriteAsync(Convert.FromBase64String(data.Data));
            }
            catch
            {
                tcp.Client.Dispose();
            }
        }
    }

    private void HandlePublicTcpCloseFromNode(PublicTcpCloseMessage close)
    {
        if (_tcpConnections.TryGetValue(close.ConnectionId, out var tcp))
        {
            tcp.ClosedByNode = true;
            tcp.Opened.TrySetResult(false);
            try
            {
                tcp.Client.Client.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }

            tcp.Client.Dispose();
        }
    }

    private void AbortPublicTrafficOf(StubNodeConnection connection)
    {
        foreach (var (requestId, _) in _httpExchanges.Where(e => e.Value.Node == connection))
        {
            HandlePublicHttpAbortFromNode(new PublicHttpAbortMessage(requestId, "The node serving this address disconnected."));
        }

        foreach (var (connectionId, _) in _tcpConnections.Where(t => t.Value.Node == connection))
        {
            HandlePublicTcpCloseFromNode(new PublicTcpCloseMessage(connectionId, "The node disconnected."));
        }
    }
}

internal sealed class StubPublicEndpoint(string id, ClientPublicEndpointSaveMessage save, string mode, string publicHost, string nodeId, string? userEmail, DateTimeOffset createdAtUtc)
{
    public string Id { get; } = id;
    public ClientPublicEndpointSaveMessage Save { get; } = save;
    public string Mode { get; } = mode;
    public bool IsTcp => Mode == "tcp";
    public bool Enabled => Save.Enabled;
    public string PublicHost { get; } = publicHost;
    public int? PublicPort { get; set; } = save.PublicPort;
    public string NodeId { get; } = nodeId;
    public string? UserEmail { get; } = userEmail;
    public DateTimeOffset CreatedAtUtc { get; } = createdAtUtc;
    public DateTimeOffset UpdatedAtUtc { get; } = DateTimeOffset.UtcNow;
}

internal sealed record StubHttpPart(PublicHttpResponseStartMessage? Start, PublicHttpResponseBodyMessage? Body);

internal sealed class StubPublicHttpExchange(StubNodeConnection node)
{
    public StubNodeConnection Node { get; } = node;
    public Channel<StubHttpPart> Parts { get; } = Channel.CreateUnbounded<StubHttpPart>();
    public string? AbortReason { get; set; }
}

internal sealed class StubPublicTcpConnection(StubNodeConnection node, TcpClient client)
{
    public StubNodeConnection Node { get; } = node;
    public TcpClient Client { get; } = client;
    public TaskCompletionSource<bool> Opened { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public bool ClosedByNode { get; set; }
}
