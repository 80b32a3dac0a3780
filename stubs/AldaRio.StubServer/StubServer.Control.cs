// Stand-in for the AldaRio relay server (not the real one): the /ws control channel (handshake, agreement, nodes, routes, snapshot, tunnels).
//
// Handshake (../shared/PLAN.md "Protocol choices"): ClientHello (plain) -> the key is found by AccessKeyId (or by the proof), the proof
// CreateProof(key, clientNonce, clientPublicKey) is checked; a refusal is a plain Error. ServerHello (plain) carries the server's P-256 key,
// nonce and proof CreateProof(key, serverNonce, serverPublicKey, extra: clientNonce); both sides then encrypt with
// DeriveKey(ECDiffieHellman.DeriveKeyMaterial(peer), key, clientNonce, serverNonce).
// Agreement: when the client says SupportsAgreementPrompt, the first encrypted message is AgreementStatus. If RequiresPrompt, the server waits
// for AgreementDecision and answers AgreementDecisionAck (codes agreement_accepted / agreement_deferred / agreement_declined; declined closes).
// A client without SupportsAgreementPrompt gets Error agreement_required when a revision is pending for its key.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using AldaRio.Shared;
using Microsoft.AspNetCore.Http;

namespace AldaRio.StubServer;

public sealed partial class StubServer
{
    private readonly List<StubNodeConnection> _connections = [];

    /// <summary>The last unexpected error that closed a control connection (a message the stand-in could not handle).</summary>
    public Exception? LastConnectionError { get; private set; }

    private readonly Dictionary<Guid, StubTunnel> _tunnels = [];
    private readonly List<(string NodeId, string? AppId, TaskCompletionSource<NodeControlAckMessage> Source)> _pendingNodeControl = [];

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
        catch (Exception ex)
        {
            LastConnectionError = ex;
            if (_options.ConsoleMode)
            {
                Console.Error.WriteLine($"Control connection of {connection?.NodeId} failed: {ex}");
            }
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
        if (first is null)
        {
            return null;
        }

        if (first.Kind != ProxyMessageKind.ClientHello)
        {
            await RefuseAsync(channel, "handshake_required", "The first message must be ClientHello.");
            return null;
        }

        var hello = first.Deserialize<ClientHelloMessage>();
        byte[] clientNonce;
        byte[] clientPublicKey;
        try
        {
            clientNonce = Convert.FromBase64String(hello.Nonce);
            clientPublicKey = Convert.FromBase64String(hello.PublicKey);
        }
        catch (FormatException)
        {
            await RefuseAsync(channel, "handshake_invalid", "ClientHello carries an invalid key or nonce.");
            return null;
        }

        var accessKey = FindAccessKeyForHello(hello, clientNonce, clientPublicKey);
        if (accessKey is null)
        {
            await RefuseAsync(channel, "access_key_invalid", "The access key is not recognized by the server. Register an e-mail to get a valid key.");
            return null;
        }

        var agreementPending = _options.AgreementRevision is not null && !IsAgreementAccepted(accessKey);
        if (agreementPending && !hello.SupportsAgreementPrompt)
        {
            await RefuseAsync(channel, "agreement_required", $"Agreement revision {_options.AgreementRevision} must be accepted before connecting.");
            return null;
        }

        var keyBytes = Encoding.UTF8.GetBytes(accessKey);
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] sharedSecret;
        try
        {
            using var peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(clientPublicKey, out _);
            sharedSecret = ecdh.DeriveKeyMaterial(peer.PublicKey);
        }
        catch (CryptographicException)
        {
            await RefuseAsync(channel, "handshake_invalid", "ClientHello carries an invalid public key.");
            return null;
        }

        var serverNonce = RandomNumberGenerator.GetBytes(32);
        var serverPublicKey = ecdh.ExportSubjectPublicKeyInfo();
        await channel.SendPlainAsync(ProxyMessageKind.ServerHello, new ServerHelloMessage(
            "aldario-stub",
            Convert.ToBase64String(serverPublicKey),
            Convert.ToBase64String(serverNonce),
            SessionCrypto.CreateProof(keyBytes, serverNonce, serverPublicKey, clientNonce)), cancellationToken);
        channel.EnableEncryption(new SessionCrypto(SessionCrypto.DeriveKey(sharedSecret, keyBytes, clientNonce, serverNonce)));

