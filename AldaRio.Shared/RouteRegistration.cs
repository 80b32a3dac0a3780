/*
 * Immutable record describing a route that a node registers: its key, kind, local host and port,
 * and remote route key.
 */
namespace AldaRio.Shared;

/// <summary>
/// Only the last five parameters have defaults, so callers can omit them; a route then uses TCP and
/// is enabled.
/// </summary>
public sealed record RouteRegistration(
    string NodeId,
    string RouteKey,
    RouteKind Kind,
    string DisplayName,
    string LocalHost,
    int LocalPort,
    string RemoteRouteKey,
    string Notes,
    string? AppId = null,
    TransportKind Transport = TransportKind.Tcp,
    bool Enabled = true,
    string? TargetProxyMode = null,
    string? TargetProxyProfileName = null);
