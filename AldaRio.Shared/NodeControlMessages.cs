/*
 * Immutable records pairing a node control command with an acknowledgement that repeats its
 * NodeControlAction.
 */
namespace AldaRio.Shared;

/// <summary>
/// DelaySeconds defaults to 1, and every target and download field defaults to null.
/// </summary>
public sealed record NodeControlCommandMessage(
    NodeControlAction Action,
    string Reason,
    int DelaySeconds = 1,
    string? TargetVersionId = null,
    string? TargetVersion = null,
    string? DownloadPath = null,
    string? DownloadUrl = null);

public sealed record NodeControlAckMessage(
    NodeControlAction Action,
    bool Accepted,
    string? Status,
    string? Message);
