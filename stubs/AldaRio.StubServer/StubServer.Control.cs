// Stand-in for the AldaRio relay server (not the real one): the /ws control channel (handshake, agreement, nodes, routes, snapshot, tunnels).
//
// Handshake (../shared/PLAN.md "Protocol choices"): ClientHello (plain) -> the key is found by AccessKeyId, the proof
// CreateProof(key, clientNonce, clientPublicKey) is checked; a refusal is a plain Error. ServerHello (plain) carries the server's P-256 key,
// nonce and proof CreateProof(key, serverNonce, serverPublicKey, extra: clientNonce); both sides then encrypt with
// DeriveKey(ECDiffieHellman.DeriveKeyMaterial(peer), key, clientNonce, serverNonce).
// Agreement: the first encrypted message is AgreementStatus. If RequiresPrompt, the server waits for AgreementDecision and answers
// AgreementDecisionAck (codes agreement_accepted / agreement_deferred / agreement_declined; declined closes).
// TunnelDiagnostic messages (the snapshot says they are supported) are written to the console in console mode, one line each.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using AldaRio.Shared;
using Microsoft.AspNetCore.Http;

namespace AldaRio.StubServer;

public sealed partial class StubServer
{
    private readonly List<StubNodeConnection> _connections = [];
    private readonly Dictionary<Guid, StubTunnel> _tunnels = [];

