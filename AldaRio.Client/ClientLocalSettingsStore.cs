/*
 * Finds, loads and saves the client's settings file for one installation, and derives the folders
 * its updates, downloads, state and logs use. Each installation gets an 8-character instance key,
 * which names its folder under the shared AppData root; a version installed under that key reuses
 * it. A storage-location pointer in that folder can move the data root near the initial executable
 * or to a custom directory, and Save rewrites it before writing. Load falls back from the current
 * file to a per-path file, then the shared file, then defaults, normalizing on each path.
 */
using System.IO;
using System.Text;
using AldaRio.Shared;

namespace AldaRio.Client;

internal sealed class ClientLocalSettingsStore
{
    /// <summary>
    /// Lowercased machine name: the default node id and the prefix LooksLikeLegacyInstanceNodeId
    /// matches.
    /// </summary>
    private static readonly string MachineNodeId = Environment.MachineName.ToLowerInvariant();
    /// <summary>
    /// Shared root under the user's AppData; holds the shared legacy settings file, the
    /// per-instance folders and the default apps and downloads roots.
    /// </summary>
    private static readonly string SharedRootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AldaRio", "ClientServer");
    private readonly string _legacySettingsPath;
    /// <summary>
    /// Not readonly, like _instanceRoot and _stateRoot, because ApplyStorageLocation moves them
    /// when Save writes a new pointer.
    /// </summary>
    private string _settingsPath;
    /// <summary>
    /// Per-path settings file keyed by a hash of the raw base directory; LoadSeedSettings only
    /// reads it as a seed.
    /// </summary>
    private readonly string _volatileSettingsPath;
    private readonly string _instanceKey;
    private readonly string _defaultNodeId;
    private readonly string _defaultAppId;
    private string _instanceRoot;
    private string _stateRoot;
    /// <summary>
    /// Fixed per-instance folder under the shared root; it holds the storage pointer and is the
    /// data root when no pointer exists or the pointer names no other place.
    /// </summary>
    private readonly string _appDataInstanceRoot;
    private readonly string _storageLocationPointerPath;

    public ClientLocalSettingsStore()
    {
        Directory.CreateDirectory(SharedRootPath);
        _legacySettingsPath = Path.Combine(SharedRootPath, "client-settings.json");
        // Resolved before the key so a build running from an updates/versions folder maps to the
        // directory above it.
        var stableBaseDirectory = ResolveStableBaseDirectory(AppContext.BaseDirectory);
        _instanceKey = BuildInstanceKey(stableBaseDirectory);
        _defaultNodeId = MachineNodeId;
        _defaultAppId = "app-" + _instanceKey;
        _appDataInstanceRoot = Path.Combine(SharedRootPath, "instances", _instanceKey);
        Directory.CreateDirectory(_appDataInstanceRoot);
        // Must be set before LoadStorageLocationPointer reads it below.
        _storageLocationPointerPath = Path.Combine(_appDataInstanceRoot, "storage-location.json");
        // An absent or unreadable pointer yields null, which keeps the data root at
        // _appDataInstanceRoot.
        _instanceRoot = ResolveDataRoot(LoadStorageLocationPointer());
        Directory.CreateDirectory(_instanceRoot);
        _stateRoot = Path.Combine(_instanceRoot, "state");
        Directory.CreateDirectory(_stateRoot);
        _settingsPath = Path.Combine(_instanceRoot, "client-settings.json");
        // Hashes the raw base directory, not the stable one, so for a build inside
        // updates/versions this path differs from the instance folder; its directory is not
        // created because it is only read.
        var volatileInstanceKey = BuildHashedInstanceKey(AppContext.BaseDirectory);
        _volatileSettingsPath = Path.Combine(SharedRootPath, "instances", volatileInstanceKey, "client-settings.json");
    }

    public static string SharedRoot => SharedRootPath;

    public string SettingsPath => _settingsPath;

    public string DefaultNodeId => _defaultNodeId;

    public string DefaultAppId => _defaultAppId;

    public string InstanceKey => _instanceKey;

    public string InstanceRoot => _instanceRoot;

