/*
 * Immutable record types carry the client's update data: a history state that pairs attempt
 * entries with auto-update suppressions, descriptions of installed versions and launch targets,
 * and a startup crash snapshot with machine, exception and log-tail details.
 */
using System.IO.Compression;
using System.IO.Pipes;
using System.Text.Json;
using AldaRio.Shared;

namespace AldaRio.Client;

internal sealed record ClientUpdateHistoryState(List<ClientUpdateHistoryEntry> Entries, List<ClientAutoUpdateSuppression> AutoUpdateSuppressions);

/// <summary>
/// CompletedAtUtc is nullable, so an entry can exist without a completion time; CrashReportSent
/// defaults to false when a caller omits it.
/// </summary>
internal sealed record ClientUpdateHistoryEntry(
    string AttemptId,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    string Trigger,
    string Outcome,
    string? SourceVersionId,
    string? SourceVersion,
    string? SourceExecutablePath,
    string? TargetVersionId,
    string? TargetVersion,
    string? TargetExecutablePath,
    string? Summary,
    bool CrashReportSent = false);

internal sealed record ClientAutoUpdateSuppression(string VersionId, string Version, DateTimeOffset SuppressedAtUtc, string Reason);

internal sealed record ClientInstalledVersionInfo(string VersionId, string Version, string ExecutablePath);

internal sealed record ClientPreferredLaunchTarget(string VersionId, string Version, string ExecutablePath);

/// <summary>
/// Exception and ExitCode are both nullable, so a crash record can leave out either one.
/// </summary>
internal sealed record ClientStartupCrashDetails(
    DateTimeOffset CapturedAtUtc,
    string FailureStage,
    string Summary,
    int? ExitCode,
    string WorkingDirectory,
    string ExecutablePath,
    ClientMachineInfo Machine,
    ClientExceptionInfo? Exception,
    IReadOnlyList<string> LogTail);
