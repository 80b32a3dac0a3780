/*
 * Manages the route list, its per-access-key route profiles, the route key autocomplete popup and
 * the proxy preview text for the main window. Routes is the live, editable list. _routeProfiles
 * holds stored copies keyed by access key id plus node id, and _activeRouteProfileKey names the
 * entry that Routes currently belongs to. Switching profiles first captures Routes under the old
 * key, then rebuilds Routes from clones stored under the new key. Autocomplete draws keys from
 * Routes and NetworkRoutes, narrows them by _routeKeyFilterText, and closes the popup on outside
 * clicks, wheel, deactivation or window moves, putting the typed text back.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using AldaRio.Shared;
using WpfApp = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace AldaRio.Client;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Mode strings are parsed case-insensitively; an unparsable ProxyMode falls back to Direct and
    /// an unparsable SystemProxySource to Auto. Blank address, username or password become null.
    /// Address and username are trimmed, but the password is passed exactly as entered.
    /// </summary>
    private ProxyConnectionSettings BuildProxySettings()
    {
        return new ProxyConnectionSettings(
            Enum.TryParse<ProxyConnectionMode>(ProxyMode, true, out var parsedMode) ? parsedMode : ProxyConnectionMode.Direct,
            string.IsNullOrWhiteSpace(ProxyAddress) ? null : ProxyAddress.Trim(),
            UseDefaultProxyCredentials,
            string.IsNullOrWhiteSpace(ProxyUsername) ? null : ProxyUsername.Trim(),
            string.IsNullOrWhiteSpace(ProxyPassword) ? null : ProxyPassword,
            Enum.TryParse<ProxySystemSource>(SystemProxySource, true, out var parsedSystemSource) ? parsedSystemSource : ProxySystemSource.Auto);
    }

    /// <summary>
    /// The server URL is checked first, so an invalid URL produces the invalid-URL text even in
    /// Direct mode. Direct and Manual are decided from the raw ProxyMode string without calling the
    /// resolver; any other mode goes through ClientProxyUtility.
    /// </summary>
    private string BuildProxyPreview()
    {
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var serverUri))
        {
            return T("Proxy preview: invalid server URL");
        }

        var settings = BuildProxySettings();
        if (string.Equals(ProxyMode, nameof(ProxyConnectionMode.Direct), StringComparison.OrdinalIgnoreCase))
        {
            return T("Proxy preview: direct connection");
        }

        if (string.Equals(ProxyMode, nameof(ProxyConnectionMode.Manual), StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(settings.ProxyAddress)
                ? T("Proxy preview: manual mode, address is empty")
                : TF("Proxy preview: manual -> {0}", settings.ProxyAddress);
        }

        // Resolver exceptions are turned into preview text carrying the message, so building the
        // preview does not throw from this call.
        try
        {
            var effective = ClientProxyUtility.ResolveEffectiveSettings(serverUri, settings);
            return effective.Mode == ProxyConnectionMode.Direct
                ? T("Proxy preview: direct connection")
                : TF("Proxy preview: {0} -> {1}", ClientProxyUtility.DescribeSystemSource(effective.SystemSource), effective.ProxyAddress ?? T("Unknown"));
        }
        catch (Exception ex)
        {
            return TF("Proxy preview: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Returns null unless the route is Publish with a Manual target proxy. A saved profile whose
    /// name matches case-insensitively takes precedence (the first match wins if names repeat). If
    /// no profile has that name, the settings snapshot already on the route are used, so the route
    /// keeps working after its profile is removed or renamed.
    /// </summary>
    private ProxyConnectionSettings? ResolveRouteTargetProxySettingsSnapshot(LocalRouteEntry route)
    {
        if (route.Kind != RouteKind.Publish || route.TargetProxyMode != RouteTargetProxyMode.Manual)
        {
            return null;
        }

        return ProxyProfiles.FirstOrDefault(candidate => string.Equals(candidate.Name, route.TargetProxyProfileName, StringComparison.OrdinalIgnoreCase))?.ToConnectionSettings()
               ?? route.ResolvedTargetProxySettings;
    }

    /// <summary>
    /// Non-Publish routes are stored with null proxy mode and profile name. The resolved settings
    /// snapshot is included so the route can be rebuilt later without its profile.
    /// </summary>
    private LocalRouteEntryState ToRouteState(LocalRouteEntry route)
    {
        var targetProxySettings = ResolveRouteTargetProxySettingsSnapshot(route);

        return new LocalRouteEntryState(
            route.Kind,
            route.Transport,
            route.DisplayName,
            route.RouteKey,
            route.LocalHost,
            route.LocalPort,
            route.RemoteRouteKey,
            route.Notes,
            route.Kind == RouteKind.Publish ? route.TargetProxyMode : null,
            route.Kind == RouteKind.Publish ? route.TargetProxyProfileName : null,
            route.IsEnabled,
            targetProxySettings);
    }

    /// <summary>
    /// The with expression yields a new record instance, so lists built from it do not share record
    /// objects with the stored profile. Members holding references, such as TargetProxySettings,
    /// still point to the same objects, because the copy is shallow.
    /// </summary>
    private static LocalRouteEntryState CloneRouteState(LocalRouteEntryState route)
    {
        return route with
        {
            TargetProxyProfileName = route.TargetProxyProfileName,
            TargetProxyMode = route.TargetProxyMode
        };
    }

    /// <summary>
    /// Blank or null becomes an empty string; otherwise the value is trimmed and lowercased, so "
    /// Node-A " becomes "node-a" and matches "node-a".
    /// </summary>
    private static string NormalizeRouteProfileNodeId(string? nodeId)
    {
        return string.IsNullOrWhiteSpace(nodeId)
            ? string.Empty
            : nodeId.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The key is the trimmed access key id, then CompositeKeySeparator, then the normalized node
    /// id. A null node id still produces a trailing separator with nothing after it.
    /// BuildRouteProfilesSnapshot splits on the same separator.
    /// </summary>
    private static string BuildRouteProfileKey(string accessKeyId, string? nodeId)
    {
        return accessKeyId.Trim() + CompositeKeySeparator + NormalizeRouteProfileNodeId(nodeId);
    }

    /// <summary>
    /// A blank access key yields an empty key, which the callers treat as having no profile.
    /// Otherwise the key is built from the id that AccessControlHelpers computes, not from the
    /// access key text.
    /// </summary>
    private static string BuildRouteProfileKeyForAccessKey(string? accessKey, string? nodeId)
    {
        return string.IsNullOrWhiteSpace(accessKey)
            ? string.Empty
            : BuildRouteProfileKey(AccessControlHelpers.ComputeAccessKeyId(accessKey.Trim()), nodeId);
    }

    /// <summary>
    /// Returns clones, so editing the result does not change the stored profile. An empty key or an
    /// unknown key yields an empty list.
    /// </summary>
    private List<LocalRouteEntryState> ResolveRouteProfileRoutes(string? accessKey, string? nodeId)
    {
        var key = BuildRouteProfileKeyForAccessKey(accessKey, nodeId);
        return !string.IsNullOrWhiteSpace(key) && _routeProfiles.TryGetValue(key, out var routes)
            ? routes.Select(CloneRouteState).ToList()
            : [];
    }

    /// <summary>
    /// Routes is cleared first, so it ends up holding only the given states. A null
    /// TargetProxyMode, which ToRouteState stores for non-Publish routes, becomes the enum's
    /// default value, and a null profile name becomes an empty string.
    /// </summary>
    private void ReplaceRoutesFromStates(IEnumerable<LocalRouteEntryState> routes)
    {
        Routes.Clear();
        foreach (var route in routes)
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
                TargetProxyProfileName = route.TargetProxyProfileName ?? string.Empty,
                ResolvedTargetProxySettings = route.TargetProxySettings
            };

            // Resets the proxy fields that the route's kind and mode do not use, whatever the
            // stored state held.
            ClearRouteProxyFieldsWhenUnused(entry);
            Routes.Add(entry);
        }
    }

    /// <summary>
    /// Does nothing while no profile is active, so routes edited before any access key is applied
    /// are not stored. Otherwise the stored list for the active key is replaced as a whole.
    /// </summary>
    private void CaptureCurrentRoutesIntoActiveProfile()
    {
        if (string.IsNullOrWhiteSpace(_activeRouteProfileKey))
        {
            return;
        }

        _routeProfiles[_activeRouteProfileKey] = Routes.Select(ToRouteState).Select(CloneRouteState).ToList();
    }

    /// <summary>
    /// The order is required. Routes must be captured before they are replaced, or the outgoing
    /// profile loses its edits. _activeRouteProfileKey changes only after the capture, so the
    /// capture is written under the old key. A blank access key captures the current routes,
    /// empties Routes and leaves no active key, so later captures are skipped.
    /// </summary>
    private void ApplyRouteProfileForAccessKey(string? accessKey)
    {
        var nextKey = BuildRouteProfileKeyForAccessKey(accessKey, NodeId);
        if (string.Equals(_activeRouteProfileKey, nextKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        CaptureCurrentRoutesIntoActiveProfile();
        ReplaceRoutesFromStates(ResolveRouteProfileRoutes(accessKey, NodeId));
        _activeRouteProfileKey = nextKey;
        RefreshRouteSuggestions();
    }

    /// <summary>
    /// Captures Routes first so the snapshot includes edits not yet stored. Each key is split at
    /// the first separator. For example, an id "k1", the separator and "node-a" become ("k1",
    /// "node-a"). When no separator is found, or it sits at index 0, the whole key is taken as the
    /// access key id and the node id is empty. The output is ordered case-insensitively by key.
    /// </summary>
    private List<RouteProfileState> BuildRouteProfilesSnapshot()
    {
        CaptureCurrentRoutesIntoActiveProfile();
        return _routeProfiles
            .Where(profile => !string.IsNullOrWhiteSpace(profile.Key))
            .OrderBy(profile => profile.Key, StringComparer.OrdinalIgnoreCase)
            .Select(profile =>
            {
                var separatorIndex = profile.Key.IndexOf(CompositeKeySeparator, StringComparison.Ordinal);
                var accessKeyId = separatorIndex > 0 ? profile.Key[..separatorIndex] : profile.Key;
                var nodeId = separatorIndex > 0 ? profile.Key[(separatorIndex + CompositeKeySeparator.Length)..] : string.Empty;
                return new RouteProfileState(accessKeyId, nodeId, profile.Value.Select(CloneRouteState).ToList());
            })
            .ToList();
    }

    /// <summary>
    /// Routes themselves are left unchanged; the result is a list of clones. For Manual Publish
    /// clones, the current settings of the named saved profile replace the stored snapshot. When no
    /// profile has that name, the snapshot is kept.
    /// </summary>
    private List<LocalRouteEntry> BuildEffectiveRoutes()
    {
        return Routes
            .Select(route =>
            {
                var clone = CloneRoute(route);
                ClearRouteProxyFieldsWhenUnused(clone);
                if (clone.Kind == RouteKind.Publish && clone.TargetProxyMode == RouteTargetProxyMode.Manual)
                {
                    var savedProfile = ProxyProfiles.FirstOrDefault(candidate => string.Equals(candidate.Name, clone.TargetProxyProfileName, StringComparison.OrdinalIgnoreCase));
                    clone.ResolvedTargetProxySettings = savedProfile?.ToConnectionSettings()
                                                        ?? clone.ResolvedTargetProxySettings;
                }

                return clone;
            })
            .ToList();
    }

    /// <summary>
    /// Copies every field, then clears the proxy fields the clone does not use, so a clone never
    /// carries proxy data for a non-Publish or non-Manual route.
    /// </summary>
    private static LocalRouteEntry CloneRoute(LocalRouteEntry route)
    {
        var clone = new LocalRouteEntry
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
            TargetProxyMode = route.TargetProxyMode,
            TargetProxyProfileName = route.TargetProxyProfileName,
            ResolvedTargetProxySettings = route.ResolvedTargetProxySettings
        };

        ClearRouteProxyFieldsWhenUnused(clone);
        return clone;
    }

    /// <summary>
    /// Non-Publish routes get mode CurrentSettings, no profile name and no snapshot. Publish routes
    /// that are not Manual keep their mode but lose the name and the snapshot. Manual Publish
    /// routes are left as they are.
    /// </summary>
    private static void ClearRouteProxyFieldsWhenUnused(LocalRouteEntry route)
    {
        if (route.Kind != RouteKind.Publish)
        {
            route.TargetProxyMode = RouteTargetProxyMode.CurrentSettings;
            route.TargetProxyProfileName = string.Empty;
            route.ResolvedTargetProxySettings = null;
            return;
        }

        if (route.TargetProxyMode != RouteTargetProxyMode.Manual)
        {
            route.TargetProxyProfileName = string.Empty;
            route.ResolvedTargetProxySettings = null;
        }
    }

    /// <summary>
    /// Builds two lists: route keys of Publish routes and remote keys of Listen routes. Both draw
    /// from local Routes and from NetworkRoutes, whose Kind is compared as a string. Each list is
    /// trimmed, de-duplicated case-insensitively and sorted.
    /// </summary>
    private void RefreshRouteSuggestions()
    {
        var effectiveRouteKeySuggestions = Routes
            .Where(route => route.Kind == RouteKind.Publish && !string.IsNullOrWhiteSpace(route.RouteKey))
            .Select(route => route.RouteKey.Trim())
            .Concat(NetworkRoutes
                .Where(route => string.Equals(route.Kind, "Publish", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(route.RouteKey))
                .Select(route => route.RouteKey.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var effectiveRemoteKeySuggestions = Routes
            .Where(route => route.Kind == RouteKind.Listen && !string.IsNullOrWhiteSpace(route.RemoteRouteKey))
            .Select(route => route.RemoteRouteKey.Trim())
            .Concat(NetworkRoutes
                .Where(route => string.Equals(route.Kind, "Listen", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(route.RemoteRouteKey))
                .Select(route => route.RemoteRouteKey.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // In publish mode the key field suggests remote keys that listeners ask for; otherwise it
        // suggests keys that are already published.
        ReplaceSuggestions(
            RouteKeySuggestions,
            IsPublishMode
                ? effectiveRemoteKeySuggestions
                : effectiveRouteKeySuggestions);

        ReplaceSuggestions(
            RemoteRouteKeySuggestions,
            effectiveRouteKeySuggestions);

        UpdateFilteredRouteKeySuggestions();
    }

    /// <summary>
    /// The same collection instance is cleared and refilled, so anything bound to it receives Clear
    /// and Add notifications. Blank values are skipped, and for case-only duplicates the first
    /// occurrence is kept.
    /// </summary>
    private static void ReplaceSuggestions(ObservableCollection<string> target, IReadOnlyCollection<string> values)
    {
        target.Clear();
        foreach (var value in values
                     .Where(value => !string.IsNullOrWhiteSpace(value))
                     .Select(value => value.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// Keeps entries that contain the filter, ignoring case. Prefix matches rank before the others,
    /// then entries sort alphabetically, and at most 12 are kept. With the filter "web", "web-api"
    /// comes before "my-web". An empty filter keeps everything in alphabetical order.
    /// </summary>
    private void UpdateFilteredRouteKeySuggestions(bool forceOpen = false)
    {
        // Read before FilteredRouteKeySuggestions is cleared and refilled, so the same entry can
        // be found again in the new list.
        var previouslySelectedSuggestion = ActiveRouteKeySuggestion;
        var filter = _routeKeyFilterText?.Trim() ?? string.Empty;
        var filteredSuggestions = EffectiveRouteKeySuggestions
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(value => string.IsNullOrWhiteSpace(filter) || value.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(value => string.IsNullOrWhiteSpace(filter) || value.StartsWith(filter, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();

        ReplaceSuggestions(FilteredRouteKeySuggestions, filteredSuggestions);

        if (FilteredRouteKeySuggestions.Count == 0)
        {
            RouteKeySuggestionSelectedIndex = -1;
        }
        else
        {
            // Re-selects the previously active suggestion if it is still listed; otherwise the
            // first entry is selected.
            var restoredIndex = !string.IsNullOrWhiteSpace(previouslySelectedSuggestion)
                ? filteredSuggestions.FindIndex(value => string.Equals(value, previouslySelectedSuggestion, StringComparison.OrdinalIgnoreCase))
                : -1;
            RouteKeySuggestionSelectedIndex = restoredIndex >= 0 ? restoredIndex : 0;
        }

        // The popup stays closed when nothing matches. When there are matches, it opens only if
        // forced, if the editor has focus, or if it was already open.
        IsRouteKeySuggestionsPopupOpen = FilteredRouteKeySuggestions.Count > 0 && (forceOpen || _isRouteKeyEditorFocused || IsRouteKeySuggestionsPopupOpen);
        NotifyRouteKeyAutocompleteStateChanged();
    }

    /// <summary>
    /// True only when the active suggestion is strictly longer than the typed text and starts with
    /// it, ignoring case. Typed "ap" with active "api-gw" gives true; typed "api-gw" with active
    /// "api-gw" gives false because the lengths are equal.
    /// </summary>
    private bool RouteKeyHasInlineSuggestion =>
        IsRouteKeySuggestionsPopupOpen
        && !string.IsNullOrWhiteSpace(ActiveRouteKeySuggestion)
        && !string.IsNullOrWhiteSpace(_routeKeyFilterText)
        && ActiveRouteKeySuggestion.Length > _routeKeyFilterText.Length
        && ActiveRouteKeySuggestion.StartsWith(_routeKeyFilterText, StringComparison.OrdinalIgnoreCase);

    private void PreviewSelectedRouteKeySuggestion()
    {
        NotifyRouteKeyAutocompleteStateChanged();
    }

    /// <summary>
    /// Both flags are reset in finally blocks, so an exception does not leave them set.
    /// _routeKeyFilterText takes the committed value, so a later restore writes back this value
    /// rather than the earlier partial text.
    /// </summary>
    private void CommitRouteKeySuggestion(string value)
    {
        _isCommittingRouteKeySuggestion = true;
        try
        {
            _routeKeyFilterText = value;
            // Set before the Focus call further down, which moves focus back to the box.
            _suppressRouteKeySuggestionsOnNextFocus = true;
            // Stays set only while the text is written programmatically, and is cleared before the
            // popup closes.
            _isUpdatingRouteKeyText = true;
            try
            {
                NewRouteEffectiveKey = value;
                if (RouteKeyTextBox is not null)
                {
                    RouteKeyTextBox.Text = value;
                    RouteKeyTextBox.SelectionStart = value.Length;
                    RouteKeyTextBox.SelectionLength = 0;
                }
            }
            finally
            {
                _isUpdatingRouteKeyText = false;
            }

            CloseRouteKeySuggestions();

            if (RouteKeyTextBox is not null)
            {
                RouteKeyTextBox.Focus();
                // Puts the caret after the committed text once the box has focus again.
                RouteKeyTextBox.CaretIndex = RouteKeyTextBox.Text.Length;
            }
        }
        finally
        {
            _isCommittingRouteKeySuggestion = false;
        }
    }

    /// <summary>
    /// These seven values are computed outside this code. Bindings re-read them only after these
    /// notifications, so any change to the filter text, the selected index or the popup state
    /// should be followed by this call.
    /// </summary>
    private void NotifyRouteKeyAutocompleteStateChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BestMatchingRouteKeySuggestion)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedRouteKeySuggestion)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveRouteKeySuggestion)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteKeyInlineSuggestionPrefix)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteKeyInlineSuggestionSuffix)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteKeyInlineSuggestionVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteKeySuggestionsVisibility)));
    }

    /// <summary>
    /// The bounds check covers index -1 and an index left stale after the filtered list shrinks.
    /// </summary>
    private void ScrollSelectedRouteKeySuggestionIntoView()
    {
        if (RouteKeySuggestionsListBox is null ||
            RouteKeySuggestionSelectedIndex < 0 ||
            RouteKeySuggestionSelectedIndex >= FilteredRouteKeySuggestions.Count)
        {
            return;
        }

        RouteKeySuggestionsListBox.ScrollIntoView(FilteredRouteKeySuggestions[RouteKeySuggestionSelectedIndex]);
    }

    /// <summary>
    /// Writes the remembered filter text back into NewRouteEffectiveKey and the box, with
    /// _isUpdatingRouteKeyText set during the writes, and puts the caret at the end. Does nothing
    /// if the box is not available.
    /// </summary>
    private void RestoreRouteKeyFilterText()
    {
        if (RouteKeyTextBox is null)
        {
            return;
        }

        var restoredText = _routeKeyFilterText ?? string.Empty;
        _isUpdatingRouteKeyText = true;
        try
        {
            NewRouteEffectiveKey = restoredText;
            RouteKeyTextBox.Text = restoredText;
            RouteKeyTextBox.SelectionStart = restoredText.Length;
            RouteKeyTextBox.SelectionLength = 0;
        }
        finally
        {
            _isUpdatingRouteKeyText = false;
        }
    }

    /// <summary>
    /// Always closes the popup and clears the selection. The text is put back only when
    /// restoreFilterText is true, as the window event overrides request.
    /// </summary>
    private void CloseRouteKeySuggestions(bool restoreFilterText = false)
    {
        IsRouteKeySuggestionsPopupOpen = false;
        RouteKeySuggestionSelectedIndex = -1;

        if (restoreFilterText)
        {
            RestoreRouteKeyFilterText();
        }
    }

    /// <summary>
    /// Ctrl, Alt or Windows held down makes this false; Shift alone is allowed. Navigation, Enter,
    /// Escape and Tab also return false. So Shift+A gives true, while Ctrl+V and Down give false.
    /// </summary>
    private static bool ShouldRestoreRouteKeyFilterBeforeInput(KeyEventArgs e)
    {
        if ((Keyboard.Modifiers & ~ModifierKeys.Shift) != ModifierKeys.None)
        {
            return false;
        }

        return e.Key is not Key.Down
            and not Key.Up
            and not Key.Left
            and not Key.Right
            and not Key.PageDown
            and not Key.PageUp
            and not Key.Home
            and not Key.End
            and not Key.Enter
            and not Key.Escape
            and not Key.Tab;
    }

    /// <summary>
    /// Walks up from source, taking the visual parent for Visual and Visual3D elements and the
    /// logical parent for anything else, until the root returns null. A null ancestor never
    /// matches, so the result is false.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject source, DependencyObject ancestor)
    {
        for (var current = source; current is not null; current = current switch
             {
                 Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(current),
                 _ => LogicalTreeHelper.GetParent(current)
             })
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only a click outside both the editor host and the popup content closes the popup and
    /// restores the text. The base handler always runs afterwards, so the click still proceeds.
    /// </summary>
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        if (IsRouteKeySuggestionsPopupOpen &&
            e.OriginalSource is DependencyObject source &&
            !IsDescendantOf(source, RouteKeyEditorHost) &&
            !IsDescendantOf(source, RouteKeySuggestionsPopup?.Child))
        {
            CloseRouteKeySuggestions(restoreFilterText: true);
        }

        base.OnPreviewMouseDown(e);
    }

    /// <summary>
    /// Any wheel movement while the popup is open closes it and restores the typed text.
    /// </summary>
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        if (IsRouteKeySuggestionsPopupOpen)
        {
            CloseRouteKeySuggestions(restoreFilterText: true);
        }

        base.OnPreviewMouseWheel(e);
    }

    protected override void OnDeactivated(EventArgs e)
    {
        CloseRouteKeySuggestions(restoreFilterText: true);
        base.OnDeactivated(e);
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        CloseRouteKeySuggestions(restoreFilterText: true);
        base.OnLocationChanged(e);
    }

    private void ResetRouteEditor()
    {
        _isEditingRoute = false;
        SelectedRoute = null;
        NewRouteDisplayName = string.Empty;
        NewRouteKind = nameof(RouteKind.Publish);
        NewRouteTransport = nameof(TransportKind.Tcp);
        NewRouteKey = string.Empty;
        NewRouteHost = "127.0.0.1";
        NewRoutePort = string.Empty;
        NewRouteRemoteKey = string.Empty;
        NewRouteNotes = string.Empty;
        NewRouteEnabled = true;
        NewRouteTargetProxyMode = nameof(RouteTargetProxyMode.CurrentSettings);
        NewRouteTargetProxyProfileName = string.Empty;
        _routeKeyFilterText = string.Empty;
        IsRouteKeySuggestionsPopupOpen = false;
        RouteKeySuggestionSelectedIndex = -1;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteEditorTitle)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SaveRouteButtonText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CancelRouteEditVisibility)));
        RefreshRouteSuggestions();
    }

    /// <summary>
    /// Non-Publish routes show CurrentSettings with no profile name, matching what
    /// ClearRouteProxyFieldsWhenUnused keeps. SelectedRoute is not changed here.
    /// </summary>
    private void LoadRouteIntoEditor(LocalRouteEntry route)
    {
        _isEditingRoute = true;
        NewRouteDisplayName = route.DisplayName;
        NewRouteKind = route.Kind.ToString();
        NewRouteTransport = route.Transport.ToString();
        NewRouteKey = route.RouteKey;
        NewRouteHost = route.LocalHost;
        NewRoutePort = route.LocalPort.ToString();
        NewRouteRemoteKey = route.RemoteRouteKey;
        NewRouteNotes = route.Notes;
        NewRouteEnabled = route.IsEnabled;
        NewRouteTargetProxyMode = route.Kind == RouteKind.Publish ? route.TargetProxyMode.ToString() : nameof(RouteTargetProxyMode.CurrentSettings);
        NewRouteTargetProxyProfileName = route.Kind == RouteKind.Publish ? route.TargetProxyProfileName : string.Empty;
        // NewRouteEffectiveKey is read only after the kind and both key fields have been assigned
        // above.
        _routeKeyFilterText = NewRouteEffectiveKey;
        IsRouteKeySuggestionsPopupOpen = false;
        RouteKeySuggestionSelectedIndex = -1;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteEditorTitle)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SaveRouteButtonText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CancelRouteEditVisibility)));
        RefreshRouteSuggestions();
    }

    /// <summary>
    /// Does nothing when no profile is selected. The password box is written directly because
    /// PasswordBox.Password is not a dependency property and cannot be bound.
    /// </summary>
    private void LoadSelectedProxyProfileIntoEditor()
    {
        if (SelectedProxyProfile is null)
        {
            return;
        }

        NewProxyProfileName = SelectedProxyProfile.Name;
        NewProxyProfileAddress = SelectedProxyProfile.ProxyAddress;
        NewProxyProfileUseDefaultCredentials = SelectedProxyProfile.UseDefaultCredentials;
        NewProxyProfileUsername = SelectedProxyProfile.Username;
        NewProxyProfilePassword = SelectedProxyProfile.Password;
        if (TargetProxyProfilePasswordBox is not null)
        {
            TargetProxyProfilePasswordBox.Password = NewProxyProfilePassword;
        }
    }

    /// <summary>
    /// Clearing SelectedProxyProfile leaves the editor ready for a new profile. Default credentials
    /// start switched on, and the password box is emptied directly because it cannot be bound.
    /// </summary>
    private void ResetProxyProfileEditor()
    {
        SelectedProxyProfile = null;
        NewProxyProfileName = string.Empty;
        NewProxyProfileAddress = string.Empty;
        NewProxyProfileUseDefaultCredentials = true;
        NewProxyProfileUsername = string.Empty;
        NewProxyProfilePassword = string.Empty;
        if (TargetProxyProfilePasswordBox is not null)
        {
            TargetProxyProfilePasswordBox.Password = string.Empty;
        }
    }
}
