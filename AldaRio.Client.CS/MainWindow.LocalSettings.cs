/*
 * Supplies the window's bindable display state and loads local settings at startup. The
 * getter-only properties derive button texts, enabled flags, visibility, hints and brushes from
 * private flags and the agent's connection state; they raise nothing themselves, so code that
 * changes a flag must raise PropertyChanged for the dependent names, as the load path does.
 * LoadInitialSettings reads the store once and acquires an app instance lease. It then rebuilds
 * the in-memory access-key lists and app-to-key bindings, restores proxy settings, proxy profiles
 * and routes, raises notifications and saves. The Build...Snapshot methods return lists for saving
 * and also overwrite the matching in-memory lists with what they return.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfMessageBox = System.Windows.MessageBox;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfTextBox = System.Windows.Controls.TextBox;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace AldaRio.Client.CS;

public partial class MainWindow : System.Windows.Window, INotifyPropertyChanged
{
    /// <summary>
    /// A non-null status message always wins; otherwise having more than one saved option asks the
    /// user to choose, before the single stored-key case is considered.
    /// </summary>
    public string AccessKeyHint =>
        _accessKeyStatusMessage ??
        (SavedAccessKeyOptions.Count > 1
            ? "Choose one of the saved access keys for this client copy or paste a new one before connecting."
            : HasStoredAccessKey
                ? "Saved in AppData and shown here in masked form. After the next successful connection the stored key will be updated if needed."
                : "Stored in AppData after the first successful connection.");

    public System.Windows.Visibility NodeNameUpdateVisibility =>
        HasPendingNodeNameUpdate ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public bool IsNodeNameUpdateEnabled =>
        HasPendingNodeNameUpdate && !_isConnecting && !_isUpdatingClient;

    public string NodeNameUpdateHint =>
        _agent.IsConnected ? "Save the new node name and send it to server M immediately." : "Save the new node name locally. It will be used on the next connection.";

    /// <summary>
    /// Both sides go through NormalizeNodeNameValue and are compared ordinally, so a change that
    /// differs only in letter case still counts as a pending update. Right after loading, the two
    /// are equal because _savedNodeName is set from NodeName.
    /// </summary>
    public bool HasPendingNodeNameUpdate =>
        !string.Equals(NormalizeNodeNameValue(_savedNodeName), NormalizeNodeNameValue(NodeName), StringComparison.Ordinal);

    /// <summary>
    /// Sample command lines joined by newlines. Each listen line's --remote value names the route
    /// declared by a publish line, such as exchange-main or dns-main.
    /// </summary>
    public string RouteCommandsHelp =>
        "publish --transport tcp --name \"Exchange publish\" --route exchange-main --host 10.10.10.20 --port 443 --notes \"Internal service\"\n" +
        "listen --transport tcp --name \"Outlook local\" --host 127.0.0.1 --port 8443 --remote exchange-main --notes \"Local app access\"\n" +
        "publish --transport udp --name \"DNS publish\" --route dns-main --host 10.10.10.40 --port 53 --notes \"Resolver service\"\n" +
        "listen --transport udp --name \"DNS local\" --host 127.0.0.1 --port 5353 --remote dns-main --notes \"Local resolver access\"";

    /// <summary>
    /// Any value other than "Publish", in any letter case, counts as not publish mode.
    /// </summary>
    private bool IsPublishMode => string.Equals(NewRouteKind, "Publish", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anything other than "Udp", including null, is shown as TCP.
    /// </summary>
    private string SelectedTransportLabel => string.Equals(NewRouteTransport, "Udp", StringComparison.OrdinalIgnoreCase) ? "UDP" : "TCP";

    public bool IsManualProxyMode => string.Equals(ProxyMode, "Manual", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The versioned label needs both the availability flag and a non-blank version; if either is
    /// missing, the generic text is shown.
    /// </summary>
    public string UpdateClientButtonText => _isUpdatingClient ? "Updating..." : _isClientUpdateAvailable && !string.IsNullOrWhiteSpace(_latestClientVersion)
        ? $"Update to {_latestClientVersion}"
        : "Update client";

    public string RollbackClientButtonText => _isRollingBackClient ? "Rolling back..." : "Rollback";

    public string RollbackClientActionText
    {
        get
        {
            if (_isRollingBackClient)
            {
                return "Rolling back...";
            }

            // GetRollbackCandidate is queried afresh on each get, here and in the other rollback
            // properties, so they all follow whatever the agent currently reports.
            var candidate = _agent.GetRollbackCandidate();
            return candidate is null ? "Rollback unavailable" : $"Rollback to {candidate.Version}";
        }
    }

    public string CheckClientButtonText => _isCheckingClientUpdate ? "Checking..." : "Check";

    /// <summary>
    /// Uses the same rule as IsCheckClientEnabled: both are blocked while either an update or a
    /// check runs, or when no server URL is set.
    /// </summary>
    public bool IsUpdateClientEnabled => !_isUpdatingClient && !_isCheckingClientUpdate && !string.IsNullOrWhiteSpace(ServerUrl);

    public bool IsCheckClientEnabled => !_isUpdatingClient && !_isCheckingClientUpdate && !string.IsNullOrWhiteSpace(ServerUrl);

    public bool IsRollbackClientEnabled => !_isUpdatingClient && !_isCheckingClientUpdate && !_isRollingBackClient && _agent.GetRollbackCandidate() != null;

    public System.Windows.Visibility UpdateClientButtonVisibility =>
        _isClientUpdateAvailable ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Check is offered only while disconnected and before any update is known; once an update is
    /// found, the Update button replaces it.
    /// </summary>
    public System.Windows.Visibility CheckClientButtonVisibility =>
        !_agent.IsConnected && !_isClientUpdateAvailable ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility RollbackClientButtonVisibility =>
        _agent.GetRollbackCandidate() != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public string UpdateClientButtonHint =>
        _isUpdatingClient
            ? "Client package is being downloaded and applied."
            : !string.IsNullOrWhiteSpace(ServerUrl)
                ? _isClientUpdateAvailable
                    ? $"A newer client package ({_latestClientVersion}) is available."
                    : "Update becomes available only when server M reports a newer client package."
                : "Server URL is required before downloading client updates.";

    public string CheckClientButtonHint =>
        _isCheckingClientUpdate
            ? "Checking the selected client package on server M."
            : !string.IsNullOrWhiteSpace(ServerUrl)
                ? "Ask server M whether a newer client package is available."
                : "Server URL is required before checking client updates.";

    public string RollbackClientButtonHint =>
        _agent.GetRollbackCandidate() is { } candidate
            ? $"Start the previous client package again and reconnect this node as {candidate.Version}."
            : "No previous client package is available for rollback yet.";

    public string ClientUpdateStatusLabel => _clientUpdateStatus;

    public string AutoUpdateClientHint =>
        "When enabled, the client waits for 5 minutes without local active sessions and then installs a newer client version automatically.";

    /// <summary>
    /// The conditions are tested in order: off, not connected, updating, active sessions, no newer
    /// version, manually suppressed version, idle timer not started, countdown running, already
    /// triggered, and ready. For example, if sessions went idle 2 minutes ago, countdown = 5:00 −
    /// 2:00 = 3:00, shown as "Waiting 03:00". The countdown only moves on screen when
    /// PropertyChanged is raised for this property.
    /// </summary>
    public string AutoUpdateClientStatus =>
        !AutoUpdateClientEnabled
            ? "Auto-update is off."
            : !_agent.IsConnected
                ? "Auto-update waits for a live connection to server M."
                : _isUpdatingClient
                    ? "Auto-update is applying the new client package."
                    : _localActiveSessionCount > 0
                        ? $"Auto-update paused: {_localActiveSessionCount} local session(s) are active."
                        : !_isClientUpdateAvailable || string.IsNullOrWhiteSpace(_latestClientVersion)
                            ? "Auto-update is armed. No newer client package is available."
                            : IsLatestClientVersionAutoUpdateSuppressed()
                                ? $"Auto-update is paused for {_latestClientVersion}. This version was rolled back manually and must be requested explicitly."
                                : _localSessionsIdleSinceUtc is null
                                    ? $"Auto-update is armed for {_latestClientVersion}. Idle timer will start after the last session closes."
                                    : (TimeSpan.FromMinutes(5) - (DateTimeOffset.UtcNow - _localSessionsIdleSinceUtc.Value)) is var countdown && countdown > TimeSpan.Zero
                                        ? $"Auto-update is armed for {_latestClientVersion}. Waiting {countdown:mm\\:ss} without local sessions."
                                        : string.Equals(_autoUpdateTriggeredVersion, GetLatestClientVersionKey(), StringComparison.OrdinalIgnoreCase)
                                            ? $"Auto-update already requested for {_latestClientVersion}."
                                            : $"Auto-update is ready to install {_latestClientVersion}.";

    public System.Windows.Media.Brush ClientUpdateStatusBrush =>
        _isClientUpdateAvailable ? WpfBrushes.LimeGreen : WpfBrushes.Bisque;

    /// <summary>
    /// Each get creates new brush instances. Green marks an available update, the pale colour marks
    /// an enabled button with nothing to install, and the slate colour marks a disabled button.
    /// </summary>
    public System.Windows.Media.Brush UpdateClientButtonBackground => IsUpdateClientEnabled
        ? _isClientUpdateAvailable
            ? new WpfSolidColorBrush(WpfColor.FromRgb(0x22, 0xC5, 0x5E))
            : new WpfSolidColorBrush(WpfColor.FromRgb(0xE6, 0xEE, 0xF7))
        : new WpfSolidColorBrush(WpfColor.FromRgb(0x47, 0x54, 0x67));

    public System.Windows.Media.Brush UpdateClientButtonForeground => IsUpdateClientEnabled
        ? _isClientUpdateAvailable
            ? WpfBrushes.White
            : new WpfSolidColorBrush(WpfColor.FromRgb(0x0F, 0x2A, 0x43))
        : WpfBrushes.White;

    public System.Windows.Media.Brush CheckClientButtonBackground => IsCheckClientEnabled
        ? new WpfSolidColorBrush(WpfColor.FromRgb(0x3B, 0x82, 0xF6))
        : new WpfSolidColorBrush(WpfColor.FromRgb(0x47, 0x54, 0x67));

    public System.Windows.Media.Brush CheckClientButtonForeground => WpfBrushes.White;

    public System.Windows.Media.Brush RollbackClientButtonBackground => IsRollbackClientEnabled
        ? new WpfSolidColorBrush(WpfColor.FromRgb(0xF9, 0x73, 0x16))
        : new WpfSolidColorBrush(WpfColor.FromRgb(0x47, 0x54, 0x67));

    public System.Windows.Media.Brush RollbackClientButtonForeground => WpfBrushes.White;

    public string RollbackClientHint =>
        _agent.GetRollbackCandidate() is { } candidate
            ? $"Manual rollback is available to {candidate.Version}. History is stored per client installation in AppData."
            : "No previous client package is available yet. The list below is still stored locally so future updates can be rolled back.";

    public string ConnectButtonText => _isConnecting ? "Connecting..." : "Connect";

    /// <summary>
    /// The key test uses GetEffectiveAccessKey rather than AccessKey, so a saved hidden key can
    /// enable Connect while the visible field is empty. ConnectButtonHint reports that case
    /// separately.
    /// </summary>
    public bool IsConnectButtonEnabled =>
        !_isConnecting &&
        !_agent.IsConnected &&
        !string.IsNullOrWhiteSpace(ServerUrl) &&
        !string.IsNullOrWhiteSpace(GetEffectiveAccessKey());

    public string ConnectButtonHint =>
        _isConnecting
            ? "Connection is in progress."
            : _agent.IsConnected
                ? "This client is already connected to server M."
                : string.IsNullOrWhiteSpace(ServerUrl)
                    ? "Set the server WebSocket URL first."
                    : string.IsNullOrWhiteSpace(GetEffectiveAccessKey())
                        ? "Register or paste an access key first."
                        : string.IsNullOrWhiteSpace(AccessKey)
                            ? "A saved hidden access key is already available. Connect will use it."
                            : "Open the secure connection to server M.";

    public string ConnectButtonStateText =>
        _isConnecting
            ? "Opening session..."
            : _agent.IsConnected
                ? "Already connected"
                : string.IsNullOrWhiteSpace(ServerUrl)
                    ? "Server URL required"
                    : string.IsNullOrWhiteSpace(GetEffectiveAccessKey())
                        ? "Access key required"
                        : "Ready";

    public System.Windows.Media.Brush ConnectButtonStateBrush =>
        IsConnectButtonEnabled
            ? new WpfSolidColorBrush(WpfColor.FromRgb(0x86, 0xEF, 0xAC))
            : new WpfSolidColorBrush(WpfColor.FromRgb(0xBF, 0xC8, 0xD6));

    public System.Windows.Media.Brush ConnectButtonBackground =>
        IsConnectButtonEnabled
            ? new WpfSolidColorBrush(WpfColor.FromRgb(0x22, 0xC5, 0x5E))
            : new WpfSolidColorBrush(WpfColor.FromRgb(0x47, 0x54, 0x67));

    public System.Windows.Media.Brush ConnectButtonForeground =>
        IsConnectButtonEnabled
            ? WpfBrushes.White
            : new WpfSolidColorBrush(WpfColor.FromRgb(0xF8, 0xFA, 0xFC));

    /// <summary>
    /// "Stop reconnect" appears only while disconnected and when ConnectionState begins with
    /// "Reconnecting"; every other state shows "Disconnect".
    /// </summary>
    public string DisconnectButtonText => _agent.IsConnected
        ? "Disconnect"
        : ConnectionState.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase)
            ? "Stop reconnect"
            : "Disconnect";

    /// <summary>
    /// The button also stays usable while the reconnect loop runs without a live connection, so
    /// that loop can be stopped.
    /// </summary>
    public bool IsDisconnectButtonEnabled =>
        !_isConnecting && (_agent.IsConnected || ConnectionState.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase));

    public string DisconnectButtonHint =>
        IsDisconnectButtonEnabled
            ? "Close the current connection or stop automatic reconnect."
            : "Disconnect becomes available after the client starts connecting.";

    public string DisconnectButtonStateText =>
        ConnectionState.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase)
            ? "Reconnect loop active"
            : _agent.IsConnected
                ? "Live session"
                : "Connect first";

    public System.Windows.Media.Brush DisconnectButtonStateBrush =>
        IsDisconnectButtonEnabled
            ? new WpfSolidColorBrush(WpfColor.FromRgb(0xFE, 0xCA, 0xCA))
            : new WpfSolidColorBrush(WpfColor.FromRgb(0xBF, 0xC8, 0xD6));

    public System.Windows.Media.Brush DisconnectButtonBackground =>
        IsDisconnectButtonEnabled
            ? new WpfSolidColorBrush(WpfColor.FromRgb(0xEF, 0x44, 0x44))
            : new WpfSolidColorBrush(WpfColor.FromRgb(0x47, 0x54, 0x67));

    public System.Windows.Media.Brush DisconnectButtonForeground =>
        IsDisconnectButtonEnabled
            ? WpfBrushes.White
            : new WpfSolidColorBrush(WpfColor.FromRgb(0xF8, 0xFA, 0xFC));

    public string RefreshButtonText => _isRefreshing ? "Refreshing..." : "Refresh";

    public bool IsRefreshButtonEnabled => !_isRefreshing && _agent.IsConnected;

    public string RefreshButtonHint =>
        IsRefreshButtonEnabled
            ? "Request a fresh snapshot from server M."
            : "Refresh works after the client is connected.";

    public string RefreshButtonStateText =>
        _isRefreshing
            ? "Requesting snapshot..."
            : _agent.IsConnected
                ? "Ready now"
                : "Connect first";

    public System.Windows.Media.Brush RefreshButtonStateBrush =>
        IsRefreshButtonEnabled
            ? new WpfSolidColorBrush(WpfColor.FromRgb(0xBA, 0xE6, 0xFD))
            : new WpfSolidColorBrush(WpfColor.FromRgb(0xBF, 0xC8, 0xD6));

    public System.Windows.Media.Brush RefreshButtonBackground =>
        IsRefreshButtonEnabled
            ? new WpfSolidColorBrush(WpfColor.FromRgb(0x38, 0xBD, 0xF8))
            : new WpfSolidColorBrush(WpfColor.FromRgb(0x47, 0x54, 0x67));

    public System.Windows.Media.Brush RefreshButtonForeground =>
        IsRefreshButtonEnabled
            ? WpfBrushes.White
            : new WpfSolidColorBrush(WpfColor.FromRgb(0xF8, 0xFA, 0xFC));

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Steps run in a fixed order: the lease defines AppId, AppId selects the bound access key, and
    /// the access key plus NodeId select the route profile.
    /// </summary>
    private void LoadInitialSettings()
    {
        var settings = _settingsStore.Load();
        // Any earlier lease is disposed before a new one is acquired, so repeated loads hold only
        // one lease.
        _appLease?.Dispose();
        // AppId is later taken from this lease rather than from the stored settings.
        _appLease = ClientAppInstanceManager.Acquire(settings, _settingsStore.DefaultAppId, _settingsStore.DefaultNodeId);
        // AppId is not assigned yet at this point, so the options built here lack the "bound to
        // this app" mark; the later RefreshSavedAccessKeyOptions call rebuilds them with the
        // leased id.
        LoadSavedAccessKeyState(settings);
        // A non-blank embedded server URL overrides the stored one and locks editing; otherwise
        // the stored URL is used, or the placeholder when none is stored.
        _isServerUrlLocked = !string.IsNullOrWhiteSpace(_embeddedDefaults.ServerUrl);
        ServerUrl = _isServerUrlLocked
            ? _embeddedDefaults.ServerUrl
            : (string.IsNullOrWhiteSpace(settings.ServerUrl) ? "wss://proxy.example.com/ws" : settings.ServerUrl);
        // These properties depend on _isServerUrlLocked, which is a plain field, so their change
        // is announced by hand.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsServerUrlLocked)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ServerUrlEditorVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ServerUrlHint)));
        NodeId = string.IsNullOrWhiteSpace(settings.NodeId) ? _settingsStore.DefaultNodeId : settings.NodeId;
        AppId = _appLease.AppId;
        NodeName = string.IsNullOrWhiteSpace(settings.NodeName) ? Environment.MachineName : settings.NodeName;
        // Records the loaded name as the saved baseline, so no node-name update appears pending
        // right after loading.
        _savedNodeName = NormalizeNodeNameValue(NodeName);
        RefreshSavedAccessKeyOptions();
        // Example: if AppId binds to key K and K is still in the saved list, K is used; otherwise
        // settings.AccessKey is used, then the first saved key, then an empty string.
        var effectiveAccessKey = ResolveSavedAccessKeyForApp(AppId, settings.AccessKey);
        // The resolved key is also kept as the last valid key; BuildSavedAccessKeysSnapshot always
        // adds it back to the saved list.
        _persistedValidAccessKey = effectiveAccessKey;
        AccessKey = effectiveAccessKey;
        EnsureIdentityFields();
        _lastEmail = settings.LastEmail ?? string.Empty;
        _autoUpdateClientEnabled = settings.AutoUpdateClientEnabled;
        // Proxy fields are left at their current values when the settings contain no proxy block.
        if (settings.ProxySettings is { } proxySettings)
        {
            ProxyMode = proxySettings.Mode.ToString();
            ProxyAddress = proxySettings.ProxyAddress ?? string.Empty;
            UseDefaultProxyCredentials = proxySettings.UseDefaultCredentials;
            ProxyUsername = proxySettings.Username ?? string.Empty;
            ProxyPassword = proxySettings.Password ?? string.Empty;
        }

        // Password boxes are filled directly instead of through binding, and only when the
        // controls already exist.
        if (ProxyPasswordBox is not null)
        {
            ProxyPasswordBox.Password = ProxyPassword;
        }

        if (AccessKeyPasswordBox is not null)
        {
            AccessKeyPasswordBox.Password = AccessKey ?? string.Empty;
        }

        ProxyProfiles.Clear();
        // A null profile list is treated as empty, and nameless profiles are dropped; each kept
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

        // Route profiles must be loaded first, because RestoreRoutesForCurrentProfile looks them
        // up in _routeProfiles.
        LoadRouteProfiles(settings);
        RestoreRoutesForCurrentProfile(settings.Routes ?? [], effectiveAccessKey);
        RefreshRouteSuggestions();
        RefreshUpdateHistory();
        NotifyAccessKeyUi();
        NotifyNodeNameUi();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
        // Saving right after loading writes back the normalized state built above, such as
        // deduplicated keys and the leased AppId.
        SaveLocalSettings();
    }

    /// <summary>
    /// Entries missing an access key id or node id are skipped. A later entry with the same built
    /// key replaces an earlier one, and every route is passed through CloneRouteState.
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
    /// The routes stored for this access key and node are used when that list is non-empty; an
    /// empty scoped list is treated like a missing one and the flat fallback list is used. The
    /// active profile key is recorded only after the routes have been replaced.
    /// </summary>
    private void RestoreRoutesForCurrentProfile(IReadOnlyCollection<LocalRouteEntryState> fallbackRoutes, string accessKey)
    {
        var scopedRoutes = ResolveRouteProfileRoutes(accessKey, NodeId);
        ReplaceRoutesFromStates(scopedRoutes.Count > 0 ? scopedRoutes : fallbackRoutes);
        _activeRouteProfileKey = BuildRouteProfileKeyForAccessKey(accessKey, NodeId);
    }

    /// <summary>
    /// Rebuilds the known app ids, the saved keys and the app bindings from settings, and empties
    /// the retired-key set. App ids are trimmed and lowercased. Keys are trimmed but keep their
    /// letter case, and duplicates are found case-insensitively, so the first spelling seen is
    /// kept.
    /// </summary>
    private void LoadSavedAccessKeyState(ClientLocalSettings settings)
    {
        _knownAppIds.Clear();
        _retiredAccessKeys.Clear();
        foreach (var knownAppId in settings.KnownAppIds ?? [])
        {
            if (string.IsNullOrWhiteSpace(knownAppId))
            {
                continue;
            }

            var normalizedKnownAppId = knownAppId.Trim().ToLowerInvariant();
            if (!_knownAppIds.Contains(normalizedKnownAppId, StringComparer.OrdinalIgnoreCase))
            {
                _knownAppIds.Add(normalizedKnownAppId);
            }
        }

        _savedAccessKeys.Clear();
        foreach (var savedKey in settings.SavedAccessKeys ?? [])
        {
            if (string.IsNullOrWhiteSpace(savedKey))
            {
                continue;
            }

            var normalizedKey = savedKey.Trim();
            if (!_savedAccessKeys.Contains(normalizedKey, StringComparer.OrdinalIgnoreCase))
            {
                _savedAccessKeys.Add(normalizedKey);
            }
        }

        // The primary key is appended to the saved list if it is missing, so it always appears
        // among the selectable options.
        if (!string.IsNullOrWhiteSpace(settings.AccessKey))
        {
            var normalizedPrimaryKey = settings.AccessKey.Trim();
            if (!_savedAccessKeys.Contains(normalizedPrimaryKey, StringComparer.OrdinalIgnoreCase))
            {
                _savedAccessKeys.Add(normalizedPrimaryKey);
            }
        }

        _appAccessKeyBindings.Clear();
        foreach (var binding in settings.AppAccessKeyBindings ?? [])
        {
            if (string.IsNullOrWhiteSpace(binding.AppId) || string.IsNullOrWhiteSpace(binding.AccessKey))
            {
                continue;
            }

            // Bindings are keyed by the trimmed, lowercased app id; a later duplicate binding
            // overwrites an earlier one.
            _appAccessKeyBindings[binding.AppId.Trim().ToLowerInvariant()] = binding.AccessKey.Trim();
        }

        RefreshSavedAccessKeyOptions();
    }

    /// <summary>
    /// A bound key is honoured only while it is still in the saved list. For an app id of " App1 "
    /// the lookup key is "app1".
    /// </summary>
    private string ResolveSavedAccessKeyForApp(string appId, string fallbackAccessKey)
    {
        var normalizedAppId = string.IsNullOrWhiteSpace(appId) ? string.Empty : appId.Trim().ToLowerInvariant();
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
    /// The options show masked keys, and the key bound to the current AppId gets a suffix;
    /// duplicates differing only in case collapse into one option.
    /// </summary>
    private void RefreshSavedAccessKeyOptions()
    {
        var normalizedAppId = string.IsNullOrWhiteSpace(AppId) ? string.Empty : AppId.Trim().ToLowerInvariant();
        var boundAccessKey = !string.IsNullOrWhiteSpace(normalizedAppId) && _appAccessKeyBindings.TryGetValue(normalizedAppId, out var matchedBoundAccessKey)
            ? matchedBoundAccessKey
            : null;
        SavedAccessKeyOptions.Clear();
        foreach (var accessKeyOption in _savedAccessKeys.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var description = string.Equals(accessKeyOption, boundAccessKey, StringComparison.OrdinalIgnoreCase)
                ? $"{MaskAccessKey(accessKeyOption)}  (bound to this app)"
                : MaskAccessKey(accessKeyOption);
            SavedAccessKeyOptions.Add(new SavedAccessKeyOption(accessKeyOption, description));
        }

        SyncSelectedSavedAccessKeyFromCurrentAccessKey();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SavedAccessKeySelectorVisibility)));
    }

    /// <summary>
    /// The flag is true only while the selection is being assigned, and finally resets it even if
    /// the assignment throws. If no option matches the effective key, the selection becomes null.
    /// </summary>
    private void SyncSelectedSavedAccessKeyFromCurrentAccessKey()
    {
        _isUpdatingSavedAccessKeySelection = true;
        try
        {
            var effectiveAccessKey = GetEffectiveAccessKey();
            SelectedSavedAccessKey = SavedAccessKeyOptions.FirstOrDefault(option =>
                string.Equals(option.AccessKey, effectiveAccessKey, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _isUpdatingSavedAccessKeySelection = false;
        }
    }

    /// <summary>
    /// Ids are added in this order: store default, lease id, current AppId, then the earlier known
    /// ids. The result then replaces _knownAppIds.
    /// </summary>
    private List<string> BuildKnownAppIdsSnapshot()
    {
        var knownAppIds = new List<string>();
        AddKnownAppId(knownAppIds, _settingsStore.DefaultAppId);
        AddKnownAppId(knownAppIds, _appLease?.AppId);
        AddKnownAppId(knownAppIds, AppId);
        foreach (var knownAppId in _knownAppIds)
        {
            AddKnownAppId(knownAppIds, knownAppId);
        }

        _knownAppIds.Clear();
        _knownAppIds.AddRange(knownAppIds);
        return knownAppIds;
    }

    /// <summary>
    /// Bindings whose key is no longer saved are dropped, and the rest are sorted by app id so the
    /// saved order stays stable.
    /// </summary>
    private List<AppAccessKeyBindingState> BuildAccessKeyBindingsSnapshot()
    {
        var availableKeys = new HashSet<string>(_savedAccessKeys, StringComparer.OrdinalIgnoreCase);
        return _appAccessKeyBindings
            .Where(binding => !string.IsNullOrWhiteSpace(binding.Key)
                              && !string.IsNullOrWhiteSpace(binding.Value)
                              && availableKeys.Contains(binding.Value))
            .OrderBy(binding => binding.Key, StringComparer.OrdinalIgnoreCase)
            .Select(binding => new AppAccessKeyBindingState(binding.Key, binding.Value))
            .ToList();
    }

    /// <summary>
    /// Keys are merged in this order: keys already in the store (read again from disk on each
    /// call), then in-memory keys, skipping any retired key. The persisted valid key is added last.
    /// The merged list then replaces _savedAccessKeys.
    /// </summary>
    private List<string> BuildSavedAccessKeysSnapshot()
    {
        var savedKeys = new List<string>();
        foreach (var storedKey in _settingsStore.Load().SavedAccessKeys ?? [])
        {
            if (_retiredAccessKeys.Contains(storedKey))
            {
                continue;
            }

            AddSavedAccessKey(savedKeys, storedKey);
        }

        foreach (var uiKey in _savedAccessKeys)
        {
            if (_retiredAccessKeys.Contains(uiKey))
            {
                continue;
            }

            AddSavedAccessKey(savedKeys, uiKey);
        }

        AddSavedAccessKey(savedKeys, _persistedValidAccessKey);
        _savedAccessKeys.Clear();
        _savedAccessKeys.AddRange(savedKeys);
        return savedKeys;
    }
}
