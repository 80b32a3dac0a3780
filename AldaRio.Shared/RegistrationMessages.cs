/*
 * Records for reported errors and for describing a connected node.
 */
namespace AldaRio.Shared;

public sealed record ErrorMessage(
    string Code,
    string Description,
    string? ActionUrl = null,
    string? Email = null);

/// <summary>
/// When omitted, AppCount defaults to 1 and both capability flags to false.
/// </summary>
public sealed record NodeDescriptor(
    string NodeId,
    string NodeName,
    DateTimeOffset ConnectedAtUtc,
    bool IsOnline,
    string? Version = null,
    string? AppId = null,
    int AppCount = 1,
    bool SupportsBinaryTunnelData = false,
    bool SupportsRelayDataPlane = false);
