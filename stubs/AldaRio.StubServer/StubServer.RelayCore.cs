// Stand-in for the AldaRio relay server (not the real one): tunnel data forwarding and the relay-core data plane.
//
// OfferRelayCoreAsync(tunnelId) sends each participant a RelayDataPlaneOffer(tunnelId, "stub-core", ws://host/relay-core, its own token). Each participant opens the /relay-core WebSocket (no
// encryption), sends RelayDataPlaneHello(tunnelId, token, nodeId, appId) and gets RelayDataPlaneHelloAck. When both are attached the server
// sends SwitchTunnelDataPlane(RelayCore) to both; binary tunnel frames on the relay socket then go to the peer's relay socket.
// When a relay socket drops (DropRelaySockets) or a participant reports RelayDataPlaneStatus(Ready=false), both
// participants get SwitchTunnelDataPlane(ControlPlane) and the data goes on over /ws. Data is always delivered on the receiver's current path.
using System.Net.WebSockets;
using System.Security.Cryptography;
using AldaRio.Shared;
using Microsoft.AspNetCore.Http;

namespace AldaRio.StubServer;

public sealed partial class StubServer
{
    private const string RelayCoreId = "stub-core";

    private readonly List<StubRelaySocket> _relaySockets = [];

    private async Task ForwardTunnelDataAsync(StubNodeConnection? sender, StubRelaySocket? relaySender, TunnelBinaryFrame frame)
    {
        StubNodeConnection? target = null;
        StubRelaySocket? targetRelay = null;
        lock (_gate)
        {
            if (_tunnels.TryGetValue(frame.TunnelId, out var tunnel))
            {
                var fromConsumer = sender is not null ? tunnel.Consumer == sender : tunnel.ConsumerRelay == relaySender;
                var fromProvider = sender is not null ? tunnel.Provider == sender : tunnel.ProviderRelay == relaySender;
                if (fromConsumer && tunnel.State != "active")
                {
                    tunnel.PendingToProvider.Add(frame);
                    return;
                }

                if (fromConsumer || fromProvider)
                {
                    target = fromConsumer ? tunnel.Provider : tunnel.Consumer;
                    targetRelay = fromConsumer ? tunnel.ProviderRelay : tunnel.ConsumerRelay;
                    if (tunnel.RelaySwitched is not { Task.IsCompletedSuccessfully: true })
                    {
                        targetRelay = null;
                    }
                }
            }
        }

        if (targetRelay is not null && await targetRelay.TrySendTunnelDataAsync(frame))
        {
            return;
        }

        if (target is not null)
        {
            await target.TrySendTunnelDataAsync(frame);
        }
    }