        var connection = new StubNodeConnection(socket, channel, accessKey, hello, baseUrl);
        if (hello.SupportsAgreementPrompt)
        {
            await connection.SendAsync(ProxyMessageKind.AgreementStatus, BuildAgreementStatus(accessKey, agreementPending), cancellationToken);
            if (agreementPending && !await RunAgreementPromptAsync(connection, cancellationToken))
            {
                return null;
            }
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
        List<string> candidates;
        lock (_gate)
        {
            candidates = _emailsByKey.Keys.ToList();
        }

        if (!string.IsNullOrWhiteSpace(hello.AccessKeyId))
        {
            candidates = candidates.Where(key => string.Equals(ComputeAccessKeyId(key), hello.AccessKeyId.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        }

        return candidates.FirstOrDefault(key => CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(SessionCrypto.CreateProof(Encoding.UTF8.GetBytes(key), clientNonce, clientPublicKey)),
            Encoding.ASCII.GetBytes(hello.Proof ?? string.Empty)));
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

    private AgreementStatusMessage BuildAgreementStatus(string accessKey, bool requiresPrompt)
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
            _options.AgreementCanDefer,
            0,
            revision is null ? null : $"# AldaRio terms {revision}\n\nStand-in terms text.",
            revision is null ? null : $"<h1>AldaRio terms {revision}</h1><p>Stand-in terms text.</p>",
            requiresPrompt ? "Please review and accept the current terms to continue." : null);
    }

