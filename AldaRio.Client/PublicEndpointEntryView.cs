/*
 * Turns a ClientPublicEndpointView into a bindable row. From copies the source fields, and the
 * computed properties build display text from them on each read. Every data property is init-only,
 * so only the text that goes through ClientLocalization can change after creation.
 * RefreshLocalization notifies bindings about those properties so that they read the text again in
 * the current language.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using AldaRio.Shared;

namespace AldaRio.Client;

public sealed class PublicEndpointEntryView : INotifyPropertyChanged
{
    public string Id { get; init; } = string.Empty;

    public bool Enabled { get; init; }

    public string Mode { get; init; } = string.Empty;

    public string PublicHost { get; init; } = string.Empty;

    public int? PublicPort { get; init; }

    public string Address { get; init; } = string.Empty;

    public string UserEmail { get; init; } = string.Empty;

    public string NodeId { get; init; } = string.Empty;

    public string AppId { get; init; } = string.Empty;

    public string TargetRouteKey { get; init; } = string.Empty;

    public string TargetScheme { get; init; } = string.Empty;

    public string TargetHost { get; init; } = string.Empty;

    public int TargetPort { get; init; }

    public string TargetPathPrefix { get; init; } = string.Empty;

    public string TargetProxyMode { get; init; } = string.Empty;

    public string AccessMode { get; init; } = string.Empty;

    public string RuntimeStatus { get; init; } = string.Empty;

    public string RuntimeMessage { get; init; } = string.Empty;

    public string DnsHint { get; init; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; init; }

    public DateTimeOffset UpdatedAtUtc { get; init; }

    /// <summary>
    /// Maps the four known lowercase mode codes to labels. The match is case-sensitive, so "HTTP"
    /// or an unknown code such as "udp" is shown exactly as stored.
    /// </summary>
    public string ModeDisplay => Mode switch
    {
        "http" => "HTTP",
        "https" => "HTTPS",
        "tcp" => "TCP",
        "tls-sni" => "TLS/SNI",
        _ => Mode,
    };

    public string TargetEndpoint => !string.IsNullOrWhiteSpace(TargetRouteKey)
        ? ClientLocalization.Format(
            "Route: {0} on {1}",
            TargetRouteKey,
            string.IsNullOrWhiteSpace(NodeId) ? ClientLocalization.Translate("selected node") : NodeId)
        : string.Equals(Mode, "tcp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Mode, "tls-sni", StringComparison.OrdinalIgnoreCase)
            ? $"{TargetHost}:{TargetPort}"
            : string.IsNullOrWhiteSpace(TargetPathPrefix)
                ? $"{TargetScheme}://{TargetHost}:{TargetPort}"
                : $"{TargetScheme}://{TargetHost}:{TargetPort}{TargetPathPrefix}";

    /// <summary>
    /// Shows NodeId alone, or NodeId/AppId when AppId is set, for example node1/app2.
    /// </summary>
    public string OwnerDisplay => string.IsNullOrWhiteSpace(AppId)
        ? NodeId
        : NodeId + "/" + AppId;

    public string EnabledDisplay => Enabled
        ? ClientLocalization.Translate("Enabled")
        : ClientLocalization.Translate("Disabled");

    /// <summary>
    /// Uses the raw status text as the translation key. A blank status gives an empty string
    /// instead of a translated blank.
    /// </summary>
    public string StatusDisplay => string.IsNullOrWhiteSpace(RuntimeStatus)
        ? string.Empty
        : ClientLocalization.Translate(RuntimeStatus);

    /// <summary>
    /// When a route key is set, shows the translated "From route" label instead of the stored mode.
    /// </summary>
    public string TargetProxyModeDisplay => !string.IsNullOrWhiteSpace(TargetRouteKey)
        ? ClientLocalization.Translate("From route")
        : TranslateTargetProxyModeName(TargetProxyMode);

    /// <summary>
    /// Joins the message and the DNS hint with one space, or uses one alone when the other is
    /// blank. If the message is blank, DnsHint is returned as stored.
    /// </summary>
    public string RuntimeDetails => string.IsNullOrWhiteSpace(RuntimeMessage)
        ? DnsHint
        : string.IsNullOrWhiteSpace(DnsHint)
            ? RuntimeMessage
            : RuntimeMessage + " " + DnsHint;

    /// <summary>
    /// Coalesces only AppId, TargetRouteKey and TargetPathPrefix to empty strings. Every other
    /// field is assigned exactly as the source holds it.
    /// </summary>
    public static PublicEndpointEntryView From(ClientPublicEndpointView view)
    {
        return new PublicEndpointEntryView
        {
            Id = view.Id,
            Enabled = view.Enabled,
            Mode = view.Mode,
            PublicHost = view.PublicHost,
            PublicPort = view.PublicPort,
            Address = view.Address,
            UserEmail = view.UserEmail,
            NodeId = view.NodeId,
            AppId = view.AppId ?? string.Empty,
            TargetRouteKey = view.TargetRouteKey ?? string.Empty,
            TargetScheme = view.TargetScheme,
            TargetHost = view.TargetHost,
            TargetPort = view.TargetPort,
            TargetPathPrefix = view.TargetPathPrefix ?? string.Empty,
            TargetProxyMode = view.TargetProxyMode,
            AccessMode = view.AccessMode,
            RuntimeStatus = view.RuntimeStatus,
            RuntimeMessage = view.RuntimeMessage,
            DnsHint = view.DnsHint,
            CreatedAtUtc = view.CreatedAtUtc,
            UpdatedAtUtc = view.UpdatedAtUtc,
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Notifies only the four properties built from ClientLocalization text. ModeDisplay,
    /// OwnerDisplay and RuntimeDetails use no translation, so they are not raised.
    /// </summary>
    public void RefreshLocalization()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetProxyModeDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetEndpoint)));
    }

    /// <summary>
    /// Parses the stored name into RouteTargetProxyMode without regard to case and translates the
    /// result. Enum.TryParse also accepts numeric text, so "2" becomes Manual.
    /// </summary>
    private static string TranslateTargetProxyModeName(string mode)
    {
        if (Enum.TryParse<RouteTargetProxyMode>(mode, ignoreCase: true, out var parsedMode))
        {
            return ClientLocalization.TranslateTargetProxyMode(parsedMode);
        }

        // Blank text falls back to the "Current settings" label. Any other unparsed text is shown
        // trimmed, so "custom " becomes "custom".
        return string.IsNullOrWhiteSpace(mode)
            ? ClientLocalization.Translate("Current settings")
            : mode.Trim();
    }
}
