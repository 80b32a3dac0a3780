/*
 * Loads the client's local settings into the window at startup, writes them back on each save, and
 * runs a background auto-reconnect loop. LoadInitialSettings reads the store once and fills
 * backing fields and bound properties, raising PropertyChanged by hand where it skips setters. It
 * ends with SaveLocalSettings, so defaults and normalized values are written back at once. Saved
 * access keys, app-to-key bindings, known app ids and route profiles live in in-memory collections
 * that the snapshot builders rebuild on every save. MainWindow_Loaded starts the reconnect loop
 * when the last session asked to stay connected; it retries with growing, jittered delays until it
 * connects, is cancelled or lacks a server address or key.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AldaRio.Shared;

namespace AldaRio.Client;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Order matters here: the activity log is configured before later steps may log, the app lease
    /// is acquired before AppId is read from it, and saved key state is loaded before a key is
    /// resolved for that AppId.
    /// </summary>
    private void LoadInitialSettings()
    {
        var settings = _settingsStore.Load();
        // Assigning the backing fields skips the property setters, so the two change notifications
        // below are raised by hand.
        _showActivityLog = settings.ShowActivityLog;
        _writeActivityLog = settings.WriteActivityLog;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowActivityLog)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WriteActivityLog)));
        ConfigureActivityLog();
        UpdateActivityLogVisibility();
        // Any earlier lease is disposed before a new one is acquired, so calling this again does
        // not hold two leases.
        _appLease?.Dispose();
        _appLease = ClientAppInstanceManager.Acquire(settings, _settingsStore.DefaultAppId, _settingsStore.DefaultNodeId);
        LoadSavedAccessKeyState(settings);
        // A non-blank embedded server URL locks the field: the saved URL is ignored, and
        // SaveLocalSettings then writes null for ServerUrl. With no embedded URL, a blank saved
        // URL falls back to the built-in default.
        _isServerUrlLocked = !string.IsNullOrWhiteSpace(_embeddedDefaults.ServerUrl);
        ServerUrl = _isServerUrlLocked ? _embeddedDefaults.ServerUrl : (string.IsNullOrWhiteSpace(settings.ServerUrl) ? "wss://proxy.example.com/ws" : settings.ServerUrl);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsServerUrlLocked)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ServerUrlEditorVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ServerUrlHint)));
        NodeId = string.IsNullOrWhiteSpace(settings.NodeId) ? _settingsStore.DefaultNodeId : settings.NodeId;
        // AppId always comes from the lease; settings.AppId is not read during load.
        AppId = _appLease.AppId;
        NodeName = string.IsNullOrWhiteSpace(settings.NodeName) ? Environment.MachineName : settings.NodeName;
        _savedNodeName = NormalizeNodeNameValue(NodeName);
        // persist: false applies the language without saving, because the method saves once at its
        // end.
        ApplyLanguage(string.IsNullOrWhiteSpace(settings.Language) ? _embeddedDefaults.DefaultLanguage : settings.Language, persist: false);
        // Refreshed again because LoadSavedAccessKeyState ran before AppId was set, so the "bound
        // to this app" label could not be placed then.
        RefreshSavedAccessKeyOptions();
        // The resolved key also becomes _persistedValidAccessKey, which is the value saved as
        // AccessKey and kept in the saved-keys list on save.
        var resolvedAccessKey = ResolveSavedAccessKeyForApp(AppId, settings.AccessKey);
        _persistedValidAccessKey = resolvedAccessKey;
        AccessKey = resolvedAccessKey;
        EnsureIdentityFields();
        _lastEmail = settings.LastEmail ?? string.Empty;
        _maintainConnectionRequested = settings.MaintainConnectionRequested;
        _autoUpdateClientEnabled = settings.AutoUpdateClientEnabled;
        _startWithWindowsMinimized = settings.StartWithWindowsMinimized;
        // Install, download and data-storage modes all pass through the same Normalize, while the
        // launch mode has its own.
        _updateInstallMode = ClientUpdateInstallMode.Normalize(settings.UpdateInstallMode);
        _updateCustomDirectory = settings.UpdateCustomDirectory ?? string.Empty;
        _updateDownloadMode = ClientUpdateInstallMode.Normalize(settings.UpdateDownloadMode);
        _updateDownloadCustomDirectory = settings.UpdateDownloadCustomDirectory ?? string.Empty;
        _dataStorageMode = ClientUpdateInstallMode.Normalize(settings.DataStorageMode);
        _dataStorageCustomDirectory = settings.DataStorageCustomDirectory ?? string.Empty;
        _updateLaunchMode = ClientUpdateLaunchMode.Normalize(settings.UpdateLaunchMode);
        // With no recorded path, the current executable is recorded, and the working directory is
        // taken from that path's directory.
        _initialExecutablePath = string.IsNullOrWhiteSpace(settings.InitialExecutablePath)
            ? (ResolveCurrentExecutablePath() ?? string.Empty)
            : settings.InitialExecutablePath;
        _initialWorkingDirectory = string.IsNullOrWhiteSpace(settings.InitialWorkingDirectory)
            ? ResolveDirectoryFromExecutablePath(_initialExecutablePath)
            : settings.InitialWorkingDirectory;
        // showLog: false means a failure to update the startup shortcut is silent during load.
        ApplyWindowsStartupSetting(showLog: false);
        // Proxy values are overwritten only when the settings hold a proxy block; Mode and
        // SystemSource are turned into their enum names for the string-typed properties.
        if (settings.ProxySettings is not null)
        {
            ProxyMode = settings.ProxySettings.Mode.ToString();
            SystemProxySource = settings.ProxySettings.SystemSource.ToString();
            ProxyAddress = settings.ProxySettings.ProxyAddress ?? string.Empty;
            UseDefaultProxyCredentials = settings.ProxySettings.UseDefaultCredentials;
            ProxyUsername = settings.ProxySettings.Username ?? string.Empty;
            ProxyPassword = settings.ProxySettings.Password ?? string.Empty;
        }

        // PasswordBox.Password is not a bindable property in WPF, so both boxes are filled by
        // hand; the null checks skip boxes that do not exist yet.
        if (ProxyPasswordBox is not null)
        {
            ProxyPasswordBox.Password = ProxyPassword;
        }

        if (AccessKeyPasswordBox is not null)
        {
            AccessKeyPasswordBox.Password = AccessKey ?? string.Empty;
        }

        ProxyProfiles.Clear();
        // A null profile list counts as empty, nameless profiles are dropped, and each kept
        // profile is copied into a new SavedProxyProfile.
        foreach (var profile in settings.TargetProxyProfiles ?? [])
        {
            if (string.IsNullOrWhiteSpace(profile.Name))
            {
                continue;
            }

            ProxyProfiles.Add(new SavedProxyProfile
            {
                Name = profile.Name,
                ProxyAddress = profile.ProxyAddress,
                UseDefaultCredentials = profile.UseDefaultCredentials,
                Username = profile.Username,
                Password = profile.Password
            });
        }

        // Route profiles must be loaded first, because the restore below looks up the profile for
        // the current key and node.
        LoadRouteProfiles(settings);
        RestoreRoutesForCurrentProfile(settings.Routes ?? [], resolvedAccessKey);
        RefreshRouteSuggestions();
        RefreshUpdateHistory();
        NotifyAccessKeyUi();
        NotifyNodeNameUi();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartWithWindowsMinimized)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartWithWindowsMinimizedHint)));
        NotifyUpdatePolicyUi();
        // Saving here persists what load filled in, for example the default NodeId when the stored
        // one was blank.
        SaveLocalSettings();
    }

    /// <summary>
    /// Rebuilds the profile map keyed by access key id and node id. Entries missing either id are
    /// dropped, and a later entry with the same pair replaces an earlier one. Routes are cloned so
    /// the map shares no objects with the loaded settings.
    /// </summary>
    private void LoadRouteProfiles(ClientLocalSettings settings)
    {
        _routeProfiles.Clear();
        foreach (var profile in settings.RouteProfiles ?? [])
        {
            if (string.IsNullOrWhiteSpace(profile.AccessKeyId) || string.IsNullOrWhiteSpace(profile.NodeId))
            {
                continue;
            }

            _routeProfiles[BuildRouteProfileKey(profile.AccessKeyId, profile.NodeId)] = profile.Routes
                .Select(CloneRouteState)
                .ToList();
        }
    }

    /// <summary>
    /// Uses the routes stored for this key and node when that list is non-empty, otherwise the
    /// top-level fallback list. For example, a key with no stored profile restores settings.Routes.
    /// The active profile key is recorded afterwards, so later saves capture Routes into this
    /// profile.
    /// </summary>
    private void RestoreRoutesForCurrentProfile(IReadOnlyCollection<LocalRouteEntryState> fallbackRoutes, string? accessKey)
    {
        var profileRoutes = ResolveRouteProfileRoutes(accessKey, NodeId);
        var routesToRestore = profileRoutes.Count > 0 ? profileRoutes : fallbackRoutes;
        ReplaceRoutesFromStates(routesToRestore);
        _activeRouteProfileKey = BuildRouteProfileKeyForAccessKey(accessKey, NodeId);
    }

    private void LoadSavedAccessKeyState(ClientLocalSettings settings)
    {
        // _retiredAccessKeys is only cleared here, so retirements made earlier are forgotten on
        // reload.
        _knownAppIds.Clear();
        _retiredAccessKeys.Clear();
        foreach (var knownAppId in settings.KnownAppIds ?? [])
        {
            if (string.IsNullOrWhiteSpace(knownAppId))
            {
                continue;
            }

            // App ids are trimmed and lowercased, and duplicates are skipped.
            var normalized = knownAppId.Trim().ToLowerInvariant();
            if (!_knownAppIds.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                _knownAppIds.Add(normalized);
            }
        }

        _savedAccessKeys.Clear();
        foreach (var savedKey in settings.SavedAccessKeys ?? [])
        {
            if (string.IsNullOrWhiteSpace(savedKey))
            {
                continue;
            }

            // Saved keys are trimmed but keep their case, and duplicates are skipped regardless of
            // case.
            var normalized = savedKey.Trim();
            if (!_savedAccessKeys.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                _savedAccessKeys.Add(normalized);
            }
        }

        // The single AccessKey field is merged into the list, so a key saved only there still
        // appears among the saved options.
        if (!string.IsNullOrWhiteSpace(settings.AccessKey))
        {
            var singleSavedKey = settings.AccessKey.Trim();
            if (!_savedAccessKeys.Contains(singleSavedKey, StringComparer.OrdinalIgnoreCase))
            {
                _savedAccessKeys.Add(singleSavedKey);
            }
        }

        _appAccessKeyBindings.Clear();
        foreach (var binding in settings.AppAccessKeyBindings ?? [])
        {
            if (string.IsNullOrWhiteSpace(binding.AppId) || string.IsNullOrWhiteSpace(binding.AccessKey))
            {
                continue;
            }

            // Bindings are keyed by the trimmed, lowercased app id; a later binding for the same
            // app id overwrites an earlier one.
            _appAccessKeyBindings[binding.AppId.Trim().ToLowerInvariant()] = binding.AccessKey.Trim();
        }

        RefreshSavedAccessKeyOptions();
    }

    /// <summary>
    /// Picks the key bound to this app if that key is still saved, then the trimmed fallback, then
    /// the first saved key, then an empty string. For example, app id " App1 " becomes "app1"; if
    /// "app1" is bound to a key that was removed from the saved list, the fallback key is returned
    /// instead.
    /// </summary>
    private string? ResolveSavedAccessKeyForApp(string? appId, string? fallbackAccessKey)
    {
        var normalizedAppId = string.IsNullOrWhiteSpace(appId)
            ? string.Empty
            : appId.Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(normalizedAppId)
            && _appAccessKeyBindings.TryGetValue(normalizedAppId, out var boundAccessKey)
            && _savedAccessKeys.Contains(boundAccessKey, StringComparer.OrdinalIgnoreCase))
        {
            return boundAccessKey;
        }

        if (!string.IsNullOrWhiteSpace(fallbackAccessKey))
        {
            return fallbackAccessKey.Trim();
        }

        return _savedAccessKeys.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Rebuilds the selector options from the saved keys, each shown masked and with a suffix on
    /// the key bound to the current app id. The selection is then re-synced, because clearing the
    /// collection loses it.
    /// </summary>
    private void RefreshSavedAccessKeyOptions()
    {
        var normalizedAppId = string.IsNullOrWhiteSpace(AppId)
            ? string.Empty
            : AppId.Trim().ToLowerInvariant();
        string? boundAccessKey = null;
        if (!string.IsNullOrWhiteSpace(normalizedAppId) && _appAccessKeyBindings.TryGetValue(normalizedAppId, out var configuredBoundKey))
        {
            boundAccessKey = configuredBoundKey;
        }

        SavedAccessKeyOptions.Clear();
        foreach (var savedKey in _savedAccessKeys.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var masked = MaskAccessKey(savedKey);
            var display = string.Equals(savedKey, boundAccessKey, StringComparison.OrdinalIgnoreCase)
                ? TF("{0}  (bound to this app)", masked)
                : masked;
            SavedAccessKeyOptions.Add(new SavedAccessKeyOption(savedKey, display));
        }

        SyncSelectedSavedAccessKeyFromCurrentAccessKey();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SavedAccessKeySelectorVisibility)));
    }

    private void SyncSelectedSavedAccessKeyFromCurrentAccessKey()
    {
        // The flag stays true while the selection is set in code; finally clears it even if the
        // lookup throws.
        _isUpdatingSavedAccessKeySelection = true;
        try
        {
            var effectiveAccessKey = GetEffectiveAccessKey();
            // Matches the effective key case-insensitively; with no match the selection becomes
            // null.
            SelectedSavedAccessKey = SavedAccessKeyOptions.FirstOrDefault(option =>
                string.Equals(option.AccessKey, effectiveAccessKey, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _isUpdatingSavedAccessKeySelection = false;
        }
    }

    /// <summary>
    /// Merges the default app id, the leased id, the current AppId and earlier known ids, in that
    /// order, lowercased and without duplicates. The result also replaces _knownAppIds so memory
    /// matches what is saved.
    /// </summary>
    private List<string> BuildKnownAppIdsSnapshot()
    {
        var snapshot = new List<string>();
        AddDistinctLowercase(snapshot, _settingsStore.DefaultAppId);
        AddDistinctLowercase(snapshot, _appLease?.AppId);
        AddDistinctLowercase(snapshot, AppId);
        foreach (var knownAppId in _knownAppIds)
        {
            AddDistinctLowercase(snapshot, knownAppId);
        }

        _knownAppIds.Clear();
        _knownAppIds.AddRange(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Keeps only bindings whose key is still in _savedAccessKeys, and sorts them by app id so the
    /// saved order is stable. In SaveLocalSettings this runs after BuildSavedAccessKeysSnapshot, so
    /// it filters against the rebuilt list.
    /// </summary>
    private List<AppAccessKeyBindingState> BuildAccessKeyBindingsSnapshot()
    {
        var availableKeys = new HashSet<string>(_savedAccessKeys, StringComparer.OrdinalIgnoreCase);
        return _appAccessKeyBindings
            .Where(binding =>
                !string.IsNullOrWhiteSpace(binding.Key)
                && !string.IsNullOrWhiteSpace(binding.Value)
                && availableKeys.Contains(binding.Value))
            .OrderBy(binding => binding.Key, StringComparer.OrdinalIgnoreCase)
            .Select(binding => new AppAccessKeyBindingState(binding.Key, binding.Value))
            .ToList();
    }

    /// <summary>
    /// Merges the keys currently in the store with the in-memory keys, skipping retired ones, then
    /// adds _persistedValidAccessKey without the retired check. The merged list replaces
    /// _savedAccessKeys. Re-reading the store first keeps keys that are on disk but not in memory.
    /// </summary>
    private List<string> BuildSavedAccessKeysSnapshot()
    {
        var snapshot = new List<string>();
        var persistedSnapshot = _settingsStore.Load();
        foreach (var savedKey in persistedSnapshot.SavedAccessKeys ?? [])
        {
            if (_retiredAccessKeys.Contains(savedKey))
            {
                continue;
            }

            AddDistinctTrimmed(snapshot, savedKey);
        }

        foreach (var savedKey in _savedAccessKeys)
        {
            if (_retiredAccessKeys.Contains(savedKey))
            {
                continue;
            }

            AddDistinctTrimmed(snapshot, savedKey);
        }

        AddDistinctTrimmed(snapshot, _persistedValidAccessKey);

        _savedAccessKeys.Clear();
        _savedAccessKeys.AddRange(snapshot);
        return snapshot;
    }

    private void SaveLocalSettings()
    {
        // Routes are captured into the active profile before the snapshot is built, so the profile
        // list and the top-level Routes agree.
        EnsureIdentityFields();
        CaptureCurrentRoutesIntoActiveProfile();
        _settingsStore.Save(new ClientLocalSettings
        {
            ServerUrl = _isServerUrlLocked ? null : ServerUrl?.Trim(),
            AccessKey = _persistedValidAccessKey,
            NodeId = NodeId?.Trim(),
            AppId = AppId?.Trim(),
            NodeName = GetAppliedNodeName(),
            KnownAppIds = BuildKnownAppIdsSnapshot(),
            SavedAccessKeys = BuildSavedAccessKeysSnapshot(),
            AppAccessKeyBindings = BuildAccessKeyBindingsSnapshot(),
            ProxySettings = BuildProxySettings(),
            LastEmail = _lastEmail,
            Routes = Routes.Select(ToRouteState).ToList(),
            RouteProfiles = BuildRouteProfilesSnapshot(),
            TargetProxyProfiles = ProxyProfiles.Select(profile => profile.ToState()).ToList(),
            MaintainConnectionRequested = _maintainConnectionRequested,
            AutoUpdateClientEnabled = AutoUpdateClientEnabled,
            StartWithWindowsMinimized = StartWithWindowsMinimized,
            Language = SelectedLanguage,
            ShowActivityLog = ShowActivityLog,
            WriteActivityLog = WriteActivityLog,
            UpdateInstallMode = UpdateInstallMode,
            UpdateCustomDirectory = string.IsNullOrWhiteSpace(UpdateCustomDirectory) ? null : UpdateCustomDirectory.Trim(),
            UpdateDownloadMode = UpdateDownloadMode,
            UpdateDownloadCustomDirectory = string.IsNullOrWhiteSpace(UpdateDownloadCustomDirectory) ? null : UpdateDownloadCustomDirectory.Trim(),
            DataStorageMode = DataStorageMode,
            DataStorageCustomDirectory = string.IsNullOrWhiteSpace(DataStorageCustomDirectory) ? null : DataStorageCustomDirectory.Trim(),
            UpdateLaunchMode = UpdateLaunchMode,
            InitialExecutablePath = ResolveInitialExecutablePathForSave(),
            InitialWorkingDirectory = ResolveInitialWorkingDirectoryForSave()
        });
        // Reconfigured after saving, so changes to the log flags take effect right away.
        ConfigureActivityLog();
    }

    private void ApplyWindowsStartupSetting(bool showLog)
    {
        // Apply returns true on success; on failure the error is shown only when showLog is set.
        if (ClientWindowsStartupService.Apply(StartWithWindowsMinimized, ResolveWindowsStartupTargetPath(), out var error))
        {
            return;
        }

        if (showLog && !string.IsNullOrWhiteSpace(error))
        {
            AppendUiLog(TF("Windows startup shortcut could not be updated: {0}", error));
        }
    }

    /// <summary>
    /// Raises change notifications for every update-policy value and its derived flags and hints,
    /// for use after they are set through backing fields.
    /// </summary>
    private void NotifyUpdatePolicyUi()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateInstallMode)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateCustomDirectory)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateDownloadMode)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateDownloadCustomDirectory)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DataStorageMode)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DataStorageCustomDirectory)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateLaunchMode)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomUpdateDirectoryEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomUpdateDownloadDirectoryEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomDataStorageDirectoryEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateInstallHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateDownloadHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DataStorageHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateLaunchHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InitialExecutablePathDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartWithWindowsMinimizedHint)));
    }

    /// <summary>
    /// Keeps the recorded path only while that file still exists; otherwise it records and returns
    /// the current executable path, or empty. This changes _initialExecutablePath as a side effect.
    /// </summary>
    private string ResolveInitialExecutablePathForSave()
    {
        if (!string.IsNullOrWhiteSpace(_initialExecutablePath) && File.Exists(_initialExecutablePath))
        {
            return _initialExecutablePath;
        }

        _initialExecutablePath = ResolveCurrentExecutablePath() ?? string.Empty;
        return _initialExecutablePath;
    }

    /// <summary>
    /// Keeps the recorded directory while it exists; otherwise it takes the directory of the
    /// resolved executable path and stores it.
    /// </summary>
    private string ResolveInitialWorkingDirectoryForSave()
    {
        if (!string.IsNullOrWhiteSpace(_initialWorkingDirectory) && Directory.Exists(_initialWorkingDirectory))
        {
            return _initialWorkingDirectory;
        }

        _initialWorkingDirectory = ResolveDirectoryFromExecutablePath(ResolveInitialExecutablePathForSave());
        return _initialWorkingDirectory;
    }

    /// <summary>
    /// In "initialBootstrapper" launch mode, Windows startup points at the first recorded
    /// executable if it still exists; in every other case, or if that file is gone, it points at
    /// the current executable. The result can be null.
    /// </summary>
    private string? ResolveWindowsStartupTargetPath()
    {
        if (string.Equals(UpdateLaunchMode, "initialBootstrapper", StringComparison.OrdinalIgnoreCase))
        {
            var bootstrapperPath = ResolveInitialExecutablePathForSave();
            if (!string.IsNullOrWhiteSpace(bootstrapperPath) && File.Exists(bootstrapperPath))
            {
                return bootstrapperPath;
            }
        }

        return ResolveCurrentExecutablePath();
    }

    /// <summary>
    /// The "apps" folder sits next to the initial executable, with the app base directory as the
    /// other root.
    /// </summary>
    private string BuildNearInitialAppsRoot()
    {
        var rootDirectory = ResolveDirectoryFromExecutablePath(ResolveInitialExecutablePathForSave());
        if (!string.IsNullOrWhiteSpace(rootDirectory))
        {
            return Path.Combine(rootDirectory, "apps");
        }

        return Path.Combine(AppContext.BaseDirectory, "apps");
    }

    /// <summary>
    /// Same rule as BuildNearInitialAppsRoot, for the "downloads" folder.
    /// </summary>
    private string BuildNearInitialDownloadsRoot()
    {
        var rootDirectory = ResolveDirectoryFromExecutablePath(ResolveInitialExecutablePathForSave());
        if (!string.IsNullOrWhiteSpace(rootDirectory))
        {
            return Path.Combine(rootDirectory, "downloads");
        }

        return Path.Combine(AppContext.BaseDirectory, "downloads");
    }

    /// <summary>
    /// Same rule as BuildNearInitialAppsRoot, for the "data" folder.
    /// </summary>
    private string BuildNearInitialDataRoot()
    {
        var rootDirectory = ResolveDirectoryFromExecutablePath(ResolveInitialExecutablePathForSave());
        if (!string.IsNullOrWhiteSpace(rootDirectory))
        {
            return Path.Combine(rootDirectory, "data");
        }

        return Path.Combine(AppContext.BaseDirectory, "data");
    }

    /// <summary>
    /// Returns the folder part of the path, for example "C:\Tools\app.exe" gives "C:\Tools". A
    /// blank path, or one with no folder part such as a root, falls back to
    /// AppContext.BaseDirectory.
    /// </summary>
    private static string ResolveDirectoryFromExecutablePath(string? executablePath)
    {
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            var directory = Path.GetDirectoryName(executablePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                return directory;
            }
        }

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// The process path is used unless it is missing or is the dotnet.exe host, as when the app
    /// runs through dotnet. In that case the first matching client executable in the base directory
    /// is returned, or null if none exists.
    /// </summary>
    private static string? ResolveCurrentExecutablePath()
    {
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath)
            && !string.Equals(Path.GetFileName(processPath), "dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            return processPath;
        }

        return Directory.EnumerateFiles(AppContext.BaseDirectory, "AldaRio.Client*.exe", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(path => Path.GetFileName(path).Contains("Client", StringComparison.OrdinalIgnoreCase));
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // userInitiated: true marks this as a manual attempt, unlike the reconnect loop's calls.
        await TryConnectCurrentAccessKeyAsync(userInitiated: true);
    }

    private void BrowseUpdateCustomDirectory_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = T("Choose where AldaRio should store updated client versions."),
            UseDescriptionForTitle = true
        };

        // The dialog opens at the current custom folder, or at the roaming AppData folder when
        // none is set.
        dialog.SelectedPath = string.IsNullOrWhiteSpace(UpdateCustomDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : UpdateCustomDirectory;
        // Cancelling leaves both the folder and the mode unchanged.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        UpdateCustomDirectory = dialog.SelectedPath;
        // Choosing a folder also switches the mode to "custom", so the chosen folder is actually
        // used.
        UpdateInstallMode = "custom";
    }

    private void BrowseUpdateDownloadCustomDirectory_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = T("Choose where AldaRio should store downloaded update archives."),
            UseDescriptionForTitle = true
        };

        // Same flow as the update folder, for downloaded archives; a choice switches the download
        // mode to "custom".
        dialog.SelectedPath = string.IsNullOrWhiteSpace(UpdateDownloadCustomDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : UpdateDownloadCustomDirectory;
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        UpdateDownloadCustomDirectory = dialog.SelectedPath;
        UpdateDownloadMode = "custom";
    }

    private void BrowseDataStorageCustomDirectory_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = T("Choose where AldaRio should store settings, state and logs."),
            UseDescriptionForTitle = true
        };

        // Same flow, for settings, state and logs; a choice switches the data-storage mode to
        // "custom".
        dialog.SelectedPath = string.IsNullOrWhiteSpace(DataStorageCustomDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : DataStorageCustomDirectory;
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        DataStorageCustomDirectory = dialog.SelectedPath;
        DataStorageMode = "custom";
    }

    /// <summary>
    /// Runs after the window's controls exist, so the key editors and localized text are synced
    /// here rather than during load.
    /// </summary>
    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        SyncAccessKeyEditors();
        RefreshLocalizedUi();
        NotifyAccessKeyUi();
        NotifyActionButtonsUi();

        // Reconnects in the background only when the last saved session asked to stay connected.
        if (_maintainConnectionRequested)
        {
            StartAutoConnectLoop(T("Previous session was connected. AldaRio will reconnect in the background."));
        }
    }

    /// <summary>
    /// Does nothing when staying connected was not requested or a loop is still running. Otherwise
    /// the old token source is cancelled and disposed, and a new loop starts with a fresh token.
    /// </summary>
    private void StartAutoConnectLoop(string reason)
    {
        if (!_maintainConnectionRequested)
        {
            return;
        }

        if (_autoConnectTask is not null && !_autoConnectTask.IsCompleted)
        {
            return;
        }

        _autoConnectCts?.Cancel();
        _autoConnectCts?.Dispose();
        _autoConnectCts = new CancellationTokenSource();
        _autoConnectTask = AutoConnectLoopAsync(reason, _autoConnectCts.Token);
    }

    /// <summary>
    /// Clears the task reference at once, so a later Start does not wait for the old loop to
    /// observe cancellation.
    /// </summary>
    private void StopAutoConnectLoop()
    {
        _autoConnectCts?.Cancel();
        _autoConnectCts?.Dispose();
        _autoConnectCts = null;
        _autoConnectTask = null;
    }

    /// <summary>
    /// Stops when the agent is connected, when a server address or key is missing, when cancelled
    /// or no longer requested, or after a successful attempt. Failed attempts loop with growing
    /// delays.
    /// </summary>
    private async Task AutoConnectLoopAsync(string reason, CancellationToken cancellationToken)
    {
        try
        {
            AppendUiLog(reason);
            var attempt = 0;
            while (!cancellationToken.IsCancellationRequested && _maintainConnectionRequested)
            {
                if (_agent.IsConnected)
                {
                    return;
                }

                if (!CanAttemptAutomaticConnection(out var preflightReason))
                {
                    AppendUiLog(preflightReason);
                    return;
                }

                // While a connect or a reconnect is already under way, the loop waits 30 seconds
                // without counting an attempt.
                if (_isConnecting || ConnectionState.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase))
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                    continue;
                }

                attempt++;
                // Attempts start at 1, so the first wait is 10 to 12 seconds.
                var delaySeconds = ComputeAutoConnectDelaySeconds(attempt);
                ConnectionState = TF("Auto reconnect pending ({0}s)", delaySeconds);
                AppendUiLog(TF("Auto reconnect attempt {0} in {1}s.", attempt, delaySeconds));
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);

                // Checked again after the delay, since a user connect or stop can happen while
                // waiting.
                if (cancellationToken.IsCancellationRequested || !_maintainConnectionRequested || _agent.IsConnected)
                {
                    return;
                }

                // A false result leads to the next, longer wait.
                if (await TryConnectCurrentAccessKeyAsync(userInitiated: false))
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppendUiLog(TF("Auto reconnect loop stopped: {0}", exception.Message));
        }
        finally
        {
            // The task is cleared only if this loop's token source is still the current one, so a
            // loop that has been replaced does not wipe a newer loop's task.
            if (_autoConnectCts is not null && _autoConnectCts.Token == cancellationToken)
            {
                _autoConnectTask = null;
            }
        }
    }

    /// <summary>
    /// Checks the server address first, then the effective key; the reason is empty when both are
    /// present.
    /// </summary>
    private bool CanAttemptAutomaticConnection(out string reason)
    {
        if (string.IsNullOrWhiteSpace(ServerUrl))
        {
            reason = T("Auto reconnect is waiting for a server address.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(GetEffectiveAccessKey()))
        {
            reason = T("Auto reconnect is waiting for a saved access key.");
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// The base delay grows 10, 20, 40, 60, 60, then 120 seconds, plus random jitter from 0 to
    /// min(12, max(1, base/5)) seconds. For example, attempt 3 has base 40 and cap 8, so 40 to 48
    /// seconds; attempt 6 and later have cap min(12, 24) = 12, so 120 to 132 seconds.
    /// </summary>
    private static int ComputeAutoConnectDelaySeconds(int attempt)
    {
        var nominalSeconds = attempt switch
        {
            <= 1 => 10,
            2 => 20,
            3 => 40,
            4 or 5 => 60,
            _ => 120
        };

        var jitterSeconds = Random.Shared.Next(0, Math.Min(12, Math.Max(1, nominalSeconds / 5)) + 1);
        return nominalSeconds + jitterSeconds;
    }

    /// <summary>
    /// Refreshing the items makes each combo box render its item text again in the current
    /// language, and the invalidate and layout calls make the shown selection resize to the new
    /// text.
    /// </summary>
    private void RefreshComboBoxLocalizationState()
    {
        foreach (var comboBox in EnumerateVisualDescendants<ComboBox>(this))
        {
            comboBox.Items.Refresh();
            comboBox.InvalidateMeasure();
            comboBox.InvalidateArrange();
            comboBox.InvalidateVisual();
            comboBox.UpdateLayout();
        }
    }
}