    private async Task<bool> RunAgreementPromptAsync(StubNodeConnection connection, CancellationToken cancellationToken)
    {
        var reply = await connection.Channel.ReceiveAsync(cancellationToken).WaitAsync(TimeSpan.FromMinutes(10), cancellationToken);
        if (reply is null)
        {
            return false;
        }

        if (reply.Kind != ProxyMessageKind.AgreementDecision)
        {
            await connection.SendAsync(ProxyMessageKind.Error, new ErrorMessage("agreement_required", "An AgreementDecision was expected."), CancellationToken.None);
            await connection.Channel.CloseAsync(WebSocketCloseStatus.PolicyViolation, "agreement_required", CancellationToken.None);
            return false;
        }

        var decision = reply.Deserialize<AgreementDecisionMessage>();
        AgreementDecisionAckMessage ack;
        if (!string.Equals(decision.RevisionId, _options.AgreementRevision, StringComparison.Ordinal))
        {
            ack = new AgreementDecisionAckMessage(false, "agreement_revision_mismatch", $"Revision {decision.RevisionId} is not the current revision.", false);
        }
        else if (decision.Accepted)
        {
            lock (_gate)
            {
                _agreementAcceptedKeys.Add(connection.AccessKey);
            }

            ack = new AgreementDecisionAckMessage(true, "agreement_accepted", "The terms were accepted.", true);
        }
        else if (decision.Deferred && _options.AgreementCanDefer)
        {
            ack = new AgreementDecisionAckMessage(true, "agreement_deferred", "The decision was deferred; you will be asked again on the next connection.", true);
        }
        else
        {
            ack = new AgreementDecisionAckMessage(false, "agreement_declined", "The terms were declined; the connection is not allowed.", false);
        }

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

                    break;
                case ProxyMessageKind.CloseTunnel:
                    var close = envelope.Deserialize<CloseTunnelMessage>();
                    await CloseTunnelAsync(close.TunnelId, close.Reason ?? $"Closed by {connection.NodeId}.", except: connection, requireParticipant: null);
                    break;
                case ProxyMessageKind.NodeControlAck:
                    HandleNodeControlAck(connection, envelope.Deserialize<NodeControlAckMessage>());
                    break;
                case ProxyMessageKind.TunnelDiagnostic:
                    _diagnostics.Enqueue(envelope.Deserialize<TunnelDiagnosticMessage>());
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
                default:
                    await connection.TrySendAsync(ProxyMessageKind.Error, new ErrorMessage("unsupported_message", $"The stand-in server does not handle {envelope.Kind}."));
                    break;
            }
        }
    }

    private static TunnelBinaryFrame ToFrame(TunnelDataMessage message) => new(message.TunnelId, Convert.FromBase64String(message.Data));

    private async Task ForwardToNodeAsync<T>(StubNodeConnection sender, string nodeId, ProxyMessageKind kind, T payload)
    {
        var targets = FindConnections(nodeId, null);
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

    private List<StubNodeConnection> FindConnections(string nodeId, string? appId)
    {
        lock (_gate)
        {
            return _connections.Where(c => string.Equals(c.NodeId, nodeId?.Trim(), StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrWhiteSpace(appId) || string.Equals(c.AppId, appId.Trim(), StringComparison.OrdinalIgnoreCase)))
                .ToList();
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
            if (provider is not null && !_tunnels.ContainsKey(request.TunnelId))
            {
                tunnel = new StubTunnel(request.TunnelId, request.RouteKey!.Trim(), request.Transport, consumer, provider);
                _tunnels[tunnel.Id] = tunnel;
            }
        }

        if (tunnel is null)
        {
            var error = provider is null
                ? $"Route '{request.RouteKey}' ({request.Transport}) is not published by any connected node."
                : $"Tunnel {request.TunnelId} already exists.";
            await consumer.TrySendAsync(ProxyMessageKind.TunnelOpened, new TunnelOpenedMessage(request.TunnelId, false, Error: error));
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
            else if (opened.IsQueued)
            {
                tunnel.State = "queued";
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
                await provider.TrySendTunnelDataAsync(frame, _options.SupportsBinaryTunnelData);
            }
        }

        await BroadcastSnapshotsAsync();
        if (opened.Accepted && _options.OfferRelayCoreOnTunnelOpen)
        {
            _ = Task.Run(() => OfferRelayCoreAsync(tunnel.Id));
        }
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
    public async Task<bool> CloseTunnelAsync(Guid tunnelId, string reason, StubNodeConnection? except = null, StubNodeConnection? requireParticipant = null)
    {
        StubTunnel? tunnel;
        lock (_gate)
        {
            if (!_tunnels.TryGetValue(tunnelId, out tunnel)
                || (requireParticipant is not null && tunnel.Consumer != requireParticipant && tunnel.Provider != requireParticipant))
            {
                return false;
            }

            _tunnels.Remove(tunnelId);
        }

        var message = new CloseTunnelMessage(tunnelId, reason);
        foreach (var participant in new[] { tunnel.Consumer, tunnel.Provider }.Distinct().Where(p => p != except))
        {
            await participant.TrySendAsync(ProxyMessageKind.CloseTunnel, message);
        }

        DetachRelay(tunnel);
        await BroadcastSnapshotsAsync();
        return true;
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
            foreach (var pending in _pendingNodeControl.Where(p => connection.Matches(p.NodeId, p.AppId)).ToList())
            {
                pending.Source.TrySetException(new InvalidOperationException($"Node '{connection.NodeId}' disconnected before acknowledging."));
                _pendingNodeControl.Remove(pending);
            }
        }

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

    /// <summary>Drops the control sockets of a node (the client sees an unexpected close).</summary>
    public int DisconnectNode(string nodeId)
    {
        var targets = FindConnections(nodeId, null);
        foreach (var target in targets)
        {
            target.Abort();
        }

        return targets.Count;
    }

    /// <summary>Sends a NodeControlCommand to the node (first connection of it, or of the app) and waits for its NodeControlAck.</summary>
    public async Task<NodeControlAckMessage> SendNodeControlAsync(string nodeId, NodeControlCommandMessage command, TimeSpan? timeout = null, string? appId = null)
    {
        var target = FindConnections(nodeId, appId).FirstOrDefault()
            ?? throw new InvalidOperationException($"Node '{nodeId}' is not connected.");
        var source = new TaskCompletionSource<NodeControlAckMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var pending = (target.NodeId, (string?)target.AppId, source);
        lock (_gate)
        {
            _pendingNodeControl.Add(pending);
        }

        try
        {
            await target.SendAsync(ProxyMessageKind.NodeControlCommand, command, CancellationToken.None);
            return await source.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(10));
        }
        finally
        {
            lock (_gate)
            {
                _pendingNodeControl.Remove(pending);
            }
        }
    }

    private void HandleNodeControlAck(StubNodeConnection connection, NodeControlAckMessage ack)
    {
        _nodeControlAcks.Enqueue(new StubNodeControlAck(connection.NodeId, connection.AppId, ack, DateTimeOffset.UtcNow));
        lock (_gate)
        {
            var pending = _pendingNodeControl.FirstOrDefault(p => connection.Matches(p.NodeId, p.AppId));
            if (pending.Source is not null)
            {
                _pendingNodeControl.Remove(pending);
                pending.Source.TrySetResult(ack);
            }
        }
    }

    /// <summary>The snapshot as the given connection would see it (null: no viewer, agreement not personalised).</summary>
    public SnapshotResponseMessage GetSnapshot() => BuildSnapshot(null, BaseUrl);

    /// <summary>Waits until a session (tunnel) of the route key is open and returns it.</summary>
    public async Task<SessionDescriptor> WaitForSessionAsync(string routeKey, TimeSpan timeout)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (true)
        {
            var session = GetSnapshot().Sessions.FirstOrDefault(s => string.Equals(s.RouteKey, routeKey, StringComparison.OrdinalIgnoreCase) && s.State == "active");
            if (session is not null)
            {
                return session;
            }

            if (DateTimeOffset.UtcNow > deadline)
            {
                throw new TimeoutException($"No open session for route '{routeKey}'.");
            }

            await Task.Delay(25);
        }
    }

    /// <summary>Waits until a node (optionally with the given number of routes registered) is connected.</summary>
    public async Task WaitForNodeAsync(string nodeId, TimeSpan timeout, int minRoutes = 0)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (!FindConnections(nodeId, null).Any(c => c.Routes.Count >= minRoutes))
        {
            if (DateTimeOffset.UtcNow > deadline)
            {
                throw new TimeoutException($"Node '{nodeId}' did not connect.");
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
            _options.ServerVersion,
            _options.SupportsBinaryTunnelData,
            _options.SupportsTunnelDiagnostics,
            agreement,
            BuildPublicEndpointViews(baseUrl),
            new ClientPublicEndpointPolicy(["*.app.localhost", "*.share.localhost"], ["127.0.0.1"], [new ClientPublicEndpointPortRange(1024, 65535)], 0),
            BuildServiceEndpoints(baseUrl));
    }

    private static ClientServiceEndpoints BuildServiceEndpoints(string baseUrl)
        => new(baseUrl, baseUrl, baseUrl, baseUrl, "ws" + baseUrl[4..] + "/ws");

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
public sealed class StubNodeConnection
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly WebSocket _socket;

    internal StubNodeConnection(WebSocket socket, SecureWebSocketChannel channel, string accessKey, ClientHelloMessage hello, string baseUrl)
    {
        _socket = socket;
        Channel = channel;
        AccessKey = accessKey;
        NodeId = hello.NodeId.Trim().ToLowerInvariant();
        AppId = (hello.AppId ?? string.Empty).Trim().ToLowerInvariant();
        NodeName = hello.NodeName;
        BaseUrl = baseUrl;
    }

    internal SecureWebSocketChannel Channel { get; }

    public string AccessKey { get; }

    public string NodeId { get; }

    public string AppId { get; }

    public string NodeName { get; }

    public string BaseUrl { get; }

    public DateTimeOffset ConnectedAtUtc { get; } = DateTimeOffset.UtcNow;

    public NodeDescriptor? Node { get; internal set; }

    public List<RouteRegistration> Routes { get; internal set; } = [];

    public bool IsOpen { get; internal set; } = true;

    internal bool Matches(string nodeId, string? appId)
        => string.Equals(NodeId, nodeId, StringComparison.OrdinalIgnoreCase)
           && (string.IsNullOrWhiteSpace(appId) || string.Equals(AppId, appId, StringComparison.OrdinalIgnoreCase));

    internal async Task SendAsync<T>(ProxyMessageKind kind, T payload, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await Channel.SendAsync(kind, payload, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    internal async Task<bool> TrySendAsync<T>(ProxyMessageKind kind, T payload)
    {
        try
        {
            await SendAsync(kind, payload, CancellationToken.None);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal async Task<bool> TrySendTunnelDataAsync(TunnelBinaryFrame frame, bool binary)
    {
        try
        {
            await _sendLock.WaitAsync();
            try
            {
                if (binary)
                {
                    await Channel.SendTunnelDataAsync(frame.TunnelId, frame.Payload, CancellationToken.None);
                }
                else
                {
                    await Channel.SendAsync(ProxyMessageKind.TunnelData, new TunnelDataMessage(frame.TunnelId, Convert.ToBase64String(frame.Payload)), CancellationToken.None);
                }
            }
            finally
            {
                _sendLock.Release();
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    internal void Abort()
    {
        IsOpen = false;
        _socket.Abort();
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
}