    private async Task HandleControlSocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var socket = await context.WebSockets.AcceptWebSocketAsync();
        var channel = new SecureWebSocketChannel(socket);
        StubNodeConnection? connection = null;
        try
        {
            connection = await HandshakeAsync(socket, channel, BaseUrlOf(context), context.RequestAborted);
            if (connection is null)
            {
                return;
            }

            await ReceiveLoopAsync(connection, context.RequestAborted);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or TimeoutException || connection is null || !connection.IsOpen)
        {
        }
        catch (Exception ex) when (_options.ConsoleMode)
        {
            Console.Error.WriteLine($"Control connection of {connection?.NodeId} failed: {ex}");
        }
        catch (Exception)
        {
        }
        finally
        {
            if (connection is not null)
            {
                await RemoveConnectionAsync(connection);
            }

            await channel.DisposeAsync();
        }
    }

    private async Task<StubNodeConnection?> HandshakeAsync(WebSocket socket, SecureWebSocketChannel channel, string baseUrl, CancellationToken cancellationToken)
    {
        var first = await channel.ReceiveAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
        if (first?.Kind != ProxyMessageKind.ClientHello)
        {
            return null;
        }

        // A malformed hello throws here, which just closes the socket.
        var hello = first.Deserialize<ClientHelloMessage>();
        var clientNonce = Convert.FromBase64String(hello.Nonce);
        var clientPublicKey = Convert.FromBase64String(hello.PublicKey);
        var accessKey = FindAccessKeyForHello(hello, clientNonce, clientPublicKey);
        if (accessKey is null)
        {
            await RefuseAsync(channel, "access_key_invalid", "The access key is not recognized by the server. Register an e-mail to get a valid key.");
            return null;
        }

        var keyBytes = Encoding.UTF8.GetBytes(accessKey);
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(clientPublicKey, out _);
        var serverNonce = RandomNumberGenerator.GetBytes(32);
        var serverPublicKey = ecdh.ExportSubjectPublicKeyInfo();
        await channel.SendPlainAsync(ProxyMessageKind.ServerHello, new ServerHelloMessage(
            "aldario-stub",
            Convert.ToBase64String(serverPublicKey),
            Convert.ToBase64String(serverNonce),
            SessionCrypto.CreateProof(keyBytes, serverNonce, serverPublicKey, clientNonce)), cancellationToken);
        channel.EnableEncryption(new SessionCrypto(SessionCrypto.DeriveKey(ecdh.DeriveKeyMaterial(peer.PublicKey), keyBytes, clientNonce, serverNonce), isServer: true));

        // The client always takes the agreement prompt (SupportsAgreementPrompt): AgreementStatus comes first.
        var connection = new StubNodeConnection(socket, channel, accessKey, hello, baseUrl);
        var agreementPending = _options.AgreementRevision is not null && !IsAgreementAccepted(accessKey);
        await connection.SendAsync(ProxyMessageKind.AgreementStatus, BuildAgreementStatus(agreementPending), cancellationToken);
        if (agreementPending && !await RunAgreementPromptAsync(connection, cancellationToken))
        {
            return null;
        }

        List<StubNodeConnection> replaced;
        lock (_gate)
        {
            replaced = _connections.Where(existing => existing.NodeId == connection.NodeId && existing.AppId == connection.AppId).ToList();
            _connections.RemoveAll(replaced.Contains);
            _connections.Add(connection);
        }

        foreach (var old in replaced)
        {
            old.Abort();
        }

        return connection;
    }

    private string? FindAccessKeyForHello(ClientHelloMessage hello, byte[] clientNonce, byte[] clientPublicKey)
    {
        lock (_gate)
        {
            return _emailsByKey.Keys.FirstOrDefault(key => string.Equals(ComputeAccessKeyId(key), hello.AccessKeyId?.Trim(), StringComparison.OrdinalIgnoreCase)
                && CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(SessionCrypto.CreateProof(Encoding.UTF8.GetBytes(key), clientNonce, clientPublicKey)),
                    Encoding.ASCII.GetBytes(hello.Proof ?? string.Empty)));
        }
    }

    private static async Task RefuseAsync(SecureWebSocketChannel channel, string code, string description)
    {
        await channel.SendPlainAsync(ProxyMessageKind.Error, new ErrorMessage(code, description), CancellationToken.None);
        await channel.CloseAsync(WebSocketCloseStatus.PolicyViolation, code, CancellationToken.None);
    }

    private bool IsAgreementAccepted(string accessKey)
    {
        lock (_gate)
        {
            return _agreementAcceptedKeys.Contains(accessKey);
        }
    }

    private AgreementStatusMessage BuildAgreementStatus(bool requiresPrompt)
    {
        var revision = _options.AgreementRevision;
        var accepted = revision is not null && !requiresPrompt;
        return new AgreementStatusMessage(
            revision is not null,
            revision,
            revision is null ? null : $"Terms {revision}",
            revision is null ? null : _agreementPublishedAtUtc,
            null,
            accepted,
            accepted,
            requiresPrompt,
            true,
            0,
            revision is null ? null : $"# AldaRio terms {revision}\n\nStand-in terms text.",
            revision is null ? null : $"<h1>AldaRio terms {revision}</h1><p>Stand-in terms text.</p>",
            requiresPrompt ? "Please review and accept the current terms to continue." : null);
    }

    private async Task<bool> RunAgreementPromptAsync(StubNodeConnection connection, CancellationToken cancellationToken)
    {
        var reply = await connection.Channel.ReceiveAsync(cancellationToken).WaitAsync(TimeSpan.FromMinutes(10), cancellationToken);
        if (reply?.Kind != ProxyMessageKind.AgreementDecision)
        {
            return false;
        }

        var decision = reply.Deserialize<AgreementDecisionMessage>();
        if (decision.Accepted)
        {
            lock (_gate)
            {
                _agreementAcceptedKeys.Add(connection.AccessKey);
            }
        }

        var ack = decision.Accepted
            ? new AgreementDecisionAckMessage(true, "agreement_accepted", "The terms were accepted.", true)
            : decision.Deferred
                ? new AgreementDecisionAckMessage(true, "agreement_deferred", "The decision was deferred; you will be asked again on the next connection.", true)
                : new AgreementDecisionAckMessage(false, "agreement_declined", "The terms were declined; the connection is not allowed.", false);
        await connection.SendAsync(ProxyMessageKind.AgreementDecisionAck, ack, cancellationToken);
        if (!ack.ConnectionAllowed)
        {
            await connection.Channel.CloseAsync(WebSocketCloseStatus.PolicyViolation, ack.Code, CancellationToken.None);
        }

        return ack.ConnectionAllowed;
    }

    private async Task ReceiveLoopAsync(StubNodeConnection connection, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var envelope = await connection.Channel.ReceiveAsync(cancellationToken);
            if (envelope is null)
            {
                return;
            }

            switch (envelope.Kind)
            {
                case ProxyMessageKind.RegisterNode:
                    connection.Node = envelope.Deserialize<RegisterNodeMessage>().Node;
                    await BroadcastSnapshotsAsync();
                    break;
                case ProxyMessageKind.RegisterRoutes:
                    connection.Routes = envelope.Deserialize<RegisterRoutesMessage>().Routes.ToList();
                    await BroadcastSnapshotsAsync();
                    break;
                case ProxyMessageKind.SnapshotRequest:
                    await connection.SendAsync(ProxyMessageKind.SnapshotResponse, BuildSnapshot(connection, connection.BaseUrl), cancellationToken);
                    break;
                case ProxyMessageKind.SaveRoute:
                    var save = envelope.Deserialize<SaveRouteMessage>();
                    await ForwardToNodeAsync(connection, save.NodeId, ProxyMessageKind.SaveRoute, save with { RequestedByNodeId = save.RequestedByNodeId ?? connection.NodeId });
                    break;
                case ProxyMessageKind.DeleteRoute:
                    var delete = envelope.Deserialize<DeleteRouteMessage>();
                    await ForwardToNodeAsync(connection, delete.NodeId, ProxyMessageKind.DeleteRoute, delete with { RequestedByNodeId = delete.RequestedByNodeId ?? connection.NodeId });
                    break;
                case ProxyMessageKind.SavePublicEndpoint:
                    await HandleSavePublicEndpointAsync(connection, envelope.Deserialize<ClientPublicEndpointSaveMessage>());
                    break;
                case ProxyMessageKind.DeletePublicEndpoint:
                    await HandleDeletePublicEndpointAsync(connection, envelope.Deserialize<ClientPublicEndpointDeleteMessage>());
                    break;
                case ProxyMessageKind.OpenTunnelRequest:
                    await HandleOpenTunnelRequestAsync(connection, envelope.Deserialize<OpenTunnelRequestMessage>());
                    break;
                case ProxyMessageKind.TunnelOpened:
                    await HandleTunnelOpenedAsync(connection, envelope.Deserialize<TunnelOpenedMessage>());
                    break;
                case ProxyMessageKind.TunnelData:
                    var frame = envelope.TryGetBinaryTunnelData(out var binary)
                        ? binary
                        : ToFrame(envelope.Deserialize<TunnelDataMessage>());
                    await ForwardTunnelDataAsync(connection, null, frame);
                    break;
                case ProxyMessageKind.HalfCloseTunnel:
                    var halfClose = envelope.Deserialize<HalfCloseTunnelMessage>();
                    if (FindPeer(connection, halfClose.TunnelId) is { } halfClosePeer)
                    {
                        await halfClosePeer.TrySendAsync(ProxyMessageKind.HalfCloseTunnel, halfClose);
                    }

                    lock (_gate)
                    {
                        // Both directions finished: the nodes clean up by themselves, the session is over.
                        if (_tunnels.TryGetValue(halfClose.TunnelId, out var finished) && ++finished.HalfClosedSides == 2)
                        {
                            _tunnels.Remove(halfClose.TunnelId);
                        }
                    }

                    break;
                case ProxyMessageKind.CloseTunnel:
                    var close = envelope.Deserialize<CloseTunnelMessage>();
                    await CloseTunnelAsync(close.TunnelId, close.Reason ?? $"Closed by {connection.NodeId}.", except: connection);
                    break;
                case ProxyMessageKind.NodeControlAck:
                    connection.PendingControlAck?.TrySetResult(envelope.Deserialize<NodeControlAckMessage>());
                    break;
                case ProxyMessageKind.RelayDataPlaneStatus:
                    await HandleRelayDataPlaneStatusAsync(envelope.Deserialize<RelayDataPlaneStatusMessage>());
                    break;
                case ProxyMessageKind.PublicHttpResponseStart:
                    HandlePublicHttpResponseStart(envelope.Deserialize<PublicHttpResponseStartMessage>());
                    break;
                case ProxyMessageKind.PublicHttpResponseBody:
                    await HandlePublicHttpResponseBodyAsync(envelope.Deserialize<PublicHttpResponseBodyMessage>());
                    break;
                case ProxyMessageKind.PublicHttpAbort:
                    HandlePublicHttpAbortFromNode(envelope.Deserialize<PublicHttpAbortMessage>());
                    break;
                case ProxyMessageKind.PublicTcpOpened:
                    HandlePublicTcpOpened(envelope.Deserialize<PublicTcpOpenedMessage>());
                    break;
                case ProxyMessageKind.PublicTcpData:
                    await HandlePublicTcpDataFromNodeAsync(envelope.Deserialize<PublicTcpDataMessage>());
                    break;
                case ProxyMessageKind.PublicTcpClose:
                    HandlePublicTcpCloseFromNode(envelope.Deserialize<PublicTcpCloseMessage>());
                    break;
                case ProxyMessageKind.TunnelDiagnostic:
                    if (_options.ConsoleMode && envelope.Deserialize<TunnelDiagnosticMessage>() is var diagnostic)
                    {
                        Console.WriteLine($"Tunnel {diagnostic.TunnelId} diagnostic from {connection.NodeId} [{diagnostic.Level}] {diagnostic.Stage}: {diagnostic.Message}");
                    }

                    break;
                default:
                    await connection.TrySendAsync(ProxyMessageKind.Error, new ErrorMessage("unsupported_message", $"The stand-in server does not handle {envelope.Kind}."));
                    break;
            }
        }
    }

    private static TunnelBinaryFrame ToFrame(TunnelDataMessage message) => new(message.TunnelId, Convert.FromBase64String(message.Data));

    private async Task ForwardToNodeAsync<T>(StubNodeConnection sender, string nodeId, ProxyMessageKind kind, T payload)
    {
        var targets = FindConnections(nodeId);
        if (targets.Count == 0)
        {
            await sender.TrySendAsync(ProxyMessageKind.Error, new ErrorMessage("node_offline", $"Node '{nodeId}' is not connected."));
            return;
        }

        foreach (var target in targets)
        {
            await target.TrySendAsync(kind, payload);
        }
    }

    private List<StubNodeConnection> FindConnections(string nodeId)
    {
        lock (_gate)
        {
            return _connections.Where(c => c.Matches(nodeId?.Trim() ?? string.Empty, null)).ToList();
        }
    }

    private async Task HandleOpenTunnelRequestAsync(StubNodeConnection consumer, OpenTunnelRequestMessage request)
    {
        StubNodeConnection? provider;
        StubTunnel? tunnel = null;
        lock (_gate)
        {
            provider = _connections.FirstOrDefault(c => c.Routes.Any(route => route.Kind == RouteKind.Publish
                && route.Enabled
                && route.Transport == request.Transport
                && string.Equals(route.RouteKey?.Trim(), request.RouteKey?.Trim(), StringComparison.OrdinalIgnoreCase)));
            if (provider is not null)
            {
                tunnel = new StubTunnel(request.TunnelId, request.RouteKey!.Trim(), request.Transport, consumer, provider);
                _tunnels[tunnel.Id] = tunnel;
            }
        }

        if (tunnel is null)
        {
            await consumer.TrySendAsync(ProxyMessageKind.TunnelOpened, new TunnelOpenedMessage(
                request.TunnelId, false, Error: $"Route '{request.RouteKey}' ({request.Transport}) is not published by any connected node."));
            return;
        }

        await provider!.TrySendAsync(ProxyMessageKind.OpenTunnelCommand, new OpenTunnelCommandMessage(
            tunnel.Id, tunnel.RouteKey, consumer.NodeId, request.ClientEndpoint, request.Transport));
    }

    private async Task HandleTunnelOpenedAsync(StubNodeConnection provider, TunnelOpenedMessage opened)
    {
        StubTunnel? tunnel;
        lock (_gate)
        {
            if (!_tunnels.TryGetValue(opened.TunnelId, out tunnel) || tunnel.Provider != provider)
            {
                return;
            }

            if (opened.Accepted)
            {
                tunnel.State = "flushing";
            }
            else
            {
                _tunnels.Remove(tunnel.Id);
            }
        }

        await tunnel.Consumer.TrySendAsync(ProxyMessageKind.TunnelOpened, opened);
        while (opened.Accepted)
        {
            // Data the consumer sent before the provider accepted (UDP sends at once) goes first, in order.
            List<TunnelBinaryFrame> pending;
            lock (_gate)
            {
                pending = tunnel.PendingToProvider.ToList();
                tunnel.PendingToProvider.Clear();
                if (pending.Count == 0)
                {
                    tunnel.State = "active";
                    break;
                }
            }

            foreach (var frame in pending)
            {
                await provider.TrySendTunnelDataAsync(frame);
            }
        }

        await BroadcastSnapshotsAsync();
    }

    private StubNodeConnection? FindPeer(StubNodeConnection sender, Guid tunnelId)
    {
        lock (_gate)
        {
            if (!_tunnels.TryGetValue(tunnelId, out var tunnel))
            {
                return null;
            }

            return tunnel.Consumer == sender ? tunnel.Provider : tunnel.Provider == sender ? tunnel.Consumer : null;
        }
    }

    /// <summary>Closes a tunnel (a session): both participants but <paramref name="except"/> get CloseTunnel.</summary>
    private async Task CloseTunnelAsync(Guid tunnelId, string reason, StubNodeConnection except)
    {
        StubTunnel? tunnel;
        lock (_gate)
        {
            if (!_tunnels.Remove(tunnelId, out tunnel))
            {
                return;
            }
        }

        var message = new CloseTunnelMessage(tunnelId, reason);
        foreach (var participant in new[] { tunnel.Consumer, tunnel.Provider }.Distinct().Where(p => p != except))
        {
            await participant.TrySendAsync(ProxyMessageKind.CloseTunnel, message);
        }

        DetachRelay(tunnel);
        await BroadcastSnapshotsAsync();
    }

    private async Task RemoveConnectionAsync(StubNodeConnection connection)
    {
        connection.IsOpen = false;
        List<Guid> tunnelIds;
        bool removed;
        lock (_gate)
        {
            removed = _connections.Remove(connection);
            tunnelIds = _tunnels.Values.Where(t => t.Consumer == connection || t.Provider == connection).Select(t => t.Id).ToList();
        }

        connection.PendingControlAck?.TrySetException(new InvalidOperationException($"Node '{connection.NodeId}' disconnected before acknowledging."));

        foreach (var tunnelId in tunnelIds)
        {
            await CloseTunnelAsync(tunnelId, $"Node {connection.NodeId} disconnected.", except: connection);
        }

        AbortPublicTrafficOf(connection);
        if (removed)
        {
            await BroadcastSnapshotsAsync();
        }
    }

    /// <summary>Sends a NodeControlCommand to the node (its first connection) and waits for its NodeControlAck.</summary>
    private async Task<NodeControlAckMessage> SendNodeControlAsync(string nodeId, NodeControlCommandMessage command)
    {
        var target = FindConnections(nodeId).FirstOrDefault()
            ?? throw new InvalidOperationException($"Node '{nodeId}' is not connected.");
        var source = new TaskCompletionSource<NodeControlAckMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        target.PendingControlAck = source;
        await target.SendAsync(ProxyMessageKind.NodeControlCommand, command, CancellationToken.None);
        return await source.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>The snapshot without a viewer (agreement not personalised).</summary>
    public SnapshotResponseMessage GetSnapshot() => BuildSnapshot(null, BaseUrl);

    /// <summary>Waits until a session (tunnel) of the route key is open and returns it.</summary>
    public async Task<SessionDescriptor> WaitForSessionAsync(string routeKey, TimeSpan timeout)
    {
        SessionDescriptor? session = null;
        await WaitUntilAsync(() => (session = GetSnapshot().Sessions.FirstOrDefault(s => string.Equals(s.RouteKey, routeKey, StringComparison.OrdinalIgnoreCase) && s.State == "active")) is not null,
            timeout, $"No open session for route '{routeKey}'.");
        return session!;
    }

    /// <summary>Waits until a node (optionally with the given number of routes registered) is connected.</summary>
    public Task WaitForNodeAsync(string nodeId, TimeSpan timeout, int minRoutes = 0)
        => WaitUntilAsync(() => FindConnections(nodeId).Any(c => c.Routes.Count >= minRoutes), timeout, $"Node '{nodeId}' did not connect.");

    private static async Task WaitUntilAsync(Func<bool> condition, TimeSpan timeout, string timeoutMessage)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (!condition())
        {
            if (DateTimeOffset.UtcNow > deadline)
            {
                throw new TimeoutException(timeoutMessage);
            }

            await Task.Delay(25);
        }
    }

    private SnapshotResponseMessage BuildSnapshot(StubNodeConnection? viewer, string baseUrl)
    {
        List<StubNodeConnection> connections;
        List<StubTunnel> tunnels;
        lock (_gate)
        {
            connections = _connections.ToList();
            tunnels = _tunnels.Values.ToList();
        }

        var nodes = connections.Select(c => (c.Node ?? new NodeDescriptor(c.NodeId, c.NodeName, c.ConnectedAtUtc, true, AppId: c.AppId)) with
        {
            NodeId = c.NodeId,
            AppId = c.AppId,
            IsOnline = true,
            ConnectedAtUtc = c.ConnectedAtUtc,
            AppCount = connections.Count(other => other.NodeId == c.NodeId)
        }).ToList();
        var routes = connections.SelectMany(c => c.Routes.Select(route => route with
        {
            NodeId = string.IsNullOrWhiteSpace(route.NodeId) ? c.NodeId : route.NodeId,
            AppId = route.AppId ?? c.AppId
        })).ToList();
        var sessions = tunnels.Select(t => new SessionDescriptor(t.Id, t.RouteKey, t.Consumer.NodeId, t.Provider.NodeId, t.StartedAtUtc, t.State, t.Consumer.AppId, t.Provider.AppId, t.Transport)).ToList();
        AgreementSnapshotSummary? agreement = null;
        if (_options.AgreementRevision is { } revision)
        {
            var accepted = viewer is not null && IsAgreementAccepted(viewer.AccessKey);
            agreement = new AgreementSnapshotSummary(revision, $"Terms {revision}", _agreementPublishedAtUtc, null, accepted, !accepted);
        }

        return new SnapshotResponseMessage(
            nodes,
            routes,
            sessions,
            ServedVersionId,
            ServedVersion,
            ClientDownloadPath,
            ServerVersion,
            true,
            true,
            agreement,
            BuildPublicEndpointViews(baseUrl),
            new ClientPublicEndpointPolicy(["*.app.localhost", "*.share.localhost"], ["127.0.0.1"], [new ClientPublicEndpointPortRange(1024, 65535)], 0),
            BuildServiceEndpoints(baseUrl));
    }

    private static ClientServiceEndpoints BuildServiceEndpoints(string baseUrl)
        => new(baseUrl, baseUrl, baseUrl, baseUrl, WebSocketUrlOf(baseUrl, "/ws"));

    private async Task BroadcastSnapshotsAsync()
    {
        List<StubNodeConnection> connections;
        lock (_gate)
        {
            connections = _connections.Where(c => c.Node is not null).ToList();
        }

        foreach (var connection in connections)
        {
            await connection.TrySendAsync(ProxyMessageKind.SnapshotResponse, BuildSnapshot(connection, connection.BaseUrl));
        }
    }
}

