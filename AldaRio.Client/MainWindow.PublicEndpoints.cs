/*
 * Drives the main window's editor for publishing local resources to the internet, and the path by
 * which server snapshots reach the window. A server policy supplies address zones (host
 * wildcards), TCP hosts, TCP port ranges and one further number; the editor reads it to derive
 * default or unique public addresses, free TCP ports and an address preview. The editor fields
 * (the NewPublicEndpoint* properties), _editingPublicEndpointId and _publicEndpointPolicy are
 * shared by all these methods. After changing them, a method calls NotifyPublicEndpointUi so
 * bindings re-read every derived property. Snapshots are applied at once, but their display is
 * coalesced through a timer so only the newest pending one is drawn.
 */
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using AldaRio.Shared;
using WinForms = System.Windows.Forms;

namespace AldaRio.Client;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Makes the options collection match the desired list without rebuilding it. Each desired
    /// entry with a non-blank code is passed to SyncOption. Then any option whose code is absent
    /// from the list, compared case-insensitively, is removed.
    /// </summary>
    private static void SyncSelectionOptions(
        ObservableCollection<SelectionOption> options,
        IReadOnlyList<(string Code, string DisplayText)> desired)
    {
        foreach (var option in desired)
        {
            if (string.IsNullOrWhiteSpace(option.Code))
            {
                continue;
            }

            SyncOption(options, option.Code, option.DisplayText);
        }

        // Walks backwards so RemoveAt does not shift the indices still to be visited.
        for (var index = options.Count - 1; index >= 0; index--)
        {
            if (!desired.Any(option => string.Equals(option.Code, options[index].Code, StringComparison.OrdinalIgnoreCase)))
            {
                options.RemoveAt(index);
            }
        }
    }

    private void ApplyPublicEndpointPolicy(ClientPublicEndpointPolicy? policy)
    {
        // A null policy becomes an empty policy, with no wildcards, TCP hosts or port ranges and
        // 443 as its last value. This lets later code read the lists without null checks. The
        // field is assigned before the defaults are applied because
        // ApplyPublicEndpointModeDefaults and the resolvers read it.
        _publicEndpointPolicy = policy
            ?? new ClientPublicEndpointPolicy(
                Array.Empty<string>(),
                Array.Empty<string>(),
                Array.Empty<ClientPublicEndpointPortRange>(),
                443);
        SyncCodeOptions(PublicEndpointHostWildcardOptions, _publicEndpointPolicy.HostWildcards);
        SyncCodeOptions(PublicEndpointTcpHostOptions, _publicEndpointPolicy.TcpHosts);
        ApplyPublicEndpointModeDefaults();
        NotifyPublicEndpointUi();
    }

    /// <summary>
    /// Shows and logs the server's reply to a save. Only on success does the editor leave edit mode
    /// and request a fresh snapshot. The request is not awaited. On failure the fields stay as they
    /// are, so the user can correct them and save again.
    /// </summary>
    private void ApplyPublicEndpointAck(ClientPublicEndpointAckMessage message)
    {
        SetPublicEndpointStatus(message.Message);
        AppendUiLog(message.Message);
        if (message.Success)
        {
            _editingPublicEndpointId = null;
            NotifyPublicEndpointUi();
            _ = _agent.RequestSnapshotAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Validates the editor fields and builds a save message. It stops at the first failure with a
    /// translated error and leaves message null. The checks run in order: connection, source node,
    /// target (route or direct host and port), then an optional public port.
    /// </summary>
    private bool TryBuildPublicEndpointSaveMessage(out ClientPublicEndpointSaveMessage message, out string error)
    {
        message = null!;
        error = string.Empty;
        if (!_agent.IsConnected)
        {
            error = T("Connect before publishing resources to the internet.");
            return false;
        }

        // Any mode other than http, tcp or tls-sni, including blank, is treated as https.
        var normalizedMode = NormalizePublicEndpointMode(NewPublicEndpointMode);
        var sourceNodeKey = (NewPublicEndpointSourceNodeKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sourceNodeKey))
        {
            error = T("Choose a source node for the internet publication.");
            return false;
        }

        var targetMode = NormalizePublicEndpointTargetMode(NewPublicEndpointTargetMode);
        var targetRoute = string.Empty;
        string? targetHost = null;
        int? targetPort = null;
        string? targetProxyMode = null;
        // In route mode the selection code must parse to a non-blank route key. If it also carries
        // a node id, that node replaces the chosen source node, so the publication is sourced from
        // the node that owns the route.
        if (string.Equals(targetMode, PublicEndpointTargetModeRoute, StringComparison.OrdinalIgnoreCase))
        {
            if (!TryParsePublicEndpointRouteSelection(NewPublicEndpointTargetRouteKey, out var selectedNodeId, out targetRoute)
                || string.IsNullOrWhiteSpace(targetRoute))
            {
                error = T("Choose a published route key.");
                return false;
            }

            if (!string.IsNullOrWhiteSpace(selectedNodeId))
            {
                sourceNodeKey = selectedNodeId;
            }
        }
        else
        {
            // In direct mode a host and a port between 1 and 65535 are required. A blank proxy
            // mode falls back to "CurrentSettings". Route fields stay null.
            targetHost = (NewPublicEndpointTargetHost ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(targetHost))
            {
                error = T("Local target host is required.");
                return false;
            }

            if (!TryParsePort(NewPublicEndpointTargetPort, out var resolvedTargetPort))
            {
                error = T("Local target port must be between 1 and 65535.");
                return false;
            }

            targetPort = resolvedTargetPort;
            targetProxyMode = string.IsNullOrWhiteSpace(NewPublicEndpointTargetProxyMode) ? "CurrentSettings" : NewPublicEndpointTargetProxyMode;
        }

        // A blank public port is allowed and is sent as null. A non-blank one must be a valid
        // port, so "0" or "abc" fails.
        int? requestedPublicPort = null;
        if (!string.IsNullOrWhiteSpace(NewPublicEndpointPublicPort))
        {
            if (!TryParsePort(NewPublicEndpointPublicPort, out var publicPort))
            {
                error = T("Public port must be between 1 and 65535.");
                return false;
            }

            requestedPublicPort = publicPort;
        }

        // An edited publication keeps its own TCP host and address zone; a new one takes the policy default.
        var isEditing = !string.IsNullOrWhiteSpace(_editingPublicEndpointId);
        // TCP publications carry no wildcard and non-TCP ones no TCP host. A blank result below is
        // sent as null.
        var wildcardToSend = string.Equals(normalizedMode, "tcp", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : isEditing ? NewPublicEndpointHostWildcard : ResolvePublicEndpointHostWildcardForMode(normalizedMode);
        var tcpHostToSend = string.Equals(normalizedMode, "tcp", StringComparison.OrdinalIgnoreCase)
            ? isEditing ? NewPublicEndpointTcpHost : ResolvePublicEndpointTcpHost()
            : string.Empty;
        // Every call creates a new Guid for the message. Blank optional strings become null. The
        // target scheme and path prefix come from the editor only in HTTP proxy mode; otherwise
        // the scheme is fixed to "http" and the prefix is null.
        message = new ClientPublicEndpointSaveMessage(
            Guid.NewGuid(),
            string.IsNullOrWhiteSpace(_editingPublicEndpointId) ? null : _editingPublicEndpointId,
            NewPublicEndpointEnabled,
            normalizedMode,
            string.IsNullOrWhiteSpace(tcpHostToSend) ? null : tcpHostToSend,
            requestedPublicPort,
            string.IsNullOrWhiteSpace(wildcardToSend) ? null : wildcardToSend,
            string.IsNullOrWhiteSpace(NewPublicEndpointHostLabel) ? null : NewPublicEndpointHostLabel.Trim(),
            sourceNodeKey,
            null,
            string.IsNullOrWhiteSpace(targetRoute) ? null : targetRoute,
            IsPublicEndpointHttpProxyMode ? NormalizeTargetScheme(NewPublicEndpointTargetScheme) : "http",
            targetHost,
            targetPort,
            IsPublicEndpointHttpProxyMode && !string.IsNullOrWhiteSpace(NewPublicEndpointTargetPathPrefix) ? NewPublicEndpointTargetPathPrefix.Trim() : null,
            targetProxyMode,
            "public",
            null,
            null,
            Array.Empty<string>());
        return true;
    }

    /// <summary>
    /// Fills the editor from an existing publication and enters edit mode by storing its id, which
    /// a later save sends as the id to update. The target mode is route when the publication has a
    /// route key, and direct otherwise.
    /// </summary>
    private void LoadPublicEndpointIntoEditor(PublicEndpointEntryView endpoint)
    {
        _editingPublicEndpointId = endpoint.Id;
        NewPublicEndpointMode = NormalizePublicEndpointMode(endpoint.Mode);
        NewPublicEndpointSourceNodeKey = string.IsNullOrWhiteSpace(endpoint.NodeId)
            ? ChooseDefaultPublicEndpointSourceNodeKey(null)
            : endpoint.NodeId;
        NewPublicEndpointTargetMode = string.IsNullOrWhiteSpace(endpoint.TargetRouteKey)
            ? PublicEndpointTargetModeDirect
            : PublicEndpointTargetModeRoute;
        NewPublicEndpointTargetRouteKey = string.IsNullOrWhiteSpace(endpoint.TargetRouteKey)
            ? string.Empty
            : BuildPublicEndpointRouteSelectionCode(endpoint.NodeId, endpoint.TargetRouteKey!);
        NewPublicEndpointPublicHost = endpoint.PublicHost;
        // Picks the first policy wildcard whose root is a suffix of the public host. For example,
        // host "demo.app.example.org" matches "*.app.example.org" and gives the label "demo". With
        // no match, the mode's default zone is used.
        NewPublicEndpointHostWildcard = (_publicEndpointPolicy?.HostWildcards ?? Array.Empty<string>())
            .FirstOrDefault(wildcard => !string.IsNullOrEmpty(ExtractPublicEndpointHostLabel(endpoint.PublicHost, wildcard)))?.Trim()
            ?? ResolvePublicEndpointHostWildcardForMode(endpoint.Mode);
        // For TCP the stored public host is the TCP host itself and there is no label. Other modes
        // keep the policy's preferred TCP host only as a default.
        NewPublicEndpointTcpHost = string.Equals(endpoint.Mode, "tcp", StringComparison.OrdinalIgnoreCase)
            ? endpoint.PublicHost
            : ResolvePublicEndpointTcpHost();
        NewPublicEndpointHostLabel = string.Equals(endpoint.Mode, "tcp", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : ExtractPublicEndpointHostLabel(endpoint.PublicHost, NewPublicEndpointHostWildcard);
        NewPublicEndpointPublicPort = endpoint.PublicPort?.ToString() ?? string.Empty;
        NewPublicEndpointTargetScheme = NormalizeTargetScheme(endpoint.TargetScheme);
        NewPublicEndpointTargetHost = endpoint.TargetHost;
        NewPublicEndpointTargetPort = endpoint.TargetPort.ToString();
        NewPublicEndpointTargetPathPrefix = endpoint.TargetPathPrefix!;
        NewPublicEndpointTargetProxyMode = string.IsNullOrWhiteSpace(endpoint.TargetProxyMode) ? "CurrentSettings" : endpoint.TargetProxyMode!;
        NewPublicEndpointEnabled = endpoint.Enabled;
        SetPublicEndpointStatus("Editing selected internet publication.");
        NotifyPublicEndpointUi();
    }

    private void ResetPublicEndpointEditor()
    {
        _editingPublicEndpointId = null;
        NewPublicEndpointMode = "https";
        NewPublicEndpointSourceNodeKey = ChooseDefaultPublicEndpointSourceNodeKey(null);
        NewPublicEndpointTargetMode = PublicEndpointTargetModeDirect;
        NewPublicEndpointTargetRouteKey = string.Empty;
        NewPublicEndpointHostLabel = string.Empty;
        ApplyPublicEndpointModeDefaults();
        NewPublicEndpointPublicHost = string.Empty;
        NewPublicEndpointPublicPort = string.Empty;
        NewPublicEndpointTargetScheme = "http";
        NewPublicEndpointTargetHost = "127.0.0.1";
        NewPublicEndpointTargetPort = "8080";
        NewPublicEndpointTargetPathPrefix = string.Empty;
        NewPublicEndpointTargetProxyMode = "CurrentSettings";
        NewPublicEndpointEnabled = true;
        SetPublicEndpointStatus(_agent.IsConnected
            ? "Ready to publish a local resource."
            : "Connect first to publish resources to the internet.");
        NotifyPublicEndpointUi();
    }

    /// <summary>
    /// Fills in a public address when the user asks for one. Unlike
    /// ApplyPublicEndpointModeDefaults, it avoids hosts already used by listed publications, keeps
    /// the slugified label in the editor and reports when no zone exists.
    /// </summary>
    private void GeneratePublicEndpointAddress()
    {
        var normalizedMode = NormalizePublicEndpointMode(NewPublicEndpointMode);
        // TCP uses the preferred policy TCP host. A port is filled in only when the field is
        // blank, using the first free port in the policy ranges. If no port is free, the field
        // stays blank.
        if (string.Equals(normalizedMode, "tcp", StringComparison.OrdinalIgnoreCase))
        {
            var tcpHost = ResolvePublicEndpointTcpHost();
            NewPublicEndpointTcpHost = tcpHost;
            NewPublicEndpointPublicHost = tcpHost;
            if (string.IsNullOrWhiteSpace(NewPublicEndpointPublicPort))
            {
                var availablePort = FindAvailablePublicTcpPort(tcpHost);
                if (availablePort.HasValue)
                {
                    NewPublicEndpointPublicPort = availablePort.Value.ToString();
                }
            }
            NotifyPublicEndpointUi();
            return;
        }

        var wildcard = ResolvePublicEndpointHostWildcardForMode(normalizedMode);
        if (string.IsNullOrWhiteSpace(wildcard))
        {
            SetPublicEndpointStatus("No address zone is available for this publication type.");
            NotifyPublicEndpointUi();
            return;
        }

        // The label comes from the user's text, or from the node name or id when blank. For
        // example, "My App!" in zone "*.app.example.org" becomes "my-app.app.example.org", or
        // "my-app-2.app.example.org" if that host is taken.
        var label = SlugifyPublicEndpointLabel(string.IsNullOrWhiteSpace(NewPublicEndpointHostLabel)
            ? BuildDefaultPublicEndpointLabel()
            : NewPublicEndpointHostLabel);
        var publicHost = BuildUniquePublicHost(wildcard, label);
        NewPublicEndpointHostWildcard = wildcard;
        NewPublicEndpointHostLabel = label;
        NewPublicEndpointPublicHost = publicHost;
        // Only tls-sni gets a fixed public port, the policy's TlsSniPublicPort when above zero.
        // The lifted comparison is false when the policy is null, leaving the field blank.
        NewPublicEndpointPublicPort = string.Equals(normalizedMode, "tls-sni", StringComparison.OrdinalIgnoreCase)
            && _publicEndpointPolicy?.TlsSniPublicPort > 0
                ? _publicEndpointPolicy.TlsSniPublicPort.ToString()
                : string.Empty;
        NotifyPublicEndpointUi();
    }

    /// <summary>
    /// Sets the address fields that follow from the current mode, without checking existing
    /// publications for clashes. It raises no notifications, so callers must call
    /// NotifyPublicEndpointUi afterwards.
    /// </summary>
    private void ApplyPublicEndpointModeDefaults()
    {
        var normalizedMode = NormalizePublicEndpointMode(NewPublicEndpointMode);
        if (string.Equals(normalizedMode, "tcp", StringComparison.OrdinalIgnoreCase))
        {
            var tcpHost = ResolvePublicEndpointTcpHost();
            NewPublicEndpointTcpHost = tcpHost;
            NewPublicEndpointPublicHost = tcpHost;
            if (string.IsNullOrWhiteSpace(NewPublicEndpointPublicPort))
            {
                var availablePort = FindAvailablePublicTcpPort(tcpHost);
                if (availablePort.HasValue)
                {
                    NewPublicEndpointPublicPort = availablePort.Value.ToString();
                }
            }
            return;
        }

        // The host is the zone root prefixed by the slugified label. It is empty when the policy
        // has no wildcard.
        var wildcard = ResolvePublicEndpointHostWildcardForMode(normalizedMode);
        NewPublicEndpointHostWildcard = wildcard;
        NewPublicEndpointPublicHost = ExpandPublicHostWildcard(
            wildcard,
            string.IsNullOrWhiteSpace(NewPublicEndpointHostLabel) ? BuildDefaultPublicEndpointLabel() : NewPublicEndpointHostLabel);
        NewPublicEndpointPublicPort = string.Equals(normalizedMode, "tls-sni", StringComparison.OrdinalIgnoreCase)
            && _publicEndpointPolicy?.TlsSniPublicPort > 0
                ? _publicEndpointPolicy.TlsSniPublicPort.ToString()
                : string.Empty;
    }

    /// <summary>
    /// Builds the address text shown before saving. It is recomputed from the policy and label
    /// rather than read from the public host field, so it shows the zone default rather than a
    /// uniquified host.
    /// </summary>
    private string BuildPublicEndpointAddressPreview()
    {
        var normalizedMode = NormalizePublicEndpointMode(NewPublicEndpointMode);
        // Both https and tls-sni display as https.
        var scheme = normalizedMode switch
        {
            "http" => "http",
            "tcp" => "tcp",
            _ => "https"
        };
        var publicHost = string.Equals(normalizedMode, "tcp", StringComparison.OrdinalIgnoreCase)
            ? ResolvePublicEndpointTcpHost()
            : ExpandPublicHostWildcard(
                ResolvePublicEndpointHostWildcardForMode(normalizedMode),
                string.IsNullOrWhiteSpace(NewPublicEndpointHostLabel) ? BuildDefaultPublicEndpointLabel() : NewPublicEndpointHostLabel);
        if (string.IsNullOrWhiteSpace(publicHost))
        {
            return T("Publication address will be allocated by the server.");
        }

        var port = NewPublicEndpointPublicPort.Trim();
        if (string.IsNullOrWhiteSpace(port)
            || (string.Equals(scheme, "https", StringComparison.OrdinalIgnoreCase) && string.Equals(port, "443", StringComparison.Ordinal))
            || (string.Equals(scheme, "http", StringComparison.OrdinalIgnoreCase) && string.Equals(port, "80", StringComparison.Ordinal)))
        {
            return $"{scheme}://{publicHost}";
        }

        return $"{scheme}://{publicHost}:{port}";
    }

    /// <summary>
    /// Raises a change only for PublicEndpointStatus. Callers that also change editor fields must
    /// notify the rest themselves.
    /// </summary>
    private void SetPublicEndpointStatus(string message)
    {
        _publicEndpointStatus = message;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointStatus)));
    }

    /// <summary>
    /// Raises a change for every derived property the publication editor binds to. A new derived
    /// property must be added here or its binding will go stale.
    /// </summary>
    private void NotifyPublicEndpointUi()
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanEditPublicEndpoint)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanDeletePublicEndpoint)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanSavePublicEndpoint)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPublicEndpointTcpMode)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPublicEndpointTlsSniMode)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPublicEndpointWildcardMode)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPublicEndpointPublicPortEnabled)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPublicEndpointDirectTargetMode)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPublicEndpointRouteTargetMode)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPublicEndpointWildcardSelectionEnabled)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPublicEndpointTcpHostSelectionEnabled)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointAddressZoneDisplay)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPublicEndpointHttpProxyMode)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointWildcardAddressVisibility)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointTcpAddressVisibility)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointPublicPortVisibility)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointHttpTargetOptionsVisibility)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointDirectTargetVisibility)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointRouteTargetVisibility)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointSaveButtonText)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointModeHint)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointAddressPreview)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PublicEndpointStatus)));
    }

    /// <summary>
    /// Like SyncSelectionOptions, but for plain codes. Codes are trimmed and blank ones dropped.
    /// Duplicates that differ only in case are kept once, and each code serves as its own display
    /// text.
    /// </summary>
    private static void SyncCodeOptions(ObservableCollection<SelectionOption> options, IEnumerable<string> codes)
    {
        var desiredCodes = codes
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var code in desiredCodes)
        {
            SyncOption(options, code, code);
        }

        for (var index = options.Count - 1; index >= 0; index--)
        {
            if (!desiredCodes.Any(code => string.Equals(code, options[index].Code, StringComparison.OrdinalIgnoreCase)))
            {
                options.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Null is read as empty, and surrounding spaces are trimmed. Only 1 to 65535 passes, so "0",
    /// "70000" and "abc" fail.
    /// </summary>
    private static bool TryParsePort(string value, out int port)
    {
        return int.TryParse((value ?? string.Empty).Trim(), out port) && port >= 1 && port <= 65_535;
    }

    private static string NormalizePublicEndpointMode(string? mode)
    {
        return (mode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "http" => "http",
            "tcp" => "tcp",
            "tls-sni" => "tls-sni",
            _ => "https"
        };
    }

    /// <summary>
    /// Anything other than the route constant, including null, means direct.
    /// </summary>
    private static string NormalizePublicEndpointTargetMode(string? mode)
    {
        return string.Equals(mode, PublicEndpointTargetModeRoute, StringComparison.OrdinalIgnoreCase)
            ? PublicEndpointTargetModeRoute
            : PublicEndpointTargetModeDirect;
    }

    /// <summary>
    /// Only "https", in any case, stays https; every other value becomes http.
    /// </summary>
    private static string NormalizeTargetScheme(string? scheme)
    {
        return string.Equals(scheme, "https", StringComparison.OrdinalIgnoreCase) ? "https" : "http";
    }

    /// <summary>
    /// Prefers the node name and falls back to the node id; the slug falls back to "app" if both
    /// are blank.
    /// </summary>
    private string BuildDefaultPublicEndpointLabel()
    {
        return SlugifyPublicEndpointLabel(string.IsNullOrWhiteSpace(NodeName) ? NodeId : NodeName);
    }

    /// <summary>
    /// Chooses the default address zone for a mode. Zones whose first label is "share" come first
    /// for tls-sni, and those starting with "app" come first for other modes. Ties are broken
    /// alphabetically. For example, ["*.zone.example", "*.app.example"] gives "*.app.example" for
    /// https. With no zones, the result is empty.
    /// </summary>
    private string ResolvePublicEndpointHostWildcardForMode(string? mode = null)
    {
        var normalizedMode = NormalizePublicEndpointMode(mode ?? NewPublicEndpointMode);
        var preferredPrefix = string.Equals(normalizedMode, "tls-sni", StringComparison.OrdinalIgnoreCase) ? "share" : "app";
        var wildcards = (_publicEndpointPolicy?.HostWildcards ?? Array.Empty<string>())
            .Where(wildcard => !string.IsNullOrWhiteSpace(wildcard))
            .OrderBy(wildcard => PublicEndpointWildcardHasPrefix(wildcard, preferredPrefix) ? 0 : 1)
            .ThenBy(wildcard => wildcard, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return wildcards.FirstOrDefault()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Chooses the TCP host by ranking first labels "share", then "app", then others, with
    /// alphabetical ties. It returns empty when the policy lists none.
    /// </summary>
    private string ResolvePublicEndpointTcpHost()
    {
        return (_publicEndpointPolicy?.TcpHosts ?? Array.Empty<string>())
            .Where(host => !string.IsNullOrWhiteSpace(host))
            .OrderBy(PublicEndpointTcpHostSortKey)
            .ThenBy(host => host, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()?
            .Trim() ?? string.Empty;
    }

    /// <summary>
    /// Compares the first label of the wildcard's root, so "*.share.example.org" has prefix
    /// "share".
    /// </summary>
    private static bool PublicEndpointWildcardHasPrefix(string? wildcard, string prefix)
    {
        var root = NormalizePublicHostWildcardRoot(wildcard);
        return string.Equals(GetFirstPublicEndpointDnsLabel(root), prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static int PublicEndpointTcpHostSortKey(string? host)
    {
        var firstLabel = GetFirstPublicEndpointDnsLabel(host);
        return string.Equals(firstLabel, "share", StringComparison.OrdinalIgnoreCase)
            ? 0
            : string.Equals(firstLabel, "app", StringComparison.OrdinalIgnoreCase)
                ? 1
                : 2;
    }

    /// <summary>
    /// Lowercased text before the first dot, or the whole trimmed value when there is no dot.
    /// </summary>
    private static string GetFirstPublicEndpointDnsLabel(string? host)
    {
        var value = (host ?? string.Empty).Trim().ToLowerInvariant();
        var dotIndex = value.IndexOf('.', StringComparison.Ordinal);
        return dotIndex < 0 ? value : value[..dotIndex];
    }

    /// <summary>
    /// Produces a lowercase DNS label. Each run of characters outside a-z, 0-9 and '-' becomes one
    /// dash, repeated dashes collapse, and edge dashes are trimmed. For example, "My App!" becomes
    /// "my-app". Non-ASCII letters are replaced as well, and an empty result becomes "app".
    /// </summary>
    private static string SlugifyPublicEndpointLabel(string? source)
    {
        var input = (source ?? string.Empty).Trim().ToLowerInvariant();
        var replaced = System.Text.RegularExpressions.Regex.Replace(input, "[^a-z0-9-]+", "-");
        replaced = System.Text.RegularExpressions.Regex.Replace(replaced, "-+", "-").Trim('-');
        return string.IsNullOrWhiteSpace(replaced) ? "app" : replaced;
    }

    /// <summary>
    /// Returns the first host not used by a listed publication, compared case-insensitively. It
    /// tries the label, then label-2 up to label-100. An empty zone root gives an empty host.
    /// </summary>
    private string BuildUniquePublicHost(string wildcard, string label)
    {
        var normalizedWildcard = NormalizePublicHostWildcardRoot(wildcard);
        if (string.IsNullOrWhiteSpace(normalizedWildcard))
        {
            return string.Empty;
        }

        for (var attempt = 0; attempt < 100; attempt++)
        {
            var candidateLabel = attempt == 0 ? label : $"{label}-{attempt + 1}";
            var candidate = $"{candidateLabel}.{normalizedWildcard}";
            if (!PublicEndpoints.Any(endpoint => string.Equals(endpoint.PublicHost, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }
        }

        // After 100 taken names, a random hex suffix is added and the result is cut to at most
        // label length plus 9, capped at 32 characters. For example, "demo" gives "demo-" followed
        // by 8 hex characters, then the zone root.
        return $"{label}-{Guid.NewGuid():N}".Substring(0, Math.Min(label.Length + 9, 32)) + $".{normalizedWildcard}";
    }

    /// <summary>
    /// Slugifies the label itself, so callers may pass raw user text.
    /// </summary>
    private string ExpandPublicHostWildcard(string? wildcard, string label)
    {
        var root = NormalizePublicHostWildcardRoot(wildcard);
        var slug = SlugifyPublicEndpointLabel(label);
        return string.IsNullOrWhiteSpace(root) ? string.Empty : $"{slug}.{root}";
    }

    /// <summary>
    /// Returns the part of the lowercased host before ".root", or empty when the host lies outside
    /// the zone. For example, "a.b.app.example.org" with "*.app.example.org" gives "a.b".
    /// </summary>
    private static string ExtractPublicEndpointHostLabel(string? publicHost, string? wildcard)
    {
        var normalizedHost = (publicHost ?? string.Empty).Trim().ToLowerInvariant();
        var root = NormalizePublicHostWildcardRoot(wildcard);
        if (string.IsNullOrWhiteSpace(normalizedHost) || string.IsNullOrWhiteSpace(root))
        {
            return string.Empty;
        }

        var suffix = $".{root}";
        return normalizedHost.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? normalizedHost[..^suffix.Length]
            : string.Empty;
    }

    /// <summary>
    /// Lowercases the wildcard and strips a leading "*.", so "*.App.Example.org" becomes
    /// "app.example.org".
    /// </summary>
    private static string NormalizePublicHostWildcardRoot(string? wildcard)
    {
        var root = (wildcard ?? string.Empty).Trim().ToLowerInvariant();
        return root.StartsWith("*.", StringComparison.Ordinal) ? root[2..] : root;
    }

    /// <summary>
    /// Finds the lowest free port in the first policy range that has one. Ports count as used only
    /// when held by TCP publications on the same host. For example, range 20000-20010 with 20000
    /// and 20001 used gives 20002. It returns null with no policy or no free port.
    /// </summary>
    private int? FindAvailablePublicTcpPort(string host)
    {
        if (_publicEndpointPolicy is null)
        {
            return null;
        }

        var usedPorts = PublicEndpoints
            .Where(endpoint => endpoint.PublicPort.HasValue
                && string.Equals(endpoint.Mode, "tcp", StringComparison.OrdinalIgnoreCase)
                && string.Equals(endpoint.PublicHost, host, StringComparison.OrdinalIgnoreCase))
            .Select(endpoint => endpoint.PublicPort!.Value)
            .ToHashSet();
        foreach (var range in _publicEndpointPolicy.TcpPortRanges)
        {
            // Range ends are clamped to valid ports. A range whose start exceeds its end yields no
            // candidates.
            var from = Math.Max(1, range.From);
            var to = Math.Min(65_535, range.To);
            for (var port = from; port <= to; port++)
            {
                if (!usedPorts.Contains(port))
                {
                    return port;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Applies a server snapshot. Routes are restored first, and their count decides whether they
    /// are re-registered. Update and agreement state follow, then the display is queued.
    /// </summary>
    private void ApplySnapshot(SnapshotResponseMessage snapshot)
    {
        var restoredRouteCount = RestoreRoutesFromSnapshotIfNeeded(snapshot);
        ApplyClientUpdateSignal(snapshot);
        ApplyAgreementSnapshot(snapshot);
        QueueSnapshotDisplay(snapshot);
        // Counts sessions where this node and app pair is either the consumer or the provider.
        _localActiveSessionCount = snapshot.Sessions.Count(session =>
            (string.Equals(session.ConsumerNodeId, NodeId, StringComparison.OrdinalIgnoreCase) && string.Equals(session.ConsumerAppId, AppId, StringComparison.OrdinalIgnoreCase))
            || (string.Equals(session.ProviderNodeId, NodeId, StringComparison.OrdinalIgnoreCase) && string.Equals(session.ProviderAppId, AppId, StringComparison.OrdinalIgnoreCase)));
        ConnectionState = _agent.IsConnected ? "Connected" : "Disconnected";
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusSummary)));
        EvaluateAutoClientUpdate(true);
        // Restored routes are re-registered on the dispatcher only while connected. The finally
        // block clears _isRestoringRoutesFromSnapshot whether registration succeeds or fails, and
        // a failure is shown in a warning box.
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
                    System.Windows.MessageBox.Show(this, ex.Message, T("Route restore error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    _isRestoringRoutesFromSnapshot = false;
                }
            });
        }
    }

    /// <summary>
    /// Each call replaces any snapshot not yet drawn. The timer is started only when idle, so a
    /// burst of snapshots results in a single display of the latest one.
    /// </summary>
    private void QueueSnapshotDisplay(SnapshotResponseMessage snapshot)
    {
        _pendingDisplaySnapshot = snapshot;
        if (!_snapshotDisplayTimer.IsEnabled)
        {
            _snapshotDisplayTimer.Start();
        }
    }

    /// <summary>
    /// Stops the timer first so it does not fire again until the next queued snapshot. It then
    /// takes and clears the pending snapshot before applying it, so the same snapshot is never
    /// drawn twice.
    /// </summary>
    private void RefreshSnapshotDisplay()
    {
        _snapshotDisplayTimer.Stop();
        var snapshot = _pendingDisplaySnapshot;
        _pendingDisplaySnapshot = null;
        if (snapshot is not null)
        {
            ApplySnapshotDisplay(snapshot);
        }
    }
}
