/*
 * Handles the main window's button clicks and dialog results: pasting and registering an access
 * key, opening links, disconnecting, resuming after an update, client update and rollback, and
 * editing the local route list through the form, pasted command lines or the route wizard.
 * Handlers that change Routes generally follow one order: change the collection, call
 * SaveLocalSettings and RefreshRouteSuggestions, and then, only while _agent.IsConnected, push
 * BuildEffectiveRoutes to the agent with RegisterRoutesAsync. Wizard changes are split by node. A
 * change targeting this client's NodeId is applied to Routes directly, while changes for other
 * nodes go out through the agent as save or delete messages and need a connection. Busy flags are
 * set before an awaited agent call and cleared in finally, with a notify call on each side so
 * bound controls follow them.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using AldaRio.Shared;
using WinForms = System.Windows.Forms;

namespace AldaRio.Client;

public partial class MainWindow
{
    /// <summary>
    /// Walks the visual tree depth-first and lazily, yielding each descendant of type T in
    /// pre-order. The root itself is never yielded, and a null root yields nothing.
    /// </summary>
    private static IEnumerable<T> EnumerateVisualDescendants<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is null)
        {
            yield break;
        }

        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                yield return match;
            }

            // Recursion also continues below a child that matched, so a T nested inside another T
            // is yielded too.
            foreach (var nested in EnumerateVisualDescendants<T>(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Reports one of three outcomes through _accessKeyStatusMessage, and calls NotifyAccessKeyUi
    /// after each one so the bound status text refreshes.
    /// </summary>
    private void PasteAccessKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!Clipboard.ContainsText())
            {
                _accessKeyStatusMessage = T("Clipboard does not contain an access key.");
                NotifyAccessKeyUi();
                return;
            }

            // A null result from GetText becomes empty. Surrounding whitespace and line breaks
            // from the copied text are trimmed before the key is stored.
            var clipboardText = Clipboard.GetText()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(clipboardText))
            {
                _accessKeyStatusMessage = T("Clipboard text is empty.");
                NotifyAccessKeyUi();
                return;
            }

            AccessKey = clipboardText;
            _accessKeyStatusMessage = T("Access key pasted from clipboard.");
            NotifyAccessKeyUi();
        }
        catch (Exception ex)
        {
            // Clipboard calls can throw. The message is shown both in the status line and in a
            // warning box, and AccessKey is left unchanged.
            _accessKeyStatusMessage = ex.Message;
            NotifyAccessKeyUi();
            MessageBox.Show(this, ex.Message, T("Paste access key"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void CheckClient_Click(object sender, RoutedEventArgs e)
    {
        // Passes false, whereas RunClientUpdateAsync passes true when it refreshes availability
        // after an update while disconnected.
        await RefreshClientUpdateAvailabilityAsync(false);
    }

    /// <summary>
    /// Hands the dialog two callbacks, one for register and one for resend. Each callback calls the
    /// portal with the trimmed ServerUrl and the current proxy settings, then stores and saves the
    /// email.
    /// </summary>
    private async void RegisterAccessKey_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AccessKeyRegistrationDialog(
            _lastEmail,
            async (email, cancellationToken) =>
            {
                var response = await _accessPortalClient.RegisterAsync(ServerUrl.Trim(), email, BuildProxySettings(), cancellationToken);
                // Prefers the email returned by the portal and falls back to the one typed in the
                // dialog when the response carries none.
                _lastEmail = response.Email ?? email;
                SaveLocalSettings();
                return response;
            },
            async (email, cancellationToken) =>
            {
                var response = await _accessPortalClient.ResendAsync(ServerUrl.Trim(), email, BuildProxySettings(), cancellationToken);
                _lastEmail = response.Email ?? email;
                SaveLocalSettings();
                return response;
            },
            url => OpenExternalUrl(url, T("Open subscription")))
        {
            Owner = this
        };
        dialog.ShowDialog();

        // After the modal dialog closes, a non-blank CurrentEmail overrides whatever the callbacks
        // stored. A blank value keeps the callback result.
        if (!string.IsNullOrWhiteSpace(dialog.CurrentEmail))
        {
            _lastEmail = dialog.CurrentEmail;
            SaveLocalSettings();
        }
    }

    private void OpenWebsite_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(AboutWebsiteUrl, T("Open website"));
    }

    private void OpenAgreement_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(AboutTermsOfServiceUrl, T("Open agreement"));
    }

    /// <summary>
    /// A blank URL is ignored silently. Any other URL goes to the shell, and a failure is shown
    /// under the caller's dialog title instead of being thrown.
    /// </summary>
    private void OpenExternalUrl(string url, string dialogTitle)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // UseShellExecute must be true for a URL to open in its default handler; on .NET Core
            // and later it defaults to false.
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, dialogTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        // The maintain flag is cleared and the auto-connect loop stopped before the awaited
        // disconnect, and SaveLocalSettings runs after the flag change.
        _maintainConnectionRequested = false;
        StopAutoConnectLoop();
        SaveLocalSettings();
        await _agent.DisconnectAsync();
        _snapshotTimer.Stop();
        ConnectionState = "Disconnected";
        // Both the pending and the displayed snapshot are dropped, and the snapshot timer is
        // stopped, so no earlier snapshot is shown again once the lists are cleared.
        _pendingDisplaySnapshot = null;
        _displayedSnapshot = null;
        Sessions.Clear();
        Nodes.Clear();
        NetworkRoutes.Clear();
        // StatusSummary is raised by hand so bindings re-read it after the state and the lists
        // changed.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusSummary)));
    }

    /// <summary>
    /// A missing file is only logged. JSON that deserializes to null, such as the literal null,
    /// throws and lands in the catch.
    /// </summary>
    public async Task ResumeFromStateFileAsync(string resumeStatePath)
    {
        try
        {
            if (!File.Exists(resumeStatePath))
            {
                AppendUiLog(TF("Resume state file was not found: {0}", resumeStatePath));
                return;
            }

            var json = await File.ReadAllTextAsync(resumeStatePath, System.Text.Encoding.UTF8);
            var state = JsonSerializer.Deserialize<ClientResumeState>(json, AldaRio.Shared.ProxyJsonContext.Options)
                ?? throw new InvalidOperationException(T("Resume state file is empty or invalid."));

            ApplyResumeState(state);
            await ConnectAsyncCore();
            // The file is deleted only after ConnectAsyncCore succeeds. If connecting throws, the
            // file stays on disk and the state shows "Resume failed".
            File.Delete(resumeStatePath);
            AppendUiLog(T("Restored connection after update."));
        }
        catch (Exception ex)
        {
            ConnectionState = "Resume failed";
            MessageBox.Show(this, ex.Message, T("Resume error"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The flag is set and announced before the await and cleared in finally, so the
            // refresh button state recovers even when the request throws.
            _isRefreshing = true;
            NotifyActionButtonsUi();
            await _agent.RequestSnapshotAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, T("Refresh error"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _isRefreshing = false;
            NotifyActionButtonsUi();
        }
    }

    private async void UpdateClient_Click(object sender, RoutedEventArgs e)
    {
        await RunClientUpdateAsync(false, "manual");
    }

    /// <summary>
    /// The origin value "auto" selects the auto-update status text, and any other value gets the
    /// manual wording. The origin is also passed through to the agent. silentFailure decides
    /// whether an error becomes status text or a warning box.
    /// </summary>
    private async Task RunClientUpdateAsync(bool silentFailure, string origin)
    {
        try
        {
            // EnsureIdentityFields runs before NodeId and AppId are trimmed and sent below.
            EnsureIdentityFields();
            _clientUpdateStatus = origin == "auto"
                ? T("Auto-update is preparing the new client package...")
                : T("Preparing the new client package...");
            _isUpdatingClient = true;
            NotifyClientUpdateUi();
            SaveLocalSettings();

            await _agent.UpdateToLatestAsync(
                ServerUrl.Trim(),
                GetEffectiveAccessKey(),
                NodeId.Trim(),
                AppId.Trim(),
                GetAppliedNodeName(),
                BuildEffectiveRoutes(),
                BuildProxySettings(),
                CancellationToken.None,
                origin);
        }
        catch (Exception ex)
        {
            if (silentFailure)
            {
                _clientUpdateStatus = TF("Auto-update failed: {0}", ex.Message);
                NotifyClientUpdateUi();
            }
            else
            {
                MessageBox.Show(this, ex.Message, T("Client update"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // The finally block always clears the busy flag. While disconnected it starts an
            // availability refresh without awaiting it (the discard keeps this block from
            // waiting), and then it calls EvaluateAutoClientUpdate(true).
            _isUpdatingClient = false;
            NotifyClientUpdateUi();

            if (!_agent.IsConnected)
            {
                _ = RefreshClientUpdateAvailabilityAsync(true);
            }

            EvaluateAutoClientUpdate(true);
        }
    }

    /// <summary>
    /// Needs a rollback candidate and an explicit Yes. Having no candidate shows information and
    /// returns, and any other answer cancels before any state changes.
    /// </summary>
    private async void RollbackClient_Click(object sender, RoutedEventArgs e)
    {
        var rollbackCandidate = _agent.GetRollbackCandidate();
        if (rollbackCandidate is null)
        {
            MessageBox.Show(this, T("A previous client package is not available for rollback yet."), T("Client rollback"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirmation = MessageBox.Show(
            this,
            TF("Roll back this client to {0}?", rollbackCandidate.Version),
            T("Client rollback"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            EnsureIdentityFields();
            _clientUpdateStatus = TF("Rolling back to {0}...", rollbackCandidate.Version);
            _isRollingBackClient = true;
            NotifyClientUpdateUi();
            SaveLocalSettings();

            await _agent.RollbackClientAsync(
                ServerUrl.Trim(),
                GetEffectiveAccessKey(),
                NodeId.Trim(),
                AppId.Trim(),
                GetAppliedNodeName(),
                BuildProxySettings(),
                BuildEffectiveRoutes(),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, T("Client rollback"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _isRollingBackClient = false;
            NotifyClientUpdateUi();
            // Update history is refreshed in finally, so it reloads whether the rollback succeeded
            // or failed.
            RefreshUpdateHistory();
        }
    }

    /// <summary>
    /// Saves the editor fields either as a new route or into the route being edited.
    /// TryBuildRouteEntry validates the basic fields and produces the entry and the error text.
    /// </summary>
    private async void AddRoute_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBuildRouteEntry(
            NewRouteKind,
            NewRouteTransport,
            NewRouteDisplayName,
            NewRouteKey,
            NewRouteHost,
            NewRoutePort,
            NewRouteRemoteKey,
            NewRouteNotes,
            out var route,
            out var error))
        {
            MessageBox.Show(this, error, T("Route validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Parsing ignores case, so "manual" yields Manual. An empty or unknown value falls back to
        // CurrentSettings instead of failing validation.
        route.TargetProxyMode = Enum.TryParse(NewRouteTargetProxyMode, true, out RouteTargetProxyMode targetMode)
            ? targetMode
            : RouteTargetProxyMode.CurrentSettings;
        route.TargetProxyProfileName = string.IsNullOrWhiteSpace(NewRouteTargetProxyProfileName) ? string.Empty : NewRouteTargetProxyProfileName.Trim();
        route.IsEnabled = NewRouteEnabled;
        ClearRouteProxyFieldsWhenUnused(route);

        // A published route in Manual mode must name a saved profile, and that name must match an
        // entry in ProxyProfiles case-insensitively. Otherwise nothing is saved.
        if (route.Kind == RouteKind.Publish && route.TargetProxyMode == RouteTargetProxyMode.Manual)
        {
            if (string.IsNullOrWhiteSpace(route.TargetProxyProfileName))
            {
                MessageBox.Show(this, T("Choose a saved manual target proxy profile for this published route."), T("Route validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ProxyProfiles.Any(profile => string.Equals(profile.Name, route.TargetProxyProfileName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, TF("Saved target proxy profile '{0}' was not found.", route.TargetProxyProfileName), T("Route validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Editing needs both the flag and a selection. If the flag is set but SelectedRoute is
        // null, the route is added as a new entry.
        if (_isEditingRoute && SelectedRoute is not null)
        {
            // Fields are copied into the existing instance rather than replacing it, so the item
            // keeps its place and identity in Routes.
            SelectedRoute.Kind = route.Kind;
            SelectedRoute.Transport = route.Transport;
            SelectedRoute.DisplayName = route.DisplayName;
            SelectedRoute.RouteKey = route.RouteKey;
            SelectedRoute.LocalHost = route.LocalHost;
            SelectedRoute.LocalPort = route.LocalPort;
            SelectedRoute.RemoteRouteKey = route.RemoteRouteKey;
            SelectedRoute.Notes = route.Notes;
            SelectedRoute.IsEnabled = route.IsEnabled;
            SelectedRoute.TargetProxyMode = route.TargetProxyMode;
            SelectedRoute.TargetProxyProfileName = route.TargetProxyProfileName;
            // These two properties depend on the selected route's state, so they are raised after
            // its fields change.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ToggleRouteEnabledButtonText)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsToggleRouteEnabledButtonEnabled)));
        }
        else
        {
            Routes.Add(route);
        }

        SaveLocalSettings();
        RefreshRouteSuggestions();
        ResetRouteEditor();

        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
        }
    }

    /// <summary>
    /// Flips IsEnabled on the selected route and re-registers routes when connected.
    /// RefreshRouteSuggestions is not called here.
    /// </summary>
    private async void ToggleRouteEnabled_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRoute is null)
        {
            return;
        }

        SelectedRoute.IsEnabled = !SelectedRoute.IsEnabled;
        if (_isEditingRoute)
        {
            // AddRoute writes NewRouteEnabled into IsEnabled, so without this line saving an open
            // edit would restore the old value.
            NewRouteEnabled = SelectedRoute.IsEnabled;
        }

        SaveLocalSettings();
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ToggleRouteEnabledButtonText)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsToggleRouteEnabledButtonEnabled)));

        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
        }
    }

    /// <summary>
    /// Import is all-or-nothing: every line is parsed first, and a single error aborts the whole
    /// import and lists every failing line.
    /// </summary>
    private async void ApplyRouteCommands_Click(object sender, RoutedEventArgs e)
    {
        var parsedRoutes = new List<LocalRouteEntry>();
        var errors = new List<string>();
        // Both CRLF and LF endings split lines. A lone trailing CR stays in the line until the
        // Trim below removes it.
        var lines = RouteCommandsText.Split(["\r\n", "\n"], StringSplitOptions.None);
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            // Blank lines and lines starting with '#' are skipped. They still count toward the
            // reported line number.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
            {
                continue;
            }

            try
            {
                parsedRoutes.Add(ParseRouteCommand(line));
            }
            catch (Exception ex)
            {
                errors.Add($"Line {index + 1}: {ex.Message}");
            }
        }

        if (errors.Count > 0)
        {
            MessageBox.Show(this, string.Join(Environment.NewLine, errors), T("Route command import"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (parsedRoutes.Count == 0)
        {
            MessageBox.Show(this, T("Add at least one command line before importing."), T("Route command import"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        foreach (var route in parsedRoutes)
        {
            Routes.Add(route);
        }

        // The command box is cleared only after the parsed routes have been added.
        RouteCommandsText = string.Empty;
        SaveLocalSettings();
        RefreshRouteSuggestions();

        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
        }

        MessageBox.Show(this, TF("Imported {0} route command(s).", parsedRoutes.Count), T("Route command import"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void RemoveRoute_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRoute is null)
        {
            return;
        }

        Routes.Remove(SelectedRoute);
        SaveLocalSettings();
        RefreshRouteSuggestions();
        // The editor is reset after removal, so it no longer refers to the removed route.
        ResetRouteEditor();

        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
        }
    }

    private void EditRoute_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRoute is null)
        {
            return;
        }

        LoadRouteIntoEditor(SelectedRoute);
    }

    private void CancelRouteEdit_Click(object sender, RoutedEventArgs e)
    {
        ResetRouteEditor();
    }

    private void OpenRouteWizard_Click(object sender, RoutedEventArgs e)
    {
        OpenRouteWizard(RouteWizardAction.Create);
    }

    private void EditNetworkRouteWizard_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedNetworkRoute is null)
        {
            MessageBox.Show(this, T("Choose a network route to edit."), T("Route wizard"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        OpenRouteWizard(RouteWizardAction.Edit);
    }

    private void OpenRouteWizard(RouteWizardAction initialAction)
    {
        // Only one wizard is shown at a time. A visible existing dialog is brought forward instead
        // of opening a second one.
        if (_routeWizardDialog is { IsVisible: true } existingRouteWizardDialog)
        {
            existingRouteWizardDialog.Activate();
            return;
        }

        EnsureIdentityFields();
        // The collections are copied with ToList, so the dialog works on lists that later changes
        // to Nodes or Routes do not alter, although the items are shared.
        var dialog = new RouteWizardDialog(
            NodeId.Trim(),
            GetAppliedNodeName(),
            Nodes.ToList(),
            NetworkRoutes.ToList(),
            ProxyProfiles.ToList(),
            SelectedNetworkRoute,
            initialAction)
        {
            Owner = this
        };
        _routeWizardDialog = dialog;
        dialog.Closed += RouteWizardDialog_Closed;
        // The wizard is modeless, so its result is handled in RouteWizardDialog_Closed rather than
        // after this call.
        dialog.Show();
        dialog.Activate();
    }

    /// <summary>
    /// Runs when the wizard closes. A null Result means nothing is applied, and each action runs
    /// only when its list is non-empty.
    /// </summary>
    private async void RouteWizardDialog_Closed(object? sender, EventArgs e)
    {
        if (sender is not RouteWizardDialog dialog)
        {
            return;
        }

        // Unsubscribing lets the closed dialog be released. The field is cleared only when it
        // still refers to this dialog.
        dialog.Closed -= RouteWizardDialog_Closed;
        if (ReferenceEquals(_routeWizardDialog, dialog))
        {
            _routeWizardDialog = null;
        }

        if (dialog.Result is null)
        {
            return;
        }

        try
        {
            switch (dialog.Result.Action)
            {
                case RouteWizardAction.Create when dialog.Result.RouteChanges.Count > 0:
                    await ApplyRouteChangesFromWizardAsync(dialog.Result.RouteChanges, dialog.Result.Action);
                    break;
                case RouteWizardAction.Edit when dialog.Result.RouteChanges.Count > 0:
                    await ApplyRouteChangesFromWizardAsync(dialog.Result.RouteChanges, dialog.Result.Action);
                    break;
                case RouteWizardAction.Delete when dialog.Result.NetworkRoutes.Count > 0:
                    await DeleteNetworkRoutesFromWizardAsync(dialog.Result.NetworkRoutes);
                    break;
            }
        }
        catch (Exception ex)
        {
            // The catch matters because an exception escaping an async void handler is rethrown on
            // the dispatcher.
            MessageBox.Show(this, ex.Message, T("Route wizard"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Checks every involved node before changing anything, then applies each change locally or
    /// remotely and counts both kinds for the summary.
    /// </summary>
    private async Task ApplyRouteChangesFromWizardAsync(IReadOnlyList<RouteWizardRouteChange> changes, RouteWizardAction action)
    {
        if (changes.Count == 0)
        {
            return;
        }

        // Gathers target and original node ids, skipping blank ids and this node, and
        // de-duplicates them ignoring case. It returns the first one absent from Nodes, and that
        // aborts the whole batch.
        var unavailableNodeId = changes
            .SelectMany(change => new[] { change.TargetNodeId, change.OriginalRoute?.NodeId ?? string.Empty })
            .Where(nodeId => !string.IsNullOrWhiteSpace(nodeId))
            .Where(nodeId => !IsCurrentNode(nodeId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(nodeId => !Nodes.Any(node => string.Equals(node.NodeId, nodeId, StringComparison.OrdinalIgnoreCase)));
        if (!string.IsNullOrWhiteSpace(unavailableNodeId))
        {
            MessageBox.Show(
                this,
                TF("Selected route node '{0}' is not online. Open that client before editing its route.", unavailableNodeId),
                T("Route wizard"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // && binds tighter than ||, so a connection is needed when a target is another node, or
        // when an original route exists on another node.
        if (changes.Any(change => !IsCurrentNode(change.TargetNodeId) || change.OriginalRoute is not null && !IsCurrentNode(change.OriginalRoute.NodeId)) && !_agent.IsConnected)
        {
            MessageBox.Show(this, T("Connect first to manage routes on another node."), T("Route wizard"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var localChanges = 0;
        var remoteRequests = 0;
        foreach (var change in changes)
        {
            var originalMessage = change.OriginalRoute is null ? null : ToDeleteRouteMessage(change.OriginalRoute);
            // A route moving between nodes is first deleted on its old node, and the save is then
            // sent without an original. For example, an original on node B with target A deletes
            // on B and then saves on A as new.
            if (originalMessage is not null && !string.Equals(originalMessage.NodeId, change.TargetNodeId, StringComparison.OrdinalIgnoreCase))
            {
                await _agent.DeleteRouteAsync(originalMessage, CancellationToken.None);
                originalMessage = null;
            }

            var message = ToSaveRouteMessage(change, originalMessage);
            if (IsCurrentNode(change.TargetNodeId))
            {
                await ApplyRouteSaveCommandAsync(message);
                localChanges++;
            }
            else
            {
                await _agent.SaveRouteAsync(message, CancellationToken.None);
                remoteRequests++;
            }
        }

        // One snapshot request after the whole batch refreshes the node and route views.
        if (_agent.IsConnected)
        {
            await _agent.RequestSnapshotAsync(CancellationToken.None);
        }

        var resultText = action == RouteWizardAction.Edit
            ? TF("Route wizard saved {0} route part(s): {1} local, {2} remote request(s).", changes.Count, localChanges, remoteRequests)
            : TF("Route wizard applied {0} route part(s): {1} local, {2} remote request(s).", changes.Count, localChanges, remoteRequests);
        MessageBox.Show(this, resultText, T("Route wizard"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Applies a save to this client's Routes and ignores messages addressed to other nodes.
    /// </summary>
    private async Task ApplyRouteSaveCommandAsync(SaveRouteMessage message)
    {
        if (!IsCurrentNode(message.NodeId))
        {
            return;
        }

        var route = FromRouteRegistration(message.Route);
        ClearRouteProxyFieldsWhenUnused(route);

        if (message.OriginalRoute is not null)
        {
            // The original entry is removed only when the new route does not match it according to
            // MatchesDeleteRoute. A route renamed from "web" to "web2" drops the old entry and
            // adds a new one, while an unchanged key keeps the entry for the in-place update
            // below.
            var originalLocalRoute = FindMatchingLocalRoute(message.OriginalRoute);
            if (originalLocalRoute is not null && !MatchesDeleteRoute(route, message.OriginalRoute))
            {
                Routes.Remove(originalLocalRoute);
            }
        }

        // This is an upsert keyed on Kind, Transport and the persisted route key. A match is
        // overwritten in place, and otherwise the route is appended.
        var existingLocalRoute = FindMatchingLocalRoute(route);
        if (existingLocalRoute is null)
        {
            Routes.Add(route);
        }
        else
        {
            CopyLocalRoute(existingLocalRoute, route);
        }

        SaveLocalSettings();
        RefreshRouteSuggestions();

        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
            await _agent.RequestSnapshotAsync(CancellationToken.None);
        }

        AppendUiLog(TF("Route '{0}' was saved by wizard command.", route.EffectiveRouteKey));
    }

    private SaveRouteMessage ToSaveRouteMessage(RouteWizardRouteChange change, DeleteRouteMessage? originalRoute)
    {
        // The registration is addressed to the trimmed target node with AppId set to null. The
        // fourth message argument carries this client's own trimmed NodeId.
        var registration = change.Route.ToRegistration(change.TargetNodeId, string.Empty) with
        {
            NodeId = change.TargetNodeId.Trim(),
            AppId = null,
        };
        return new SaveRouteMessage(change.TargetNodeId.Trim(), registration, originalRoute, NodeId.Trim());
    }

    /// <summary>
    /// Null RemoteRouteKey and Notes become empty. The proxy mode and profile are kept only for
    /// Publish routes, and every other kind gets CurrentSettings and an empty name.
    /// </summary>
    private static LocalRouteEntry FromRouteRegistration(RouteRegistration route)
    {
        var targetMode = Enum.TryParse(route.TargetProxyMode, true, out RouteTargetProxyMode parsedMode)
            ? parsedMode
            : RouteTargetProxyMode.CurrentSettings;
        return new LocalRouteEntry
        {
            Kind = route.Kind,
            Transport = route.Transport,
            DisplayName = route.DisplayName,
            RouteKey = route.RouteKey,
            LocalHost = route.LocalHost,
            LocalPort = route.LocalPort,
            RemoteRouteKey = route.RemoteRouteKey ?? string.Empty,
            Notes = route.Notes ?? string.Empty,
            IsEnabled = route.Enabled,
            TargetProxyMode = route.Kind == RouteKind.Publish ? targetMode : RouteTargetProxyMode.CurrentSettings,
            TargetProxyProfileName = route.Kind == RouteKind.Publish ? route.TargetProxyProfileName ?? string.Empty : string.Empty,
        };
    }

    private bool IsCurrentNode(string? nodeId)
    {
        // Both sides are trimmed and compared ignoring case, so " node-a " matches "NODE-A". A
        // null id never matches a non-null NodeId.
        return string.Equals(nodeId?.Trim(), NodeId.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Overwrites every field of target, including ResolvedTargetProxySettings, so the instance
    /// already held in Routes keeps its identity.
    /// </summary>
    private static void CopyLocalRoute(LocalRouteEntry target, LocalRouteEntry source)
    {
        target.Kind = source.Kind;
        target.Transport = source.Transport;
        target.DisplayName = source.DisplayName;
        target.RouteKey = source.RouteKey;
        target.LocalHost = source.LocalHost;
        target.LocalPort = source.LocalPort;
        target.RemoteRouteKey = source.RemoteRouteKey;
        target.Notes = source.Notes;
        target.IsEnabled = source.IsEnabled;
        target.TargetProxyMode = source.TargetProxyMode;
        target.TargetProxyProfileName = source.TargetProxyProfileName;
        target.ResolvedTargetProxySettings = source.ResolvedTargetProxySettings;
    }

    /// <summary>
    /// Needs a connection, even for routes on this node, because every delete is sent through the
    /// agent.
    /// </summary>
    private async Task DeleteNetworkRoutesFromWizardAsync(IReadOnlyCollection<NetworkRouteView> routes)
    {
        if (!_agent.IsConnected)
        {
            MessageBox.Show(this, T("Connect first to delete a network route."), T("Route wizard"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Routes that map to the same BuildDeleteMessageKey, compared ignoring case, are sent
        // once, and the first of each group is kept. The logged count is the count after this
        // de-duplication.
        var messages = routes
            .Select(ToDeleteRouteMessage)
            .GroupBy(BuildDeleteMessageKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        foreach (var message in messages)
        {
            await _agent.DeleteRouteAsync(message, CancellationToken.None);
        }

        await _agent.RequestSnapshotAsync(CancellationToken.None);
        AppendUiLog(TF("Route wizard requested deletion of {0} route part(s).", messages.Count));
    }

    /// <summary>
    /// Handles a delete aimed at this node. A message for another node, or one with no matching
    /// local route, changes nothing.
    /// </summary>
    private async Task ApplyRouteDeleteCommandAsync(DeleteRouteMessage message)
    {
        if (!string.Equals(message.NodeId, NodeId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var localRoute = FindMatchingLocalRoute(message);
        if (localRoute is null)
        {
            return;
        }

        Routes.Remove(localRoute);
        SaveLocalSettings();
        RefreshRouteSuggestions();
        AppendUiLog(TF("Route '{0}' was removed from this client by a server command.", message.RouteKey));

        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
        }
    }

    private LocalRouteEntry? FindMatchingLocalRoute(NetworkRouteView route)
    {
        // Returns the first local route that MatchesNetworkRoute pairs with the given network
        // route, or null.
        return Routes.FirstOrDefault(localRoute => MatchesNetworkRoute(localRoute, route));
    }

    private LocalRouteEntry? FindMatchingLocalRoute(LocalRouteEntry route)
    {
        // Local routes match when Kind and Transport are equal and the persisted keys are equal
        // ignoring case. The first match wins.
        return Routes.FirstOrDefault(localRoute =>
            localRoute.Kind == route.Kind &&
            localRoute.Transport == route.Transport &&
            string.Equals(BuildPersistedRouteKey(localRoute), BuildPersistedRouteKey(route), StringComparison.OrdinalIgnoreCase));
    }
}
