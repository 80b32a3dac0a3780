using System;
using System.Collections.Generic;

namespace AldaRio.Shared;

/// <summary>Metrics response from Relay Core.</summary>
public sealed record RelayCoreMetricsResponse(
    string CoreId,
    int ProcessId,
    string Version,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset SampledAtUtc,
    string State,
    string ControlUrl,
    string DataUrl,
    int ActiveSessions,
    int QueuedSessions,
    long TotalTransferredBytes,
    double BytesPerSecond,
    double WorkingSetMb,
    int ThreadCount,
    IReadOnlyList<RelayCoreRouteMetricsResponse>? Routes = null);

/// <summary>Metrics for a specific route.</summary>
public sealed record RelayCoreRouteMetricsResponse(
    string RouteKey,
    string Transport,
    int ActiveSessions,
    int QueuedSessions,
    long BytesFromConsumer,
    long BytesFromProvider,
    long TotalTransferredBytes,
    DateTimeOffset? LastTransferUtc);

/// <summary>Request to register a tunnel descriptor with Relay Core.</summary>
public sealed record RelayCoreRegisterTunnelRequest(
    Guid TunnelId,
    string RouteKey,
    TransportKind Transport,
    string ConsumerToken,
    string ProviderToken,
    DateTimeOffset ExpiresAtUtc);

/// <summary>Response from registering a tunnel with Relay Core.</summary>
public sealed record RelayCoreRegisterTunnelResponse(
    bool Success,
    string CoreId,
    string DataUrl,
    string? Error = null);
