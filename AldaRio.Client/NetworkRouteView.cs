/*
 * Presents one route as string fields, with Kind, Transport and TargetProxyMode stored as text and
 * compared to enum names without regard to case. All fields are init-only except
 * LinkedPublishProxyDisplay, which other code sets after construction. ProxyDisplay picks its text
 * by kind: a publish route shows its own proxy mode and profile; a listen route shows the linked
 * publish route's proxy, or a "not found" message when none is linked; any other kind shows
 * nothing. RefreshLocalization re-raises the computed texts so bound views read the current
 * translations.
 */
using System.ComponentModel;
using AldaRio.Shared;

namespace AldaRio.Client;

public sealed class NetworkRouteView : INotifyPropertyChanged
{
    private string _linkedPublishProxyDisplay = string.Empty;

    public string NodeId { get; init; } = string.Empty;

    public string AppId { get; init; } = string.Empty;

    public string Transport { get; init; } = string.Empty;

    public string TransportDisplay => ClientLocalization.TranslateTransportName(Transport);

    public string RouteKey { get; init; } = string.Empty;

    public string Kind { get; init; } = string.Empty;

    public string KindDisplay => ClientLocalization.TranslateRouteKindName(Kind);

    public string DisplayName { get; init; } = string.Empty;

    public string LocalEndpoint { get; init; } = string.Empty;

    public string RemoteRouteKey { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;

    public string TargetProxyMode { get; init; } = string.Empty;

    public string TargetProxyProfileName { get; init; } = string.Empty;

    public string OwnProxyDisplay => BuildOwnProxyDisplay();

    public string ProxyDisplay
    {
        get
        {
            // Comparison is against the enum name with OrdinalIgnoreCase, so "publish" and
            // "Publish" both match.
            if (string.Equals(Kind, RouteKind.Publish.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return OwnProxyDisplay;
            }

            if (string.Equals(Kind, RouteKind.Listen.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return !string.IsNullOrWhiteSpace(LinkedPublishProxyDisplay)
                    ? ClientLocalization.Format("Source: {0}", LinkedPublishProxyDisplay)
                    : ClientLocalization.Translate("Source route not found");
            }

            return string.Empty;
        }
    }

    public string LinkedPublishProxyDisplay
    {
        get => _linkedPublishProxyDisplay;
        set
        {
            // SetField returns true only on an actual change, so ProxyDisplay is raised only when
            // its source text differs.
            if (SetField(ref _linkedPublishProxyDisplay, value))
            {
                OnPropertyChanged(nameof(ProxyDisplay));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// LinkedPublishProxyDisplay is not raised here because other code supplies it rather than
    /// translating it.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(TransportDisplay));
        OnPropertyChanged(nameof(KindDisplay));
        OnPropertyChanged(nameof(OwnProxyDisplay));
        OnPropertyChanged(nameof(ProxyDisplay));
    }

    /// <summary>
    /// Non-listen routes return RouteKey. Listen routes prefer a non-blank RemoteRouteKey and fall
    /// back to RouteKey.
    /// </summary>
    public string EffectiveRouteKey
    {
        get
        {
            if (!string.Equals(Kind, RouteKind.Listen.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return RouteKey;
            }

            return !string.IsNullOrWhiteSpace(RemoteRouteKey)
                ? RemoteRouteKey
                : RouteKey;
        }
    }

    private string BuildOwnProxyDisplay()
    {
        var mode = TranslateTargetProxyModeName(TargetProxyMode);
        // Only Manual mode with a profile name adds the name, for example a translated "Manual:
        // Office"; any other mode shows the mode text alone.
        if (string.Equals(TargetProxyMode, RouteTargetProxyMode.Manual.ToString(), StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(TargetProxyProfileName))
        {
            return mode + ": " + TargetProxyProfileName.Trim();
        }

        return mode;
    }

    private static string TranslateTargetProxyModeName(string mode)
    {
        // Parsing ignores case, and Enum.TryParse also accepts numeric text. Unparsable blank text
        // shows the translated "Current settings"; any other unparsable text is shown trimmed as
        // it is.
        if (Enum.TryParse<RouteTargetProxyMode>(mode, true, out var parsed))
        {
            return ClientLocalization.TranslateTargetProxyMode(parsed);
        }

        return string.IsNullOrWhiteSpace(mode)
            ? ClientLocalization.Translate("Current settings")
            : mode.Trim();
    }

    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
