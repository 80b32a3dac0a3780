/*
 * Exposes the main window's bindable state: the editor for a new public endpoint, proxy profiles,
 * route key autocomplete, update and storage policy, the access key display and the About text.
 * Most setters store the value through SetField and do follow-up work only when it returns true.
 * That work can be re-applying defaults, raising change events for dependent properties, saving
 * local settings or reapplying the Windows startup setting. Read-only properties are computed on
 * every read from these fields, from _agent's connection state and from flags such as
 * IsPublishMode. User-facing text goes through T or TF.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Diagnostics.CodeAnalysis;
using AldaRio.Shared;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Control = System.Windows.Controls.Control;

namespace AldaRio.Client;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The value is normalized before SetField, so the change check compares against the normalized
    /// form. ApplyPublicEndpointTargetModeDefaults runs before NotifyPublicEndpointUi, so the
    /// notification comes after any defaults it applies.
    /// </summary>
    public string NewPublicEndpointTargetMode
    {
        get => _newPublicEndpointTargetMode;
        set
        {
            var normalized = NormalizePublicEndpointTargetMode(value);
            if (SetField(ref _newPublicEndpointTargetMode, normalized))
            {
                ApplyPublicEndpointTargetModeDefaults();
                NotifyPublicEndpointUi();
            }
        }
    }

    /// <summary>
    /// Changing the route key re-applies route-key defaults before notifying. Among the endpoint
    /// text fields, only this one and the target mode run a defaults step.
    /// </summary>
    public string NewPublicEndpointTargetRouteKey
    {
        get => _newPublicEndpointTargetRouteKey;
        set
        {
            // A null assignment is stored as an empty string, so the getter does not return null
            // after a null set. The other endpoint text setters below follow the same rule.
            if (SetField(ref _newPublicEndpointTargetRouteKey, value ?? string.Empty))
            {
                ApplyPublicEndpointRouteKeyDefaults();
                NotifyPublicEndpointUi();
            }
        }
    }

    public string NewPublicEndpointHostWildcard
    {
        get => _newPublicEndpointHostWildcard;
        set
        {
            if (SetField(ref _newPublicEndpointHostWildcard, value ?? string.Empty))
            {
                NotifyPublicEndpointUi();
            }
        }
    }

    public string NewPublicEndpointTcpHost
    {
        get => _newPublicEndpointTcpHost;
        set
        {
            if (SetField(ref _newPublicEndpointTcpHost, value ?? string.Empty))
            {
                NotifyPublicEndpointUi();
            }
        }
    }

    public string NewPublicEndpointHostLabel
    {
        get => _newPublicEndpointHostLabel;
        set
        {
            if (SetField(ref _newPublicEndpointHostLabel, value ?? string.Empty))
            {
                NotifyPublicEndpointUi();
            }
        }
    }

    public string NewPublicEndpointPublicHost
    {
        get => _newPublicEndpointPublicHost;
        set
        {
            if (SetField(ref _newPublicEndpointPublicHost, value ?? string.Empty))
            {
                NotifyPublicEndpointUi();
            }
        }
    }

    public string NewPublicEndpointPublicPort
    {
        get => _newPublicEndpointPublicPort;
        set
        {
            if (SetField(ref _newPublicEndpointPublicPort, value ?? string.Empty))
            {
                NotifyPublicEndpointUi();
            }
        }
    }

    public string NewPublicEndpointTargetScheme
    {
        get => _newPublicEndpointTargetScheme;
        set
        {
            if (SetField(ref _newPublicEndpointTargetScheme, value ?? string.Empty))
            {
                NotifyPublicEndpointUi();
            }
        }
    }

    public string NewPublicEndpointTargetHost
    {
        get => _newPublicEndpointTargetHost;
        set
        {
            if (SetField(ref _newPublicEndpointTargetHost, value ?? string.Empty))
            {
                NotifyPublicEndpointUi();
            }
        }
    }

    public string NewPublicEndpointTargetPort
    {
        get => _newPublicEndpointTargetPort;
        set
        {
            if (SetField(ref _newPublicEndpointTargetPort, value ?? string.Empty))
            {
                NotifyPublicEndpointUi();
            }
        }
    }

    public string NewPublicEndpointTargetPathPrefix
    {
        get => _newPublicEndpointTargetPathPrefix;
        set
        {
            if (SetField(ref _newPublicEndpointTargetPathPrefix, value ?? string.Empty))
            {
                NotifyPublicEndpointUi();
            }
        }
    }

    public string NewPublicEndpointTargetProxyMode
    {
        get => _newPublicEndpointTargetProxyMode;
        set
        {
            // Unlike the other endpoint text fields, null falls back to "CurrentSettings" rather
            // than an empty string.
            if (SetField(ref _newPublicEndpointTargetProxyMode, value ?? "CurrentSettings"))
            {
                NotifyPublicEndpointUi();
            }
        }
    }

    /// <summary>
    /// The enabled flag raises only its own change event through SetField and does not call
    /// NotifyPublicEndpointUi.
    /// </summary>
    public bool NewPublicEndpointEnabled
    {
        get => _newPublicEndpointEnabled;
        set => SetField(ref _newPublicEndpointEnabled, value);
    }

    /// <summary>
    /// Editing needs only a selection, deleting needs a selection and a live connection, and saving
    /// needs only a connection.
    /// </summary>
    public bool CanEditPublicEndpoint => SelectedPublicEndpoint is not null;

    public bool CanDeletePublicEndpoint => SelectedPublicEndpoint is not null && _agent.IsConnected;

    public bool CanSavePublicEndpoint => _agent.IsConnected;

    /// <summary>
    /// The mode checks are case-insensitive. Any mode other than "tcp" or "tls-sni", including an
    /// empty one, counts as HTTP proxy mode in the property below.
    /// </summary>
    public bool IsPublicEndpointTcpMode => string.Equals(NewPublicEndpointMode, "tcp", StringComparison.OrdinalIgnoreCase);

    public bool IsPublicEndpointTlsSniMode => string.Equals(NewPublicEndpointMode, "tls-sni", StringComparison.OrdinalIgnoreCase);

    public bool IsPublicEndpointHttpProxyMode => !IsPublicEndpointTcpMode && !IsPublicEndpointTlsSniMode;

    /// <summary>
    /// Every non-TCP mode uses a wildcard address. For example, "TLS-SNI" gives TlsSni true,
    /// HttpProxy false, Wildcard true and PublicPortEnabled false.
    /// </summary>
    public bool IsPublicEndpointWildcardMode => !IsPublicEndpointTcpMode;

    /// <summary>
    /// Only TCP enables the public port. PublicEndpointPublicPortVisibility also shows the field in
    /// TLS/SNI mode, where it stays disabled.
    /// </summary>
    public bool IsPublicEndpointPublicPortEnabled => IsPublicEndpointTcpMode;

    public bool IsPublicEndpointDirectTargetMode => string.Equals(NewPublicEndpointTargetMode, PublicEndpointTargetModeDirect, StringComparison.OrdinalIgnoreCase);

    public bool IsPublicEndpointRouteTargetMode => string.Equals(NewPublicEndpointTargetMode, PublicEndpointTargetModeRoute, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both selection flags are constant false, so these selectors stay disabled in every mode.
    /// </summary>
    public bool IsPublicEndpointWildcardSelectionEnabled => false;

    public bool IsPublicEndpointTcpHostSelectionEnabled => false;

    /// <summary>
    /// TCP mode shows the resolved TCP host, and other modes show the wildcard resolved for the
    /// current mode. A blank result is replaced by the translated "Assigned by account domain".
    /// </summary>
    public string PublicEndpointAddressZoneDisplay
    {
        get
        {
            var value = IsPublicEndpointTcpMode
                ? ResolvePublicEndpointTcpHost()
                : ResolvePublicEndpointHostWildcardForMode(NewPublicEndpointMode);
            return !string.IsNullOrWhiteSpace(value) ? value : T("Assigned by account domain");
        }
    }

    public Visibility PublicEndpointWildcardAddressVisibility => IsPublicEndpointWildcardMode
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility PublicEndpointTcpAddressVisibility => IsPublicEndpointTcpMode
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility PublicEndpointPublicPortVisibility => IsPublicEndpointTcpMode || IsPublicEndpointTlsSniMode
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility PublicEndpointHttpTargetOptionsVisibility => IsPublicEndpointHttpProxyMode
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility PublicEndpointDirectTargetVisibility => IsPublicEndpointDirectTargetMode
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility PublicEndpointRouteTargetVisibility => IsPublicEndpointRouteTargetMode
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// The status is stored as an untranslated key and translated on each read.
    /// </summary>
    public string PublicEndpointStatus => T(_publicEndpointStatus);

    /// <summary>
    /// A blank _editingPublicEndpointId means a new publication is being created, so the button
    /// reads "Publish to internet".
    /// </summary>
    public string PublicEndpointSaveButtonText =>
        string.IsNullOrWhiteSpace(_editingPublicEndpointId)
            ? T("Publish to internet")
            : T("Save publication");

    public string PublicEndpointModeHint =>
            IsPublicEndpointTcpMode
                ? T("TCP publishes a configured public host with a free port from the dashboard ranges.")
                : IsPublicEndpointTlsSniMode
                    ? T("TLS/SNI publishes a hostname from a configured wildcard and forwards encrypted traffic by hostname.")
                    : T("HTTP and HTTPS publish a hostname from a configured wildcard and proxy requests to this client.");

    public string PublicEndpointAddressPreview => BuildPublicEndpointAddressPreview();

    /// <summary>
    /// The editor is reloaded only when the selection actually changes, so assigning the same
    /// profile again does not overwrite edits in progress.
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

    /// <summary>
    /// Selecting a session has no side effects beyond the change notification.
    /// </summary>
    public SessionView? SelectedSession
    {
        get => _selectedSession;
        set => SetField(ref _selectedSession, value);
    }

    public string RouteHelpTitle => IsPublishMode
        ? T("Publish mode")
        : T("Listen mode");

    public string CurrentRouteKeyTitle => T("Current Route Key");

    public string ProxyPreviewTitle => T("Proxy preview");

    public string ClientVersionLabel => TF("Client version {0}", _agent.ClientVersion);

    public string AboutSectionTitle => T("About");

    public string AboutProductLabel => T("Product");

    public string AboutProductName => "AldaRio.Client";

    public string AboutVersionLabel => T("Version");

    public string AboutVersion => _agent.ClientVersion;

    public string AboutDescriptionLabel => T("Description");

    public string AboutDescription => T("Secure private service access client.");

    public string AboutWebsiteLabel => T("Website");

    public string AboutWebsiteUrl => ResolveAboutWebsiteUrl();

    public string AboutAgreementLabel => T("Agreement");

    public string AboutTermsOfServiceUrl => ResolveAboutTermsOfServiceUrl();

    public Visibility AboutWebsiteVisibility =>
        !string.IsNullOrWhiteSpace(AboutWebsiteUrl) ? Visibility.Visible : Visibility.Collapsed;

    public Visibility AboutTermsVisibility =>
        !string.IsNullOrWhiteSpace(AboutTermsOfServiceUrl) ? Visibility.Visible : Visibility.Collapsed;

    public string OpenWebsiteButtonText => T("Open website");

    public string OpenAgreementButtonText => T("Open agreement");

    public bool IsServerUrlLocked => _isServerUrlLocked;

    /// <summary>
    /// A locked server URL hides the editor, and ServerUrlHint explains why.
    /// </summary>
    public Visibility ServerUrlEditorVisibility => _isServerUrlLocked
        ? Visibility.Collapsed
        : Visibility.Visible;

    public string ServerUrlHint => _isServerUrlLocked
        ? T("This address is embedded into the downloaded package and cannot be edited here.")
        : T("You can change this address only when the package does not ship with a fixed server URL.");

    public string RouteHelpText => ClientLocalization.FormatRouteHelp(IsPublishMode, SelectedTransportLabel);

    public bool IsRouteKeyEnabled => IsPublishMode;

    public bool IsRemoteRouteKeyEnabled => !IsPublishMode;

    /// <summary>
    /// The comparison with "Manual" ignores case.
    /// </summary>
    public bool IsManualRouteTargetProxyMode => string.Equals(NewRouteTargetProxyMode, "Manual", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Target proxy options apply only to publish routes, so listen mode collapses them.
    /// </summary>
    public Visibility RouteTargetProxyVisibility => !IsPublishMode ? Visibility.Collapsed : Visibility.Visible;

    public bool IsRouteKeySuggestionsPopupOpen
    {
        get => _isRouteKeySuggestionsPopupOpen;
        // Closing the popup resets the highlighted suggestion to -1, but only when the value
        // actually changed to false.
        set
        {
            if (SetField(ref _isRouteKeySuggestionsPopupOpen, value) && !value)
            {
                RouteKeySuggestionSelectedIndex = -1;
            }

            // This event is raised on every set, even an unchanged one, because the visibility
            // also depends on the current filtered suggestion count.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteKeySuggestionsVisibility)));
        }
    }

    public int RouteKeySuggestionSelectedIndex
    {
        get => _routeKeySuggestionSelectedIndex;
        set
        {
            // A changed highlight index refreshes the whole autocomplete state, since the
            // selected, active and inline suggestion properties all derive from it.
            if (SetField(ref _routeKeySuggestionSelectedIndex, value))
            {
                NotifyRouteKeyAutocompleteStateChanged();
            }
        }
    }

    public bool AutoUpdateClientEnabled
    {
        get => _autoUpdateClientEnabled;
        set
        {
            // The setting is saved first, and then the update check is re-evaluated with a forced
            // status refresh. After that, the hint and status events are raised so the view reads
            // their new values.
            if (SetField(ref _autoUpdateClientEnabled, value))
            {
                SaveLocalSettings();
                EvaluateAutoClientUpdate(forceStatusRefresh: true);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientHint)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }
        }
    }

    public bool StartWithWindowsMinimized
    {
        get => _startWithWindowsMinimized;
        set
        {
            // An unchanged value returns early, so no save or startup reapplication happens. On a
            // change, the setting is saved and the Windows startup setting is reapplied with
            // logging.
            if (!SetField(ref _startWithWindowsMinimized, value))
            {
                return;
            }

            SaveLocalSettings();
            ApplyWindowsStartupSetting(showLog: true);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartWithWindowsMinimizedHint)));
        }
    }

    public string UpdateInstallMode
    {
        get => _updateInstallMode;
        set
        {
            // UpdateInstallMode, UpdateDownloadMode and DataStorageMode all use
            // ClientUpdateInstallMode.Normalize, so they share one set of values. The hints below
            // match those values as "nearInitial", "custom" or anything else.
            var normalized = ClientUpdateInstallMode.Normalize(value);
            if (!SetField(ref _updateInstallMode, normalized))
            {
                return;
            }

            SaveLocalSettings();
            NotifyUpdatePolicyUi();
        }
    }

    public string UpdateCustomDirectory
    {
        get => _updateCustomDirectory;
        set
        {
            // Directory setters store null as empty and save only on a real change.
            if (!SetField(ref _updateCustomDirectory, value ?? string.Empty))
            {
                return;
            }

            SaveLocalSettings();
            NotifyUpdatePolicyUi();
        }
    }

    public string UpdateDownloadMode
    {
        get => _updateDownloadMode;
        set
        {
            var normalized = ClientUpdateInstallMode.Normalize(value);
            if (!SetField(ref _updateDownloadMode, normalized))
            {
                return;
            }

            SaveLocalSettings();
            NotifyUpdatePolicyUi();
        }
    }

    public string UpdateDownloadCustomDirectory
    {
        get => _updateDownloadCustomDirectory;
        set
        {
            if (!SetField(ref _updateDownloadCustomDirectory, value ?? string.Empty))
            {
                return;
            }

            SaveLocalSettings();
            NotifyUpdatePolicyUi();
        }
    }

    public string DataStorageMode
    {
        get => _dataStorageMode;
        set
        {
            var normalized = ClientUpdateInstallMode.Normalize(value);
            if (!SetField(ref _dataStorageMode, normalized))
            {
                return;
            }

            SaveLocalSettings();
            NotifyUpdatePolicyUi();
        }
    }

    public string DataStorageCustomDirectory
    {
        get => _dataStorageCustomDirectory;
        set
        {
            if (!SetField(ref _dataStorageCustomDirectory, value ?? string.Empty))
            {
                return;
            }

            SaveLocalSettings();
            NotifyUpdatePolicyUi();
        }
    }

    public string UpdateLaunchMode
    {
        get => _updateLaunchMode;
        set
        {
            // A launch mode change also reapplies the Windows startup setting, as
            // StartWithWindowsMinimized does, and then refreshes the update policy UI.
            var normalized = ClientUpdateLaunchMode.Normalize(value);
            if (!SetField(ref _updateLaunchMode, normalized))
            {
                return;
            }

            SaveLocalSettings();
            ApplyWindowsStartupSetting(showLog: true);
            NotifyUpdatePolicyUi();
        }
    }

    /// <summary>
    /// Publish mode suggests from RouteKeySuggestions, and listen mode suggests from
    /// RemoteRouteKeySuggestions.
    /// </summary>
    public ObservableCollection<string> EffectiveRouteKeySuggestions => IsPublishMode
        ? RouteKeySuggestions
        : RemoteRouteKeySuggestions;

    /// <summary>
    /// The best match is the first filtered suggestion, or an empty string when the filter leaves
    /// none.
    /// </summary>
    public string BestMatchingRouteKeySuggestion =>
        FilteredRouteKeySuggestions.FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// An index outside the filtered list, including the reset value -1, yields an empty string
    /// rather than throwing.
    /// </summary>
    public string SelectedRouteKeySuggestion =>
        RouteKeySuggestionSelectedIndex >= 0 && RouteKeySuggestionSelectedIndex < FilteredRouteKeySuggestions.Count
            ? FilteredRouteKeySuggestions[RouteKeySuggestionSelectedIndex]
            : string.Empty;

    /// <summary>
    /// An explicit keyboard selection wins, and otherwise the first filtered match is used.
    /// </summary>
    public string ActiveRouteKeySuggestion =>
        string.IsNullOrWhiteSpace(SelectedRouteKeySuggestion) ? BestMatchingRouteKeySuggestion : SelectedRouteKeySuggestion;

    public string RouteKeyInlineSuggestionPrefix =>
        RouteKeyHasInlineSuggestion ? _routeKeyFilterText ?? string.Empty : string.Empty;

    /// <summary>
    /// The suffix is the active suggestion after the typed text. For example, filter "ap" and
    /// active "api-gateway" give prefix "ap" and suffix "i-gateway". The slice is read only when
    /// RouteKeyHasInlineSuggestion is true, and it needs the active suggestion to be at least as
    /// long as the filter text, or the range throws.
    /// </summary>
    public string RouteKeyInlineSuggestionSuffix =>
        RouteKeyHasInlineSuggestion
            ? ActiveRouteKeySuggestion[(_routeKeyFilterText ?? string.Empty).Length..]
            : string.Empty;

    public Visibility RouteKeyInlineSuggestionVisibility =>
        RouteKeyHasInlineSuggestion
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The popup list is visible only while the popup is open and at least one suggestion passes
    /// the filter.
    /// </summary>
    public Visibility RouteKeySuggestionsVisibility =>
        IsRouteKeySuggestionsPopupOpen && FilteredRouteKeySuggestions.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string EffectiveRouteKeyHint => IsPublishMode
        ? T("Unique published name. Suggestions are taken from listener route keys you already use.")
        : T("Published Route key to reach from this listener. Suggestions are taken from existing publish routes.");

    public string RouteKeyHint => IsPublishMode
        ? T("Unique published name. Suggestions are taken from listener remote keys you already use.")
        : T("Optional for listener routes. If empty, the client generates a technical key automatically.");

    public string RemoteRouteHint => IsPublishMode
        ? T("Not used in publish mode.")
        : T("Must match Route key of a published service. Suggestions are taken from existing publish routes.");

    /// <summary>
    /// In publish mode, "Direct", "CurrentSettings" and "System" are matched case-insensitively.
    /// Any other value, including "Manual" or an empty string, gets the manual profile text.
    /// </summary>
    public string RouteTargetProxyHint => IsPublishMode
        ? string.Equals(NewRouteTargetProxyMode, "Direct", StringComparison.OrdinalIgnoreCase)
            ? T("Connect the published target directly without using any outbound proxy.")
            : string.Equals(NewRouteTargetProxyMode, "CurrentSettings", StringComparison.OrdinalIgnoreCase)
                ? T("Reuse the same proxy mode that this client uses to reach the configured AldaRio server.")
                : string.Equals(NewRouteTargetProxyMode, "System", StringComparison.OrdinalIgnoreCase)
                    ? T("Resolve the target through Windows system proxy settings for the published destination URL.")
                    : T("Use a saved manual CONNECT proxy profile for this published target.")
        : T("Listener routes do not need outbound target proxy settings.");

    /// <summary>
    /// These three properties all depend on _isEditingRoute, so they switch together between add
    /// and edit states.
    /// </summary>
    public string RouteEditorTitle => _isEditingRoute ? T("Edit route") : T("Add route");

    public string SaveRouteButtonText => _isEditingRoute ? T("Save route") : T("Add route");

    public Visibility CancelRouteEditVisibility => _isEditingRoute ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// When no route is selected, the null-conditional gives null, not false, so the text reads
    /// "Disable selected route". The next property disables the button in that case.
    /// </summary>
    public string ToggleRouteEnabledButtonText =>
        SelectedRoute?.IsEnabled == false ? T("Enable selected route") : T("Disable selected route");

    public bool IsToggleRouteEnabledButtonEnabled => SelectedRoute is not null;

    /// <summary>
    /// The counts are read from the collections at the moment of each read, so the summary stays
    /// current only when its change event is raised.
    /// </summary>
    public string StatusSummary => TF("Nodes: {0}  Routes: {1}  Sessions: {2}", Nodes.Count, NetworkRoutes.Count, Sessions.Count);

    public string LogsText => _logsText;

    public bool ShowActivityLog
    {
        get => _showActivityLog;
        set
        {
            // The visibility is updated before the setting is saved. WriteActivityLog below
            // likewise reconfigures logging before saving.
            if (SetField(ref _showActivityLog, value))
            {
                UpdateActivityLogVisibility();
                SaveLocalSettings();
            }
        }
    }

    public bool WriteActivityLog
    {
        get => _writeActivityLog;
        set
        {
            if (SetField(ref _writeActivityLog, value))
            {
                ConfigureActivityLog();
                SaveLocalSettings();
            }
        }
    }

    public string ProxyPreview => BuildProxyPreview();

    /// <summary>
    /// The two visibilities are complements, so exactly one of the masked box and the plain text
    /// box is shown at a time.
    /// </summary>
    public Visibility AccessKeyPasswordVisibility => _isAccessKeyRevealed
        ? Visibility.Collapsed
        : Visibility.Visible;

    public Visibility AccessKeyTextVisibility => _isAccessKeyRevealed
        ? Visibility.Visible
        : Visibility.Collapsed;

    public string AccessKeyRevealButtonText => _isAccessKeyRevealed
        ? T("Hide")
        : T("Show");

    /// <summary>
    /// A key counts as stored if any saved key exists or the persisted valid key is not blank.
    /// </summary>
    public bool HasStoredAccessKey => _savedAccessKeys.Count > 0 || !string.IsNullOrWhiteSpace(_persistedValidAccessKey);

    /// <summary>
    /// The selector appears only when more than one saved key is available.
    /// </summary>
    public Visibility SavedAccessKeySelectorVisibility => SavedAccessKeyOptions.Count > 1
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Pasting is blocked while a connection or a client update is in progress, and the hint text
    /// follows the same condition.
    /// </summary>
    public bool CanPasteAccessKey => !_isConnecting && !_isUpdatingClient;

    public string PasteAccessKeyButtonHint => CanPasteAccessKey
        ? T("Paste an access key from the clipboard into this field.")
        : T("Pasting is unavailable while the client is connecting or updating.");

    public string AccessKeyHint
    {
        get
        {
            // The hint has three levels of priority. A non-null translated status message wins,
            // then the multi-key prompt, and then the stored or not-stored explanation.
            var translatedStatus = TranslateUiStatus(_accessKeyStatusMessage);
            if (translatedStatus is not null)
            {
                return translatedStatus;
            }

            if (SavedAccessKeyOptions.Count > 1)
            {
                return T("Choose one of the saved access keys for this client copy or paste a new one before connecting.");
            }

            return HasStoredAccessKey
                ? T("Saved in AppData and shown here in masked form. After the next successful connection the stored key will be updated if needed.")
                : T("Stored in AppData after the first successful connection.");
        }
    }

    public Visibility NodeNameUpdateVisibility => HasPendingNodeNameUpdate
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// The update button needs a pending change and no connection or update in progress.
    /// </summary>
    public bool IsNodeNameUpdateEnabled => HasPendingNodeNameUpdate && !_isConnecting && !_isUpdatingClient;

    public string NodeNameUpdateHint => _agent.IsConnected
        ? T("Save the new node name and send it to the server immediately.")
        : T("Save the new node name locally. It will be used on the next connection.");

    /// <summary>
    /// Both names pass through NormalizeNodeNameValue and are then compared ordinally with case
    /// sensitivity. Differences that normalization removes do not count as pending.
    /// </summary>
    public bool HasPendingNodeNameUpdate =>
        !string.Equals(NormalizeNodeNameValue(_savedNodeName), NormalizeNodeNameValue(NodeName), StringComparison.Ordinal);

    public string SelectedLanguageHint => T("Used for the client interface only. You can change it at any time.");

    public string StartWithWindowsMinimizedHint => T("Adds a shortcut to the current user's Startup folder and starts this client hidden in the tray.");

    /// <summary>
    /// The "custom" checks here ignore case, while the switch arms in the hints below match exact
    /// strings.
    /// </summary>
    public bool IsCustomUpdateDirectoryEnabled =>
        string.Equals(UpdateInstallMode, "custom", StringComparison.OrdinalIgnoreCase);

    public bool IsCustomUpdateDownloadDirectoryEnabled =>
        string.Equals(UpdateDownloadMode, "custom", StringComparison.OrdinalIgnoreCase);

    public bool IsCustomDataStorageDirectoryEnabled =>
        string.Equals(DataStorageMode, "custom", StringComparison.OrdinalIgnoreCase);

    public string InitialExecutablePathDisplay =>
        !string.IsNullOrWhiteSpace(_initialExecutablePath)
            ? _initialExecutablePath
            : T("Unknown");

    /// <summary>
    /// A custom mode with a blank directory shows a prompt instead of a path. Any value that is
    /// neither "nearInitial" nor "custom" falls back to ClientLocalSettingsStore.AppsRoot, and
    /// custom paths are shown trimmed.
    /// </summary>
    public string UpdateInstallHint =>
        UpdateInstallMode switch
        {
            "nearInitial" => TF("New versions are installed under {0}", BuildNearInitialAppsRoot()),
            "custom" when !string.IsNullOrWhiteSpace(UpdateCustomDirectory) => TF("New versions are installed under {0}", UpdateCustomDirectory.Trim()),
            "custom" => T("Choose a custom directory where each version will be unpacked into its own subfolder."),
            _ => TF("New versions are installed under {0}", ClientLocalSettingsStore.AppsRoot)
        };

    /// <summary>
    /// This follows the same rules as UpdateInstallHint, with DownloadsRoot as the fallback root.
    /// </summary>
    public string UpdateDownloadHint =>
        UpdateDownloadMode switch
        {
            "nearInitial" => TF("Downloaded update archives are stored under {0}", BuildNearInitialDownloadsRoot()),
            "custom" when !string.IsNullOrWhiteSpace(UpdateDownloadCustomDirectory) => TF("Downloaded update archives are stored under {0}", UpdateDownloadCustomDirectory.Trim()),
            "custom" => T("Choose a custom directory for downloaded update zip archives."),
            _ => TF("Downloaded update archives are stored under {0}", ClientLocalSettingsStore.DownloadsRoot)
        };

    /// <summary>
    /// This follows the same rules again, with SharedRoot as the fallback for settings, state and
    /// logs.
    /// </summary>
    public string DataStorageHint =>
        DataStorageMode switch
        {
            "nearInitial" => TF("Settings, state and logs are stored under {0}", BuildNearInitialDataRoot()),
            "custom" when !string.IsNullOrWhiteSpace(DataStorageCustomDirectory) => TF("Settings, state and logs are stored under {0}", DataStorageCustomDirectory.Trim()),
            "custom" => T("Choose a custom directory for settings, state and logs."),
            _ => TF("Settings, state and logs are stored under {0}", ClientLocalSettingsStore.SharedRoot)
        };

    /// <summary>
    /// Only "initialBootstrapper", compared without regard to case, selects the bootstrapper text.
    /// Every other launch mode is described as starting directly from the installed version
    /// directory.
    /// </summary>
    public string UpdateLaunchHint =>
        string.Equals(UpdateLaunchMode, "initialBootstrapper", StringComparison.OrdinalIgnoreCase)
            ? T("The initial executable stays the entry point and redirects to the latest validated version. If the updated app is blocked three times, the initial executable continues locally.")
            : T("After a successful update, AldaRio starts directly from the installed version directory.");
}
