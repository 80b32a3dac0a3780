/*
 * Calls the access portal over HTTP. Registration and resend post an email as JSON, the
 * current-key lookup sends the key in a header, and a subscription link is built for the browser.
 * The HTTP(S) address is derived from the configured server URL, which may be a WebSocket address.
 * Each request builds its own handler and client from the given proxy settings. Bodies are parsed
 * with the shared JSON options, and failures surface as InvalidOperationException with the
 * server's message where one exists.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using AldaRio.Shared;

namespace AldaRio.Client;

/// <summary>
/// Holds no state, so calls are independent of each other.
/// </summary>
internal sealed class ClientAccessPortalClient
{
    /// <summary>
    /// Applied as HttpClient.Timeout. A request that exceeds 25 seconds is cancelled by HttpClient
    /// with a TaskCanceledException.
    /// </summary>
    private static readonly TimeSpan PortalRequestTimeout = TimeSpan.FromSeconds(25);

    public async Task<ClientRegistrationResponse> RegisterAsync(string serverUrl, string email, ProxyConnectionSettings proxySettings, CancellationToken cancellationToken)
    {
        return await PostJsonAsync<ClientRegistrationResponse>(serverUrl, "/api/access/register", new AccessEmailRequest(email), proxySettings, cancellationToken);
    }

    public async Task<ClientRegistrationResponse> ResendAsync(string serverUrl, string email, ProxyConnectionSettings proxySettings, CancellationToken cancellationToken)
    {
        return await PostJsonAsync<ClientRegistrationResponse>(serverUrl, "/api/access/resend", new AccessEmailRequest(email), proxySettings, cancellationToken);
    }

    /// <summary>
    /// Unlike the POST path, any non-success status or a false Success flag throws with the parsed
    /// message. The body is parsed before the status is checked, so an error with an empty or
    /// non-JSON body throws the empty-response exception or a JsonException instead.
    /// </summary>
    public async Task<CurrentAccessKeyResponse> GetCurrentAccessKeyAsync(string serverUrl, string currentAccessKey, ProxyConnectionSettings proxySettings, CancellationToken cancellationToken)
    {
        var uri = BuildAbsoluteUri(serverUrl, "/api/access/current-key");
        using var handler = new HttpClientHandler();
        handler.Proxy = ClientProxyUtility.CreateProxy(uri, proxySettings, null);
        // UseProxy follows whether CreateProxy returned a proxy. With null, the handler connects
        // directly.
        handler.UseProxy = handler.Proxy is not null;
        using var httpClient = new HttpClient(handler) { Timeout = PortalRequestTimeout };
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // A GET carries no body here, so the current key travels in a custom header.
        request.Headers.Add("X-AldaRio-AccessKey", currentAccessKey);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);

        if (string.IsNullOrWhiteSpace(payload))
        {
            throw new InvalidOperationException("Server returned an empty response.");
        }

        var parsed = JsonSerializer.Deserialize<CurrentAccessKeyResponse>(payload, ProxyJsonContext.Options)
            ?? throw new InvalidOperationException("Server returned an invalid response.");

        if (!response.IsSuccessStatusCode || !parsed.Success)
        {
            throw new InvalidOperationException(parsed.Message);
        }

        return parsed;
    }

    public string BuildSubscriptionUrl(string serverUrl, string email)
    {
        return new UriBuilder(BuildAbsoluteUri(serverUrl, "/subscription")) { Query = $"email={Uri.EscapeDataString(email)}" }.Uri.ToString();
    }

    /// <summary>
    /// Throws on a non-success status only when T is ClientRegistrationResponse; for any other T, a
    /// parsed error body is returned as is. A success status whose body has Success false is also
    /// returned, and the caller reads Status and Message.
    /// </summary>
    private async Task<T> PostJsonAsync<T>(string serverUrl, string path, object payload, ProxyConnectionSettings proxySettings, CancellationToken cancellationToken)
    {
        var uri = BuildAbsoluteUri(serverUrl, path);
        using var handler = new HttpClientHandler();
        handler.Proxy = ClientProxyUtility.CreateProxy(uri, proxySettings, null);
        handler.UseProxy = handler.Proxy is not null;
        using var httpClient = new HttpClient(handler) { Timeout = PortalRequestTimeout };
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, ProxyJsonContext.Options), System.Text.Encoding.UTF8, "application/json")
        };

        using var response = await httpClient.SendAsync(request, cancellationToken);
        var responsePayload = await response.Content.ReadAsStringAsync(cancellationToken);

        if (string.IsNullOrWhiteSpace(responsePayload))
        {
            throw new InvalidOperationException("Server returned an empty response.");
        }

        var parsed = JsonSerializer.Deserialize<T>(responsePayload, ProxyJsonContext.Options)
            ?? throw new InvalidOperationException("Server returned an invalid response.");

        if (!response.IsSuccessStatusCode && parsed is ClientRegistrationResponse errorResponse)
        {
            throw new InvalidOperationException(errorResponse.Message);
        }

        return parsed;
    }

    private static Uri BuildAbsoluteUri(string webSocketUrl, string relativePath)
    {
        var source = new Uri(webSocketUrl.Trim(), UriKind.Absolute);
        var builder = new UriBuilder(source)
        {
            Scheme = string.Equals(source.Scheme, "wss", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(source.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                ? Uri.UriSchemeHttps
                : Uri.UriSchemeHttp,
            Port = source.IsDefaultPort ? -1 : source.Port,
            Path = relativePath.StartsWith("/", StringComparison.Ordinal) ? relativePath : "/" + relativePath,
            Query = string.Empty,
            Fragment = string.Empty
        };

        return builder.Uri;
    }
}

internal sealed record ClientRegistrationResponse(bool Success, string Status, string Message, string? Email, string? ActionUrl, bool CanResend, DateTimeOffset? ExpiresAtUtc);
internal sealed record CurrentAccessKeyResponse(bool Success, string Message, string Email, string AccessKey);
internal sealed record AccessEmailRequest(string Email);
/// <summary>
/// Pairs an access key with the URI it came from. App forwards it to a running instance or hands it
/// to the new main window.
/// </summary>
internal sealed record ClientActivationRequest(string AccessKey, string SourceUri);
