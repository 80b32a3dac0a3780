using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AldaRio.Shared;

namespace AldaRio.Client;

public sealed partial class ProxyClientAgent : IAsyncDisposable
{
    private sealed partial class RelayCoreDataConnection : IAsyncDisposable
    {
        private void ThrowIfDisposed()
        {
            if (IsDisposed)
            {
                throw new InvalidOperationException("RelayCore data connection is closing.");
            }
        }

        private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested && _channel is not null)
                {
                    var received = await _channel.ReceiveAsync(cancellationToken);
                    if (received is null)
                    {
                        break;
                    }

                    if (received.Kind == ProxyMessageKind.RelayDataPlaneHelloAck)
                    {
                        var ack = received.Deserialize<RelayDataPlaneHelloAckMessage>()!;
                        if (_pendingAcks.TryRemove(ack.TunnelId, out var pendingAck))
                        {
                            pendingAck.TrySetResult(ack);
                        }

                        continue;
                    }

                    if (received.Kind != ProxyMessageKind.TunnelData || !received.TryGetBinaryTunnelData(out var frame))
                    {
                        continue;
                    }

                    await _onTunnelData(frame, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                if (Volatile.Read(ref _intentionalDispose) == 0)
                {
                    _log($"RelayCore connection {_dataUrl} closed: {ex.Message}");
                }
            }
            finally
            {
                foreach (var pendingAck in _pendingAcks.Values)
                {
                    pendingAck.TrySetException(new InvalidOperationException("RelayCore disconnected during attach."));
                }

                var affected = _attachedTunnels.Keys.ToList();
                _attachedTunnels.Clear();
                if (Volatile.Read(ref _intentionalDispose) == 0)
                {
                    await _onDisconnected(_dataUrl, affected);
                }
            }
        }

    }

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

        public void Dispose()
        {
            Cancellation.Cancel();
            Listener?.Stop();
            UdpSocket?.Dispose();
            Cancellation.Dispose();
        }
    }

    private sealed record ConnectionProfile(string ServerUrl, string AccessKey, string NodeId, string AppId, string NodeName, ProxyConnectionSettings ProxySettings);

    private sealed record ClientLaunchPlan(string ExecutablePath, string WorkingDirectory, IReadOnlyList<string> Arguments);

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
            client.NoDelay = true;
            RouteName = routeName;
            InitiatedLocally = initiatedLocally;
            Transport = TransportKind.Tcp;
            Stream = client.GetStream();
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

        public TaskCompletionSource<bool> Activated { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public TaskCompletionSource<TunnelOpenedMessage> Opened { get; }

        public bool IsRemoteSendClosed => Volatile.Read(ref _remoteSendClosed) == 1;

        public bool IsFullyHalfClosed => Volatile.Read(ref _localSendClosed) == 1 && Volatile.Read(ref _remoteSendClosed) == 1;

        public TunnelDataPlaneMode DataPlaneMode { get; set; }

        public string? RelayCoreId { get; set; }
        public string? RelayDataUrl { get; set; }
        public string? RelayParticipantToken { get; set; }

        public void MarkLocalSendClosed()
        {
            Interlocked.Exchange(ref _localSendClosed, 1);
        }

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
}
