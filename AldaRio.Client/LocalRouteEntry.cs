/*
 * Defines bindable option objects and the editable LocalRouteEntry for the client UI.
 * LanguageOption and SelectionOption keep a fixed Code and a DisplayName that raises
 * PropertyChanged when it changes. LocalRouteEntry raises PropertyChanged for the property that
 * changed and also for the derived key and display properties that depend on it. ToRegistration
 * turns the entry into a RouteRegistration: it trims values, turns blank optional text into null
 * and builds a key for listen routes that have none. RefreshLocalization re-raises the translated
 * display properties so bound views read them again.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AldaRio.Shared;

namespace AldaRio.Client;

/// <summary>
/// A plain pair of key and display text, both set once by the constructor.
/// </summary>
public sealed class SavedAccessKeyOption
{
    public SavedAccessKeyOption(string accessKey, string displayText)
    {
        AccessKey = accessKey;
        DisplayText = displayText;
    }

    public string AccessKey { get; }

    public string DisplayText { get; }
}

/// <summary>
/// Code never changes after construction; only DisplayName changes, and it raises PropertyChanged
/// when it does.
/// </summary>
public sealed class LanguageOption : INotifyPropertyChanged
{
    private string _displayName;

    public LanguageOption(string code, string displayName)
    {
        Code = code;
        _displayName = displayName;
    }

    public string Code { get; }

    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares with the default equality comparer, so setting the same value again assigns nothing
    /// and raises no event; CallerMemberName fills in the property name.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Same shape and notification rules as LanguageOption.
/// </summary>
public sealed class SelectionOption : INotifyPropertyChanged
{
    private string _displayName;

    public SelectionOption(string code, string displayName)
    {
        Code = code;
        _displayName = displayName;
    }

    public string Code { get; }

    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public sealed class LocalRouteEntry : INotifyPropertyChanged
{
    private string _displayName = string.Empty;
    private RouteKind _kind;
    private string _routeKey = string.Empty;
    private TransportKind _transport;
    /// <summary>
    /// New entries bind to the loopback address until LocalHost is set.
    /// </summary>
    private string _localHost = "127.0.0.1";
    private int _localPort;
    private string _remoteRouteKey = string.Empty;
    private string _notes = string.Empty;
    private bool _isEnabled = true;
    private RouteTargetProxyMode _targetProxyMode;
    private string _targetProxyProfileName = string.Empty;

    public RouteKind Kind
    {
        get => _kind;
        set
        {
            // This outer check is needed because SetField only guards its own event; without it,
            // assigning an unchanged Kind would still raise the derived notifications below.
            if (!EqualityComparer<RouteKind>.Default.Equals(_kind, value))
            {
                SetField(ref _kind, value);
                NotifyEffectiveRouteKeyChanged();
                NotifyRouteProxyDisplayChanged();
            }
        }
    }

    public TransportKind Transport
    {
        get => _transport;
        set
        {
            if (!EqualityComparer<TransportKind>.Default.Equals(_transport, value))
            {
                SetField(ref _transport, value);
                NotifyRouteProxyDisplayChanged();
            }
        }
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    public string RouteKey
    {
        get => _routeKey;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(_routeKey, value))
            {
                SetField(ref _routeKey, value);
                NotifyEffectiveRouteKeyChanged();
            }
        }
    }

    public string LocalHost
    {
        get => _localHost;
        set => SetField(ref _localHost, value);
    }

    public int LocalPort
    {
        get => _localPort;
        set => SetField(ref _localPort, value);
    }

    public string RemoteRouteKey
    {
        get => _remoteRouteKey;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(_remoteRouteKey, value))
            {
                SetField(ref _remoteRouteKey, value);
                NotifyEffectiveRouteKeyChanged();
            }
        }
    }

    /// <summary>
    /// Publish routes use their own RouteKey; every other kind uses RemoteRouteKey. This is why
    /// changes to Kind, RouteKey and RemoteRouteKey all raise EffectiveRouteKey.
    /// </summary>
    public string EffectiveRouteKey => Kind != RouteKind.Publish ? RemoteRouteKey : RouteKey;

    public string KindDisplay => ClientLocalization.TranslateRouteKind(Kind);

    public string TransportDisplay => ClientLocalization.TranslateTransport(Transport);

    /// <summary>
    /// Proxy mode and profile name are shown only for publish routes and are empty for any other
    /// kind, so a change of Kind must refresh these displays.
    /// </summary>
    public string TargetProxyModeDisplay => Kind == RouteKind.Publish
        ? ClientLocalization.TranslateTargetProxyMode(TargetProxyMode)
        : string.Empty;

    public string TargetProxyProfileNameDisplay => Kind == RouteKind.Publish
        ? TargetProxyProfileName
        : string.Empty;

    public string Notes
    {
        get => _notes;
        set => SetField(ref _notes, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    public RouteTargetProxyMode TargetProxyMode
    {
        get => _targetProxyMode;
        set
        {
            if (!EqualityComparer<RouteTargetProxyMode>.Default.Equals(_targetProxyMode, value))
            {
                SetField(ref _targetProxyMode, value);
                NotifyRouteProxyDisplayChanged();
            }
        }
    }

    public string TargetProxyProfileName
    {
        get => _targetProxyProfileName;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(_targetProxyProfileName, value))
            {
                SetField(ref _targetProxyProfileName, value);
                NotifyRouteProxyDisplayChanged();
            }
        }
    }

    /// <summary>
    /// A plain property: setting it raises no PropertyChanged and is not used by ToRegistration.
    /// </summary>
    public ProxyConnectionSettings? ResolvedTargetProxySettings { get; set; }

    public RouteRegistration ToRegistration(string nodeId, string appId)
    {
        // A listen route with a blank RouteKey gets a key built from node and port, for example
        // node "n1" with LocalPort 8080 gives "n1.listen.8080". Every other case sends the trimmed
        // RouteKey, which may be empty.
        var routeKey = Kind == RouteKind.Listen && string.IsNullOrWhiteSpace(RouteKey)
            ? $"{nodeId}.listen.{LocalPort}"
            : RouteKey.Trim();

        // Blank RemoteRouteKey and Notes are sent as null. The proxy mode is sent as its enum name
        // only for publish routes. The profile name is sent trimmed only for a publish route in
        // Manual mode with a non-blank name; otherwise it is null.
        return new RouteRegistration(
            nodeId,
            routeKey,
            Kind,
            DisplayName.Trim(),
            LocalHost.Trim(),
            LocalPort,
            string.IsNullOrWhiteSpace(RemoteRouteKey) ? null : RemoteRouteKey.Trim(),
            string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
            appId,
            Transport,
            IsEnabled,
            Kind == RouteKind.Publish ? TargetProxyMode.ToString() : null,
            Kind == RouteKind.Publish &&
            TargetProxyMode == RouteTargetProxyMode.Manual &&
            !string.IsNullOrWhiteSpace(TargetProxyProfileName)
                ? TargetProxyProfileName.Trim()
                : null);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void NotifyEffectiveRouteKeyChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EffectiveRouteKey)));
    }

    /// <summary>
    /// Raised from the Kind, Transport, TargetProxyMode and TargetProxyProfileName setters, so any
    /// of them refreshes all four displays together.
    /// </summary>
    private void NotifyRouteProxyDisplayChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KindDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TransportDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetProxyModeDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetProxyProfileNameDisplay)));
    }

    /// <summary>
    /// TargetProxyProfileNameDisplay is left out because it shows the raw profile name, which needs
    /// no translation.
    /// </summary>
    public void RefreshLocalization()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KindDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TransportDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetProxyModeDisplay)));
    }
}
