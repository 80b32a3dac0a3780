/*
 * Immutable records describe start and body messages for HTTP requests and responses, all tied
 * together by a shared RequestId.
 */
namespace AldaRio.Shared;

/// <summary>
/// Pairs the public request's method, host, path and headers with the target scheme, host, port and
/// path prefix.
/// </summary>
public sealed record PublicHttpRequestStartMessage(
    Guid RequestId,
    string PublicationId,
    string Method,
    string Scheme,
    string? Host,
    string PathAndQuery,
    string TargetScheme,
    string TargetHost,
    int TargetPort,
    string TargetPathPrefix,
    IReadOnlyDictionary<string, string[]> Headers,
    bool HasBody,
    string? TargetProxyMode = null);

public sealed record PublicHttpRequestBodyMessage(
    Guid RequestId,
    string Data,
    bool Completed = false);

public sealed record PublicHttpResponseStartMessage(
    Guid RequestId,
    int StatusCode,
    string? ReasonPhrase,
    IReadOnlyDictionary<string, string[]> Headers);

/// <summary>
/// Unlike the request body record, this one also carries an optional Error string.
/// </summary>
public sealed record PublicHttpResponseBodyMessage(
    Guid RequestId,
    string Data,
    bool Completed = false,
    string? Error = null);
