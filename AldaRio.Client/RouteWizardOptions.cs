/*
 * Wraps nodes and routes as selectable wizard items with localized display text. Node options
 * normalize id and name once, in the constructor. Route, edit and delete options compute their
 * text on every read, so it follows the current language. Edit and delete options group the routes
 * that share one route key and treat them as a complete path when both a publish part and a listen
 * part exist. Both build their multi-line description through RouteWizardRouteDescription.Build.
 */
using System.Windows;
using AldaRio.Shared;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;

namespace AldaRio.Client;

public sealed class RouteWizardNodeOption
{
    public RouteWizardNodeOption(ConnectedNodeView node)
    {
        // The id is trimmed and a blank name falls back to the id. The id is shown in brackets
        // only when the name differs ignoring case: name "Edge", id "n1" gives "Edge (n1)", while
        // name "N1", id "n1" gives "n1".
        NodeId = node.NodeId.Trim();
        NodeName = string.IsNullOrWhiteSpace(node.NodeName) ? NodeId : node.NodeName.Trim();
        DisplayName = string.Equals(NodeName, NodeId, StringComparison.OrdinalIgnoreCase)
            ? NodeId
            : $"{NodeName} ({NodeId})";
    }

    public string NodeId { get; }

    public string NodeName { get; }

    public string DisplayName { get; }
}

public sealed class RouteWizardRouteOption
{
    public RouteWizardRouteOption(NetworkRouteView route)
    {
        Route = route;
    }

    public NetworkRouteView Route { get; }

    public string DisplayName
    {
        get
        {
            var name = string.IsNullOrWhiteSpace(Route.DisplayName)
                ? Route.EffectiveRouteKey
                : Route.DisplayName;
            var proxy = string.IsNullOrWhiteSpace(Route.ProxyDisplay)
                ? string.Empty
                : $", {ClientLocalization.Translate("Route proxy")}: {Route.ProxyDisplay}";

            return $"{Route.EffectiveRouteKey} - {Route.NodeId} - {name} - {Route.LocalEndpoint}{proxy}";
        }
    }
}

public sealed class RouteWizardEditOption
{
    public RouteWizardEditOption(string routeKey, IReadOnlyList<NetworkRouteView> routes)
    {
        RouteKey = routeKey;
        Routes = routes;
    }

    public string RouteKey { get; }

    public IReadOnlyList<NetworkRouteView> Routes { get; }

    /// <summary>
    /// Only the first publish route counts, and ListenRoute likewise takes only the first listen
    /// route; any further routes of the same kind are ignored here.
    /// </summary>
    public NetworkRouteView? PublishRoute =>
        Routes.FirstOrDefault(route => string.Equals(route.Kind, RouteKind.Publish.ToString(), StringComparison.OrdinalIgnoreCase));

    public NetworkRouteView? ListenRoute =>
        Routes.FirstOrDefault(route => string.Equals(route.Kind, RouteKind.Listen.ToString(), StringComparison.OrdinalIgnoreCase));

    public bool IsCompletePath => PublishRoute is not null && ListenRoute is not null;

    public string DisplayName
    {
        get
        {
            if (IsCompletePath)
            {
                // IsCompletePath has already confirmed that both routes are non-null before they
                // are dereferenced.
                return ClientLocalization.Format(
                    "Full path '{0}': {1} -> {2}",
                    RouteKey,
                    PublishRoute!.NodeId,
                    ListenRoute!.NodeId);
            }

            // A partial path is labeled by the kind of the first route. An empty list gets
            // "Listener part" and the translated "not set" in place of a node id.
            var firstRoute = Routes.FirstOrDefault();
            var part = firstRoute is not null &&
                       string.Equals(firstRoute.Kind, RouteKind.Publish.ToString(), StringComparison.OrdinalIgnoreCase)
                ? ClientLocalization.Translate("Published part")
                : ClientLocalization.Translate("Listener part");

            return ClientLocalization.Format("{0} '{1}' on {2}", part, RouteKey, firstRoute?.NodeId ?? ClientLocalization.Translate("not set"));
        }
    }

    public string FullDescription
    {
        get
        {
            return RouteWizardRouteDescription.Build(
                RouteKey,
                Routes,
                IsCompletePath
                    ? ClientLocalization.Translate("This edits the selected source-to-consumer path.")
                    : ClientLocalization.Translate("This edits only the selected route part."),
                ClientLocalization.Translate("Parts to edit: {0}"));
        }
    }
}

