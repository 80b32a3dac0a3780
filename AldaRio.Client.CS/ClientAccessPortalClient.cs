/*
 * HTTP client for the server's access portal: registering or resending an email, fetching the
 * current access key, and building the subscription page link. Every address is derived from the
 * configured WebSocket server URL by switching its scheme to HTTP(S) and replacing its path. Each
 * call creates its own handler and HttpClient with a 25-second timeout and a proxy chosen from the
 * connection settings. Bodies are read with ProxyJsonContext.Options. Empty or unreadable
 * responses throw InvalidOperationException, and failures surface the server's own message. The
 * records at the end are the request and response shapes plus the activation request used at
 * startup.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using AldaRio.Shared;

namespace AldaRio.Client.CS;

internal sealed class ClientAccessPortalClient
{
    /// <summary>
    /// Applies per request. Exceeding it makes SendAsync throw TaskCanceledException rather than
    /// returning a response.
    /// </summary>
    private static readonly TimeSpan PortalRequestTimeout = TimeSpan.FromSeconds(25);

    public async Task<ClientRegistrationResponse> RegisterAsync(
        string serverUrl,
        string email,
        ProxyConnectionSettings proxySettings,
        CancellationToken cancellationToken)
    {
        return await PostJsonAsync<ClientRegistrationResponse>(
            serverUrl,
            "/api/access/register",
            new AccessEmailRequest(email),
            proxySettings,
            cancellationToken);
    }

    public async Task<ClientRegistrationResponse> ResendAsync(
        string serverUrl,
        string email,
        ProxyConnectionSettings proxySettings,
        CancellationToken cancellationToken)
    {
        return await PostJsonAsync<ClientRegistrationResponse>(
            serverUrl,
            "/api/access/resend",
            new AccessEmailRequest(email),
            proxySettings,
            cancellationToken);
    }

    /// <summary>
    /// Unlike the POST calls, this throws whenever either the HTTP status or the payload's Success
    /// flag reports failure, using the server's message.
    /// </summary>
    public async Task<CurrentAccessKeyResponse> GetCurrentAccessKeyAsync(
        string serverUrl,
        string currentAccessKey,
        ProxyConnectionSettings proxySettings,
        CancellationToken cancellationToken)
    {
        var uri = BuildAbsoluteUri(serverUrl, "/api/access/current-key");
        using var handler = new HttpClientHandler();
        handler.Proxy = CreateProxy(uri, proxySettings);
        handler.UseProxy = handler.Proxy is not null;

        using var httpClient = new HttpClient(handler)
        {
            Timeout = PortalRequestTimeout
        };

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // The current key travels only in this custom header. The request has no body.
        request.Headers.Add("X-AldaRio-AccessKey", currentAccessKey);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status is checked so that an error response's message can be
        // thrown.
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new InvalidOperationException("Server returned an empty response.");
        }

        var payload = JsonSerializer.Deserialize<CurrentAccessKeyResponse>(content, ProxyJsonContext.Options)
                      ?? throw new InvalidOperationException("Server returned an invalid response.");

        if (!response.IsSuccessStatusCode || !payload.Success)
        {
            throw new InvalidOperationException(payload.Message);
        }

        return payload;
    }

    public string BuildSubscriptionUrl(string serverUrl, string email)
    {
        var builder = new UriBuilder(BuildAbsoluteUri(serverUrl, "/subscription"))
        {
            Query = "email=" + Uri.EscapeDataString(email)
        };

        return builder.Uri.ToString();
    }

    private async Task<T> PostJsonAsync<T>(
        string serverUrl,
        string path,
        object payload,
        ProxyConnectionSettings proxySettings,
        CancellationToken cancellationToken)
    {
        var uri = BuildAbsoluteUri(serverUrl, path);
        using var handler = new HttpClientHandler();
        handler.Proxy = CreateProxy(uri, proxySettings);
        handler.UseProxy = handler.Proxy is not null;

        using var httpClient = new HttpClient(handler)
        {
            Timeout = PortalRequestTimeout
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(payload, ProxyJsonContext.Options),
                Encoding.UTF8,
                "application/json")
        };

        using var response = await httpClient.SendAsync(request, cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new InvalidOperationException("Server returned an empty response.");
        }

        var typed = JsonSerializer.Deserialize<T>(content, ProxyJsonContext.Options)
                    ?? throw new InvalidOperationException("Server returned an invalid response.");

        // Only a non-success status with a registration payload throws. A success status is
        // returned as is, even when the payload's Success is false, so callers must check it.
        if (!response.IsSuccessStatusCode && typed is ClientRegistrationResponse failedRegistration)
        {
            throw new InvalidOperationException(failedRegistration.Message);
        }

        return typed;
    }

    private static Uri BuildAbsoluteUri(string webSocketUrl, string relativePath)
    {
        var builder = new UriBuilder(new Uri(webSocketUrl.Trim(), UriKind.Absolute))
        {
            Scheme = string.Equals(new Uri(webSocketUrl.Trim(), UriKind.Absolute).Scheme, "wss", StringComparison.OrdinalIgnoreCase)
                ? Uri.UriSchemeHttps
                : Uri.UriSchemeHttp,
            Port = new Uri(webSocketUrl.Trim(), UriKind.Absolute).IsDefaultPort
                ? -1
                : new Uri(webSocketUrl.Trim(), UriKind.Absolute).Port,
            Path = relativePath.StartsWith("/", StringComparison.Ordinal) ? relativePath : "/" + relativePath,
            Query = string.Empty,
            Fragment = string.Empty
        };

        return builder.Uri;
    }

    /// <summary>
    /// Direct mode returns null, which turns UseProxy off in the callers. Every mode other than
    /// Manual and Direct falls back to the system proxy.
    /// </summary>
    private static IWebProxy? CreateProxy(Uri serverUri, ProxyConnectionSettings proxySettings)
    {
        return proxySettings.Mode switch
        {
            ProxyConnectionMode.Manual => CreateManualProxy(proxySettings),
            ProxyConnectionMode.Direct => null,
            _ => CreateSystemProxy(serverUri, proxySettings)
        };
    }

    /// <summary>
    /// Default credentials take precedence over a username. A null password is sent as empty, and a
    /// blank username leaves the proxy without credentials.
    /// </summary>
    private static IWebProxy CreateManualProxy(ProxyConnectionSettings proxySettings)
    {
        if (string.IsNullOrWhiteSpace(proxySettings.ProxyAddress))
        {
            throw new InvalidOperationException("Manual proxy mode is enabled, but proxy address is empty.");
        }

        var proxy = new WebProxy(proxySettings.ProxyAddress.Trim());
        if (proxySettings.UseDefaultCredentials)
        {
            proxy.Credentials = CredentialCache.DefaultCredentials;
        }
        else if (!string.IsNullOrWhiteSpace(proxySettings.Username))
        {
            proxy.Credentials = new NetworkCredential(proxySettings.Username.Trim(), proxySettings.Password ?? string.Empty);
        }

        return proxy;
    }

    private static IWebProxy? CreateSystemProxy(Uri serverUri, ProxyConnectionSettings proxySettings)
    {
        // When the system proxy reports the server URI itself, the server is bypassed, so the
        // request goes direct.
        var proxyUri = WebRequest.DefaultWebProxy?.GetProxy(serverUri);
        if (proxyUri is null || proxyUri == serverUri)
        {
            return null;
        }

        var proxy = new WebProxy(proxyUri);
        if (proxySettings.UseDefaultCredentials)
        {
            proxy.Credentials = CredentialCache.DefaultCredentials;
        }
        else if (!string.IsNullOrWhiteSpace(proxySettings.Username))
        {
            proxy.Credentials = new NetworkCredential(proxySettings.Username.Trim(), proxySettings.Password ?? string.Empty);
        }

        return proxy;
    }
}

/// <summary>
/// Mirrors the server's JSON reply for register and resend. Message is also the text thrown on
/// failure.
/// </summary>
internal sealed record ClientRegistrationResponse(
    bool Success,
    string Status,
    string Message,
    string? Email,
    string? ActionUrl,
    bool CanResend,
    DateTimeOffset? ExpiresAtUtc);

internal sealed record CurrentAccessKeyResponse(
    bool Success,
    string Message,
    string? Email,
    string? AccessKey);

internal sealed record AccessEmailRequest(string Email);

internal sealed record ClientActivationRequest(string AccessKey, string SourceUri);
