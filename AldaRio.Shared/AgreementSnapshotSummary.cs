/*
 * Immutable record of the current agreement revision, its publish time, optional grace deadline
 * and two acceptance flags.
 */
namespace AldaRio.Shared;

public sealed record AgreementSnapshotSummary(
    string CurrentRevisionId,
    string CurrentRevisionLabel,
    DateTimeOffset PublishedAtUtc,
    DateTimeOffset? GraceDeadlineUtc,
    bool CurrentRevisionAccepted,
    bool RequiresConfirmationOnNextConnect);
