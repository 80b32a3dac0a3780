/*
 * Decides when the client updates itself, normalizes the identity fields, raises the bulk
 * property-change notifications for the action buttons, and compares version strings. An automatic
 * update starts only after the client has been connected with no local sessions for five
 * uninterrupted minutes. Auto-update must be enabled, a newer version available and not
 * suppressed, and no update already running. Each version key triggers at most once while
 * _autoUpdateTriggeredVersion holds it.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Channels;
using AldaRio.Shared;

namespace AldaRio.Client;

public partial class MainWindow
{
    /// <summary>
    /// When forceStatusRefresh is set, every early return raises AutoUpdateClientStatus. The path
    /// that triggers an update always raises it.
    /// </summary>
    private void EvaluateAutoClientUpdate(bool forceStatusRefresh = false)
    {
        if (!_agent.IsConnected)
        {
            // Disconnecting or having active sessions resets the idle clock, so the five minutes
            // must be continuous.
            _localSessionsIdleSinceUtc = null;
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        if (_localActiveSessionCount > 0)
        {
            _localSessionsIdleSinceUtc = null;
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        // ??= keeps the first idle timestamp across repeated calls instead of restarting the
        // clock.
        _localSessionsIdleSinceUtc ??= DateTimeOffset.UtcNow;

        if (!AutoUpdateClientEnabled ||
            !_isClientUpdateAvailable ||
            string.IsNullOrWhiteSpace(_latestClientVersion) ||
            _isUpdatingClient)
        {
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        if (IsLatestClientVersionAutoUpdateSuppressed())
        {
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        // The key prefers the version id over the version string.
        var latestVersionKey = GetLatestClientVersionKey();
        if (string.Equals(_autoUpdateTriggeredVersion, latestVersionKey, StringComparison.OrdinalIgnoreCase))
        {
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        // If idle started at time t, a check at t+4 minutes returns here and a check at t+5
        // minutes triggers the update.
        if (DateTimeOffset.UtcNow - _localSessionsIdleSinceUtc.Value < TimeSpan.FromMinutes(5))
        {
            if (forceStatusRefresh)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
            }

            return;
        }

        // The key is recorded before the update is queued, so a re-evaluation before
        // RunClientUpdateAsync runs does not queue a second update. The dispatched task is not
        // awaited.
        _autoUpdateTriggeredVersion = latestVersionKey;
        _ = Dispatcher.InvokeAsync(async () => await RunClientUpdateAsync(true, "auto"));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AutoUpdateClientStatus)));
    }

    private void EnsureIdentityFields()
    {
        // Blank ids fall back to defaults, and others are trimmed and lowercased, so " Node-A "
        // becomes "node-a". Properties are reassigned only when the normalized value differs.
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
    /// Raises every button-related binding, then chains to the public-endpoint and node-name
    /// notifications and the broker-state update.
    /// </summary>
    private void NotifyActionButtonsUi()
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ConnectButtonText)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsConnectButtonEnabled)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ConnectButtonHint)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ConnectButtonStateText)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ConnectButtonStateBrush)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ConnectButtonBackground)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ConnectButtonForeground)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DisconnectButtonText)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsDisconnectButtonEnabled)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DisconnectButtonHint)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DisconnectButtonStateText)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DisconnectButtonStateBrush)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DisconnectButtonBackground)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DisconnectButtonForeground)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RefreshButtonText)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsRefreshButtonEnabled)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RefreshButtonHint)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RefreshButtonStateText)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RefreshButtonStateBrush)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RefreshButtonBackground)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RefreshButtonForeground)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsCheckClientEnabled)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CheckClientButtonVisibility)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CheckClientButtonBackground)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CheckClientButtonForeground)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanPasteAccessKey)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PasteAccessKeyButtonHint)));
        NotifyPublicEndpointUi();
        NotifyNodeNameUi();
        UpdateActivationBrokerState();
    }

    private static string ExtractVersion(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Uses the first VersionRegex match, falling back to the trimmed raw string. Blank input
        // yields an empty string.
        var match = VersionRegex.Match(raw);
        return match.Success ? match.Value : raw.Trim();
    }

    private static bool IsVersionNewer(string candidate, string current)
    {
        // When both extracted strings parse as Version, the comparison is numeric, so 1.10.0 is
        // newer than 1.9.2. Otherwise any textual difference counts as newer, even for an older
        // version.
        if (Version.TryParse(ExtractVersion(candidate), out var left) &&
            Version.TryParse(ExtractVersion(current), out var right))
        {
            return left > right;
        }

        return !string.Equals(ExtractVersion(candidate), ExtractVersion(current), StringComparison.OrdinalIgnoreCase);
    }

    private string GetLatestClientVersionKey()
    {
        return !string.IsNullOrWhiteSpace(_latestClientVersionId)
            ? _latestClientVersionId
            : _latestClientVersion;
    }

    private bool IsLatestClientVersionAutoUpdateSuppressed()
    {
        // Suppression is checked against both the version id and the version string.
        return _updateSafetyStore.IsAutoUpdateSuppressed(_latestClientVersionId, _latestClientVersion);
    }
}
