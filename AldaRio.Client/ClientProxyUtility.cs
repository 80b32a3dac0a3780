/*
 * Turns a proxy choice (manual, direct or system) into concrete settings and `IWebProxy` objects
 * for one target URI, and builds a text report of what each system proxy source would give.
 * `ResolveEffectiveSettings` has to run before `CreateProxyFromResolvedSettings`. It turns system
 * mode into either Manual with a discovered address or Direct, and building from unresolved System
 * settings throws. A system lookup first maps ws/wss to http/https. It then asks Windows Internet
 * Options, the .NET default proxy, environment variables and the WinHTTP default configuration, in
 * that order under Auto. Any user info in a proxy address is masked before it is logged or
 * reported.
 */
using AldaRio.Shared;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
namespace AldaRio.Client;

internal static class ClientProxyUtility
{
    /// <summary>
    /// Access-type values read from WinHTTP's default proxy configuration; only the named-proxy
    /// type can lead to a proxy being returned.
    /// </summary>
    private const int WinHttpAccessTypeDefaultProxy = 0;
    private const int WinHttpAccessTypeNoProxy = 1;
    private const int WinHttpAccessTypeNamedProxy = 3;
    /// <summary>
    /// Shared object that reports every destination as bypassed, used where a non-null proxy object
    /// has to stand for a direct connection.
    /// </summary>
    private static readonly IWebProxy DirectBypassProxy = new BypassWebProxy();
    /// <summary>
    /// Only the diagnostics report walks this list, at three environment levels; the lookup itself
    /// uses its own ordered lists in `GetProxyEnvironmentValue` and `ShouldBypassByNoProxy`.
    /// </summary>
    private static readonly string[] ProxyEnvironmentVariableNames =
    [
        "HTTP_PROXY",
        "HTTPS_PROXY",
        "ALL_PROXY",
        "NO_PROXY",
        "http_proxy",
        "https_proxy",
        "all_proxy",
        "no_proxy"
    ];

