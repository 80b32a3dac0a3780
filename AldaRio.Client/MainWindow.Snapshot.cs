/*
 * Turns server snapshot messages into the window's bound collections of nodes, routes, public
 * endpoints and sessions. Each section is compared with the last displayed snapshot, kept in
 * _displayedSnapshot, and rebuilt only when it differs; sessions are diffed row by row so
 * selection survives. The file also tracks agreement revision changes and derives client-update
 * availability from snapshots while connected or from bootstrap polling while disconnected. It
 * reacts to agent connection-state strings by switching between the snapshot timer and the
 * client-update timer, and it drives the activity log view. Computed bindings are refreshed by
 * raising PropertyChanged by hand after state changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AldaRio.Shared;

namespace AldaRio.Client;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Rebuilds only the sections whose content changed since the previous call; on the first call
    /// _displayedSnapshot is null, so every section is built. Dependent option lists are refreshed
    /// inside each branch, so they run only when their source collection was actually repopulated.
    /// </summary>
    private void ApplySnapshotDisplay(SnapshotResponseMessage snapshot)
    {
        var previousSnapshot = _displayedSnapshot;

        // SequenceEqual uses the elements' own Equals, so whether an unchanged node list is
        // recognised depends on how the node type defines equality.
        if (previousSnapshot is null || !previousSnapshot.Nodes.SequenceEqual(snapshot.Nodes))
        {
            // Clear-and-refill is used here, so any selection bound to Nodes is not preserved
            // across a change.
            Nodes.Clear();
            foreach (var node in snapshot.Nodes)
            {
                Nodes.Add(new ConnectedNodeView
                {
                    NodeId = node.NodeId,
                    NodeName = node.NodeName,
                    ConnectedAtUtc = node.ConnectedAtUtc,
                    Version = node.Version ?? string.Empty,
                    AppCount = node.AppCount,
                    AppId = node.AppId ?? string.Empty
                });
            }

            // Public endpoint source options are derived from the node list, so they are refreshed
            // only after it changes.
            RefreshPublicEndpointSourceOptions();
        }

        if (previousSnapshot is null || !previousSnapshot.Routes.SequenceEqual(snapshot.Routes))
        {
            NetworkRoutes.Clear();
            // Rows are ordered by RouteKey with the default string comparer, so display order does
            // not follow the server's order.
            foreach (var route in snapshot.Routes
                .OrderBy(route => route.RouteKey))
            {
                NetworkRoutes.Add(new NetworkRouteView
                {
                    NodeId = route.NodeId,
                    AppId = route.AppId ?? string.Empty,
                    Transport = route.Transport.ToString(),
                    RouteKey = route.RouteKey,
                    Kind = route.Kind.ToString(),
                    DisplayName = route.DisplayName,
                    LocalEndpoint = $"{route.LocalHost}:{route.LocalPort}",
                    RemoteRouteKey = route.RemoteRouteKey ?? string.Empty,
                    Notes = route.Notes ?? string.Empty,
                    TargetProxyMode = route.TargetProxyMode ?? string.Empty,
                    TargetProxyProfileName = route.TargetProxyProfileName ?? string.Empty
                });
            }

            // These three refreshes read NetworkRoutes, so they must run after it has been
            // refilled above.
            RefreshNetworkRouteProxyLinks();
            RefreshRouteSuggestions();
            RefreshPublicEndpointRouteKeyOptions();
        }

        // The policy is compared field by field through SamePublicationPolicy rather than by
        // reference.
        if (previousSnapshot is null || !SamePublicationPolicy(previousSnapshot.PublicEndpointPolicy, snapshot.PublicEndpointPolicy))
        {
            ApplyPublicEndpointPolicy(snapshot.PublicEndpointPolicy);
        }

        // A null endpoint list is treated as empty, so a change between null and an empty list
        // does not trigger a rebuild.
        var previousPublicEndpoints = previousSnapshot?.PublicEndpoints ?? Array.Empty<ClientPublicEndpointView>();
        var currentPublicEndpoints = snapshot.PublicEndpoints ?? Array.Empty<ClientPublicEndpointView>();
        if (previousSnapshot is null || !previousPublicEndpoints.SequenceEqual(currentPublicEndpoints))
        {
            // The selection is captured by Id before Clear, because Clear drops the selected row
            // object; afterwards it is looked up again case-insensitively and becomes null if that
            // endpoint is gone.
            var selectedPublicEndpointId = SelectedPublicEndpoint?.Id;
            PublicEndpoints.Clear();
            // Endpoints are sorted by Address ignoring case, so "B.example" and "a.example"
            // display as a, then B.
            foreach (var endpoint in currentPublicEndpoints.OrderBy(endpoint => endpoint.Address, StringComparer.OrdinalIgnoreCase))
            {
                PublicEndpoints.Add(PublicEndpointEntryView.From(endpoint));
            }

            SelectedPublicEndpoint = string.IsNullOrWhiteSpace(selectedPublicEndpointId)
                ? null
                : PublicEndpoints.FirstOrDefault(endpoint => string.Equals(endpoint.Id, selectedPublicEndpointId, StringComparison.OrdinalIgnoreCase));
            // Raised after SelectedPublicEndpoint is reassigned so dependent bindings see the
            // final selection.
            NotifyPublicEndpointUi();
        }

        if (previousSnapshot is null || !previousSnapshot.Sessions.SequenceEqual(snapshot.Sessions))
        {
            // Sessions are diffed instead of rebuilt; the previous list lets unchanged rows keep
            // their existing objects.
            ApplySessionRows(previousSnapshot?.Sessions, snapshot.Sessions);
        }

        // Stored last, so the next call compares against what is now on screen.
        _displayedSnapshot = snapshot;
    }

    /// <summary>
    /// After removals, walks current in order: rows that already exist are moved into position and
    /// replaced only if their descriptor changed, and unknown ids are inserted. Example: Sessions
    /// [A,B,C] and current [B,D,C] remove A to give [B,C], keep B at 0, insert D at 1 and keep C at
    /// 2. ToDictionary throws if a TunnelId appears twice in the previous list or in Sessions.
    /// </summary>
    private void ApplySessionRows(IReadOnlyList<SessionDescriptor>? previous, IReadOnlyList<SessionDescriptor> current)
    {
        // Diff rather than Clear()+rebuild: the session list refreshes on
        // every snapshot, and wiping it on each refresh costs a flicker and
        // resets the selection just because the operator was reading a row.
        // Pure appended rows (a new client joining) go in place without
        // touching anything else.
        var previousById = (previous ?? Array.Empty<SessionDescriptor>())
            .ToDictionary(session => session.TunnelId);
        // A set gives constant-time membership checks in the removal loop.
        var currentIds = current.Select(session => session.TunnelId).ToHashSet();
        // Remembered by TunnelId because replacing a row with a new object can drop the grid's
        // selection; it is restored at the end.
        var selectedId = SelectedSession?.TunnelId;

        // Remove vanished rows (from the end, so indexes stay valid).
        for (var index = Sessions.Count - 1; index >= 0; index--)
        {
            // Iterating backwards means RemoveAt never shifts a row that has not been checked yet.
            if (!currentIds.Contains(Sessions[index].TunnelId))
            {
                Sessions.RemoveAt(index);
            }
        }

        // Built after removals, so it holds only rows that survive into the new list.
        var existingById = Sessions.ToDictionary(row => row.TunnelId);
        for (var index = 0; index < current.Count; index++)
        {
            var session = current[index];
            if (existingById.TryGetValue(session.TunnelId, out var existing))
            {
                // Positions before index already hold earlier ids in final order, so an existing
                // row for this id lies at or after index, and Move pulls it forward.
                if (Sessions[index].TunnelId != session.TunnelId)
                {
                    Sessions.Move(Sessions.IndexOf(existing), index);
                }

                // A row is rebuilt when its id was absent from the previous snapshot or the
                // descriptor compares unequal under its != operator; otherwise the existing row
                // object stays.
                if (!previousById.TryGetValue(session.TunnelId, out var old) || old != session)
                {
                    Sessions[index] = CreateSessionRow(session);
                }
            }
            else
            {
                // Insert shifts later rows right, which leaves the already placed positions before
                // index untouched.
                Sessions.Insert(index, CreateSessionRow(session));
            }
        }

        // Selection is reassigned only when it changed; if the selected session vanished,
        // FirstOrDefault returns null and the selection is cleared.
        if (selectedId.HasValue && SelectedSession?.TunnelId != selectedId)
        {
            SelectedSession = Sessions.FirstOrDefault(row => row.TunnelId == selectedId);
        }
    }

    /// <summary>
    /// Builds a fresh display row, turning null app ids into empty strings and the transport enum
    /// into its name.
    /// </summary>
    private static SessionView CreateSessionRow(SessionDescriptor session) => new()
    {
        TunnelId = session.TunnelId,
        Transport = session.Transport.ToString(),
        RouteKey = session.RouteKey,
        ConsumerNodeId = session.ConsumerNodeId,
        ConsumerAppId = session.ConsumerAppId ?? string.Empty,
        ProviderNodeId = session.ProviderNodeId,
        ProviderAppId = session.ProviderAppId ?? string.Empty,
        StartedAtUtc = session.StartedAtUtc,
        State = session.State
    };

    /// <summary>
    /// Returns true for the same reference, including both null, and false when only one is null.
    /// Otherwise the port and the three lists must match element by element in order, so the same
    /// wildcards listed in a different order count as a change.
    /// </summary>
    private static bool SamePublicationPolicy(ClientPublicEndpointPolicy previous, ClientPublicEndpointPolicy current)
    {
        return ReferenceEquals(previous, current)
            || (previous is not null
                && current is not null
                && previous.TlsSniPublicPort == current.TlsSniPublicPort
                && previous.HostWildcards.SequenceEqual(current.HostWildcards)
                && previous.TcpHosts.SequenceEqual(current.TcpHosts)
                && previous.TcpPortRanges.SequenceEqual(current.TcpPortRanges));
    }

    /// <summary>
    /// Maps each Publish route's trimmed effective route key, ignoring case, to its own proxy
    /// display, then copies that text onto every Listen route with the same key. Example: a Publish
    /// route with key " web " links to a Listen route with key "WEB".
    /// </summary>
    private void RefreshNetworkRouteProxyLinks()
    {
        // Grouping keeps only the first Publish route per key, so duplicate publishers do not make
        // ToDictionary throw.
        var publishProxyByRouteKey = NetworkRoutes
            .Where(route => string.Equals(route.Kind, "Publish", StringComparison.OrdinalIgnoreCase))
            .Where(route => !string.IsNullOrWhiteSpace(route.EffectiveRouteKey))
            .GroupBy(route => route.EffectiveRouteKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First().OwnProxyDisplay,
                StringComparer.OrdinalIgnoreCase);

        // Every route is reset first, so a Listen route whose publisher disappeared does not keep
        // stale link text.
        foreach (var route in NetworkRoutes)
        {
            route.LinkedPublishProxyDisplay = string.Empty;
        }

        foreach (var consumeRoute in NetworkRoutes.Where(route => string.Equals(route.Kind, "Listen", StringComparison.OrdinalIgnoreCase)))
        {
            if (!string.IsNullOrWhiteSpace(consumeRoute.EffectiveRouteKey)
                && publishProxyByRouteKey.TryGetValue(consumeRoute.EffectiveRouteKey.Trim(), out var linkedProxy))
            {
                consumeRoute.LinkedPublishProxyDisplay = linkedProxy;
            }
        }
    }

    /// <summary>
    /// Ignores snapshots with no agreement or a blank revision id. It logs only when the revision
    /// id, compared ordinally, or the reconfirmation flag differs from what was last seen.
    /// </summary>
    private void ApplyAgreementSnapshot(SnapshotResponseMessage snapshot)
    {
        if (snapshot.Agreement is null || string.IsNullOrWhiteSpace(snapshot.Agreement.CurrentRevisionId))
        {
            return;
        }

        var revisionChanged = !string.Equals(_lastSeenAgreementRevisionId, snapshot.Agreement.CurrentRevisionId, StringComparison.Ordinal);
        var reconfirmationChanged = _lastSeenAgreementRequiresConfirmation != snapshot.Agreement.RequiresConfirmationOnNextConnect;
        if (revisionChanged || reconfirmationChanged)
        {
            if (snapshot.Agreement.RequiresConfirmationOnNextConnect)
            {
                // The deadline is included only when the server sent one, formatted with the
                // universal sortable "u" pattern.
                AppendUiLog(snapshot.Agreement.GraceDeadlineUtc.HasValue
                    ? TF("Agreement revision {0} is current. It will need confirmation on reconnect before {1:u}.", snapshot.Agreement.CurrentRevisionLabel, snapshot.Agreement.GraceDeadlineUtc.Value)
                    : TF("Agreement revision {0} is current. It will need confirmation on reconnect.", snapshot.Agreement.CurrentRevisionLabel));
            }
            else
            {
                AppendUiLog(TF("Agreement revision {0} is current and already accepted for this access key.", snapshot.Agreement.CurrentRevisionLabel));
            }
        }

        // Stored after the comparison, so repeated snapshots carrying the same values log nothing.
        _lastSeenAgreementRevisionId = snapshot.Agreement.CurrentRevisionId;
        _lastSeenAgreementRequiresConfirmation = snapshot.Agreement.RequiresConfirmationOnNextConnect;
    }

    private void AppendUiLog(string message)
    {
        // Prefixes each entry with the local wall-clock time to the second.
        _activityLog.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
    }

    private void ConfigureActivityLog()
    {
        // Passing null stops file logging (WriteActivityLog off).
        _activityLog.SetDirectory(WriteActivityLog ? _settingsStore.LogsRoot : null);
    }

    /// <summary>
    /// Any visibility change of the log box re-decides whether polling should run.
    /// </summary>
    private void ActivityLog_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        UpdateActivityLogVisibility();
    }

    private void UpdateActivityLogVisibility()
    {
        // Poll only while the activity log box is actually visible.
        if (!ShowActivityLog || (ActivityLogTextBox?.IsVisible != true))
        {
            _activityLogTimer.Stop();
            return;
        }

        // Refreshes immediately so the box is current before the first timer tick.
        RefreshActivityLog();
        _activityLogTimer.Start();
    }

    private void RefreshActivityLog()
    {
        // Repeats the visibility check, so a call while the box is hidden does no work.
        if (!ShowActivityLog || (ActivityLogTextBox?.IsVisible != true))
        {
            return;
        }

        // _renderedLogRevision is passed by reference, so the log call can update the revision
        // that has already been rendered.
        if (!_activityLog.TryReadRecent(ref _renderedLogRevision, out var lines))
        {
            return; // nothing new since the last poll
        }

        // Writes the backing field directly and raises LogsText by hand, so the binding reads the
        // new text.
        _logsText = string.Join(Environment.NewLine, lines);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogsText)));
    }

    /// <summary>
    /// On the UI thread the dialog is shown directly; otherwise the call is marshalled through the
    /// Dispatcher. The token can only cancel the queued operation, and it does not close a dialog
    /// that is already showing.
    /// </summary>
    private Task<ClientAgreementPromptDecision> ShowAgreementPromptAsync(ClientAgreementPromptContext prompt, CancellationToken cancellationToken)
    {
        if (Dispatcher.CheckAccess())
        {
            // ShowDialog blocks until the dialog closes, so the result is already known and is
            // wrapped in a completed task.
            return Task.FromResult(ShowAgreementPromptCore(prompt));
        }

        return Dispatcher.InvokeAsync(() => ShowAgreementPromptCore(prompt), DispatcherPriority.Normal, cancellationToken).Task;
    }

    private ClientAgreementPromptDecision ShowAgreementPromptCore(ClientAgreementPromptContext prompt)
    {
        // Setting Owner keeps the modal dialog tied to and above the main window.
        var dialog = new AgreementConfirmationDialog(prompt)
        {
            Owner = this
        };

        dialog.ShowDialog();
        // Any decision other than Accepted or Deferred, such as closing the dialog, yields neither
        // flag set.
        return dialog.Decision switch
        {
            AgreementDialogDecision.Accepted => new ClientAgreementPromptDecision(Accepted: true, Deferred: false),
            AgreementDialogDecision.Deferred => new ClientAgreementPromptDecision(Accepted: false, Deferred: true),
            _ => new ClientAgreementPromptDecision(Accepted: false, Deferred: false)
        };
    }

    /// <summary>
    /// Stops itself once the agent reports disconnected. As an async void handler it relies on the
    /// catch below, so a failed request does not escape to the dispatcher.
    /// </summary>
    private async void SnapshotTimer_Tick(object? sender, EventArgs e)
    {
        if (!_agent.IsConnected)
        {
            _snapshotTimer.Stop();
            return;
        }

        try
        {
            await _agent.RequestSnapshotAsync(CancellationToken.None);
        }
        catch
        {
            // Keep UI stable and rely on connection state updates for surfaced failures.
        }
    }

    /// <summary>
    /// Polls for client updates only while disconnected, and silently, so a failure updates status
    /// text without a message box.
    /// </summary>
    private async void ClientUpdateTimer_Tick(object? sender, EventArgs e)
    {
        if (_agent.IsConnected)
        {
            // Snapshot responses already carry the update signal while
            // connected — don't stack a second poll on top of them.
            return;
        }

        await RefreshClientUpdateAvailabilityAsync(silent: true);
    }

    /// <summary>
    /// If ConnectAsync throws, none of the following steps run and the exception reaches the caller
    /// with ConnectionState still "Connecting...".
    /// </summary>
    private async Task ConnectAsyncCore()
    {
        EnsureIdentityFields();

        ConnectionState = "Connecting...";

        // True when the access key was visible in the box before this
        // connect. The success message must not describe a key the operator
        // can't actually see when the connect used the masked SAVED key.
        var hadVisibleAccessKey = !string.IsNullOrWhiteSpace(AccessKey);
        // Resolved once and used both for the connection and for storing the key after success.
        var effectiveAccessKey = GetEffectiveAccessKey();
        // Server URL, node id and app id are trimmed before they are sent.
        await _agent.ConnectAsync(
            ServerUrl.Trim(),
            effectiveAccessKey,
            NodeId.Trim(),
            AppId.Trim(),
            GetAppliedNodeName(),
            BuildEffectiveRoutes(),
            BuildProxySettings(),
            CancellationToken.None);

        ConnectionState = "Connected";
        // Once connected, snapshot polling replaces client-update polling.
        _snapshotTimer.Start();
        _clientUpdateTimer.Stop();
        StoreSuccessfulAccessKeyForCurrentApp(effectiveAccessKey);
        _accessKeyStatusMessage = hadVisibleAccessKey
            ? T("Access key connected successfully and remains in the field.")
            : T("Saved access key connected successfully and is now shown in masked form.");
        // Set only after a successful connect; ApplyAgentConnectionState reads it to decide
        // whether a disconnect starts the auto-connect loop.
        _maintainConnectionRequested = true;
        SaveLocalSettings();
        NotifyAccessKeyUi();
    }

    /// <summary>
    /// State strings are matched ignoring case. Connected returns early after switching timers, so
    /// UpdateActivationBrokerState runs only for the other states.
    /// </summary>
    private void ApplyAgentConnectionState(string state)
    {
        ConnectionState = state;

        if (string.Equals(state, "Connected", StringComparison.OrdinalIgnoreCase))
        {
            StopAutoConnectLoop();
            _snapshotTimer.Start();
            _clientUpdateTimer.Stop();
            EvaluateAutoClientUpdate(true);
            return;
        }

        if (state.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase)
            || string.Equals(state, "Disconnected", StringComparison.OrdinalIgnoreCase))
        {
            _snapshotTimer.Stop();
            // Local session idle tracking is reset because it no longer reflects a live
            // connection.
            _localSessionsIdleSinceUtc = null;
            _localActiveSessionCount = 0;

            // The update timer is started only if it is not already running.
            if (!_clientUpdateTimer.IsEnabled)
            {
                _clientUpdateTimer.Start();
            }

            // A Reconnecting state means the agent is already retrying, so the auto-connect loop
            // starts only on a plain Disconnected.
            if (_maintainConnectionRequested && !state.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase))
            {
                StartAutoConnectLoop(T("Connection is disconnected while auto reconnect is enabled."));
            }
        }

        EvaluateAutoClientUpdate(true);
        UpdateActivationBrokerState();
    }

    /// <summary>
    /// The package id comes from ClientVersionId when present, otherwise from the extracted version
    /// label. An update counts as available whenever that id differs from the running client's id,
    /// ignoring case.
    /// </summary>
    private async Task RefreshClientUpdateAvailabilityAsync(bool silent)
    {
        try
        {
            var bootstrap = await _agent.TryGetClientBootstrapAsync(ServerUrl, AccessKey);
            var latestVersionId = string.IsNullOrWhiteSpace(bootstrap.ClientVersionId)
                ? ExtractVersion(bootstrap.ClientVersion)
                : bootstrap.ClientVersionId.Trim();
            var latestVersion = ExtractVersion(bootstrap.ClientVersion);

            // Compared before the fields below are overwritten; a new package key clears
            // _autoUpdateTriggeredVersion so automatic update may fire again for it.
            if (!string.Equals(GetLatestClientVersionKey(), latestVersionId, StringComparison.OrdinalIgnoreCase))
            {
                _autoUpdateTriggeredVersion = string.Empty;
            }

            _latestClientVersionId = latestVersionId;
            _latestClientVersion = latestVersion;

            // A blank id means the server has no selected package, so no update is offered.
            if (string.IsNullOrWhiteSpace(latestVersionId))
            {
                _isClientUpdateAvailable = false;
                _clientUpdateStatus = T("Server has no selected client package right now.");
                NotifyClientUpdateUi();
                return;
            }

            _isClientUpdateAvailable = !string.Equals(latestVersionId, _agent.ClientVersionId, StringComparison.OrdinalIgnoreCase);
            _clientUpdateStatus = _isClientUpdateAvailable
                ? TF("Server selected {0}. Update is available.", latestVersion)
                : TF("Server selected {0}. This client is up to date.", latestVersion);
            NotifyClientUpdateUi();
            EvaluateAutoClientUpdate(true);
        }
        catch (Exception ex)
        {
            _isClientUpdateAvailable = false;
            _clientUpdateStatus = TF("Failed to check client update: {0}", ex.Message);
            // Silent mode only skips the message box; both branches refresh the bound status.
            if (!silent)
            {
                NotifyClientUpdateUi();
                MessageBox.Show(this, _clientUpdateStatus, T("Client update"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                NotifyClientUpdateUi();
            }
        }
    }

    /// <summary>
    /// Availability here is decided by IsVersionNewer on version labels, not by comparing ids. A
    /// snapshot with an id but no version label reports no package.
    /// </summary>
    private void ApplyClientUpdateSignal(SnapshotResponseMessage snapshot)
    {
        var latestVersionId = snapshot.ServedClientVersionId?.Trim() ?? string.Empty;
        var latestVersion = ExtractVersion(snapshot.ServedClientVersion);
        // Key the guard on the package id when the server sends one, and on
        // the version label otherwise.
        var latestVersionKey = string.IsNullOrWhiteSpace(latestVersionId) ? latestVersion : latestVersionId;

        // The same reset as in the bootstrap path, keyed on the id, or on the version label when
        // there is no id.
        if (!string.Equals(GetLatestClientVersionKey(), latestVersionKey, StringComparison.OrdinalIgnoreCase))
        {
            _autoUpdateTriggeredVersion = string.Empty;
        }

        _latestClientVersionId = latestVersionId;
        _latestClientVersion = latestVersion;

        if (string.IsNullOrWhiteSpace(latestVersion))
        {
            _isClientUpdateAvailable = false;
            _clientUpdateStatus = T("Server has no selected client package right now.");
            NotifyClientUpdateUi();
            return;
        }

        _isClientUpdateAvailable = IsVersionNewer(latestVersion, _agent.ClientVersion);
        _clientUpdateStatus = _isClientUpdateAvailable
            ? TF("Server selected {0}. Update is available.", latestVersion)
            : TF("Server selected {0}. This client is up to date.", latestVersion);
        NotifyClientUpdateUi();
        EvaluateAutoClientUpdate(true);
    }

    /// <summary>
    /// Version-only overload: it does not update the stored package key or reset the auto-update
    /// guard, and it does not call EvaluateAutoClientUpdate.
    /// </summary>
    private void ApplyClientUpdateSignal(string latestVersion)
    {
        if (string.IsNullOrWhiteSpace(latestVersion))
        {
            _isClientUpdateAvailable = false;
            _clientUpdateStatus = T("Server has no selected client package right now.");
            NotifyClientUpdateUi();
            return;
        }

        _isClientUpdateAvailable = IsVersionNewer(latestVersion, _agent.ClientVersion);
        _clientUpdateStatus = _isClientUpdateAvailable
            ? TF("Server selected {0}. Update is available.", latestVersion)
            : TF("Server selected {0}. This client is up to date.", latestVersion);
        NotifyClientUpdateUi();
    }

    /// <summary>
    /// These properties are computed from the update fields, so each one must be raised explicitly
    /// after those fields change.
    /// </summary>
    private void NotifyClientUpdateUi()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateClientButtonText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUpdateClientEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateClientButtonHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckClientButtonText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCheckClientEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckClientButtonHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateClientButtonVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckClientButtonVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RollbackClientButtonText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RollbackClientActionText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRollbackClientEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RollbackClientButtonVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RollbackClientButtonHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ClientUpdateStatusLabel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ClientUpdateStatusBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateClientButtonBackground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateClientButtonForeground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RollbackClientButtonBackground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RollbackClientButtonForeground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RollbackClientHint)));
        NotifyNodeNameUi();
        UpdateActivationBrokerState();
    }

    /// <summary>
    /// Raises every About-section binding, for example after the values those properties read have
    /// changed.
    /// </summary>
    private void NotifyAboutUi()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutSectionTitle)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutProductLabel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutProductName)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutVersionLabel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutVersion)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutDescriptionLabel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutDescription)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutWebsiteLabel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutWebsiteUrl)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutAgreementLabel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutTermsOfServiceUrl)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutWebsiteVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AboutTermsVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OpenWebsiteButtonText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OpenAgreementButtonText)));
    }

    private void RefreshUpdateHistory()
    {
        // The whole list is mapped before Clear, so an exception during mapping leaves the old
        // rows in place. A blank trigger is shown as "update".
        var rows = _agent.GetUpdateHistoryEntries()
            .Select(entry => new ClientUpdateHistoryView(
                entry.StartedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                ClientLocalization.TranslateUpdateTrigger(string.IsNullOrWhiteSpace(entry.Trigger) ? "update" : entry.Trigger),
                entry.SourceVersion,
                entry.TargetVersion,
                MapOutcomeLabel(entry.Outcome, entry.CrashReportSent),
                MapUpdateSummary(entry.Summary)))
            .ToList();

        UpdateHistoryEntries.Clear();
        foreach (var row in rows)
        {
            UpdateHistoryEntries.Add(row);
        }

        // Refreshes the update and rollback button bindings after the history has been reloaded.
        NotifyClientUpdateUi();
    }

    /// <summary>
    /// Matches the trimmed outcome ignoring case; null becomes empty and unknown values are shown
    /// as given. Example: "RolledBack" with crashReportSent true gives "Rolled back + reported".
    /// </summary>
    private static string MapOutcomeLabel(string outcome, bool crashReportSent)
    {
        var normalizedOutcome = outcome?.Trim() ?? string.Empty;
        return normalizedOutcome.ToLowerInvariant() switch
        {
            "pending" => T("Pending"),
            "succeeded" => T("Succeeded"),
            "rolledback" => crashReportSent ? T("Rolled back + reported") : T("Rolled back"),
            "manualrollback" => T("Manual rollback"),
            "failed" => T("Failed"),
            _ => normalizedOutcome
        };
    }

    /// <summary>
    /// Blank summaries display as "-". Only the two known summaries are translated; any other text
    /// is returned untrimmed.
    /// </summary>
    private static string MapUpdateSummary(string summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
        {
            return "-";
        }

        return summary.Trim() switch
        {
            "The updated client stayed alive through the startup validation window." => T("The updated client stayed alive through the startup validation window."),
            "Client update package is prepared and waiting for startup validation." => T("Client update package is prepared and waiting for startup validation."),
            _ => summary
        };
    }
}
