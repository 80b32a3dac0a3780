/*
 * Main window of a WPF client that keeps the connection, access key, proxy, route editor,
 * autocomplete and client update state as bindable properties, re-announcing the computed
 * properties that depend on each changed field. The constructor builds the collections and two
 * timers, loads the embedded defaults, loads the XAML, wires the agent's log, snapshot and
 * connection events onto the UI dispatcher, then sets up the tray icon, loads saved settings,
 * starts the activation broker and begins update checks. The route editor serves two modes:
 * publish mode edits NewRouteKey and listen mode edits NewRouteRemoteKey, and
 * NewRouteEffectiveKey, the suggestion list and the hints all follow that choice. Autocomplete
 * state is spread over _routeKeyFilterText, the filtered suggestion list, the selected index and
 * the popup flag, which the setters keep in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using AldaRio.Shared;

namespace AldaRio.Client.CS;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private readonly ClientActivationBroker _activationBroker;
    private readonly ProxyClientAgent _agent = new();
    private readonly ClientLocalSettingsStore _settingsStore = new();
    private readonly ClientUpdateSafetyStore _updateSafetyStore = new();
    private readonly ClientAccessPortalClient _accessPortalClient = new();
    /// <summary>
    /// Keys are compared case-insensitively, so ids that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, string> _appAccessKeyBindings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Route profile lookup ignores letter case; each key maps to its own list of route entry
    /// states.
    /// </summary>
    private readonly Dictionary<string, List<LocalRouteEntryState>> _routeProfiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both timers are readonly, so they can only be created in the constructor; the snapshot timer
    /// is wired there but not started.
    /// </summary>
    private readonly DispatcherTimer _snapshotTimer;
    private readonly DispatcherTimer _clientUpdateTimer;
    private readonly EmbeddedClientDefaults _embeddedDefaults;
    private readonly List<string> _knownAppIds = [];
    private readonly List<string> _savedAccessKeys = [];
    /// <summary>
    /// Case-insensitive set, so a retired key matches regardless of the casing it is later entered
    /// with.
    /// </summary>
    private readonly HashSet<string> _retiredAccessKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null means no custom status message; the AccessKey setter resets it to null on every real
    /// change.
    /// </summary>
    private string? _accessKeyStatusMessage;
    private string _activeRouteProfileKey = string.Empty;
    private string _serverUrl = string.Empty;
    private string _accessKey = string.Empty;
    private string _nodeId = string.Empty;
    private string _appId = string.Empty;
    /// <summary>
    /// Node name defaults to the machine name; the saved copy starts equal so there is no unsaved
    /// edit at startup.
    /// </summary>
    private string _nodeName = Environment.MachineName;
    private string _savedNodeName = Environment.MachineName;
    private string _lastEmail = string.Empty;
    private string _persistedValidAccessKey = string.Empty;
    private string _newRouteDisplayName = string.Empty;
    /// <summary>
    /// Route editor defaults: a new route starts as an enabled TCP publish route aimed at the
    /// loopback host.
    /// </summary>
    private string _newRouteKind = "Publish";
    private string _newRouteTransport = "Tcp";
    private string _newRouteKey = string.Empty;
    private string _newRouteHost = "127.0.0.1";
    private string _newRoutePort = string.Empty;
    private string _newRouteRemoteKey = string.Empty;
    private string _newRouteNotes = string.Empty;
    private bool _newRouteEnabled = true;
    /// <summary>
    /// CurrentSettings is also the value the NewRouteKind setter restores when the editor leaves
    /// publish mode.
    /// </summary>
    private string _newRouteTargetProxyMode = "CurrentSettings";
    private string _newRouteTargetProxyProfileName = string.Empty;
    /// <summary>
    /// -1 means no suggestion is picked; SelectedRouteKeySuggestion treats any index outside the
    /// filtered list the same way.
    /// </summary>
    private int _routeKeySuggestionSelectedIndex = -1;
    private bool _isRouteKeyEditorFocused;
    private bool _isRouteKeySuggestionsPopupOpen;
    /// <summary>
    /// While set, the route key setters store the new text but neither overwrite
    /// _routeKeyFilterText nor refilter suggestions, so programmatic text changes do not restart
    /// autocomplete.
    /// </summary>
    private bool _isUpdatingRouteKeyText;
    private bool _isCommittingRouteKeySuggestion;
    private bool _suppressRouteKeySuggestionsOnNextFocus;
    /// <summary>
    /// Text the user actually typed; it drives filtering and supplies the prefix and the cut point
    /// for the inline suggestion.
    /// </summary>
    private string _routeKeyFilterText = string.Empty;
    private string _autoUpdateTriggeredVersion = string.Empty;
    private string _connectionState = "Disconnected";
    private string _proxyMode = "System";
    private bool _useDefaultProxyCredentials = true;
    private bool _autoUpdateClientEnabled;
    private DateTimeOffset? _localSessionsIdleSinceUtc;
    private int _localActiveSessionCount;
    private string _proxyAddress = string.Empty;
    private string _proxyUsername = string.Empty;
    private string _proxyPassword = string.Empty;
    private string _newProxyProfileName = string.Empty;
    private string _newProxyProfileAddress = string.Empty;
    private bool _newProxyProfileUseDefaultCredentials = true;
    private string _newProxyProfileUsername = string.Empty;
    private string _newProxyProfilePassword = string.Empty;
    private string _routeCommandsText = string.Empty;
    private string _latestClientVersionId = string.Empty;
    private string _latestClientVersion = string.Empty;
    private string _clientUpdateStatus = "Checking latest client package...";
    private bool _isRestoringRoutesFromSnapshot;
    private bool _isEditingRoute;
    private bool _allowRealClose;
    private bool _trayHintShown;
    private bool _isServerUrlLocked;
    private string _lastSeenAgreementRevisionId = string.Empty;
    private bool _lastSeenAgreementRequiresConfirmation;
    private bool _isClientUpdateAvailable;
    private bool _isCheckingClientUpdate;
    private bool _isUpdatingClient;
    private bool _isRollingBackClient;
    private bool _isAccessKeyRevealed;
    private bool _isConnecting;
    private bool _isRefreshing;
    private bool _isUpdatingSavedAccessKeySelection;
    private ClientAppInstanceLease? _appLease;
    private LocalRouteEntry? _selectedRoute;
    private SavedProxyProfile? _selectedProxyProfile;
    private SavedAccessKeyOption? _selectedSavedAccessKey;
    private SessionView? _selectedSession;
    private System.Drawing.Icon? _brandTrayIcon;
    private readonly System.Windows.Forms.NotifyIcon _trayIcon = new();
    private readonly System.Windows.Forms.ContextMenuStrip _trayMenu = new();

    /// <summary>
    /// Collections are assigned before InitializeComponent so they already exist when the XAML is
    /// loaded and bound; timers and defaults are set up first for the same reason.
    /// </summary>
    public MainWindow(string runtimeInstanceId)
    {
        Routes = [];
        RouteKeySuggestions = [];
        RemoteRouteKeySuggestions = [];
        FilteredRouteKeySuggestions = [];
        UpdateHistoryEntries = [];
        SavedAccessKeyOptions = [];
        ProxyProfiles = [];
        Nodes = [];
        NetworkRoutes = [];
        Sessions = [];
        Logs = [];
        // Snapshot timer ticks every 12 seconds and the update timer every 10 minutes; only the
        // update timer is started in this constructor.
        _snapshotTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        _snapshotTimer.Tick += SnapshotTimer_Tick;
        _clientUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        _clientUpdateTimer.Tick += ClientUpdateTimer_Tick;
        // Embedded defaults are read from the application base directory before
        // LoadInitialSettings runs further down.
        _embeddedDefaults = EmbeddedClientDefaults.Load(AppContext.BaseDirectory);

        InitializeComponent();
        ApplyWindowIcon();
        // Agent events are marshalled with Dispatcher.BeginInvoke so collection and binding
        // updates happen on the UI thread without blocking the agent.
        _agent.LogReceived += message => Dispatcher.BeginInvoke(() =>
        {
            // Newest log line goes to index 0; once the count passes 300 the oldest lines at the
            // end are removed, so 301 entries become 300.
            Logs.Insert(0, message);
            while (Logs.Count > 300)
            {
                Logs.RemoveAt(Logs.Count - 1);
            }

            // LogsText is computed from Logs and has no field, so it must be announced by hand
            // after each change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogsText)));
        });
        _agent.SnapshotUpdated += snapshot => Dispatcher.BeginInvoke(() => ApplySnapshot(snapshot));
        _agent.ConnectionStateChanged += state => Dispatcher.BeginInvoke(() => ApplyAgentConnectionState(state));
        // The agent calls this delegate when it needs an agreement shown, and awaits the returned
        // task.
        _agent.AgreementPromptRequestedAsync = ShowAgreementPromptAsync;
        InitializeTrayIcon();
        LoadInitialSettings();
        // The broker is created after settings are loaded and started before
        // UpdateActivationBrokerState reads its state.
        _activationBroker = new ClientActivationBroker(runtimeInstanceId, HandleActivationRequestFromBrokerAsync);
        _activationBroker.Start();
        UpdateActivationBrokerState();
        RefreshUpdateHistory();
        _clientUpdateTimer.Start();
        // The update check is started without awaiting, so the constructor returns while the check
        // runs on.
        _ = RefreshClientUpdateAvailabilityAsync(true);
    }

    public ObservableCollection<LocalRouteEntry> Routes { get; }
    public ObservableCollection<string> RouteKeySuggestions { get; }
    public ObservableCollection<string> RemoteRouteKeySuggestions { get; }
    public ObservableCollection<string> FilteredRouteKeySuggestions { get; }
    public ObservableCollection<ClientUpdateHistoryView> UpdateHistoryEntries { get; }
    public ObservableCollection<SavedAccessKeyOption> SavedAccessKeyOptions { get; }
    public ObservableCollection<SavedProxyProfile> ProxyProfiles { get; }
    public ObservableCollection<ConnectedNodeView> Nodes { get; }
    public ObservableCollection<NetworkRouteView> NetworkRoutes { get; }
    public ObservableCollection<SessionView> Sessions { get; }
    public ObservableCollection<string> Logs { get; }

    /// <summary>
    /// ProxyPreview has no backing field, so it is re-announced whenever ServerUrl really changes.
    /// </summary>
    public string ServerUrl
    {
        get => _serverUrl;
        set
        {
            if (SetField(ref _serverUrl, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProxyPreview)));
            }
        }
    }

    /// <summary>
    /// A real change clears the status message, pushes the value into the key editors, re-matches
    /// the saved key selection and refreshes the key-related UI, in that order.
    /// </summary>
    public string AccessKey
    {
        get => _accessKey;
        set
        {
            if (SetField(ref _accessKey, value))
            {
                _accessKeyStatusMessage = null;
                SyncAccessKeyEditors();
                SyncSelectedSavedAccessKeyFromCurrentAccessKey();
                NotifyAccessKeyUi();
            }
        }
    }

    public string AppId
    {
        get => _appId;
        set => SetField(ref _appId, value);
    }

    public string NodeId
    {
        get => _nodeId;
        set => SetField(ref _nodeId, value);
    }

    public string NodeName
    {
        get => _nodeName;
        set
        {
            if (SetField(ref _nodeName, value))
            {
                NotifyNodeNameUi();
            }
        }
    }

    /// <summary>
    /// When _isUpdatingSavedAccessKeySelection is set or the selection is cleared, only the
    /// selector visibility is re-announced; otherwise the chosen key is loaded, its route profile
    /// applied and the settings saved.
    /// </summary>
    public SavedAccessKeyOption? SelectedSavedAccessKey
    {
        get => _selectedSavedAccessKey;
        set
        {
            if (!SetField(ref _selectedSavedAccessKey, value))
            {
                return;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SavedAccessKeySelectorVisibility)));
            if (_isUpdatingSavedAccessKeySelection || value is null)
            {
                return;
            }

            // The status message is written after this assignment because the AccessKey setter
            // resets it to null.
            AccessKey = value.AccessKey;
            ApplyRouteProfileForAccessKey(value.AccessKey);
            _accessKeyStatusMessage = "Loaded the selected saved access key into the field.";
            NotifyAccessKeyUi();
            SaveLocalSettings();
        }
    }

    public string ConnectionState
    {
        get => _connectionState;
        set => SetField(ref _connectionState, value);
    }

    /// <summary>
    /// Changing the mode also re-announces IsManualProxyMode and ProxyPreview, which are computed
    /// from it.
    /// </summary>
    public string ProxyMode
    {
        get => _proxyMode;
        set
        {
            if (SetField(ref _proxyMode, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsManualProxyMode)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProxyPreview)));
            }
        }
    }

    public bool UseDefaultProxyCredentials
    {
        get => _useDefaultProxyCredentials;
        set => SetField(ref _useDefaultProxyCredentials, value);
    }

    public string ProxyAddress
    {
        get => _proxyAddress;
        set
        {
            if (SetField(ref _proxyAddress, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProxyPreview)));
            }
        }
    }

    public string ProxyUsername
    {
        get => _proxyUsername;
        set => SetField(ref _proxyUsername, value);
    }

    public string ProxyPassword
    {
        get => _proxyPassword;
        set => SetField(ref _proxyPassword, value);
    }

    public string RouteCommandsText
    {
        get => _routeCommandsText;
        set => SetField(ref _routeCommandsText, value);
    }

    public string NewRouteDisplayName
    {
        get => _newRouteDisplayName;
        set => SetField(ref _newRouteDisplayName, value);
    }

    /// <summary>
    /// Leaving publish mode resets the target proxy choice, since that setting is hidden for
    /// listener routes; every mode-dependent hint, flag and suggestion source is then re-announced.
    /// </summary>
    public string NewRouteKind
    {
        get => _newRouteKind;
        set
        {
            if (SetField(ref _newRouteKind, value))
            {
                if (!IsPublishMode)
                {
                    NewRouteTargetProxyMode = "CurrentSettings";
                    NewRouteTargetProxyProfileName = string.Empty;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteHelpTitle)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteHelpText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewRouteEffectiveKey)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EffectiveRouteKeyHint)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EffectiveRouteKeySuggestions)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteKeyHint)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteRouteHint)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteTargetProxyHint)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteTargetProxyVisibility)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRouteKeyEnabled)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRemoteRouteKeyEnabled)));
                // The filter restarts from the key of the new mode, so switching from publish to
                // listen filters by NewRouteRemoteKey's current text.
                _routeKeyFilterText = NewRouteEffectiveKey ?? string.Empty;
                RefreshRouteSuggestions();
            }
        }
    }

    public string NewRouteTransport
    {
        get => _newRouteTransport;
        set
        {
            if (SetField(ref _newRouteTransport, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteHelpText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteCommandsHelp)));
            }
        }
    }

    /// <summary>
    /// Only in publish mode does editing this key drive autocomplete; in listen mode the value is
    /// stored without touching the filter.
    /// </summary>
    public string NewRouteKey
    {
        get => _newRouteKey;
        set
        {
            if (SetField(ref _newRouteKey, value) && IsPublishMode)
            {
                if (!_isUpdatingRouteKeyText)
                {
                    _routeKeyFilterText = value;
                }

                // NewRouteEffectiveKey mirrors this field in publish mode, so it is re-announced
                // here.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewRouteEffectiveKey)));
                if (!_isUpdatingRouteKeyText)
                {
                    UpdateFilteredRouteKeySuggestions(false);
                }
            }
        }
    }

    public string NewRouteHost
    {
        get => _newRouteHost;
        set => SetField(ref _newRouteHost, value);
    }

    public string NewRoutePort
    {
        get => _newRoutePort;
        set => SetField(ref _newRoutePort, value);
    }

    /// <summary>
    /// Counterpart of NewRouteKey: this key drives autocomplete only when the editor is not in
    /// publish mode.
    /// </summary>
    public string NewRouteRemoteKey
    {
        get => _newRouteRemoteKey;
        set
        {
            if (SetField(ref _newRouteRemoteKey, value) && !IsPublishMode)
            {
                if (!_isUpdatingRouteKeyText)
                {
                    _routeKeyFilterText = value;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewRouteEffectiveKey)));
                if (!_isUpdatingRouteKeyText)
                {
                    UpdateFilteredRouteKeySuggestions(false);
                }
            }
        }
    }

    /// <summary>
    /// One editor binds here; the getter and setter route to NewRouteKey in publish mode and to
    /// NewRouteRemoteKey otherwise, so the matching setter's autocomplete logic runs.
    /// </summary>
    public string NewRouteEffectiveKey
    {
        get => IsPublishMode ? NewRouteKey : NewRouteRemoteKey;
        set
        {
            if (IsPublishMode)
            {
                NewRouteKey = value;
            }
            else
            {
                NewRouteRemoteKey = value;
            }
        }
    }

    public string NewRouteNotes
    {
        get => _newRouteNotes;
        set => SetField(ref _newRouteNotes, value);
    }

    public bool NewRouteEnabled
    {
        get => _newRouteEnabled;
        set => SetField(ref _newRouteEnabled, value);
    }

    /// <summary>
    /// Manual mode and the target proxy hint depend on this value and are re-announced on change.
    /// </summary>
    public string NewRouteTargetProxyMode
    {
        get => _newRouteTargetProxyMode;
        set
        {
            if (SetField(ref _newRouteTargetProxyMode, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsManualRouteTargetProxyMode)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteTargetProxyHint)));
            }
        }
    }

    public string NewRouteTargetProxyProfileName
    {
        get => _newRouteTargetProxyProfileName;
        set => SetField(ref _newRouteTargetProxyProfileName, value);
    }

    /// <summary>
    /// The toggle button's text and enabled state depend on the selection and are re-announced with
    /// it.
    /// </summary>
    public LocalRouteEntry? SelectedRoute
    {
        get => _selectedRoute;
        set
        {
            if (SetField(ref _selectedRoute, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToggleRouteEnabledButtonText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsToggleRouteEnabledButtonEnabled)));
            }
        }
    }

    /// <summary>
    /// A new selection is copied into the proxy profile editor fields at once.
    /// </summary>
    public SavedProxyProfile? SelectedProxyProfile
    {
        get => _selectedProxyProfile;
        set
        {
            if (SetField(ref _selectedProxyProfile, value))
            {
                LoadSelectedProxyProfileIntoEditor();
            }
        }
    }

    public string NewProxyProfileName
    {
        get => _newProxyProfileName;
        set => SetField(ref _newProxyProfileName, value);
    }

    public string NewProxyProfileAddress
    {
        get => _newProxyProfileAddress;
        set => SetField(ref _newProxyProfileAddress, value);
    }

    public bool NewProxyProfileUseDefaultCredentials
    {
        get => _newProxyProfileUseDefaultCredentials;
        set => SetField(ref _newProxyProfileUseDefaultCredentials, value);
    }

    public string NewProxyProfileUsername
    {
        get => _newProxyProfileUsername;
        set => SetField(ref _newProxyProfileUsername, value);
    }

    public string NewProxyProfilePassword
    {
        get => _newProxyProfilePassword;
        set => SetField(ref _newProxyProfilePassword, value);
    }

    public SessionView? SelectedSession
    {
        get => _selectedSession;
        set => SetField(ref _selectedSession, value);
    }

    public string RouteHelpTitle => IsPublishMode ? "Publish mode" : "Listen mode";
    public string ClientVersionLabel => $"Client version {_agent.ClientVersion}";
    public bool IsServerUrlLocked => _isServerUrlLocked;
    /// <summary>
    /// Locking the server URL hides its editor entirely instead of making it read-only.
    /// </summary>
    public Visibility ServerUrlEditorVisibility => _isServerUrlLocked ? Visibility.Collapsed : Visibility.Visible;
    public string ServerUrlHint => _isServerUrlLocked
        ? "This address is embedded into the downloaded package and cannot be edited here."
        : "You can change this address only when the package does not ship with a fixed server URL.";
    public string RouteHelpText => IsPublishMode
        ? $"Publish local target: this CS can reach the real {SelectedTransportLabel} service and exposes it to other nodes by Route key."
        : $"Listen local port: this CS opens a local {SelectedTransportLabel} entrypoint for apps and forwards traffic to the published Route key.";
    public bool IsRouteKeyEnabled => IsPublishMode;
    public bool IsRemoteRouteKeyEnabled => !IsPublishMode;
    public bool IsManualRouteTargetProxyMode => string.Equals(NewRouteTargetProxyMode, "Manual", StringComparison.OrdinalIgnoreCase);
    public Visibility RouteTargetProxyVisibility => IsPublishMode ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Closing the popup also clears the picked suggestion; the visibility is re-announced on every
    /// assignment, even when the value is unchanged.
    /// </summary>
    public bool IsRouteKeySuggestionsPopupOpen
    {
        get => _isRouteKeySuggestionsPopupOpen;
        set
        {
            if (SetField(ref _isRouteKeySuggestionsPopupOpen, value) && !value)
            {
                RouteKeySuggestionSelectedIndex = -1;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteKeySuggestionsVisibility)));
        }
    }
    /// <summary>
    /// Changing the index re-announces the autocomplete state, as the selected, active and inline
    /// suggestions all read it.
    /// </summary>
    public int RouteKeySuggestionSelectedIndex
    {
        get => _routeKeySuggestionSelectedIndex;
        set
        {
            if (SetField(ref _routeKeySuggestionSelectedIndex, value))
            {
                NotifyRouteKeyAutocompleteStateChanged();
            }
        }
    }

    /// <summary>
    /// The toggle is saved at once and re-evaluated, so enabling it can start an update without
    /// waiting for the timer.
    /// </summary>
    public bool AutoUpdateClientEnabled
    {
        get => _autoUpdateClientEnabled;
        set
        {
            if (SetField(ref _autoUpdateClientEnabled, value))
            {
                SaveLocalSettings();
                EvaluateAutoClientUpdate(true);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientHint)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }
        }
    }

    /// <summary>
    /// In publish mode suggestions come from RouteKeySuggestions, otherwise from
    /// RemoteRouteKeySuggestions.
    /// </summary>
    public ObservableCollection<string> EffectiveRouteKeySuggestions => IsPublishMode ? RouteKeySuggestions : RemoteRouteKeySuggestions;
    /// <summary>
    /// The first filtered entry serves as the best match; with an empty list this is an empty
    /// string.
    /// </summary>
    public string BestMatchingRouteKeySuggestion => FilteredRouteKeySuggestions.FirstOrDefault() ?? string.Empty;
    /// <summary>
    /// With 3 filtered suggestions, index 3 or -1 yields an empty string and index 2 yields the
    /// last entry.
    /// </summary>
    public string SelectedRouteKeySuggestion
        => RouteKeySuggestionSelectedIndex < 0 || RouteKeySuggestionSelectedIndex >= FilteredRouteKeySuggestions.Count
            ? string.Empty
            : FilteredRouteKeySuggestions[RouteKeySuggestionSelectedIndex];
    /// <summary>
    /// A suggestion picked in the list wins; otherwise the best match is used.
    /// </summary>
    public string ActiveRouteKeySuggestion => string.IsNullOrWhiteSpace(SelectedRouteKeySuggestion)
        ? BestMatchingRouteKeySuggestion
        : SelectedRouteKeySuggestion;
    /// <summary>
    /// Prefix and suffix are only filled while an inline suggestion is shown; otherwise both are
    /// empty.
    /// </summary>
    public string RouteKeyInlineSuggestionPrefix => RouteKeyHasInlineSuggestion ? _routeKeyFilterText ?? string.Empty : string.Empty;
    /// <summary>
    /// The suffix is the active suggestion minus the typed length: typed "db" with suggestion
    /// "db-main" gives prefix "db" and suffix "-main".
    /// </summary>
    public string RouteKeyInlineSuggestionSuffix => !RouteKeyHasInlineSuggestion
        ? string.Empty
        : ActiveRouteKeySuggestion.Substring((_routeKeyFilterText ?? string.Empty).Length);
    public Visibility RouteKeyInlineSuggestionVisibility => RouteKeyHasInlineSuggestion ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The popup list shows only when it is open and has at least one filtered entry.
    /// </summary>
    public Visibility RouteKeySuggestionsVisibility => IsRouteKeySuggestionsPopupOpen && FilteredRouteKeySuggestions.Count > 0
        ? Visibility.Visible
        : Visibility.Collapsed;
    public string EffectiveRouteKeyHint => IsPublishMode
        ? "Unique published name. Suggestions are taken from listener route keys you already use."
        : "Published Route key to reach from this listener. Suggestions are taken from existing publish routes.";
    public string RouteKeyHint => IsPublishMode
        ? "Unique published name. Suggestions are taken from listener remote keys you already use."
        : "Optional for listener routes. If empty, the client generates a technical key automatically.";
    public string RemoteRouteHint => IsPublishMode
        ? "Not used in publish mode."
        : "Must match Route key of a published service. Suggestions are taken from existing publish routes.";
    /// <summary>
    /// Direct, CurrentSettings and System are matched without regard to case; any other value,
    /// including Manual, gets the manual profile text.
    /// </summary>
    public string RouteTargetProxyHint
    {
        get
        {
            if (!IsPublishMode)
            {
                return "Listener routes do not need outbound target proxy settings.";
            }

            if (string.Equals(NewRouteTargetProxyMode, "Direct", StringComparison.OrdinalIgnoreCase))
            {
                return "Connect the published target directly without using any outbound proxy.";
            }

            if (string.Equals(NewRouteTargetProxyMode, "CurrentSettings", StringComparison.OrdinalIgnoreCase))
            {
                return "Reuse the same proxy mode that this client uses to reach the configured AldaRio server.";
            }

            if (string.Equals(NewRouteTargetProxyMode, "System", StringComparison.OrdinalIgnoreCase))
            {
                return "Resolve the target through Windows system proxy settings for the published destination URL.";
            }

            return "Use a saved manual CONNECT proxy profile for this published target.";
        }
    }
    public string RouteEditorTitle => _isEditingRoute ? "Edit route" : "Add route";
    public string SaveRouteButtonText => _isEditingRoute ? "Save route" : "Add route";
    public Visibility CancelRouteEditVisibility => _isEditingRoute ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A null selection compares unequal to false, so the text reads "Disable selected route",
    /// while the button is disabled by IsToggleRouteEnabledButtonEnabled.
    /// </summary>
    public string ToggleRouteEnabledButtonText => SelectedRoute?.IsEnabled == false ? "Enable selected route" : "Disable selected route";
    public bool IsToggleRouteEnabledButtonEnabled => SelectedRoute is not null;
    /// <summary>
    /// Counts come from the collections as they stand when the summary is read.
    /// </summary>
    public string StatusSummary => $"Nodes: {Nodes.Count}  Routes: {NetworkRoutes.Count}  Sessions: {Sessions.Count}";
    /// <summary>
    /// Lines appear newest first, matching the insert order of the log handler.
    /// </summary>
    public string LogsText => string.Join(Environment.NewLine, Logs);
    public string ProxyPreview => BuildProxyPreview();
    public Visibility AccessKeyPasswordVisibility => _isAccessKeyRevealed ? Visibility.Collapsed : Visibility.Visible;
    public Visibility AccessKeyTextVisibility => _isAccessKeyRevealed ? Visibility.Visible : Visibility.Collapsed;
    public string AccessKeyRevealButtonText => _isAccessKeyRevealed ? "Hide" : "Show";
    /// <summary>
    /// True when any key is saved or a persisted valid key remains, even if the saved list is
    /// empty.
    /// </summary>
    public bool HasStoredAccessKey => _savedAccessKeys.Count > 0 || !string.IsNullOrWhiteSpace(_persistedValidAccessKey);
    /// <summary>
    /// A single saved key needs no selector, so it only appears with two or more options.
    /// </summary>
    public Visibility SavedAccessKeySelectorVisibility => SavedAccessKeyOptions.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Pasting is blocked during connecting or a client update, and the hint text follows the same
    /// flag.
    /// </summary>
    public bool CanPasteAccessKey => !_isConnecting && !_isUpdatingClient;
    public string PasteAccessKeyButtonHint => CanPasteAccessKey
        ? "Paste an access key from the clipboard into this field."
        : "Pasting is unavailable while the client is connecting or updating.";
}
