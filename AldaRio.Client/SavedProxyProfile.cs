/*
 * Holds one editable proxy profile whose properties raise PropertyChanged when changed. It
 * converts to two shapes: ToConnectionSettings for a Manual-mode connection, where blank text
 * becomes null, and ToState for a persisted form, where blank text becomes an empty string. In
 * both, the address and username are trimmed while the password is passed through untrimmed.
 */
using System.ComponentModel;

namespace AldaRio.Client;

public sealed class SavedProxyProfile : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _proxyAddress = string.Empty;
    /// <summary>
    /// A new profile starts with default credentials enabled and empty text fields.
    /// </summary>
    private bool _useDefaultCredentials = true;
    private string _username = string.Empty;
    private string _password = string.Empty;

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    public string ProxyAddress
    {
        get => _proxyAddress;
        set => SetField(ref _proxyAddress, value);
    }

    public bool UseDefaultCredentials
    {
        get => _useDefaultCredentials;
        set => SetField(ref _useDefaultCredentials, value);
    }

    public string Username
    {
        get => _username;
        set => SetField(ref _username, value);
    }

    public string Password
    {
        get => _password;
        set => SetField(ref _password, value);
    }

    /// <summary>
    /// The mode is always Manual and SystemSource is left at its record default of Auto. A blank
    /// password becomes null; any other password is passed on exactly as entered.
    /// </summary>
    public ProxyConnectionSettings ToConnectionSettings() =>
        new(
            ProxyConnectionMode.Manual,
            string.IsNullOrWhiteSpace(ProxyAddress) ? null : ProxyAddress.Trim(),
            UseDefaultCredentials,
            string.IsNullOrWhiteSpace(Username) ? null : Username.Trim(),
            string.IsNullOrWhiteSpace(Password) ? null : Password);

    /// <summary>
    /// Name is trimmed but never nulled, so a blank name stays an empty string; Trim requires that
    /// Name was never set to null.
    /// </summary>
    public SavedProxyProfileState ToState() =>
        new(
            Name.Trim(),
            string.IsNullOrWhiteSpace(ProxyAddress) ? string.Empty : ProxyAddress.Trim(),
            UseDefaultCredentials,
            string.IsNullOrWhiteSpace(Username) ? string.Empty : Username.Trim(),
            string.IsNullOrWhiteSpace(Password) ? string.Empty : Password);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
