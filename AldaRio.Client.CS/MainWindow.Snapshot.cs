/*
 * Mirrors server snapshots into the window's bound collections and drives the connection,
 * auto-update and agreement state that hangs off them. ApplySnapshot rebuilds the node, route and
 * session lists, counts the sessions this node/app takes part in, then re-checks auto update.
 * ApplyClientUpdateSignal and EvaluateAutoClientUpdate share the latest-version fields, the
 * triggered-version key and the idle clock, so an automatic update starts at most once per served
 * version key, and only after five idle minutes. Two timers take turns: the snapshot timer polls
 * while connected and the client update timer checks for packages while disconnected. SetField
 * raises PropertyChanged and fans out to button and activation broker refreshes for the identity
 * and connection properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AldaRio.Shared;
using WpfMessageBox = System.Windows.MessageBox;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfWindow = System.Windows.Window;
using WpfWindowState = System.Windows.WindowState;

namespace AldaRio.Client.CS;

public partial class MainWindow : WpfWindow, INotifyPropertyChanged
{
    /// <summary>
    /// The order matters: routes are restored first so their count is known, and the update signal
    /// is applied before the session list is rebuilt.
    /// </summary>
    private void ApplySnapshot(SnapshotResponseMessage snapshot)
    {
        // A count above zero makes the end of this method register the restored routes with the
        // server again.
        var restoredRouteCount = RestoreRoutesFromSnapshotIfNeeded(snapshot);
        // This runs EvaluateAutoClientUpdate with the session count left by the previous snapshot;
        // the forced call further down repeats the check with the fresh count.
        ApplyClientUpdateSignal(snapshot);
        ApplyAgreementSnapshot(snapshot);

        // Each collection is cleared and rebuilt in full instead of being diffed, and null strings
        // become empty strings for the bindings.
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

        NetworkRoutes.Clear();
        // Routes are listed in RouteKey order by the default string comparer, so the grid order
        // stays stable between snapshots.
        foreach (var route in snapshot.Routes.OrderBy(route => route.RouteKey))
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
                Notes = route.Notes ?? string.Empty
            });
        }

        // Called only after NetworkRoutes holds this snapshot's routes.
        RefreshRouteSuggestions();

        Sessions.Clear();
        foreach (var session in snapshot.Sessions)
        {
            Sessions.Add(new SessionView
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
            });
        }

        // A session counts when this instance is its consumer or its provider, and node and app
        // must both match, ignoring case. With NodeId "pc1" and AppId "main", consumer pc1/main
        // counts, while consumer pc1/other with provider pc2/x does not. A session matching on
        // both sides counts once. Any count above zero holds back auto update.
        _localActiveSessionCount = Sessions.Count(session =>
            (string.Equals(session.ConsumerNodeId, NodeId, StringComparison.OrdinalIgnoreCase) &&
             string.Equals(session.ConsumerAppId, AppId, StringComparison.OrdinalIgnoreCase)) ||
            (string.Equals(session.ProviderNodeId, NodeId, StringComparison.OrdinalIgnoreCase) &&
             string.Equals(session.ProviderAppId, AppId, StringComparison.OrdinalIgnoreCase)));

        // Assigning through the property lets SetField refresh the action buttons and the
        // activation broker when the text changes.
        ConnectionState = _agent.IsConnected ? "Connected" : "Disconnected";
        // StatusSummary and LogsText are computed, so their change has to be announced by hand
        // after the collections change.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogsText)));
        EvaluateAutoClientUpdate(true);

        // Re-registration is queued on the dispatcher so this method returns first. The restore
        // flag is cleared in finally, so a failed registration still ends the restore.
        if (restoredRouteCount > 0 && _agent.IsConnected)
        {
            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // The error is shown to the user instead of escaping, because the queued
                    // delegate's task is discarded.
                    WpfMessageBox.Show(this, ex.Message, "Route restore error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    _isRestoringRoutesFromSnapshot = false;
                }
            });
        }

    }

    /// <summary>
    /// Logs only when the revision id or the confirmation flag differs from what was last seen. A
    /// null agreement or a blank revision leaves the last-seen values alone, so the next valid
    /// snapshot is compared with the last valid one.
    /// </summary>
    private void ApplyAgreementSnapshot(SnapshotResponseMessage snapshot)
    {
        var agreement = snapshot.Agreement;
        if (agreement is null || string.IsNullOrWhiteSpace(agreement.CurrentRevisionId))
        {
            return;
        }

        // Ordinal comparison, so revision ids that differ only in case count as a change.
        var revisionChanged = !string.Equals(_lastSeenAgreementRevisionId, agreement.CurrentRevisionId, StringComparison.Ordinal);
        var confirmationFlagChanged = _lastSeenAgreementRequiresConfirmation != agreement.RequiresConfirmationOnNextConnect;
        if (revisionChanged || confirmationFlagChanged)
        {
            if (agreement.RequiresConfirmationOnNextConnect)
            {
                // The deadline clause is added only when a grace deadline is present, and it uses
                // the universal sortable "u" format.
                AppendUiLog(
                    $"Agreement revision {agreement.CurrentRevisionLabel} is current. It will need confirmation on reconnect{(agreement.GraceDeadlineUtc.HasValue ? $" before {agreement.GraceDeadlineUtc:u}" : string.Empty)}.");
            }
            else
            {
                AppendUiLog($"Agreement revision {agreement.CurrentRevisionLabel} is current and already accepted for this access key.");
            }
        }

        // Stored after every snapshot that carries a revision, whether or not anything was logged.
        _lastSeenAgreementRevisionId = agreement.CurrentRevisionId;
        _lastSeenAgreementRequiresConfirmation = agreement.RequiresConfirmationOnNextConnect;
    }

    /// <summary>
    /// The newest line goes first, and the list is trimmed from the end to 300 lines, so the oldest
    /// lines drop off; a 301st entry removes exactly one line.
    /// </summary>
    private void AppendUiLog(string message)
    {
        Logs.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
        while (Logs.Count > 300)
        {
            Logs.RemoveAt(Logs.Count - 1);
        }

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogsText)));
    }

    /// <summary>
    /// On the UI thread the modal dialog runs at once and its result is wrapped in a finished task.
    /// From any other thread it is queued on the dispatcher, and the token can cancel it only while
    /// it is still waiting to start.
    /// </summary>
    private Task<ClientAgreementPromptDecision> ShowAgreementPromptAsync(ClientAgreementPromptContext prompt, CancellationToken cancellationToken)
    {
        if (Dispatcher.CheckAccess())
        {
            return Task.FromResult(ShowAgreementPromptCore(prompt));
        }

        return Dispatcher.InvokeAsync(() => ShowAgreementPromptCore(prompt), DispatcherPriority.Normal, cancellationToken).Task;
    }

    private ClientAgreementPromptDecision ShowAgreementPromptCore(ClientAgreementPromptContext prompt)
    {
        var dialog = new AgreementConfirmationDialog(prompt)
        {
            Owner = this
        };
        // ShowDialog blocks until the dialog closes and stays modal to this window because of
        // Owner.
        dialog.ShowDialog();
        // Accepted and Deferred each set one flag. Any other outcome, such as closing the dialog
        // without choosing, sets neither.
        return dialog.Decision switch
        {
            AgreementDialogDecision.Accepted => new ClientAgreementPromptDecision(true, false),
            AgreementDialogDecision.Deferred => new ClientAgreementPromptDecision(false, true),
            _ => new ClientAgreementPromptDecision(false, false)
        };
    }

    /// <summary>
    /// The timer stops itself once the agent is disconnected, and it is started again by
    /// ConnectAsyncCore or by the Connected state. An exception leaving an async void handler would
    /// be raised on the dispatcher, so failed requests are dropped and the next tick tries again.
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
        }
    }

    /// <summary>
    /// Works only while disconnected, because while connected the served version comes in with each
    /// snapshot through ApplyClientUpdateSignal.
    /// </summary>
    private async void ClientUpdateTimer_Tick(object? sender, EventArgs e)
    {
        if (_agent.IsConnected)
        {
            return;
        }

        await RefreshClientUpdateAvailabilityAsync(true);
    }

    /// <summary>
    /// The identity fields are normalized before they are read. hadVisibleAccessKey is taken before
    /// the effective key is worked out, because the effective key may be a saved key that the field
    /// does not show. If ConnectAsync throws, every step after it is skipped and the exception
    /// reaches the caller.
    /// </summary>
    private async Task ConnectAsyncCore()
    {
        EnsureIdentityFields();
        ConnectionState = "Connecting...";
        var hadVisibleAccessKey = !string.IsNullOrWhiteSpace(AccessKey);
        var effectiveAccessKey = GetEffectiveAccessKey();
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
        // While connected, the snapshot timer polls and the update check timer rests.
        _snapshotTimer.Start();
        _clientUpdateTimer.Stop();
        // The key is stored only after the connection succeeded.
        StoreSuccessfulAccessKeyForCurrentApp(effectiveAccessKey);
        _accessKeyStatusMessage = hadVisibleAccessKey
            ? "Access key connected successfully and remains in the field."
            : "Saved access key connected successfully and is now shown in masked form.";
        SaveLocalSettings();
        NotifyAccessKeyUi();
    }

    /// <summary>
    /// "Connected" matches ignoring case. Any state starting with "Reconnecting", such as
    /// "Reconnecting (attempt 2)", or equal to "Disconnected" stops polling and resets the idle
    /// tracking. Other states only update the text. The Connected branch returns before
    /// UpdateActivationBrokerState, which SetField already calls when ConnectionState changes.
    /// </summary>
    private void ApplyAgentConnectionState(string state)
    {
        ConnectionState = state;
        if (string.Equals(state, "Connected", StringComparison.OrdinalIgnoreCase))
        {
            _snapshotTimer.Start();
            _clientUpdateTimer.Stop();
            EvaluateAutoClientUpdate(true);
            return;
        }

        if (state.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(state, "Disconnected", StringComparison.OrdinalIgnoreCase))
        {
            _snapshotTimer.Stop();
            // The idle clock and the session count are cleared, so after a reconnect the five idle
            // minutes start over.
            _localSessionsIdleSinceUtc = null;
            _localActiveSessionCount = 0;
            // The check keeps an already running timer as it is.
            if (!_clientUpdateTimer.IsEnabled)
            {
                _clientUpdateTimer.Start();
            }
        }

        EvaluateAutoClientUpdate(true);
        UpdateActivationBrokerState();
    }

    /// <summary>
    /// The version key prefers the server's id and falls back to the extracted version. It is
    /// compared with the previous key before the fields are overwritten, because
    /// GetLatestClientVersionKey reads them. For example, old version 1.2.0 and new version 1.3.0
    /// with no ids give different keys, so the triggered marker is cleared and the new package may
    /// auto-install.
    /// </summary>
    private void ApplyClientUpdateSignal(SnapshotResponseMessage snapshot)
    {
        var servedVersionId = snapshot.ServedClientVersionId?.Trim() ?? string.Empty;
        var latest = ExtractVersion(snapshot.ServedClientVersion);
        var latestKey = string.IsNullOrWhiteSpace(servedVersionId) ? latest : servedVersionId;
        if (!string.Equals(GetLatestClientVersionKey(), latestKey, StringComparison.OrdinalIgnoreCase))
        {
            _autoUpdateTriggeredVersion = string.Empty;
        }

        _latestClientVersionId = servedVersionId;
        _latestClientVersion = latest;
        // No served version means no update, and auto update is not evaluated.
        if (string.IsNullOrWhiteSpace(latest))
        {
            _isClientUpdateAvailable = false;
            _clientUpdateStatus = "Server has no selected client package right now.";
            NotifyClientUpdateUi();
            return;
        }

        // Compared with the version the agent reports for the running client.
        _isClientUpdateAvailable = IsVersionNewer(latest, _agent.ClientVersion);
        _clientUpdateStatus = _isClientUpdateAvailable
            ? $"Server selected {latest}. Update is available."
            : $"Server selected {latest}. This client is up to date.";
        NotifyClientUpdateUi();
        EvaluateAutoClientUpdate(true);
    }

    /// <summary>
    /// Every button text, hint, brush and visibility listed here is computed from the update
    /// fields, so each is announced after those fields change.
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
    /// The view list is built in full before the bound collection is replaced. Start times show in
    /// local time, a blank trigger shows as "update" and a blank summary as "-".
    /// </summary>
    private void RefreshUpdateHistory()
    {
        var historyEntries = _agent.GetUpdateHistoryEntries()
            .Select(entry => new ClientUpdateHistoryView(
                entry.StartedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                string.IsNullOrWhiteSpace(entry.Trigger) ? "update" : entry.Trigger,
                entry.SourceVersion,
                entry.TargetVersion,
                MapOutcomeLabel(entry.Outcome, entry.CrashReportSent),
                string.IsNullOrWhiteSpace(entry.Summary) ? "-" : entry.Summary))
            .ToList();
        UpdateHistoryEntries.Clear();
        foreach (var item in historyEntries)
        {
            UpdateHistoryEntries.Add(item);
        }

        NotifyClientUpdateUi();
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; an unknown outcome comes back trimmed in its
    /// own case, and null gives an empty string. For example, " RolledBack " with a crash report
    /// sent gives "Rolled back + reported".
    /// </summary>
    private static string MapOutcomeLabel(string? outcome, bool crashReportSent)
    {
        var trimmedOutcome = outcome?.Trim() ?? string.Empty;
        return trimmedOutcome.ToLowerInvariant() switch
        {
            "pending" => "Pending",
            "succeeded" => "Succeeded",
            "rolledback" => crashReportSent ? "Rolled back + reported" : "Rolled back",
            "manualrollback" => "Manual rollback",
            "failed" => "Failed",
            _ => trimmedOutcome
        };
    }

    /// <summary>
    /// The gates run in order: connected, no local sessions, auto update on with an available
    /// version and no update running, not suppressed, not yet triggered for this key, and five idle
    /// minutes passed. This method has no timer of its own and runs on snapshots and state changes.
    /// If the idle clock was set at T, an evaluation at T+4 minutes returns, and the first one at
    /// T+5 minutes or later starts the update. A failed gate announces the status only when
    /// forceStatusRefresh is set.
    /// </summary>
    private void EvaluateAutoClientUpdate(bool forceStatusRefresh = false)
    {
        if (!_agent.IsConnected)
        {
            _localSessionsIdleSinceUtc = null;
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        if (_localActiveSessionCount > 0)
        {
            _localSessionsIdleSinceUtc = null;
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Keeps the earliest idle moment. Only disconnection or an active session clears it.
        _localSessionsIdleSinceUtc ??= now;
        if (!AutoUpdateClientEnabled ||
            !_isClientUpdateAvailable ||
            string.IsNullOrWhiteSpace(_latestClientVersion) ||
            _isUpdatingClient)
        {
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        if (IsLatestClientVersionAutoUpdateSuppressed())
        {
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        // The key is recorded before the update is queued, so later evaluations do not start a
        // second run for the same key; ApplyClientUpdateSignal clears it when the served key
        // changes.
        var updateKey = GetLatestClientVersionKey();
        if (string.Equals(_autoUpdateTriggeredVersion, updateKey, StringComparison.OrdinalIgnoreCase))
        {
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        if (DateTimeOffset.UtcNow - _localSessionsIdleSinceUtc.Value < TimeSpan.FromMinutes(5))
        {
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        _autoUpdateTriggeredVersion = updateKey;
        _ = Dispatcher.InvokeAsync(async () => await RunClientUpdateAsync(true, "auto"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
    }

    /// <summary>
    /// NodeId and AppId are trimmed and lowercased, so " PC-1 " becomes "pc-1". A blank AppId falls
    /// back to the app lease's id and then to the store default. NodeName is only trimmed and falls
    /// back to the machine name. Each property is assigned only when its value changes.
    /// </summary>
    private void EnsureIdentityFields()
    {
        var normalizedNodeId = string.IsNullOrWhiteSpace(NodeId)
            ? _settingsStore.DefaultNodeId
            : NodeId.Trim().ToLowerInvariant();
        if (!string.Equals(NodeId, normalizedNodeId, StringComparison.Ordinal))
        {
            NodeId = normalizedNodeId;
        }

        var normalizedAppId = string.IsNullOrWhiteSpace(AppId)
            ? _appLease?.AppId ?? _settingsStore.DefaultAppId
            : AppId.Trim().ToLowerInvariant();
        if (!string.Equals(AppId, normalizedAppId, StringComparison.Ordinal))
        {
            AppId = normalizedAppId;
        }

        var normalizedNodeName = string.IsNullOrWhiteSpace(NodeName)
            ? Environment.MachineName
            : NodeName.Trim();
        if (!string.Equals(NodeName, normalizedNodeName, StringComparison.Ordinal))
        {
            NodeName = normalizedNodeName;
        }
    }

    /// <summary>
    /// Called from SetField whenever a connection or identity property changes, since these
    /// computed button properties depend on them.
    /// </summary>
    private void NotifyActionButtonsUi()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectButtonText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnectButtonEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectButtonHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectButtonStateText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectButtonStateBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectButtonBackground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectButtonForeground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisconnectButtonText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDisconnectButtonEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisconnectButtonHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisconnectButtonStateText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisconnectButtonStateBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisconnectButtonBackground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisconnectButtonForeground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefreshButtonText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRefreshButtonEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefreshButtonHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefreshButtonStateText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefreshButtonStateBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefreshButtonBackground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefreshButtonForeground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCheckClientEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckClientButtonVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckClientButtonBackground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckClientButtonForeground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanPasteAccessKey)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PasteAccessKeyButtonHint)));
        NotifyNodeNameUi();
        UpdateActivationBrokerState();
    }

    /// <summary>
    /// Returns the first VersionRegex match, or the trimmed input when nothing matches; blank input
    /// gives an empty string.
    /// </summary>
    private static string ExtractVersion(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var match = VersionRegex.Match(raw);
        return match.Success ? match.Value : raw.Trim();
    }

    /// <summary>
    /// When both sides parse as System.Version, the numbers are compared, so 1.10.0 is newer than
    /// 1.9.2. Otherwise any difference in the extracted text counts as newer, so "beta" against
    /// "1.0" returns true. A single number like "2" does not parse.
    /// </summary>
    private static bool IsVersionNewer(string candidate, string current)
    {
        if (Version.TryParse(ExtractVersion(candidate), out var candidateVersion) &&
            Version.TryParse(ExtractVersion(current), out var currentVersion))
        {
            return candidateVersion > currentVersion;
        }

        return !string.Equals(ExtractVersion(candidate), ExtractVersion(current), StringComparison.OrdinalIgnoreCase);
    }

    private string GetLatestClientVersionKey()
    {
        return string.IsNullOrWhiteSpace(_latestClientVersionId) ? _latestClientVersion : _latestClientVersionId;
    }

    /// <summary>
    /// Suppression is looked up by both the served id and the version, so the store can match
    /// either one.
    /// </summary>
    private bool IsLatestClientVersionAutoUpdateSuppressed()
    {
        return _updateSafetyStore.IsAutoUpdateSuppressed(_latestClientVersionId, _latestClientVersion);
    }

    /// <summary>
    /// A locked server URL ignores the saved value. The saved access key fills both the persisted
    /// copy and the visible field. _savedNodeName is worked out after NodeName is assigned, so it
    /// reflects the restored name. A missing per-route proxy mode becomes the enum's default value.
    /// </summary>
    private void ApplyResumeState(ClientResumeState state)
    {
        ServerUrl = _isServerUrlLocked ? _embeddedDefaults.ServerUrl : state.ServerUrl;
        _persistedValidAccessKey = state.AccessKey ?? string.Empty;
        AccessKey = state.AccessKey ?? string.Empty;
        NodeId = state.NodeId;
        AppId = string.IsNullOrWhiteSpace(state.AppId)
            ? _settingsStore.DefaultAppId
            : state.AppId;
        NodeName = state.NodeName;
        _savedNodeName = NormalizeNodeNameValue(NodeName);
        RefreshSavedAccessKeyOptions();
        ProxyMode = state.ProxySettings.Mode.ToString();
        ProxyAddress = state.ProxySettings.ProxyAddress ?? string.Empty;
        UseDefaultProxyCredentials = state.ProxySettings.UseDefaultCredentials;
        ProxyUsername = state.ProxySettings.Username ?? string.Empty;
        ProxyPassword = state.ProxySettings.Password ?? string.Empty;
        Routes.Clear();
        foreach (var route in state.Routes)
        {
            var entry = new LocalRouteEntry
            {
                Kind = route.Kind,
                Transport = route.Transport,
                DisplayName = route.DisplayName,
                RouteKey = route.RouteKey,
                LocalHost = route.LocalHost,
                LocalPort = route.LocalPort,
                RemoteRouteKey = route.RemoteRouteKey,
                Notes = route.Notes,
                IsEnabled = route.IsEnabled,
                TargetProxyMode = route.TargetProxyMode.GetValueOrDefault(),
                TargetProxyProfileName = route.TargetProxyProfileName ?? string.Empty
            };
            // Proxy fields the route does not use are cleared before the entry joins Routes.
            ClearRouteProxyFieldsWhenUnused(entry);
            Routes.Add(entry);
        }

        RefreshRouteSuggestions();
        NotifyNodeNameUi();
    }

    /// <summary>
    /// Minimizing hides the window to the tray rather than leaving it on the taskbar.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WpfWindowState.Minimized)
        {
            MinimizeToTray();
        }
    }

    /// <summary>
    /// Unless _allowRealClose is set, closing is cancelled and the window goes to the tray. On a
    /// real close, the tray icon is hidden before it is disposed.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowRealClose)
        {
            e.Cancel = true;
            MinimizeToTray();
            return;
        }

        _trayIcon.Visible = false;
        _brandTrayIcon?.Dispose();
        _trayIcon.Dispose();
        _trayMenu.Dispose();
        base.OnClosing(e);
    }

    /// <summary>
    /// The timers stop first, so no tick runs against an agent that is being disposed, and settings
    /// are saved before the agent goes away. Because of the awaits, base.OnClosed runs only after
    /// both disposals finish.
    /// </summary>
    protected override async void OnClosed(EventArgs e)
    {
        _snapshotTimer.Stop();
        _clientUpdateTimer.Stop();
        SaveLocalSettings();
        _appLease?.Dispose();
        await _activationBroker.DisposeAsync();
        await _agent.DisposeAsync();
        base.OnClosed(e);
    }

    /// <summary>
    /// WPF's PasswordBox.Password cannot be data-bound, so the change event copies it into the
    /// property.
    /// </summary>
    private void ProxyPasswordBox_OnPasswordChanged(object sender, WpfRoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
        {
            ProxyPassword = passwordBox.Password;
        }
    }

    private void TargetProxyProfilePasswordBox_OnPasswordChanged(object sender, WpfRoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
        {
            NewProxyProfilePassword = passwordBox.Password;
        }
    }

    /// <summary>
    /// Returns false, and raises nothing, when the value is equal under the default comparer.
    /// Connection and identity properties also refresh the action buttons, and three of them
    /// refresh the activation broker as well.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        if (propertyName is nameof(ServerUrl) or nameof(AccessKey) or nameof(ConnectionState) or nameof(AppId) or nameof(NodeId) or nameof(NodeName))
        {
            NotifyActionButtonsUi();
        }

        if (propertyName is nameof(ConnectionState) or nameof(AppId) or nameof(NodeId))
        {
            UpdateActivationBrokerState();
        }

        return true;
    }

    /// <summary>
    /// Off the UI thread the handler is queued on the dispatcher, and Unwrap turns the nested task
    /// into the handler's own Task&lt;bool&gt;.
    /// </summary>
    internal Task<bool> HandleActivationRequestAsync(ClientActivationRequest request, bool allowOnlyWhenDisconnected = true)
    {
        return Dispatcher.CheckAccess()
            ? HandleActivationRequestCoreAsync(request, allowOnlyWhenDisconnected)
            : Dispatcher.InvokeAsync(() => HandleActivationRequestCoreAsync(request, allowOnlyWhenDisconnected)).Task.Unwrap();
    }

    /// <summary>
    /// Adapts the broker's call to HandleActivationRequestAsync with its default of acting only
    /// while disconnected, and turns the result into an accepted or refused response message.
    /// </summary>
    private async Task<ClientActivationResponse> HandleActivationRequestFromBrokerAsync(ClientActivationRequest request, CancellationToken cancellationToken)
    {
        var accepted = await HandleActivationRequestAsync(request);
        return accepted
            ? new ClientActivationResponse(true, "Access key was accepted by an existing client instance.")
            : new ClientActivationResponse(false, "This client instance refused the incoming access key.");
    }
}
