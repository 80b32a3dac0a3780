/*
 * Handles the main window's user actions: connecting, pasting and registering access keys,
 * disconnecting, resuming after an update, updating or rolling back the client, editing and
 * importing routes, the route-key autocomplete popup, saved target proxy profiles and closing
 * sessions. Most handlers that change state follow one order: change the observable collections or
 * fields, persist everything through SaveLocalSettings, then push BuildEffectiveRoutes to the
 * agent, but only when _agent.IsConnected. Update and rollback persist settings before calling the
 * agent. The autocomplete handlers share the flags _isRouteKeyEditorFocused, _routeKeyFilterText
 * and the popup state to decide when suggestions open, preview and close.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using AldaRio.Shared;

namespace AldaRio.Client.CS;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one ClientLocalSettings snapshot of the whole window state and hands it to
    /// _settingsStore. EnsureIdentityFields and CaptureCurrentRoutesIntoActiveProfile run before
    /// the snapshot is built, so anything they change is included in the saved values.
    /// </summary>
    private void SaveLocalSettings()
    {
        EnsureIdentityFields();
        CaptureCurrentRoutesIntoActiveProfile();
        // ServerUrl is written as null while the URL is locked. The stored access key comes from
        // _persistedValidAccessKey, not from the editable AccessKey property. Routes and proxy
        // profiles are stored as state objects built by ToRouteState and ToState.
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
            AutoUpdateClientEnabled = AutoUpdateClientEnabled
        });
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        await TryConnectCurrentAccessKeyAsync();
    }

    /// <summary>
    /// Every outcome, including a thrown exception, sets _accessKeyStatusMessage and then calls
    /// NotifyAccessKeyUi, so the status text always reflects the last attempt.
    /// </summary>
    private void PasteAccessKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!Clipboard.ContainsText())
            {
                _accessKeyStatusMessage = "Clipboard does not contain an access key.";
                NotifyAccessKeyUi();
                return;
            }

            // A null clipboard result becomes empty, and the text is trimmed. For example, "
            // abc\r\n" becomes "abc", while whitespace-only text becomes empty and is rejected
            // below.
            var value = Clipboard.GetText()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                _accessKeyStatusMessage = "Clipboard text is empty.";
                NotifyAccessKeyUi();
                return;
            }

            // Only fills the access key field. Connecting is left to Connect_Click.
            AccessKey = value;
            _accessKeyStatusMessage = "Access key pasted from clipboard.";
            NotifyAccessKeyUi();
        }
        catch (Exception ex)
        {
            // Clipboard calls can throw when another process holds the clipboard. The message is
            // shown both in the status text and in a warning box.
            _accessKeyStatusMessage = ex.Message;
            NotifyAccessKeyUi();
            MessageBox.Show(this, ex.Message, "Paste access key", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void CheckClient_Click(object sender, RoutedEventArgs e)
    {
        // Passes silentFailure false, so errors are reported to the user. The background refresh
        // in RunClientUpdateAsync passes true instead.
        await RefreshClientUpdateAvailabilityAsync(silentFailure: false);
    }

    /// <summary>
    /// Opens a modal dialog and passes it three callbacks: register, resend and open a URL. The
    /// register and resend callbacks call the portal with the trimmed ServerUrl and the current
    /// proxy settings. Each one remembers the email and saves settings immediately, so the email is
    /// kept even if the dialog is later cancelled.
    /// </summary>
    private async void RegisterAccessKey_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AccessKeyRegistrationDialog(
            _lastEmail,
            async (email, cancellationToken) =>
            {
                var result = await _accessPortalClient.RegisterAsync(ServerUrl.Trim(), email, BuildProxySettings(), cancellationToken);
                // Prefers the email returned by the server and falls back to the typed email when
                // the result carries null.
                _lastEmail = result.Email ?? email;
                SaveLocalSettings();
                return result;
            },
            async (email, cancellationToken) =>
            {
                var result = await _accessPortalClient.ResendAsync(ServerUrl.Trim(), email, BuildProxySettings(), cancellationToken);
                _lastEmail = result.Email ?? email;
                SaveLocalSettings();
                return result;
            },
            url =>
            {
                try
                {
                    // UseShellExecute must be true for a URL to open in the default handler on
                    // .NET Core and later. Any failure is shown as a warning instead of escaping
                    // the callback.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Open subscription", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            })
        {
            Owner = this
        };

        // ShowDialog blocks until the dialog closes. A non-blank CurrentEmail then overrides
        // _lastEmail and is saved again. A blank one leaves whatever value the callbacks stored.
        dialog.ShowDialog();
        if (!string.IsNullOrWhiteSpace(dialog.CurrentEmail))
        {
            _lastEmail = dialog.CurrentEmail;
            SaveLocalSettings();
        }
    }

    /// <summary>
    /// Awaits the agent disconnect first, then stops the snapshot timer and empties the session,
    /// node and network route lists. StatusSummary is raised by hand because no setter here raises
    /// it.
    /// </summary>
    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        await _agent.DisconnectAsync();
        _snapshotTimer.Stop();
        ConnectionState = "Disconnected";
        Sessions.Clear();
        Nodes.Clear();
        NetworkRoutes.Clear();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusSummary)));
    }

    /// <summary>
    /// Restores identity and route state from a JSON file, then reconnects. A missing file only
    /// logs and returns. Any read, parse, apply or connect failure sets ConnectionState to "Resume
    /// failed" and shows a warning.
    /// </summary>
    public async Task ResumeFromStateFileAsync(string resumeStatePath)
    {
        try
        {
            if (!File.Exists(resumeStatePath))
            {
                // Logs are inserted at index 0, so the newest entry stays at the top. LogsText is
                // raised because it is derived from Logs.
                Logs.Insert(0, $"[{DateTime.Now:HH:mm:ss}] Resume state file was not found: {resumeStatePath}");
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogsText)));
                return;
            }

            var resumeState = JsonSerializer.Deserialize<ClientResumeState>(
                await File.ReadAllTextAsync(resumeStatePath, Encoding.UTF8),
                ProxyJsonContext.Options);
            // Deserialize returns null when the file holds the JSON literal null. Malformed JSON
            // throws instead, and both cases reach the catch block.
            if (resumeState is null)
            {
                throw new InvalidOperationException("Resume state file is empty or invalid.");
            }

            ApplyResumeState(resumeState);

            await ConnectAsyncCore();
            // The file is deleted only after ConnectAsyncCore succeeds, so a failed reconnect
            // leaves it in place for another attempt.
            File.Delete(resumeStatePath);
            Logs.Insert(0, $"[{DateTime.Now:HH:mm:ss}] Restored connection after update.");
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogsText)));
        }
        catch (Exception ex)
        {
            ConnectionState = "Resume failed";
            MessageBox.Show(this, ex.Message, "Resume error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// _isRefreshing is raised around the snapshot request. The finally block always clears it, so
    /// the action buttons come back even after an error.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _isRefreshing = true;
            NotifyActionButtonsUi();
            await _agent.RequestSnapshotAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Refresh error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _isRefreshing = false;
            NotifyActionButtonsUi();
        }
    }

    private async void UpdateClient_Click(object sender, RoutedEventArgs e)
    {
        await RunClientUpdateAsync(silentFailure: false, origin: "manual");
    }

    /// <summary>
    /// Shared by manual and automatic updates. Only origin "auto" selects the auto-update status
    /// text; any other value gets the manual text. Settings are saved before the agent call, so the
    /// current identity, routes and proxy values are on disk when the update starts.
    /// </summary>
    private async Task RunClientUpdateAsync(bool silentFailure, string origin)
    {
        try
        {
            EnsureIdentityFields();
            _clientUpdateStatus = origin == "auto"
                ? "Auto-update is preparing the new client package..."
                : "Preparing the new client package...";
            _isUpdatingClient = true;
            NotifyClientUpdateUi();
            SaveLocalSettings();
            await _agent.UpdateToLatestAsync(ServerUrl.Trim(), GetEffectiveAccessKey(), NodeId.Trim(), AppId.Trim(), GetAppliedNodeName(), BuildEffectiveRoutes(), BuildProxySettings(), CancellationToken.None, origin);
        }
        catch (Exception ex)
        {
            // In silent mode the error goes to the status line instead of a message box.
            if (silentFailure)
            {
                _clientUpdateStatus = $"Auto-update failed: {ex.Message}";
                NotifyClientUpdateUi();
                // Returning from the catch block still runs finally, which clears
                // _isUpdatingClient.
                return;
            }

            MessageBox.Show(this, ex.Message, "Client update", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs whether the update succeeded or failed. It clears the busy flag, then calls
            // EvaluateAutoClientUpdate(true) in every case.
            _isUpdatingClient = false;
            NotifyClientUpdateUi();
            if (!_agent.IsConnected)
            {
                // Fire-and-forget: the task is discarded, not awaited, so EvaluateAutoClientUpdate
                // runs without waiting for the availability check. The check runs only while
                // disconnected.
                _ = RefreshClientUpdateAvailabilityAsync(silentFailure: true);
            }
            EvaluateAutoClientUpdate(true);
        }
    }

    /// <summary>
    /// With no rollback candidate, nothing changes and an information box is shown. Any answer
    /// other than Yes, including closing the box, cancels. Otherwise this follows the same prepare,
    /// save and agent-call steps as an update.
    /// </summary>
    private async void RollbackClient_Click(object sender, RoutedEventArgs e)
    {
        var candidate = _agent.GetRollbackCandidate();
        if (candidate is null)
        {
            MessageBox.Show(this, "A previous client package is not available for rollback yet.", "Client rollback", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirmation = MessageBox.Show(
            this,
            $"Roll back this client to {candidate.Version}?",
            "Client rollback",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            EnsureIdentityFields();
            _clientUpdateStatus = $"Rolling back to {candidate.Version}...";
            _isRollingBackClient = true;
            NotifyClientUpdateUi();
            SaveLocalSettings();
            await _agent.RollbackToPreviousVersionAsync(
                ServerUrl.Trim(),
                GetEffectiveAccessKey(),
                NodeId.Trim(),
                AppId.Trim(),
                GetAppliedNodeName(),
                BuildEffectiveRoutes(),
                BuildProxySettings(),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Client rollback", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _isRollingBackClient = false;
            NotifyClientUpdateUi();
            // Refreshes the update history after both success and failure.
            RefreshUpdateHistory();
        }
    }

    /// <summary>
    /// Handles both adding a new route and saving an edited one. Field validation is delegated to
    /// TryBuildRouteEntry, whose error text is shown as is.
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
            MessageBox.Show(this, error, "Route validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Parsing ignores case, so "manual" maps to Manual. Text that fails to parse falls back to
        // CurrentSettings instead of blocking the save.
        if (!Enum.TryParse<RouteTargetProxyMode>(NewRouteTargetProxyMode, true, out var targetProxyMode))
        {
            targetProxyMode = RouteTargetProxyMode.CurrentSettings;
        }

        route.TargetProxyMode = targetProxyMode;
        route.TargetProxyProfileName = string.IsNullOrWhiteSpace(NewRouteTargetProxyProfileName)
            ? string.Empty
            : NewRouteTargetProxyProfileName.Trim();
        route.IsEnabled = NewRouteEnabled;
        ClearRouteProxyFieldsWhenUnused(route);
        // A Publish route in Manual mode must name a saved profile. The name is matched ignoring
        // case, so "Office" matches a profile named "office". Other kinds or modes skip this
        // check.
        if (route.Kind == RouteKind.Publish &&
            route.TargetProxyMode == RouteTargetProxyMode.Manual)
        {
            if (string.IsNullOrWhiteSpace(route.TargetProxyProfileName))
            {
                MessageBox.Show(this, "Choose a saved manual target proxy profile for this published route.", "Route validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ProxyProfiles.Any(profile => string.Equals(profile.Name, route.TargetProxyProfileName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, $"Saved target proxy profile '{route.TargetProxyProfileName}' was not found.", "Route validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Copies the fields onto the existing SelectedRoute object instead of replacing it, so its
        // place in Routes is kept. If edit mode is set but nothing is selected, the route is
        // appended instead. The toggle-button properties are raised because IsEnabled may have
        // changed.
        if (_isEditingRoute && SelectedRoute != null)
        {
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
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToggleRouteEnabledButtonText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsToggleRouteEnabledButtonEnabled)));
        }
        else
        {
            Routes.Add(route);
        }
        // Both paths then persist, refresh suggestions and leave edit mode. The agent is updated
        // only while connected.
        SaveLocalSettings();
        RefreshRouteSuggestions();
        ResetRouteEditor();

        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
        }
    }

    /// <summary>
    /// Flips the selected route's enabled state.
    /// </summary>
    private async void ToggleRouteEnabled_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRoute is null)
        {
            return;
        }

        SelectedRoute.IsEnabled = !SelectedRoute.IsEnabled;
        // Mirrors the new state into the editor while editing. AddRoute copies NewRouteEnabled
        // onto the route, so without this a later save of the edit would undo the toggle.
        if (_isEditingRoute)
        {
            NewRouteEnabled = SelectedRoute.IsEnabled;
        }
        SaveLocalSettings();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToggleRouteEnabledButtonText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsToggleRouteEnabledButtonEnabled)));
        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
        }
    }

    /// <summary>
    /// Imports routes in bulk, one command per line. The import is all or nothing: if any line
    /// fails, nothing is added. Parsed routes are appended without checking for duplicates.
    /// </summary>
    private async void ApplyRouteCommands_Click(object sender, RoutedEventArgs e)
    {
        var parsedRoutes = new List<LocalRouteEntry>();
        var errors = new List<string>();
        // CRLF and LF both split lines. A lone trailing CR is removed by Trim. For example,
        // "a\r\nb\n" gives "a", "b" and an empty line, and the empty line is skipped.
        var lines = RouteCommandsText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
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
                // index + 1 counts skipped blank and # lines too, so the reported number matches
                // the line in the text box.
                errors.Add($"Line {index + 1}: {ex.Message}");
            }
        }

        if (errors.Count > 0)
        {
            MessageBox.Show(this, string.Join(Environment.NewLine, errors), "Route command import", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (parsedRoutes.Count == 0)
        {
            MessageBox.Show(this, "Add at least one command line before importing.", "Route command import", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        foreach (var route in parsedRoutes)
        {
            Routes.Add(route);
        }

        // The text box is cleared only after a successful import, so any failed input stays
        // available for correction.
        RouteCommandsText = string.Empty;
        SaveLocalSettings();
        RefreshRouteSuggestions();

        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
        }

        MessageBox.Show(this, $"Imported {parsedRoutes.Count} route command(s).", "Route command import", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Removes the selected route by reference and resets the editor, which also ends editing of
    /// the removed route.
    /// </summary>
    private async void RemoveRoute_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRoute is null)
        {
            return;
        }

        Routes.Remove(SelectedRoute);
        SaveLocalSettings();
        RefreshRouteSuggestions();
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

    /// <summary>
    /// A one-shot suppression flag skips opening the popup on a single focus and is cleared at
    /// once. Otherwise the filter is seeded from NewRouteEffectiveKey and the suggestions open.
    /// </summary>
    private void RouteKeyTextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        _isRouteKeyEditorFocused = true;
        if (_suppressRouteKeySuggestionsOnNextFocus)
        {
            _suppressRouteKeySuggestionsOnNextFocus = false;
            return;
        }

        _routeKeyFilterText = NewRouteEffectiveKey ?? string.Empty;
        UpdateFilteredRouteKeySuggestions(openPopup: true);
        PreviewSelectedRouteKeySuggestion();
    }

    private void RouteKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips text changes made by the code itself, so applying a suggestion does not refilter
        // the list.
        if (_isUpdatingRouteKeyText)
        {
            return;
        }

        // The filter falls back from the text box to NewRouteEffectiveKey and then to empty. The
        // popup opens only while the editor has focus.
        _routeKeyFilterText = RouteKeyTextBox?.Text ?? NewRouteEffectiveKey ?? string.Empty;
        UpdateFilteredRouteKeySuggestions(openPopup: _isRouteKeyEditorFocused);
        PreviewSelectedRouteKeySuggestion();
    }

    private void RouteKeyTextBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        _isRouteKeyEditorFocused = false;
        // Deferred at Background priority so focus can settle first. If focus has moved into the
        // text box or the suggestion list, for example by clicking an item, the popup stays open.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (RouteKeyTextBox?.IsKeyboardFocusWithin == true ||
                RouteKeySuggestionsListBox?.IsKeyboardFocusWithin == true)
            {
                return;
            }

            // The typed filter is restored unless a suggestion is being committed.
            CloseRouteKeySuggestions(restoreTypedFilter: !_isCommittingRouteKeySuggestion);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Any nonzero scroll closes the popup and restores the typed text, since a WPF popup does not
    /// follow its target as the content scrolls.
    /// </summary>
    private void RoutingScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.VerticalChange != 0 || e.HorizontalChange != 0)
        {
            CloseRouteKeySuggestions(restoreTypedFilter: true);
        }
    }

    private void RouteKeyTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // While a previewed suggestion is shown in place of the typed text, the typed filter is
        // restored first for keys that ShouldRestoreRouteKeyFilterBeforeInput accepts.
        if (IsRouteKeySuggestionsPopupOpen &&
            RouteKeyTextBox is not null &&
            !string.Equals(RouteKeyTextBox.Text, _routeKeyFilterText ?? string.Empty, StringComparison.Ordinal) &&
            ShouldRestoreRouteKeyFilterBeforeInput(e))
        {
            RestoreRouteKeyFilterText();
        }

        // With no suggestions, only Down does anything: it refilters and opens the popup. Other
        // keys go to the text box unchanged.
        if (FilteredRouteKeySuggestions.Count == 0)
        {
            if (e.Key == System.Windows.Input.Key.Down)
            {
                UpdateFilteredRouteKeySuggestions(openPopup: true);
                e.Handled = true;
            }
            return;
        }

        if (e.Key == System.Windows.Input.Key.Down)
        {
            if (!IsRouteKeySuggestionsPopupOpen)
            {
                IsRouteKeySuggestionsPopupOpen = true;
            }
            // Stops at the last item. With 5 suggestions, index 4 stays 4, and -1 moves to 0.
            RouteKeySuggestionSelectedIndex = Math.Min(RouteKeySuggestionSelectedIndex + 1, FilteredRouteKeySuggestions.Count - 1);
            ScrollSelectedRouteKeySuggestionIntoView();
            PreviewSelectedRouteKeySuggestion();
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Up)
        {
            if (!IsRouteKeySuggestionsPopupOpen)
            {
                IsRouteKeySuggestionsPopupOpen = true;
            }
            // Stops at the first item. Both -1 and 0 give 0.
            RouteKeySuggestionSelectedIndex = RouteKeySuggestionSelectedIndex <= 0 ? 0 : RouteKeySuggestionSelectedIndex - 1;
            ScrollSelectedRouteKeySuggestionIntoView();
            PreviewSelectedRouteKeySuggestion();
            e.Handled = true;
            return;
        }

        // Enter commits only when the index points at a real item. Otherwise the key goes to the
        // text box.
        if (e.Key == System.Windows.Input.Key.Enter &&
            IsRouteKeySuggestionsPopupOpen &&
            RouteKeySuggestionSelectedIndex >= 0 &&
            RouteKeySuggestionSelectedIndex < FilteredRouteKeySuggestions.Count)
        {
            CommitRouteKeySuggestion(FilteredRouteKeySuggestions[RouteKeySuggestionSelectedIndex]);
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Tab &&
            !string.IsNullOrWhiteSpace(ActiveRouteKeySuggestion) &&
            IsRouteKeySuggestionsPopupOpen)
        {
            CommitRouteKeySuggestion(ActiveRouteKeySuggestion);
            // Setting Handled keeps Tab from moving focus and Escape from reaching other handlers.
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape && IsRouteKeySuggestionsPopupOpen)
        {
            CloseRouteKeySuggestions(restoreTypedFilter: true);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Works as a toggle button. It marks the editor focused before opening, so
    /// UpdateFilteredRouteKeySuggestions may open the popup, then moves focus to the text box.
    /// </summary>
    private void ToggleRouteKeySuggestions_Click(object sender, RoutedEventArgs e)
    {
        if (IsRouteKeySuggestionsPopupOpen)
        {
            IsRouteKeySuggestionsPopupOpen = false;
            return;
        }

        _isRouteKeyEditorFocused = true;
        UpdateFilteredRouteKeySuggestions(openPopup: true);
        PreviewSelectedRouteKeySuggestion();
        RouteKeyTextBox?.Focus();
    }

    /// <summary>
    /// Commits on mouse press, before the ListBox handles selection itself. ContainerFromElement
    /// walks up from the clicked element to its ListBoxItem, so clicks outside an item, such as on
    /// a scrollbar, fall through.
    /// </summary>
    private void RouteKeySuggestionsListBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        var dependencyObject = e.OriginalSource as DependencyObject;
        var item = ItemsControl.ContainerFromElement(listBox, dependencyObject) as ListBoxItem;
        if (item?.DataContext is string suggestion)
        {
            CommitRouteKeySuggestion(suggestion);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Selection changes made by the keyboard or by code update the preview and keep the chosen
    /// item visible.
    /// </summary>
    private void RouteKeySuggestionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        NotifyRouteKeyAutocompleteStateChanged();
        ScrollSelectedRouteKeySuggestionIntoView();
        PreviewSelectedRouteKeySuggestion();
    }

    /// <summary>
    /// Requires a name and an address. Updates the selected profile, allowing a rename; if none is
    /// selected, it updates a profile with the same name (ignoring case) or appends a new one.
    /// </summary>
    private async void SaveProxyProfile_Click(object sender, RoutedEventArgs e)
    {
        var profileName = NewProxyProfileName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(profileName))
        {
            MessageBox.Show(this, "Proxy profile name is required.", "Proxy profiles", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(NewProxyProfileAddress))
        {
            MessageBox.Show(this, "Proxy address is required.", "Proxy profiles", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var previousName = SelectedProxyProfile?.Name ?? string.Empty;
        // For example, with nothing selected and a name of "work", an existing "Work" profile is
        // updated instead of duplicated.
        var existing = SelectedProxyProfile ?? ProxyProfiles.FirstOrDefault(profile => string.Equals(profile.Name, profileName, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            existing = new SavedProxyProfile();
            ProxyProfiles.Add(existing);
        }
        else if (!string.IsNullOrWhiteSpace(previousName) &&
                 !string.Equals(previousName, profileName, StringComparison.OrdinalIgnoreCase) &&
                 ProxyProfiles.Any(profile => !ReferenceEquals(profile, existing) && string.Equals(profile.Name, profileName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, $"Proxy profile '{profileName}' already exists.", "Proxy profiles", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        existing.Name = profileName;
        existing.ProxyAddress = NewProxyProfileAddress.Trim();
        existing.UseDefaultCredentials = NewProxyProfileUseDefaultCredentials;
        existing.Username = NewProxyProfileUsername?.Trim() ?? string.Empty;
        // The username is trimmed but the password is kept exactly as typed.
        existing.Password = NewProxyProfilePassword ?? string.Empty;

        // Rewrites routes that reference the old name, so they keep pointing at the renamed
        // profile.
        if (!string.IsNullOrWhiteSpace(previousName) && !string.Equals(previousName, profileName, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var route in Routes.Where(route => string.Equals(route.TargetProxyProfileName, previousName, StringComparison.OrdinalIgnoreCase)))
            {
                route.TargetProxyProfileName = profileName;
            }
        }

        SelectedProxyProfile = existing;
        SaveLocalSettings();

        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
        }
    }

    /// <summary>
    /// Routes that used this profile fall back to CurrentSettings with an empty name, so none keep
    /// referencing the removed profile. A blank profile name skips that rewrite.
    /// </summary>
    private async void DeleteProxyProfile_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProxyProfile is null)
        {
            return;
        }

        var profileName = SelectedProxyProfile.Name;
        if (!string.IsNullOrWhiteSpace(profileName))
        {
            foreach (var route in Routes.Where(route => string.Equals(route.TargetProxyProfileName, profileName, StringComparison.OrdinalIgnoreCase)))
            {
                route.TargetProxyProfileName = string.Empty;
                route.TargetProxyMode = RouteTargetProxyMode.CurrentSettings;
            }
        }

        ProxyProfiles.Remove(SelectedProxyProfile);
        ResetProxyProfileEditor();
        SaveLocalSettings();
        RefreshRouteSuggestions();

        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
        }
    }

    private void NewProxyProfile_Click(object sender, RoutedEventArgs e)
    {
        ResetProxyProfileEditor();
    }

    /// <summary>
    /// Does nothing without a selected session. Otherwise it asks the agent to close the session by
    /// its TunnelId.
    /// </summary>
    private async void CloseSession_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSession is null)
        {
            return;
        }

        await _agent.CloseSessionAsync(SelectedSession.TunnelId, CancellationToken.None);
    }
}