    public string StateRoot => _stateRoot;

    public string LogsRoot => Path.Combine(_instanceRoot, "logs");

    public static string AppsRoot => Path.Combine(SharedRootPath, "apps");

    public static string DownloadsRoot => Path.Combine(SharedRootPath, "downloads");

    /// <summary>
    /// Install root chosen by UpdateInstallMode: an 'apps' folder near the initial executable, a
    /// custom directory, or the shared AppsRoot.
    /// </summary>
    public static string ResolveUpdateInstallRoot(ClientLocalSettings settings) =>
        ResolveModeRoot(settings.UpdateInstallMode, settings.UpdateCustomDirectory, settings, "apps", AppsRoot);

    public static string ResolveUpdateDownloadRoot(ClientLocalSettings settings) =>
        ResolveModeRoot(settings.UpdateDownloadMode, settings.UpdateDownloadCustomDirectory, settings, "downloads", DownloadsRoot);

    /// <summary>
    /// The version id is sanitized into one folder name under a .staging folder of the install
    /// root.
    /// </summary>
    public static string ResolveUpdateStagingDirectory(string versionId, ClientLocalSettings settings) =>
        Path.Combine(ResolveUpdateInstallRoot(settings), ".staging", SanitizeDirectorySegment(versionId));

    /// <summary>
    /// Places a version at install root, instance key, version; when that version starts,
    /// BuildInstanceKey finds the 8-hex parent folder and keeps the same instance. Example: version
    /// '1.4 beta' becomes folder '1.4-beta'; a blank version falls back to versionId.
    /// </summary>
    public static string ResolveVersionAppDirectory(string versionId, string? version, ClientLocalSettings settings) =>
        Path.Combine(
            ResolveUpdateInstallRoot(settings),
            BuildInstanceKey(AppContext.BaseDirectory),
            SanitizeDirectorySegment(string.IsNullOrWhiteSpace(version) ? versionId : version));

    public ClientLocalSettings Load()
    {
        // No file at the current data root: seed from the per-path file, the shared file or
        // defaults.
        if (!File.Exists(_settingsPath))
        {
            return LoadSeedSettings();
        }

        try
        {
            var json = File.ReadAllText(_settingsPath, Encoding.UTF8);
            var settings = System.Text.Json.JsonSerializer.Deserialize<ClientLocalSettings>(json, ProxyJsonContext.Options);
            // A JSON null deserializes to null, which normalization turns into defaults.
            return NormalizeLoadedSettings(settings, fromLegacySettings: false);
        }
        catch
        {
            // The current file exists but cannot be read: seed settings are not saved over it.
            return LoadSeedSettings(saveMigrated: false);
        }
    }

    public void Save(ClientLocalSettings settings)
    {
        // Normalization changes the caller's object in place and returns it, so the caller also
        // sees trimmed ids and filled defaults.
        var normalized = NormalizeLoadedSettings(settings, fromLegacySettings: false);
        // The pointer is written first because it can move _settingsPath; the merge and the write
        // below use the new location.
        ApplyStorageLocation(new ClientStorageLocationPointer(
            ClientUpdateInstallMode.Normalize(normalized.DataStorageMode),
            normalized.DataStorageCustomDirectory,
            normalized.InitialExecutablePath,
            normalized.InitialWorkingDirectory));
        // Known app ids and bindings already in the file are merged in rather than replaced, so
        // entries only in the file survive; for the same app id the incoming key wins.
        if (File.Exists(_settingsPath))
        {
            try
            {
                var existingJson = File.ReadAllText(_settingsPath, Encoding.UTF8);
                var existingSettings = System.Text.Json.JsonSerializer.Deserialize<ClientLocalSettings>(existingJson, ProxyJsonContext.Options);
                if (existingSettings is not null)
                {
                    normalized.KnownAppIds = MergeKnownAppIds(existingSettings.KnownAppIds, normalized.KnownAppIds);
                    normalized.AppAccessKeyBindings = MergeAccessKeyBindings(existingSettings.AppAccessKeyBindings, normalized.AppAccessKeyBindings);
                }
            }
            catch
            {
                // If the stored settings are unreadable, keep the normalized current values.
            }
        }

        var json = System.Text.Json.JsonSerializer.Serialize(normalized, ProxyJsonContext.Options);
        File.WriteAllText(_settingsPath, json, Encoding.UTF8);
    }

