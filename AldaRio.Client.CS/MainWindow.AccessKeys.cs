/*
 * Manages the main window's access keys and the route lists stored for each key and node. An
 * activation request applies a key and can call TryConnectCurrentAccessKeyAsync. That method runs
 * TryPrepareAccessKeyForConnection, which may ask the user whether to save or replace the key and
 * switch route profile, before it calls ConnectAsyncCore. Saved keys live in _savedAccessKeys and
 * replaced ones in _retiredAccessKeys, and per-app choices live in _appAccessKeyBindings. Routes
 * are kept in _routeProfiles under "accessKeyId::nodeId" keys, and _activeRouteProfileKey names
 * the profile that the Routes collection is editing, so Routes must be captured back before any
 * switch. Proxy settings, the proxy preview text and route-key suggestion lists are also built
 * here.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using AldaRio.Shared;

namespace AldaRio.Client.CS;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Returns true once the requested key has been written to AccessKey, whether or not the user
    /// then connects or the connection succeeds. Returns false for a blank key, when
    /// disconnected-only gating refuses, or when the user declines to replace a different key.
    /// </summary>
    private async Task<bool> HandleActivationRequestCoreAsync(ClientActivationRequest request, bool allowOnlyWhenDisconnected)
    {
        // A null key stays null here and is rejected by the blank check below, together with empty
        // and whitespace-only keys.
        var requestedAccessKey = request.AccessKey?.Trim();
        if (string.IsNullOrWhiteSpace(requestedAccessKey))
        {
            return false;
        }

        // With allowOnlyWhenDisconnected set, a request is refused while connected, connecting,
        // updating or reconnecting (see CanAcceptAccessKeyActivation).
        if (allowOnlyWhenDisconnected && !CanAcceptAccessKeyActivation())
        {
            return false;
        }

        // The window is restored and activated before the dialogs below, which use this window as
        // their owner.
        RestoreFromTray();
        Activate();

        // Only the field value counts here, not the persisted key, so a blank field never triggers
        // the replace prompt.
        var currentEffectiveAccessKey = AccessKey?.Trim() ?? string.Empty;
        // The comparison is ordinal, so keys that differ only in letter case still trigger the
        // prompt, even though the saved-key list compares without regard to case.
        if (!string.IsNullOrWhiteSpace(currentEffectiveAccessKey)
            && !string.Equals(currentEffectiveAccessKey, requestedAccessKey, StringComparison.Ordinal))
        {
            // Both keys are passed through MaskAccessKey, so the prompt shows only their first six
            // and last four characters.
            var replaceExistingKeyResult = MessageBox.Show(
                this,
                $"This client already has another access key in the field.{Environment.NewLine}{Environment.NewLine}Current: {MaskAccessKey(currentEffectiveAccessKey)}{Environment.NewLine}New: {MaskAccessKey(requestedAccessKey)}{Environment.NewLine}{Environment.NewLine}Replace the current key with the new one from the email?",
                "Replace access key",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (replaceExistingKeyResult != MessageBoxResult.Yes)
            {
                return false;
            }
        }

        // The key is applied before the connect prompt, so choosing No still leaves the new key in
        // the field.
        AccessKey = requestedAccessKey;

        // Ordinal equality after trimming picks the "already set" text. For example, a field
        // holding "abc" and a request of " abc " both trim to "abc".
        var promptMessage = string.Equals(currentEffectiveAccessKey, requestedAccessKey, StringComparison.Ordinal)
            ? "This access key is already set in the client. Connect with it now?"
            : "The access key from the email was applied.\n\nConnect now?";

        var connectResult = MessageBox.Show(
            this,
            promptMessage,
            "Access key received",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (connectResult == MessageBoxResult.Yes)
        {
            // The connect result is not used, so this method still returns true after a failed
            // connection.
            await TryConnectCurrentAccessKeyAsync();
        }

        return true;
    }

    /// <summary>
    /// Returns true only if ConnectAsyncCore completes without throwing. Every failure path sets
    /// ConnectionState and shows a message, except a cancelled save dialog, which only sets the
    /// state.
    /// </summary>
    private async Task<bool> TryConnectCurrentAccessKeyAsync()
    {
        // TryPrepareAccessKeyForConnection returns false only when the user cancels the save
        // decision. An empty key still returns true and is handled by the next check.
        if (!TryPrepareAccessKeyForConnection(out var effectiveAccessKey))
        {
            ConnectionState = "Connection cancelled";
            return false;
        }

        if (string.IsNullOrWhiteSpace(effectiveAccessKey))
        {
            ConnectionState = "Access key required";
            MessageBox.Show(this,
                "Access key is empty. Register or paste a valid access key before connecting.",
                "Connection error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        try
        {
            // Writes the trimmed effective key back, so a blank field that fell back to the
            // persisted key now shows that key.
            AccessKey = effectiveAccessKey;
            // While _isConnecting is set, CanAcceptAccessKeyActivation is false, so
            // disconnected-only activation requests are refused during the attempt.
            _isConnecting = true;
            NotifyActionButtonsUi();
            await ConnectAsyncCore();
            return true;
        }
        catch (AccessKeyValidationException ex)
        {
            ConnectionState = "Connection failed";
            _snapshotTimer.Stop();
            // The email carried by the validation error is kept and saved to local settings.
            if (!string.IsNullOrWhiteSpace(ex.Email))
            {
                _lastEmail = ex.Email;
                SaveLocalSettings();
            }

            // Only absolute http or https URLs are opened. Any other scheme, or a URL that does
            // not parse, is skipped without a message.
            if (!string.IsNullOrWhiteSpace(ex.ActionUrl)
                && Uri.TryCreate(ex.ActionUrl.Trim(), UriKind.Absolute, out var actionUri)
                && (actionUri.Scheme == Uri.UriSchemeHttps || actionUri.Scheme == Uri.UriSchemeHttp))
            {
                try
                {
                    // UseShellExecute hands the URL to the shell, which opens it with the default
                    // handler.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(actionUri.AbsoluteUri)
                    {
                        UseShellExecute = true
                    });
                }
                catch
                {
                    // ignore browser launch failures
                }
            }

            MessageBox.Show(this,
                ex.Message,
                "Access key error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
        catch (Exception ex)
        {
            ConnectionState = "Connection failed";
            _snapshotTimer.Stop();
            MessageBox.Show(this,
                ex.Message,
                "Connection error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
        finally
        {
            // Resets on success and on both failure paths, so the action buttons are always
            // re-enabled.
            _isConnecting = false;
            NotifyActionButtonsUi();
        }
    }

    /// <summary>
    /// The "Reconnecting" check is a case-insensitive prefix match on the displayed ConnectionState
    /// text, so any state text beginning with that word blocks activation.
    /// </summary>
    private bool CanAcceptAccessKeyActivation()
    {
        return !_agent.IsConnected
            && !_isConnecting
            && !_isUpdatingClient
            && !ConnectionState.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pushes the current acceptance flag, state text, NodeId and AppId to the activation broker.
    /// Nothing happens when no broker exists.
    /// </summary>
    private void UpdateActivationBrokerState()
    {
        _activationBroker?.UpdateState(
            CanAcceptAccessKeyActivation(),
            ConnectionState,
            NodeId,
            AppId);
    }

    /// <summary>
    /// Flips the reveal flag, then copies the key into the password box and raises the visibility
    /// properties so the bound editors switch.
    /// </summary>
    private void ToggleAccessKeyReveal_Click(object sender, RoutedEventArgs e)
    {
        _isAccessKeyRevealed = !_isAccessKeyRevealed;
        SyncAccessKeyEditors();
        NotifyAccessKeyUi();
    }

    /// <summary>
    /// The normalized name is saved locally before the server call, so a failed server update still
    /// keeps the new local name.
    /// </summary>
    private async void UpdateNodeName_Click(object sender, RoutedEventArgs e)
    {
        EnsureIdentityFields();
        // A blank name is stored as the machine name. For example, "  " becomes
        // Environment.MachineName.
        _savedNodeName = NormalizeNodeNameValue(NodeName);
        SaveLocalSettings();

        if (_agent.IsConnected)
        {
            try
            {
                // Sends the saved name through GetAppliedNodeName, not the raw text box value.
                await _agent.UpdateIdentityAsync(GetAppliedNodeName(), CancellationToken.None);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    ex.Message,
                    "Update node name",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        // Runs on both paths, including after a failed update.
        NotifyNodeNameUi();
    }

    /// <summary>
    /// SyncAccessKeyEditors sets Password, which raises this event again. The equality check stops
    /// that from writing the same value back into AccessKey.
    /// </summary>
    private void AccessKeyPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox passwordBox)
        {
            return;
        }

        if (string.Equals(AccessKey, passwordBox.Password, StringComparison.Ordinal))
        {
            return;
        }

        AccessKey = passwordBox.Password;
    }

    /// <summary>
    /// The field value wins; the persisted valid key is used only when the field is blank. The
    /// result is trimmed, and it is an empty string when both are blank.
    /// </summary>
    private string GetEffectiveAccessKey()
    {
        return string.IsNullOrWhiteSpace(AccessKey)
            ? _persistedValidAccessKey?.Trim() ?? string.Empty
            : AccessKey.Trim();
    }

    private string GetAppliedNodeName()
    {
        return NormalizeNodeNameValue(_savedNodeName);
    }

    /// <summary>
    /// Returns false only on cancel; otherwise it returns true, possibly with an empty key. A key
    /// already saved, compared without case, switches the route profile without a dialog. When no
    /// keys are saved, it returns without saving the key or switching profile. Otherwise the dialog
    /// decides between Replace and adding.
    /// </summary>
    private bool TryPrepareAccessKeyForConnection(out string accessKey)
    {
        accessKey = GetEffectiveAccessKey();

        if (string.IsNullOrWhiteSpace(accessKey))
        {
            return true;
        }

        if (_savedAccessKeys.Contains(accessKey, StringComparer.OrdinalIgnoreCase))
        {
            ApplyRouteProfileForAccessKey(accessKey);
            return true;
        }

        if (_savedAccessKeys.Count == 0)
        {
            return true;
        }

        // The dialog is shown the selected saved key, or else the key ResolveSavedAccessKeyForApp
        // finds for the current AppId.
        var currentSavedAccessKey = SelectedSavedAccessKey?.AccessKey
            ?? ResolveSavedAccessKeyForApp(AppId, _persistedValidAccessKey);

        var decisionDialog = new AccessKeySaveDecisionDialog(accessKey, currentSavedAccessKey)
        {
            Owner = this
        };

        var dialogResult = decisionDialog.ShowDialog();
        // Closing the dialog without a true result counts as a cancel.
        if (dialogResult != true || decisionDialog.Decision == AccessKeySaveDecision.Cancel)
        {
            return false;
        }

        if (decisionDialog.Decision == AccessKeySaveDecision.Replace)
        {
            ReplaceSavedAccessKey(accessKey);
            ApplyRouteProfileForAccessKey(accessKey);
            return true;
        }

        // Any decision that is neither Cancel nor Replace adds the key alongside the existing
        // ones.
        AddSavedAccessKey(accessKey);
        ApplyRouteProfileForAccessKey(accessKey);
        return true;
    }

    /// <summary>
    /// Makes the key the current app's saved, bound and persisted key, and switches Routes to its
    /// profile. A blank key changes nothing.
    /// </summary>
    private void StoreSuccessfulAccessKeyForCurrentApp(string accessKey)
    {
        if (string.IsNullOrWhiteSpace(accessKey))
        {
            return;
        }

        accessKey = accessKey.Trim();
        // Taking the key out of the retired set makes a key that was once replaced count as active
        // again.
        _retiredAccessKeys.Remove(accessKey);

        if (!_savedAccessKeys.Contains(accessKey, StringComparer.OrdinalIgnoreCase))
        {
            _savedAccessKeys.Add(accessKey);
        }

        if (!string.IsNullOrWhiteSpace(AppId))
        {
            // The binding key is the trimmed, lower-cased AppId, so "MyApp " and "myapp" share one
            // entry.
            _appAccessKeyBindings[AppId.Trim().ToLowerInvariant()] = accessKey;
        }

        ApplyRouteProfileForAccessKey(accessKey);
        // The profile switch happens first, while _activeRouteProfileKey still names the old
        // profile, so the old routes are captured under it.
        _persistedValidAccessKey = accessKey;
        AccessKey = accessKey;
        RefreshSavedAccessKeyOptions();
    }

    /// <summary>
    /// Adds the trimmed key once, compared without case, and removes it from the retired set. A
    /// blank key is ignored.
    /// </summary>
    private void AddSavedAccessKey(string accessKey)
    {
        if (string.IsNullOrWhiteSpace(accessKey))
        {
            return;
        }

        accessKey = accessKey.Trim();
        _retiredAccessKeys.Remove(accessKey);
        if (!_savedAccessKeys.Contains(accessKey, StringComparer.OrdinalIgnoreCase))
        {
            _savedAccessKeys.Add(accessKey);
        }

        RefreshSavedAccessKeyOptions();
    }

    /// <summary>
    /// The key being replaced is the selected saved key, else the one resolved for the app, else
    /// the first saved key. When none exists, the new key is simply added.
    /// </summary>
    private void ReplaceSavedAccessKey(string newAccessKey)
    {
        newAccessKey = newAccessKey.Trim();
        if (string.IsNullOrWhiteSpace(newAccessKey))
        {
            return;
        }

        var currentSavedAccessKey = SelectedSavedAccessKey?.AccessKey
            ?? ResolveSavedAccessKeyForApp(AppId, _persistedValidAccessKey)
            ?? _savedAccessKeys.FirstOrDefault();

        if (string.IsNullOrWhiteSpace(currentSavedAccessKey))
        {
            AddSavedAccessKey(newAccessKey);
            return;
        }

        // When the old key is found, the new key takes its slot, so its position in the selector
        // is kept.
        var existingIndex = _savedAccessKeys.FindIndex(x => StringComparer.OrdinalIgnoreCase.Equals(x, currentSavedAccessKey));
        if (existingIndex >= 0)
        {
            _savedAccessKeys[existingIndex] = newAccessKey;
        }
        else if (!_savedAccessKeys.Contains(newAccessKey, StringComparer.OrdinalIgnoreCase))
        {
            _savedAccessKeys.Add(newAccessKey);
        }

        // Removes any other case variants of the old key. The loop walks backwards so RemoveAt
        // does not shift entries not yet visited, and it skips existingIndex because that slot now
        // holds the new key.
        for (var index = _savedAccessKeys.Count - 1; index >= 0; index -= 1)
        {
            if (index == existingIndex)
            {
                continue;
            }

            if (string.Equals(_savedAccessKeys[index], currentSavedAccessKey, StringComparison.OrdinalIgnoreCase))
            {
                _savedAccessKeys.RemoveAt(index);
            }
        }

        if (!string.IsNullOrWhiteSpace(currentSavedAccessKey))
        {
            // The replaced key is recorded as retired.
            _retiredAccessKeys.Add(currentSavedAccessKey);
        }

        // ToList collects the matching app ids before the loop, because assigning dictionary
        // entries while enumerating the dictionary would throw.
        foreach (var binding in _appAccessKeyBindings
                     .Where(item => string.Equals(item.Value, currentSavedAccessKey, StringComparison.OrdinalIgnoreCase))
                     .Select(item => item.Key)
                     .ToList())
        {
            _appAccessKeyBindings[binding] = newAccessKey;
        }

        // Route profiles are keyed by ComputeAccessKeyId, so every "oldId::node" entry moves to
        // "newId::node" with cloned routes. For example, "A::n1" becomes "B::n1". An existing
        // entry under the new key is overwritten.
        var oldAccessKeyId = AccessControlHelpers.ComputeAccessKeyId(currentSavedAccessKey);
        var newAccessKeyId = AccessControlHelpers.ComputeAccessKeyId(newAccessKey);
        var matchingProfileKeys = _routeProfiles.Keys
            .Where(key => key.StartsWith(oldAccessKeyId + "::", StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var profileKey in matchingProfileKeys)
        {
            // Skips the id and the two separator characters, which leaves only the node part.
            var suffix = profileKey[(oldAccessKeyId.Length + 2)..];
            _routeProfiles[newAccessKeyId + "::" + suffix] = _routeProfiles[profileKey]
                .Select(CloneRouteState)
                .ToList();
            _routeProfiles.Remove(profileKey);
        }

        // The active key is renamed too, so the next capture writes to the new profile instead of
        // recreating the old one.
        if (!string.IsNullOrWhiteSpace(_activeRouteProfileKey)
            && _activeRouteProfileKey.StartsWith(oldAccessKeyId + "::", StringComparison.OrdinalIgnoreCase))
        {
            _activeRouteProfileKey = newAccessKeyId + "::" + _activeRouteProfileKey[(oldAccessKeyId.Length + 2)..];
        }

        RefreshSavedAccessKeyOptions();
    }

    /// <summary>
    /// Raises change notifications for every access-key-dependent binding so the editors, selector
    /// and hints refresh together.
    /// </summary>
    private void NotifyAccessKeyUi()
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AccessKeyPasswordVisibility)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AccessKeyTextVisibility)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AccessKeyRevealButtonText)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HasStoredAccessKey)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SavedAccessKeySelectorVisibility)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanPasteAccessKey)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PasteAccessKeyButtonHint)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AccessKeyHint)));
    }

    private void NotifyNodeNameUi()
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NodeNameUpdateVisibility)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsNodeNameUpdateEnabled)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NodeNameUpdateHint)));
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so it is pushed here by hand. The comparison
    /// avoids raising PasswordChanged when nothing differs.
    /// </summary>
    private void SyncAccessKeyEditors()
    {
        if (AccessKeyPasswordBox is null)
        {
            return;
        }

        if (!string.Equals(AccessKeyPasswordBox.Password, AccessKey ?? string.Empty, StringComparison.Ordinal))
        {
            AccessKeyPasswordBox.Password = AccessKey ?? string.Empty;
        }
    }

    private static string NormalizeNodeNameValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? Environment.MachineName : value.Trim();
    }

    /// <summary>
    /// Keys of ten characters or fewer are returned whole. Longer keys keep the first six and last
    /// four characters; for example, "ABCDEFGHIJKLMN" becomes "ABCDEF...KLMN".
    /// </summary>
    private static string MaskAccessKey(string? value)
    {
        value = value?.Trim() ?? string.Empty;
        if (value.Length <= 10)
        {
            return value;
        }

        return value[..6] + "..." + value[^4..];
    }

    /// <summary>
    /// Mode text is parsed without regard to case, and unknown text falls back to System. Blank
    /// address, username or password become null; the password is passed on untrimmed.
    /// </summary>
    private ProxyConnectionSettings BuildProxySettings()
    {
        var mode = Enum.TryParse<ProxyConnectionMode>(ProxyMode, true, out var parsedMode)
            ? parsedMode
            : ProxyConnectionMode.System;

        return new ProxyConnectionSettings(
            mode,
            string.IsNullOrWhiteSpace(ProxyAddress) ? null : ProxyAddress.Trim(),
            UseDefaultProxyCredentials,
            string.IsNullOrWhiteSpace(ProxyUsername) ? null : ProxyUsername.Trim(),
            string.IsNullOrWhiteSpace(ProxyPassword) ? null : ProxyPassword);
    }

    /// <summary>
    /// Any mode that is not Direct or Manual, including unparseable text, is previewed as system,
    /// which matches the fallback in BuildProxySettings.
    /// </summary>
    private string BuildProxyPreview()
    {
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var serverUri))
        {
            return "Proxy preview: invalid server URL";
        }

        if (string.Equals(ProxyMode, nameof(ProxyConnectionMode.Direct), StringComparison.OrdinalIgnoreCase))
        {
            return "Proxy preview: direct connection";
        }

        if (string.Equals(ProxyMode, nameof(ProxyConnectionMode.Manual), StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(ProxyAddress)
                ? "Proxy preview: manual mode, address is empty"
                : $"Proxy preview: manual -> {ProxyAddress.Trim()}";
        }

        // GetProxy returns the destination URI itself when the system proxy bypasses it, which is
        // why the result is compared with serverUri.
        var proxy = WebRequest.DefaultWebProxy?.GetProxy(serverUri);
        return proxy is not null && proxy != serverUri
            ? $"Proxy preview: system -> {proxy}"
            : "Proxy preview: system -> no proxy for this URL";
    }

    /// <summary>
    /// Proxy mode and profile name are kept only for Publish routes and stored as null for all
    /// other kinds.
    /// </summary>
    private static LocalRouteEntryState ToRouteState(LocalRouteEntry route)
    {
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
            route.IsEnabled);
    }

    /// <summary>
    /// The with expression yields a new record instance, so stored profiles and their copies do not
    /// share route instances.
    /// </summary>
    private static LocalRouteEntryState CloneRouteState(LocalRouteEntryState route)
    {
        return route with
        {
            TargetProxyProfileName = route.TargetProxyProfileName,
            TargetProxyMode = route.TargetProxyMode
        };
    }

    private static string NormalizeRouteProfileNodeId(string? nodeId)
    {
        // Example: " Node-A " becomes "node-a"; a blank id becomes an empty string, which gives
        // keys such as "id::".
        return string.IsNullOrWhiteSpace(nodeId) ? string.Empty : nodeId.Trim().ToLowerInvariant();
    }

    private static string BuildRouteProfileKey(string accessKeyId, string? nodeId)
    {
        return accessKeyId.Trim() + "::" + NormalizeRouteProfileNodeId(nodeId);
    }

    /// <summary>
    /// A blank access key yields an empty profile key, which callers treat as "no profile".
    /// </summary>
    private static string BuildRouteProfileKeyForAccessKey(string? accessKey, string? nodeId)
    {
        return string.IsNullOrWhiteSpace(accessKey)
            ? string.Empty
            : BuildRouteProfileKey(AccessControlHelpers.ComputeAccessKeyId(accessKey.Trim()), nodeId);
    }

    /// <summary>
    /// Returns clones, so editing the result does not change the stored profile. Unknown or empty
    /// profile keys give an empty list.
    /// </summary>
    private List<LocalRouteEntryState> ResolveRouteProfileRoutes(string? accessKey, string? nodeId)
    {
        var profileKey = BuildRouteProfileKeyForAccessKey(accessKey, nodeId);
        return string.IsNullOrWhiteSpace(profileKey)
            ? new List<LocalRouteEntryState>()
            : _routeProfiles.TryGetValue(profileKey, out var routes)
                ? routes.Select(CloneRouteState).ToList()
                : new List<LocalRouteEntryState>();
    }

    /// <summary>
    /// A null TargetProxyMode becomes the enum's default value and a null profile name becomes
    /// empty, and then the unused-field rules are applied.
    /// </summary>
    private void ReplaceRoutesFromStates(IEnumerable<LocalRouteEntryState> routes)
    {
        Routes.Clear();

        foreach (var route in routes)
        {
            var localRoute = new LocalRouteEntry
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

            ClearRouteProxyFieldsWhenUnused(localRoute);
            Routes.Add(localRoute);
        }
    }

    /// <summary>
    /// With no active profile this does nothing, so routes edited before any key is applied are not
    /// stored anywhere.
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
    /// The order matters: the current routes are captured under the old key before Routes is
    /// replaced and the active key changes. Otherwise the old edits would be lost or written into
    /// the new profile. A matching key, compared without case, is left alone, which avoids
    /// reloading.
    /// </summary>
    private void ApplyRouteProfileForAccessKey(string accessKey)
    {
        var profileKey = BuildRouteProfileKeyForAccessKey(accessKey, NodeId);
        if (string.Equals(_activeRouteProfileKey, profileKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        CaptureCurrentRoutesIntoActiveProfile();
        var routes = ResolveRouteProfileRoutes(accessKey, NodeId);
        ReplaceRoutesFromStates(routes);
        _activeRouteProfileKey = profileKey;
        RefreshRouteSuggestions();
    }

    /// <summary>
    /// Captures first so unsaved edits are included. Each key is split at the first "::"; a key
    /// with no separator, or one that starts with it, becomes the whole id with an empty node.
    /// </summary>
    private List<RouteProfileState> BuildRouteProfilesSnapshot()
    {
        CaptureCurrentRoutesIntoActiveProfile();

        return _routeProfiles
            .Where(profile => !string.IsNullOrWhiteSpace(profile.Key))
            .OrderBy(profile => profile.Key, StringComparer.OrdinalIgnoreCase)
            .Select(profile =>
            {
                var separatorIndex = profile.Key.IndexOf("::", StringComparison.Ordinal);
                var accessKeyId = separatorIndex > 0 ? profile.Key[..separatorIndex] : profile.Key;
                var nodeId = separatorIndex > 0 ? profile.Key[(separatorIndex + 2)..] : string.Empty;
                return new RouteProfileState(accessKeyId, nodeId, profile.Value.Select(CloneRouteState).ToList());
            })
            .ToList();
    }

    /// <summary>
    /// Works on clones so the UI collection is not changed. A Manual publish route looks up its
    /// proxy profile by name without regard to case; a missing profile leaves the resolved settings
    /// null.
    /// </summary>
    private List<LocalRouteEntry> BuildEffectiveRoutes()
    {
        return Routes
            .Select(route =>
            {
                var clone = CloneRoute(route);
                ClearRouteProxyFieldsWhenUnused(clone);

                if (clone.Kind == RouteKind.Publish
                    && clone.TargetProxyMode == RouteTargetProxyMode.Manual)
                {
                    var profile = ProxyProfiles.FirstOrDefault(candidate =>
                        string.Equals(candidate.Name, clone.TargetProxyProfileName, StringComparison.OrdinalIgnoreCase));
                    clone.ResolvedTargetProxySettings = profile?.ToConnectionSettings();
                }

                return clone;
            })
            .ToList();
    }

    /// <summary>
    /// Copies every field, including the resolved proxy settings, and then applies the unused-field
    /// rules to the copy.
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
    /// Non-publish routes lose all proxy target data. Publish routes keep a profile name only in
    /// Manual mode.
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
        }
    }

    /// <summary>
    /// Publish route keys and Listen remote keys are each gathered from local Routes and
    /// NetworkRoutes, where the network Kind is matched as text without regard to case. The
    /// route-key box offers remote keys in publish mode and publish keys otherwise; the remote box
    /// always offers publish keys.
    /// </summary>
    private void RefreshRouteSuggestions()
    {
        var publishSuggestions = Routes
            .Where(route => route.Kind == RouteKind.Publish && !string.IsNullOrWhiteSpace(route.RouteKey))
            .Select(route => route.RouteKey.Trim())
            .Concat(NetworkRoutes
                .Where(route => string.Equals(route.Kind, "Publish", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(route.RouteKey))
                .Select(route => route.RouteKey.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var remoteSuggestions = Routes
            .Where(route => route.Kind == RouteKind.Listen && !string.IsNullOrWhiteSpace(route.RemoteRouteKey))
            .Select(route => route.RemoteRouteKey.Trim())
            .Concat(NetworkRoutes
                .Where(route => string.Equals(route.Kind, "Listen", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(route.RemoteRouteKey))
                .Select(route => route.RemoteRouteKey.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();

        ReplaceSuggestions(RouteKeySuggestions, IsPublishMode ? remoteSuggestions : publishSuggestions);
        ReplaceSuggestions(RemoteRouteKeySuggestions, publishSuggestions);
        UpdateFilteredRouteKeySuggestions(false);
    }

    /// <summary>
    /// Clears the target first, then adds each value trimmed, dropping blanks and case-insensitive
    /// duplicates, so callers may pass raw lists.
    /// </summary>
    private static void ReplaceSuggestions(ObservableCollection<string> target, IReadOnlyCollection<string> values)
    {
        target.Clear();
        foreach (var value in values.Where(value => !string.IsNullOrWhiteSpace(value))
                     .Select(value => value.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            target.Add(value);
        }
    }
}
