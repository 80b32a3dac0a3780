/*
 * Forwards local TCP connections and UDP datagrams to remote routes as tunnels over a shared
 * control channel, and also handles tunnel teardown, diagnostics, reconnection and client package
 * download. An accepted connection or new UDP peer gets a TunnelBinding in _tunnels, an
 * OpenTunnelRequest is sent, and a pump reads local data and hands each chunk to
 * SendTunnelDataAsync. SendTunnelDataAsync uses a per-tunnel relay connection when one is
 * available and otherwise the control channel. All writes to _channel go through _sendLock,
 * because pumps, trace tasks and loops send at the same time. CleanupTunnel is the single point
 * that removes a tunnel from _tunnels, _relayConnections and _inboundTunnelQueues; the reconnect
 * loop's task and token source are swapped only under _reconnectSync.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using AldaRio.Shared;

namespace AldaRio.Client;

public sealed partial class ProxyClientAgent : IAsyncDisposable
{
    /// <summary>
    /// Runs for the lifetime of one UDP listener registration and handles datagrams one after
    /// another, so a slow forward delays the next receive. The loop ends only on cancellation,
    /// socket disposal or a receive failure.
    /// </summary>
    private async Task ReceiveUdpLoopAsync(ListenerRegistration registration)
    {
        try
        {
            while (!registration.Cancellation.IsCancellationRequested)
            {
                // Cancelling the registration token surfaces here as OperationCanceledException
                // and disposing the socket as ObjectDisposedException; both end the loop quietly
                // below.
                var result = await registration.UdpSocket.ReceiveAsync(registration.Cancellation.Token);
                try
                {
                    await HandleAcceptedUdpDatagramAsync(registration, result, registration.Cancellation.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One datagram that cannot be forwarded does not stop the listener for every peer.
                    Log($"UDP datagram from {result.RemoteEndPoint} on {registration.Route.DisplayName} dropped: {ex.Message}");
                }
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
            // Any other receive error ends this listener for good; it is only logged, not
            // restarted.
            Log($"UDP listener {registration.Route.DisplayName} stopped: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps each remote UDP endpoint to one tunnel, so all datagrams from the same peer share a
    /// tunnel id. A new tunnel is made when the peer key is unknown or when its id is no longer in
    /// _tunnels, for example after CleanupTunnel removed it.
    /// </summary>
    private async Task HandleAcceptedUdpDatagramAsync(ListenerRegistration registration, UdpReceiveResult result, CancellationToken cancellationToken)
    {
        var peerKey = ListenerRegistration.BuildUdpPeerKey(result.RemoteEndPoint);
        if (!registration.UdpBindings.TryGetValue(peerKey, out var tunnelId)
            || !_tunnels.TryGetValue(tunnelId, out var binding))
        {
            tunnelId = Guid.NewGuid();
            binding = new TunnelBinding(
                tunnelId,
                registration.UdpSocket,
                registration.Route.DisplayName,
                true,
                false,
                result.RemoteEndPoint,
                registration);

            // TryAdd on a fresh Guid fails only on a collision; the datagram is then dropped
            // without opening anything.
            if (!_tunnels.TryAdd(tunnelId, binding))
            {
                return;
            }

            // This overwrites any stale id for the peer. If the open request below fails,
            // CleanupTunnel removes the binding, so the next datagram from this peer fails the
            // second lookup and opens a new tunnel.
            registration.UdpBindings[peerKey] = tunnelId;

            try
            {
                // Unlike the TCP path, this does not wait for an open response; the datagram is
                // forwarded right after the request. The source text adds the peer endpoint after
                // the local port.
                await SendAsync(ProxyMessageKind.OpenTunnelRequest, new OpenTunnelRequestMessage(
                    tunnelId,
                    registration.Route.RemoteRouteKey.Trim(),
                    _nodeId!,
                    $"{Environment.MachineName}:{registration.Route.LocalPort}/{result.RemoteEndPoint}",
                    registration.Route.Transport), cancellationToken);
            }
            catch
            {
                // Removes the binding so the peer does not point at a tunnel that was never
                // announced; the rethrow reaches the per-datagram catch in the receive loop.
                CleanupTunnel(tunnelId);
                throw;
            }
            Log($"Opened UDP tunnel {tunnelId} for {result.RemoteEndPoint} -> {registration.Route.RemoteRouteKey}");
        }

        // Runs for both new and existing tunnels; for a new tunnel this is the datagram that
        // caused the open.
        await SendTunnelDataAsync(binding, result.Buffer, cancellationToken);
    }

    /// <summary>
    /// Registers the tunnel and waits for the open response before any local bytes are read. An
    /// accepted response starts pumping at once, a queued one first waits for Activated, and a
    /// rejected one cleans up. A timeout or any other failure sends a close and removes the tunnel.
    /// </summary>
    private async Task HandleAcceptedClientAsync(LocalRouteEntry route, TcpClient client, CancellationToken cancellationToken)
    {
        // Turns off Nagle's algorithm so small interactive writes are forwarded without coalescing
        // delay.
        client.NoDelay = true;
        var tunnelId = Guid.NewGuid();
        var binding = new TunnelBinding(tunnelId, client, route.DisplayName, initiatedLocally: true);
        if (!_tunnels.TryAdd(tunnelId, binding))
        {
            // No binding owns the client yet, so it is disposed here.
            client.Dispose();
            return;
        }

        try
        {
            TraceTunnel(tunnelId, "info", "consumer-open-request", $"Opening route '{route.RemoteRouteKey}' from local TCP listener {route.LocalHost}:{route.LocalPort}.");
            await SendAsync(ProxyMessageKind.OpenTunnelRequest, new OpenTunnelRequestMessage(
                tunnelId,
                route.RemoteRouteKey.Trim(),
                _nodeId!,
                $"{Environment.MachineName}:{route.LocalPort}",
                route.Transport), cancellationToken);

            // Opened's task yields the open response; WaitAsync throws TimeoutException once
            // TunnelOpenResponseTimeout passes, which the first catch handles.
            var response = await binding.Opened.Task.WaitAsync(TunnelOpenResponseTimeout, cancellationToken);
            // A queued response counts as success even when Accepted is false.
            if (!response.Accepted && !response.IsQueued)
            {
                TraceTunnel(tunnelId, "warning", "consumer-open-rejected", response.Error ?? "Tunnel open request was rejected.");
                Log($"Tunnel {tunnelId} rejected: {response.Error}");
                CleanupTunnel(tunnelId);
                return;
            }

            Log(response.IsQueued
                ? $"Tunnel {tunnelId} is queued for route {route.RemoteRouteKey}."
                : $"Tunnel {tunnelId} accepted for route {route.RemoteRouteKey}");

            if (response.IsQueued)
            {
                // There is no timeout here. A queued tunnel waits until Activated completes or the
                // token is cancelled; CleanupTunnel cancels Activated, and the resulting exception
                // lands in the general catch.
                await binding.Activated.Task.WaitAsync(cancellationToken);
            }

            // Only the local-to-remote direction runs in this method, and it returns once the
            // local stream ends or fails.
            await PumpLocalToRemoteAsync(binding, cancellationToken);
        }
        catch (TimeoutException)
        {
            var timeoutMessage = $"Timed out while waiting for remote route '{route.RemoteRouteKey}' to open on the provider.";
            TraceTunnel(tunnelId, "error", "consumer-open-timeout", timeoutMessage);
            Log($"Accepted client failed: {timeoutMessage}");
            // SafeCloseTunnelAsync swallows its own errors, so CleanupTunnel still runs after it.
            await SafeCloseTunnelAsync(tunnelId, timeoutMessage, cancellationToken);
            CleanupTunnel(tunnelId);
        }
        catch (Exception ex)
        {
            TraceTunnel(tunnelId, "error", "consumer-open-failed", DescribeException(ex));
            Log($"Accepted client failed: {ex.Message}");
            await SafeCloseTunnelAsync(tunnelId, ex.Message, cancellationToken);
            CleanupTunnel(tunnelId);
        }
    }

    /// <summary>
    /// Copies the local TCP stream into the tunnel in chunks of at most TcpTunnelChunkSize. A clean
    /// EOF half-closes the tunnel so the remote side can still send back, and a read or send error
    /// closes it fully. Cancellation does neither and leaves teardown to whoever cancelled.
    /// </summary>
    private async Task PumpLocalToRemoteAsync(TunnelBinding binding, CancellationToken cancellationToken)
    {
        // The pool may hand back a larger array, so each read is capped at TcpTunnelChunkSize.
        var buffer = ArrayPool<byte>.Shared.Rent(TcpTunnelChunkSize);
        var sawEndOfStream = false;
        var shouldForceClose = false;
        try
        {
            while (!cancellationToken.IsCancellationRequested && binding.Stream is not null)
            {
                var read = await binding.Stream.ReadAsync(buffer.AsMemory(0, TcpTunnelChunkSize), cancellationToken);
                // A zero-byte read means the local peer shut down its sending side.
                if (read == 0)
                {
                    sawEndOfStream = true;
                    break;
                }

                var payload = buffer.AsMemory(0, read);
                if (binding.TryMarkOutgoingSignatureLogged())
                {
                    TraceTunnel(binding.TunnelId, "info", "local-first-payload", $"Read first {binding.Transport.ToString().ToUpperInvariant()} payload chunk from local socket.", payload.Length, DescribePayloadSignature(payload.Span));
                }

                await SendTunnelDataAsync(binding, payload, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            shouldForceClose = true;
            TraceTunnel(binding.TunnelId, "error", "local-stream-error", DescribeException(ex));
            Log($"Tunnel {binding.TunnelId} stream error: {ex.Message}");
        }
        finally
        {
            // clearArray wipes the tunnel bytes before the array returns to the shared pool, where
            // other code can rent it.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);

            // A non-TCP binding that reaches EOF takes neither branch, so nothing is sent or
            // cleaned up for it here.
            if (sawEndOfStream && binding.Transport == TransportKind.Tcp)
            {
                // Records the local direction as closed; ScheduleHalfClosedCleanup only acts once
                // the binding reports both directions closed.
                binding.MarkLocalSendClosed();
                TraceTunnel(binding.TunnelId, "info", "local-half-close", "Local TCP socket reached EOF.");
                // CancellationToken.None lets the notices in this finally block go out even if the
                // pump's token is already cancelled.
                await SafeHalfCloseTunnelAsync(binding.TunnelId, CancellationToken.None);
                ScheduleHalfClosedCleanup(binding);
            }
            else if (shouldForceClose)
            {
                TraceTunnel(binding.TunnelId, "warning", "local-force-close", "Local TCP stream failed and the tunnel was closed.");
                await SafeCloseTunnelAsync(binding.TunnelId, "End of stream", CancellationToken.None);
                CleanupTunnel(binding.TunnelId);
            }
        }
    }

    /// <summary>
    /// Pumps datagrams from a binding's own UDP socket. Every exit, including cancellation, sends a
    /// close and removes the tunnel, because datagrams have no half-close. Empty datagrams are
    /// skipped, not forwarded.
    /// </summary>
    private async Task PumpUdpToRemoteAsync(TunnelBinding binding, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && binding.UdpSocket is not null)
            {
                var result = await binding.UdpSocket.ReceiveAsync(cancellationToken);
                if (result.Buffer.Length == 0)
                {
                    continue;
                }

                await SendTunnelDataAsync(binding, result.Buffer, cancellationToken);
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
            TraceTunnel(binding.TunnelId, "error", "local-udp-error", DescribeException(ex));
            Log($"Tunnel {binding.TunnelId} UDP error: {ex.Message}");
        }
        finally
        {
            TraceTunnel(binding.TunnelId, "info", "local-udp-close", "Local UDP relay loop ended.");
            await SafeCloseTunnelAsync(binding.TunnelId, "End of datagram stream", CancellationToken.None);
            CleanupTunnel(binding.TunnelId);
        }
    }

    /// <summary>
    /// Best-effort close notice: it is skipped when there is no channel, and any send failure is
    /// swallowed so callers can go on to CleanupTunnel.
    /// </summary>
    private async Task SafeCloseTunnelAsync(Guid tunnelId, string reason, CancellationToken cancellationToken)
    {
        try
        {
            if (_channel is not null)
            {
                await SendAsync(ProxyMessageKind.CloseTunnel, new CloseTunnelMessage(tunnelId, reason), cancellationToken);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same best-effort pattern as SafeCloseTunnelAsync, but it only tells the remote side that the
    /// local sending direction has ended.
    /// </summary>
    private async Task SafeHalfCloseTunnelAsync(Guid tunnelId, CancellationToken cancellationToken)
    {
        try
        {
            if (_channel is not null)
            {
                await SendAsync(ProxyMessageKind.HalfCloseTunnel, new HalfCloseTunnelMessage(tunnelId), cancellationToken);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fire-and-forget, so tracing never blocks or throws into the tunnel path. It sends only when
    /// the server supports diagnostics and a channel exists. Each trace is its own task competing
    /// for _sendLock, so traces can arrive out of order relative to each other and to tunnel data.
    /// </summary>
    private void TraceTunnel(Guid tunnelId, string level, string stage, string message, int? payloadLength = null, string? payloadSignature = null)
    {
        if (!_serverSupportsTunnelDiagnostics || _channel is null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await SendAsync(ProxyMessageKind.TunnelDiagnostic, new TunnelDiagnosticMessage(
                    tunnelId,
                    level,
                    stage,
                    message,
                    DateTimeOffset.UtcNow,
                    payloadLength,
                    payloadSignature), CancellationToken.None);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Returns the class plus the hex of up to the first 8 bytes. For example, the 3 bytes 47 45 54
    /// fail every length check in ClassifyPayload and give "binary · 474554".
    /// </summary>
    private static string DescribePayloadSignature(ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty)
        {
            return "empty";
        }

        var kind = ClassifyPayload(payload);
        var prefixLength = Math.Min(8, payload.Length);
        var hex = Convert.ToHexString(payload[..prefixLength]);
        return $"{kind} · {hex}";
    }

    /// <summary>
    /// Byte heuristics on the start of the payload. 0x16 0x03 begins a TLS handshake record whose
    /// byte 5 is the handshake type (1 ClientHello, 2 ServerHello, 11 Certificate), and 0x17 0x03
    /// begins a TLS application-data record. Two leading ASCII uppercase letters, as in "GET " or
    /// "POST", count as http-like.
    /// </summary>
    private static string ClassifyPayload(ReadOnlySpan<byte> payload)
    {
        if (payload.Length >= 6 && payload[0] == 0x16 && payload[1] == 0x03)
        {
            return payload[5] switch
            {
                0x01 => "tls-client-hello",
                0x02 => "tls-server-hello",
                0x0B => "tls-certificate",
                _ => "tls-handshake"
            };
        }

        if (payload.Length >= 3 && payload[0] == 0x17 && payload[1] == 0x03)
        {
            return "tls-application-data";
        }

        if (payload.Length >= 4 && payload[0] is >= 0x41 and <= 0x5A && payload[1] is >= 0x41 and <= 0x5A)
        {
            return "http-like";
        }

        return "binary";
    }

    /// <summary>
    /// Socket errors get their SocketErrorCode prefixed, since their messages alone can be vague.
    /// </summary>
    private static string DescribeException(Exception ex)
    {
        if (ex is SocketException socketException)
        {
            return $"{socketException.SocketErrorCode}: {socketException.Message}";
        }

        return ex.Message;
    }

    /// <summary>
    /// Treats a failed write to the local socket as ignorable only on TCP bindings with
    /// IsRemoteSendClosed set. Disposal and IO errors always qualify; socket errors qualify only
    /// for the listed codes, checked on the exception itself or one level of InnerException.
    /// </summary>
    private static bool ShouldIgnoreInboundWriteFailure(TunnelBinding binding, Exception ex)
    {
        if (binding.Transport != TransportKind.Tcp || !binding.IsRemoteSendClosed)
        {
            return false;
        }

        if (ex is ObjectDisposedException or IOException)
        {
            return true;
        }

        if (ex is SocketException socketException)
        {
            return IsExpectedHalfClosedSocketError(socketException.SocketErrorCode);
        }

        return ex.InnerException is SocketException innerSocketException
            && IsExpectedHalfClosedSocketError(innerSocketException.SocketErrorCode);
    }

    private static bool IsExpectedHalfClosedSocketError(SocketError socketError)
        => socketError is SocketError.OperationAborted
            or SocketError.Interrupted
            or SocketError.ConnectionAborted
            or SocketError.NotConnected
            or SocketError.Shutdown;

    /// <summary>
    /// The detail includes the full ToString output with stack trace, so it can be long; it goes to
    /// both the trace and the relay status message.
    /// </summary>
    private string BuildRelayDataPlaneErrorDetail(string stage, Exception ex)
    {
        return $"RelayCore {stage} failed on {_nodeId}/{_appId}:{Environment.NewLine}{DescribeExceptionDetailed(ex)}";
    }

    private static string DescribeExceptionDetailed(Exception ex) => ex.ToString();

    /// <summary>
    /// Defers removal by a fixed 5 seconds once both directions are closed. The third check means
    /// only a caller for which TryBeginHalfClosedCleanup returns true schedules the delay.
    /// </summary>
    private void ScheduleHalfClosedCleanup(TunnelBinding binding)
    {
        if (binding.Transport != TransportKind.Tcp || !binding.IsFullyHalfClosed || !binding.TryBeginHalfClosedCleanup())
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                // If the tunnel was already removed by then, TryRemove fails inside CleanupTunnel
                // and nothing happens.
                CleanupTunnel(binding.TunnelId);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Volatile.Read gets the latest _restartRequested value written from other threads.
    /// </summary>
    private bool ShouldAutoReconnect()
        => _maintainConnection && !_disposeRequested && _lastConnectionProfile is not null && Volatile.Read(ref _restartRequested) == 0;

    /// <summary>
    /// Keeps at most one reconnect loop running. Under _reconnectSync, a running loop is left
    /// alone; otherwise the old token source is cancelled, disposed and replaced before a new loop
    /// starts.
    /// </summary>
    private void StartReconnectLoop(string reason)
    {
        if (!ShouldAutoReconnect())
        {
            return;
        }

        lock (_reconnectSync)
        {
            if (_reconnectLoopTask is not null && !_reconnectLoopTask.IsCompleted)
            {
                return;
            }

            _reconnectCts?.Cancel();
            _reconnectCts?.Dispose();
            _reconnectCts = new CancellationTokenSource();
            var reconnectToken = _reconnectCts.Token;
            // Task.Run keeps the caller from waiting through the first backoff delay.
            _reconnectLoopTask = Task.Run(() => ReconnectLoopAsync(reason, reconnectToken));
        }
    }

    /// <summary>
    /// Retries with growing delays until a connect succeeds, auto-reconnect is no longer wanted, or
    /// the token is cancelled. An access key error whose code starts with "agreement" clears
    /// _maintainConnection, so later calls to StartReconnectLoop do nothing.
    /// </summary>
    private async Task ReconnectLoopAsync(string reason, CancellationToken cancellationToken)
    {
        if (_lastConnectionProfile is null)
        {
            return;
        }

        Log(reason);
        var attempt = 0;
        while (!cancellationToken.IsCancellationRequested && ShouldAutoReconnect())
        {
            attempt++;
            var delaySeconds = ComputeReconnectDelaySeconds(attempt);
            NotifyConnectionState($"Reconnecting... attempt {attempt}");
            Log($"Reconnect attempt {attempt} in {delaySeconds}s.");

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // These are checked again because a dispose, restart request or profile change can
            // happen during the delay.
            if (cancellationToken.IsCancellationRequested || !ShouldAutoReconnect() || _lastConnectionProfile is null)
            {
                break;
            }

            try
            {
                // With CancellationToken.None, cancelling the loop does not abort an attempt
                // already under way. ToList passes a snapshot of the routes.
                await ConnectCoreAsync(_lastConnectionProfile, _routes.ToList(), CancellationToken.None);
                NotifyConnectionState("Connected");
                Log($"Reconnected to {_lastConnectionProfile.ServerUrl} as {_lastConnectionProfile.NodeId}.");
                break;
            }
            catch (AccessKeyValidationException ex) when (ex.Code.StartsWith("agreement", StringComparison.OrdinalIgnoreCase))
            {
                _maintainConnection = false;
                NotifyConnectionState("Agreement confirmation required");
                Log($"Reconnect stopped: {ex.Message}");
                break;
            }
            catch (Exception ex)
            {
                Log($"Reconnect attempt {attempt} failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Base delays are 10, 20, 40, 60, 60 and then 120 seconds, plus a random jitter of 0 to
    /// min(12, max(1, base/5)) inclusive. For attempt 3 the base is 40 and the cap is min(12, 8) =
    /// 8, giving 40–48 s; from attempt 6 on, 120/5 = 24 is capped at 12, giving 120–132 s.
    /// </summary>
    private static int ComputeReconnectDelaySeconds(int attempt)
    {
        var baseDelay = attempt switch
        {
            <= 1 => 10,
            2 => 20,
            3 => 40,
            4 or 5 => 60,
            _ => 120
        };

        var jitter = Random.Shared.Next(0, Math.Min(12, Math.Max(1, baseDelay / 5)) + 1);
        return baseDelay + jitter;
    }

    /// <summary>
    /// Swaps the fields out under the lock, then cancels and awaits outside it, because await is
    /// not allowed inside a lock. An attempt already inside ConnectCoreAsync runs to completion
    /// before this returns, and any loop exception is swallowed.
    /// </summary>
    private async Task CancelReconnectLoopAsync()
    {
        Task? reconnectTask;
        CancellationTokenSource? reconnectCts;

        lock (_reconnectSync)
        {
            reconnectTask = _reconnectLoopTask;
            reconnectCts = _reconnectCts;
            _reconnectLoopTask = null;
            _reconnectCts = null;
        }

        if (reconnectCts is not null)
        {
            reconnectCts.Cancel();
            reconnectCts.Dispose();
        }

        if (reconnectTask is not null)
        {
            try
            {
                await reconnectTask;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Throws when disconnected and otherwise serializes every control message through _sendLock,
    /// since many tasks write to the same channel.
    /// </summary>
    private async Task SendAsync<T>(ProxyMessageKind kind, T payload, CancellationToken cancellationToken)
    {
        if (_channel is null)
        {
            throw new InvalidOperationException("Not connected.");
        }

        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await _channel.SendAsync(kind, payload, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// When the binding is in RelayCore mode, has a relay URL and a relay connection is registered,
    /// data goes over that relay; otherwise it goes over the control channel. A relay send failure
    /// switches the binding to ControlPlane for good and reports the failure to the server. It then
    /// falls through, so the same payload is resent over the control channel.
    /// </summary>
    private async Task SendTunnelDataAsync(TunnelBinding binding, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        if (binding.DataPlaneMode == TunnelDataPlaneMode.RelayCore
            && !string.IsNullOrWhiteSpace(binding.RelayDataUrl)
            && _relayConnections.TryGetValue(binding.TunnelId, out var relayConnection))
        {
            try
            {
                await relayConnection.SendTunnelDataAsync(binding.TunnelId, payload, cancellationToken);
                return;
            }
            catch (Exception ex)
            {
                binding.DataPlaneMode = TunnelDataPlaneMode.ControlPlane;
                var fallbackDetail = BuildRelayDataPlaneErrorDetail("send", ex);
                TraceTunnel(binding.TunnelId, "error", "relaycore-send-failed", fallbackDetail);
                try
                {
                    await SendAsync(ProxyMessageKind.RelayDataPlaneStatus, new RelayDataPlaneStatusMessage(binding.TunnelId, false, fallbackDetail), CancellationToken.None);
                }
                catch
                {
                }
            }
        }

        if (_channel is null)
        {
            throw new InvalidOperationException("Not connected.");
        }

        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            // Binary framing is used when the server supports it. Otherwise the payload is copied
            // and base64-encoded, so 3 bytes become 4 characters, about a third more.
            if (_serverSupportsBinaryTunnelData)
            {
                await _channel.SendTunnelDataAsync(binding.TunnelId, payload, cancellationToken);
                return;
            }

            await _channel.SendAsync(ProxyMessageKind.TunnelData, new TunnelDataMessage(binding.TunnelId, Convert.ToBase64String(payload.ToArray())), cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Single teardown point: only the caller whose TryRemove succeeds disposes, so repeated calls
    /// from pumps, timers and error paths are harmless. Completing the inbound queue lets its
    /// reader finish, and cancelling Activated releases a queued HandleAcceptedClientAsync.
    /// </summary>
    private void CleanupTunnel(Guid tunnelId)
    {
        if (_tunnels.TryRemove(tunnelId, out var binding))
        {
            if (_relayConnections.TryRemove(tunnelId, out var relayConnection))
            {
                relayConnection.DetachTunnel(tunnelId);
            }

            if (_inboundTunnelQueues.TryRemove(tunnelId, out var inboundQueue))
            {
                inboundQueue.Writer.TryComplete();
            }

            binding.Activated.TrySetCanceled();
            binding.Dispose();
        }
    }

    private static TcpListener BuildTcpListener(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host) || host == "0.0.0.0")
        {
            return new TcpListener(System.Net.IPAddress.Any, port);
        }

        if (System.Net.IPAddress.TryParse(host, out var ip))
        {
            return new TcpListener(ip, port);
        }

        var resolved = System.Net.Dns.GetHostAddresses(host).First(x =>
            x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ||
            x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
        return new TcpListener(resolved, port);
    }

    /// <summary>
    /// Same host resolution rules as BuildTcpListener, but this binds a UDP socket at once on the
    /// chosen endpoint.
    /// </summary>
    private static UdpClient BuildUdpListener(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host) || host == "0.0.0.0")
        {
            return new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Any, port));
        }

        if (System.Net.IPAddress.TryParse(host, out var ip))
        {
            return new UdpClient(new System.Net.IPEndPoint(ip, port));
        }

        var resolved = System.Net.Dns.GetHostAddresses(host).First(x =>
            x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ||
            x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
        return new UdpClient(new System.Net.IPEndPoint(resolved, port));
    }

    private static string GetListenerKey(LocalRouteEntry route) =>
        $"{route.Transport}:{route.DisplayName}:{route.LocalHost}:{route.LocalPort}:{route.RemoteRouteKey}";

    private void Log(string message)
    {
        // The prefix uses local wall-clock time, not UTC.
        LogReceived?.Invoke($"[{DateTime.Now:HH:mm:ss}] {message}");
    }

    private void NotifyConnectionState(string state)
    {
        ConnectionStateChanged?.Invoke(state);
    }

    /// <summary>
    /// Logs when the node, route and session counts change, or when at least a minute has passed
    /// since the last log. For example, the same 3:2:1 counts again after 30 seconds are skipped.
    /// </summary>
    private void LogSnapshotIfMeaningful(SnapshotResponseMessage snapshot)
    {
        var signature = $"{snapshot.Nodes.Count}:{snapshot.Routes.Count}:{snapshot.Sessions.Count}";
        var now = DateTimeOffset.UtcNow;
        if (!string.Equals(signature, _lastSnapshotSignature, StringComparison.Ordinal)
            || (now - _lastSnapshotLogUtc) >= TimeSpan.FromMinutes(1))
        {
            Log($"Snapshot response received: nodes={snapshot.Nodes.Count}, routes={snapshot.Routes.Count}, sessions={snapshot.Sessions.Count}");
            _lastSnapshotSignature = signature;
            _lastSnapshotLogUtc = now;
        }
    }

    private void ConfigureProxy(ClientWebSocket socket, ProxyConnectionSettings proxySettings)
    {
        socket.Options.Proxy = ClientProxyUtility.CreateWebSocketProxyFromResolvedSettings(proxySettings);
    }

    private static LocalRouteEntry CloneRoute(LocalRouteEntry route)
    {
        return new LocalRouteEntry
        {
            Kind = route.Kind,
            Transport = route.Transport,
            DisplayName = route.DisplayName,
            RouteKey = route.RouteKey,
            LocalHost = route.LocalHost,
            LocalPort = route.LocalPort,
            RemoteRouteKey = route.RemoteRouteKey,
            Notes = route.Notes,
            IsEnabled = route.IsEnabled,
            TargetProxyMode = route.TargetProxyMode,
            TargetProxyProfileName = route.TargetProxyProfileName,
            ResolvedTargetProxySettings = route.ResolvedTargetProxySettings
        };
    }

    /// <summary>
    /// RouteKey is trimmed, and a null RouteKey leaves the last segment empty.
    /// </summary>
    private static string BuildLocalRouteKey(LocalRouteEntry route) =>
        $"{route.Kind}:{route.Transport}:{route.RouteKey?.Trim()}";

    /// <summary>
    /// Deletes any existing target directory and any earlier zip for this version, then downloads
    /// the package with the profile's proxy and optional access key header. The body is streamed to
    /// disk, extracted, and the layout is normalized; the zip path is returned.
    /// </summary>
    private async Task<string> DownloadClientPackageAsync(
        ConnectionProfile connectionProfile,
        string targetVersionId,
        string downloadPath,
        string targetDirectory,
        ClientLocalSettings localSettings,
        CancellationToken cancellationToken)
    {
        var packageUri = BuildPackageUri(connectionProfile.ServerUrl, downloadPath);
        var updateDownloadRoot = ClientLocalSettingsStore.ResolveUpdateDownloadRoot(localSettings);
        Directory.CreateDirectory(updateDownloadRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(targetDirectory) ?? updateDownloadRoot);
        if (Directory.Exists(targetDirectory))
        {
            Directory.Delete(targetDirectory, recursive: true);
        }

        var packagePath = Path.Combine(updateDownloadRoot, $"{SanitizeVersionSegment(targetVersionId)}.zip");
        if (File.Exists(packagePath))
        {
            File.Delete(packagePath);
        }

        using var handler = new HttpClientHandler();
        handler.Proxy = ClientProxyUtility.CreateProxy(packageUri, connectionProfile.ProxySettings, Log);
        // The proxy is used only when CreateProxy returned one.
        handler.UseProxy = handler.Proxy is not null;
        using var httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(90)
        };

        using var request = new HttpRequestMessage(HttpMethod.Get, packageUri);
        if (!string.IsNullOrWhiteSpace(connectionProfile.AccessKey))
        {
            request.Headers.Add("X-AldaRio-AccessKey", connectionProfile.AccessKey);
        }

        // ResponseHeadersRead lets the body stream straight to the file instead of being buffered
        // in memory first.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // The using block closes the zip file before extraction starts, so ExtractToDirectory
        // reads a complete file.
        await using (var packageStream = File.Create(packagePath))
        await using (var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
        {
            await responseStream.CopyToAsync(packageStream, cancellationToken);
        }

        ZipFile.ExtractToDirectory(packagePath, targetDirectory, overwriteFiles: true);
        NormalizeExtractedClientPackage(targetDirectory);
        return packagePath;
    }

    /// <summary>
    /// If the client executable is not at the top level but is under an "app" folder, moves that
    /// folder's contents up one level. A file that already exists at the destination is kept, and
    /// the nested copy is deleted instead.
    /// </summary>
    private static void NormalizeExtractedClientPackage(string targetDirectory)
    {
        var directClientExecutable = FindClientExecutableInDirectory(targetDirectory);
        if (!string.IsNullOrWhiteSpace(directClientExecutable))
        {
            return;
        }

        var nestedAppDirectory = Path.Combine(targetDirectory, "app");
        if (!Directory.Exists(nestedAppDirectory))
        {
            return;
        }

        var nestedClientExecutable = FindClientExecutableInDirectory(nestedAppDirectory);
        if (string.IsNullOrWhiteSpace(nestedClientExecutable))
        {
            return;
        }

        foreach (var sourcePath in Directory.EnumerateFiles(nestedAppDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(nestedAppDirectory, sourcePath);
            var targetPath = Path.Combine(targetDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? targetDirectory);
            if (File.Exists(targetPath))
            {
                File.Delete(sourcePath);
                continue;
            }

            File.Move(sourcePath, targetPath, overwrite: true);
        }

        // Longest paths first, so child directories are removed before their parents are checked
        // for emptiness.
        foreach (var directoryPath in Directory.EnumerateDirectories(nestedAppDirectory, "*", SearchOption.AllDirectories).OrderByDescending(path => path.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(directoryPath).Any())
            {
                Directory.Delete(directoryPath);
            }
        }

        if (!Directory.EnumerateFileSystemEntries(nestedAppDirectory).Any())
        {
            Directory.Delete(nestedAppDirectory);
        }
    }

    /// <summary>
    /// Tries the exact executable name first, then the first top-level file matching the wildcard,
    /// and returns null if neither exists.
    /// </summary>
    private static string? FindClientExecutableInDirectory(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return null;
        }

        var preferredPath = Path.Combine(directory, "AldaRio.Client.exe");
        if (File.Exists(preferredPath))
        {
            return preferredPath;
        }

        return Directory.EnumerateFiles(directory, "AldaRio.Client*.exe", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(path => Path.GetFileName(path).Contains("Client", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prefers ProductVersion and falls back to FileVersion, which may itself be null.
    /// </summary>
    private static string? ReadClientVersionFromExecutable(string executablePath)
    {
        if (!File.Exists(executablePath))
        {
            return null;
        }

        var info = FileVersionInfo.GetVersionInfo(executablePath);
        var productVersion = info.ProductVersion;
        if (!string.IsNullOrWhiteSpace(productVersion))
        {
            return productVersion;
        }

        return info.FileVersion;
    }
}