    private void ApplyStorageLocation(ClientStorageLocationPointer pointer)
    {
        File.WriteAllText(_storageLocationPointerPath, System.Text.Json.JsonSerializer.Serialize(pointer, ProxyJsonContext.Options), Encoding.UTF8);
        _instanceRoot = ResolveDataRoot(pointer);
        _stateRoot = Path.Combine(_instanceRoot, "state");
        // Creating the state folder also creates the data root above it, which Save needs before
        // writing client-settings.json.
        Directory.CreateDirectory(_stateRoot);
        _settingsPath = Path.Combine(_instanceRoot, "client-settings.json");
    }

    private ClientStorageLocationPointer? LoadStorageLocationPointer()
    {
        try
        {
            // Any read or parse failure counts as no pointer.
            return File.Exists(_storageLocationPointerPath)
                ? System.Text.Json.JsonSerializer.Deserialize<ClientStorageLocationPointer>(File.ReadAllText(_storageLocationPointerPath, Encoding.UTF8), ProxyJsonContext.Options)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private string ResolveDataRoot(ClientStorageLocationPointer? pointer)
    {
        if (pointer is null)
        {
            return _appDataInstanceRoot;
        }

        // The 'data' folder name applies only in NearInitial mode.
        return ResolveModeRoot(
            pointer.DataStorageMode,
            pointer.DataStorageCustomDirectory,
            pointer.InitialExecutablePath,
            pointer.InitialWorkingDirectory,
            "data",
            _appDataInstanceRoot);
    }

    private static string ResolveModeRoot(string? mode, string? customDirectory, ClientLocalSettings settings, string nearInitialFolder, string appDataRoot) =>
        ResolveModeRoot(mode, customDirectory, settings.InitialExecutablePath, settings.InitialWorkingDirectory, nearInitialFolder, appDataRoot);

    private static string ResolveModeRoot(
        string? mode,
        string? customDirectory,
        string? initialExecutablePath,
        string? initialWorkingDirectory,
        string nearInitialFolder,
        string appDataRoot)
    {
        // Example: NearInitial with InitialExecutablePath C:\Tools\AldaRio\client.exe and folder
        // 'apps' gives C:\Tools\AldaRio\apps; without an executable path the working directory is
        // used, and with neither, AppContext.BaseDirectory.
        switch (ClientUpdateInstallMode.Normalize(mode))
        {
            case ClientUpdateInstallMode.NearInitial:
                var initialDirectory = !string.IsNullOrWhiteSpace(initialExecutablePath)
                    ? Path.GetDirectoryName(initialExecutablePath)
                    : initialWorkingDirectory;
                return Path.Combine(
                    string.IsNullOrWhiteSpace(initialDirectory) ? AppContext.BaseDirectory : initialDirectory,
                    nearInitialFolder);
            // Custom with a blank directory falls to the default, as does any other mode value.
            case ClientUpdateInstallMode.Custom when !string.IsNullOrWhiteSpace(customDirectory):
                return customDirectory.Trim();
            default:
                return appDataRoot;
        }
    }

    private static string SanitizeDirectorySegment(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value.Trim())
        {
            // Any character other than a letter, digit, '.', '-' or '_' becomes '-'; e.g. '2.0
            // rc/1' gives '2.0-rc-1'.
            builder.Append(char.IsLetterOrDigit(ch) || ch is '.' or '-' or '_' ? ch : '-');
        }

        // A value that trims to nothing still yields a usable folder name.
        return builder.Length == 0 ? "unknown" : builder.ToString();
    }

    private ClientLocalSettings LoadSeedSettings(bool saveMigrated = true)
    {
        // Skipped when the per-path file is the current file itself, which Load already found
        // missing or unreadable; the comparison ignores case.
        if (!string.Equals(_settingsPath, _volatileSettingsPath, StringComparison.OrdinalIgnoreCase) && File.Exists(_volatileSettingsPath))
        {
            try
            {
                var json = File.ReadAllText(_volatileSettingsPath, Encoding.UTF8);
                var settings = System.Text.Json.JsonSerializer.Deserialize<ClientLocalSettings>(json, ProxyJsonContext.Options);
                var migrated = NormalizeLoadedSettings(settings, fromLegacySettings: false);
                // Writing to the current location lets later loads find the file; Load turns this
                // off when a current file exists but is broken. Saving can also move _settingsPath
                // through the stored pointer.
                if (saveMigrated)
                {
                    Save(migrated);
                }

                return migrated;
            }
            catch
            {
                // Fall through to the shared legacy settings and then to defaults.
            }
        }

        if (!File.Exists(_legacySettingsPath))
        {
            // No seed file: defaults only, node id from the machine name and app id from the
            // instance key.
            return NormalizeLoadedSettings(null, fromLegacySettings: false);
        }

        try
        {
            var json = File.ReadAllText(_legacySettingsPath, Encoding.UTF8);
            var settings = System.Text.Json.JsonSerializer.Deserialize<ClientLocalSettings>(json, ProxyJsonContext.Options);
            // The shared file is not saved here, and normalization drops its access keys.
            return NormalizeLoadedSettings(settings, fromLegacySettings: true);
        }
        catch
        {
            return NormalizeLoadedSettings(null, fromLegacySettings: false);
        }
    }

    private ClientLocalSettings NormalizeLoadedSettings(ClientLocalSettings? settings, bool fromLegacySettings)
    {
        settings ??= new ClientLocalSettings();
        // Example: on machine DESK, NodeId 'desk-1a2b3c4d' becomes 'desk' and, if AppId is blank,
        // AppId becomes 'app-1a2b3c4d'.
        if (LooksLikeLegacyInstanceNodeId(settings.NodeId, out var legacyInstanceSuffix))
        {
            settings.NodeId = _defaultNodeId;
            if (string.IsNullOrWhiteSpace(settings.AppId))
            {
                settings.AppId = "app-" + legacyInstanceSuffix;
            }
        }
        // Both ids are stored trimmed and lowercased, blanks replaced by defaults; NodeName keeps
        // its case and defaults to the machine name as written.
        settings.NodeId = string.IsNullOrWhiteSpace(settings.NodeId) ? _defaultNodeId : settings.NodeId.Trim().ToLowerInvariant();
        settings.AppId = string.IsNullOrWhiteSpace(settings.AppId) ? _defaultAppId : settings.AppId.Trim().ToLowerInvariant();
        settings.NodeName = string.IsNullOrWhiteSpace(settings.NodeName) ? Environment.MachineName : settings.NodeName;
        // A non-blank current AppId or AccessKey is added to its list here, before the legacy
        // clearing below.
        settings.KnownAppIds = NormalizeStringList(settings.KnownAppIds, settings.AppId);
        settings.SavedAccessKeys = NormalizeStringList(settings.SavedAccessKeys, settings.AccessKey);
        // Bindings are filtered against the saved keys computed just above, so this order matters.
        settings.AppAccessKeyBindings = NormalizeAccessKeyBindings(settings.AppAccessKeyBindings, settings.SavedAccessKeys);
        settings.RouteProfiles = NormalizeRouteProfiles(settings.RouteProfiles);
        // Access keys from the shared file are cleared after normalization; with AccessKey null,
        // the profile step below cannot run for them.
        if (fromLegacySettings)
        {
            settings.AccessKey = null;
            settings.SavedAccessKeys = [];
            settings.AppAccessKeyBindings = [];
        }
        if (settings.Routes is not null)
        {
            settings.Routes = NormalizeRouteStateList(settings.Routes);
        }
        // A flat route list with an active key and no profiles becomes one profile keyed by the
        // access key id and node id; the routes are copied into a new list.
        if ((settings.RouteProfiles is null || settings.RouteProfiles.Count == 0) &&
            settings.Routes is not null &&
            settings.Routes.Count > 0 &&
            !string.IsNullOrWhiteSpace(settings.AccessKey) &&
            !string.IsNullOrWhiteSpace(settings.NodeId))
        {
            settings.RouteProfiles =
            [
                new RouteProfileState(
                    AccessControlHelpers.ComputeAccessKeyId(settings.AccessKey.Trim()),
                    settings.NodeId.Trim().ToLowerInvariant(),
                    settings.Routes.ToList())
            ];
        }
        return settings;
    }

    /// <summary>
    /// Example: ['a', ' A ', '', 'b'] with includeValue 'c' gives ['a', 'b', 'c']: trimmed, blanks
    /// dropped, first spelling kept, includeValue appended last if new.
    /// </summary>
    private static List<string> NormalizeStringList(IEnumerable<string>? values, string? includeValue = null)
    {
        var normalized = new List<string>();
        if (values is not null)
        {
            foreach (var value in values)
            {
                AddDistinct(normalized, value);
            }
        }
        AddDistinct(normalized, includeValue);
        return normalized;
    }

    private static List<AppAccessKeyBindingState> NormalizeAccessKeyBindings(
        IEnumerable<AppAccessKeyBindingState>? bindings,
        IEnumerable<string>? savedAccessKeys)
    {
        // An empty saved-key set turns filtering off, so with no saved keys every non-blank
        // binding is kept.
        var allowedValues = new HashSet<string>(NormalizeStringList(savedAccessKeys), StringComparer.OrdinalIgnoreCase);
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (bindings is null)
        {
            return [];
        }
        foreach (var binding in bindings)
        {
            if (string.IsNullOrWhiteSpace(binding.AppId) || string.IsNullOrWhiteSpace(binding.AccessKey))
            {
                continue;
            }
            var appId = binding.AppId.Trim().ToLowerInvariant();
            var accessKey = binding.AccessKey.Trim();
            if (allowedValues.Count > 0 && !allowedValues.Contains(accessKey))
            {
                continue;
            }
            // A later binding for the same app id, ignoring case, replaces an earlier one; output
            // is sorted by app id.
            normalized[appId] = accessKey;
        }
        return normalized
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new AppAccessKeyBindingState(pair.Key, pair.Value))
            .ToList();
    }

