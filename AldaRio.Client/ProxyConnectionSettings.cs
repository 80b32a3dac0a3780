namespace AldaRio.Client;

/// <summary>
/// SystemSource may be omitted and then falls back to Auto.
/// </summary>
public sealed record ProxyConnectionSettings(
    ProxyConnectionMode Mode,
    string? ProxyAddress,
    bool UseDefaultCredentials,
    string? Username,
    string? Password,
    ProxySystemSource SystemSource = ProxySystemSource.Auto);
