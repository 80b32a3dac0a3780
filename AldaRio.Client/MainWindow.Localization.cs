/*
 * Computes the text, hints, enabled flags, visibility and brushes for the connect, disconnect,
 * refresh and client update buttons of the main window. It also handles switching the UI language.
 * Every getter reads shared state, chiefly the _isConnecting, _isUpdatingClient,
 * _isCheckingClientUpdate and _isRollingBackClient flags and the agent's connection and rollback
 * candidate, and computes fresh values on each read. User-facing strings go through T and TF,
 * which delegate to ClientLocalization. ApplyLanguage normalizes and sets the language and then
 * calls RefreshLocalizedUi. That method re-syncs option lists, re-localizes child rows, the tray
 * and status text, raises PropertyChanged, and queues a second localizer pass at Loaded priority.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace AldaRio.Client;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Picks the sample text by comparing CurrentLanguage to "ru" case-insensitively, with English
    /// for any other language. The text bypasses T, so both variants are written out here. In each
    /// pair, a publish line's --route key is what the matching listen line names in --remote, for
    /// example exchange-main and dns-main.
    /// </summary>
    public string RouteCommandsHelp =>
        string.Equals(ClientLocalization.CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase)
            ? "publish --transport tcp --name \"Публикация Exchange\" --route exchange-main --host 10.10.10.20 --port 443 --notes \"Внутренний сервис\"\nlisten --transport tcp --name \"Локальный Outlook\" --host 127.0.0.1 --port 8443 --remote exchange-main --notes \"Доступ локального приложения\"\npublish --transport udp --name \"Публикация DNS\" --route dns-main --host 10.10.10.40 --port 53 --notes \"Сервис резолвера\"\nlisten --transport udp --name \"Локальный DNS\" --host 127.0.0.1 --port 5353 --remote dns-main --notes \"Локальный доступ к резолверу\""
            : "publish --transport tcp --name \"Exchange publish\" --route exchange-main --host 10.10.10.20 --port 443 --notes \"Internal service\"\nlisten --transport tcp --name \"Outlook local\" --host 127.0.0.1 --port 8443 --remote exchange-main --notes \"Local app access\"\npublish --transport udp --name \"DNS publish\" --route dns-main --host 10.10.10.40 --port 53 --notes \"Resolver service\"\nlisten --transport udp --name \"DNS local\" --host 127.0.0.1 --port 5353 --remote dns-main --notes \"Local resolver access\"";

    /// <summary>
    /// Only "Publish" in any letter case counts. Any other value, including null, yields false.
    /// </summary>
    private bool IsPublishMode => string.Equals(NewRouteKind, "Publish", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only "Udp" in any letter case maps to the UDP label. Null or any other value falls back to
    /// TCP.
    /// </summary>
    private string SelectedTransportLabel =>
        string.Equals(NewRouteTransport, "Udp", StringComparison.OrdinalIgnoreCase) ? "UDP" : "TCP";

    /// <summary>
    /// With ProxyMode "Direct", or any unlisted value, both this and IsSystemProxyMode are false.
    /// </summary>
    public bool IsManualProxyMode => string.Equals(ProxyMode, "Manual", StringComparison.OrdinalIgnoreCase);

    public bool IsSystemProxyMode => string.Equals(ProxyMode, "System", StringComparison.OrdinalIgnoreCase);

    public string ConnectionStateDisplay => TranslateConnectionState(_connectionState);

    /// <summary>
    /// Precedence is: an update in progress, then a known newer version, then the default label. A
    /// flagged update whose version string is blank still shows "Update client".
    /// </summary>
    public string UpdateClientButtonText =>
        _isUpdatingClient
            ? T("Updating...")
            : _isClientUpdateAvailable && !string.IsNullOrWhiteSpace(_latestClientVersion)
                ? TF("Update to {0}", _latestClientVersion)
                : T("Update client");

    public string RollbackClientButtonText => _isRollingBackClient ? T("Rolling back...") : T("Rollback");

    /// <summary>
    /// No rollback candidate is cached. Each read calls _agent.GetRollbackCandidate again, as do
    /// the rollback enable, visibility and hint getters below.
    /// </summary>
    public string RollbackClientActionText
    {
        get
        {
            if (_isRollingBackClient)
            {
                return T("Rolling back...");
            }

            var candidate = _agent.GetRollbackCandidate();
            return candidate is not null
                ? TF("Rollback to {0}", candidate.Version)
                : T("Rollback unavailable");
        }
    }

    public string CheckClientButtonText => _isCheckingClientUpdate ? T("Checking...") : T("Check");

    /// <summary>
    /// Uses the same rule as IsCheckClientEnabled. Both buttons are disabled while either an update
    /// or a check runs, and whenever ServerUrl is blank.
    /// </summary>
    public bool IsUpdateClientEnabled =>
        !_isUpdatingClient && !_isCheckingClientUpdate && !string.IsNullOrWhiteSpace(ServerUrl);

    public bool IsCheckClientEnabled =>
        !_isUpdatingClient && !_isCheckingClientUpdate && !string.IsNullOrWhiteSpace(ServerUrl);

    /// <summary>
    /// Also blocks on a rollback already running, but it does not require ServerUrl, since rollback
    /// relies only on the locally known candidate.
    /// </summary>
    public bool IsRollbackClientEnabled =>
        !_isUpdatingClient && !_isCheckingClientUpdate && !_isRollingBackClient &&
        _agent.GetRollbackCandidate() is not null;

    public Visibility UpdateClientButtonVisibility =>
        _isClientUpdateAvailable ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The Check button is shown only while disconnected and with no update already known. Once an
    /// update is flagged, the Update button takes its place.
    /// </summary>
    public Visibility CheckClientButtonVisibility =>
        _agent.IsConnected || _isClientUpdateAvailable ? Visibility.Collapsed : Visibility.Visible;

    public Visibility RollbackClientButtonVisibility =>
        _agent.GetRollbackCandidate() is not null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Checks run in order and the first match wins, so the in-progress text hides the missing-URL
    /// text.
    /// </summary>
    public string UpdateClientButtonHint
    {
        get
        {
            if (_isUpdatingClient)
            {
                return T("Client package is being downloaded and applied.");
            }

            if (string.IsNullOrWhiteSpace(ServerUrl))
            {
                return T("Server URL is required before downloading client updates.");
            }

            return _isClientUpdateAvailable
                ? TF("A newer client package ({0}) is available.", _latestClientVersion)
                : T("Update becomes available only when the server reports a newer client package.");
        }
    }

    public string CheckClientButtonHint
    {
        get
        {
            if (_isCheckingClientUpdate)
            {
                return T("Checking the selected client package on the server.");
            }

            return string.IsNullOrWhiteSpace(ServerUrl)
                ? T("Server URL is required before checking client updates.")
                : T("Ask the server whether a newer client package is available.");
        }
    }

    public string RollbackClientButtonHint
    {
        get
        {
            var candidate = _agent.GetRollbackCandidate();
            return candidate is not null
                ? TF("Start the previous client package again and reconnect this node as {0}.", candidate.Version)
                : T("No previous client package is available for rollback yet.");
        }
    }

    /// <summary>
    /// A null or empty status becomes an empty string so the bound label never receives null.
    /// </summary>
    public string ClientUpdateStatusLabel => TranslateUiStatus(_clientUpdateStatus) ?? string.Empty;

    /// <summary>
    /// The 5 minutes stated here must match the TimeSpan.FromMinutes(5) used in
    /// AutoUpdateClientStatus.
    /// </summary>
    public string AutoUpdateClientHint =>
        T("When enabled, the client waits for 5 minutes without local active sessions and then installs a newer client version automatically.");

    /// <summary>
    /// Walks a fixed chain of conditions and returns at the first that holds: disabled, offline,
    /// installing, sessions active, nothing newer, version suppressed after a manual rollback, idle
    /// timer not started, still counting down, already triggered, and finally ready.
    /// </summary>
    public string AutoUpdateClientStatus
    {
        get
        {
            if (!AutoUpdateClientEnabled)
            {
                return T("Auto-update is off.");
            }

            if (!_agent.IsConnected)
            {
                return T("Auto-update waits for a live server connection.");
            }

            if (_isUpdatingClient)
            {
                return T("Auto-update is applying the new client package.");
            }

            if (_localActiveSessionCount > 0)
            {
                return TF("Auto-update paused: {0} local session(s) are active.", _localActiveSessionCount);
            }

            if (!_isClientUpdateAvailable || string.IsNullOrWhiteSpace(_latestClientVersion))
            {
                return T("Auto-update is armed. No newer client package is available.");
            }

            if (IsLatestClientVersionAutoUpdateSuppressed())
            {
                return TF("Auto-update is paused for {0}. This version was rolled back manually and must be requested explicitly.", _latestClientVersion);
            }

            if (!_localSessionsIdleSinceUtc.HasValue)
            {
                return TF("Auto-update is armed for {0}. Idle timer will start after the last session closes.", _latestClientVersion);
            }

            // Remaining wait is five minutes minus the time since the last local session closed.
            // For example, idle since 12:00:00 and now 12:03:30 gives 1:30, which the format below
            // renders as 01:30. The mm\:ss format escapes the colon for TimeSpan.
            var remaining = TimeSpan.FromMinutes(5) - (DateTimeOffset.UtcNow - _localSessionsIdleSinceUtc.Value);
            // Zero or negative means the idle window has passed, so the getter falls through to
            // the triggered and ready checks.
            if (remaining > TimeSpan.Zero)
            {
                return TF("Auto-update is armed for {0}. Waiting {1:mm\\:ss} without local sessions.", _latestClientVersion, remaining);
            }

            // The trigger is compared against GetLatestClientVersionKey, not the display version,
            // and case-insensitively. Once an install was requested for that key, the status says
            // so instead of "ready".
            if (string.Equals(_autoUpdateTriggeredVersion, GetLatestClientVersionKey(), StringComparison.OrdinalIgnoreCase))
            {
                return TF("Auto-update already requested for {0}.", _latestClientVersion);
            }

            return TF("Auto-update is ready to install {0}.", _latestClientVersion);
        }
    }

    public Brush ClientUpdateStatusBrush => _isClientUpdateAvailable ? Brushes.LimeGreen : Brushes.Bisque;

    /// <summary>
    /// The disabled gray wins over every other state. Each read allocates a new SolidColorBrush.
    /// </summary>
    public Brush UpdateClientButtonBackground
    {
        get
        {
            if (!IsUpdateClientEnabled)
            {
                return new SolidColorBrush(Color.FromRgb(71, 84, 103));
            }

            return _isClientUpdateAvailable
                ? new SolidColorBrush(Color.FromRgb(34, 197, 94))
                : new SolidColorBrush(Color.FromRgb(230, 238, 247));
        }
    }

    /// <summary>
    /// Dark text is used only on the light background, which appears when the button is enabled and
    /// no update is flagged. Disabled gray and the green update background both get white text.
    /// </summary>
    public Brush UpdateClientButtonForeground =>
        IsUpdateClientEnabled && !_isClientUpdateAvailable
            ? new SolidColorBrush(Color.FromRgb(15, 42, 67))
            : Brushes.White;

    public Brush CheckClientButtonBackground =>
        IsCheckClientEnabled
            ? new SolidColorBrush(Color.FromRgb(59, 130, 246))
            : new SolidColorBrush(Color.FromRgb(71, 84, 103));

    public Brush CheckClientButtonForeground => Brushes.White;

    public Brush RollbackClientButtonBackground =>
        IsRollbackClientEnabled
            ? new SolidColorBrush(Color.FromRgb(249, 115, 22))
            : new SolidColorBrush(Color.FromRgb(71, 84, 103));

    public Brush RollbackClientButtonForeground => Brushes.White;

    public string RollbackClientHint
    {
        get
        {
            var candidate = _agent.GetRollbackCandidate();
            return candidate is not null
                ? TF("Manual rollback is available to {0}. History is stored per client installation in AppData.", candidate.Version)
                : T("No previous client package is available yet. The list below is still stored locally so future updates can be rolled back.");
        }
    }

    public string ConnectButtonText => _isConnecting ? T("Connecting...") : T("Connect");

    /// <summary>
    /// Uses GetEffectiveAccessKey rather than the AccessKey field, so a stored key can enable
    /// Connect even when the text box is empty.
    /// </summary>
    public bool IsConnectButtonEnabled =>
        !_isConnecting && !_agent.IsConnected && !string.IsNullOrWhiteSpace(ServerUrl) &&
        !string.IsNullOrWhiteSpace(GetEffectiveAccessKey());

    public string ConnectButtonHint
    {
        get
        {
            if (_isConnecting)
            {
                return T("Connection is in progress.");
            }

            if (_agent.IsConnected)
            {
                return T("This client is already connected to the server.");
            }

            if (string.IsNullOrWhiteSpace(ServerUrl))
            {
                return T("Set the server WebSocket URL first.");
            }

            if (string.IsNullOrWhiteSpace(GetEffectiveAccessKey()))
            {
                return T("Register or paste an access key first.");
            }

            // Reaching this line means an effective key exists. If the typed AccessKey is blank,
            // the key came from elsewhere, so the hint says a saved key will be used.
            return string.IsNullOrWhiteSpace(AccessKey)
                ? T("A saved hidden access key is already available. Connect will use it.")
                : T("Open the secure connection to the server.");
        }
    }

    public string ConnectButtonStateText
    {
        get
        {
            if (_isConnecting)
            {
                return T("Opening session...");
            }

            if (_agent.IsConnected)
            {
                return T("Already connected");
            }

            if (string.IsNullOrWhiteSpace(ServerUrl))
            {
                return T("Server URL required");
            }

            return string.IsNullOrWhiteSpace(GetEffectiveAccessKey())
                ? T("Access key required")
                : T("Ready");
        }
    }

    public Brush ConnectButtonStateBrush =>
        IsConnectButtonEnabled
            ? new SolidColorBrush(Color.FromRgb(134, 239, 172))
            : new SolidColorBrush(Color.FromRgb(191, 200, 214));

    public Brush ConnectButtonBackground =>
        IsConnectButtonEnabled
            ? new SolidColorBrush(Color.FromRgb(34, 197, 94))
            : new SolidColorBrush(Color.FromRgb(71, 84, 103));

    public Brush ConnectButtonForeground =>
        IsConnectButtonEnabled
            ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(248, 250, 252));

    /// <summary>
    /// While disconnected, a ConnectionState beginning with "Reconnecting" in any case turns the
    /// button into a way to stop the reconnect loop.
    /// </summary>
    public string DisconnectButtonText
    {
        get
        {
            if (_agent.IsConnected)
            {
                return T("Disconnect");
            }

            return ConnectionState.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase)
                ? T("Stop reconnect")
                : T("Disconnect");
        }
    }

    /// <summary>
    /// Enabled for a live connection or an active reconnect loop, but never during the initial
    /// connect attempt.
    /// </summary>
    public bool IsDisconnectButtonEnabled =>
        !_isConnecting &&
        (_agent.IsConnected || ConnectionState.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase));

    public string DisconnectButtonHint =>
        IsDisconnectButtonEnabled
            ? T("Close the current connection or stop automatic reconnect.")
            : T("Disconnect becomes available after the client starts connecting.");

    public string DisconnectButtonStateText
    {
        get
        {
            // The reconnect check comes before the IsConnected check, so a reconnect state shows
            // the loop text even if the agent also reports connected.
            if (ConnectionState.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase))
            {
                return T("Reconnect loop active");
            }

            return _agent.IsConnected ? T("Live session") : T("Connect first");
        }
    }

    public Brush DisconnectButtonStateBrush =>
        IsDisconnectButtonEnabled
            ? new SolidColorBrush(Color.FromRgb(254, 202, 202))
            : new SolidColorBrush(Color.FromRgb(191, 200, 214));

    public Brush DisconnectButtonBackground =>
        IsDisconnectButtonEnabled
            ? new SolidColorBrush(Color.FromRgb(239, 68, 68))
            : new SolidColorBrush(Color.FromRgb(71, 84, 103));

    public Brush DisconnectButtonForeground =>
        IsDisconnectButtonEnabled
            ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(248, 250, 252));

    public string RefreshButtonText => _isRefreshing ? T("Refreshing...") : T("Refresh");

    /// <summary>
    /// Refresh needs a live connection and no refresh already in flight.
    /// </summary>
    public bool IsRefreshButtonEnabled => !_isRefreshing && _agent.IsConnected;

    public string RefreshButtonHint =>
        IsRefreshButtonEnabled
            ? T("Request a fresh server snapshot.")
            : T("Refresh works after the client is connected.");

    public string RefreshButtonStateText
    {
        get
        {
            if (_isRefreshing)
            {
                return T("Requesting snapshot...");
            }

            return _agent.IsConnected ? T("Ready now") : T("Connect first");
        }
    }

    public Brush RefreshButtonStateBrush =>
        IsRefreshButtonEnabled
            ? new SolidColorBrush(Color.FromRgb(186, 230, 253))
            : new SolidColorBrush(Color.FromRgb(191, 200, 214));

    public Brush RefreshButtonBackground =>
        IsRefreshButtonEnabled
            ? new SolidColorBrush(Color.FromRgb(56, 189, 248))
            : new SolidColorBrush(Color.FromRgb(71, 84, 103));

    public Brush RefreshButtonForeground =>
        IsRefreshButtonEnabled
            ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(248, 250, 252));

    /// <summary>
    /// Short helper so the getters above stay compact. The text is translated into the language set
    /// by the most recent ClientLocalization.SetLanguage call.
    /// </summary>
    private static string T(string source)
    {
        return ClientLocalization.Translate(source);
    }

    /// <summary>
    /// Translates the source text and then fills placeholders such as {0} from args via
    /// ClientLocalization.Format.
    /// </summary>
    private static string TF(string source, params object?[] args)
    {
        return ClientLocalization.Format(source, args);
    }

    /// <summary>
    /// An embedded website URL is used when it parses as absolute. Otherwise the URL is derived
    /// from ServerUrl, and that fallback returns an empty string rather than null when ServerUrl is
    /// unusable.
    /// </summary>
    private string? ResolveAboutWebsiteUrl()
    {
        return NormalizeAbsoluteUrl(_embeddedDefaults.WebsiteUrl) ??
               BuildPublicSiteUrlFromServerUrl(ServerUrl);
    }

    /// <summary>
    /// Embedded terms URL first. Otherwise "terms" is resolved against the website URL using
    /// relative-URI rules. A website root gives root/terms, but a website path without a trailing
    /// slash has its last segment replaced, so /app becomes /terms.
    /// </summary>
    private string? ResolveAboutTermsOfServiceUrl()
    {
        var embeddedTerms = NormalizeAbsoluteUrl(_embeddedDefaults.TermsOfServiceUrl);
        if (!string.IsNullOrWhiteSpace(embeddedTerms))
        {
            return embeddedTerms;
        }

        var websiteUrl = ResolveAboutWebsiteUrl();
        // Catches both null and the empty string returned by the server-derived fallback.
        if (string.IsNullOrWhiteSpace(websiteUrl))
        {
            return string.Empty;
        }

        try
        {
            return new Uri(new Uri(websiteUrl, UriKind.Absolute), "terms").ToString();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Trims the input and accepts only absolute URIs, returning Uri's normalized ToString form.
    /// Blank or unparseable input returns null, which lets callers chain with ??.
    /// </summary>
    private static string? NormalizeAbsoluteUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed)
            ? parsed.ToString()
            : null;
    }

    /// <summary>
    /// Turns a server address into a site root. wss and https map to https and every other scheme
    /// to http, and path, query and fragment are cleared. For example, a wss address on port 443
    /// with path /ws becomes an https root with no explicit port.
    /// </summary>
    private static string? BuildPublicSiteUrlFromServerUrl(string? serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl) ||
            !Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out var parsed))
        {
            return string.Empty;
        }

        var builder = new UriBuilder(parsed)
        {
            Scheme = parsed.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase)
                     || parsed.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                ? Uri.UriSchemeHttps
                : Uri.UriSchemeHttp,
            Path = string.Empty,
            Query = string.Empty,
            Fragment = string.Empty
        };

        // && binds tighter than ||, so this reads as (https on 443) or (http on 80). Setting Port
        // to -1 makes UriBuilder omit the default port from the result. A port such as 8080 is
        // kept.
        if (builder.Scheme == Uri.UriSchemeHttps && builder.Port == 443 ||
            builder.Scheme == Uri.UriSchemeHttp && builder.Port == 80)
        {
            builder.Port = -1;
        }

        return builder.Uri.ToString();
    }

    /// <summary>
    /// Language names are fixed strings written in their own language and not passed through T, so
    /// each stays recognizable whatever the current UI language.
    /// </summary>
    private void RefreshLanguageOptions()
    {
        SyncOption(LanguageOptions, "en", "English");
        SyncOption(LanguageOptions, "ru", "Русский");
    }

    /// <summary>
    /// Codes stay constant and only display names are re-translated. Because SyncOption edits
    /// existing entries in place, the option objects in each collection keep their identity across
    /// language switches. On the first call, the entries are added in the order listed here.
    /// </summary>
    private void RefreshSelectionOptions()
    {
        SyncOption(ProxyModeOptions, "System", T("System proxy"));
        SyncOption(ProxyModeOptions, "Manual", T("Manual proxy"));
        SyncOption(ProxyModeOptions, "Direct", T("Direct"));

        SyncOption(SystemProxySourceOptions, "Auto", T("Auto detect"));
        SyncOption(SystemProxySourceOptions, "WindowsCurrentUser", T("Windows current user"));
        SyncOption(SystemProxySourceOptions, "DotNetDefault", T(".NET default"));
        SyncOption(SystemProxySourceOptions, "Environment", T("Environment variables"));
        SyncOption(SystemProxySourceOptions, "WinHttp", T("WinHTTP"));

        SyncOption(RouteKindOptions, "Publish", T("Publish local target"));
        SyncOption(RouteKindOptions, "Listen", T("Listen local port"));

        SyncOption(TransportOptions, "Tcp", "TCP");
        SyncOption(TransportOptions, "Udp", "UDP");

        SyncOption(TargetProxyModeOptions, "Direct", T("Direct"));
        SyncOption(TargetProxyModeOptions, "CurrentSettings", T("Current settings"));
        SyncOption(TargetProxyModeOptions, "System", T("System"));
        SyncOption(TargetProxyModeOptions, "Manual", T("Manual profile"));

        SyncOption(PublicEndpointModeOptions, "https", "HTTPS");
        SyncOption(PublicEndpointModeOptions, "http", "HTTP");
        SyncOption(PublicEndpointModeOptions, "tcp", "TCP");
        SyncOption(PublicEndpointModeOptions, "tls-sni", "TLS/SNI");
        SyncOption(PublicEndpointTargetModeOptions, PublicEndpointTargetModeDirect, T("Direct target"));
        SyncOption(PublicEndpointTargetModeOptions, PublicEndpointTargetModeRoute, T("Published route key"));

        SyncOption(UpdateInstallModeOptions, "appData", T("AppData managed storage"));
        SyncOption(UpdateInstallModeOptions, "nearInitial", T("Near the initial executable"));
        SyncOption(UpdateInstallModeOptions, "custom", T("Custom directory"));
        SyncOption(UpdateDownloadModeOptions, "appData", T("AppData managed storage"));
        SyncOption(UpdateDownloadModeOptions, "nearInitial", T("Near the initial executable"));
        SyncOption(UpdateDownloadModeOptions, "custom", T("Custom directory"));
        SyncOption(DataStorageModeOptions, "appData", T("AppData managed storage"));
        SyncOption(DataStorageModeOptions, "nearInitial", T("Near the initial executable"));
        SyncOption(DataStorageModeOptions, "custom", T("Custom directory"));
        SyncOption(UpdateLaunchModeOptions, "installedVersion", T("Run installed version directly"));
        SyncOption(UpdateLaunchModeOptions, "initialBootstrapper", T("Always enter through initial executable"));
    }

    /// <summary>
    /// Matches by Code with ordinal, case-sensitive comparison. A missing code is appended,
    /// otherwise only DisplayName is updated. If duplicates exist, only the first match changes.
    /// </summary>
    private static void SyncOption(ObservableCollection<LanguageOption> options, string code, string displayName)
    {
        var option = options.FirstOrDefault(candidate =>
            string.Equals(candidate.Code, code, StringComparison.Ordinal));
        if (option is null)
        {
            options.Add(new LanguageOption(code, displayName));
            return;
        }

        option.DisplayName = displayName;
    }

    /// <summary>
    /// Same add-or-rename logic as the LanguageOption overload, applied to SelectionOption
    /// collections.
    /// </summary>
    private static void SyncOption(ObservableCollection<SelectionOption> options, string code, string displayName)
    {
        var option = options.FirstOrDefault(candidate =>
            string.Equals(candidate.Code, code, StringComparison.Ordinal));
        if (option is null)
        {
            options.Add(new SelectionOption(code, displayName));
            return;
        }

        option.DisplayName = displayName;
    }

    /// <summary>
    /// Normalizes first so that comparisons and storage use ClientLocalization's canonical code.
    /// </summary>
    private void ApplyLanguage(string? language, bool persist)
    {
        var normalized = ClientLocalization.NormalizeLanguage(language);
        // Counts as changed when either the window's selection or the global current language
        // differs. This catches the two drifting apart.
        var changed = !string.Equals(_selectedLanguage, normalized, StringComparison.OrdinalIgnoreCase) ||
                      !string.Equals(ClientLocalization.CurrentLanguage, normalized, StringComparison.OrdinalIgnoreCase);
        _selectedLanguage = normalized;
        ClientLocalization.SetLanguage(normalized);
        // The refresh runs even when nothing changed. Applying the current language again
        // re-localizes the UI but skips saving.
        RefreshLocalizedUi();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedLanguage)));
        // Settings are written only when the caller asks to persist and the language really
        // changed. This avoids a save when startup applies the stored language.
        if (persist && changed)
        {
            SaveLocalSettings();
        }
    }

    /// <summary>
    /// Option names are re-synced before ClientUiLocalizer.Apply and the combo box refresh run, so
    /// those steps see the new display names.
    /// </summary>
    private void RefreshLocalizedUi()
    {
        RefreshSelectionOptions();
        ClientUiLocalizer.Apply(this);
        RefreshComboBoxLocalizationState();

        foreach (var route in Routes)
        {
            route.RefreshLocalization();
        }

        foreach (var route in NetworkRoutes)
        {
            route.RefreshLocalization();
        }

        RefreshNetworkRouteProxyLinks();

        foreach (var endpoint in PublicEndpoints)
        {
            endpoint.RefreshLocalization();
        }

        foreach (var session in Sessions)
        {
            session.RefreshLocalization();
        }

        RefreshUpdateHistory();
        // _clientUpdateStatus holds already-translated text, so it must be rebuilt in the new
        // language. While a check runs it is reset directly. Otherwise ApplyClientUpdateSignal
        // recomputes it whenever update data is known or the status is the "no package selected"
        // message.
        if (_isCheckingClientUpdate)
        {
            _clientUpdateStatus = T("Checking latest client package...");
        }
        else if (!_isUpdatingClient &&
                 (_isClientUpdateAvailable ||
                  !string.IsNullOrWhiteSpace(_latestClientVersion) ||
                  !string.IsNullOrWhiteSpace(_latestClientVersionId) ||
                  string.Equals(_clientUpdateStatus, "No client package is currently selected on the server.", StringComparison.Ordinal) ||
                  string.Equals(_clientUpdateStatus, "На сервере сейчас не выбран пакет клиента.", StringComparison.Ordinal)))
        {
            ApplyClientUpdateSignal(_latestClientVersion);
        }
        RefreshSavedAccessKeyOptions();
        // The guard prevents index errors on a shorter tray menu. Only items 0 and 2 are
        // relabeled.
        if (_trayMenu.Items.Count >= 3)
        {
            _trayMenu.Items[0].Text = T("Open AldaRio");
            _trayMenu.Items[2].Text = T("Exit");
        }
        _trayIcon.Text = T("AldaRio Client");
        NotifyAccessKeyUi();
        NotifyClientUpdateUi();
        NotifyAboutUi();
        NotifyPublicEndpointUi();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteHelpTitle)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteHelpText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentRouteKeyTitle)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProxyPreviewTitle)));
        // An empty property name tells WPF bindings that every property changed, so all bound
        // getters on this window are read again.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        // A second localizer pass is queued at Loaded priority. It runs after higher-priority
        // dispatcher work such as rendering, so elements that appear after this refresh are also
        // translated.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            ClientUiLocalizer.Apply(this);
            RefreshComboBoxLocalizationState();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Exact known states are translated and blank input becomes an empty string. Unrecognized
    /// states pass through unchanged.
    /// </summary>
    private static string TranslateConnectionState(string? state)
    {
        if (string.IsNullOrWhiteSpace(state))
        {
            return string.Empty;
        }

        return state switch
        {
            "Disconnected" => T("Disconnected"),
            "Resume failed" => T("Resume failed"),
            "Connected" => T("Connected"),
            "Connecting..." => T("Connecting..."),
            "Connection cancelled" => T("Connection cancelled"),
            "Access key required" => T("Access key required"),
            "Connection failed" => T("Connection failed"),
            var value when value.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase) =>
                T("Reconnecting") + value[12..],
            _ => state
        };
    }

    /// <summary>
    /// Null or whitespace is returned as is. Any other message is passed through
    /// ClientLocalization.ResolveSourceText, and the result is translated into the current
    /// language.
    /// </summary>
    private static string? TranslateUiStatus(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return message;
        }

        return ClientLocalization.Translate(ClientLocalization.ResolveSourceText(message));
    }

    /// <summary>
    /// Raised directly from this class with ?.Invoke, so nothing is thrown when no binding has
    /// subscribed.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}
