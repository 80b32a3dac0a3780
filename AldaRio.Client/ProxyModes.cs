/*
 * Three proxy enums: connection mode, system proxy source, and per-route target mode, which adds
 * CurrentSettings.
 */
using System.Text.Json.Serialization;

namespace AldaRio.Client;

public enum ProxyConnectionMode
{
    System,
    Manual,
    Direct,
}

public enum ProxySystemSource
{
    Auto,
    WindowsCurrentUser,
    DotNetDefault,
    Environment,
    WinHttp,
}

public enum RouteTargetProxyMode
{
    CurrentSettings,
    System,
    Manual,
    Direct,
}