    private static List<RouteProfileState> NormalizeRouteProfiles(IEnumerable<RouteProfileState>? profiles)
    {
        if (profiles is null)
        {
            return [];
        }
        var normalized = new Dictionary<string, RouteProfileState>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in profiles)
        {
            if (string.IsNullOrWhiteSpace(profile.AccessKeyId) || string.IsNullOrWhiteSpace(profile.NodeId))
            {
                continue;
            }

            var accessKeyId = profile.AccessKeyId.Trim();
            var nodeId = profile.NodeId.Trim().ToLowerInvariant();
            // Profiles are unique per access key id and node id; a later duplicate replaces an
            // earlier one, and its routes are normalized too.
            normalized[accessKeyId + "::" + nodeId] = new RouteProfileState(
                accessKeyId,
                nodeId,
                NormalizeRouteStateList(profile.Routes));
        }
        return normalized.Values
            .OrderBy(profile => profile.NodeId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(profile => profile.AccessKeyId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static List<LocalRouteEntryState> NormalizeRouteStateList(IEnumerable<LocalRouteEntryState>? routes)
    {
        if (routes is null)
        {
            return [];
        }
        // Only Publish routes keep TargetProxyMode and TargetProxyProfileName; every other kind
        // has them cleared. A new list is returned even when nothing changes.
        return routes
            .Select(route => route.Kind == RouteKind.Publish
                ? route
                : route with { TargetProxyMode = null, TargetProxyProfileName = null })
            .ToList();
    }

    private static List<string> MergeKnownAppIds(IEnumerable<string>? existing, IEnumerable<string>? incoming)
    {
        // Existing ids come first, then new ones from incoming, duplicates removed ignoring case.
        return NormalizeStringList(existing)
            .Concat(NormalizeStringList(incoming))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static List<AppAccessKeyBindingState> MergeAccessKeyBindings(
        IEnumerable<AppAccessKeyBindingState>? existing,
        IEnumerable<AppAccessKeyBindingState>? incoming)
    {
        // Incoming bindings are applied after existing ones, so the incoming key wins for the same
        // app id; unlike NormalizeAccessKeyBindings, no saved-key filter applies.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (existing is not null)
        {
            foreach (var binding in existing)
            {
                if (string.IsNullOrWhiteSpace(binding.AppId) || string.IsNullOrWhiteSpace(binding.AccessKey))
                {
                    continue;
                }
                merged[binding.AppId.Trim().ToLowerInvariant()] = binding.AccessKey.Trim();
            }
        }
        if (incoming is not null)
        {
            foreach (var binding in incoming)
            {
                if (string.IsNullOrWhiteSpace(binding.AppId) || string.IsNullOrWhiteSpace(binding.AccessKey))
                {
                    continue;
                }
                merged[binding.AppId.Trim().ToLowerInvariant()] = binding.AccessKey.Trim();
            }
        }
        return merged
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new AppAccessKeyBindingState(pair.Key, pair.Value))
            .ToList();
    }

    /// <summary>
    /// Trims, ignores blanks and skips a value already present ignoring case, keeping the existing
    /// spelling.
    /// </summary>
    internal static void AddDistinct(ICollection<string> target, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        var normalized = value.Trim();
        if (target.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }
        target.Add(normalized);
    }

    /// <summary>
    /// True only for the machine node id plus '-' followed by exactly 8 hex digits; suffix receives
    /// those digits lowercased, otherwise it stays empty.
    /// </summary>
    private static bool LooksLikeLegacyInstanceNodeId(string? value, out string suffix)
    {
        suffix = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        var normalized = value.Trim().ToLowerInvariant();
        var prefix = MachineNodeId + "-";
        if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var candidate = normalized[prefix.Length..];
        if (candidate.Length != 8 || !candidate.All(Uri.IsHexDigit))
        {
            return false;
        }
        suffix = candidate;
        return true;
    }

    private static string ResolveStableBaseDirectory(string baseDirectory)
    {
        var fullPath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var root = Path.GetPathRoot(fullPath) ?? string.Empty;
        var parts = fullPath[root.Length..].Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToArray();
        // The bound requires at least one segment after 'versions'; a path ending at versions is
        // returned unchanged.
        for (var index = 0; index < parts.Length - 2; index++)
        {
            if (!string.Equals(parts[index], "updates", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!string.Equals(parts[index + 1], "versions", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var stableParts = parts.Take(index).ToArray();
            // With 'updates' as the first segment nothing stays above it, so the full path is kept
            // instead of the bare root.
            if (stableParts.Length == 0)
            {
                return fullPath;
            }
            return Path.Combine(root, string.Join(Path.DirectorySeparatorChar, stableParts));
        }
        return fullPath;
    }

    private static string BuildInstanceKey(string baseDirectory)
    {
        // An updated version is installed in <install root>/<instance key>/<version> and keeps the instance that installed it.
        var ownerKey = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
        // The parent folder name is reused only if it is 8 hex digits and a matching instance
        // folder already exists; otherwise the key is a hash of the stable base directory.
        return !string.IsNullOrEmpty(ownerKey)
               && ownerKey.Length == 8
               && ownerKey.All(Uri.IsHexDigit)
               && Directory.Exists(Path.Combine(SharedRootPath, "instances", ownerKey))
            ? ownerKey
            : BuildHashedInstanceKey(ResolveStableBaseDirectory(baseDirectory));
    }

    private static string BuildHashedInstanceKey(string baseDirectory)
    {
        // Lowercasing and trimming trailing separators first make paths that differ only in case
        // or a final separator share a key.
        var pathBytes = Encoding.UTF8.GetBytes(Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant());
        var hash = System.Security.Cryptography.SHA256.HashData(pathBytes);
        // The first 8 hex characters are the first 4 bytes of the SHA-256 digest.
        return Convert.ToHexString(hash)[..8].ToLowerInvariant();
    }
}
