/*
 * Immutable message records for the agreement exchange: a status describing the current revision
 * and whether a prompt is needed, a decision on one revision, and an acknowledgement of that
 * decision.
 */
namespace AldaRio.Shared;

public sealed record AgreementStatusMessage(
    bool HasCurrentRevision,
    string? CurrentRevisionId,
    string? CurrentRevisionLabel,
    DateTimeOffset? PublishedAtUtc,
    DateTimeOffset? GraceDeadlineUtc,
    bool IsCurrentRevisionAccepted,
    bool HasAcceptedAnyRevision,
    bool RequiresPrompt,
    bool CanDefer,
    int AutoCloseSeconds,
    string? Markdown,
    string? Html,
    string? Message);

/// <summary>
/// Deferred defaults to false, so a decision built from only RevisionId and Accepted reads as not
/// deferred.
/// </summary>
public sealed record AgreementDecisionMessage(
    string RevisionId,
    bool Accepted,
    bool Deferred = false);

public sealed record AgreementDecisionAckMessage(
    bool Success,
    string Code,
    string Message,
    bool ConnectionAllowed);
