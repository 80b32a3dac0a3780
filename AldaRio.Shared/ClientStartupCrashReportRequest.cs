/*
 * Records for a client startup crash report. The report carries version, node and app identifiers,
 * the failure stage and summary, and the exception details. It also holds the host machine details
 * and the trailing log lines.
 */
namespace AldaRio.Shared;

public sealed record ClientMachineInfo(
    string MachineName,
    string UserName,
    string OsDescription,
    string OsVersion,
    string FrameworkDescription,
    string ProcessArchitecture,
    int ProcessorCount);

public sealed record ClientExceptionInfo(
    string Type,
    string Message,
    string StackTrace,
    string Source,
    bool IsTerminating);

/// <summary>
/// ExitCode is nullable, so a report can be built without an exit code.
/// </summary>
public sealed record ClientStartupCrashReportRequest(
    string AttemptId,
    string VersionId,
    string Version,
    string SourceVersionId,
    string SourceVersion,
    string NodeId,
    string AppId,
    string NodeName,
    DateTimeOffset ReportedAtUtc,
    string ReportKind,
    string FailureStage,
    string Summary,
    bool AutoRolledBack,
    int? ExitCode,
    ClientMachineInfo Machine,
    ClientExceptionInfo Exception,
    IReadOnlyList<string> LogTail);
