/*
 * Manages the window's lifecycle and the access-key workflow. Minimizing or closing sends the
 * window to the tray unless a real close is allowed, and a real close stops timers and disposes
 * the broker, agent and log. Keys arriving from the activation broker are checked against
 * connection state, confirmed by the user and then optionally connected. Before connecting, a key
 * is matched against the saved keys, and the user may be asked to add it or replace one. Replacing
 * a key rewrites the saved list, retired keys, app bindings and route-profile keys together.
 * SetField is the shared property setter and keeps the buttons and broker state current.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using AldaRio.Client;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using System.Threading.Channels;
using System.Linq;
using AldaRio.Shared;

namespace AldaRio.Client;

public partial class MainWindow
{
    /// <summary>
    /// Minimizing is routed to the tray rather than leaving a minimized taskbar window.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized)
        {
            MinimizeToTray();
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Unless _allowRealClose is set, the close is cancelled and the window goes to the tray.
        // Tray resources are released only on a real close.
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
    /// Timers and the auto-connect loop are stopped before settings are saved and the broker, agent
    /// and activity log are disposed, so nothing scheduled runs against disposed objects.
    /// </summary>
    protected override async void OnClosed(EventArgs e)
    {
        StopAutoConnectLoop();
        _snapshotTimer.Stop();
        _clientUpdateTimer.Stop();
        _activityLogTimer.Stop();
        _snapshotDisplayTimer.Stop();
        SaveLocalSettings();
        _appLease?.Dispose();
        await _activationBroker.DisposeAsync();
        await _agent.DisposeAsync();
        await _activityLog.DisposeAsync();
        base.OnClosed(e);
    }

    private void ProxyPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox box)
        {
            ProxyPassword = box.Password;
        }
    }

    private void DiagnoseProxy_Click(object sender, RoutedEventArgs e)
    {
        // Diagnostics need an absolute server URL. Otherwise the user is warned and nothing is
        // logged.
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var serverUri))
        {
            System.Windows.MessageBox.Show(this, T("Proxy diagnostics require a valid server URL."), T("Proxy diagnostics"), System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var diagnostics = ClientProxyUtility.BuildDiagnostics(serverUri, BuildProxySettings());
        // Each non-blank line of the report becomes its own activity-log entry.
        foreach (var line in diagnostics.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                AppendUiLog(line);
            }
        }

        // If the clipboard write throws, the fallback message mentions only the activity log.
        try
        {
            System.Windows.Clipboard.SetText(diagnostics);
            System.Windows.MessageBox.Show(this, T("Proxy diagnostics were copied to clipboard and written to the Activity log."), T("Proxy diagnostics"), System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            System.Windows.MessageBox.Show(this, T("Proxy diagnostics were written to the Activity log."), T("Proxy diagnostics"), System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void TargetProxyProfilePasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox box)
        {
            NewProxyProfilePassword = box.Password;
        }
    }

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged. For example, a changed
    /// ConnectionState refreshes the action buttons and the broker state, while a changed NodeName
    /// refreshes only the buttons.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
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
    /// Callers off the UI thread are marshalled through the dispatcher. Unwrap turns the resulting
    /// Task&lt;Task&lt;bool&gt;&gt; into the inner Task&lt;bool&gt;.
    /// </summary>
    internal Task<bool> HandleActivationRequestAsync(ClientActivationRequest request, bool allowOnlyWhenDisconnected = true)
    {
        if (Dispatcher.CheckAccess())
        {
            return HandleActivationRequestCoreAsync(request, allowOnlyWhenDisconnected);
        }

        return Dispatcher.InvokeAsync(() => HandleActivationRequestCoreAsync(request, allowOnlyWhenDisconnected)).Task.Unwrap();
    }

    private async Task<ClientActivationResponse> HandleActivationRequestFromBrokerAsync(ClientActivationRequest request, CancellationToken cancellationToken)
    {
        // The token is not used, so a broker request cannot interrupt the dialogs once they are
        // shown.
        _ = cancellationToken;
        // The default allowOnlyWhenDisconnected is true, so broker requests are refused while
        // CanAcceptAccessKeyActivation is false.
        var applied = await HandleActivationRequestAsync(request);
        return applied
            ? new ClientActivationResponse(true, "Access key was accepted by an existing client instance.")
            : new ClientActivationResponse(false, "This client instance refused the incoming access key.");
    }

    private async Task<bool> HandleActivationRequestCoreAsync(ClientActivationRequest request, bool allowOnlyWhenDisconnected)
    {
        // The key is trimmed, and a null or blank key is refused without restoring the window.
        var incomingAccessKey = request.AccessKey?.Trim();
        if (string.IsNullOrWhiteSpace(incomingAccessKey))
        {
            return false;
        }

        if (allowOnlyWhenDisconnected && !CanAcceptAccessKeyActivation())
        {
            return false;
        }

        // The window is restored and activated first so the following prompts appear in front.
        RestoreFromTray();
        Activate();

        var currentAccessKey = AccessKey?.Trim() ?? string.Empty;
        // The user is asked only when a different non-empty key is already present. The comparison
        // is ordinal and case-sensitive, and both keys are shown masked.
        if (!string.IsNullOrWhiteSpace(currentAccessKey) &&
            !string.Equals(currentAccessKey, incomingAccessKey, StringComparison.Ordinal))
        {
            var confirmation = System.Windows.MessageBox.Show(
                this,
                TF("This client already has another access key in the field.{0}{0}Current: {1}{0}New: {2}{0}{0}Replace the current key with the new one from the email?",
                    Environment.NewLine, MaskAccessKey(currentAccessKey), MaskAccessKey(incomingAccessKey)),
                T("Replace access key"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmation != MessageBoxResult.Yes)
            {
                return false;
            }
        }

        // The key stays applied even if the user declines to connect, and the method still returns
        // true.
        AccessKey = incomingAccessKey;
        var connectPrompt = string.Equals(currentAccessKey, incomingAccessKey, StringComparison.Ordinal)
            ? T("This access key is already set in the client. Connect with it now?")
            : TF("The access key from the email was applied.{0}{0}Connect now?", Environment.NewLine);

        if (System.Windows.MessageBox.Show(
                this,
                connectPrompt,
                T("Access key received"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            await TryConnectCurrentAccessKeyAsync(true);
        }

        return true;
    }

    /// <summary>
    /// userInitiated decides whether failures show dialogs or only log lines. It is also passed as
    /// allowPrompt, so an automatic attempt never opens the save dialog and is cancelled instead.
    /// </summary>
    private async Task<bool> TryConnectCurrentAccessKeyAsync(bool userInitiated = true)
    {
        if (!TryPrepareAccessKeyForConnection(out var accessKey, userInitiated))
        {
            ConnectionState = "Connection cancelled";
            return false;
        }

        // TryPrepareAccessKeyForConnection returns true with an empty key when nothing was
        // entered, and that case ends here.
        if (string.IsNullOrWhiteSpace(accessKey))
        {
            ConnectionState = "Access key required";
            if (userInitiated)
            {
                System.Windows.MessageBox.Show(this, T("Access key is empty. Register or paste a valid access key before connecting."), T("Connection error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                AppendUiLog(T("Automatic reconnect skipped: access key is empty."));
            }
            return false;
        }

        try
        {
            // While _isConnecting is set, CanAcceptAccessKeyActivation is false. The finally block
            // clears it and refreshes the buttons on every path.
            AccessKey = accessKey;
            _isConnecting = true;
            NotifyActionButtonsUi();
            await ConnectAsyncCore();
            return true;
        }
        catch (AccessKeyValidationException ex)
        {
            // On a validation failure, an email supplied by the server is remembered and
            // persisted.
            ConnectionState = "Connection failed";
            _snapshotTimer.Stop();
            if (!string.IsNullOrWhiteSpace(ex.Email))
            {
                _lastEmail = ex.Email;
                SaveLocalSettings();
            }

            // Only an absolute http or https action URL is launched in the shell. Launch errors
            // are ignored.
            if (!string.IsNullOrWhiteSpace(ex.ActionUrl) &&
                Uri.TryCreate(ex.ActionUrl.Trim(), UriKind.Absolute, out var actionUri) &&
                (actionUri.Scheme == Uri.UriSchemeHttps || actionUri.Scheme == Uri.UriSchemeHttp))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(actionUri.AbsoluteUri) { UseShellExecute = true });
                }
                catch
                {
                }
            }

            if (userInitiated)
            {
                System.Windows.MessageBox.Show(this, ex.Message, T("Access key error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                AppendUiLog(TF("Automatic reconnect stopped by access key validation: {0}", ex.Message));
            }
            return false;
        }
        catch (Exception ex)
        {
            ConnectionState = "Connection failed";
            _snapshotTimer.Stop();
            if (userInitiated)
            {
                System.Windows.MessageBox.Show(this, ex.Message, T("Connection error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                AppendUiLog(TF("Automatic reconnect failed: {0}", ex.Message));
            }
            return false;
        }
        finally
        {
            _isConnecting = false;
            NotifyActionButtonsUi();
        }
    }

    /// <summary>
    /// Accepts only when the agent is not connected, no connect or client update is underway, and
    /// ConnectionState does not start with "Reconnecting" in any case.
    /// </summary>
    private bool CanAcceptAccessKeyActivation()
    {
        return !_agent.IsConnected
               && !_isConnecting
               && !_isUpdatingClient
               && !ConnectionState.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateActivationBrokerState()
    {
        // The null-conditional call skips the update while no broker exists.
        _activationBroker?.UpdateState(CanAcceptAccessKeyActivation(), ConnectionState, NodeId, AppId);
    }

    private void ToggleAccessKeyReveal_Click(object sender, RoutedEventArgs e)
    {
        // Toggling reveal pushes AccessKey into the password box before raising the visibility and
        // hint properties.
        _isAccessKeyRevealed = !_isAccessKeyRevealed;
        SyncAccessKeyEditors();
        NotifyAccessKeyUi();
    }

    private async void UpdateNodeName_Click(object sender, RoutedEventArgs e)
    {
        EnsureIdentityFields();
        // The name is saved locally before any server call, so it persists even if the update
        // below fails. It is sent to the server only while connected.
        _savedNodeName = NormalizeNodeNameValue(NodeName);
        SaveLocalSettings();

        if (_agent.IsConnected)
        {
            try
            {
                await _agent.UpdateIdentityAsync(GetAppliedNodeName(), CancellationToken.None);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, ex.Message, T("Update node name"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        NotifyNodeNameUi();
    }

    private void AccessKeyPasswordBox_OnPasswordChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox box)
        {
            return;
        }

        var value = box.Password;
        // Skipping an equal value stops the echo when SyncAccessKeyEditors writes the same text
        // into the box.
        if (string.Equals(AccessKey, value, StringComparison.Ordinal))
        {
            return;
        }

        AccessKey = value;
    }

    /// <summary>
    /// Resolves in priority order: the AccessKey property, then the password box, then the last
    /// persisted valid key. Each is trimmed, and an empty string is returned when all are blank.
    /// </summary>
    private string GetEffectiveAccessKey()
    {
        var typedAccessKey = AccessKey?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(typedAccessKey))
        {
            return typedAccessKey;
        }

        var passwordBoxAccessKey = AccessKeyPasswordBox?.Password?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(passwordBoxAccessKey))
        {
            return passwordBoxAccessKey;
        }

        return _persistedValidAccessKey?.Trim() ?? string.Empty;
    }

    private string GetAppliedNodeName()
    {
        return NormalizeNodeNameValue(_savedNodeName);
    }

    /// <summary>
    /// A true result means the caller may proceed. An empty key, an already saved key (matched
    /// case-insensitively) or a key entered while no keys are saved all pass. An unsaved key with
    /// other keys saved is refused when prompting is off; otherwise the dialog's choice decides.
    /// </summary>
    private bool TryPrepareAccessKeyForConnection(out string? accessKey, bool allowPrompt = true)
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

        // With no saved keys yet, the key is not added to the saved list here.
        if (_savedAccessKeys.Count == 0)
        {
            return true;
        }

        if (!allowPrompt)
        {
            return false;
        }

        // The dialog compares against the selected saved key, or else the key resolved for the
        // current AppId.
        var currentSavedAccessKey = SelectedSavedAccessKey?.AccessKey ?? ResolveSavedAccessKeyForApp(AppId, _persistedValidAccessKey);
        var prompt = new AccessKeySaveDecisionDialog(accessKey, currentSavedAccessKey)
        {
            Owner = this
        };

        // Closing the dialog or choosing Cancel aborts the connection. Any decision other than
        // Replace adds the key.
        if (prompt.ShowDialog() != true || prompt.Decision == AccessKeySaveDecision.Cancel)
        {
            return false;
        }

        if (prompt.Decision == AccessKeySaveDecision.Replace)
        {
            ReplaceSavedAccessKey(accessKey);
            ApplyRouteProfileForAccessKey(accessKey);
            return true;
        }

        AddSavedAccessKey(accessKey);
        ApplyRouteProfileForAccessKey(accessKey);
        return true;
    }

    /// <summary>
    /// Un-retires the trimmed key, adds it once (case-insensitively), binds it to the current app,
    /// applies its route profile, and makes it both the persisted valid key and the field value.
    /// </summary>
    private void StoreSuccessfulAccessKeyForCurrentApp(string? accessKey)
    {
        if (string.IsNullOrWhiteSpace(accessKey))
        {
            return;
        }

        var normalized = accessKey.Trim();
        _retiredAccessKeys.Remove(normalized);
        if (!_savedAccessKeys.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            _savedAccessKeys.Add(normalized);
        }

        if (!string.IsNullOrWhiteSpace(AppId))
        {
            // Binding keys are normalized, so an AppId of " MyApp " is stored as "myapp".
            _appAccessKeyBindings[AppId.Trim().ToLowerInvariant()] = normalized;
        }
        ApplyRouteProfileForAccessKey(normalized);

        _persistedValidAccessKey = normalized;
        AccessKey = normalized;
        RefreshSavedAccessKeyOptions();
    }

    /// <summary>
    /// Trims the key, drops it from the retired set, and appends it only if no case-insensitive
    /// match exists.
    /// </summary>
    private void AddSavedAccessKey(string? accessKey)
    {
        if (string.IsNullOrWhiteSpace(accessKey))
        {
            return;
        }

        var normalized = accessKey.Trim();
        _retiredAccessKeys.Remove(normalized);
        if (!_savedAccessKeys.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            _savedAccessKeys.Add(normalized);
        }

        RefreshSavedAccessKeyOptions();
    }

    private void ReplaceSavedAccessKey(string newAccessKey)
    {
        var normalizedNewAccessKey = newAccessKey.Trim();
        if (string.IsNullOrWhiteSpace(normalizedNewAccessKey))
        {
            return;
        }

        // The key to replace is the selected saved key, else the one resolved for the app, else
        // the first saved key. If none is found, the new key is simply added.
        var currentSavedAccessKey = SelectedSavedAccessKey?.AccessKey ?? ResolveSavedAccessKeyForApp(AppId, _persistedValidAccessKey) ?? _savedAccessKeys.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(currentSavedAccessKey))
        {
            AddSavedAccessKey(normalizedNewAccessKey);
            return;
        }

        // The old key is replaced in place so its list position is kept. If it is not in the list,
        // the new key is appended when absent.
        var replaceIndex = _savedAccessKeys.FindIndex(key => string.Equals(key, currentSavedAccessKey, StringComparison.OrdinalIgnoreCase));
        if (replaceIndex >= 0)
        {
            _savedAccessKeys[replaceIndex] = normalizedNewAccessKey;
        }
        else if (!_savedAccessKeys.Contains(normalizedNewAccessKey, StringComparer.OrdinalIgnoreCase))
        {
            _savedAccessKeys.Add(normalizedNewAccessKey);
        }

        // Walking backwards removes any other case-insensitive copies of the old key without
        // shifting indices that are still to be visited. The replaced slot is skipped.
        for (var i = _savedAccessKeys.Count - 1; i >= 0; i--)
        {
            if (i == replaceIndex || !string.Equals(_savedAccessKeys[i], currentSavedAccessKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _savedAccessKeys.RemoveAt(i);
        }

        if (!string.IsNullOrWhiteSpace(currentSavedAccessKey))
        {
            _retiredAccessKeys.Add(currentSavedAccessKey);
        }

        // App ids bound to the old key are collected into a list first, then rebound to the new
        // key.
        foreach (var appId in _appAccessKeyBindings
                     .Where(pair => string.Equals(pair.Value, currentSavedAccessKey, StringComparison.OrdinalIgnoreCase))
                     .Select(pair => pair.Key)
                     .ToList())
        {
            _appAccessKeyBindings[appId] = normalizedNewAccessKey;
        }

        // Route profiles are keyed as access-key id + CompositeKeySeparator + suffix. Each profile
        // under the old id moves to the same suffix under the new id with cloned route states.
        // ToList is required because entries are added and removed inside the loop.
        var oldAccessKeyId = AccessControlHelpers.ComputeAccessKeyId(currentSavedAccessKey!);
        var newAccessKeyId = AccessControlHelpers.ComputeAccessKeyId(normalizedNewAccessKey);
        foreach (var routeProfileKey in _routeProfiles.Keys
                     .Where(key => key.StartsWith(oldAccessKeyId + CompositeKeySeparator, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            var suffix = routeProfileKey[(oldAccessKeyId.Length + CompositeKeySeparator.Length)..];
            _routeProfiles[newAccessKeyId + CompositeKeySeparator + suffix] = _routeProfiles[routeProfileKey]
                .Select(CloneRouteState)
                .ToList();
            _routeProfiles.Remove(routeProfileKey);
        }

        // The active profile key is re-pointed in the same way so it keeps naming the moved
        // profile.
        if (!string.IsNullOrWhiteSpace(_activeRouteProfileKey) &&
            _activeRouteProfileKey.StartsWith(oldAccessKeyId + CompositeKeySeparator, StringComparison.OrdinalIgnoreCase))
        {
            _activeRouteProfileKey = newAccessKeyId + CompositeKeySeparator +
                                     _activeRouteProfileKey[(oldAccessKeyId.Length + CompositeKeySeparator.Length)..];
        }

        RefreshSavedAccessKeyOptions();
    }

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

    private void SyncAccessKeyEditors()
    {
        // The box is written only when its text differs, because setting Password raises
        // PasswordChanged and reaches AccessKeyPasswordBox_OnPasswordChanged.
        if (AccessKeyPasswordBox is not null && AccessKeyPasswordBox.Password != (AccessKey ?? string.Empty))
        {
            AccessKeyPasswordBox.Password = AccessKey ?? string.Empty;
        }
    }

    private static string NormalizeNodeNameValue(string? value)
    {
        // A blank name falls back to the machine name.
        return string.IsNullOrWhiteSpace(value) ? Environment.MachineName : value.Trim();
    }

    /// <summary>
    /// After trimming, keys of 10 characters or fewer are returned unmasked. Longer keys keep their
    /// first 6 and last 4 characters, so "ABCDEFGHIJKLMNOP" becomes "ABCDEF...MNOP".
    /// </summary>
    internal static string MaskAccessKey(string? value)
    {
        value = value?.Trim() ?? string.Empty;
        if (value.Length <= 10)
        {
            return value;
        }

        return $"{value[..6]}...{value[^4..]}";
    }
}