/// <summary>One control WebSocket of a node/app.</summary>
internal sealed class StubNodeConnection : StubSocket
{
    internal StubNodeConnection(WebSocket socket, SecureWebSocketChannel channel, string accessKey, ClientHelloMessage hello, string baseUrl)
        : base(socket, channel)
    {
        AccessKey = accessKey;
        NodeId = hello.NodeId.Trim().ToLowerInvariant();
        AppId = (hello.AppId ?? string.Empty).Trim().ToLowerInvariant();
        NodeName = hello.NodeName;
        BaseUrl = baseUrl;
    }

    public string AccessKey { get; }

    public string NodeId { get; }

    public string AppId { get; }

    public string NodeName { get; }

    public string BaseUrl { get; }

    public DateTimeOffset ConnectedAtUtc { get; } = DateTimeOffset.UtcNow;

    public NodeDescriptor? Node { get; internal set; }

    public List<RouteRegistration> Routes { get; internal set; } = [];

    public bool IsOpen { get; internal set; } = true;

    internal TaskCompletionSource<NodeControlAckMessage>? PendingControlAck { get; set; }

    internal bool Matches(string nodeId, string? appId)
        => string.Equals(NodeId, nodeId, StringComparison.OrdinalIgnoreCase)
           && (string.IsNullOrWhiteSpace(appId) || string.Equals(AppId, appId, StringComparison.OrdinalIgnoreCase));

