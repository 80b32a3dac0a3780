/*
 * Runs the client side of a relay connection. It opens a WebSocket to the server and proves
 * knowledge of a shared access key in an ECDH handshake. It then settles any pending service
 * agreement, registers this node and its routes, and keeps local listeners in step with the route
 * list. Tunnels start two ways: the server can command this node to open one to a published local
 * target, and local listeners accept connections for enabled Listen routes that name a remote
 * route key. Inbound tunnel data, half-closes and closes pass through one bounded queue per
 * tunnel, so a single worker applies each tunnel's items in arrival order. ConnectCoreAsync always
 * calls DisconnectInternalAsync first, which swaps the connection fields out atomically before
 * tearing them down.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using AldaRio.Shared;

namespace AldaRio.Client;

public sealed partial class ProxyClientAgent : IAsyncDisposable
{
    /// <summary>
    /// Chunk size in bytes: 16 * 1024 = 16384.
    /// </summary>
    private const int TcpTunnelChunkSize = 16 * 1024;
    /// <summary>
    /// Capacity of each per-tunnel inbound queue. Because the queues use
    /// BoundedChannelFullMode.Wait, the 257th pending item makes its writer await until the
    /// tunnel's worker drains one, so a slow local write pushes back on whoever enqueues.
    /// </summary>
    private const int InboundTunnelQueueCapacity = 256;
    private static readonly TimeSpan TunnelOpenResponseTimeout = TimeSpan.FromSeconds(30);
    private static readonly string CurrentClientVersion = Assembly.GetExecutingAssembly().GetName().Version is { } version
        ? $"{version.Major}.{version.Minor}.{version.Build}"
        : "0.0.0";

    /// <summary>
    /// Holds one bounded queue per tunnel id. EnqueueInboundTunnelWorkAsync creates an entry on
    /// first use, and ProcessInboundTunnelQueueAsync removes it when its worker ends.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Channel<InboundTunnelWorkItem>> _inboundTunnelQueues = new();
    private ClientWebSocket? _socket;
    private SecureWebSocketChannel? _channel;
    private CancellationTokenSource? _connectionCts;
    private Task? _receiveLoopTask;
    private ConnectionProfile? _lastConnectionProfile;
    /// <summary>
    /// Set to false while a connect or disconnect is in progress, and set to true only after
    /// ConnectAsync has fully succeeded.
    /// </summary>
    private volatile bool _maintainConnection;
    private volatile bool _disposeRequested;
    private int _restartRequested;
    private Task? _reconnectLoopTask;
    private CancellationTokenSource? _reconnectCts;
    private string? _lastSnapshotSignature;
    private ClientServiceEndpoints? _lastServiceEndpoints;
    /// <summary>
    /// This flag and the next are reset to false for each new connection, before the new channel is
    /// stored.
    /// </summary>
    private volatile bool _serverSupportsBinaryTunnelData;
    private volatile bool _serverSupportsTunnelDiagnostics;

    public event Action<string>? LogReceived;

    public event Action<SnapshotResponseMessage>? SnapshotUpdated;

    public event Action<string>? ConnectionStateChanged;

    public event Action<SaveRouteMessage>? RouteSaveRequested;

    public event Action<DeleteRouteMessage>? RouteDeleteRequested;

    public event Action<ClientPublicEndpointAckMessage>? PublicEndpointAckReceived;

    public Func<ClientAgreementPromptContext, CancellationToken, Task<ClientAgreementPromptDecision>>? AgreementPromptRequestedAsync { get; set; }

    /// <summary>
    /// Both checks are needed: _channel is assigned only after the handshake and the agreement step
    /// succeed, while the socket can be open earlier or can drop later.
    /// </summary>
    public bool IsConnected => _channel is not null && _socket?.State == WebSocketState.Open;

    public string ClientVersion => CurrentClientVersion;

    /// <summary>
    /// Prefers the version id that the update safety store records for the running executable,
    /// passing an empty path when the process path is unknown. When nothing is recorded, it falls
    /// back to the assembly version string.
    /// </summary>
    public string ClientVersionId =>
        _updateSafetyStore.TryGetCurrentInstalledVersion(Environment.ProcessPath ?? string.Empty, CurrentClientVersion)?.VersionId
        ?? CurrentClientVersion;

    private sealed partial class RelayCoreDataConnection : IAsyncDisposable
    {
        /// <summary>
        /// Guards operations on a connection that has begun disposing, so they fail with a clear
        /// InvalidOperationException instead of touching torn-down state.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (IsDisposed)
            {
                throw new InvalidOperationException("RelayCore data connection is closing.");
            }
        }

        /// <summary>
        /// Reads envelopes until the channel returns null, cancellation is requested or a receive
        /// throws. Hello acks complete the pending attach wait for their tunnel. Binary TunnelData
        /// frames are handed to the data callback, and every other kind is dropped.
        /// </summary>
        private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested && _channel is not null)
                {
                    var received = await _channel.ReceiveAsync(cancellationToken);
                    // A null envelope means the data connection was closed, so the loop ends
                    // normally and the finally block still runs.
                    if (received is null)
                    {
                        break;
                    }

                    if (received.Kind == ProxyMessageKind.RelayDataPlaneHelloAck)
                    {
                        var ack = received.Deserialize<RelayDataPlaneHelloAckMessage>()!;
                        // TryRemove completes each pending attach at most once; an ack for a
                        // tunnel with no pending attach is ignored.
                        if (_pendingAcks.TryRemove(ack.TunnelId, out var pendingAck))
                        {
                            pendingAck.TrySetResult(ack);
                        }

                        continue;
                    }

                    // TunnelData that does not decode as a binary frame is skipped on this
                    // connection rather than treated as an error.
                    if (received.Kind != ProxyMessageKind.TunnelData || !received.TryGetBinaryTunnelData(out var frame))
                    {
                        continue;
                    }

                    // The callback is awaited before the next receive, so a slow consumer stalls
                    // reading on this whole data connection.
                    await _onTunnelData(frame, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // During an intentional dispose the exception is the expected result of closing,
                // so it is not logged.
                if (Volatile.Read(ref _intentionalDispose) == 0)
                {
                    _log($"RelayCore connection {_dataUrl} closed: {ex.Message}");
                }
            }
            finally
            {
                // Fails every attach still waiting for an ack, so callers awaiting those tasks get
                // an exception instead of waiting forever.
                foreach (var pendingAck in _pendingAcks.Values)
                {
                    pendingAck.TrySetException(new InvalidOperationException("RelayCore disconnected during attach."));
                }

                // The tunnel ids are copied before Clear so the disconnect callback still learns
                // which tunnels lost their data path. It is skipped when the close was
                // intentional.
                var affected = _attachedTunnels.Keys.ToList();
                _attachedTunnels.Clear();
                if (Volatile.Read(ref _intentionalDispose) == 0)
                {
                    await _onDisconnected(_dataUrl, affected);
                }
            }
        }

    }

    /// <summary>
    /// Owns exactly one local listener, either a TCP listener or a UDP socket, together with the
    /// cancellation source for its loop. UdpBindings maps a local peer key to the tunnel id
    /// carrying that peer's datagrams, with keys compared case-insensitively.
    /// </summary>
    private sealed class ListenerRegistration : IDisposable
    {
        public ConcurrentDictionary<string, Guid> UdpBindings { get; } = new(StringComparer.OrdinalIgnoreCase);

        public ListenerRegistration(LocalRouteEntry route, TcpListener listener, CancellationTokenSource cancellation)
        {
            Route = route;
            Listener = listener;
            Cancellation = cancellation;
        }

        public ListenerRegistration(LocalRouteEntry route, UdpClient udpSocket, CancellationTokenSource cancellation)
        {
            Route = route;
            UdpSocket = udpSocket;
            Cancellation = cancellation;
        }

        public LocalRouteEntry Route { get; }

        public TcpListener? Listener { get; }

        public UdpClient? UdpSocket { get; }

        public CancellationTokenSource Cancellation { get; }

        public static string BuildUdpPeerKey(IPEndPoint endpoint) => endpoint.ToString();

        /// <summary>
        /// Cancels first so the accept or receive loop sees a cancelled token, then stops the
        /// listener or closes the socket to break any pending wait. The source is disposed last,
        /// after nothing else needs it.
        /// </summary>
        public void Dispose()
        {
            Cancellation.Cancel();
            Listener?.Stop();
            UdpSocket?.Dispose();
            Cancellation.Dispose();
        }
    }

    /// <summary>
    /// Normalized connection inputs. The latest one is kept in _lastConnectionProfile.
    /// </summary>
    private sealed record ConnectionProfile(string ServerUrl, string AccessKey, string NodeId, string AppId, string NodeName, ProxyConnectionSettings ProxySettings);

    /// <summary>
    /// Trims the URL and access key, turns a null key into an empty string, and normalizes a null
    /// node name as an empty one.
    /// </summary>
    private static ConnectionProfile BuildConnectionProfile(string serverUrl, string? accessKey, string nodeId, string appId, string? nodeName, ProxyConnectionSettings proxySettings)
        => new(serverUrl.Trim(), accessKey?.Trim() ?? string.Empty, NormalizeNodeId(nodeId), NormalizeAppId(appId), NormalizeNodeName(nodeName ?? string.Empty), proxySettings);

    private sealed record ClientLaunchPlan(string ExecutablePath, string WorkingDirectory, IReadOnlyList<string> Arguments);

    /// <summary>
    /// Local end of one tunnel: a TCP client and its stream, or a UDP socket with an optional peer
    /// endpoint. Each int flag is flipped with Interlocked.Exchange, so its one-time action happens
    /// once even when several threads race.
    /// </summary>
    private sealed class TunnelBinding : IDisposable
    {
        private int _localSendClosed;
        private int _remoteSendClosed;
        private int _halfClosedCleanupStarted;
        private int _outgoingSignatureLogged;
        private int _incomingSignatureLogged;
        private int _lateInboundDropLogged;

        public TunnelBinding(Guid tunnelId, TcpClient client, string routeName, bool initiatedLocally)
        {
            TunnelId = tunnelId;
            TcpClient = client;
            // Disables Nagle batching so small tunnel writes go out at once.
            client.NoDelay = true;
            RouteName = routeName;
            InitiatedLocally = initiatedLocally;
            Transport = TransportKind.Tcp;
            Stream = client.GetStream();
            // Continuations run asynchronously, so completing this source from a receive loop does
            // not run the awaiting code inline on that loop's thread.
            Opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public TunnelBinding(
            Guid tunnelId,
            UdpClient udpSocket,
            string routeName,
            bool initiatedLocally,
            bool ownsUdpSocket,
            IPEndPoint? localPeerEndPoint = null,
            ListenerRegistration? ownerRegistration = null)
        {
            TunnelId = tunnelId;
            UdpSocket = udpSocket;
            RouteName = routeName;
            InitiatedLocally = initiatedLocally;
            Transport = TransportKind.Udp;
            // When false, the socket belongs to a listener and is shared by several tunnels, so
            // Dispose leaves it open.
            OwnsUdpSocket = ownsUdpSocket;
            LocalPeerEndPoint = localPeerEndPoint;
            OwnerRegistration = ownerRegistration;
            Opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Guid TunnelId { get; }

        public TcpClient? TcpClient { get; }

        public NetworkStream? Stream { get; }

        public UdpClient? UdpSocket { get; }

        public string RouteName { get; }

        public bool InitiatedLocally { get; }

        public TransportKind Transport { get; }

        public bool OwnsUdpSocket { get; }

        public IPEndPoint? LocalPeerEndPoint { get; }

        public ListenerRegistration? OwnerRegistration { get; }

        /// <summary>
        /// Set to true when the tunnel may carry data: on the provider side after the accepted
        /// reply is sent, and on the consumer side by an accepted, non-queued TunnelOpened. It is
        /// cancelled on rejection.
        /// </summary>
        public TaskCompletionSource<bool> Activated { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Completed with the first TunnelOpened message for this tunnel, including a queued one.
        /// </summary>
        public TaskCompletionSource<TunnelOpenedMessage> Opened { get; }

        public bool IsRemoteSendClosed => Volatile.Read(ref _remoteSendClosed) == 1;

        /// <summary>
        /// True only after both the local and the remote side have finished sending.
        /// </summary>
        public bool IsFullyHalfClosed => Volatile.Read(ref _localSendClosed) == 1 && Volatile.Read(ref _remoteSendClosed) == 1;

        public TunnelDataPlaneMode DataPlaneMode { get; set; }

        public string? RelayCoreId { get; set; }
        public string? RelayDataUrl { get; set; }
        public string? RelayParticipantToken { get; set; }

        public void MarkLocalSendClosed()
        {
            Interlocked.Exchange(ref _localSendClosed, 1);
        }

        /// <summary>
        /// Only the first call acts. For TCP it shuts down the send side of the local socket, so
        /// the local peer reads end-of-stream; a failure there is ignored. For UDP only the flag is
        /// set.
        /// </summary>
        public void MarkRemoteSendClosed()
        {
            if (Interlocked.Exchange(ref _remoteSendClosed, 1) == 1)
            {
                return;
            }

            if (Transport != TransportKind.Tcp)
            {
                return;
            }

            try
            {
                TcpClient?.Client.Shutdown(SocketShutdown.Send);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true to exactly one caller. If two threads race, one gets true and starts the
        /// cleanup, and the other gets false.
        /// </summary>
        public bool TryBeginHalfClosedCleanup()
        {
            return Interlocked.Exchange(ref _halfClosedCleanupStarted, 1) == 0;
        }

        public bool TryMarkOutgoingSignatureLogged()
        {
            return Interlocked.Exchange(ref _outgoingSignatureLogged, 1) == 0;
        }

        public bool TryMarkIncomingSignatureLogged()
        {
            return Interlocked.Exchange(ref _incomingSignatureLogged, 1) == 0;
        }

        public bool TryMarkLateInboundDropLogged()
        {
            return Interlocked.Exchange(ref _lateInboundDropLogged, 1) == 0;
        }

        /// <summary>
        /// Removes this tunnel's UDP peer mapping first, so later datagrams from that peer no
        /// longer resolve to this tunnel id. Each resource is then disposed in its own try so one
        /// failure does not skip the rest. A shared UDP socket is left open.
        /// </summary>
        public void Dispose()
        {
            if (OwnerRegistration is not null && LocalPeerEndPoint is not null)
            {
                OwnerRegistration.UdpBindings.TryRemove(
                    ListenerRegistration.BuildUdpPeerKey(LocalPeerEndPoint),
                    out _);
            }

            try
            {
                Stream?.Dispose();
            }
            catch
            {
            }

            try
            {
                TcpClient?.Dispose();
            }
            catch
            {
            }

            if (OwnsUdpSocket)
            {
                try
                {
                    UdpSocket?.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// One queued action for a tunnel. The factory methods set exactly the payload that matches
    /// Kind and leave the other two null.
    /// </summary>
    private sealed record InboundTunnelWorkItem(
        InboundTunnelWorkKind Kind,
        Guid TunnelId,
        TunnelBinaryFrame? Frame,
        HalfCloseTunnelMessage? HalfClose,
        CloseTunnelMessage? Close)
    {
        public static InboundTunnelWorkItem ForData(TunnelBinaryFrame frame)
            => new(InboundTunnelWorkKind.Data, frame.TunnelId, frame, null, null);

        public static InboundTunnelWorkItem ForHalfClose(HalfCloseTunnelMessage message)
            => new(InboundTunnelWorkKind.HalfClose, message.TunnelId, null, message, null);

        public static InboundTunnelWorkItem ForClose(CloseTunnelMessage message)
            => new(InboundTunnelWorkKind.Close, message.TunnelId, null, null, message);
    }

    /// <summary>
    /// Clears the maintain flag and stops any reconnect loop first, so a reconnect cannot race this
    /// explicit connect. The profile is stored before connecting. If ConnectCoreAsync throws, the
    /// flag stays false and no "Connected" state is raised.
    /// </summary>
    public async Task ConnectAsync(
        string serverUrl,
        string? accessKey,
        string nodeId,
        string appId,
        string? nodeName,
        IReadOnlyCollection<LocalRouteEntry> routes,
        ProxyConnectionSettings proxySettings,
        CancellationToken cancellationToken)
    {
        _maintainConnection = false;
        await CancelReconnectLoopAsync();
        var profile = BuildConnectionProfile(serverUrl, accessKey, nodeId, appId, nodeName, proxySettings);
        _lastConnectionProfile = profile;
        await ConnectCoreAsync(profile, routes, cancellationToken);
        _maintainConnection = true;
        NotifyConnectionState("Connected");
        Log($"Connected to {profile.ServerUrl} as {profile.NodeId}.");
    }

    /// <summary>
    /// Mirrors ConnectAsync: it stops the reconnect loop before tearing the connection down, so no
    /// reconnect starts in between.
    /// </summary>
    public async Task DisconnectAsync()
    {
        _maintainConnection = false;
        await CancelReconnectLoopAsync();
        await DisconnectInternalAsync();
        NotifyConnectionState("Disconnected");
        Log("Disconnected.");
    }

    public Task RequestSnapshotAsync(CancellationToken cancellationToken)
        => SendAsync(ProxyMessageKind.SnapshotRequest, new { }, cancellationToken);

    /// <summary>
    /// Copies the routes under the lock, then updates local listeners before telling the server.
    /// The logged count is the size of the input collection.
    /// </summary>
    public async Task RegisterRoutesAsync(IReadOnlyCollection<LocalRouteEntry> routes, CancellationToken cancellationToken)
    {
        lock (_routesLock)
        {
            _routes = routes.Select(CloneRoute).ToList();
        }

        RefreshListeners();
        await SendAsync(ProxyMessageKind.RegisterRoutes, new RegisterRoutesMessage(BuildRouteRegistrations()), cancellationToken);
        Log($"Registered {routes.Count} route(s).");
    }

    public async Task SaveRouteAsync(SaveRouteMessage message, CancellationToken cancellationToken)
    {
        await SendAsync(ProxyMessageKind.SaveRoute, message, cancellationToken);
        Log($"Route save sent for {message.Route.Kind} '{message.Route.RouteKey}' on node '{message.NodeId}'.");
    }

    public async Task DeleteRouteAsync(DeleteRouteMessage message, CancellationToken cancellationToken)
    {
        await SendAsync(ProxyMessageKind.DeleteRoute, message, cancellationToken);
        Log($"Route delete sent for {message.Kind} '{message.RouteKey}' on node '{message.NodeId}'.");
    }

    /// <summary>
    /// Also updates the stored profile so a later reconnect uses the new name, then re-sends node
    /// registration and asks for a fresh snapshot.
    /// </summary>
    public async Task UpdateIdentityAsync(string nodeName, CancellationToken cancellationToken)
    {
        _nodeName = NormalizeNodeName(nodeName);
        if (_lastConnectionProfile is not null)
        {
            _lastConnectionProfile = _lastConnectionProfile with { NodeName = _nodeName };
        }

        await SendAsync(ProxyMessageKind.RegisterNode, BuildRegisterNodeMessage(), cancellationToken);
        Log($"Node name updated to '{_nodeName}'.");
        await RequestSnapshotAsync(cancellationToken);
    }

    public Task SavePublicEndpointAsync(ClientPublicEndpointSaveMessage message, CancellationToken cancellationToken)
        => SendAsync(ProxyMessageKind.SavePublicEndpoint, message, cancellationToken);

    public Task DeletePublicEndpointAsync(ClientPublicEndpointDeleteMessage message, CancellationToken cancellationToken)
        => SendAsync(ProxyMessageKind.DeletePublicEndpoint, message, cancellationToken);

    /// <summary>
    /// The close is sent before local cleanup. If the send throws, the local tunnel is not cleaned
    /// up by this call.
    /// </summary>
    public async Task CloseSessionAsync(Guid tunnelId, CancellationToken cancellationToken)
    {
        await SendAsync(ProxyMessageKind.CloseTunnel, new CloseTunnelMessage(tunnelId, "Closed by operator."), cancellationToken);
        CleanupTunnel(tunnelId);
        Log($"Session {tunnelId} close requested.");
    }

    /// <summary>
    /// Order matters: tear down the old connection, set identity and routes, connect through any
    /// proxy, run the handshake and the agreement step, and only then store _channel, which makes
    /// IsConnected true. Registration and the receive loop follow. Listener refresh and the first
    /// snapshot request run outside the try, so their failures propagate without disconnecting.
    /// </summary>
    private async Task ConnectCoreAsync(ConnectionProfile profile, IReadOnlyCollection<LocalRouteEntry> routes, CancellationToken cancellationToken)
    {
        await DisconnectInternalAsync();
        _nodeId = profile.NodeId;
        _appId = profile.AppId;
        _nodeName = profile.NodeName;
        lock (_routesLock)
        {
            _routes = routes.Select(CloneRoute).ToList();
        }

        var serverUri = new Uri(profile.ServerUrl);
        var socket = new ClientWebSocket();
        // The WebSocket sends keep-alive frames every 20 seconds while idle.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        _socket = socket;
        try
        {
            _resolvedServerProxySettings = ClientProxyUtility.ResolveEffectiveSettings(serverUri, profile.ProxySettings, Log);
            ConfigureProxy(socket, _resolvedServerProxySettings);
            await socket.ConnectAsync(serverUri, cancellationToken);

            var channel = new SecureWebSocketChannel(socket);
            await PerformHandshakeAsync(channel, profile, cancellationToken);
            await ConfirmAgreementAsync(channel, cancellationToken);
            _serverSupportsBinaryTunnelData = false;
            _serverSupportsTunnelDiagnostics = false;
            _channel = channel;

            await SendAsync(ProxyMessageKind.RegisterNode, BuildRegisterNodeMessage(), cancellationToken);
            await SendAsync(ProxyMessageKind.RegisterRoutes, new RegisterRoutesMessage(BuildRouteRegistrations()), cancellationToken);
            // Each connection gets a fresh source; DisconnectInternalAsync cancels it, which stops
            // this connection's receive loop.
            var connectionCts = new CancellationTokenSource();
            _connectionCts = connectionCts;
            _receiveLoopTask = Task.Run(() => ReceiveLoopAsync(connectionCts.Token));
        }
        catch
        {
            // Any failure partway through releases the half-built connection before the exception
            // is rethrown to the caller.
            await DisconnectInternalAsync();
            throw;
        }

        RefreshListeners();
        await RequestSnapshotAsync(cancellationToken);
    }

    /// <summary>
    /// Creates an ephemeral P-256 key and a 32-byte nonce, then sends ClientHello unencrypted with
    /// a proof tying the access key to that nonce and public key. The server's reply must carry a
    /// matching proof over its own nonce and key, with the client nonce mixed in. Encryption is
    /// switched on only after that proof checks out, using a key derived from the ECDH secret, the
    /// access key and both nonces.
    /// </summary>
    private async Task PerformHandshakeAsync(SecureWebSocketChannel channel, ConnectionProfile profile, CancellationToken cancellationToken)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var clientPublicKey = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        var clientNonce = RandomNumberGenerator.GetBytes(32);
        // The access key is used as the UTF-8 bytes of the trimmed string.
        var accessKey = Encoding.UTF8.GetBytes(profile.AccessKey.Trim());
        await channel.SendPlainAsync(ProxyMessageKind.ClientHello, new ClientHelloMessage(
            profile.NodeId,
            profile.NodeName,
            Convert.ToBase64String(clientPublicKey),
            Convert.ToBase64String(clientNonce),
            SessionCrypto.CreateProof(accessKey, clientNonce, clientPublicKey),
            AccessControlHelpers.ComputeAccessKeyId(profile.AccessKey),
            profile.AppId,
            SupportsAgreementPrompt: true), cancellationToken);

        var serverHello = (await ReceiveHandshakeEnvelopeAsync(channel, ProxyMessageKind.ServerHello, cancellationToken)).Deserialize<ServerHelloMessage>();
        var serverPublicKey = Convert.FromBase64String(serverHello.PublicKey);
        var serverNonce = Convert.FromBase64String(serverHello.Nonce);
        // Mixing the client nonce into the expected proof means the server's proof only matches
        // for this client's fresh nonce.
        var expectedProof = SessionCrypto.CreateProof(accessKey, serverNonce, serverPublicKey, extra: clientNonce);
        // FixedTimeEquals takes the same time wherever the two proofs differ; proofs of different
        // lengths compare as unequal.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expectedProof), Encoding.ASCII.GetBytes(serverHello.Proof)))
        {
            throw new InvalidOperationException("The server could not prove that it knows this access key.");
        }

        using var serverKey = ECDiffieHellman.Create();
        serverKey.ImportSubjectPublicKeyInfo(serverPublicKey, out _);
        var sharedSecret = ecdh.DeriveKeyMaterial(serverKey.PublicKey);
        // From here on the channel encrypts its traffic; ClientHello and ServerHello were the
        // unencrypted exchange.
        channel.EnableEncryption(new SessionCrypto(SessionCrypto.DeriveKey(sharedSecret, accessKey, clientNonce, serverNonce)));
        Log($"Secure session established with server {serverHello.ServerId}.");
    }

    /// <summary>
    /// Expects AgreementStatus as the next message. It returns at once when there is no current
    /// revision or no prompt is required. Otherwise a prompt callback must be set, its decision is
    /// sent, and the server's ack decides whether the connection may go on.
    /// </summary>
    private async Task ConfirmAgreementAsync(SecureWebSocketChannel channel, CancellationToken cancellationToken)
    {
        var status = (await ReceiveHandshakeEnvelopeAsync(channel, ProxyMessageKind.AgreementStatus, cancellationToken)).Deserialize<AgreementStatusMessage>();
        if (!status.HasCurrentRevision || !status.RequiresPrompt)
        {
            return;
        }

        // A missing revision id is carried as an empty string in both the prompt context and the
        // decision.
        var revisionId = status.CurrentRevisionId ?? string.Empty;
        if (AgreementPromptRequestedAsync is null)
        {
            throw new AccessKeyValidationException("agreement_required", status.Message ?? "The service agreement must be accepted before connecting.", null, null);
        }

        Log($"Server asks to confirm agreement revision {status.CurrentRevisionLabel ?? revisionId}.");
        var decision = await AgreementPromptRequestedAsync(new ClientAgreementPromptContext(
            revisionId,
            status.CurrentRevisionLabel ?? revisionId,
            status.PublishedAtUtc,
            status.GraceDeadlineUtc,
            status.CanDefer,
            status.AutoCloseSeconds,
            status.Markdown ?? string.Empty,
            status.Html ?? string.Empty,
            status.Message ?? string.Empty), cancellationToken);
        await channel.SendAsync(ProxyMessageKind.AgreementDecision, new AgreementDecisionMessage(revisionId, decision.Accepted, decision.Deferred), cancellationToken);

        var ack = (await ReceiveHandshakeEnvelopeAsync(channel, ProxyMessageKind.AgreementDecisionAck, cancellationToken)).Deserialize<AgreementDecisionAckMessage>();
        Log(ack.Message);
        if (!ack.ConnectionAllowed)
        {
            // Uses the server's code when it is not blank, otherwise "agreement_declined".
            throw new AccessKeyValidationException(string.IsNullOrWhiteSpace(ack.Code) ? "agreement_declined" : ack.Code, ack.Message, null, null);
        }
    }

    /// <summary>
    /// Reads one handshake message. A closed connection raises InvalidOperationException, an Error
    /// message raises AccessKeyValidationException with the server's code and details, and any
    /// other unexpected kind also raises InvalidOperationException.
    /// </summary>
    private static async Task<ReceivedEnvelope> ReceiveHandshakeEnvelopeAsync(SecureWebSocketChannel channel, ProxyMessageKind expectedKind, CancellationToken cancellationToken)
    {
        var envelope = await channel.ReceiveAsync(cancellationToken)
            ?? throw new InvalidOperationException("The server closed the connection during the handshake.");
        if (envelope.Kind == ProxyMessageKind.Error)
        {
            var error = envelope.Deserialize<ErrorMessage>();
            throw new AccessKeyValidationException(error.Code, error.Description, error.ActionUrl, error.Email);
        }

        if (envelope.Kind != expectedKind)
        {
            throw new InvalidOperationException($"The server sent {envelope.Kind} while {expectedKind} was expected.");
        }

        return envelope;
    }

    /// <summary>
    /// Each connection field is taken and nulled with Interlocked.Exchange, so concurrent callers
    /// never both dispose the same object. Teardown runs in this order: cancel the connection
    /// token, stop listeners, clean up tunnels, public connections, HTTP requests and relay
    /// connections, dispose the channel or socket, then await the receive loop.
    /// </summary>
    private async Task DisconnectInternalAsync()
    {
        var connectionCts = Interlocked.Exchange(ref _connectionCts, null);
        var receiveLoopTask = Interlocked.Exchange(ref _receiveLoopTask, null);
        var channel = Interlocked.Exchange(ref _channel, null);
        var socket = Interlocked.Exchange(ref _socket, null);
        connectionCts?.Cancel();
        StopListeners();

        // The keys are copied to a list first, so the loop walks a fixed set while the dictionary
        // may change.
        foreach (var tunnelId in _tunnels.Keys.ToList())
        {
            CleanupTunnel(tunnelId);
        }

        foreach (var publicTcpConnection in _publicTcpConnections.Values)
        {
            publicTcpConnection.Dispose();
        }

        _publicTcpConnections.Clear();
        foreach (var publicHttpRequest in _publicHttpRequests.Values)
        {
            try
            {
                // A request that has already been disposed throws ObjectDisposedException here,
                // and that is ignored.
                publicHttpRequest.Cancel("Relay connection closed.");
            }
            catch (ObjectDisposedException)
            {
            }
        }

        _publicHttpRequests.Clear();
        List<RelayCoreDataConnection> relayConnections;
        // The list is copied and cleared under the lock and disposed afterwards, because C# does
        // not allow await inside a lock block.
        lock (_relayConnectionsByDataUrl)
        {
            relayConnections = _relayConnectionsByDataUrl.Values.ToList();
            _relayConnectionsByDataUrl.Clear();
        }

        foreach (var relayConnection in relayConnections)
        {
            await relayConnection.DisposeAsync();
        }

        // When the connection failed before a channel was stored, only the raw socket exists and
        // is disposed directly.
        if (channel is not null)
        {
            await channel.DisposeAsync();
        }
        else
        {
            socket?.Dispose();
        }

        // Awaited after the channel is closed so the loop's pending receive ends; any exception
        // from the loop is swallowed here.
        if (receiveLoopTask is not null)
        {
            try
            {
                await receiveLoopTask;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Advertises support for binary tunnel data and for the relay data plane, stamped with the
    /// current UTC time and the client version.
    /// </summary>
    private RegisterNodeMessage BuildRegisterNodeMessage()
        => new(new NodeDescriptor(
            _nodeId,
            _nodeName,
            DateTimeOffset.UtcNow,
            true,
            CurrentClientVersion,
            _appId,
            SupportsBinaryTunnelData: true,
            SupportsRelayDataPlane: true));

    /// <summary>
    /// Built under the routes lock so registrations match one consistent route list.
    /// </summary>
    private List<RouteRegistration> BuildRouteRegistrations()
    {
        lock (_routesLock)
        {
            return _routes.Select(route => route.ToRegistration(_nodeId, _appId)).ToList();
        }
    }

    /// <summary>
    /// The desired set is every enabled Listen route with a remote route key, grouped by listener
    /// key case-insensitively, and the first route in each group wins. Listeners whose key left the
    /// set are disposed. New keys get a listener, while an existing key keeps its current listener
    /// even if its route changed. A failed start is logged and skipped, so the next refresh tries
    /// it again.
    /// </summary>
    private void RefreshListeners()
    {
        lock (_routesLock)
        {
            var desired = _routes
                .Where(route => route.IsEnabled && route.Kind == RouteKind.Listen && !string.IsNullOrWhiteSpace(route.RemoteRouteKey))
                .GroupBy(GetListenerKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var key in _listeners.Keys.Where(key => !desired.ContainsKey(key)).ToList())
            {
                _listeners[key].Dispose();
                _listeners.Remove(key);
                Log($"Stopped listener {key}.");
            }

            foreach (var (key, route) in desired)
            {
                if (_listeners.ContainsKey(key))
                {
                    continue;
                }

                try
                {
                    _listeners[key] = StartListener(route);
                    Log($"Listening on {route.Transport.ToString().ToUpperInvariant()} {route.LocalHost}:{route.LocalPort} for route '{route.RemoteRouteKey}'.");
                }
                catch (Exception ex)
                {
                    Log($"Could not listen on {route.LocalHost}:{route.LocalPort} for route '{route.RemoteRouteKey}': {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Starts a background loop and returns the registration without waiting for it. For TCP, the
    /// listener is started before its accept loop begins.
    /// </summary>
    private ListenerRegistration StartListener(LocalRouteEntry route)
    {
        if (route.Transport == TransportKind.Udp)
        {
            var udpRegistration = new ListenerRegistration(route, BuildUdpListener(route.LocalHost, route.LocalPort), new CancellationTokenSource());
            _ = Task.Run(() => ReceiveUdpLoopAsync(udpRegistration));
            return udpRegistration;
        }

        var listener = BuildTcpListener(route.LocalHost, route.LocalPort);
        listener.Start();
        var registration = new ListenerRegistration(route, listener, new CancellationTokenSource());
        _ = Task.Run(() => AcceptTcpClientsAsync(registration));
        return registration;
    }

    private void StopListeners()
    {
        lock (_routesLock)
        {
            foreach (var registration in _listeners.Values)
            {
                registration.Dispose();
            }

            _listeners.Clear();
        }
    }

    /// <summary>
    /// Hands each accepted client to its own task. The token is the current connection's, or the
    /// listener's own token when no connection is active. Cancellation and disposal end the loop
    /// quietly, and any other error is logged.
    /// </summary>
    private async Task AcceptTcpClientsAsync(ListenerRegistration registration)
    {
        try
        {
            while (!registration.Cancellation.IsCancellationRequested)
            {
                var client = await registration.Listener!.AcceptTcpClientAsync(registration.Cancellation.Token);
                var connectionToken = _connectionCts?.Token ?? registration.Cancellation.Token;
                _ = Task.Run(() => HandleAcceptedClientAsync(registration.Route, client, connectionToken));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            Log($"TCP listener {registration.Route.DisplayName} stopped: {ex.Message}");
        }
    }

    /// <summary>
    /// Handles the server's request to open a tunnel to a route this node publishes. The route must
    /// be enabled, of kind Publish, use the same transport, and match the key case-insensitively
    /// after trimming. The first such route is used. It replies with TunnelOpened for a missing
    /// route, a failed connect or success; a duplicate tunnel id gets no reply. On success it pumps
    /// local traffic to the relay until that pump ends.
    /// </summary>
    private async Task HandleOpenTunnelCommandAsync(OpenTunnelCommandMessage command, CancellationToken cancellationToken)
    {
        LocalRouteEntry? route;
        lock (_routesLock)
        {
            route = _routes.FirstOrDefault(candidate =>
                candidate.IsEnabled
                && candidate.Kind == RouteKind.Publish
                && candidate.Transport == command.Transport
                && string.Equals(candidate.RouteKey?.Trim(), command.RouteKey.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        try
        {
            if (route is null)
            {
                Log($"Tunnel {command.TunnelId} refused: route '{command.RouteKey}' is not published here.");
                await SendAsync(ProxyMessageKind.TunnelOpened, new TunnelOpenedMessage(command.TunnelId, false, Error: $"Route '{command.RouteKey}' is not published on node '{_nodeId}'."), cancellationToken);
                return;
            }

            TunnelBinding binding;
            try
            {
                TraceTunnel(command.TunnelId, "info", "provider-connect", $"Connecting route '{route.RouteKey}' to {route.LocalHost}:{route.LocalPort}.");
                // UDP uses a UdpClient connected to the local target. TCP connects through
                // ConnectTargetAsync, using the route's resolved manual settings or a direct
                // fallback when they are absent, or else settings looked up by the route's proxy
                // mode name.
                binding = route.Transport == TransportKind.Udp
                    ? new TunnelBinding(command.TunnelId, new UdpClient(route.LocalHost, route.LocalPort), route.DisplayName, initiatedLocally: false, ownsUdpSocket: true)
                    : new TunnelBinding(command.TunnelId, await ConnectTargetAsync(
                        route.LocalHost,
                        route.LocalPort,
                        route.TargetProxyMode == RouteTargetProxyMode.Manual
                            ? route.ResolvedTargetProxySettings ?? new ProxyConnectionSettings(ProxyConnectionMode.Direct, null, false, null, null)
                            : ResolvePublicTargetProxySettings(route.TargetProxyMode.ToString()),
                        cancellationToken), route.DisplayName, initiatedLocally: false);
            }
            catch (Exception ex)
            {
                TraceTunnel(command.TunnelId, "error", "provider-connect-failed", DescribeException(ex));
                Log($"Tunnel {command.TunnelId} could not reach {route.LocalHost}:{route.LocalPort}: {ex.Message}");
                await SendAsync(ProxyMessageKind.TunnelOpened, new TunnelOpenedMessage(command.TunnelId, false, Error: ex.Message), cancellationToken);
                return;
            }

            // If a tunnel with this id already exists, the new binding is disposed and no reply is
            // sent.
            if (!_tunnels.TryAdd(command.TunnelId, binding))
            {
                binding.Dispose();
                return;
            }

            // The accepted reply goes out before Activated is set and the pump begins.
            await SendAsync(ProxyMessageKind.TunnelOpened, new TunnelOpenedMessage(command.TunnelId, true), cancellationToken);
            binding.Activated.TrySetResult(true);
            Log($"Tunnel {command.TunnelId} opened for route {route.RouteKey} from {command.ConsumerNodeId}.");
            if (binding.Transport == TransportKind.Udp)
            {
                await PumpUdpToRemoteAsync(binding, cancellationToken);
            }
            else
            {
                await PumpLocalToRemoteAsync(binding, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            Log($"Tunnel {command.TunnelId} failed: {ex.Message}");
            CleanupTunnel(command.TunnelId);
        }
    }

    // Connects to a route's or public endpoint's target, through an HTTP CONNECT proxy when its settings resolve to one for that target.
    private static async Task<TcpClient> ConnectTargetAsync(string host, int port, ProxyConnectionSettings proxySettings, CancellationToken cancellationToken)
    {
        var client = new TcpClient();
        try
        {
            var proxy = ClientProxyUtility.ResolveEffectiveSettings(new UriBuilder(Uri.UriSchemeHttp, host, port).Uri, proxySettings);
            // Connects directly unless the settings resolve to a manual proxy with a non-blank
            // address.
            if (proxy.Mode != ProxyConnectionMode.Manual || string.IsNullOrWhiteSpace(proxy.ProxyAddress))
            {
                await client.ConnectAsync(host, port, cancellationToken);
                return client;
            }

            var proxyAddress = proxy.ProxyAddress.Trim();
            var proxyUri = new Uri(proxyAddress.Contains("://", StringComparison.Ordinal) ? proxyAddress : "http://" + proxyAddress);
            await client.ConnectAsync(proxyUri.Host, proxyUri.Port, cancellationToken);
            var stream = client.GetStream();
            var target = $"{host}:{port}";
            var request = new StringBuilder($"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n");
            if (!string.IsNullOrWhiteSpace(proxy.Username))
            {
                // Basic credentials are the Base64 of UTF-8 "user:password".
                request.Append("Proxy-Authorization: Basic ")
                    .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes($"{proxy.Username}:{proxy.Password}")))
                    .Append("\r\n");
            }

            // The empty line appended here ends the request headers.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request.Append("\r\n").ToString()), cancellationToken);
            var header = new List<byte>();
            var next = new byte[1];
            // Reads one byte at a time until the CRLF CRLF that ends the reply headers, so no
            // tunneled bytes after the header are consumed. More than 16384 header bytes, or end
            // of stream, raises IOException.
            while (header.Count < 4 || header[^4] != '\r' || header[^3] != '\n' || header[^2] != '\r' || header[^1] != '\n')
            {
                if (header.Count > 16 * 1024 || await stream.ReadAsync(next, cancellationToken) == 0)
                {
                    throw new IOException($"Proxy {proxyUri.Authority} closed the CONNECT to {target}.");
                }

                header.Add(next[0]);
            }

            var statusLine = Encoding.ASCII.GetString(header.ToArray()).Split("\r\n")[0];
            // The second token of the status line must be "200". "HTTP/1.1 200 Connection
            // established" passes, while "HTTP/1.1 407 Proxy Authentication Required" throws.
            if (statusLine.Split(' ') is not [_, "200", ..])
            {
                throw new IOException($"Proxy {proxyUri.Authority} refused CONNECT to {target}: {statusLine}");
            }

            return client;
        }
        catch
        {
            // Any failure, including a refused CONNECT, disposes the socket before rethrowing.
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Messages for unknown tunnels are ignored. Opened is completed by the first message only. An
    /// accepted, non-queued reply activates the tunnel. A rejected, non-queued reply cancels
    /// activation, and UDP tunnels are also cleaned up here. A queued reply leaves Activated
    /// pending.
    /// </summary>
    private void HandleTunnelOpened(TunnelOpenedMessage message)
    {
        if (!_tunnels.TryGetValue(message.TunnelId, out var binding))
        {
            return;
        }

        binding.Opened.TrySetResult(message);
        if (message.Accepted && !message.IsQueued)
        {
            binding.Activated.TrySetResult(true);
            return;
        }

        if (!message.Accepted && !message.IsQueued)
        {
            binding.Activated.TrySetCanceled();
            if (binding.Transport == TransportKind.Udp)
            {
                Log($"UDP tunnel {message.TunnelId} rejected: {message.Error}");
                CleanupTunnel(message.TunnelId);
            }
        }
    }

    private Task EnqueueInboundTunnelDataAsync(TunnelBinaryFrame frame, CancellationToken cancellationToken)
        => EnqueueInboundTunnelWorkAsync(InboundTunnelWorkItem.ForData(frame), cancellationToken);

    private Task EnqueueInboundTunnelHalfCloseAsync(HalfCloseTunnelMessage message, CancellationToken cancellationToken)
        => EnqueueInboundTunnelWorkAsync(InboundTunnelWorkItem.ForHalfClose(message), cancellationToken);

    private Task EnqueueInboundTunnelCloseAsync(CloseTunnelMessage message, CancellationToken cancellationToken)
        => EnqueueInboundTunnelWorkAsync(InboundTunnelWorkItem.ForClose(message), cancellationToken);

    /// <summary>
    /// Drops items for tunnels that are not registered. The first item for a tunnel creates its
    /// bounded queue. When two callers race, GetOrAdd keeps one channel and only the caller whose
    /// channel was stored starts the worker, so each tunnel has one reader. The write waits while
    /// 256 items are pending, and a closed channel is ignored.
    /// </summary>
    private async Task EnqueueInboundTunnelWorkAsync(InboundTunnelWorkItem item, CancellationToken cancellationToken)
    {
        if (!_tunnels.ContainsKey(item.TunnelId))
        {
            return;
        }

        if (!_inboundTunnelQueues.TryGetValue(item.TunnelId, out var queue))
        {
            var created = Channel.CreateBounded<InboundTunnelWorkItem>(new BoundedChannelOptions(InboundTunnelQueueCapacity)
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait
            });
            queue = _inboundTunnelQueues.GetOrAdd(item.TunnelId, created);
            if (ReferenceEquals(queue, created))
            {
                _ = Task.Run(() => ProcessInboundTunnelQueueAsync(item.TunnelId, created));
            }
        }

        try
        {
            await queue.Writer.WriteAsync(item, cancellationToken);
        }
        catch (ChannelClosedException)
        {
        }
    }

    /// <summary>
    /// Applies items strictly in order, so a tunnel's data is written before a later half-close or
    /// close is handled. The worker stops at the first item whose tunnel is gone. The finally block
    /// removes the dictionary entry only if it still points at this queue, leaving a newer queue
    /// for the same id in place.
    /// </summary>
    private async Task ProcessInboundTunnelQueueAsync(Guid tunnelId, Channel<InboundTunnelWorkItem> queue)
    {
        try
        {
            await foreach (var item in queue.Reader.ReadAllAsync())
            {
                if (!_tunnels.TryGetValue(tunnelId, out var binding))
                {
                    break;
                }

                switch (item.Kind)
                {
                    case InboundTunnelWorkKind.Data:
                        await WriteInboundTunnelDataAsync(binding, item.Frame!);
                        break;
                    case InboundTunnelWorkKind.HalfClose:
                        TraceTunnel(tunnelId, "info", "remote-half-close", "Remote side finished sending.");
                        binding.MarkRemoteSendClosed();
                        // The remote side has stopped sending; ScheduleHalfClosedCleanup takes
                        // over from here.
                        ScheduleHalfClosedCleanup(binding);
                        break;
                    case InboundTunnelWorkKind.Close:
                        TraceTunnel(tunnelId, "info", "remote-close", item.Close?.Reason ?? "Remote side closed the tunnel.");
                        Log($"Tunnel {tunnelId} closed by remote: {item.Close?.Reason}");
                        CleanupTunnel(tunnelId);
                        break;
                }
            }
        }
        finally
        {
            _inboundTunnelQueues.TryRemove(new KeyValuePair<Guid, Channel<InboundTunnelWorkItem>>(tunnelId, queue));
        }
    }

    /// <summary>
    /// Writes one inbound payload to the local side and traces the first payload of each tunnel
    /// once. UDP sends go to the recorded local peer when there is one, otherwise to the socket's
    /// connected target; TCP writes to the stream. Failures that ShouldIgnoreInboundWriteFailure
    /// accepts are logged once and dropped. Any other failure closes the tunnel remotely and cleans
    /// it up locally.
    /// </summary>
    private async Task WriteInboundTunnelDataAsync(TunnelBinding binding, TunnelBinaryFrame frame)
    {
        try
        {
            if (binding.TryMarkIncomingSignatureLogged())
            {
                TraceTunnel(binding.TunnelId, "info", "remote-first-payload", $"Received first {binding.Transport.ToString().ToUpperInvariant()} payload chunk from the relay.", frame.Payload.Length, DescribePayloadSignature(frame.Payload));
            }

            if (binding.Transport == TransportKind.Udp)
            {
                if (binding.LocalPeerEndPoint is not null)
                {
                    await binding.UdpSocket!.SendAsync(frame.Payload, binding.LocalPeerEndPoint);
                }
                else
                {
                    await binding.UdpSocket!.SendAsync(frame.Payload);
                }

                return;
            }

            await binding.Stream!.WriteAsync(frame.Payload);
        }
        catch (Exception ex) when (ShouldIgnoreInboundWriteFailure(binding, ex))
        {
            if (binding.TryMarkLateInboundDropLogged())
            {
                TraceTunnel(binding.TunnelId, "info", "late-inbound-dropped", "Dropped data that arrived after the local side was closed for writing.");
            }
        }
        catch (Exception ex)
        {
            TraceTunnel(binding.TunnelId, "error", "local-write-failed", DescribeException(ex));
            Log($"Tunnel {binding.TunnelId} write failed: {ex.Message}");
            // CancellationToken.None lets the close be sent even when the connection token is
            // already cancelled.
            await SafeCloseTunnelAsync(binding.TunnelId, ex.Message, CancellationToken.None);
            CleanupTunnel(binding.TunnelId);
        }
    }
}

