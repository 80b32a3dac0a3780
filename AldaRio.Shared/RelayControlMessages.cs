/*
 * Immutable positional records with value equality that carry relay control data: aborting an HTTP
 * request, opening, answering, feeding and closing a TCP connection matched by ConnectionId, and
 * offering and confirming a tunnel's data plane.
 */
using System;

namespace AldaRio.Shared;

public sealed record PublicHttpAbortMessage(
    Guid RequestId,
    string Reason);

/// <summary>
/// The last two parameters default to null, so senders may omit them.
/// </summary>
public sealed record PublicTcpOpenMessage(
    Guid ConnectionId,
    string PublicationId,
    string Mode,
    string TargetHost,
    int TargetPort,
    string? TargetProxyMode = null,
    string? InitialData = null);

public sealed record PublicTcpOpenedMessage(
    Guid ConnectionId,
    bool Accepted,
    string? Error = null);

public sealed record PublicTcpDataMessage(
    Guid ConnectionId,
    string Data);

public sealed record PublicTcpCloseMessage(
    Guid ConnectionId,
    string Reason);

public sealed record RelayDataPlaneOfferMessage(
    Guid TunnelId,
    string CoreId,
    string DataUrl,
    string ParticipantToken,
    DateTimeOffset ExpiresAtUtc);

public sealed record RelayDataPlaneStatusMessage(
    Guid TunnelId,
    bool Ready,
    string? Error = null);
