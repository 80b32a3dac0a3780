/*
 * A bindable row for one tunnel session. Its identity fields are init-only, and the two display
 * properties translate Transport and State through ClientLocalization each time they are read.
 * RefreshLocalization raises PropertyChanged for both properties, so bound views pick up the
 * current translations.
 */
using System.ComponentModel;

namespace AldaRio.Client;

public sealed class SessionView : INotifyPropertyChanged
{
    public Guid TunnelId { get; init; }

    public string Transport { get; init; } = string.Empty;

    public string RouteKey { get; init; } = string.Empty;

    public string ConsumerNodeId { get; init; } = string.Empty;

    public string ConsumerAppId { get; init; } = string.Empty;

    public string ProviderNodeId { get; init; } = string.Empty;

    public string ProviderAppId { get; init; } = string.Empty;

    public string State { get; init; } = string.Empty;

    public DateTimeOffset StartedAtUtc { get; init; }

    public string TransportDisplay => ClientLocalization.TranslateTransportName(Transport);

    public string StateDisplay => ClientLocalization.TranslateSessionState(State);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises change events only for the translated properties. The raw fields cannot change after
    /// initialization, so they need no notification.
    /// </summary>
    public void RefreshLocalization()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TransportDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StateDisplay)));
    }
}
