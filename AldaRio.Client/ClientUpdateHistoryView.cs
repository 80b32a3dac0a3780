/*
 * Holds one client update history entry as display-ready text fields.
 */
namespace AldaRio.Client;

public sealed record ClientUpdateHistoryView(
    string StartedAtUtcText,
    string Trigger,
    string SourceVersion,
    string TargetVersion,
    string OutcomeLabel,
    string Summary);
