/*
 * Handles the main window's route, proxy-profile and internet-publication editor events, plus the
 * helpers they use to match, key and parse routes. Local routes are matched against network routes
 * and delete requests by comparing kind, transport and a persisted route key. When a listen route
 * has no key, that key is built from the node id. The route-key text box drives a suggestion popup
 * through shared fields: the filter text, an editor-focused flag and one-shot suppression and
 * commit flags. These keep focus, typing and keyboard navigation from fighting over the popup.
 * Proxy-profile saves and deletes update the routes that reference a profile, persist local
 * settings, and re-register routes when the agent is connected. Publication editor helpers keep
 * the source-node and target-route selections consistent with each other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using AldaRio.Shared;

namespace AldaRio.Client;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Returns the first local route that the delete request matches, or null if none does.
    /// </summary>
    private LocalRouteEntry? FindMatchingLocalRoute(DeleteRouteMessage message)
        => Routes.FirstOrDefault(localRoute => MatchesDeleteRoute(localRoute, message));

    /// <summary>
    /// A network route matches only if it belongs to this node and its kind and transport text
    /// parse, ignoring case, to the local route's values. Text that does not parse is treated as a
    /// mismatch rather than an error.
    /// </summary>
    private bool MatchesNetworkRoute(LocalRouteEntry localRoute, NetworkRouteView networkRoute)
    {
        if (!string.Equals(networkRoute.NodeId, NodeId.Trim(), StringComparison.OrdinalIgnoreCase) ||
            !Enum.TryParse<RouteKind>(networkRoute.Kind, true, out var routeKind) ||
            !Enum.TryParse<TransportKind>(networkRoute.Transport, true, out var transportKind) ||
            localRoute.Kind != routeKind ||
            localRoute.Transport != transportKind)
        {
            return false;
        }

        // The keys are compared after the fallback key is applied, so a listen route with a blank
        // key still matches its generated name.
        return string.Equals(BuildPersistedRouteKey(localRoute), networkRoute.RouteKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null Transport, a null LocalPort or a blank RemoteRouteKey in the request act as
    /// wildcards. Kind and route key must always match.
    /// </summary>
    private bool MatchesDeleteRoute(LocalRouteEntry localRoute, DeleteRouteMessage message)
    {
        if (localRoute.Kind != message.Kind)
        {
            return false;
        }

        if (message.Transport.HasValue && localRoute.Transport != message.Transport.Value)
        {
            return false;
        }

        if (!string.Equals(BuildPersistedRouteKey(localRoute), message.RouteKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (message.LocalPort.HasValue && localRoute.LocalPort != message.LocalPort.Value)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(message.RemoteRouteKey) &&
            !string.Equals(localRoute.RemoteRouteKey, message.RemoteRouteKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Example: a listen route with an empty key, port 8080 and NodeId " node-a " yields
    /// "node-a.listen.8080". Every other route yields its own key, trimmed.
    /// </summary>
    private string BuildPersistedRouteKey(LocalRouteEntry route)
    {
        if (route.Kind == RouteKind.Listen && string.IsNullOrWhiteSpace(route.RouteKey))
        {
            return $"{NodeId.Trim()}.listen.{route.LocalPort}";
        }

        return route.RouteKey.Trim();
    }

    /// <summary>
    /// Builds a delete request from a network route view. Kind text that does not parse falls back
    /// to the enum default, and transport falls back to Tcp. The endpoint text is split into host
    /// and port by ParseEndpoint.
    /// </summary>
    private static DeleteRouteMessage ToDeleteRouteMessage(NetworkRouteView route)
    {
        var kind = Enum.TryParse<RouteKind>(route.Kind, true, out var parsedKind)
            ? parsedKind
            : default;
        var transport = Enum.TryParse<TransportKind>(route.Transport, true, out var parsedTransport)
            ? parsedTransport
            : TransportKind.Tcp;
        var endpoint = ParseEndpoint(route.LocalEndpoint);

        return new DeleteRouteMessage(
            route.NodeId,
            route.RouteKey,
            kind,
            transport,
            string.IsNullOrWhiteSpace(route.RemoteRouteKey) ? null : route.RemoteRouteKey.Trim(),
            endpoint.Host,
            endpoint.Port,
            null);
    }

    private static string BuildDeleteMessageKey(DeleteRouteMessage message)
    {
        // Joins all identifying fields with '|', turning nulls into empty segments. Two requests
        // with the same field values therefore produce the same key. A null transport and a null
        // port both become empty segments.
        return $"{message.NodeId}|{message.RouteKey}|{message.Kind}|{message.Transport?.ToString() ?? string.Empty}|{message.RemoteRouteKey ?? string.Empty}|{message.LocalHost ?? string.Empty}|{message.LocalPort?.ToString() ?? string.Empty}";
    }

    /// <summary>
    /// Splits "host:port" text at the last colon. For example, "localhost:8080" gives ("localhost",
    /// 8080), and "localhost:abc" gives ("localhost", null).
    /// </summary>
    private static (string? Host, int? Port) ParseEndpoint(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return (null, null);
        }

        var separatorIndex = endpoint.LastIndexOf(':');
        // A colon at the start or end leaves no host or no port. In that case the whole trimmed
        // text is returned as the host: ":80" gives (":80", null) and "host:" gives ("host:",
        // null).
        if (separatorIndex <= 0 || separatorIndex >= endpoint.Length - 1)
        {
            return (endpoint.Trim(), null);
        }

        var host = endpoint[..separatorIndex].Trim();
        return int.TryParse(endpoint[(separatorIndex + 1)..].Trim(), out var port)
            ? (host, port)
            : (host, null);
    }

    private void RouteKeyTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _isRouteKeyEditorFocused = true;
        // One-shot flag: when it is set, this focus gain leaves the popup as is and clears the
        // flag.
        if (_suppressRouteKeySuggestionsOnNextFocus)
        {
            _suppressRouteKeySuggestionsOnNextFocus = false;
            return;
        }

        // Opening on focus filters by the current effective key, not by any previewed suggestion
        // text.
        _routeKeyFilterText = NewRouteEffectiveKey ?? string.Empty;
        UpdateFilteredRouteKeySuggestions(forceOpen: true);
        PreviewSelectedRouteKeySuggestion();
    }

    private void RouteKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text set programmatically, for example while previewing a suggestion, must not overwrite
        // the filter or reopen the popup.
        if (_isUpdatingRouteKeyText)
        {
            return;
        }

        _routeKeyFilterText = RouteKeyTextBox?.Text ?? NewRouteEffectiveKey ?? string.Empty;
        // The popup is forced open only while the editor has focus, so programmatic edits made
        // without focus just refresh the list.
        UpdateFilteredRouteKeySuggestions(forceOpen: _isRouteKeyEditorFocused);
        PreviewSelectedRouteKeySuggestion();
    }

    private void RouteKeyTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _isRouteKeyEditorFocused = false;
        // Focus can move from the text box into the suggestion list. Deferring the check to
        // Background priority lets that move finish first, so a click in the list does not close
        // the popup.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (RouteKeyTextBox?.IsKeyboardFocusWithin == true ||
                RouteKeySuggestionsListBox?.IsKeyboardFocusWithin == true)
            {
                return;
            }

            // After a commit the committed text is kept; otherwise the text box reverts to what
            // the user typed.
            CloseRouteKeySuggestions(restoreFilterText: !_isCommittingRouteKeySuggestion);
        }), DispatcherPriority.Background);
    }

    private void RouteKeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While a suggestion is previewed, the box text differs from the filter text. For keys
        // that need it, the typed filter is restored first, so the keystroke edits the user's own
        // text.
        if (IsRouteKeySuggestionsPopupOpen &&
            RouteKeyTextBox != null)
        {
            var currentText = RouteKeyTextBox.Text ?? string.Empty;
            var filteredText = _routeKeyFilterText ?? string.Empty;
            if (!string.Equals(currentText, filteredText, StringComparison.Ordinal) &&
                ShouldRestoreRouteKeyFilterBeforeInput(e))
            {
                RestoreRouteKeyFilterText();
            }
        }

        // With no suggestions, Down refreshes the list and opens it; every other key passes
        // through to the text box.
        if (FilteredRouteKeySuggestions.Count == 0)
        {
            if (e.Key == Key.Down)
            {
                UpdateFilteredRouteKeySuggestions(forceOpen: true);
                e.Handled = true;
            }

            return;
        }

        if (e.Key == Key.Down)
        {
            if (!IsRouteKeySuggestionsPopupOpen)
            {
                IsRouteKeySuggestionsPopupOpen = true;
            }

            // Clamped at the last item: with 3 suggestions and index 2, Down keeps index 2.
            RouteKeySuggestionSelectedIndex = Math.Min(RouteKeySuggestionSelectedIndex + 1, FilteredRouteKeySuggestions.Count - 1);
            ScrollSelectedRouteKeySuggestionIntoView();
            PreviewSelectedRouteKeySuggestion();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            if (!IsRouteKeySuggestionsPopupOpen)
            {
                IsRouteKeySuggestionsPopupOpen = true;
            }

            // Clamped at the first item: an index of -1 (nothing selected) or 0 both become 0.
            RouteKeySuggestionSelectedIndex = RouteKeySuggestionSelectedIndex <= 0
                ? 0
                : RouteKeySuggestionSelectedIndex - 1;
            ScrollSelectedRouteKeySuggestionIntoView();
            PreviewSelectedRouteKeySuggestion();
            e.Handled = true;
            return;
        }

        // Enter commits only when the popup is open and the index points inside the list.
        // Otherwise the key falls through to the text box.
        if (e.Key == Key.Enter &&
            IsRouteKeySuggestionsPopupOpen &&
            RouteKeySuggestionSelectedIndex >= 0 &&
            RouteKeySuggestionSelectedIndex < FilteredRouteKeySuggestions.Count)
        {
            CommitRouteKeySuggestion(FilteredRouteKeySuggestions[RouteKeySuggestionSelectedIndex]);
            e.Handled = true;
            return;
        }

        // Tab accepts the active suggestion without moving the selection. If nothing is active,
        // Tab keeps its normal focus behaviour.
        if (e.Key == Key.Tab &&
            !string.IsNullOrWhiteSpace(ActiveRouteKeySuggestion) &&
            IsRouteKeySuggestionsPopupOpen)
        {
            CommitRouteKeySuggestion(ActiveRouteKeySuggestion);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape &&
            IsRouteKeySuggestionsPopupOpen)
        {
            CloseRouteKeySuggestions(restoreFilterText: true);
            e.Handled = true;
        }
    }

    private void ToggleRouteKeySuggestions_Click(object sender, RoutedEventArgs e)
    {
        if (IsRouteKeySuggestionsPopupOpen)
        {
            IsRouteKeySuggestionsPopupOpen = false;
            return;
        }

        // The focused flag is set before the refresh so the popup opens even though the text box
        // gains focus only afterwards.
        _isRouteKeyEditorFocused = true;
        UpdateFilteredRouteKeySuggestions(forceOpen: true);
        PreviewSelectedRouteKeySuggestion();
        RouteKeyTextBox?.Focus();
    }

    private void RouteKeySuggestionsListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        // Finds the ListBoxItem that contains the clicked element, so clicks on inner text still
        // resolve to the item. The suggestion is committed on press, and the event is marked
        // handled, which stops the ListBox's own mouse handling.
        var container = ItemsControl.ContainerFromElement(listBox, e.OriginalSource as DependencyObject) as ListBoxItem;
        if (container?.DataContext is string suggestion)
        {
            CommitRouteKeySuggestion(suggestion);
            e.Handled = true;
        }
    }

    private void RouteKeySuggestionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        NotifyRouteKeyAutocompleteStateChanged();
        ScrollSelectedRouteKeySuggestionIntoView();
        PreviewSelectedRouteKeySuggestion();
    }

    private void RoutingScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged also fires for extent or viewport changes with no offset change. The popup
        // closes only when the content actually moved.
        if (e.VerticalChange != 0 || e.HorizontalChange != 0)
        {
            CloseRouteKeySuggestions(restoreFilterText: true);
        }
    }

    private async void SaveProxyProfile_Click(object sender, RoutedEventArgs e)
    {
        var profileName = NewProxyProfileName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(profileName))
        {
            MessageBox.Show(this, T("Proxy profile name is required."), T("Proxy profiles"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(NewProxyProfileAddress))
        {
            MessageBox.Show(this, T("Proxy address is required."), T("Proxy profiles"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The old name is captured before editing so that a rename can be detected and passed on
        // to routes below.
        var previousName = SelectedProxyProfile?.Name ?? string.Empty;
        // Updates the selected profile if there is one; otherwise updates the profile with the
        // same name, ignoring case; otherwise adds a new profile.
        var existing = SelectedProxyProfile
            ?? ProxyProfiles.FirstOrDefault(profile => string.Equals(profile.Name, profileName, StringComparison.OrdinalIgnoreCase));

        if (existing == null)
        {
            existing = new SavedProxyProfile();
            ProxyProfiles.Add(existing);
        }
        else if (!string.IsNullOrWhiteSpace(previousName) &&
                 !string.Equals(previousName, profileName, StringComparison.OrdinalIgnoreCase) &&
                 ProxyProfiles.Any(profile => !ReferenceEquals(profile, existing) &&
                                              string.Equals(profile.Name, profileName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, TF("Proxy profile '{0}' already exists.", profileName), T("Proxy profiles"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        existing.Name = profileName;
        existing.ProxyAddress = NewProxyProfileAddress.Trim();
        existing.UseDefaultCredentials = NewProxyProfileUseDefaultCredentials;
        existing.Username = NewProxyProfileUsername?.Trim() ?? string.Empty;
        // Unlike the other fields, the password is stored without trimming.
        existing.Password = NewProxyProfilePassword ?? string.Empty;

        // Routes that pointed at the old profile name are switched to the new name so they keep
        // their proxy after a rename.
        if (!string.IsNullOrWhiteSpace(previousName) && !string.Equals(previousName, profileName, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var route in Routes.Where(route => string.Equals(route.TargetProxyProfileName, previousName, StringComparison.OrdinalIgnoreCase)))
            {
                route.TargetProxyProfileName = profileName;
            }
        }

        SelectedProxyProfile = existing;
        SaveLocalSettings();

        // Routes are sent again only while connected, so the agent sees the updated proxy data.
        // When not connected, the settings are only saved locally.
        if (_agent.IsConnected)
        {
            await _agent.RegisterRoutesAsync(BuildEffectiveRoutes(), CancellationToken.None);
        }
    }

    private async void DeleteProxyProfile_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProxyProfile == null)
        {
            return;
        }

        var profileName = SelectedProxyProfile.Name;
        if (!string.IsNullOrWhiteSpace(profileName))
        {
            // Routes using the deleted profile fall back to the current proxy settings instead of
            // keeping a name that no longer exists.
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

    private async void CloseSession_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSession == null)
        {
            return;
        }

        // Asks the agent to close the selected session, using its tunnel id.
        await _agent.CloseSessionAsync(SelectedSession.TunnelId, CancellationToken.None);
    }

    private async void SavePublicEndpoint_Click(object sender, RoutedEventArgs e)
    {
        // Validation errors are shown as a warning, and nothing is sent.
        if (!TryBuildPublicEndpointSaveMessage(out var message, out var error))
        {
            MessageBox.Show(this, error, T("Internet publication"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The status is set before the await. If the call throws, the catch replaces it with
            // the exception message.
            SetPublicEndpointStatus("Publication request sent.");
            await _agent.SavePublicEndpointAsync(message, CancellationToken.None);
        }
        catch (Exception ex)
        {
            SetPublicEndpointStatus(ex.Message);
            MessageBox.Show(this, ex.Message, T("Internet publication"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void GeneratePublicEndpointAddress_Click(object sender, RoutedEventArgs e)
    {
        GeneratePublicEndpointAddress();
    }

    private void EditPublicEndpoint_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPublicEndpoint == null)
        {
            MessageBox.Show(this, T("Choose an internet publication first."), T("Internet publication"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        LoadPublicEndpointIntoEditor(SelectedPublicEndpoint);
    }

    private async void DeletePublicEndpoint_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPublicEndpoint == null)
        {
            MessageBox.Show(this, T("Choose an internet publication first."), T("Internet publication"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            this,
            TF("Delete internet publication {0}?", SelectedPublicEndpoint.Address),
            T("Internet publication"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            SetPublicEndpointStatus("Publication delete request sent.");
            // Each delete request carries a fresh Guid together with the id of the publication to
            // delete.
            await _agent.DeletePublicEndpointAsync(
                new ClientPublicEndpointDeleteMessage(Guid.NewGuid(), SelectedPublicEndpoint.Id),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            SetPublicEndpointStatus(ex.Message);
            MessageBox.Show(this, ex.Message, T("Internet publication"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ResetPublicEndpoint_Click(object sender, RoutedEventArgs e)
    {
        ResetPublicEndpointEditor();
    }

    private void RefreshPublicEndpointSourceOptions()
    {
        // Nodes are grouped by trimmed id, ignoring case, so a node reported more than once
        // appears once; the first node in each group supplies the display text.
        var options = Nodes
            .Where(node => !string.IsNullOrWhiteSpace(node.NodeId))
            .GroupBy(node => node.NodeId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var node = group.First();
                return (Code: node.NodeId.Trim(), DisplayName: FormatPublicEndpointSourceNodeDisplay(node));
            })
            .OrderBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        SyncSelectionOptions(PublicEndpointSourceNodeOptions, options);
        // If the current source node is no longer among the options, a default is chosen instead.
        if (!options.Any(option => string.Equals(option.Code, NewPublicEndpointSourceNodeKey, StringComparison.OrdinalIgnoreCase)))
        {
            NewPublicEndpointSourceNodeKey = ChooseDefaultPublicEndpointSourceNodeKey(options);
        }
    }

    private void RefreshPublicEndpointRouteKeyOptions()
    {
        // Only Publish routes with both a node id and an effective key can be targets. Each option
        // code combines the node id and the key, and duplicate codes are collapsed.
        var options = NetworkRoutes
            .Where(route => string.Equals(route.Kind, "Publish", StringComparison.OrdinalIgnoreCase))
            .Where(route => !string.IsNullOrWhiteSpace(route.EffectiveRouteKey) && !string.IsNullOrWhiteSpace(route.NodeId))
            .Select(route => (
                Code: BuildPublicEndpointRouteSelectionCode(route.NodeId, route.EffectiveRouteKey!),
                DisplayName: FormatPublicEndpointRouteDisplay(route)))
            .GroupBy(option => option.Code, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A selected target that is not in the online list is kept as an extra "(not online)"
        // entry, so the editor does not silently lose the saved choice.
        if (!string.IsNullOrWhiteSpace(NewPublicEndpointTargetRouteKey) &&
            !options.Any(option => string.Equals(option.Code, NewPublicEndpointTargetRouteKey, StringComparison.OrdinalIgnoreCase)))
        {
            options.Add((NewPublicEndpointTargetRouteKey, NewPublicEndpointTargetRouteKey + " (" + T("not online") + ")"));
        }

        SyncSelectionOptions(PublicEndpointRouteKeyOptions, options);
        // In route-target mode, an empty selection is filled with a route from the chosen source
        // node when one exists.
        if (IsPublicEndpointRouteTargetMode && string.IsNullOrWhiteSpace(NewPublicEndpointTargetRouteKey))
        {
            NewPublicEndpointTargetRouteKey = ChoosePublicEndpointRouteSelectionForSource();
        }
    }

    private string ChooseDefaultPublicEndpointSourceNodeKey(
        IReadOnlyList<(string Code, string DisplayName)>? options = null)
    {
        // Without explicit options, the current source-node options are used.
        options ??= PublicEndpointSourceNodeOptions
            .Select(option => (option.Code, option.DisplayName))
            .ToList();

        // Prefers this node's own id. Otherwise it takes the first option, or an empty string when
        // the list is empty, because the default tuple's Code is null.
        var currentNode = options.FirstOrDefault(option => string.Equals(option.Code, NodeId, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(currentNode.Code)
            ? options.FirstOrDefault().Code ?? string.Empty
            : currentNode.Code;
    }

    private string ChoosePublicEndpointRouteSelectionForSource()
    {
        if (PublicEndpointRouteKeyOptions.Count == 0)
        {
            return string.Empty;
        }

        var sourceNode = (NewPublicEndpointSourceNodeKey ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(sourceNode))
        {
            // Picks the first route published by the selected source node; if none is found, falls
            // back to the first option overall.
            var compatibleRoute = PublicEndpointRouteKeyOptions
                .FirstOrDefault(option => PublicEndpointRouteSelectionMatchesSource(option.Code, sourceNode));
            if (compatibleRoute != null)
            {
                return compatibleRoute.Code;
            }
        }

        return PublicEndpointRouteKeyOptions[0].Code;
    }

    private void ApplyPublicEndpointTargetModeDefaults()
    {
        if (IsPublicEndpointRouteTargetMode && string.IsNullOrWhiteSpace(NewPublicEndpointTargetRouteKey))
        {
            NewPublicEndpointTargetRouteKey = ChoosePublicEndpointRouteSelectionForSource();
        }
    }

    /// <summary>
    /// Works in the reverse direction from ChoosePublicEndpointRouteSelectionForSource: picking a
    /// target route moves the source node to the node that publishes it.
    /// </summary>
    private void ApplyPublicEndpointRouteKeyDefaults()
    {
        if (TryParsePublicEndpointRouteSelection(NewPublicEndpointTargetRouteKey, out var sourceNodeId, out _) &&
            !string.IsNullOrWhiteSpace(sourceNodeId) &&
            !string.Equals(NewPublicEndpointSourceNodeKey, sourceNodeId, StringComparison.OrdinalIgnoreCase))
        {
            NewPublicEndpointSourceNodeKey = sourceNodeId;
        }
    }

    /// <summary>
    /// A selection with no separator parses with an empty node id, so it never matches a non-empty
    /// source node.
    /// </summary>
    private static bool PublicEndpointRouteSelectionMatchesSource(string selection, string sourceNodeKey)
    {
        return TryParsePublicEndpointRouteSelection(selection, out var sourceNodeId, out _) &&
               string.Equals(sourceNodeId, sourceNodeKey, StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatPublicEndpointSourceNodeDisplay(ConnectedNodeView node)
    {
        var nodeName = string.IsNullOrWhiteSpace(node.NodeName)
            ? node.NodeId
            : node.NodeName;
        // Example: a node named "Office" with id "node-a", 3 apps and no version shows as "Office
        // (node-a, 3 apps)". With one app it shows "Office (node-a)".
        var details = node.AppCount > 1
            ? ClientLocalization.Format("{0}, {1} apps", node.NodeId, node.AppCount)
            : node.NodeId;

        return string.IsNullOrWhiteSpace(node.Version)
            ? $"{nodeName} ({details})"
            : $"{nodeName} ({details}, {node.Version})";
    }

    private static string FormatPublicEndpointRouteDisplay(NetworkRouteView route)
    {
        var nodeName = string.IsNullOrWhiteSpace(route.NodeId) ? ClientLocalization.Translate("Node") : route.NodeId;
        var target = string.IsNullOrWhiteSpace(route.LocalEndpoint) ? ClientLocalization.Translate("local target") : route.LocalEndpoint;
        var proxy = string.IsNullOrWhiteSpace(route.ProxyDisplay) ? string.Empty : ", " + route.ProxyDisplay;
        return $"{nodeName}: {route.EffectiveRouteKey} -> {target}{proxy}";
    }

    /// <summary>
    /// Null parts are treated as empty, and both parts are trimmed.
    /// TryParsePublicEndpointRouteSelection reverses this.
    /// </summary>
    private static string BuildPublicEndpointRouteSelectionCode(string nodeId, string routeKey)
    {
        return (nodeId ?? string.Empty).Trim()
               + CompositeKeySeparator
               + (routeKey ?? string.Empty).Trim();
    }

    private static bool TryParsePublicEndpointRouteSelection(
        string? selection,
        out string sourceNodeId,
        out string routeKey)
    {
        sourceNodeId = string.Empty;
        routeKey = string.Empty;

        var trimmed = (selection ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        // Splits at the first separator, so any later separator stays part of the route key.
        var separatorIndex = trimmed.IndexOf(CompositeKeySeparator, StringComparison.Ordinal);
        if (separatorIndex >= 0)
        {
            sourceNodeId = trimmed[..separatorIndex].Trim();
            routeKey = trimmed[(separatorIndex + CompositeKeySeparator.Length)..].Trim();
            // A node id without a route key after the separator is rejected.
            return !string.IsNullOrWhiteSpace(routeKey);
        }

        // Text without a separator is treated as a bare route key with no source node, and the
        // parse still succeeds.
        routeKey = trimmed;
        return true;
    }
}