    /// <summary>Offers the tunnel the relay-core data plane and waits until both participants switched (false: not switched in time).</summary>
    public async Task<bool> OfferRelayCoreAsync(Guid tunnelId, TimeSpan? timeout = null)
    {
        StubTunnel? tunnel;
        TaskCompletionSource<bool> switched;
        lock (_gate)
        {
            if (!_tunnels.TryGetValue(tunnelId, out tunnel))
            {
                return false;
            }

            tunnel.ConsumerToken = RandomNumberGenerator.GetHexString(32);
            tunnel.ProviderToken = RandomNumberGenerator.GetHexString(32);
            tunnel.ConsumerRelay = null;
            tunnel.ProviderRelay = null;
            switched = tunnel.RelaySwitched = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        var expires = DateTimeOffset.UtcNow.AddMinutes(5);
        await SendToBothAsync(tunnel, ProxyMessageKind.RelayDataPlaneOffer, (participant, isConsumer) => new RelayDataPlaneOfferMessage(
            tunnelId, RelayCoreId, RelayUrlOf(participant), isConsumer ? tunnel.ConsumerToken : tunnel.ProviderToken, expires));
        try
        {
            return await switched.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(10));
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private static string RelayUrlOf(StubNodeConnection connection) => WebSocketUrlOf(connection.BaseUrl, "/relay-core");

    private static async Task SendToBothAsync<T>(StubTunnel tunnel, ProxyMessageKind kind, Func<StubNodeConnection, bool, T> build)
    {
        await tunnel.Consumer.TrySendAsync(kind, build(tunnel.Consumer, true));
        await tunnel.Provider.TrySendAsync(kind, build(tunnel.Provider, false));
    }

    /// <summary>Aborts the relay-core sockets (all, or those carrying the tunnel); returns how many were dropped.</summary>
    public int DropRelaySockets(Guid? tunnelId = null)
    {
        List<StubRelaySocket> targets;
        lock (_gate)
        {
            targets = _relaySockets.Where(socket => tunnelId is null || socket.Tunnels.Contains(tunnelId.Value)).ToList();
        }

        foreach (var target in targets)
        {
            target.Abort();
        }

        return targets.Count;
    }

    private async Task HandleRelayCoreSocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var socket = await context.WebSockets.AcceptWebSocketAsync();
        var relay = new StubRelaySocket(socket, new SecureWebSocketChannel(socket));
        lock (_gate)
        {
            _relaySockets.Add(relay);
        }

        try
        {
            while (true)
            {
                var envelope = await relay.Channel.ReceiveAsync(context.RequestAborted);
                if (envelope is null)
                {
                    break;
                }

                if (envelope.Kind == ProxyMessageKind.RelayDataPlaneHello)
                {
                    await HandleRelayHelloAsync(relay, envelope.Deserialize<RelayDataPlaneHelloMessage>());
                }
                else if (envelope.TryGetBinaryTunnelData(out var frame))
                {
                    await ForwardTunnelDataAsync(null, relay, frame);
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            List<StubTunnel> affected;
            lock (_gate)
            {
                _relaySockets.Remove(relay);
                affected = _tunnels.Values.Where(t => t.ConsumerRelay == relay || t.ProviderRelay == relay).ToList();
            }

            foreach (var tunnel in affected)
            {
                await FallBackToControlPlaneAsync(tunnel, "The relay-core data connection was lost.");
            }

            await relay.Channel.DisposeAsync();
        }
    }

    private async Task HandleRelayHelloAsync(StubRelaySocket relay, RelayDataPlaneHelloMessage hello)
    {
        StubTunnel? tunnel;
        var bothAttached = false;
        string? error = null;
        lock (_gate)
        {
            if (!_tunnels.TryGetValue(hello.TunnelId, out tunnel) || tunnel.RelaySwitched is null)
            {
                error = "The tunnel has no relay-core offer.";
            }
            else if (hello.ParticipantToken == tunnel.ConsumerToken)
            {
                tunnel.ConsumerRelay = relay;
            }
            else if (hello.ParticipantToken == tunnel.ProviderToken)
            {
                tunnel.ProviderRelay = relay;
            }
            else
            {
                error = "The participant token is not valid for this tunnel.";
            }

            if (error is null)
            {
                relay.Tunnels.Add(hello.TunnelId);
                bothAttached = tunnel!.ConsumerRelay is not null && tunnel.ProviderRelay is not null;
            }
        }

        await relay.TrySendAsync(ProxyMessageKind.RelayDataPlaneHelloAck, new RelayDataPlaneHelloAckMessage(hello.TunnelId, error is null, error));
        if (bothAttached)
        {
            await SendToBothAsync(tunnel!, ProxyMessageKind.SwitchTunnelDataPlane, (participant, _) => new SwitchTunnelDataPlaneMessage(
                tunnel!.Id, TunnelDataPlaneMode.RelayCore, RelayCoreId, RelayUrlOf(participant), "Relay core is ready."));
            tunnel!.RelaySwitched?.TrySetResult(true);
        }
    }

    private async Task HandleRelayDataPlaneStatusAsync(RelayDataPlaneStatusMessage status)
    {
        _relayStatuses.Enqueue(status);
        StubTunnel? tunnel;
        lock (_gate)
        {
            _tunnels.TryGetValue(status.TunnelId, out tunnel);
        }

        if (!status.Ready && tunnel is not null)
        {
            await FallBackToControlPlaneAsync(tunnel, status.Error ?? "A participant left the relay core.");
        }
    }

    private async Task FallBackToControlPlaneAsync(StubTunnel tunnel, string reason)
    {
        if (DetachRelay(tunnel))
        {
            await SendToBothAsync(tunnel, ProxyMessageKind.SwitchTunnelDataPlane, (_, _) => new SwitchTunnelDataPlaneMessage(tunnel.Id, TunnelDataPlaneMode.ControlPlane, Reason: reason));
        }
    }

    /// <summary>Ends the tunnel's relay-core use; true when it had an offer or a switch to end.</summary>
    private bool DetachRelay(StubTunnel tunnel)
    {
        lock (_gate)
        {
            var offered = tunnel.RelaySwitched?.TrySetResult(false) is not null;
            tunnel.RelaySwitched = null;
            tunnel.ConsumerRelay?.Tunnels.Remove(tunnel.Id);
            tunnel.ProviderRelay?.Tunnels.Remove(tunnel.Id);
            tunnel.ConsumerRelay = tunnel.ProviderRelay = null;
            return offered;
        }
    }
}

/// <summary>One /relay-core data WebSocket (plain frames, no session encryption).</summary>
internal sealed class StubRelaySocket(WebSocket socket, SecureWebSocketChannel channel) : StubSocket(socket, channel)
{
    internal HashSet<Guid> Tunnels { get; } = [];
}
