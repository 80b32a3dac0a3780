/*
 * Immutable records describe requests to save or delete a route on a node, and a save can embed a
 * delete message as its original route.
 */
namespace AldaRio.Shared;

public sealed record SaveRouteMessage(
    string NodeId,
    RouteRegistration Route,
    DeleteRouteMessage? OriginalRoute = null,
    string? RequestedByNodeId = null);

/// <summary>
/// Fields after Kind are optional and default to null when omitted.
/// </summary>
public sealed record DeleteRouteMessage(
    string NodeId,
    string RouteKey,
    RouteKind Kind,
    TransportKind? Transport = null,
    string? RemoteRouteKey = null,
    string? LocalHost = null,
    int? LocalPort = null,
    string? RequestedByNodeId = null);