    internal override void Abort()
    {
        IsOpen = false;
        base.Abort();
    }
}

/// <summary>A WebSocket of the stand-in (control or relay-core) with one sender at a time.</summary>
internal class StubSocket(WebSocket socket, SecureWebSocketChannel channel)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    internal SecureWebSocketChannel Channel { get; } = channel;

    internal Task SendAsync<T>(ProxyMessageKind kind, T payload, CancellationToken cancellationToken)
        => SendLockedAsync(() => Channel.SendAsync(kind, payload, cancellationToken), cancellationToken);

    internal Task<bool> TrySendAsync<T>(ProxyMessageKind kind, T payload)
        => TrySendLockedAsync(() => Channel.SendAsync(kind, payload, CancellationToken.None));

    internal Task<bool> TrySendTunnelDataAsync(TunnelBinaryFrame frame)
        => TrySendLockedAsync(() => Channel.SendTunnelDataAsync(frame.TunnelId, frame.Payload, CancellationToken.None));

    internal virtual void Abort() => socket.Abort();

    private async Task SendLockedAsync(Func<Task> send, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await send();
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task<bool> TrySendLockedAsync(Func<Task> send)
    {
        try
        {
            await SendLockedAsync(send, CancellationToken.None);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

internal sealed class StubTunnel(Guid id, string routeKey, TransportKind transport, StubNodeConnection consumer, StubNodeConnection provider)
{
    public Guid Id { get; } = id;
    public string RouteKey { get; } = routeKey;
    public TransportKind Transport { get; } = transport;
    public StubNodeConnection Consumer { get; } = consumer;
    public StubNodeConnection Provider { get; } = provider;
    public DateTimeOffset StartedAtUtc { get; } = DateTimeOffset.UtcNow;
    public string State { get; set; } = "opening";
    public string? ConsumerToken { get; set; }
    public string? ProviderToken { get; set; }
    public StubRelaySocket? ConsumerRelay { get; set; }
    public StubRelaySocket? ProviderRelay { get; set; }
    public TaskCompletionSource<bool>? RelaySwitched { get; set; }
    public List<TunnelBinaryFrame> PendingToProvider { get; } = [];
    public int HalfClosedSides { get; set; }
}
