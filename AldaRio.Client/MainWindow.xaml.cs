/*
 * Code-behind for the client's main window, which is also the binding source for its XAML through
 * INotifyPropertyChanged. The constructor creates every bound collection and the four dispatcher
 * timers before InitializeComponent. It then wires the ProxyClientAgent events, queuing UI-facing
 * ones onto the dispatcher, sets up the tray and options, and loads saved settings. Last, it
 * starts the activation broker and a silent update check. Most property setters change their field
 * only when SetField reports a change, then raise PropertyChanged for the computed properties that
 * read it. In the route editor, NewRouteEffectiveKey forwards to NewRouteKey in publish mode and
 * to NewRouteRemoteKey otherwise, and whichever is active drives the suggestion filter.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using AldaRio.Shared;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using WinFormsApplication = System.Windows.Forms.Application;
using Binding = System.Windows.Data.Binding;
using Cursors = System.Windows.Input.Cursors;
using EventManager = System.Windows.EventManager;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;

namespace AldaRio.Client;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The two target modes a new public endpoint can use; the editor starts with the direct one in
    /// _newPublicEndpointTargetMode, and NewPublicEndpointSourceNodeKey's setter only re-checks the
    /// route key while in route mode.
    /// </summary>
    private const string PublicEndpointTargetModeDirect = "direct";
    private const string PublicEndpointTargetModeRoute = "route";
    private const string CompositeKeySeparator = "::";

    /// <summary>
    /// In the constructor, each agent event that touches window state is queued through
    /// Dispatcher.BeginInvoke. LogReceived is the exception and feeds _activityLog.Add directly.
    /// </summary>
    private readonly ProxyClientAgent _agent = new();
    private readonly ClientLocalSettingsStore _settingsStore = new();
    private readonly ClientUpdateSafetyStore _updateSafetyStore = new();
    private readonly ClientAccessPortalClient _accessPortalClient = new();
    private readonly ClientActivationBroker _activationBroker;
    private readonly ClientActivityLog _activityLog = new();
    private readonly System.Windows.Threading.DispatcherTimer _snapshotTimer;
    private readonly System.Windows.Threading.DispatcherTimer _activityLogTimer;
    /// <summary>
    /// Keys compare ignoring case, so app ids differing only in letter case share one binding.
    /// </summary>
    private readonly Dictionary<string, string> _appAccessKeyBindings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Route lists stored per profile key, case-insensitively; choosing a saved access key calls
    /// ApplyRouteProfileForAccessKey to switch which list applies.
    /// </summary>
    private readonly Dictionary<string, List<LocalRouteEntryState>> _routeProfiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _knownAppIds = new();
    private readonly List<string> _savedAccessKeys = new();
    /// <summary>
    /// Unlike the plain list _savedAccessKeys, this set treats keys that differ only in case as the
    /// same key.
    /// </summary>
    private readonly HashSet<string> _retiredAccessKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Forms.NotifyIcon _trayIcon = new();
    private readonly System.Windows.Forms.ContextMenuStrip _trayMenu = new();
    private System.Drawing.Icon? _brandTrayIcon;
    private readonly System.Windows.Threading.DispatcherTimer _clientUpdateTimer;
    private readonly EmbeddedClientDefaults _embeddedDefaults;
    private string _activeRouteProfileKey = string.Empty;
    /// <summary>
    /// Null means no status message is shown; every real change to AccessKey resets it to null.
    /// </summary>
    private string _accessKeyStatusMessage = null;
    private string _serverUrl = string.Empty;
    private string _accessKey = string.Empty;
    /// <summary>
    /// Declared nullable but starts as an empty string, so code reading it must handle both null
    /// and empty.
    /// </summary>
    private string? _nodeId = string.Empty;
    private string? _appId = string.Empty;
    /// <summary>
    /// Both the editable name and the last saved name start as the machine name, so the two begin
    /// equal.
    /// </summary>
    private string _nodeName = Environment.MachineName;
    private string _savedNodeName = Environment.MachineName;
    private string _lastEmail = string.Empty;
    private string _persistedValidAccessKey = string.Empty;
    private string _selectedLanguage = "en";
    private string _newRouteDisplayName = string.Empty;
    private string _newRouteKind = "Publish";
    private string _newRouteTransport = "Tcp";
    private string _newRouteKey = string.Empty;
    private string _newRouteHost = "127.0.0.1";
    private string _newRoutePort = string.Empty;
    private string _newRouteRemoteKey = string.Empty;
    private string _newRouteNotes = string.Empty;
    private bool _newRouteEnabled = true;
    private string _newRouteTargetProxyMode = "CurrentSettings";
    private string _newRouteTargetProxyProfileName = string.Empty;
    private bool _isRouteKeyEditorFocused;
    private bool _isRouteKeySuggestionsPopupOpen;
    /// <summary>
    /// -1 means no entry in the route key suggestion list is highlighted.
    /// </summary>
    private int _routeKeySuggestionSelectedIndex = -1;
    /// <summary>
    /// While true, the route key setters still store the value and raise NewRouteEffectiveKey. They
    /// do not overwrite _routeKeyFilterText or re-filter suggestions, so text set from code leaves
    /// the current filter alone.
    /// </summary>
    private bool _isUpdatingRouteKeyText;
    private bool _isCommittingRouteKeySuggestion;
    private bool _suppressRouteKeySuggestionsOnNextFocus;
    /// <summary>
    /// Text the route key suggestions are filtered by. It follows typing in whichever key field is
    /// active and is reset to the effective key when the route kind changes.
    /// </summary>
    private string _routeKeyFilterText = string.Empty;
    private string _tempOptionsPath = string.Empty;
    private string _updateInstallMode = "appData";
    private string _updateCustomDirectory = string.Empty;
    private bool _autoUpdateClientEnabled = false;
    private string _updateDownloadMode = "appData";
    private string _updateDownloadCustomDirectory = string.Empty;
    private string _dataStorageMode = "appData";
    private string _dataStorageCustomDirectory = string.Empty;
    private string _updateLaunchMode = "installedVersion";
    private string _initialExecutablePath = string.Empty;
    private string _initialWorkingDirectory = string.Empty;
    private bool _startWithWindowsMinimized = false;
    private string _autoUpdateTriggeredVersion = string.Empty;
    /// <summary>
    /// Null while no idle time is being tracked; paired with _localActiveSessionCount.
    /// </summary>
    private DateTimeOffset? _localSessionsIdleSinceUtc = null;
    private int _localActiveSessionCount = 0;
    private string _connectionState = "Disconnected";
    private string _proxyMode = "System";
    private string _systemProxySource = "Auto";
    private bool _useDefaultProxyCredentials = true;
    private string _proxyAddress = string.Empty;
    private string _proxyUsername = string.Empty;
    private string _proxyPassword = string.Empty;
    private string _newProxyProfileName = string.Empty;
    private string _newProxyProfileAddress = string.Empty;
    private bool _newProxyProfileUseDefaultCredentials = true;
    private string _newProxyProfileUsername = string.Empty;
    private string _newProxyProfilePassword = string.Empty;
    private string _routeCommandsText = string.Empty;
    private string _newPublicEndpointMode = "https";
    private string _newPublicEndpointSourceNodeKey = string.Empty;
    private string _newPublicEndpointTargetMode = PublicEndpointTargetModeDirect;
    private string _newPublicEndpointTargetRouteKey = string.Empty;
    private string _newPublicEndpointHostWildcard = string.Empty;
    private string _newPublicEndpointTcpHost = string.Empty;
    private string _newPublicEndpointHostLabel = string.Empty;
    private string _newPublicEndpointPublicHost = string.Empty;
    private string _newPublicEndpointPublicPort = string.Empty;
    private string _newPublicEndpointTargetScheme = "http";
    private string _newPublicEndpointTargetHost = "127.0.0.1";
    private string _newPublicEndpointTargetPort = "8080";
    private string _newPublicEndpointTargetPathPrefix = string.Empty;
    private string _newPublicEndpointTargetProxyMode = "CurrentSettings";
    private bool _newPublicEndpointEnabled = true;
    /// <summary>
    /// Null when the public endpoint editor is not editing an existing entry.
    /// </summary>
    private string _editingPublicEndpointId = null;
    private string _publicEndpointStatus = "Connect first to publish resources to the internet.";
    private ClientPublicEndpointPolicy _publicEndpointPolicy = null;
    private string _latestClientVersionId = string.Empty;
    private string _latestClientVersion = string.Empty;
    private string _clientUpdateStatus = "Checking latest client package...";
    private string _lastSeenAgreementRevisionId = string.Empty;
    private bool _lastSeenAgreementRequiresConfirmation = false;
    private PublicEndpointEntryView _selectedPublicEndpoint;
    private bool _isRestoringRoutesFromSnapshot;
    private bool _isEditingRoute;
    private bool _allowRealClose;
    private bool _trayHintShown;
    private bool _isServerUrlLocked;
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
    private NetworkRouteView? _selectedNetworkRoute;
    private SavedProxyProfile? _selectedProxyProfile;
    private SavedAccessKeyOption? _selectedSavedAccessKey;
    private SessionView? _selectedSession;
    private bool _writeActivityLog = true;
    /// <summary>
    /// -1 marks that no activity log revision has been rendered yet.
    /// </summary>
    private long _renderedLogRevision = -1;
    private string _logsText = string.Empty;
    private bool _showActivityLog = true;
    /// <summary>
    /// Cancellation source and task of the current automatic connect attempt; both stay null until
    /// one is started.
    /// </summary>
    private CancellationTokenSource? _autoConnectCts;
    private Task? _autoConnectTask;
    private bool _maintainConnectionRequested;
    private readonly System.Windows.Threading.DispatcherTimer _snapshotDisplayTimer;
    /// <summary>
    /// _displayedSnapshot and _pendingDisplaySnapshot pair with _snapshotDisplayTimer, which calls
    /// RefreshSnapshotDisplay every 250 ms.
    /// </summary>
    private SnapshotResponseMessage? _displayedSnapshot;
    private SnapshotResponseMessage? _pendingDisplaySnapshot;
    private RouteWizardDialog? _routeWizardDialog;

    /// <summary>
    /// runtimeInstanceId is handed to ClientActivationBroker together with
    /// HandleActivationRequestFromBrokerAsync, which handles requests the broker receives.
    /// </summary>
    public MainWindow(string runtimeInstanceId)
    {
        // The collections are created before InitializeComponent so that bindings resolved while
        // the XAML loads find real instances. The properties are get-only, so these instances stay
        // the same for the window's lifetime.
        Routes = new ObservableCollection<LocalRouteEntry>();
        RouteKeySuggestions = new ObservableCollection<string>();
        RemoteRouteKeySuggestions = new ObservableCollection<string>();
        FilteredRouteKeySuggestions = new ObservableCollection<string>();
        UpdateHistoryEntries = new ObservableCollection<ClientUpdateHistoryView>();
        SavedAccessKeyOptions = new ObservableCollection<SavedAccessKeyOption>();
        LanguageOptions = new ObservableCollection<LanguageOption>();
        ProxyModeOptions = new ObservableCollection<SelectionOption>();
        SystemProxySourceOptions = new ObservableCollection<SelectionOption>();
        RouteKindOptions = new ObservableCollection<SelectionOption>();
        TransportOptions = new ObservableCollection<SelectionOption>();
        TargetProxyModeOptions = new ObservableCollection<SelectionOption>();
        PublicEndpointModeOptions = new ObservableCollection<SelectionOption>();
        PublicEndpointSourceNodeOptions = new ObservableCollection<SelectionOption>();
        PublicEndpointTargetModeOptions = new ObservableCollection<SelectionOption>();
        PublicEndpointRouteKeyOptions = new ObservableCollection<SelectionOption>();
        PublicEndpointHostWildcardOptions = new ObservableCollection<SelectionOption>();
        PublicEndpointTcpHostOptions = new ObservableCollection<SelectionOption>();
        UpdateInstallModeOptions = new ObservableCollection<SelectionOption>();
        UpdateDownloadModeOptions = new ObservableCollection<SelectionOption>();
        DataStorageModeOptions = new ObservableCollection<SelectionOption>();
        UpdateLaunchModeOptions = new ObservableCollection<SelectionOption>();
        ProxyProfiles = new ObservableCollection<SavedProxyProfile>();
        Nodes = new ObservableCollection<ConnectedNodeView>();
        NetworkRoutes = new ObservableCollection<NetworkRouteView>();
        PublicEndpoints = new ObservableCollection<PublicEndpointEntryView>();
        Sessions = new ObservableCollection<SessionView>();
        // Background priority sits below input and rendering, so these 250 ms log and snapshot
        // refreshes wait behind user input and drawing.
        _activityLogTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _activityLogTimer.Tick += (_, _) => RefreshActivityLog();
        _snapshotDisplayTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _snapshotDisplayTimer.Tick += (_, _) => RefreshSnapshotDisplay();
        // The snapshot timer keeps the default dispatcher priority and ticks every 12 seconds; it
        // is only created here, not started.
        _snapshotTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(12)
        };
        _snapshotTimer.Tick += SnapshotTimer_Tick;

        // Update checks repeat every 10 minutes once started at the end of the constructor.
        _clientUpdateTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(10)
        };
        _clientUpdateTimer.Tick += ClientUpdateTimer_Tick;

        // Embedded defaults are read from the application base directory before the UI is built
        // and before settings load.
        _embeddedDefaults = EmbeddedClientDefaults.Load(AppContext.BaseDirectory);

        InitializeComponent();
        ApplyWindowIcon();
        // Log lines bypass the dispatcher and go straight into the activity log; _activityLogTimer
        // later renders them on the UI thread.
        _agent.LogReceived += _activityLog.Add;
        // BeginInvoke queues each handler to run later on the UI thread in posting order, so
        // window state and bound collections are only changed there.
        _agent.SnapshotUpdated += snapshot => Dispatcher.BeginInvoke(() => ApplySnapshot(snapshot));
        // The route handlers are async. The Task they return is discarded by the queued action, so
        // the dispatcher does not wait for their work to finish before running the next item.
        _agent.RouteDeleteRequested += message => Dispatcher.BeginInvoke(() => ApplyRouteDeleteCommandAsync(message));
        _agent.RouteSaveRequested += message => Dispatcher.BeginInvoke(() => ApplyRouteSaveCommandAsync(message));
        _agent.PublicEndpointAckReceived += message => Dispatcher.BeginInvoke(() => ApplyPublicEndpointAck(message));
        _agent.ConnectionStateChanged += state => Dispatcher.BeginInvoke(() => ApplyAgentConnectionState(state));
        // A single callback, not an event, so assigning it replaces any earlier handler for
        // agreement prompts.
        _agent.AgreementPromptRequestedAsync = ShowAgreementPromptAsync;
        InitializeTrayIcon();
        RefreshLanguageOptions();
        RefreshSelectionOptions();
        // Loaded fires only after the constructor returns and the window loads, so the settings
        // read by LoadInitialSettings below are already in place when MainWindow_Loaded runs.
        Loaded += MainWindow_Loaded;
        LoadInitialSettings();
        // The broker is built after settings load, which is why this readonly field is assigned
        // here and not in its declaration.
        _activationBroker = new ClientActivationBroker(runtimeInstanceId, HandleActivationRequestFromBrokerAsync);
        _activationBroker.Start();
        UpdateActivationBrokerState();
        RefreshUpdateHistory();
        _clientUpdateTimer.Start();
        // Fire-and-forget first update check; silent: true is passed for this startup run, and the
        // 10-minute timer handles later ones.
        _ = RefreshClientUpdateAvailabilityAsync(silent: true);
    }

    public ObservableCollection<LocalRouteEntry> Routes { get; }
    public ObservableCollection<string> RouteKeySuggestions { get; }
    public ObservableCollection<string> RemoteRouteKeySuggestions { get; }
    public ObservableCollection<string> FilteredRouteKeySuggestions { get; }
    public ObservableCollection<ClientUpdateHistoryView> UpdateHistoryEntries { get; }
    public ObservableCollection<SavedAccessKeyOption> SavedAccessKeyOptions { get; }
    public ObservableCollection<LanguageOption> LanguageOptions { get; }
    public ObservableCollection<SelectionOption> ProxyModeOptions { get; }
    public ObservableCollection<SelectionOption> SystemProxySourceOptions { get; }
    public ObservableCollection<SelectionOption> RouteKindOptions { get; }
    public ObservableCollection<SelectionOption> TransportOptions { get; }
    public ObservableCollection<SelectionOption> TargetProxyModeOptions { get; }
    public ObservableCollection<SelectionOption> PublicEndpointModeOptions { get; }
    public ObservableCollection<SelectionOption> PublicEndpointSourceNodeOptions { get; }
    public ObservableCollection<SelectionOption> PublicEndpointTargetModeOptions { get; }
    public ObservableCollection<SelectionOption> PublicEndpointRouteKeyOptions { get; }
    public ObservableCollection<SelectionOption> PublicEndpointHostWildcardOptions { get; }
    public ObservableCollection<SelectionOption> PublicEndpointTcpHostOptions { get; }
    public ObservableCollection<SelectionOption> UpdateInstallModeOptions { get; }
    public ObservableCollection<SelectionOption> UpdateDownloadModeOptions { get; }
    public ObservableCollection<SelectionOption> DataStorageModeOptions { get; }
    public ObservableCollection<SelectionOption> UpdateLaunchModeOptions { get; }
    public ObservableCollection<SavedProxyProfile> ProxyProfiles { get; }
    public ObservableCollection<ConnectedNodeView> Nodes { get; }
    public ObservableCollection<NetworkRouteView> NetworkRoutes { get; }
    public ObservableCollection<PublicEndpointEntryView> PublicEndpoints { get; }
    public ObservableCollection<SessionView> Sessions { get; }

    /// <summary>
    /// Besides its own change, ServerUrl also raises ProxyPreview and refreshes the about and
    /// action button states, since those read the URL.
    /// </summary>
    public string ServerUrl
    {
        get => _serverUrl;
        set
        {
            if (SetField(ref _serverUrl, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProxyPreview)));
                NotifyAboutUi();
                NotifyActionButtonsUi();
            }
        }
    }

    /// <summary>
    /// On a real change, AccessKey clears the status message first, then syncs the editors and the
    /// saved key selection, and then notifies. The UI therefore never shows a message left over
    /// from an older key.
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
                // Syncing the selection from here can set SelectedSavedAccessKey. Its setter
                // returns early while _isUpdatingSavedAccessKeySelection is true, so such a sync
                // does not loop back into AccessKey.
                SyncSelectedSavedAccessKeyFromCurrentAccessKey();
                NotifyAccessKeyUi();
                NotifyActionButtonsUi();
            }
        }
    }

    public string? AppId
    {
        get => _appId;
        set => SetField(ref _appId, value);
    }

    public string? NodeId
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
    /// The value is normalized before comparison, so input that normalizes to the current language
    /// causes no change, no ApplyLanguage call and no save.
    /// </summary>
    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            var normalizedLanguage = ClientLocalization.NormalizeLanguage(value);
            if (!SetField(ref _selectedLanguage, normalizedLanguage))
            {
                return;
            }

            ApplyLanguage(normalizedLanguage, persist: true);
        }
    }

    /// <summary>
    /// Choosing a saved key loads it into AccessKey, switches the route profile, sets a status
    /// message and saves settings.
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

            // Raised for every real change, including one made while syncing, because the
            // selector's visibility depends on the selection itself.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SavedAccessKeySelectorVisibility)));

            // A selection that comes from syncing, or a cleared (null) selection, stops here and
            // leaves AccessKey and the settings untouched.
            if (_isUpdatingSavedAccessKeySelection || value is null)
            {
                return;
            }

            // Order matters. Assigning AccessKey clears _accessKeyStatusMessage, so the message
            // two lines below must be set afterwards to stay visible. For example, picking a key
            // different from the current one ends with the "Loaded the selected saved access key"
            // text shown.
            AccessKey = value.AccessKey;
            ApplyRouteProfileForAccessKey(value.AccessKey);
            _accessKeyStatusMessage = T("Loaded the selected saved access key into the field.");
            NotifyAccessKeyUi();
            SaveLocalSettings();
        }
    }

    /// <summary>
    /// ConnectionStateDisplay is computed from this value, so it is raised by name alongside the
    /// field change.
    /// </summary>
    public string ConnectionState
    {
        get => _connectionState;
        set
        {
            if (SetField(ref _connectionState, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectionStateDisplay)));
                NotifyActionButtonsUi();
            }
        }
    }

    /// <summary>
    /// The manual/system flags and the preview are all derived from ProxyMode and are refreshed on
    /// every real change.
    /// </summary>
    public string ProxyMode
    {
        get => _proxyMode;
        set
        {
            if (SetField(ref _proxyMode, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsManualProxyMode)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSystemProxyMode)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProxyPreview)));
            }
        }
    }

    public string SystemProxySource
    {
        get => _systemProxySource;
        set
        {
            if (SetField(ref _systemProxySource, value))
            {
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
    /// Changing the kind changes which field NewRouteEffectiveKey reads, so every hint, suggestion
    /// and enabled-state property that depends on the kind is raised here.
    /// </summary>
    public string NewRouteKind
    {
        get => _newRouteKind;
        set
        {
            if (SetField(ref _newRouteKind, value))
            {
                // Only publish routes use a target proxy, so any other kind resets the mode to
                // CurrentSettings and clears the profile name. Those setters raise their own
                // notifications.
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
                // The filter restarts from the key of the newly active field. For example, going
                // from Publish with NewRouteKey "web" to another kind with an empty remote key
                // sets the filter to an empty string; null also becomes empty.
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
    /// The local key only drives the effective key and the suggestions in publish mode. In other
    /// modes the value is stored, with its own notification, and nothing else changes.
    /// </summary>
    public string NewRouteKey
    {
        get => _newRouteKey;
        set
        {
            if (SetField(ref _newRouteKey, value) && IsPublishMode)
            {
                // When text is set from code while _isUpdatingRouteKeyText is true, the existing
                // filter is kept and the suggestion list is not re-filtered.
                if (!_isUpdatingRouteKeyText)
                {
                    _routeKeyFilterText = value;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewRouteEffectiveKey)));
                if (!_isUpdatingRouteKeyText)
                {
                    // forceOpen: false filters while typing without forcing the popup open.
                    UpdateFilteredRouteKeySuggestions(forceOpen: false);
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
    /// Mirrors NewRouteKey for the other route kinds: the remote key only drives the filter and the
    /// effective key when not in publish mode.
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
                    UpdateFilteredRouteKeySuggestions(forceOpen: false);
                }
            }
        }
    }

    /// <summary>
    /// Gives bindings one field that follows the route kind, reading and writing NewRouteKey in
    /// publish mode and NewRouteRemoteKey otherwise. Writes always land in the active field, so its
    /// setter's filter logic runs.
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
    /// The manual-mode flag and the proxy hint depend on this mode, so both are raised on a real
    /// change.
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
    /// The toggle button's text and enabled state depend on the selected route, so both are raised
    /// when it changes.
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

    public NetworkRouteView? SelectedNetworkRoute
    {
        get => _selectedNetworkRoute;
        set
        {
            if (SetField(ref _selectedNetworkRoute, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanEditNetworkRoute)));
            }
        }
    }

    /// <summary>
    /// Computed from the selection; SelectedNetworkRoute's setter raises it, since it has no field
    /// of its own.
    /// </summary>
    public bool CanEditNetworkRoute => SelectedNetworkRoute is not null;

    public PublicEndpointEntryView? SelectedPublicEndpoint
    {
        get => _selectedPublicEndpoint;
        set
        {
            if (SetField(ref _selectedPublicEndpoint, value))
            {
                NotifyPublicEndpointUi();
            }
        }
    }

    /// <summary>
    /// The mode is normalized before comparison, so defaults are applied only on a real mode
    /// change. Choosing the same mode again leaves the other fields alone.
    /// </summary>
    public string NewPublicEndpointMode
    {
        get => _newPublicEndpointMode;
        set
        {
            var normalized = NormalizePublicEndpointMode(value);
            if (SetField(ref _newPublicEndpointMode, normalized))
            {
                ApplyPublicEndpointModeDefaults();
                NotifyPublicEndpointUi();
            }
        }
    }

    /// <summary>
    /// Null is stored as an empty string, so the checks below and any later reads see "" rather
    /// than null.
    /// </summary>
    public string NewPublicEndpointSourceNodeKey
    {
        get => _newPublicEndpointSourceNodeKey;
        set
        {
            if (SetField(ref _newPublicEndpointSourceNodeKey, value ?? string.Empty))
            {
                // In route target mode with a non-blank source, a route key that does not match
                // the new source is replaced by ChoosePublicEndpointRouteSelectionForSource. A
                // blank source or a matching key keeps the current route key unchanged.
                if (IsPublicEndpointRouteTargetMode &&
                    !string.IsNullOrWhiteSpace(_newPublicEndpointSourceNodeKey) &&
                    !PublicEndpointRouteSelectionMatchesSource(NewPublicEndpointTargetRouteKey, _newPublicEndpointSourceNodeKey))
                {
                    NewPublicEndpointTargetRouteKey = ChoosePublicEndpointRouteSelectionForSource();
                }

                NotifyPublicEndpointUi();
            }
        }
    }
}
