/*
 * Holds one client's settings as mutable properties: server address, access key, node and app
 * identity, saved keys with per-app key bindings, proxy settings, routes with route profiles, and
 * the auto-update switch. Every list and string is nullable, so code reading them must handle
 * null.
 */
namespace AldaRio.Client.CS;

internal sealed class ClientLocalSettings
{
    public string? ServerUrl { get; set; }
    public string? AccessKey { get; set; }
    public string? NodeId { get; set; }
    public string? AppId { get; set; }
    public string? NodeName { get; set; }
    public List<string>? KnownAppIds { get; set; }
    public List<string>? SavedAccessKeys { get; set; }
    public List<AppAccessKeyBindingState>? AppAccessKeyBindings { get; set; }
    public ProxyConnectionSettings? ProxySettings { get; set; }
    public string? LastEmail { get; set; }
    public List<LocalRouteEntryState>? Routes { get; set; }
    public List<RouteProfileState>? RouteProfiles { get; set; }
    public List<SavedProxyProfileState>? TargetProxyProfiles { get; set; }
    public bool AutoUpdateClientEnabled { get; set; }
}

internal sealed record AppAccessKeyBindingState(string AppId, string AccessKey);

internal sealed record RouteProfileState(string AccessKeyId, string NodeId, List<LocalRouteEntryState> Routes);
