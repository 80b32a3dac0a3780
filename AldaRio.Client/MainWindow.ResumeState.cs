/*
 * Copies a saved ClientResumeState back into the window: server URL, access key, identity, proxy
 * settings and the local route list. It then refreshes the saved-key options, route suggestions
 * and node-name bindings.
 */
using System.Net.WebSockets;
using System.Text.Json;
using AldaRio.Client;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Threading.Channels;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Forms = System.Windows.Forms;
using AldaRio.Shared;

namespace AldaRio.Client;

public partial class MainWindow
{
    private void ApplyResumeState(ClientResumeState state)
    {
        // A locked server URL always comes from the embedded defaults, whatever was saved.
        ServerUrl = _isServerUrlLocked ? _embeddedDefaults.ServerUrl : state.ServerUrl;
        _persistedValidAccessKey = state.AccessKey ?? string.Empty;
        // The restored key becomes both the persisted fallback used by GetEffectiveAccessKey and
        // the field value.
        AccessKey = state.AccessKey ?? string.Empty;
        NodeId = state.NodeId;
        AppId = string.IsNullOrWhiteSpace(state.AppId) ? _settingsStore.DefaultAppId : state.AppId;
        NodeName = state.NodeName;
        _savedNodeName = NormalizeNodeNameValue(NodeName);
        RefreshSavedAccessKeyOptions();
        ProxyMode = state.ProxySettings.Mode.ToString();
        SystemProxySource = state.ProxySettings.SystemSource.ToString();
        ProxyAddress = state.ProxySettings.ProxyAddress ?? string.Empty;
        UseDefaultProxyCredentials = state.ProxySettings.UseDefaultCredentials;
        ProxyUsername = state.ProxySettings.Username ?? string.Empty;
        ProxyPassword = state.ProxySettings.Password ?? string.Empty;

        // Routes are replaced wholesale. A missing TargetProxyMode becomes the enum's default
        // value.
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
                TargetProxyProfileName = route.TargetProxyProfileName ?? string.Empty,
                ResolvedTargetProxySettings = route.TargetProxySettings
            };

            // Each entry is cleaned of unused proxy fields before it is added.
            ClearRouteProxyFieldsWhenUnused(entry);
            Routes.Add(entry);
        }

        RefreshRouteSuggestions();
        NotifyNodeNameUi();
    }
}
