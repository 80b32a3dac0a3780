/*
 * Holds a route wizard's outcome: Create and Edit results carry route changes and no network
 * routes, while Delete results carry network routes and no changes.
 */
namespace AldaRio.Client;

public sealed record RouteWizardResult(
    RouteWizardAction Action,
    IReadOnlyList<RouteWizardRouteChange> RouteChanges,
    IReadOnlyList<NetworkRouteView> NetworkRoutes)
{
    /// <summary>
    /// Builds a new list from each change's Route on every read, so Route repeats the projection.
    /// </summary>
    public IReadOnlyList<LocalRouteEntry> Routes => RouteChanges.Select(static change => change.Route).ToList();

    /// <summary>
    /// Null when there are no changes, as in any Delete result.
    /// </summary>
    public LocalRouteEntry? Route => Routes.FirstOrDefault();

    public NetworkRouteView? NetworkRoute => NetworkRoutes.FirstOrDefault();

    public static RouteWizardResult Create(IEnumerable<RouteWizardRouteChange> changes) =>
        new(RouteWizardAction.Create, changes.ToList(), []);

    public static RouteWizardResult Edit(IEnumerable<RouteWizardRouteChange> changes) =>
        new(RouteWizardAction.Edit, changes.ToList(), []);

    public static RouteWizardResult Delete(IEnumerable<NetworkRouteView> routes) =>
        new(RouteWizardAction.Delete, [], routes.ToList());
}
