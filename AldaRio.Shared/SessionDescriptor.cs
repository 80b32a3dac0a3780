/*
 * Immutable record for one tunnel session between a consumer and a provider node on a route, with
 * transport defaulting to TCP.
 */
namespace AldaRio.Shared;

public sealed record SessionDescriptor(
    Guid TunnelId,
    string RouteKey,
    string ConsumerNodeId,
    string ProviderNodeId,
    DateTimeOffset StartedAtUtc,
    string State,
    string? ConsumerAppId = null,
    string? ProviderAppId = null,
    TransportKind Transport = TransportKind.Tcp);
