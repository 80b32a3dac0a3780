/*
 * An immutable named proxy profile with its address, credential flag, username and password.
 */
namespace AldaRio.Client;

public sealed record SavedProxyProfileState(
    string Name,
    string ProxyAddress,
    bool UseDefaultCredentials,
    string Username,
    string Password);
