/*
 * Immutable record for one local route entry that compares by value; IsEnabled defaults to true,
 * and TargetProxyMode is nullable, so it may be absent.
 */
namespace AldaRio.Client.CS;

public sealed record LocalRouteEntryState(
    AldaRio.Shared.RouteKind Kind,
    AldaRio.Shared.TransportKind Transport,
    string DisplayName,
    string RouteKey,
    string LocalHost,
    int LocalPort,
    string RemoteRouteKey,
    string Notes,
    RouteTargetProxyMode? TargetProxyMode,
    string TargetProxyProfileName,
    bool IsEnabled = true);
