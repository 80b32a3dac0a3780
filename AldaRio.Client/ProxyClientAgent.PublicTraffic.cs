/*
 * Runs the client side of traffic that the server forwards to this node, and the node's restart
 * and self-update paths. Public HTTP requests are replayed against the local target: the request
 * body arrives in separate messages and is fed through a channel-backed stream, and the response
 * goes back as a start message followed by base64 body chunks. Public TCP connections are opened
 * to the target and pumped in both directions until one side closes. RelayCore offers attach a
 * tunnel to a WebSocket connection that is shared per data URL; if that connection drops, the
 * tunnel falls back to the control plane. Restart and update commands first claim the single
 * `_restartRequested` slot, then save resume state and start a helper process from a plan file.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;
using AldaRio.Shared;

namespace AldaRio.Client;

public sealed partial class ProxyClientAgent : IAsyncDisposable
{
    /// <summary>
    /// Serialises the agent's outgoing sends. `DisposeAsync` disposes it last, after the connection
    /// has been torn down.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Tunnel bindings keyed by tunnel id. The RelayCore handlers below update a binding's
    /// data-plane mode and relay fields in place.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TunnelBinding> _tunnels = new();
    private readonly ClientUpdateSafetyStore _updateSafetyStore = new();
    /// <summary>
    /// Maps each tunnel id to the RelayCore connection it is attached to. Several tunnels can point
    /// at the same connection object.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RelayCoreDataConnection> _relayConnections = new();
    /// <summary>
    /// In-flight public HTTP exchanges keyed by request id. Start, body and abort messages find
    /// their exchange through this map.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PublicHttpClientExchange> _publicHttpRequests = new();
    private readonly ConcurrentDictionary<Guid, PublicTcpClientConnection> _publicTcpConnections = new();
    /// <summary>
    /// Shared RelayCore connections keyed by data URL, compared case-insensitively. This is a plain
    /// `Dictionary`, so every check-and-create locks on the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, RelayCoreDataConnection> _relayConnectionsByDataUrl = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ListenerRegistration> _listeners = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards `_routes`, which is replaced or read as a whole list. `TryClaimRestartAsync` copies
    /// it under this lock.
    /// </summary>
    private readonly object _routesLock = new();
    private readonly object _reconnectSync = new();
    private string _nodeId = string.Empty;
    private string _appId = string.Empty;
    private string _nodeName = string.Empty;
    /// <summary>
    /// Starts as a direct connection with automatic system source. New RelayCore connections take
    /// these settings when they are created.
    /// </summary>
    private ProxyConnectionSettings _resolvedServerProxySettings = new(ProxyConnectionMode.Direct, null, false, null, null, ProxySystemSource.Auto);
    private List<LocalRouteEntry> _routes = [];
    private DateTimeOffset _lastSnapshotLogUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Writes the connection profile and a field-by-field copy of every route to a JSON file under
    /// `&lt;instanceRoot&gt;/state` and returns the file's path. The name embeds UTC time down to
    /// milliseconds (`yyyyMMddHHmmssfff`), so names sort in save order. The returned path goes into
    /// the restart plan as the resume state.
    /// </summary>
    private string SaveResumeState(
        string instanceRoot,
        ConnectionProfile connectionProfile,
        IReadOnlyCollection<LocalRouteEntry> routes)
    {
        var stateRoot = Path.Combine(instanceRoot, "state");
        Directory.CreateDirectory(stateRoot);
        var state = new ClientResumeState(
            connectionProfile.ServerUrl,
            connectionProfile.AccessKey,
            connectionProfile.NodeId,
            connectionProfile.NodeName,
            connectionProfile.ProxySettings,
            routes.Select(route => new LocalRouteEntryState(
                route.Kind,
                route.Transport,
                route.DisplayName,
                route.RouteKey,
                route.LocalHost,
                route.LocalPort,
                route.RemoteRouteKey,
                route.Notes,
                route.TargetProxyMode,
                route.TargetProxyProfileName,
                route.IsEnabled,
                route.ResolvedTargetProxySettings)).ToList(),
            connectionProfile.AppId);
        var path = Path.Combine(
            stateRoot,
            $"client-resume-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(state, ProxyJsonContext.Options), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Best-effort report to `/api/client-crash-report`. Any exception, including cancellation or a
    /// timeout, is logged and swallowed, and a non-success status is only logged. Callers can
    /// therefore await it on failure paths without it throwing.
    /// </summary>
    private async Task TrySendClientVersionReportAsync(
        ConnectionProfile profile,
        string attemptId,
        string versionId,
        string version,
        string sourceVersionId,
        string sourceVersion,
        string reportKind,
        string failureStage,
        string summary,
        bool autoRolledBack,
        ClientExceptionInfo? exception,
        IReadOnlyList<string> logTail,
        CancellationToken cancellationToken)
    {
        try
        {
            // Each call builds its own handler and `HttpClient`, with the proxy taken from the
            // profile and a 12-second timeout. `UseProxy` stays off when `CreateProxy` returns
            // null.
            var uri = BuildApiUri(profile, "/api/client-crash-report");
            using var handler = new HttpClientHandler();
            handler.Proxy = ClientProxyUtility.CreateProxy(uri, profile.ProxySettings, Log);
            handler.UseProxy = handler.Proxy is not null;
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
            using var message = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(
                        new ClientStartupCrashReportRequest(
                            attemptId,
                            versionId,
                            version,
                            sourceVersionId,
                            sourceVersion,
                            profile.NodeId,
                            profile.AppId,
                            profile.NodeName,
                            DateTimeOffset.UtcNow,
                            reportKind,
                            failureStage,
                            summary,
                            autoRolledBack,
                            null,
                            ClientUpdateSafetyStore.CaptureMachineInfo(),
                            exception,
                            logTail ?? Array.Empty<string>()),
                        ProxyJsonContext.Options),
                    Encoding.UTF8,
                    "application/json")
            };
            // The access-key header is sent only when the key is non-blank, so an anonymous
            // profile posts without it.
            if (!string.IsNullOrWhiteSpace(profile.AccessKey))
            {
                message.Headers.Add("X-AldaRio-AccessKey", profile.AccessKey);
            }

            using var response = await client.SendAsync(message, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                Log($"Client version report POST returned {(int)response.StatusCode} {response.ReasonPhrase}.");
            }
        }
        catch (Exception ex)
        {
            Log("Client version report failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Replays one forwarded HTTP request against its local target and streams the result back. The
    /// order is a `PublicHttpResponseStart`, then one body message per read, then an empty body
    /// message with `Completed` set. On failure the last message carries `Error` instead. The
    /// `finally` block always removes and disposes the exchange, so later body messages for this id
    /// are dropped.
    /// </summary>
    private async Task HandlePublicHttpRequestStartAsync(PublicHttpRequestStartMessage message, CancellationToken cancellationToken)
    {
        // `GetOrAdd` reuses an exchange that is already registered for this id, so body chunks
        // queued before this handler runs are not lost.
        var exchange = _publicHttpRequests.GetOrAdd(message.RequestId, requestId => new PublicHttpClientExchange(requestId));
        try
        {
            // The linked token cancels the outbound call either from the caller's token or when
            // `HandlePublicHttpAbort` cancels the exchange.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, exchange.CancellationToken);
            var targetUri = BuildPublicHttpTargetUri(message);
            // Redirects and cookies are left to the remote caller. A 3xx response is passed back
            // unchanged, and `Cookie` and `Set-Cookie` travel as ordinary headers instead of going
            // into a cookie jar.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            };
            handler.Proxy = ClientProxyUtility.CreateProxy(targetUri, ResolvePublicTargetProxySettings(message.TargetProxyMode));
            handler.UseProxy = handler.Proxy is not null;
            // The timeout is infinite because long or streaming responses are bounded only by the
            // linked token, not by a fixed deadline.
            using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            using var request = new HttpRequestMessage(new HttpMethod(message.Method), targetUri);
            // The body is not buffered. `StreamContent` pulls from the exchange's channel as
            // `HandlePublicHttpRequestBodyAsync` pushes chunks into it.
            if (message.HasBody)
            {
                request.Content = new StreamContent(new PublicHttpRequestBodyStream(exchange.BodyReader, exchange.CancellationToken));
            }

            // Hop-by-hop headers are skipped. Headers that request headers reject, such as
            // `Content-Type`, fall back to the content headers. When the request has no body,
            // `request.Content` is null and those headers are dropped.
            foreach (var header in message.Headers)
            {
                if (IsPublicHopByHopHeader(header.Key))
                {
                    continue;
                }

                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            // `ResponseHeadersRead` returns as soon as headers arrive, so the status and headers
            // can be forwarded before the body is read.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
            var responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // Response and content headers are merged into one case-insensitive map. If a name
            // appears in both, the content-header value is written last and wins.
            foreach (var header in response.Headers.Concat(response.Content.Headers))
            {
                if (!IsPublicHopByHopHeader(header.Key))
                {
                    responseHeaders[header.Key] = header.Value.ToArray();
                }
            }

            await SendAsync(
                ProxyMessageKind.PublicHttpResponseStart,
                new PublicHttpResponseStartMessage(message.RequestId, (int)response.StatusCode, response.ReasonPhrase, responseHeaders),
                linked.Token);

            await using var responseStream = await response.Content.ReadAsStreamAsync(linked.Token);
            // The body is read in chunks of up to `TcpTunnelChunkSize` bytes. Base64 turns every 3
            // bytes into 4 characters, so a 3000-byte read is sent as 4000 characters.
            var buffer = new byte[TcpTunnelChunkSize];
            int read;
            while ((read = await responseStream.ReadAsync(buffer, linked.Token)) > 0)
            {
                await SendAsync(
                    ProxyMessageKind.PublicHttpResponseBody,
                    new PublicHttpResponseBodyMessage(message.RequestId, Convert.ToBase64String(buffer, 0, read)),
                    linked.Token);
            }

            await SendAsync(
                ProxyMessageKind.PublicHttpResponseBody,
                new PublicHttpResponseBodyMessage(message.RequestId, string.Empty, Completed: true),
                linked.Token);
        }
        catch (Exception ex)
        {
            // The error report is sent with `CancellationToken.None` so it still goes out after
            // the linked token has been cancelled. A failure to send it is ignored.
            Log($"Public HTTP request {message.Method} {message.PathAndQuery} to {message.TargetHost}:{message.TargetPort} failed: {ex.Message}");
            try
            {
                await SendAsync(
                    ProxyMessageKind.PublicHttpResponseBody,
                    new PublicHttpResponseBodyMessage(message.RequestId, string.Empty, Completed: true, Error: ex.Message),
                    CancellationToken.None);
            }
            catch
            {
            }
        }
        finally
        {
            // The key-and-value overload removes the entry only while it still maps to this
            // exchange instance. If an abort has already removed it, this call does nothing.
            _publicHttpRequests.TryRemove(new KeyValuePair<Guid, PublicHttpClientExchange>(message.RequestId, exchange));
            exchange.Dispose();
        }
    }

    private async Task HandlePublicHttpRequestBodyAsync(PublicHttpRequestBodyMessage message, CancellationToken cancellationToken)
    {
        // The receive loop adds the exchange with its start message; a body after the exchange has ended is dropped.
        if (!_publicHttpRequests.TryGetValue(message.RequestId, out var exchange))
        {
            return;
        }

        if (!string.IsNullOrEmpty(message.Data))
        {
            // `WriteBodyAsync` ignores empty arrays. Each non-empty chunk becomes one item in the
            // channel that the request body stream reads.
            await exchange.WriteBodyAsync(Convert.FromBase64String(message.Data), cancellationToken);
        }

        if (message.Completed)
        {
            // Completing the channel without an error makes the body stream's next read return 0,
            // which ends the request body.
            exchange.CompleteBody();
        }
    }

    /// <summary>
    /// Removes the exchange first, so body messages that arrive later are dropped. It then cancels
    /// the token and fails the channel, which breaks both the outbound call and any pending body
    /// read.
    /// </summary>
    private void HandlePublicHttpAbort(PublicHttpAbortMessage message)
    {
        if (_publicHttpRequests.TryRemove(message.RequestId, out var exchange))
        {
            exchange.Cancel(message.Reason);
            Log($"Public HTTP request {message.RequestId} aborted: {message.Reason}");
        }
    }

    private static Uri BuildPublicHttpTargetUri(PublicHttpRequestStartMessage message)
    {
        var pathAndQuery = string.IsNullOrWhiteSpace(message.PathAndQuery) ? "/" : message.PathAndQuery;
        var queryIndex = pathAndQuery.IndexOf('?');
        var path = queryIndex >= 0 ? pathAndQuery[..queryIndex] : pathAndQuery;
        // Trailing slashes are removed and a leading slash is added, so "x/", "/x" and "/x/" all
        // become "/x". Joining the prefix with a rooted path then gives exactly one slash between
        // them.
        var prefix = (message.TargetPathPrefix ?? string.Empty).Trim().TrimEnd('/');
        if (prefix.Length > 0 && !prefix.StartsWith('/'))
        {
            prefix = "/" + prefix;
        }

        // A blank scheme defaults to http. The scheme is trimmed but its case is kept.
        return new UriBuilder(
            string.IsNullOrWhiteSpace(message.TargetScheme) ? Uri.UriSchemeHttp : message.TargetScheme.Trim(),
            message.TargetHost,
            message.TargetPort)
        {
            Path = prefix + (path.StartsWith('/') ? path : "/" + path),
            Query = queryIndex >= 0 ? pathAndQuery[(queryIndex + 1)..] : string.Empty
        }.Uri;
    }

    /// <summary>
    /// Parses the route's target-proxy mode case-insensitively. "Direct" and "System" map to fixed
    /// settings. Any other parsed value, an unparsable string or null falls through to the last
    /// connection profile's proxy settings, and to a direct connection if there is no profile.
    /// </summary>
    private ProxyConnectionSettings ResolvePublicTargetProxySettings(string? targetProxyMode)
    {
        if (Enum.TryParse<RouteTargetProxyMode>(targetProxyMode, true, out var mode))
        {
            switch (mode)
            {
                case RouteTargetProxyMode.Direct:
                    return new ProxyConnectionSettings(ProxyConnectionMode.Direct, null, false, null, null);
                case RouteTargetProxyMode.System:
                    return new ProxyConnectionSettings(ProxyConnectionMode.System, null, true, null, null);
            }
        }

        return _lastConnectionProfile?.ProxySettings ?? new ProxyConnectionSettings(ProxyConnectionMode.Direct, null, false, null, null);
    }

    /// <summary>
    /// Applied in both directions. These eight names describe a single connection, not the message,
    /// and stripping `Host` lets `HttpClient` set it from the target URI.
    /// </summary>
    private static bool IsPublicHopByHopHeader(string name) =>
        name.Equals("Host", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Connection", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Proxy-Connection", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
        || name.Equals("TE", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Trailer", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens a TCP connection to the target and answers with `PublicTcpOpened`, carrying `true`, or
    /// `false` with the error text. On success it keeps reading from the target and forwards each
    /// read as a `PublicTcpData` message until the target sends end of stream or a read throws.
    /// </summary>
    private async Task HandlePublicTcpOpenAsync(PublicTcpOpenMessage message, CancellationToken cancellationToken)
    {
        PublicTcpClientConnection? connection = null;
        TcpClient? client = null;
        try
        {
            // `NoDelay` turns off Nagle batching, so small interactive writes are passed on
            // without waiting to be combined.
            client = await ConnectTargetAsync(message.TargetHost, message.TargetPort, ResolvePublicTargetProxySettings(message.TargetProxyMode), cancellationToken);
            client.NoDelay = true;
            connection = new PublicTcpClientConnection(message.ConnectionId, client);
            // The connection is registered before the initial data is written and before the
            // opened reply is sent. Data messages that arrive right after the reply therefore find
            // it in the map.
            _publicTcpConnections[message.ConnectionId] = connection;
            if (!string.IsNullOrEmpty(message.InitialData))
            {
                await connection.WriteAsync(Convert.FromBase64String(message.InitialData), cancellationToken);
            }

            await SendAsync(ProxyMessageKind.PublicTcpOpened, new PublicTcpOpenedMessage(message.ConnectionId, true), cancellationToken);
            Log($"Public TCP connection {message.ConnectionId} opened to {message.TargetHost}:{message.TargetPort}.");
        }
        catch (Exception ex)
        {
            // Unregisters and releases whatever was created before the failure. Both the
            // connection and the client can still be null here, hence the null-conditional
            // disposes.
            _publicTcpConnections.TryRemove(message.ConnectionId, out _);
            connection?.Dispose();
            client?.Dispose();
            Log($"Public TCP connection {message.ConnectionId} to {message.TargetHost}:{message.TargetPort} failed: {ex.Message}");
            try
            {
                await SendAsync(ProxyMessageKind.PublicTcpOpened, new PublicTcpOpenedMessage(message.ConnectionId, false, ex.Message), CancellationToken.None);
            }
            catch
            {
            }

            return;
        }

        // A clean end of stream is reported with this reason. Any exception in the pump, including
        // an error caused by the connection being disposed elsewhere, replaces it with the
        // exception message.
        var reason = "Target closed the connection.";
        var buffer = new byte[TcpTunnelChunkSize];
        try
        {
            int read;
            while ((read = await connection.Stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await SendAsync(
                    ProxyMessageKind.PublicTcpData,
                    new PublicTcpDataMessage(message.ConnectionId, Convert.ToBase64String(buffer, 0, read)),
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            reason = ex.Message;
        }

        // If the server already closed this id, `HandlePublicTcpClose` has removed it from the
        // map. The call then returns at once and no close message is sent back.
        await ClosePublicTcpConnectionAsync(message.ConnectionId, reason);
    }

    /// <summary>
    /// Data for an unknown or already closed connection id is dropped silently. A failed write
    /// closes the connection and notifies the server.
    /// </summary>
    private async Task HandlePublicTcpDataAsync(PublicTcpDataMessage message, CancellationToken cancellationToken)
    {
        if (!_publicTcpConnections.TryGetValue(message.ConnectionId, out var connection))
        {
            return;
        }

        try
        {
            await connection.WriteAsync(Convert.FromBase64String(message.Data), cancellationToken);
        }
        catch (Exception ex)
        {
            await ClosePublicTcpConnectionAsync(message.ConnectionId, ex.Message);
        }
    }

    /// <summary>
    /// A close from the server removes and disposes the connection without sending a close back.
    /// Disposing closes the socket, which ends the read pump in `HandlePublicTcpOpenAsync`.
    /// </summary>
    private void HandlePublicTcpClose(PublicTcpCloseMessage message)
    {
        if (_publicTcpConnections.TryRemove(message.ConnectionId, out var connection))
        {
            connection.Dispose();
            Log($"Public TCP connection {message.ConnectionId} closed by the server: {message.Reason}");
        }
    }

    /// <summary>
    /// Removal from the map decides who handles the close. Only the caller whose `TryRemove`
    /// succeeds disposes the connection and sends `PublicTcpClose`, so a connection is closed and
    /// reported at most once.
    /// </summary>
    private async Task ClosePublicTcpConnectionAsync(Guid connectionId, string reason)
    {
        if (!_publicTcpConnections.TryRemove(connectionId, out var connection))
        {
            return;
        }

        connection.Dispose();
        try
        {
            await SendAsync(ProxyMessageKind.PublicTcpClose, new PublicTcpCloseMessage(connectionId, reason), CancellationToken.None);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Attaches a tunnel to a RelayCore data plane. Offers for unknown tunnels are ignored.
    /// Otherwise the binding's relay fields are updated and the tunnel is attached to the
    /// connection shared for the offer's data URL. Success or failure is then reported back with a
    /// `RelayDataPlaneStatus` message.
    /// </summary>
    private async Task HandleRelayDataPlaneOfferAsync(RelayDataPlaneOfferMessage offer)
    {
        if (!_tunnels.TryGetValue(offer.TunnelId, out var binding))
        {
            Log($"RelayCore offer for unknown tunnel {offer.TunnelId} was ignored.");
            return;
        }

        binding.RelayCoreId = offer.CoreId;
        binding.RelayDataUrl = offer.DataUrl;
        binding.RelayParticipantToken = offer.ParticipantToken;
        try
        {
            RelayCoreDataConnection connection;
            // The lookup and create happen under the lock, so two offers for the same URL end up
            // with one connection. A disposed connection, for example one whose last tunnel was
            // detached, is replaced here. The attach itself runs outside the lock.
            lock (_relayConnectionsByDataUrl)
            {
                if (!_relayConnectionsByDataUrl.TryGetValue(offer.DataUrl, out connection!) || connection.IsDisposed)
                {
                    connection = new RelayCoreDataConnection(
                        offer.DataUrl,
                        _nodeId,
                        _appId,
                        _resolvedServerProxySettings,
                        EnqueueInboundTunnelDataAsync,
                        HandleRelayCoreDisconnectedAsync,
                        Log);
                    _relayConnectionsByDataUrl[offer.DataUrl] = connection;
                }
            }

            // Attaching uses `CancellationToken.None`. The attach is bounded by the 15-second ack
            // wait inside `AttachTunnelAsync`, not by the caller.
            await connection.AttachTunnelAsync(offer.TunnelId, offer.ParticipantToken, CancellationToken.None);
            _relayConnections[offer.TunnelId] = connection;
            TraceTunnel(offer.TunnelId, "info", "relaycore-attached", $"Attached to RelayCore {offer.CoreId} at {offer.DataUrl}.");
            await SendAsync(ProxyMessageKind.RelayDataPlaneStatus, new RelayDataPlaneStatusMessage(offer.TunnelId, true), CancellationToken.None);
        }
        catch (Exception ex)
        {
            var detail = BuildRelayDataPlaneErrorDetail("attach", ex);
            TraceTunnel(offer.TunnelId, "error", "relaycore-attach-failed", detail);
            Log($"RelayCore attach for tunnel {offer.TunnelId} failed: {ex.Message}");
            try
            {
                await SendAsync(ProxyMessageKind.RelayDataPlaneStatus, new RelayDataPlaneStatusMessage(offer.TunnelId, false, detail), CancellationToken.None);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Switches the tunnel's data-plane mode. Null core id or data URL values keep the binding's
    /// current values, so the server can change only the mode.
    /// </summary>
    private void HandleSwitchTunnelDataPlane(SwitchTunnelDataPlaneMessage message)
    {
        if (!_tunnels.TryGetValue(message.TunnelId, out var binding))
        {
            return;
        }

        binding.DataPlaneMode = message.Mode;
        binding.RelayCoreId = message.CoreId ?? binding.RelayCoreId;
        binding.RelayDataUrl = message.DataUrl ?? binding.RelayDataUrl;
        TraceTunnel(message.TunnelId, "info", "dataplane-switch", $"Data plane switched to {message.Mode}.");
        Log($"Tunnel {message.TunnelId} data plane switched to {message.Mode}{(string.IsNullOrWhiteSpace(message.Reason) ? "." : ": " + message.Reason)}");
    }

    /// <summary>
    /// Callback for a dropped RelayCore connection. Every listed tunnel loses its connection
    /// mapping. Only tunnels still in RelayCore mode fall back to the control plane and are
    /// reported; each report's send failure is ignored, so one failure does not stop the rest.
    /// </summary>
    private async Task HandleRelayCoreDisconnectedAsync(string dataUrl, IReadOnlyCollection<Guid> tunnelIds)
    {
        foreach (var tunnelId in tunnelIds)
        {
            _relayConnections.TryRemove(tunnelId, out _);
            if (!_tunnels.TryGetValue(tunnelId, out var binding) || binding.DataPlaneMode != TunnelDataPlaneMode.RelayCore)
            {
                continue;
            }

            binding.DataPlaneMode = TunnelDataPlaneMode.ControlPlane;
            Log($"RelayCore {dataUrl} dropped; tunnel {tunnelId} falls back to the control plane.");
            try
            {
                await SendAsync(
                    ProxyMessageKind.RelayDataPlaneStatus,
                    new RelayDataPlaneStatusMessage(tunnelId, false, $"RelayCore connection {dataUrl} was closed."),
                    CancellationToken.None);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Wraps one public TCP target socket. It serialises writes and makes `Dispose` safe to call
    /// more than once from the several paths that close a connection.
    /// </summary>
    private sealed class PublicTcpClientConnection : IDisposable
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private int _disposed;

        public PublicTcpClientConnection(Guid connectionId, TcpClient client)
        {
            ConnectionId = connectionId;
            Client = client;
            Stream = client.GetStream();
        }

        public Guid ConnectionId { get; }
        public TcpClient Client { get; }
        public NetworkStream Stream { get; }

        /// <summary>
        /// Empty payloads return before taking the lock. The semaphore keeps initial data and
        /// concurrent data messages from interleaving bytes on the stream.
        /// </summary>
        public async Task WriteAsync(byte[] data, CancellationToken cancellationToken)
        {
            if (data.Length == 0)
            {
                return;
            }

            await _writeLock.WaitAsync(cancellationToken);
            try
            {
                await Stream.WriteAsync(data, cancellationToken);
            }
            finally
            {
                _writeLock.Release();
            }
        }
        public void Dispose()
        {
            // The atomic exchange from 0 to 1 lets exactly one caller run the teardown. Errors
            // from `Close` are ignored so the semaphore is still disposed.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            try { Client.Close(); } catch { }
            _writeLock.Dispose();
        }
    }

    private sealed class PublicHttpClientExchange : IDisposable
    {
        /// <summary>
        /// Holds request body chunks between the message handler and the body stream. It is
        /// unbounded, so writes never wait for the reader, and it has a single reader with many
        /// writers. Disabling synchronous continuations keeps the reader's code from running on the
        /// writer's thread.
        /// </summary>
        private readonly Channel<byte[]> _body = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        private readonly CancellationTokenSource _cancellation = new();

        public PublicHttpClientExchange(Guid requestId) => RequestId = requestId;
        public Guid RequestId { get; }
        public ChannelReader<byte[]> BodyReader => _body.Reader;
        public CancellationToken CancellationToken => _cancellation.Token;

        public async Task WriteBodyAsync(byte[] bytes, CancellationToken cancellationToken)
        {
            if (bytes.Length == 0)
            {
                return;
            }

            await _body.Writer.WriteAsync(bytes, cancellationToken);
        }

        public void CompleteBody() => _body.Writer.TryComplete();

        /// <summary>
        /// Cancels the token and completes the channel with an `OperationCanceledException`
        /// carrying the reason. A reader waiting on the channel then gets that exception instead of
        /// a clean end of body.
        /// </summary>
        public void Cancel(string reason)
        {
            _cancellation.Cancel();
            _body.Writer.TryComplete(new OperationCanceledException(reason));
        }

        /// <summary>
        /// `TryComplete` does nothing if `Cancel` or `CompleteBody` already ran, so disposing after
        /// either is harmless.
        /// </summary>
        public void Dispose()
        {
            _body.Writer.TryComplete();
            _cancellation.Dispose();
        }
    }

    /// <summary>
    /// Read-only, forward-only stream over the exchange's chunk channel, used as the outbound
    /// request body. It returns 0 once the channel completes normally.
    /// </summary>
    private sealed class PublicHttpRequestBodyStream : Stream
    {
        private readonly ChannelReader<byte[]> _reader;
        private readonly CancellationToken _exchangeToken;
        private byte[]? _current;
        private int _offset;

        public PublicHttpRequestBodyStream(ChannelReader<byte[]> reader, CancellationToken exchangeToken)
        {
            _reader = reader;
            _exchangeToken = exchangeToken;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        /// <summary>
        /// The synchronous `Read` blocks on the async path without a caller token. Only the
        /// exchange token can interrupt it.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();

        /// <summary>
        /// Returns bytes from the current chunk and fetches the next chunk only when the current
        /// one is used up. Example: a 10-byte chunk read with a 4-byte buffer yields 4, 4 and then
        /// 2, and the next read moves on to the next chunk. Writers never queue empty chunks, so
        /// the loop always ends with data, a 0 or an exception.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _exchangeToken);
            while (_current is null || _offset >= _current.Length)
            {
                // `false` means the writer completed without an error, which is the normal end of
                // the body. A completion with an error makes this call throw.
                if (!await _reader.WaitToReadAsync(linked.Token))
                {
                    return 0;
                }

                if (_reader.TryRead(out _current))
                {
                    _offset = 0;
                }
            }

            var count = Math.Min(buffer.Length, _current.Length - _offset);
            _current.AsMemory(_offset, count).CopyTo(buffer);
            _offset += count;
            return count;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    private sealed partial class RelayCoreDataConnection : IAsyncDisposable
    {
        /// <summary>
        /// The RelayCore connection carries several tunnels over one secured WebSocket to a data
        /// URL. `_connectLock` stops concurrent attaches from opening two sockets, and `_sendLock`
        /// keeps hello and tunnel-data frames from interleaving on the channel.
        /// </summary>
        private readonly SemaphoreSlim _connectLock = new(1, 1);
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly ConcurrentDictionary<Guid, string> _attachedTunnels = new();
        /// <summary>
        /// Ack waiters keyed by tunnel id. A waiter is registered before its hello is sent, so an
        /// ack cannot arrive before anything is waiting for it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<RelayDataPlaneHelloAckMessage>> _pendingAcks = new();
        private readonly string _dataUrl;
        private readonly string _nodeId;
        private readonly string _appId;
        private readonly ProxyConnectionSettings _proxySettings;
        private readonly Func<TunnelBinaryFrame, CancellationToken, Task> _onTunnelData;
        private readonly Func<string, IReadOnlyCollection<Guid>, Task> _onDisconnected;
        private readonly Action<string> _log;
        private ClientWebSocket? _socket;
        private SecureWebSocketChannel? _channel;
        private Task? _receiveLoop;
        private int _disposed;
        private int _intentionalDispose;

        public RelayCoreDataConnection(
            string dataUrl,
            string nodeId,
            string appId,
            ProxyConnectionSettings proxySettings,
            Func<TunnelBinaryFrame, CancellationToken, Task> onTunnelData,
            Func<string, IReadOnlyCollection<Guid>, Task> onDisconnected,
            Action<string> log)
        {
            _dataUrl = dataUrl;
            _nodeId = nodeId;
            _appId = appId;
            _proxySettings = proxySettings;
            _onTunnelData = onTunnelData;
            _onDisconnected = onDisconnected;
            _log = log;
        }

        public bool IsDisposed => Volatile.Read(ref _disposed) == 1;

        /// <summary>
        /// Connects if needed, sends a hello with the participant token and waits up to 15 seconds
        /// for the matching ack. A timeout or rejection throws, and the tunnel is recorded as
        /// attached only after it is accepted. An `ObjectDisposedException` thrown while the
        /// connection is closing becomes an `InvalidOperationException`.
        /// </summary>
        public async Task AttachTunnelAsync(Guid tunnelId, string participantToken, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            try
            {
                await EnsureConnectedAsync(cancellationToken);
                if (_channel is null)
                {
                    throw new InvalidOperationException("RelayCore channel is not connected.");
                }

                // `RunContinuationsAsynchronously` means that whoever sets the ack result does not
                // run the rest of this method inline on its own thread.
                var ackSource = new TaskCompletionSource<RelayDataPlaneHelloAckMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingAcks[tunnelId] = ackSource;
                await SendAsync(
                    ProxyMessageKind.RelayDataPlaneHello,
                    new RelayDataPlaneHelloMessage(tunnelId, participantToken, _nodeId, _appId),
                    cancellationToken);
                var ack = await ackSource.Task.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken);
                if (!ack.Accepted)
                {
                    throw new InvalidOperationException(ack.Error ?? "RelayCore rejected the tunnel attach.");
                }

                _attachedTunnels[tunnelId] = participantToken;
            }
            catch (ObjectDisposedException)
            {
                throw new InvalidOperationException("RelayCore data connection is closing.");
            }
        }

        /// <summary>
        /// Sends one tunnel-data frame under the shared send lock. As elsewhere in this class, an
        /// `ObjectDisposedException` surfaces as an `InvalidOperationException`, so callers handle
        /// one exception type for a closing connection.
        /// </summary>
        public async Task SendTunnelDataAsync(Guid tunnelId, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            if (_channel is null)
            {
                throw new InvalidOperationException("RelayCore channel is not connected.");
            }

            try
            {
                await _sendLock.WaitAsync(cancellationToken);
            }
            catch (ObjectDisposedException)
            {
                throw new InvalidOperationException("RelayCore data connection is closing.");
            }

            try
            {
                await _channel.SendTunnelDataAsync(tunnelId, payload, cancellationToken);
            }
            catch (ObjectDisposedException)
            {
                throw new InvalidOperationException("RelayCore data connection is closing.");
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Removes the tunnel and any pending ack. When no attached tunnels remain, it starts a
        /// fire-and-forget dispose and returns `true`. The offer handler sees `IsDisposed` and
        /// creates a new connection for the next attach.
        /// </summary>
        public bool DetachTunnel(Guid tunnelId)
        {
            _attachedTunnels.TryRemove(tunnelId, out _);
            _pendingAcks.TryRemove(tunnelId, out _);
            if (_attachedTunnels.IsEmpty)
            {
                _ = DisposeAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses a double check: an open socket with a channel returns without the lock, and the
        /// state is checked again after the lock is taken. Any stale socket is replaced, and a new
        /// receive loop is started on the thread pool with no cancellation token.
        /// </summary>
        private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            if (_socket?.State == WebSocketState.Open && _channel is not null)
            {
                return;
            }

            try
            {
                await _connectLock.WaitAsync(cancellationToken);
            }
            catch (ObjectDisposedException)
            {
                throw new InvalidOperationException("RelayCore data connection is closing.");
            }

            try
            {
                ThrowIfDisposed();
                if (_socket?.State == WebSocketState.Open && _channel is not null)
                {
                    return;
                }

                _socket?.Dispose();
                _socket = new ClientWebSocket();
                // The 20-second keep-alive interval controls how often the WebSocket sends
                // keep-alive frames on an otherwise idle connection.
                _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                var relayUri = new Uri(_dataUrl);
                ConfigureRelaySocket(_socket, relayUri);
                try
                {
                    await _socket.ConnectAsync(relayUri, cancellationToken);
                }
                catch (ObjectDisposedException)
                {
                    throw new InvalidOperationException("RelayCore data connection is closing.");
                }

                _channel = new SecureWebSocketChannel(_socket);
                _receiveLoop = Task.Run(() => ReceiveLoopAsync(CancellationToken.None));
            }
            finally
            {
                _connectLock.Release();
            }
        }

        private async Task SendAsync<T>(ProxyMessageKind kind, T payload, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            if (_channel is null)
            {
                throw new InvalidOperationException("RelayCore channel is not connected.");
            }

            try
            {
                await _sendLock.WaitAsync(cancellationToken);
            }
            catch (ObjectDisposedException)
            {
                throw new InvalidOperationException("RelayCore data connection is closing.");
            }

            try
            {
                await _channel.SendAsync(kind, payload, cancellationToken);
            }
            catch (ObjectDisposedException)
            {
                throw new InvalidOperationException("RelayCore data connection is closing.");
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Applies the proxy resolved from the server settings to the WebSocket. Direct mode is
        /// only logged as a bypass, and other modes log the proxy address.
        /// </summary>
        private void ConfigureRelaySocket(ClientWebSocket socket, Uri relayUri)
        {
            socket.Options.Proxy = ClientProxyUtility.CreateWebSocketProxyFromResolvedSettings(_proxySettings);
            if (_proxySettings.Mode == ProxyConnectionMode.Direct)
            {
                _log($"RelayCore proxy mode: following server settings -> forced direct bypass for {relayUri.Host}:{relayUri.Port}");
                return;
            }

            _log($"RelayCore proxy mode: following server settings -> {_proxySettings.ProxyAddress} for {relayUri.Host}:{relayUri.Port}");
        }

        /// <summary>
        /// Runs once, guarded by the atomic exchange on `_disposed`. The dispose is marked as
        /// intentional before the channel is disposed, channel errors are ignored, and the socket
        /// is disposed last.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            Interlocked.Exchange(ref _intentionalDispose, 1);
            try
            {
                if (_channel is not null)
                {
                    await _channel.DisposeAsync();
                }
            }
            catch
            {
            }

            _socket?.Dispose();
        }
    }
    /// <summary>
    /// Queries `/api/client/latest` with the given proxy and a 15-second timeout. The temporary
    /// profile has only the trimmed server URL and proxy settings filled in, and no access key is
    /// sent. A non-success status or an empty JSON body throws.
    /// </summary>
    public async Task<ClientLatestReleaseInfo> GetLatestClientReleaseInfoAsync(
        string serverUrl,
        ProxyConnectionSettings proxySettings,
        CancellationToken cancellationToken = default)
    {
        var profile = new ConnectionProfile(serverUrl.Trim(), string.Empty, string.Empty, string.Empty, string.Empty, proxySettings);
        var uri = BuildApiUri(profile, "/api/client/latest");
        using var handler = new HttpClientHandler();
        handler.Proxy = ClientProxyUtility.CreateProxy(uri, proxySettings, Log);
        handler.UseProxy = handler.Proxy is not null;
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        using var response = await client.GetAsync(uri, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClientLatestReleaseInfo>(ProxyJsonContext.Options, cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty client release description.");
    }

    /// <summary>
    /// Fetches the server's bootstrap client version and id. The proxy comes from the last profile,
    /// or from the resolved server settings if there is none. A null JSON body yields two empty
    /// strings, and a non-success status throws. It takes no cancellation token, so only the
    /// 15-second timeout bounds it.
    /// </summary>
    public async Task<(string ClientVersionId, string ClientVersion)> TryGetClientBootstrapAsync(string serverUrl, string? accessKey)
    {
        var profile = new ConnectionProfile(
            serverUrl.Trim(),
            accessKey?.Trim() ?? string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            _lastConnectionProfile?.ProxySettings ?? _resolvedServerProxySettings);
        var uri = BuildApiUri(profile, "/api/client/bootstrap");
        using var handler = new HttpClientHandler();
        handler.Proxy = ClientProxyUtility.CreateProxy(uri, profile.ProxySettings, Log);
        handler.UseProxy = handler.Proxy is not null;
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (!string.IsNullOrWhiteSpace(accessKey))
        {
            request.Headers.Add("X-AldaRio-AccessKey", accessKey.Trim());
        }

        using var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var bootstrap = await response.Content.ReadFromJsonAsync<ClientBootstrapResponse>(ProxyJsonContext.Options);
        return (bootstrap?.ClientVersionId ?? string.Empty, bootstrap?.ClientVersion ?? string.Empty);
    }

    /// <summary>
    /// Checks the release before claiming the restart slot, so a server with nothing selected
    /// throws without holding it. A concurrent reconnect or update makes this call log and return.
    /// The `finally` block frees the slot if `ApplyClientUpdateAsync` returns or throws.
    /// </summary>
    public async Task UpdateToLatestAsync(
        string serverUrl,
        string? accessKey,
        string nodeId,
        string appId,
        string? nodeName,
        IReadOnlyCollection<LocalRouteEntry> routes,
        ProxyConnectionSettings proxySettings,
        CancellationToken cancellationToken,
        string trigger = "manual")
    {
        var profile = BuildConnectionProfile(serverUrl, accessKey, nodeId, appId, nodeName, proxySettings);
        var latest = await GetLatestClientReleaseInfoAsync(profile.ServerUrl, proxySettings, cancellationToken);
        // A full download URL takes priority over the server-relative download path.
        var downloadPath = string.IsNullOrWhiteSpace(latest.DownloadUrl) ? latest.DownloadPath : latest.DownloadUrl;
        if (string.IsNullOrWhiteSpace(latest.ServedVersionId) || string.IsNullOrWhiteSpace(downloadPath))
        {
            throw new InvalidOperationException("No client package is currently selected on the server.");
        }

        if (Interlocked.Exchange(ref _restartRequested, 1) == 1)
        {
            Log("Update ignored: reconnect/update is already in progress.");
            return;
        }

        try
        {
            await ApplyClientUpdateAsync(
                latest.ServedVersionId,
                string.IsNullOrWhiteSpace(latest.ServedVersion) ? null : latest.ServedVersion,
                profile,
                downloadPath,
                true,
                routes,
                trigger,
                1,
                cancellationToken);
        }
        finally
        {
            Interlocked.Exchange(ref _restartRequested, 0);
        }
    }

    /// <summary>
    /// Passes an empty string when the process path is unknown, together with the running version.
    /// </summary>
    internal ClientUpdateRollbackCandidate? GetRollbackCandidate() =>
        _updateSafetyStore.TryGetRollbackCandidate(Environment.ProcessPath ?? string.Empty, CurrentClientVersion);

    internal IReadOnlyList<ClientUpdateHistoryEntry> GetUpdateHistoryEntries() => _updateSafetyStore.LoadHistoryEntries();

    /// <summary>
    /// Runs a server command. Disconnect acks first and then disconnects. Restart and update
    /// require a known connection profile; without one they fall to the default branch and are
    /// rejected as not connected. Any exception frees the restart slot and is acked as "failed".
    /// </summary>
    private async Task HandleNodeControlCommandAsync(NodeControlCommandMessage command)
    {
        Log($"Node control command received: {command.Action} ({command.Reason}).");
        // The profile is captured once, so every branch works with the same snapshot even if the
        // connection changes during the awaits.
        var profile = _lastConnectionProfile;
        try
        {
            switch (command.Action)
            {
                case NodeControlAction.Disconnect:
                    // The ack is sent before disconnecting, while the connection that carries it
                    // is still up.
                    await SendNodeControlAckAsync(command.Action, true, "disconnecting", command.Reason);
                    await DisconnectAsync();
                    return;
                case NodeControlAction.Restart when profile is not null:
                {
                    if (await TryClaimRestartAsync(command.Action) is not { } routes)
                    {
                        return;
                    }

                    // Restart order: save resume state, resolve the launch, ack, start the helper
                    // with at least a 1-second delay, disconnect, pause 1.2 seconds, then exit.
                    // The helper is started before the process exits. A failure before the exit,
                    // such as no usable launch, goes to the catch, which frees the slot and acks
                    // the failure.
                    var resumeFile = SaveResumeState(ResolveClientInstanceRoot(AppContext.BaseDirectory), profile, routes);
                    var launch = ResolveCurrentClientLaunch();
                    await SendNodeControlAckAsync(command.Action, true, "restarting", command.Reason);
                    ScheduleClientRestart(launch, launch.ExecutablePath, launch.WorkingDirectory, launch.Arguments, resumeFile, Math.Max(1, command.DelaySeconds), string.Empty);
                    Log("Restarting node on server request.");
                    await DisconnectInternalAsync();
                    await Task.Delay(TimeSpan.FromSeconds(1.2));
                    Environment.Exit(0);
                    return;
                }
                case NodeControlAction.Update when profile is not null:
                {
                    // The package reference is checked before the slot is claimed, so a rejected
                    // update never holds the slot.
                    var downloadPath = string.IsNullOrWhiteSpace(command.DownloadUrl) ? command.DownloadPath : command.DownloadUrl;
                    if (string.IsNullOrWhiteSpace(command.TargetVersionId) || string.IsNullOrWhiteSpace(downloadPath))
                    {
                        await SendNodeControlAckAsync(command.Action, false, "rejected", "The update command names no client package.");
                        return;
                    }

                    if (await TryClaimRestartAsync(command.Action) is not { } routes)
                    {
                        return;
                    }

                    await SendNodeControlAckAsync(command.Action, true, "updating", $"Updating to {command.TargetVersion ?? command.TargetVersionId}.");
                    try
                    {
                        await ApplyClientUpdateAsync(
                            command.TargetVersionId,
                            command.TargetVersion,
                            profile,
                            downloadPath,
                            true,
                            routes,
                            "nodeControl",
                            command.DelaySeconds,
                            CancellationToken.None);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _restartRequested, 0);
                    }

                    return;
                }
                default:
                    await SendNodeControlAckAsync(command.Action, false, "rejected", "The node is not connected.");
                    return;
            }
        }
        catch (Exception ex)
        {
            Interlocked.Exchange(ref _restartRequested, 0);
            Log($"Node control command {command.Action} failed: {ex.Message}");
            await SendNodeControlAckAsync(command.Action, false, "failed", ex.Message);
        }
    }

    // Claims the single restart/update slot and returns the routes to carry over; a busy node answers the command itself.
    private async Task<List<LocalRouteEntry>?> TryClaimRestartAsync(NodeControlAction action)
    {
        if (Interlocked.Exchange(ref _restartRequested, 1) == 1)
        {
            await SendNodeControlAckAsync(action, false, "busy", "A restart or update is already in progress.");
            return null;
        }

        // Copies the routes under the lock, so the list passed to restart or update does not
        // change if routes are edited afterwards.
        lock (_routesLock)
        {
            return _routes.ToList();
        }
    }

    /// <summary>
    /// Send failures are logged and never rethrown. The catch block in
    /// `HandleNodeControlCommandAsync` can therefore call it without a second exception escaping.
    /// </summary>
    private async Task SendNodeControlAckAsync(NodeControlAction action, bool accepted, string status, string? message)
    {
        try
        {
            await SendAsync(ProxyMessageKind.NodeControlAck, new NodeControlAckMessage(action, accepted, status, message), CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log($"Node control ack for {action} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// True only when the target version text is blank. The version id is not consulted.
    /// </summary>
    private static bool ShouldResolveUpdateDirectoryAfterDownload(string targetVersionId, string? targetVersion) =>
        string.IsNullOrWhiteSpace(targetVersion);

    private static string ResolveFinalUpdateDirectory(string targetVersionId, string? version, ClientLocalSettings settings) =>
        ClientLocalSettingsStore.ResolveVersionAppDirectory(targetVersionId, version, settings);

    private sealed record ClientBootstrapResponse(string? ClientVersionId, string? ClientVersion);

    /// <summary>
    /// Tries three sources in order: the API base URL from the last service endpoints, a sibling
    /// host that turns "relay.&lt;rest&gt;" into "api.&lt;rest&gt;", and finally the server URL
    /// itself through `BuildPackageUri`.
    /// </summary>
    private Uri BuildApiUri(
        ConnectionProfile profile,
        string relativePath)
        => TryBuildServiceUri(_lastServiceEndpoints?.ApiBaseUrl, relativePath)
           ?? TryBuildSiblingServiceUri(profile.ServerUrl, "relay", "api", relativePath)
           ?? BuildPackageUri(profile.ServerUrl, relativePath);

    /// <summary>
    /// Writes a JSON restart plan with this process id, a delay of at least 1 second, the target
    /// launch and the resume and update-context paths (nulls become empty strings). It then starts
    /// the helper with its own arguments followed by "--restart-helper" and the plan path. It does
    /// not wait for the helper, and it throws if the process could not be started.
    /// </summary>
    private static void ScheduleClientRestart(
            ClientLaunchPlan helperLaunch,
            string targetExecutablePath,
            string targetWorkingDirectory,
            IReadOnlyList<string> targetArguments,
            string resumeStatePath,
            int delaySeconds,
            string updateAttemptContextPath)
    {
        var settingsStore = new ClientLocalSettingsStore();
        var stateRoot = settingsStore.StateRoot;
        Directory.CreateDirectory(stateRoot);
        Directory.CreateDirectory(settingsStore.LogsRoot);

        var logPath = Path.Combine(settingsStore.LogsRoot, "client-restart.log");
        var planPath = Path.Combine(stateRoot, $"client-restart-plan-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.json");
        var plan = new ClientRestartPlan(
            Environment.ProcessId,
            Math.Max(1, delaySeconds),
            targetExecutablePath,
            targetWorkingDirectory,
            targetArguments.ToArray(),
            resumeStatePath ?? string.Empty,
            logPath,
            updateAttemptContextPath ?? string.Empty);
        File.WriteAllText(planPath, JsonSerializer.Serialize(plan), Encoding.UTF8);
        AppendRestartTrace(logPath, $"Scheduling restart helper using '{helperLaunch.ExecutablePath}' for target '{targetExecutablePath}'.");

        var startInfo = new ProcessStartInfo(helperLaunch.ExecutablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = helperLaunch.WorkingDirectory
        };
        foreach (var argument in helperLaunch.Arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        startInfo.ArgumentList.Add("--restart-helper");
        startInfo.ArgumentList.Add(planPath);
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start the client restart helper process.");
        AppendRestartTrace(logPath, $"Restart helper process started with pid={process.Id}.");
    }

    private static string ResolveClientInstanceRoot(string baseDirectory)
    {
        return new ClientLocalSettingsStore().InstanceRoot;
    }

    /// <summary>
    /// A blank id falls back to the machine name. Both branches lowercase, so "Box-01 " and
    /// "box-01" give the same id.
    /// </summary>
    private static string NormalizeNodeId(string nodeId)
    {
        return string.IsNullOrWhiteSpace(nodeId) ? Environment.MachineName.ToLowerInvariant() : nodeId.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Unlike the node id, the name keeps its case. It is only trimmed, or replaced by the machine
    /// name when blank.
    /// </summary>
    private static string NormalizeNodeName(string nodeName)
    {
        return string.IsNullOrWhiteSpace(nodeName) ? Environment.MachineName : nodeName.Trim();
    }

    /// <summary>
    /// A blank app id takes the settings store's default as returned, without lowercasing. Supplied
    /// ids are trimmed and lowercased.
    /// </summary>
    private static string NormalizeAppId(string appId)
        => string.IsNullOrWhiteSpace(appId) ? new ClientLocalSettingsStore().DefaultAppId : appId.Trim().ToLowerInvariant();

    /// <summary>
    /// Lowercases letters and digits and turns every other character into '-', then trims dashes
    /// from the ends. "V1.2 beta" becomes "v1-2-beta", and "1.0!" becomes "1-0". Inner runs of
    /// dashes are kept, so "a..b" gives "a--b".
    /// </summary>
    private static string SanitizeVersionSegment(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            builder.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '-');
        }

        return builder.ToString().Trim('-');
    }

    /// <summary>
    /// If the candidate resolves to the running app's own directory (ignoring case and trailing
    /// separators), it returns a sibling folder named with a UTC millisecond timestamp suffix
    /// instead. The returned directory therefore always differs from the running directory.
    /// </summary>
    private static string ResolveSafeUpdateDirectory(string candidate)
    {
        var baseDirectory = NormalizeDirectoryPath(AppContext.BaseDirectory);
        var normalizedCandidate = NormalizeDirectoryPath(candidate);
        if (!string.Equals(baseDirectory, normalizedCandidate, StringComparison.OrdinalIgnoreCase))
        {
            return candidate;
        }

        return Path.Combine(
            Path.GetDirectoryName(candidate) ?? ClientLocalSettingsStore.AppsRoot,
            $"{Path.GetFileName(candidate)}-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}");
    }

    private static string NormalizeDirectoryPath(string path)
    {
        // Comparisons in `ResolveSafeUpdateDirectory` need this: "x\" and "x" must compare equal,
        // so the full path is resolved and trailing separators of both kinds are trimmed.
        return Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Picks how to relaunch the client. An existing process path not named dotnet.exe is run
    /// directly. Otherwise a client executable found under the base directory is used. As a last
    /// resort the process path runs with the client dll as its argument. If none of these apply, it
    /// throws `FileNotFoundException`.
    /// </summary>
    private static ClientLaunchPlan ResolveCurrentClientLaunch()
    {
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath) &&
            File.Exists(processPath) &&
            !string.Equals(Path.GetFileName(processPath), "dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            return new ClientLaunchPlan(
                processPath,
                Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory,
                Array.Empty<string>());
        }

        var executablePath = FindClientExecutable(AppContext.BaseDirectory);
        if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
        {
            return new ClientLaunchPlan(
                executablePath,
                Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory,
                Array.Empty<string>());
        }

        if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
        {
            var dllPath = FindClientDll(AppContext.BaseDirectory);
            if (File.Exists(dllPath))
            {
                return new ClientLaunchPlan(processPath, AppContext.BaseDirectory, new[] { dllPath });
            }
        }

        throw new FileNotFoundException("Could not determine how to restart AldaRio Client.");
    }

    private static string FindClientExecutable(string directory)
    {
        // This can return null when no .exe exists, even though the return type is a non-null
        // string. The caller checks the result for blanks and existence. The search is recursive,
        // so an exe in a subfolder can match.
        return Directory.EnumerateFiles(directory, "AldaRio.Client.exe", SearchOption.AllDirectories).FirstOrDefault()
               ?? Directory.EnumerateFiles(directory, "*.exe", SearchOption.AllDirectories).FirstOrDefault();
    }

    private static string FindClientDll(string directory)
    {
        // When no dll is found, it falls back to the expected path in the base directory, which
        // may not exist. The caller checks `File.Exists` before using it.
        return Directory.EnumerateFiles(directory, "AldaRio.Client.dll", SearchOption.AllDirectories).FirstOrDefault()
               ?? Path.Combine(directory, "AldaRio.Client.dll");
    }

    /// <summary>
    /// Appends one line stamped with a round-trip ("O") UTC timestamp and creates the directory
    /// first. All errors are swallowed, so tracing can never stop a restart from being scheduled.
    /// </summary>
    private static void AppendRestartTrace(string path, string message)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.AppendAllText(path, $"[{DateTimeOffset.UtcNow:O}] {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch
        {
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The disposal and maintain flags are set before the reconnect loop is cancelled and the
    /// connection is torn down. The send lock is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposeRequested = true;
        _maintainConnection = false;
        await CancelReconnectLoopAsync();
        await DisconnectInternalAsync();
        _sendLock.Dispose();
    }

    private static Uri BuildPackageUri(string serverUrl, string downloadPath)
    {
        if (Uri.TryCreate(downloadPath, UriKind.Absolute, out var absolute) && !absolute.IsFile)
        {
            return absolute;
        }

        var server = new Uri(serverUrl);
        var relative = downloadPath.StartsWith("/", StringComparison.Ordinal)
            ? downloadPath
            : "/" + downloadPath;
        // Only wss and https map to https. Every other scheme, including ws, becomes http.
        return new UriBuilder(server)
        {
            Scheme = string.Equals(server.Scheme, "wss", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(server.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                ? Uri.UriSchemeHttps
                : Uri.UriSchemeHttp,
            Port = server.IsDefaultPort ? -1 : server.Port,
            Path = relative,
            Query = string.Empty,
        }.Uri;
    }

    private static Uri? TryBuildServiceUri(string? baseUrl, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        // The added trailing slash makes the relative path extend the base instead of replacing
        // its last segment. With base ".../gateway" and "api/x", the result is ".../gateway/api/x"
        // rather than ".../api/x". An unparsable base returns null so the next fallback is tried.
        return Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            ? new Uri(baseUri, relativePath.TrimStart('/'))
            : null;
    }

    private static Uri? TryBuildSiblingServiceUri(
        string serverUrl,
        string sourcePrefix,
        string targetPrefix,
        string relativePath)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var server))
        {
            return null;
        }

        // The source prefix must match as a whole leading label including its dot, so the host
        // "relayx.<rest>" is not treated as the host "relay.<rest>".
        var expectedPrefix = sourcePrefix.Trim('.') + ".";
        if (!server.Host.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The target prefix replaces the source prefix's characters. With "relay" and "api", the
        // host "relay.<rest>" becomes "api.<rest>". The port comes from the server URL, ws and wss
        // become http and https, and other schemes are kept.
        var targetHost = targetPrefix.Trim('.') + server.Host[sourcePrefix.Length..];
        var scheme = string.Equals(server.Scheme, "wss", StringComparison.OrdinalIgnoreCase)
            ? Uri.UriSchemeHttps
            : string.Equals(server.Scheme, "ws", StringComparison.OrdinalIgnoreCase)
                ? Uri.UriSchemeHttp
                : server.Scheme;
        var path = relativePath.StartsWith("/", StringComparison.Ordinal) ? relativePath : "/" + relativePath;
        return new UriBuilder(server)
        {
            Scheme = scheme,
            Host = targetHost,
            Path = path,
            Query = string.Empty,
            Fragment = string.Empty,
        }.Uri;
    }
}
