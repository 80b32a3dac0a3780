/*
 * Immutable records define the control-plane messages: handshake hellos, node and route
 * registration, tunnel open, data and close, plus health and crash-report responses. Messages
 * travel wrapped in a ProtocolEnvelope that pairs a kind with its payload.
 */
using System.Text.Json.Serialization;

namespace AldaRio.Shared;

public sealed record ClientStartupCrashReportResponse(
    bool Success,
    bool VersionQuarantined,
    string Message);

public sealed record PortalHealthResponse(
    string Service,
    string Version,
    string Status,
    string ListenUrl,
    string ServerBaseUrl,
    DateTimeOffset SampledAtUtc);

/// <summary>
/// Payload is typed as object, so System.Text.Json serializes it by its runtime type and Kind is
/// what tells a reader which record to expect.
/// </summary>
public sealed record ProtocolEnvelope(ProxyMessageKind Kind, object Payload);

/// <summary>
/// The trailing parameters are optional, defaulting to null or false, so callers may omit them.
/// </summary>
public sealed record ClientHelloMessage(
    string NodeId,
    string NodeName,
    string PublicKey,
    string Nonce,
    string Proof,
    string? AccessKeyId = null,
    string? AppId = null,
    bool SupportsAgreementPrompt = false);

public sealed record ServerHelloMessage(
    string ServerId,
    string PublicKey,
    string Nonce,
    string Proof);

public sealed record RegisterNodeMessage(NodeDescriptor Node);
public sealed record RegisterRoutesMessage(IReadOnlyList<RouteRegistration> Routes);

/// <summary>
/// Transport falls back to Tcp when not given; the command record below uses the same default.
/// </summary>
public sealed record OpenTunnelRequestMessage(
    Guid TunnelId,
    string RouteKey,
    string ConsumerNodeId,
    string ClientEndpoint,
    TransportKind Transport = TransportKind.Tcp);

public sealed record OpenTunnelCommandMessage(
    Guid TunnelId,
    string RouteKey,
    string ConsumerNodeId,
    string ClientEndpoint,
    TransportKind Transport = TransportKind.Tcp);

public sealed record TunnelOpenedMessage(
    Guid TunnelId,
    bool Accepted,
    bool IsQueued = false,
    string? Error = null);

/// <summary>
/// Tunnel bytes are carried as a string field.
/// </summary>
public sealed record TunnelDataMessage(Guid TunnelId, string Data);
public sealed record HalfCloseTunnelMessage(Guid TunnelId);
public sealed record CloseTunnelMessage(Guid TunnelId, string? Reason = null);
