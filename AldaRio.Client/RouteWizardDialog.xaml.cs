/*
 * Runs a WPF wizard window that walks the user through creating, editing or deleting network
 * routes between connected nodes, then stores a RouteWizardResult and closes. The constructor
 * copies the route list and builds the node, proxy profile, edit and delete option lists. It then
 * picks the first selections and loads either the chosen edit route or the published-route
 * choices, and only after that calls InitializeComponent, which binds the window to itself. Each
 * bound property setter stores its value through SetField and then calls NotifyWizardStateChanged,
 * which re-raises change events for every derived visibility, label, hint and summary so the view
 * follows the current operation, direction and step. Next_Click moves through the steps and, on
 * the last one, checks the input in TryBuildRouteChanges, which turns it into publish and listen
 * LocalRouteEntry changes. While an edit route is being copied into the fields,
 * _isLoadingEditRoute holds back the published-route side effects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using AldaRio.Shared;

namespace AldaRio.Client;

public partial class RouteWizardDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Operation and direction codes are the values held in SelectedOperationCode and
    /// SelectedDirectionCode and the Code of the matching entries in OperationOptions and
    /// DirectionOptions; the Is* properties compare them ignoring case.
    /// </summary>
    private const string OperationCreate = "create";
    private const string OperationEdit = "edit";
    private const string OperationDelete = "delete";
    private const string DirectionFull = "full";
    private const string DirectionPublish = "publish";
    private const string DirectionListen = "listen";

    /// <summary>
    /// Copy of the routes passed to the constructor, made with ToList; the published-route filter
    /// and the edit and delete option builders all read this list, so later changes to the caller's
    /// collection are not seen.
    /// </summary>
    private readonly List<NetworkRouteView> _networkRoutes;
    /// <summary>
    /// True only inside LoadSelectedEditRouteIntoFields, so the route copying in
    /// SelectedPublishedRoute and the selection reset in RefreshPublishedRouteOptions do not
    /// overwrite values that are being loaded from an existing route.
    /// </summary>
    private bool _isLoadingEditRoute;
    /// <summary>
    /// Zero-based step index: 0 chooses the action, 1 chooses direction, edit route or delete
    /// route, 2 holds the endpoints and 3 the review; delete uses only steps 0 and 1.
    /// </summary>
    private int _currentStep;

    private RouteWizardNodeOption _selectedSourceNode;
    private RouteWizardNodeOption _selectedConsumerNode;
    private RouteWizardRouteOption _selectedPublishedRoute;
    private RouteWizardEditOption _selectedEditRoute;
    private RouteWizardDeleteOption _selectedDeleteRoute;
    /// <summary>
    /// Defaults are create with listen-only direction, the same pair that makes published routes
    /// selectable from the first screen.
    /// </summary>
    private string _selectedOperationCode = OperationCreate;
    private string _selectedDirectionCode = DirectionListen;
    private string _displayName = string.Empty;
    /// <summary>
    /// Transport and proxy mode are kept as enum member names so Enum.TryParse can read them back;
    /// text that does not parse falls back to Tcp and CurrentSettings where it is used.
    /// </summary>
    private string _selectedTransportCode = nameof(TransportKind.Tcp);
    private string _routeKey = string.Empty;
    private string _remoteRouteKey = string.Empty;
    /// <summary>
    /// Loopback default for both endpoints; edit loading also falls back to it when a stored
    /// endpoint has no host part.
    /// </summary>
    private string _localHost = "127.0.0.1";
    private string _localPort = string.Empty;
    private string _consumerLocalHost = "127.0.0.1";
    private string _consumerLocalPort = string.Empty;
    private string _selectedTargetProxyModeCode = nameof(RouteTargetProxyMode.CurrentSettings);
    private string _selectedProxyProfileName = string.Empty;
    private string _notes = string.Empty;

    public RouteWizardDialog(
        string currentNodeId,
        string currentNodeName,
        IReadOnlyCollection<ConnectedNodeView> nodes,
        IReadOnlyCollection<NetworkRouteView> networkRoutes,
        IReadOnlyCollection<SavedProxyProfile> proxyProfiles,
        NetworkRouteView? initiallySelectedRoute = null,
        RouteWizardAction initialAction = RouteWizardAction.Create)
    {
        // A null id becomes empty and surrounding whitespace is trimmed; a blank name falls back
        // to that id.
        CurrentNodeId = currentNodeId?.Trim() ?? string.Empty;
        CurrentNodeName = string.IsNullOrWhiteSpace(currentNodeName)
            ? CurrentNodeId
            : currentNodeName.Trim();
        _networkRoutes = networkRoutes.ToList();

        OperationOptions = new ObservableCollection<SelectionOption>();
        DirectionOptions = new ObservableCollection<SelectionOption>();
        TransportOptions = new ObservableCollection<SelectionOption>();
        TargetProxyModeOptions = new ObservableCollection<SelectionOption>();
        ProxyProfileOptions = new ObservableCollection<SelectionOption>();
        NodeOptions = new ObservableCollection<RouteWizardNodeOption>();
        PublishedRouteOptions = new ObservableCollection<RouteWizardRouteOption>();
        EditRouteOptions = new ObservableCollection<RouteWizardEditOption>();
        DeleteRouteOptions = new ObservableCollection<RouteWizardDeleteOption>();

        // BuildNodeOptions removes duplicate ids and sorts the current node first, which the
        // consumer default below depends on.
        foreach (var node in BuildNodeOptions(CurrentNodeId, CurrentNodeName, nodes))
        {
            NodeOptions.Add(node);
        }

        // Profiles are sorted by name ignoring case; blank names are skipped and the trimmed name
        // serves as both code and display text.
        foreach (var profile in proxyProfiles.OrderBy(static profile => profile.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(profile.Name))
            {
                ProxyProfileOptions.Add(new SelectionOption(profile.Name.Trim(), profile.Name.Trim()));
            }
        }

        // Edit and delete options are built once from the copied routes; nothing else in the
        // window adds to these lists.
        foreach (var option in BuildEditRouteOptions(_networkRoutes))
        {
            EditRouteOptions.Add(option);
        }

        foreach (var option in BuildDeleteRouteOptions(_networkRoutes))
        {
            DeleteRouteOptions.Add(option);
        }

        // Fills the operation, direction, transport and proxy-mode lists before
        // InitializeComponent, so the bound lists already hold their items when the view binds.
        RefreshLocalizedOptions();

        // The backing fields are set directly so no setter side effects run yet. With nodes A
        // (current), B and C, the source is A and the consumer is B, the first node that is not
        // current; with A alone, both are A.
        _selectedOperationCode = ToOperationCode(initialAction);
        _selectedSourceNode = FindNodeOption(CurrentNodeId) ?? NodeOptions.FirstOrDefault();
        _selectedConsumerNode = NodeOptions.FirstOrDefault(node => !string.Equals(node.NodeId, CurrentNodeId, StringComparison.OrdinalIgnoreCase))
            ?? _selectedSourceNode
            ?? NodeOptions.FirstOrDefault();

        // With an initial route, picks the first option holding a route equal to it under
        // SameNetworkRoute, or else the first option; the result is null when the list is empty.
        // The same rule applies to the delete option below.
        _selectedEditRoute = initiallySelectedRoute is null
            ? EditRouteOptions.FirstOrDefault()
            : EditRouteOptions.FirstOrDefault(option => option.Routes.Any(route => SameNetworkRoute(route, initiallySelectedRoute)))
                ?? EditRouteOptions.FirstOrDefault();
        _selectedDeleteRoute = initiallySelectedRoute is null
            ? DeleteRouteOptions.FirstOrDefault()
            : DeleteRouteOptions.FirstOrDefault(option => option.Routes.Any(route => SameNetworkRoute(route, initiallySelectedRoute)))
                ?? DeleteRouteOptions.FirstOrDefault();
        // Edit mode copies the chosen route into the form fields; other modes build the
        // published-route choices. Both paths go through property setters, which raise
        // PropertyChanged before any view has subscribed.
        if (IsEditOperation)
        {
            LoadSelectedEditRouteIntoFields();
        }
        else
        {
            RefreshPublishedRouteOptions();
        }

        // The window is its own DataContext; the final notify pushes every derived property to the
        // freshly bound view.
        InitializeComponent();
        DataContext = this;
        ClientUiLocalizer.Apply(this);
        NotifyWizardStateChanged();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string CurrentNodeId { get; }

    public string CurrentNodeName { get; }

    /// <summary>
    /// Stays null until Next_Click finishes a delete, edit or create, and Cancel_Click sets it back
    /// to null; a window closed any other way keeps whatever was last set.
    /// </summary>
    public RouteWizardResult? Result { get; private set; }

    public ObservableCollection<SelectionOption> OperationOptions { get; }

    public ObservableCollection<SelectionOption> DirectionOptions { get; }

    public ObservableCollection<SelectionOption> TransportOptions { get; }

    public ObservableCollection<SelectionOption> TargetProxyModeOptions { get; }

    public ObservableCollection<SelectionOption> ProxyProfileOptions { get; }

    public ObservableCollection<RouteWizardNodeOption> NodeOptions { get; }

    public ObservableCollection<RouteWizardRouteOption> PublishedRouteOptions { get; }

    public ObservableCollection<RouteWizardEditOption> EditRouteOptions { get; }

    public ObservableCollection<RouteWizardDeleteOption> DeleteRouteOptions { get; }

    /// <summary>
    /// Any change of operation restarts at step 0. Edit picks the first edit option if none is
    /// chosen and loads it into the fields; create and delete rebuild the published-route choices,
    /// which for delete just clears them.
    /// </summary>
    public string SelectedOperationCode
    {
        get => _selectedOperationCode;
        set
        {
            if (SetField(ref _selectedOperationCode, value))
            {
                _currentStep = 0;
                if (IsEditOperation)
                {
                    SelectedEditRoute ??= EditRouteOptions.FirstOrDefault();
                    LoadSelectedEditRouteIntoFields();
                }
                else
                {
                    RefreshPublishedRouteOptions();
                }

                NotifyWizardStateChanged();
            }
        }
    }

    /// <summary>
    /// Published-route choices exist only for create with listen direction, so a direction change
    /// rebuilds them; during edit loading the rebuild clears the list but leaves
    /// SelectedPublishedRoute as it was.
    /// </summary>
    public string SelectedDirectionCode
    {
        get => _selectedDirectionCode;
        set
        {
            if (SetField(ref _selectedDirectionCode, value))
            {
                RefreshPublishedRouteOptions();
                NotifyWizardStateChanged();
            }
        }
    }

    /// <summary>
    /// The source node limits which published routes are offered when creating a listener, so the
    /// list is rebuilt on every change.
    /// </summary>
    public RouteWizardNodeOption? SelectedSourceNode
    {
        get => _selectedSourceNode;
        set
        {
            if (SetField(ref _selectedSourceNode, value))
            {
                RefreshPublishedRouteOptions();
                NotifyWizardStateChanged();
            }
        }
    }

    public RouteWizardNodeOption? SelectedConsumerNode
    {
        get => _selectedConsumerNode;
        set
        {
            if (SetField(ref _selectedConsumerNode, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    /// <summary>
    /// In listen mode, outside edit loading, choosing a published route copies its effective key
    /// and transport into the form and fills DisplayName only when it is blank, so a name the user
    /// typed stays. RefreshPublishedRouteOptions picks the first entry itself, so this copy also
    /// happens without user action.
    /// </summary>
    public RouteWizardRouteOption? SelectedPublishedRoute
    {
        get => _selectedPublishedRoute;
        set
        {
            if (SetField(ref _selectedPublishedRoute, value))
            {
                if (!_isLoadingEditRoute && value is not null && IsListenDirection)
                {
                    RemoteRouteKey = value.Route.EffectiveRouteKey;
                    SelectedTransportCode = value.Route.Transport;
                    if (string.IsNullOrWhiteSpace(DisplayName))
                    {
                        DisplayName = string.IsNullOrWhiteSpace(value.Route.DisplayName)
                            ? value.Route.EffectiveRouteKey
                            : value.Route.DisplayName;
                    }
                }

                NotifyWizardStateChanged();
            }
        }
    }

    /// <summary>
    /// Choosing another edit option reloads every form field from it; outside edit mode
    /// LoadSelectedEditRouteIntoFields returns at once.
    /// </summary>
    public RouteWizardEditOption? SelectedEditRoute
    {
        get => _selectedEditRoute;
        set
        {
            if (SetField(ref _selectedEditRoute, value))
            {
                LoadSelectedEditRouteIntoFields();
                NotifyWizardStateChanged();
            }
        }
    }

    public RouteWizardDeleteOption? SelectedDeleteRoute
    {
        get => _selectedDeleteRoute;
        set
        {
            if (SetField(ref _selectedDeleteRoute, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    /// <summary>
    /// This and the following text properties only store the value and refresh derived state;
    /// trimming, parsing and range checks wait until TryBuildRouteChanges runs on the last step.
    /// </summary>
    public string DisplayName
    {
        get => _displayName;
        set
        {
            if (SetField(ref _displayName, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    public string SelectedTransportCode
    {
        get => _selectedTransportCode;
        set
        {
            if (SetField(ref _selectedTransportCode, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    public string RouteKey
    {
        get => _routeKey;
        set
        {
            if (SetField(ref _routeKey, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    public string RemoteRouteKey
    {
        get => _remoteRouteKey;
        set
        {
            if (SetField(ref _remoteRouteKey, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    public string LocalHost
    {
        get => _localHost;
        set
        {
            if (SetField(ref _localHost, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    public string LocalPort
    {
        get => _localPort;
        set
        {
            if (SetField(ref _localPort, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    public string ConsumerLocalHost
    {
        get => _consumerLocalHost;
        set
        {
            if (SetField(ref _consumerLocalHost, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    public string ConsumerLocalPort
    {
        get => _consumerLocalPort;
        set
        {
            if (SetField(ref _consumerLocalPort, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    public string SelectedTargetProxyModeCode
    {
        get => _selectedTargetProxyModeCode;
        set
        {
            if (SetField(ref _selectedTargetProxyModeCode, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    public string SelectedProxyProfileName
    {
        get => _selectedProxyProfileName;
        set
        {
            if (SetField(ref _selectedProxyProfileName, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    public string Notes
    {
        get => _notes;
        set
        {
            if (SetField(ref _notes, value))
            {
                NotifyWizardStateChanged();
            }
        }
    }

    /// <summary>
    /// For any operation and step exactly one step panel is visible: step 1 depends on the
    /// operation, while steps 2 and 3 belong to create and edit only, so delete never shows them.
    /// </summary>
    public Visibility ActionStepVisibility => _currentStep == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DirectionStepVisibility => IsCreateOperation && _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EditStepVisibility => IsEditOperation && _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EndpointStepVisibility => IsCreateOrEditOperation && _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ReviewStepVisibility => IsCreateOrEditOperation && _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DeleteStepVisibility => IsDeleteOperation && _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Both published-route elements share one condition, create with listen direction, matching
    /// the only case in which RefreshPublishedRouteOptions fills the list.
    /// </summary>
    public Visibility ExistingPublishedRouteVisibility =>
        IsCreateOperation && IsListenDirection ? Visibility.Visible : Visibility.Collapsed;

    public Visibility PublishedRouteSelectorVisibility =>
        IsCreateOperation && IsListenDirection ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Shows the node area whenever at least one node picker applies in create or edit mode:
    /// publish shows only the source picker, listen only the consumer picker and full both.
    /// </summary>
    public Visibility EndpointNodeSelectionVisibility
    {
        get
        {
            if (IsCreateOrEditOperation && 
                (EndpointSourceNodeVisibility == Visibility.Visible || EndpointConsumerNodeVisibility == Visibility.Visible))
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }
    }

    public Visibility EndpointSourceNodeVisibility =>
        HasPublishedPart ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EndpointConsumerNodeVisibility =>
        IsListenDirection || IsFullRouteDirection ? Visibility.Visible : Visibility.Collapsed;

    public Visibility PublishKeyVisibility =>
        HasPublishedPart ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ListenKeyVisibility =>
        IsListenDirection ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ConsumerEndpointVisibility =>
        IsFullRouteDirection ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The profile picker appears only for a published part in Manual mode, the same case in which
    /// TryBuildRouteChanges requires a profile name.
    /// </summary>
    public Visibility ProxyProfileVisibility =>
        HasPublishedPart && string.Equals(SelectedTargetProxyModeCode, nameof(RouteTargetProxyMode.Manual), StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Shows a one-based count, for example step index 1 during delete gives "Step 2 of 2".
    /// </summary>
    public string StepText => ClientLocalization.Format("Step {0} of {1}", _currentStep + 1, TotalSteps);

    public string StepTitle =>
        _currentStep switch
        {
            0 => ClientLocalization.Translate("Choose action"),
            1 when IsDeleteOperation => ClientLocalization.Translate("Delete selected network route"),
            1 when IsEditOperation => ClientLocalization.Translate("Edit existing route"),
            1 => ClientLocalization.Translate("What to create"),
            2 => ClientLocalization.Translate("Route settings"),
            _ => ClientLocalization.Translate("Route summary"),
        };

    /// <summary>
    /// On the last step the button reads Delete, Save or Finish depending on the operation, and
    /// Next before that.
    /// </summary>
    public string NextButtonText =>
        IsLastStep
            ? IsDeleteOperation
                ? ClientLocalization.Translate("Delete")
                : IsEditOperation
                    ? ClientLocalization.Translate("Save")
                    : ClientLocalization.Translate("Finish")
            : ClientLocalization.Translate("Next");

    public bool CanGoBack => _currentStep > 0;

    public string OperationHint =>
        IsDeleteOperation
            ? ClientLocalization.Translate("Remove an existing network route or a complete route path found by key.")
            : IsEditOperation
                ? ClientLocalization.Translate("Edit an existing route part or a complete route path found by key.")
                : ClientLocalization.Translate("Configure one route part or a complete path between online nodes.");

    public string DirectionHint =>
        IsFullRouteDirection
            ? ClientLocalization.Translate("Create a complete path: choose the source node that reaches the service and the consumer node that opens the listener.")
            : IsPublishDirection
                ? ClientLocalization.Translate("Choose the source node that can reach the service and publish it by route key.")
                : ClientLocalization.Translate("Choose the source node with a published route, then choose the consumer node that should open the listener.");

    public string EndpointHint =>
        IsFullRouteDirection
            ? ClientLocalization.Translate("Enter the service endpoint reachable from the source node, then enter the listener endpoint on the consumer node.")
            : IsPublishDirection
                ? ClientLocalization.Translate("Enter the service endpoint reachable from the source node and publish it by route key.")
                : ClientLocalization.Translate("Enter the listener endpoint on the consumer node. Applications connect to it and traffic goes to the selected route key.");

    public string SourceNodeLabel => ClientLocalization.Translate("Source node");

    public string ConsumerNodeLabel => ClientLocalization.Translate("Consumer node");

    /// <summary>
    /// In listen-only mode LocalHost and LocalPort hold the consumer's listener; in publish and
    /// full modes they hold the service target on the source, and full mode adds ConsumerLocalHost
    /// and ConsumerLocalPort for the listener.
    /// </summary>
    public string PrimaryHostLabel =>
        IsListenDirection ? ClientLocalization.Translate("Consumer listen host") : ClientLocalization.Translate("Source target host");

    public string PrimaryPortLabel =>
        IsListenDirection ? ClientLocalization.Translate("Consumer listen port") : ClientLocalization.Translate("Source target port");

    /// <summary>
    /// Reads the list count only when notified; each caller of RefreshPublishedRouteOptions calls
    /// NotifyWizardStateChanged afterwards, which keeps this hint up to date.
    /// </summary>
    public string PublishedRouteHint =>
        PublishedRouteOptions.Count == 0
            ? ClientLocalization.Translate("No published routes are available for the selected online node.")
            : ClientLocalization.Translate("Choose a published route from an online node or enter a route key manually.");

    public string SelectedEditRouteSummary =>
        SelectedEditRoute?.FullDescription ?? ClientLocalization.Translate("Choose a route before finishing.");

    public string SelectedDeleteRouteSummary =>
        SelectedDeleteRoute?.FullDescription ?? ClientLocalization.Translate("Choose a route before finishing.");

    public string RouteSummary => BuildRouteSummary();

    /// <summary>
    /// Operation and direction codes are compared ignoring case, so "Edit" and "edit" are treated
    /// alike.
    /// </summary>
    private bool IsCreateOperation =>
        string.Equals(SelectedOperationCode, OperationCreate, StringComparison.OrdinalIgnoreCase);

    private bool IsEditOperation =>
        string.Equals(SelectedOperationCode, OperationEdit, StringComparison.OrdinalIgnoreCase);

    private bool IsDeleteOperation =>
        string.Equals(SelectedOperationCode, OperationDelete, StringComparison.OrdinalIgnoreCase);

    private bool IsCreateOrEditOperation => IsCreateOperation || IsEditOperation;

    private bool IsFullRouteDirection =>
        string.Equals(SelectedDirectionCode, DirectionFull, StringComparison.OrdinalIgnoreCase);

    private bool IsPublishDirection =>
        string.Equals(SelectedDirectionCode, DirectionPublish, StringComparison.OrdinalIgnoreCase);

    private bool IsListenDirection =>
        string.Equals(SelectedDirectionCode, DirectionListen, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for publish and full directions, the two that produce a Publish entry and need a source
    /// node and route key.
    /// </summary>
    private bool HasPublishedPart => IsPublishDirection || IsFullRouteDirection;

    /// <summary>
    /// Delete has two steps (action, route choice); create and edit have four (action, direction or
    /// edit choice, endpoints, review).
    /// </summary>
    private int TotalSteps => IsDeleteOperation ? 2 : 4;

    /// <summary>
    /// Uses &gt;= so an index past the end still counts as the last step.
    /// </summary>
    private bool IsLastStep => _currentStep >= TotalSteps - 1;

    /// <summary>
    /// Back only moves the index down and skips at 0; field values are kept, so going forward again
    /// shows the same input.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStep <= 0)
        {
            return;
        }

        _currentStep--;
        NotifyWizardStateChanged();
    }

    /// <summary>
    /// Before the last step only the edit route choice is checked; all other checks wait until the
    /// final TryBuildRouteChanges.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLastStep)
        {
            if (IsEditOperation && _currentStep == 1 && SelectedEditRoute is null)
            {
                MessageBox.Show(this, ClientLocalization.Translate("Choose a route to edit."), ClientLocalization.Translate("Route wizard validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _currentStep++;
            NotifyWizardStateChanged();
            return;
        }

        if (IsDeleteOperation)
        {
            if (SelectedDeleteRoute is null)
            {
                MessageBox.Show(this, ClientLocalization.Translate("Choose a route to delete."), ClientLocalization.Translate("Route wizard validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A delete result carries every route grouped under the chosen key, so a complete path
            // is removed in one action.
            Result = RouteWizardResult.Delete(SelectedDeleteRoute.Routes);
            Close();
            return;
        }

        // Create and edit share one validation and build path; on failure the window stays open
        // and shows the first error found.
        if (!TryBuildRouteChanges(out var changes, out var error))
        {
            MessageBox.Show(this, error, ClientLocalization.Translate("Route wizard validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Result = IsEditOperation
            ? RouteWizardResult.Edit(changes)
            : RouteWizardResult.Create(changes);
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = null;
        Close();
    }

    /// <summary>
    /// Checks in a fixed order (route key, primary endpoint, consumer endpoint for full, node
    /// choices, proxy profile), and the first failure sets error and returns false with changes
    /// null. On success it adds a Publish change for publish or full and a Listen change for listen
    /// or full, so full yields two changes, each tied to a node id and, in edit mode, to the
    /// original route.
    /// </summary>
    private bool TryBuildRouteChanges(out List<RouteWizardRouteChange> changes, out string error)
    {
        changes = null!;
        error = string.Empty;

        // Transport text that does not parse falls back to Tcp instead of failing validation.
        var transport = Enum.TryParse<TransportKind>(SelectedTransportCode, true, out var parsedTransport)
            ? parsedTransport
            : TransportKind.Tcp;
        // Publish and full use the key the source publishes under; listen-only uses the remote key
        // to connect to. For example, full with RouteKey " db " gives "db" as both the publish
        // RouteKey and the listener's RemoteRouteKey.
        var routeKey = HasPublishedPart ? RouteKey.Trim() : RemoteRouteKey.Trim();
        if (string.IsNullOrWhiteSpace(routeKey))
        {
            error = HasPublishedPart
                ? ClientLocalization.Translate("Route key is required for published services.")
                : ClientLocalization.Translate("Remote route key is required for listener routes.");
            return false;
        }

        // The primary endpoint is always checked, and its labels follow the direction so the
        // message names the field the user sees.
        if (!TryValidateEndpoint(LocalHost, LocalPort, PrimaryHostLabel, PrimaryPortLabel, out var primaryHost, out var primaryPort, out error))
        {
            return false;
        }

        var consumerHost = string.Empty;
        var consumerPort = 0;
        // The consumer endpoint is checked only in full mode; otherwise consumerHost stays empty
        // and consumerPort 0 and neither is used.
        if (IsFullRouteDirection && !TryValidateEndpoint(
            ConsumerLocalHost,
            ConsumerLocalPort,
            ClientLocalization.Translate("Consumer listen host"),
            ClientLocalization.Translate("Consumer listen port"),
            out consumerHost,
            out consumerPort,
            out error))
        {
            return false;
        }

        // Missing selections become empty ids, and each is rejected only when the direction needs
        // that node.
        var sourceNodeId = SelectedSourceNode?.NodeId?.Trim() ?? string.Empty;
        var consumerNodeId = SelectedConsumerNode?.NodeId?.Trim() ?? string.Empty;
        if (HasPublishedPart && string.IsNullOrWhiteSpace(sourceNodeId))
        {
            error = ClientLocalization.Translate("Choose a source node.");
            return false;
        }

        if ((IsListenDirection || IsFullRouteDirection) && string.IsNullOrWhiteSpace(consumerNodeId))
        {
            error = ClientLocalization.Translate("Choose a consumer node.");
            return false;
        }

        // Proxy text that does not parse becomes CurrentSettings; a Manual profile is required
        // only when a published part is built.
        var proxyMode = Enum.TryParse<RouteTargetProxyMode>(SelectedTargetProxyModeCode, true, out var parsedProxyMode)
            ? parsedProxyMode
            : RouteTargetProxyMode.CurrentSettings;
        if (HasPublishedPart && proxyMode == RouteTargetProxyMode.Manual && string.IsNullOrWhiteSpace(SelectedProxyProfileName))
        {
            error = ClientLocalization.Translate("Choose a saved manual target proxy profile for this published route.");
            return false;
        }

        // A blank display name falls back to the route key, so every built entry has a name.
        var displayName = string.IsNullOrWhiteSpace(DisplayName) ? routeKey : DisplayName.Trim();
        var notes = Notes?.Trim() ?? string.Empty;
        changes = new List<RouteWizardRouteChange>();

        // In edit mode the original parts from the chosen option go with each change; in create
        // mode they are null.
        var editPublishRoute = IsEditOperation ? SelectedEditRoute?.PublishRoute : null;
        var editListenRoute = IsEditOperation ? SelectedEditRoute?.ListenRoute : null;

        if (HasPublishedPart)
        {
            // The publish entry targets the primary endpoint, has no remote key, is enabled, and
            // keeps a profile name only in Manual mode.
            var publishRoute = new LocalRouteEntry
            {
                Kind = RouteKind.Publish,
                Transport = transport,
                DisplayName = displayName,
                RouteKey = routeKey,
                LocalHost = primaryHost,
                LocalPort = primaryPort,
                RemoteRouteKey = string.Empty,
                Notes = notes,
                IsEnabled = true,
                TargetProxyMode = proxyMode,
                TargetProxyProfileName = proxyMode == RouteTargetProxyMode.Manual
                    ? SelectedProxyProfileName.Trim()
                    : string.Empty
            };
            changes.Add(new RouteWizardRouteChange(sourceNodeId, publishRoute, editPublishRoute));
        }

        if (IsListenDirection || IsFullRouteDirection)
        {
            // When an edited listener stays on the same consumer node, its existing RouteKey is
            // kept; if the consumer moves to another node, or when creating, RouteKey starts
            // empty. For example, a listener on B edited with consumer B keeps its key, while
            // switching to C leaves it empty.
            var sameNodeEdit = IsEditOperation
                && editListenRoute is not null
                && string.Equals(editListenRoute.NodeId, consumerNodeId, StringComparison.OrdinalIgnoreCase);
            // The listener reaches the published service through RemoteRouteKey. In full mode it
            // takes the consumer endpoint and a name such as "db listener"; its proxy mode is
            // always CurrentSettings.
            var listenRoute = new LocalRouteEntry
            {
                Kind = RouteKind.Listen,
                Transport = transport,
                DisplayName = IsFullRouteDirection ? ClientLocalization.Format("{0} listener", displayName) : displayName,
                RouteKey = sameNodeEdit ? editListenRoute!.RouteKey : string.Empty,
                LocalHost = IsFullRouteDirection ? consumerHost : primaryHost,
                LocalPort = IsFullRouteDirection ? consumerPort : primaryPort,
                RemoteRouteKey = routeKey,
                Notes = notes,
                IsEnabled = true,
                TargetProxyMode = RouteTargetProxyMode.CurrentSettings,
                TargetProxyProfileName = string.Empty
            };
            changes.Add(new RouteWizardRouteChange(consumerNodeId, listenRoute, editListenRoute));
        }

        return true;
    }

    /// <summary>
    /// Host must not be blank and port must parse as an int from 1 to 65535. For example, "8080"
    /// gives 8080, while "0", "70000" or "abc" fail. On failure host stays empty but port may hold
    /// the parsed out-of-range value; callers ignore the outputs when false is returned.
    /// </summary>
    private static bool TryValidateEndpoint(
        string hostValue,
        string portValue,
        string hostLabel,
        string portLabel,
        out string host,
        out int port,
        out string error)
    {
        host = string.Empty;
        port = 0;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(hostValue))
        {
            error = ClientLocalization.Format("{0} is required.", hostLabel);
            return false;
        }

        if (!int.TryParse(portValue, out port) || port is < 1 or > 65535)
        {
            error = ClientLocalization.Format("{0} must be a number from 1 to 65535.", portLabel);
            return false;
        }

        host = hostValue.Trim();
        return true;
    }

    /// <summary>
    /// SyncOption adds a missing code or relabels an existing entry in place, so calling this again
    /// changes the text without replacing items bound by Code.
    /// </summary>
    private void RefreshLocalizedOptions()
    {
        SyncOption(OperationOptions, OperationCreate, ClientLocalization.Translate("Create route"));
        SyncOption(OperationOptions, OperationEdit, ClientLocalization.Translate("Edit route"));
        SyncOption(OperationOptions, OperationDelete, ClientLocalization.Translate("Delete route"));
        SyncOption(DirectionOptions, DirectionFull, ClientLocalization.Translate("Full path: source to consumer"));
        SyncOption(DirectionOptions, DirectionPublish, ClientLocalization.Translate("Only publish source"));
        SyncOption(DirectionOptions, DirectionListen, ClientLocalization.Translate("Only create listener"));
        SyncOption(TransportOptions, nameof(TransportKind.Tcp), ClientLocalization.TranslateTransport(TransportKind.Tcp));
        SyncOption(TransportOptions, nameof(TransportKind.Udp), ClientLocalization.TranslateTransport(TransportKind.Udp));
        SyncOption(TargetProxyModeOptions, nameof(RouteTargetProxyMode.CurrentSettings), ClientLocalization.TranslateTargetProxyMode(RouteTargetProxyMode.CurrentSettings));
        SyncOption(TargetProxyModeOptions, nameof(RouteTargetProxyMode.System), ClientLocalization.TranslateTargetProxyMode(RouteTargetProxyMode.System));
        SyncOption(TargetProxyModeOptions, nameof(RouteTargetProxyMode.Manual), ClientLocalization.TranslateTargetProxyMode(RouteTargetProxyMode.Manual));
        SyncOption(TargetProxyModeOptions, nameof(RouteTargetProxyMode.Direct), ClientLocalization.TranslateTargetProxyMode(RouteTargetProxyMode.Direct));
    }

    /// <summary>
    /// Fills the list only for create with listen direction: Publish-kind routes from the selected
    /// source node, or from all nodes when no source is set, sorted by effective key. It then
    /// selects the first entry, which through the setter copies its key and transport. Other modes
    /// clear the list and also reset the selection unless an edit route is loading.
    /// </summary>
    private void RefreshPublishedRouteOptions()
    {
        PublishedRouteOptions.Clear();
        if (!IsCreateOperation || !IsListenDirection)
        {
            if (!_isLoadingEditRoute)
            {
                SelectedPublishedRoute = null;
            }
            return;
        }

        var selectedNodeId = SelectedSourceNode?.NodeId;
        foreach (var route in _networkRoutes
            .Where(route => string.Equals(route.Kind, "Publish", StringComparison.OrdinalIgnoreCase))
            .Where(route => string.IsNullOrWhiteSpace(selectedNodeId) || string.Equals(route.NodeId, selectedNodeId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(route => route.EffectiveRouteKey, StringComparer.OrdinalIgnoreCase)
            .ToList())
        {
            PublishedRouteOptions.Add(new RouteWizardRouteOption(route));
        }

        SelectedPublishedRoute = PublishedRouteOptions.FirstOrDefault();
    }

    /// <summary>
    /// Copies the chosen edit option into the form. The flag is set inside try/finally so it is
    /// cleared even if a setter throws, and notification runs once it is cleared.
    /// </summary>
    private void LoadSelectedEditRouteIntoFields()
    {
        if (!IsEditOperation || SelectedEditRoute is null)
        {
            return;
        }

        _isLoadingEditRoute = true;
        try
        {
            var publishRoute = SelectedEditRoute.PublishRoute;
            var listenRoute = SelectedEditRoute.ListenRoute;

            // The direction is inferred from the parts present: publish and listen give full,
            // publish alone gives publish, and anything else gives listen.
            SelectedDirectionCode = publishRoute is not null && listenRoute is not null
                ? DirectionFull
                : publishRoute is not null
                    ? DirectionPublish
                    : DirectionListen;

            // Transport, name and notes come from the publish part when there is one, otherwise
            // from the listener.
            var referenceRoute = publishRoute ?? listenRoute;
            if (referenceRoute is not null)
            {
                SelectedTransportCode = referenceRoute.Transport;
                DisplayName = string.IsNullOrWhiteSpace(referenceRoute.DisplayName)
                    ? referenceRoute.EffectiveRouteKey
                    : referenceRoute.DisplayName;
                Notes = referenceRoute.Notes;
            }

            if (publishRoute is not null)
            {
                // A node that is missing from NodeOptions leaves the current selection unchanged.
                SelectedSourceNode = FindNodeOption(publishRoute.NodeId) ?? SelectedSourceNode;
                // The publish side loads the stored RouteKey, while the listener's remote key uses
                // EffectiveRouteKey.
                RouteKey = publishRoute.RouteKey;
                var (host, port) = ParseEndpoint(publishRoute.LocalEndpoint);
                LocalHost = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host;
                LocalPort = port?.ToString() ?? string.Empty;
                SelectedTargetProxyModeCode = string.IsNullOrWhiteSpace(publishRoute.TargetProxyMode)
                    ? nameof(RouteTargetProxyMode.CurrentSettings)
                    : publishRoute.TargetProxyMode;
                SelectedProxyProfileName = publishRoute.TargetProxyProfileName;
            }

            if (listenRoute is not null)
            {
                SelectedConsumerNode = FindNodeOption(listenRoute.NodeId) ?? SelectedConsumerNode;
                RemoteRouteKey = listenRoute.EffectiveRouteKey;
                // A listen-only route fills the primary endpoint fields; in a full path the
                // listener fills the consumer fields.
                if (publishRoute is null)
                {
                    var (host, port) = ParseEndpoint(listenRoute.LocalEndpoint);
                    LocalHost = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host;
                    LocalPort = port?.ToString() ?? string.Empty;
                }
                else
                {
                    var (host, port) = ParseEndpoint(listenRoute.LocalEndpoint);
                    ConsumerLocalHost = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host;
                    ConsumerLocalPort = port?.ToString() ?? string.Empty;
                }
            }

            // Listen-only routes clear the publish-side key and proxy fields so values from a
            // previously loaded route do not remain.
            if (publishRoute is null && listenRoute is not null)
            {
                RouteKey = string.Empty;
                SelectedTargetProxyModeCode = nameof(RouteTargetProxyMode.CurrentSettings);
                SelectedProxyProfileName = string.Empty;
            }
        }
        finally
        {
            _isLoadingEditRoute = false;
        }

        NotifyWizardStateChanged();
    }

    private string BuildRouteSummary()
    {
        if (IsDeleteOperation)
        {
            return SelectedDeleteRouteSummary;
        }

        if (IsEditOperation && _currentStep == 1)
        {
            return SelectedEditRouteSummary;
        }

        var routeKey = HasPublishedPart ? RouteKey.Trim() : RemoteRouteKey.Trim();
        var displayName = string.IsNullOrWhiteSpace(DisplayName) ? routeKey : DisplayName.Trim();
        var lines = new List<string>
        {
            ClientLocalization.Format("Action: {0}", IsEditOperation ? ClientLocalization.Translate("Edit route") : ClientLocalization.Translate("Create route")),
            ClientLocalization.Format("Route: {0}", displayName),
            ClientLocalization.Format("Route key: {0}", string.IsNullOrWhiteSpace(routeKey) ? ClientLocalization.Translate("not set") : routeKey),
            ClientLocalization.Format("Transport: {0}", ClientLocalization.TranslateTransportName(SelectedTransportCode))
        };

        if (HasPublishedPart)
        {
            lines.Add(ClientLocalization.Format("Source node: {0}", DescribeNode(SelectedSourceNode)));
            lines.Add(ClientLocalization.Format("Source publishes: {0} -> {1}:{2}", DescribeNode(SelectedSourceNode), EmptyAsPlaceholder(LocalHost), EmptyAsPlaceholder(LocalPort)));
            lines.Add(ClientLocalization.Format("Route proxy: {0}", DescribeProxy()));
        }

        if (IsListenDirection || IsFullRouteDirection)
        {
            // The listener endpoint comes from the consumer fields in full mode and from the
            // primary fields in listen-only mode, matching TryBuildRouteChanges.
            var listenHost = IsFullRouteDirection ? ConsumerLocalHost : LocalHost;
            var listenPort = IsFullRouteDirection ? ConsumerLocalPort : LocalPort;
            lines.Add(ClientLocalization.Format("Consumer node: {0}", DescribeNode(SelectedConsumerNode)));
            lines.Add(ClientLocalization.Format("Consumer listens: {0} -> {1}:{2}", DescribeNode(SelectedConsumerNode), EmptyAsPlaceholder(listenHost), EmptyAsPlaceholder(listenPort)));
        }

        // The chosen published route is listed only in create with listen direction, the only case
        // in which that list is used.
        if (IsListenDirection && SelectedPublishedRoute is not null && IsCreateOperation)
        {
            lines.Add(ClientLocalization.Format("Selected published route: {0}", SelectedPublishedRoute.DisplayName));
        }

        if (IsEditOperation && SelectedEditRoute is not null)
        {
            lines.Add(ClientLocalization.Translate("Original route:"));
            lines.Add(SelectedEditRoute.FullDescription);
        }

        if (!string.IsNullOrWhiteSpace(Notes))
        {
            lines.Add(ClientLocalization.Format("Notes: {0}", Notes.Trim()));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns the translated mode, and in Manual mode with a profile appends the trimmed profile
    /// name, for example the Manual label followed by ": Lab" for profile " Lab ".
    /// </summary>
    private string DescribeProxy()
    {
        var mode = Enum.TryParse<RouteTargetProxyMode>(SelectedTargetProxyModeCode, true, out var parsedMode)
            ? ClientLocalization.TranslateTargetProxyMode(parsedMode)
            : ClientLocalization.Translate("Current settings");

        if (string.Equals(SelectedTargetProxyModeCode, nameof(RouteTargetProxyMode.Manual), StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(SelectedProxyProfileName))
        {
            return $"{mode}: {SelectedProxyProfileName.Trim()}";
        }

        return mode;
    }

    /// <summary>
    /// Matches the trimmed id ignoring case; a blank id returns null without searching.
    /// </summary>
    private RouteWizardNodeOption? FindNodeOption(string nodeId)
    {
        return string.IsNullOrWhiteSpace(nodeId)
            ? null
            : NodeOptions.FirstOrDefault(node => string.Equals(node.NodeId, nodeId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private static string DescribeNode(RouteWizardNodeOption? node)
    {
        return node?.DisplayName ?? ClientLocalization.Translate("not set");
    }

    private static string EmptyAsPlaceholder(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? ClientLocalization.Translate("not set") : value.Trim();
    }

    private static (string? Host, int? Port) ParseEndpoint(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return (null, null);
        }

        var separatorIndex = endpoint.LastIndexOf(':');
        if (separatorIndex <= 0 || separatorIndex >= endpoint.Length - 1)
        {
            return (endpoint.Trim(), null);
        }

        var host = endpoint[..separatorIndex].Trim();
        var portText = endpoint[(separatorIndex + 1)..].Trim();
        return int.TryParse(portText, out var port)
            ? (host, port)
            : (host, null);
    }

    private static IReadOnlyList<RouteWizardNodeOption> BuildNodeOptions(
        string currentNodeId,
        string currentNodeName,
        IReadOnlyCollection<ConnectedNodeView> nodes)
    {
        var options = nodes
            .Where(node => !string.IsNullOrWhiteSpace(node.NodeId))
            .GroupBy(node => node.NodeId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => new RouteWizardNodeOption(group.First()))
            .ToList();

        if (!string.IsNullOrWhiteSpace(currentNodeId) && options.All(option => !string.Equals(option.NodeId, currentNodeId.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            options.Add(new RouteWizardNodeOption(new ConnectedNodeView
            {
                NodeId = currentNodeId.Trim(),
                NodeName = string.IsNullOrWhiteSpace(currentNodeName) ? currentNodeId.Trim() : currentNodeName.Trim(),
                ConnectedAtUtc = DateTimeOffset.UtcNow,
                AppCount = 1
            }));
        }

        return options
            .OrderBy(option => string.Equals(option.NodeId, currentNodeId?.Trim(), StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Groups routes by trimmed effective key, sorted by key. A group with both publish and listen
    /// routes gives one option for each publish and listener pair, so one publish route and two
    /// listeners make two options. Other groups give one option per route, in their input order.
    /// </summary>
    private static IReadOnlyList<RouteWizardEditOption> BuildEditRouteOptions(IEnumerable<NetworkRouteView> networkRoutes)
    {
        var options = new List<RouteWizardEditOption>();
        foreach (var group in networkRoutes
            .Where(route => !string.IsNullOrWhiteSpace(route.EffectiveRouteKey))
            .GroupBy(route => NormalizeRouteKey(route.EffectiveRouteKey), StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
        {
            var publishRoutes = group
                .Where(IsPublishRoute)
                .OrderBy(route => route.NodeId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(route => route.LocalEndpoint, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var listenRoutes = group
                .Where(route => !IsPublishRoute(route))
                .OrderBy(route => route.NodeId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(route => route.LocalEndpoint, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (publishRoutes.Count > 0 && listenRoutes.Count > 0)
            {
                foreach (var publishRoute in publishRoutes)
                {
                    foreach (var listenRoute in listenRoutes)
                    {
                        options.Add(new RouteWizardEditOption(group.Key, new[] { publishRoute, listenRoute }));
                    }
                }

                continue;
            }

            options.AddRange(group.Select(route => new RouteWizardEditOption(group.Key, new[] { route })));
        }

        return options;
    }

    /// <summary>
    /// Builds one option per key holding all of its routes, publish routes first and then by node
    /// and endpoint; options where IsCompletePath is true come first, then the rest sorted by key.
    /// </summary>
    private static IReadOnlyList<RouteWizardDeleteOption> BuildDeleteRouteOptions(IEnumerable<NetworkRouteView> networkRoutes)
    {
        return networkRoutes
            .Where(route => !string.IsNullOrWhiteSpace(route.EffectiveRouteKey))
            .GroupBy(route => NormalizeRouteKey(route.EffectiveRouteKey), StringComparer.OrdinalIgnoreCase)
            .Select(group => new RouteWizardDeleteOption(
                group.Key,
                group
                    .OrderBy(route => IsPublishRoute(route) ? 0 : 1)
                    .ThenBy(route => route.NodeId, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(route => route.LocalEndpoint, StringComparer.OrdinalIgnoreCase)
                    .ToList()))
            .OrderByDescending(option => option.IsCompletePath)
            .ThenBy(option => option.RouteKey, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string NormalizeRouteKey(string? routeKey)
    {
        return string.IsNullOrWhiteSpace(routeKey) ? string.Empty : routeKey.Trim();
    }

    /// <summary>
    /// Routes match by reference or when node, app, kind, transport, both keys and endpoint are
    /// equal ignoring case; display name and notes are not compared.
    /// </summary>
    private static bool SameNetworkRoute(NetworkRouteView left, NetworkRouteView right)
    {
        return ReferenceEquals(left, right)
            || (string.Equals(left.NodeId, right.NodeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.AppId, right.AppId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.Kind, right.Kind, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.Transport, right.Transport, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.RouteKey, right.RouteKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.RemoteRouteKey, right.RemoteRouteKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.LocalEndpoint, right.LocalEndpoint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Kind is compared as text, so any other value, including an empty one, counts as a listener
    /// when edit options are split.
    /// </summary>
    private static bool IsPublishRoute(NetworkRouteView route)
    {
        return string.Equals(route.Kind, "Publish", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any action other than Edit or Delete opens the wizard in create mode.
    /// </summary>
    private static string ToOperationCode(RouteWizardAction action)
    {
        return action switch
        {
            RouteWizardAction.Edit => OperationEdit,
            RouteWizardAction.Delete => OperationDelete,
            _ => OperationCreate
        };
    }

    /// <summary>
    /// Codes match ordinally and case-sensitively here, unlike the case-ignoring checks on the
    /// selected codes.
    /// </summary>
    private static void SyncOption(ObservableCollection<SelectionOption> options, string code, string displayName)
    {
        var option = options.FirstOrDefault(option => string.Equals(option.Code, code, StringComparison.Ordinal));
        if (option is null)
        {
            options.Add(new SelectionOption(code, displayName));
            return;
        }

        option.DisplayName = displayName;
    }

    /// <summary>
    /// Raises change events for every derived property in one pass; a new derived property must be
    /// added here, or the view will not refresh it.
    /// </summary>
    private void NotifyWizardStateChanged()
    {
        OnPropertyChanged(nameof(ActionStepVisibility));
        OnPropertyChanged(nameof(DirectionStepVisibility));
        OnPropertyChanged(nameof(EditStepVisibility));
        OnPropertyChanged(nameof(EndpointStepVisibility));
        OnPropertyChanged(nameof(ReviewStepVisibility));
        OnPropertyChanged(nameof(DeleteStepVisibility));
        OnPropertyChanged(nameof(ExistingPublishedRouteVisibility));
        OnPropertyChanged(nameof(PublishedRouteSelectorVisibility));
        OnPropertyChanged(nameof(EndpointNodeSelectionVisibility));
        OnPropertyChanged(nameof(EndpointSourceNodeVisibility));
        OnPropertyChanged(nameof(EndpointConsumerNodeVisibility));
        OnPropertyChanged(nameof(PublishKeyVisibility));
        OnPropertyChanged(nameof(ListenKeyVisibility));
        OnPropertyChanged(nameof(ConsumerEndpointVisibility));
        OnPropertyChanged(nameof(ProxyProfileVisibility));
        OnPropertyChanged(nameof(StepText));
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(NextButtonText));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(OperationHint));
        OnPropertyChanged(nameof(DirectionHint));
        OnPropertyChanged(nameof(EndpointHint));
        OnPropertyChanged(nameof(SourceNodeLabel));
        OnPropertyChanged(nameof(ConsumerNodeLabel));
        OnPropertyChanged(nameof(PrimaryHostLabel));
        OnPropertyChanged(nameof(PrimaryPortLabel));
        OnPropertyChanged(nameof(PublishedRouteHint));
        OnPropertyChanged(nameof(SelectedEditRouteSummary));
        OnPropertyChanged(nameof(SelectedDeleteRouteSummary));
        OnPropertyChanged(nameof(RouteSummary));
    }

    /// <summary>
    /// Returns false when the value is equal under default equality (strings by value), so the
    /// setters skip their side effects for an unchanged value.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
