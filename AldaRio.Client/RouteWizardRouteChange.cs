/*
 * Pairs a target node id with a local route and an optional original network route.
 */
using AldaRio.Shared;

namespace AldaRio.Client;

public sealed record RouteWizardRouteChange(
    string TargetNodeId,
    LocalRouteEntry Route,
    NetworkRouteView? OriginalRoute = null);
