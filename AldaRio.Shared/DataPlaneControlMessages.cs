/*
 * Records for switching a tunnel's data plane mode and for the relay hello and acknowledgement
 * exchange, each keyed by tunnel id.
 */
namespace AldaRio.Shared;

/// <summary>
/// Explicit values keep each mode's integer fixed even if members are reordered.
/// </summary>
public enum TunnelDataPlaneMode
{
    WebSocket = 0,
    Stun = 1,
    Turn = 2,
    Relay = 3,
    ControlPlane = 4,
    RelayCore = 5
}

public sealed record SwitchTunnelDataPlaneMessage(
    Guid TunnelId,
    TunnelDataPlaneMode Mode,
    string? CoreId = null,
    string? DataUrl = null,
    string? Reason = null);

public sealed record RelayDataPlaneHelloMessage(
    Guid TunnelId,
    string ParticipantToken,
    string NodeId,
    string AppId);

public sealed record RelayDataPlaneHelloAckMessage(
    Guid TunnelId,
    bool Accepted,
    string? Error = null);