public sealed class RouteWizardDeleteOption
{
    public RouteWizardDeleteOption(string routeKey, IReadOnlyList<NetworkRouteView> routes)
    {
        RouteKey = routeKey;
        Routes = routes;
    }

    public string RouteKey { get; }

    public IReadOnlyList<NetworkRouteView> Routes { get; }

    public bool HasPublishPart =>
        Routes.Any(route => string.Equals(route.Kind, RouteKind.Publish.ToString(), StringComparison.OrdinalIgnoreCase));

    public bool HasListenPart =>
        Routes.Any(route => string.Equals(route.Kind, RouteKind.Listen.ToString(), StringComparison.OrdinalIgnoreCase));

    public bool IsCompletePath => HasPublishPart && HasListenPart;

    public string DisplayName
    {
        get
        {
            // For example, one publish and two listen routes under key "k" give "Full path 'k' - 1
            // publish, 2 listener(s)".
            var publishCount = Routes.Count(route => string.Equals(route.Kind, RouteKind.Publish.ToString(), StringComparison.OrdinalIgnoreCase));
            var listenCount = Routes.Count(route => string.Equals(route.Kind, RouteKind.Listen.ToString(), StringComparison.OrdinalIgnoreCase));

            if (IsCompletePath)
            {
                return ClientLocalization.Format("Full path '{0}' - {1} publish, {2} listener(s)", RouteKey, publishCount, listenCount);
            }

            // Publish takes priority for the label. The count is the total number of routes,
            // including routes that are neither publish nor listen.
            var part = HasPublishPart ? ClientLocalization.Translate("Published part") : ClientLocalization.Translate("Listener part");
            return ClientLocalization.Format("{0} '{1}' - {2} part(s)", part, RouteKey, Routes.Count);
        }
    }

    public string FullDescription
    {
        get
        {
            return RouteWizardRouteDescription.Build(
                RouteKey,
                Routes,
                IsCompletePath
                    ? ClientLocalization.Translate("This will delete the complete path found by route key.")
                    : ClientLocalization.Translate("This will delete only the route part currently found by route key."),
                ClientLocalization.Translate("Parts to delete: {0}"));
        }
    }
}

internal static class RouteWizardRouteDescription
{
    /// <summary>
    /// The output has three header lines (key, action text and a count formatted from countFormat
    /// with routes.Count as {0}), then one line per route in list order, joined with
    /// Environment.NewLine.
    /// </summary>
    public static string Build(string routeKey, IReadOnlyList<NetworkRouteView> routes, string actionLine, string countFormat)
    {
        var lines = new List<string>
        {
            ClientLocalization.Format("Route key: {0}", routeKey),
            actionLine,
            ClientLocalization.Format(countFormat, routes.Count)
        };

        foreach (var route in routes)
        {
            lines.Add(DescribeRoute(route));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Produces "- &lt;kind&gt;; node &lt;id&gt;; ..." with the fields joined by "; ". Name and
    /// endpoint are always included, with name falling back to EffectiveRouteKey; app, remote key,
    /// proxy and notes are added only when non-blank.
    /// </summary>
    private static string DescribeRoute(NetworkRouteView route)
    {
        var parts = new List<string>
        {
            route.KindDisplay,
            ClientLocalization.Format("node {0}", route.NodeId)
        };

        if (!string.IsNullOrWhiteSpace(route.AppId))
        {
            parts.Add(ClientLocalization.Format("app {0}", route.AppId));
        }

        var name = string.IsNullOrWhiteSpace(route.DisplayName) ? route.EffectiveRouteKey : route.DisplayName;
        parts.Add(ClientLocalization.Format("name {0}", name));
        parts.Add(ClientLocalization.Format("endpoint {0}", route.LocalEndpoint));

        if (!string.IsNullOrWhiteSpace(route.RemoteRouteKey))
        {
            parts.Add(ClientLocalization.Format("remote key {0}", route.RemoteRouteKey));
        }

        if (!string.IsNullOrWhiteSpace(route.ProxyDisplay))
        {
            parts.Add(ClientLocalization.Format("proxy {0}", route.ProxyDisplay));
        }

        if (!string.IsNullOrWhiteSpace(route.Notes))
        {
            parts.Add(ClientLocalization.Format("notes {0}", route.Notes));
        }

        return "- " + string.Join("; ", parts);
    }
}
