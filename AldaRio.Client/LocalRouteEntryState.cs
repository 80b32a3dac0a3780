/*
 * An immutable record of one local route and its proxy choice. IsEnabled defaults to true and
 * TargetProxySettings defaults to null when omitted.
 */
using System.Text.Json.Serialization;
using AldaRio.Shared;

namespace AldaRio.Client;

public sealed record LocalRouteEntryState(
    RouteKind Kind,
    TransportKind Transport,
    string DisplayName,
    string RouteKey,
    string LocalHost,
    int LocalPort,
    string RemoteRouteKey,
    string Notes,
    RouteTargetProxyMode? TargetProxyMode,
    string TargetProxyProfileName,
    bool IsEnabled = true,
    ProxyConnectionSettings? TargetProxySettings = null);