    /// <summary>
    /// WinHTTP hands back its proxy strings in memory that the caller releases with `GlobalFree`,
    /// which happens in the finally block of `TryResolveWinHttpProxy`.
    /// </summary>
    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpGetDefaultProxyConfiguration(out WinHttpProxyInfo proxyInfo);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint hMem);

    /// <summary>
    /// Always returns Manual or Direct settings, never System. Manual keeps a trimmed address,
    /// turns a blank username into null and passes the password through untouched.
    /// </summary>
    public static ProxyConnectionSettings ResolveEffectiveSettings(
        Uri targetUri,
        ProxyConnectionSettings proxySettings,
        Action<string>? log = null)
    {
        switch (proxySettings.Mode)
        {
            case ProxyConnectionMode.Manual:
            {
                // Manual mode with no address is treated as a configuration error instead of
                // quietly connecting directly.
                if (string.IsNullOrWhiteSpace(proxySettings.ProxyAddress))
                    throw new InvalidOperationException("Manual proxy mode is enabled, but proxy address is empty.");

                var proxyAddress = proxySettings.ProxyAddress.Trim();
                log?.Invoke($"Proxy mode: manual -> {MaskIfSensitive(proxyAddress)}");
                return new ProxyConnectionSettings(
                    ProxyConnectionMode.Manual,
                    proxyAddress,
                    proxySettings.UseDefaultCredentials,
                    string.IsNullOrWhiteSpace(proxySettings.Username) ? null : proxySettings.Username.Trim(),
                    proxySettings.Password,
                    proxySettings.SystemSource);
            }
            case ProxyConnectionMode.Direct:
                log?.Invoke("Proxy mode: direct connection.");
                // Direct drops every credential field and resets the system source to Auto.
                return new ProxyConnectionSettings(ProxyConnectionMode.Direct, null, false, null, null, ProxySystemSource.Auto);
            case ProxyConnectionMode.System:
            // Any mode value not matched above is handled as System.
            default:
                return ResolveSystemSettings(targetUri, proxySettings, log);
        }
    }

    /// <summary>
    /// Resolves and builds in one step; the result is null when the resolved mode is Direct.
    /// </summary>
    public static IWebProxy? CreateProxy(
        Uri targetUri,
        ProxyConnectionSettings proxySettings,
        Action<string>? log = null)
    {
        var effective = ResolveEffectiveSettings(targetUri, proxySettings, log);
        return CreateProxyFromResolvedSettings(effective);
    }

    /// <summary>
    /// Expects settings that have already gone through `ResolveEffectiveSettings`. Default
    /// credentials take precedence over a username; a blank username leaves the proxy without
    /// credentials; a null password becomes an empty string.
    /// </summary>
    public static IWebProxy? CreateProxyFromResolvedSettings(ProxyConnectionSettings proxySettings)
    {
        switch (proxySettings.Mode)
        {
            case ProxyConnectionMode.Manual:
            {
                if (string.IsNullOrWhiteSpace(proxySettings.ProxyAddress))
                    throw new InvalidOperationException("Manual proxy mode is enabled, but proxy address is empty.");

                var proxy = new WebProxy(proxySettings.ProxyAddress.Trim());
                if (proxySettings.UseDefaultCredentials)
                {
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                else if (!string.IsNullOrWhiteSpace(proxySettings.Username))
                {
                    proxy.Credentials = new NetworkCredential(
                        proxySettings.Username.Trim(),
                        proxySettings.Password ?? string.Empty);
                }

                return proxy;
            }
            case ProxyConnectionMode.Direct:
                return null;
            case ProxyConnectionMode.System:
            default:
                // System is rejected here because resolving it needs a target URI, which this
                // method does not take.
                throw new InvalidOperationException("System proxy settings must be resolved before creating a proxy instance.");
        }
    }

    /// <summary>
    /// For WebSocket use, Direct, and any null result, becomes the bypass object instead of null.
    /// </summary>
    public static IWebProxy? CreateWebSocketProxyFromResolvedSettings(ProxyConnectionSettings proxySettings)
    {
        return proxySettings.Mode == ProxyConnectionMode.Direct
            ? DirectBypassProxy
            : CreateProxyFromResolvedSettings(proxySettings) ?? DirectBypassProxy;
    }

    /// <summary>
    /// Each system source is tried separately and its failure is caught, so one broken source still
    /// leaves a complete report. Environment values are masked only when they parse as absolute
    /// URIs with user info; registry values are printed as read.
    /// </summary>
    public static string BuildDiagnostics(Uri targetUri, ProxyConnectionSettings proxySettings)
    {
        var lookupUri = NormalizeProxyLookupUri(targetUri);
        var builder = new StringBuilder();
        builder.AppendLine($"Selected mode: {proxySettings.Mode}");
        builder.AppendLine($"System source: {proxySettings.SystemSource}");
        builder.AppendLine($"Target URI: {targetUri}");
        builder.AppendLine($"Proxy lookup URI: {lookupUri}");
        builder.AppendLine();
        builder.AppendLine("Resolved sources:");
        foreach (var source in EnumerateConcreteSystemSources())
            builder.AppendLine($"- {DescribeSystemSource(source)}: {DescribeSystemSourceResult(source, lookupUri)}");

        builder.AppendLine();
        builder.AppendLine("Environment variables:");
        foreach (var variable in ProxyEnvironmentVariableNames)
        {
            var process = Environment.GetEnvironmentVariable(variable, EnvironmentVariableTarget.Process);
            var user = Environment.GetEnvironmentVariable(variable, EnvironmentVariableTarget.User);
            var machine = Environment.GetEnvironmentVariable(variable, EnvironmentVariableTarget.Machine);
            builder.AppendLine($"- {variable}: process={MaskIfSensitive(process)}, user={MaskIfSensitive(user)}, machine={MaskIfSensitive(machine)}");
        }

        builder.AppendLine();
        builder.AppendLine("Registry read-only snapshot:");
        // Registry keys are opened read-only; a missing key shows as "missing" and a read error is
        // written into the report instead of being thrown.
        AppendRegistrySnapshot(builder, Microsoft.Win32.Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "HKCU Internet Settings");
        AppendRegistrySnapshot(builder, Microsoft.Win32.Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "HKLM Internet Settings");
        AppendRegistrySnapshot(builder, Microsoft.Win32.Registry.CurrentUser, @"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings", "HKCU Internet Settings policies");
        AppendRegistrySnapshot(builder, Microsoft.Win32.Registry.LocalMachine, @"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings", "HKLM Internet Settings policies");
        return builder.ToString();
    }

    public static Uri NormalizeProxyLookupUri(Uri targetUri)
    {
        if (string.Equals(targetUri.Scheme, Uri.UriSchemeWss, StringComparison.OrdinalIgnoreCase)
            || string.Equals(targetUri.Scheme, Uri.UriSchemeWs, StringComparison.OrdinalIgnoreCase))
        {
            var builder = new UriBuilder(targetUri)
            {
                Scheme = string.Equals(targetUri.Scheme, Uri.UriSchemeWss, StringComparison.OrdinalIgnoreCase)
                    ? Uri.UriSchemeHttps
                    : Uri.UriSchemeHttp
            };

            // After the scheme swap, a port equal to the new scheme's default is cleared (-1 in
            // `UriBuilder`), so the lookup URI reads the way a plain http(s) address would.
            if ((builder.Scheme == Uri.UriSchemeHttps && builder.Port == 443)
                || (builder.Scheme == Uri.UriSchemeHttp && builder.Port == 80))
            {
                builder.Port = -1;
            }

            return builder.Uri;
        }

        return targetUri;
    }

    /// <summary>
    /// Unknown enum values fall back to their enum name.
    /// </summary>
    public static string DescribeSystemSource(ProxySystemSource source) => source switch
    {
        ProxySystemSource.Auto => "Auto",
        ProxySystemSource.WindowsCurrentUser => "Windows current user / Internet Options",
        ProxySystemSource.DotNetDefault => ".NET default / environment-aware",
        ProxySystemSource.Environment => "Environment variables",
        ProxySystemSource.WinHttp => "WinHTTP machine proxy",
        _ => source.ToString()
    };

    /// <summary>
    /// Tries only the preferred source, or all four in Auto order. The first proxy found is
    /// returned as Manual settings that record the concrete source and keep the caller's
    /// credentials. If no source gives a proxy, the result is Direct with the preferred source
    /// kept. Exceptions from a source are not caught here, so a throwing source ends the search.
    /// </summary>
    private static ProxyConnectionSettings ResolveSystemSettings(
        Uri targetUri,
        ProxyConnectionSettings proxySettings,
        Action<string>? log)
    {
        var lookupUri = NormalizeProxyLookupUri(targetUri);
        var preferredSource = proxySettings.SystemSource;
        IEnumerable<ProxySystemSource> sourcesToTry = preferredSource == ProxySystemSource.Auto
            ? EnumerateAutoSources()
            : [preferredSource];

        foreach (var source in sourcesToTry)
        {
            var resolvedProxyUri = TryResolveSystemProxy(source, lookupUri, out var detail);
            if (resolvedProxyUri is null)
            {
                log?.Invoke($"Proxy mode: system {DescribeSystemSource(source)} -> no proxy for {lookupUri.Host}:{lookupUri.Port} ({detail}).");
                continue;
            }

            // Under Auto the log names the concrete source that matched, such as "auto/Environment
            // variables".
            var sourceName = preferredSource == ProxySystemSource.Auto
                ? $"auto/{DescribeSystemSource(source)}"
                : DescribeSystemSource(source);
            log?.Invoke($"Proxy mode: system {sourceName} -> {MaskIfSensitive(resolvedProxyUri.ToString())} for {lookupUri.Host}:{lookupUri.Port}");
            return new ProxyConnectionSettings(
                ProxyConnectionMode.Manual,
                resolvedProxyUri.ToString(),
                proxySettings.UseDefaultCredentials,
                string.IsNullOrWhiteSpace(proxySettings.Username) ? null : proxySettings.Username.Trim(),
                proxySettings.Password,
                source);
        }

        log?.Invoke($"Proxy mode: system {DescribeSystemSource(preferredSource)} -> no proxy for this server.");
        return new ProxyConnectionSettings(ProxyConnectionMode.Direct, null, false, null, null, preferredSource);
    }

    /// <summary>
    /// Order used when the source is Auto: current user settings first, WinHTTP last.
    /// </summary>
    private static IEnumerable<ProxySystemSource> EnumerateAutoSources()
    {
        yield return ProxySystemSource.WindowsCurrentUser;
        yield return ProxySystemSource.DotNetDefault;
        yield return ProxySystemSource.Environment;
        yield return ProxySystemSource.WinHttp;
    }

    /// <summary>
    /// Lists every concrete source for the diagnostics report, separately from the Auto search
    /// order.
    /// </summary>
    private static IEnumerable<ProxySystemSource> EnumerateConcreteSystemSources()
    {
        yield return ProxySystemSource.WindowsCurrentUser;
        yield return ProxySystemSource.DotNetDefault;
        yield return ProxySystemSource.Environment;
        yield return ProxySystemSource.WinHttp;
    }

    /// <summary>
    /// A null result is shown as "direct" with its reason; any exception becomes an error line
    /// instead of ending the report.
    /// </summary>
    private static string DescribeSystemSourceResult(ProxySystemSource source, Uri lookupUri)
    {
        try
        {
            var resolved = TryResolveSystemProxy(source, lookupUri, out var detail);
            return resolved is null ? $"direct ({detail})" : MaskIfSensitive(resolved.ToString());
        }
        catch (Exception ex)
        {
            return $"error: {ex.Message}";
        }
    }

    /// <summary>
    /// `detail` is set on every path. For Auto, a hit replaces the matched source's own detail with
    /// that source's name, so the caller sees which source answered.
    /// </summary>
    private static Uri? TryResolveSystemProxy(ProxySystemSource source, Uri lookupUri, out string detail)
    {
        switch (source)
        {
            case ProxySystemSource.WindowsCurrentUser:
                // `GetSystemWebProxy` reflects the current user's Internet Options proxy settings.
                return TryResolveProviderProxy(WebRequest.GetSystemWebProxy(), lookupUri, out detail);
            case ProxySystemSource.DotNetDefault:
                return TryResolveProviderProxy(HttpClient.DefaultProxy, lookupUri, out detail);
            case ProxySystemSource.Environment:
                return TryResolveEnvironmentProxy(lookupUri, out detail);
            case ProxySystemSource.WinHttp:
                return TryResolveWinHttpProxy(lookupUri, out detail);
            case ProxySystemSource.Auto:
                foreach (var autoSource in EnumerateAutoSources())
                {
                    var autoResolved = TryResolveSystemProxy(autoSource, lookupUri, out detail);
                    if (autoResolved is not null)
                    {
                        detail = DescribeSystemSource(autoSource);
                        return autoResolved;
                    }
                }

                detail = "auto found no proxy";
                return null;
            default:
                detail = "unknown source";
                return null;
        }
    }

    /// <summary>
    /// A bypass, a null answer, or an answer equal to the destination all count as no proxy. If
    /// `IsBypassed` throws, its message goes into `detail` and the lookup still goes on to
    /// `GetProxy`, whose outcome then sets `detail` again.
    /// </summary>
    private static Uri? TryResolveProviderProxy(IWebProxy? provider, Uri lookupUri, out string detail)
    {
        if (provider is null)
        {
            detail = "provider is null";
            return null;
        }

        try
        {
            if (provider.IsBypassed(lookupUri))
            {
                detail = "provider bypassed destination";
                return null;
            }
        }
        catch (Exception ex)
        {
            detail = $"IsBypassed failed: {ex.Message}";
        }

        var proxyUri = provider.GetProxy(lookupUri);
        if (proxyUri is null)
        {
            detail = "provider returned null";
            return null;
        }

        if (IsDirectProxyUri(proxyUri, lookupUri))
        {
            detail = "provider returned destination";
            return null;
        }

        detail = "provider returned proxy";
        return proxyUri;
    }

    /// <summary>
    /// NO_PROXY is checked before any proxy variable, so a matching exclusion wins even when a
    /// proxy is set.
    /// </summary>
    private static Uri? TryResolveEnvironmentProxy(Uri lookupUri, out string detail)
    {
        if (ShouldBypassByNoProxy(lookupUri))
        {
            detail = "NO_PROXY matched destination";
            return null;
        }

        var proxyValue = GetProxyEnvironmentValue(lookupUri.Scheme);
        if (string.IsNullOrWhiteSpace(proxyValue))
        {
            detail = "no matching proxy environment variable";
            return null;
        }

        var normalized = TryNormalizeProxyUri(proxyValue);
        if (normalized is null)
        {
            detail = $"environment proxy value is invalid: {proxyValue}";
            return null;
        }

        detail = "environment variable matched";
        return normalized;
    }

    /// <summary>
    /// Handles only WinHTTP's named-proxy configuration. The bypass list is split on semicolons,
    /// commas and spaces, and the proxy string may carry per-scheme entries. Once the native call
    /// succeeds, the finally block frees both strings on every return path.
    /// </summary>
    private static Uri? TryResolveWinHttpProxy(Uri lookupUri, out string detail)
    {
        if (!OperatingSystem.IsWindows())
        {
            detail = "WinHTTP is Windows-only";
            return null;
        }

        if (!WinHttpGetDefaultProxyConfiguration(out var info))
        {
            // The Win32 error code is available here because the import declares `SetLastError =
            // true`.
            detail = $"WinHttpGetDefaultProxyConfiguration failed with error {Marshal.GetLastWin32Error()}";
            return null;
        }

        try
        {
            // Default and no-proxy access types carry no proxy string to use, so they count as
            // direct.
            if (info.AccessType is WinHttpAccessTypeDefaultProxy or WinHttpAccessTypeNoProxy)
            {
                detail = $"WinHTTP access type {info.AccessType} has no named proxy";
                return null;
            }

            if (info.AccessType != WinHttpAccessTypeNamedProxy)
            {
                detail = $"WinHTTP access type {info.AccessType} is not supported by this diagnostic";
                return null;
            }

            var proxyValue = Marshal.PtrToStringUni(info.Proxy);
            var bypassList = Marshal.PtrToStringUni(info.ProxyBypass);
            if (ShouldBypassByList(lookupUri, bypassList, [';', ',', ' ']))
            {
                detail = "WinHTTP bypass list matched destination";
                return null;
            }

            var selectedProxy = SelectProxyFromSchemeList(proxyValue, lookupUri.Scheme);
            var normalized = TryNormalizeProxyUri(selectedProxy);
            if (normalized is null)
            {
                detail = "WinHTTP proxy value is empty or invalid";
                return null;
            }

            detail = "WinHTTP named proxy";
            return normalized;
        }
        finally
        {
            FreeGlobal(info.Proxy);
            FreeGlobal(info.ProxyBypass);
        }
    }

    /// <summary>
    /// For https the https variables are read first, then all_proxy; every other scheme uses the
    /// http variables. Lowercase names come before uppercase, and the first non-blank value wins.
    /// Only the process environment is read.
    /// </summary>
    private static string? GetProxyEnvironmentValue(string scheme)
    {
        var names = string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            ? new[] { "https_proxy", "HTTPS_PROXY", "all_proxy", "ALL_PROXY" }
            : new[] { "http_proxy", "HTTP_PROXY", "all_proxy", "ALL_PROXY" };

        foreach (var name in names)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return null;
    }

    /// <summary>
    /// Either the lowercase or the uppercase variable can cause a bypass; entries are split on
    /// commas only.
    /// </summary>
    private static bool ShouldBypassByNoProxy(Uri lookupUri)
    {
        foreach (var name in new[] { "no_proxy", "NO_PROXY" })
        {
            if (ShouldBypassByList(lookupUri, Environment.GetEnvironmentVariable(name), [',']))
                return true;
        }

        return false;
    }

    /// <summary>
    /// "*" matches every host. Otherwise an entry matches the exact host, or host:port when the
    /// port is not the default. "&lt;local&gt;" matches dotless hosts. "*.x" and ".x" match by
    /// suffix. Example: api.example.com matches "*.example.com" because it ends with
    /// ".example.com", but example.com itself does not. A bare "example.com" matches only that
    /// exact host, not its subdomains.
    /// </summary>
    private static bool ShouldBypassByList(Uri lookupUri, string? bypassList, char[] separators)
    {
        if (string.IsNullOrWhiteSpace(bypassList))
            return false;

        var host = lookupUri.Host;
        var hostAndPort = lookupUri.IsDefaultPort ? host : $"{host}:{lookupUri.Port}";
        foreach (var rawEntry in bypassList.Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (string.IsNullOrWhiteSpace(rawEntry))
                continue;

            var entry = rawEntry.Trim();
            if (string.Equals(entry, "*", StringComparison.Ordinal)
                || string.Equals(entry, host, StringComparison.OrdinalIgnoreCase)
                || string.Equals(entry, hostAndPort, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(entry, "<local>", StringComparison.OrdinalIgnoreCase)
                && !host.Contains('.', StringComparison.Ordinal))
            {
                return true;
            }

            if (entry.StartsWith("*.", StringComparison.Ordinal))
            {
                var suffix = entry[1..];
                if (host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            else if (entry.StartsWith(".", StringComparison.Ordinal)
                     && host.EndsWith(entry, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts either a plain "host:port" or a list such as "http=p1:80;https=p2:443". An entry for
    /// the requested scheme wins. Otherwise the result is the first entry that has no scheme prefix
    /// or is labelled http. Example: for scheme https the list above gives p2:443;
    /// "p0:8080;https=p2:443" with scheme http gives p0:8080; "https=p2:443" with scheme http gives
    /// null.
    /// </summary>
    private static string? SelectProxyFromSchemeList(string? proxyValue, string scheme)
    {
        if (string.IsNullOrWhiteSpace(proxyValue))
            return null;

        var trimmed = proxyValue.Trim();
        if (!trimmed.Contains('=', StringComparison.Ordinal))
            return trimmed;

        string? fallback = null;
        foreach (var part in trimmed.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equalsIndex = part.IndexOf('=');
            if (equalsIndex <= 0)
            {
                fallback ??= part;
                continue;
            }

            var partScheme = part[..equalsIndex].Trim();
            var partValue = part[(equalsIndex + 1)..].Trim();
            if (string.Equals(partScheme, scheme, StringComparison.OrdinalIgnoreCase))
                return partValue;

            if (string.Equals(partScheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
                fallback ??= partValue;
        }

        return fallback;
    }

    private static Uri? TryNormalizeProxyUri(string? proxyAddress)
    {
        if (string.IsNullOrWhiteSpace(proxyAddress))
            return null;

        var value = proxyAddress.Trim();
        if (Uri.TryCreate(value, UriKind.Absolute, out var absolute))
            return absolute;

        return Uri.TryCreate($"{Uri.UriSchemeHttp}://{value}", UriKind.Absolute, out var withDefaultScheme)
            ? withDefaultScheme
            : null;
    }

    /// <summary>
    /// Compares scheme, host and port only, ignoring case and path.
    /// </summary>
    private static bool IsDirectProxyUri(Uri proxyUri, Uri lookupUri)
    {
        return Uri.Compare(
                   proxyUri,
                   lookupUri,
                   UriComponents.SchemeAndServer,
                   UriFormat.Unescaped,
                   StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Writes five proxy-related values from one key; values that are absent show as "&lt;not
    /// set&gt;".
    /// </summary>
    private static void AppendRegistrySnapshot(
        StringBuilder builder,
        Microsoft.Win32.RegistryKey root,
        string subKeyName,
        string title)
    {
        try
        {
            using var key = root.OpenSubKey(subKeyName, writable: false);
            if (key is null)
            {
                builder.AppendLine($"- {title}: missing");
                return;
            }

            builder.AppendLine($"- {title}:");
            AppendRegistryValue(builder, key, "ProxyEnable");
            AppendRegistryValue(builder, key, "ProxyServer");
            AppendRegistryValue(builder, key, "ProxyOverride");
            AppendRegistryValue(builder, key, "AutoConfigURL");
            AppendRegistryValue(builder, key, "AutoDetect");
        }
        catch (Exception ex)
        {
            builder.AppendLine($"- {title}: read failed: {ex.Message}");
        }
    }

    private static void AppendRegistryValue(StringBuilder builder, Microsoft.Win32.RegistryKey key, string name)
    {
        var value = key.GetValue(name);
        builder.AppendLine($"  {name}: {value ?? "<not set>"}");
    }

    private static string MaskIfSensitive(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "<not set>";

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.UserInfo))
            return value;

        return new UriBuilder(uri) { UserName = "***", Password = "***" }.Uri.ToString();
    }

    /// <summary>
    /// WinHTTP leaves a pointer at zero when there is no string to return, so only non-zero
    /// pointers are released.
    /// </summary>
    private static void FreeGlobal(nint pointer)
    {
        if (pointer != nint.Zero)
            GlobalFree(pointer);
    }

    /// <summary>
    /// Mirrors the native proxy-info layout: an access type followed by two pointers to UTF-16
    /// strings. The field order must match the native struct for the call to fill it correctly.
    /// </summary>
    private struct WinHttpProxyInfo
    {
        public int AccessType;
        public nint Proxy;
        public nint ProxyBypass;
    }

    /// <summary>
    /// Answers "bypassed" for every host and returns the destination itself, which means a direct
    /// connection; `Credentials` is only stored and never used here.
    /// </summary>
    private sealed class BypassWebProxy : IWebProxy
    {
        public ICredentials? Credentials { get; set; }

        public Uri? GetProxy(Uri destination) => destination;

        public bool IsBypassed(Uri host) => true;
    }
}
