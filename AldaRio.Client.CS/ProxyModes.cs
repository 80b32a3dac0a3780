/*
 * Proxy mode choices for the connection and for each route target.
 */
using AldaRio.Shared;

namespace AldaRio.Client.CS;

public enum ProxyConnectionMode
{
    System,
    Manual,
    Direct
}

public enum RouteTargetProxyMode
{
    /// <summary>
    /// Zero value, so the default RouteTargetProxyMode is CurrentSettings.
    /// </summary>
    CurrentSettings,
    System,
    Manual,
    Direct
}
