/*
 * Holds the client's local configuration as one mutable property bag, plus small records for
 * per-app access keys, per-node route profiles and a storage-location subset.
 * ClientUpdateInstallMode and ClientUpdateLaunchMode map free-form mode strings onto fixed
 * constants, so an unknown or missing mode always ends up as a defined default. The string mode
 * properties of ClientLocalSettings are plain strings, so values must be normalized before they
 * are compared with these constants.
 */
namespace AldaRio.Client;

internal sealed class ClientLocalSettings
{
    public string ServerUrl { get; set; }
    public string AccessKey { get; set; }
    public string NodeId { get; set; }
    public string AppId { get; set; }
    public string? NodeName { get; set; }
    public List<string> KnownAppIds { get; set; }
    public List<string> SavedAccessKeys { get; set; }
    public List<AppAccessKeyBindingState> AppAccessKeyBindings { get; set; }
    public ProxyConnectionSettings ProxySettings { get; set; }
    public string? LastEmail { get; set; }
    public List<LocalRouteEntryState> Routes { get; set; }
    public List<RouteProfileState> RouteProfiles { get; set; }
    public List<SavedProxyProfileState> TargetProxyProfiles { get; set; }
    public bool MaintainConnectionRequested { get; set; }
    public bool AutoUpdateClientEnabled { get; set; }
    /// <summary>
    /// These two log flags start as true, while every other bool here starts as false.
    /// </summary>
    public bool ShowActivityLog { get; set; } = true;
    public bool WriteActivityLog { get; set; } = true;
    public bool StartWithWindowsMinimized { get; set; }
    public string? Language { get; set; }
    public string UpdateInstallMode { get; set; }
    public string? UpdateCustomDirectory { get; set; }
    public string UpdateDownloadMode { get; set; }
    public string? UpdateDownloadCustomDirectory { get; set; }
    public string DataStorageMode { get; set; }
    public string? DataStorageCustomDirectory { get; set; }
    public string UpdateLaunchMode { get; set; }
    public string? InitialExecutablePath { get; set; }
    public string? InitialWorkingDirectory { get; set; }
}

/// <summary>
/// Carries only the four storage-location values, which match the same-named properties of
/// ClientLocalSettings.
/// </summary>
internal sealed record ClientStorageLocationPointer(
    string DataStorageMode,
    string? DataStorageCustomDirectory,
    string? InitialExecutablePath,
    string? InitialWorkingDirectory);

internal static class ClientUpdateInstallMode
{
    public const string AppData = "appData";
    public const string NearInitial = "nearInitial";
    public const string Custom = "custom";

    /// <summary>
    /// Matching ignores case and returns the canonical spelling, so "CUSTOM" becomes "custom",
    /// while null, empty or unknown text becomes "appData".
    /// </summary>
    public static string Normalize(string? value) =>
        string.Equals(value, NearInitial, StringComparison.OrdinalIgnoreCase)
            ? NearInitial
            : string.Equals(value, Custom, StringComparison.OrdinalIgnoreCase)
                ? Custom
                : AppData;
}

internal static class ClientUpdateLaunchMode
{
    public const string InstalledVersion = "installedVersion";
    public const string InitialBootstrapper = "initialBootstrapper";

    /// <summary>
    /// Only InitialBootstrapper is recognized by name; null or any other text selects
    /// InstalledVersion.
    /// </summary>
    public static string Normalize(string? value) =>
        string.Equals(value, InitialBootstrapper, StringComparison.OrdinalIgnoreCase)
            ? InitialBootstrapper
            : InstalledVersion;
}

internal sealed record AppAccessKeyBindingState(
    string AppId,
    string AccessKey);

/// <summary>
/// Route lists are keyed by an access key id and a node id pair.
/// </summary>
internal sealed record RouteProfileState(
    string AccessKeyId,
    string NodeId,
    List<LocalRouteEntryState> Routes);
