/*
 * Defines two immutable positional records, each compared by value, that carry the details of a
 * client update attempt and of a rollback candidate.
 */
namespace AldaRio.Client;

/// <summary>
/// Among the source fields only SourceVersionId is nullable, while every target field except
/// TargetArguments is nullable, as is ResumeStatePath.
/// </summary>
internal sealed record ClientUpdateAttemptContext(
    string AttemptId,
    DateTimeOffset RequestedAtUtc,
    string Trigger,
    int StartupMonitorSeconds,
    string ServerUrl,
    string CrashReportUrl,
    string AccessKey,
    string NodeId,
    string AppId,
    string NodeName,
    ProxyConnectionSettings ProxySettings,
    string SourceVersion,
    string SourceExecutablePath,
    string SourceWorkingDirectory,
    IReadOnlyList<string> SourceArguments,
    string? SourceVersionId,
    string? TargetVersion,
    string? TargetExecutablePath,
    string? TargetWorkingDirectory,
    IReadOnlyList<string> TargetArguments,
    string? TargetVersionId,
    string? ResumeStatePath);

/// <summary>
/// All five members are non-nullable strings, unlike the matching version id and path fields in the
/// attempt context.
/// </summary>
internal sealed record ClientUpdateRollbackCandidate(
    string AttemptId,
    string VersionId,
    string Version,
    string ExecutablePath,
    string WorkingDirectory);
