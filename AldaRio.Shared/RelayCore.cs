/*
 * Immutable record reporting a relay core's identity, process, version, start time, state and
 * endpoint URLs.
 */
namespace AldaRio.Shared;

public sealed record RelayCoreHealthResponse(
    string CoreId,
    int ProcessId,
    string Version,
    DateTimeOffset StartedAtUtc,
    string State,
    string ControlUrl,
    string DataUrl);
