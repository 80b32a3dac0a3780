/*
 * Asks the server for the latest client package and sets the status text, availability flag and
 * cached version fields that the update UI reads. The check is skipped while another check or an
 * update is running, when no server URL is set, or while the agent is connected. Once the check
 * starts, the finally block clears the busy flag, refreshes the UI and calls
 * EvaluateAutoClientUpdate(true).
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.IO.Compression;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using AldaRio.Client;
using AldaRio.Shared;

namespace AldaRio.Client;

public partial class MainWindow
{
    private async Task RefreshClientUpdateStatusAsync(bool silent)
    {
        // This guard stops overlapping checks, and it makes no server call while an update is in
        // progress.
        if (_isCheckingClientUpdate ||
            _isUpdatingClient ||
            string.IsNullOrWhiteSpace(ServerUrl) ||
            _agent.IsConnected)
        {
            return;
        }

        _isCheckingClientUpdate = true;
        // Kept so that a silent failure can restore the text that was shown before the "Checking"
        // message.
        var previousStatus = _clientUpdateStatus;
        _clientUpdateStatus = T("Checking latest client package...");
        NotifyClientUpdateUi();

        try
        {
            var latestRelease = await _agent.GetLatestClientReleaseInfoAsync(
                ServerUrl.Trim(),
                BuildProxySettings());

            var latestVersionId = latestRelease?.ServedVersionId?.Trim() ?? string.Empty;
            var latestVersion = ExtractVersion(latestRelease?.ServedVersion);
            // The served version id wins over the parsed version. For example, id "" with version
            // "1.4" gives key "1.4", while id "build-7" gives "build-7".
            var latestVersionKey = string.IsNullOrWhiteSpace(latestVersionId)
                ? latestVersion
                : latestVersionId;
            // A changed key, compared case-insensitively, clears the auto-update trigger marker.
            if (!string.Equals(GetLatestClientVersionKey(), latestVersionKey, StringComparison.OrdinalIgnoreCase))
            {
                _autoUpdateTriggeredVersion = string.Empty;
            }

            _latestClientVersionId = latestVersionId;
            _latestClientVersion = latestVersion;

            if (string.IsNullOrWhiteSpace(latestVersion))
            {
                _isClientUpdateAvailable = false;
                _clientUpdateStatus = T("No client package is currently selected on the server.");
                // This return still runs the finally block, so the UI refresh and auto-update
                // evaluation happen.
                return;
            }

            _isClientUpdateAvailable = IsVersionNewer(latestVersion, _agent.ClientVersion);
            _clientUpdateStatus = _isClientUpdateAvailable
                ? TF("New version {0} is available on the server.", latestVersion)
                : TF("Latest server package is {0}. This client is up to date.", latestVersion);
        }
        catch (Exception ex)
        {
            _isClientUpdateAvailable = false;
            // A non-silent check shows the raw exception message. A silent one shows a generic
            // notice only when no version has been cached yet.
            if (!silent)
            {
                _clientUpdateStatus = ex.Message;
            }
            else if (string.IsNullOrWhiteSpace(_latestClientVersion))
            {
                _clientUpdateStatus = T("Update server is temporarily unavailable.");
            }
            else
            {
                _clientUpdateStatus = previousStatus;
            }
        }
        finally
        {
            _isCheckingClientUpdate = false;
            NotifyClientUpdateUi();
            EvaluateAutoClientUpdate(true);
        }
    }
}
