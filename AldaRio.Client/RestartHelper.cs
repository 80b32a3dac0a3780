/*
 * Runs as a separate helper process that reads a JSON restart plan, waits for the parent client to
 * exit and launches the target client, appending resume-state and update-attempt switches when the
 * plan names them. When the plan's update attempt context loads, the helper watches the new
 * process for a startup window. If that process exits early, or cannot be started at all, the
 * helper launches the previous executable as a rollback, posts a crash report to the server and
 * records the outcome through ClientUpdateSafetyStore. Each launch tries a direct start first and
 * then retries through ShellExecute. Logging swallows its own errors, so it never stops a restart
 * or a rollback.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using AldaRio.Shared;

namespace AldaRio.Client;

internal static class RestartHelper
{
    /// <summary>
    /// Only the first "--restart-helper" switch (matched case-insensitively) is looked at, and the
    /// value is the argument right after it. For example, ["--restart-helper", "plan.json"] gives
    /// "plan.json". The method returns false when the switch is absent, when it is the last
    /// argument, or when the value after it is blank.
    /// </summary>
    public static bool TryResolvePlanPath(string[] args, out string planPath)
    {
        planPath = string.Empty;

        for (var index = 0; index < args.Length; index++)
        {
            if (!string.Equals(args[index], "--restart-helper", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (index + 1 >= args.Length)
            {
                return false;
            }

            planPath = args[index + 1];
            return !string.IsNullOrWhiteSpace(planPath);
        }

        return false;
    }

    /// <summary>
    /// Returns the helper's exit code: 0 when the target started, or when a failed update was
    /// rolled back, and 1 otherwise.
    /// </summary>
    public static int Run(string planPath)
    {
        // These are declared outside the try so the catch can tell how far the run got: a loaded
        // attempt context with no started process means the updated client failed to launch.
        ClientRestartPlan? plan = null;
        ClientUpdateAttemptContext? attemptContext = null;
        Process? restartedProcess = null;
        try
        {
            var json = File.ReadAllText(planPath, Encoding.UTF8);
            // Deserializing the JSON literal null gives null, and the throw sends that case into
            // the logged failure path.
            plan = JsonSerializer.Deserialize<ClientRestartPlan>(json)
                   ?? throw new InvalidOperationException("Restart plan file is empty or invalid.");

            AppendLog(plan.LogPath, $"Restart helper started. ParentPid={plan.ParentProcessId}, Target='{plan.TargetExecutablePath}'.");
            // The target starts only after the parent process is gone. DelaySeconds of zero or
            // less adds no pause.
            WaitForParentExit(plan.ParentProcessId);
            if (plan.DelaySeconds > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(plan.DelaySeconds));
            }

            // The plan's arguments are copied into a list so that extra switches can be appended
            // without changing the plan.
            var targetArguments = plan.TargetArguments.ToList();
            if (!string.IsNullOrWhiteSpace(plan.ResumeStatePath))
            {
                targetArguments.Add("--resume-state");
                targetArguments.Add(plan.ResumeStatePath);
            }

            // The "--update-attempt" switch and startup monitoring apply only when the context
            // file actually loads. If LoadAttemptContext returns null, this becomes a plain
            // restart.
            if (!string.IsNullOrWhiteSpace(plan.UpdateAttemptContextPath))
            {
                var updateSafetyStore = new ClientUpdateSafetyStore();
                attemptContext = updateSafetyStore.LoadAttemptContext(plan.UpdateAttemptContextPath);
                if (attemptContext != null)
                {
                    targetArguments.Add("--update-attempt");
                    targetArguments.Add(plan.UpdateAttemptContextPath);
                }
            }

            // The true argument asks for no window: CreateNoWindow on a direct start, or a hidden
            // window style when ShellExecute is used.
            restartedProcess = StartClientProcess(
                plan.TargetExecutablePath,
                plan.TargetWorkingDirectory,
                targetArguments,
                true,
                plan.LogPath,
                "Target client");
            AppendLog(plan.LogPath, $"Restart helper started target pid={restartedProcess.Id} at '{plan.TargetExecutablePath}'.");

            // On this path the plan file is left in place, and MonitorUpdatedClient deletes it
            // after recording the outcome.
            if (attemptContext != null)
            {
                return MonitorUpdatedClient(planPath, plan, attemptContext, restartedProcess);
            }

            TryDelete(planPath, plan.LogPath);
            return 0;
        }
        catch (Exception ex)
        {
            // When the plan never loaded, the message goes to client-restart.log next to the plan
            // file.
            AppendLog(plan?.LogPath ?? GetFallbackLogPath(planPath), $"Restart helper failed: {ex}");
            // Once the target runs, a later failure (history, clean-up) is no launch failure: no crash report, no rollback.
            if (plan != null && attemptContext != null && restartedProcess == null)
            {
                return HandleUpdatedClientLaunchFailure(planPath, plan, attemptContext, ex);
            }

            return 1;
        }
    }

    /// <summary>
    /// Ids of zero or less return at once. When no process has the id, GetProcessById throws
    /// ArgumentException, and that is treated as the parent having already exited. Otherwise the
    /// loop polls every 500 ms with no upper limit.
    /// </summary>
    private static void WaitForParentExit(int parentProcessId)
    {
        if (parentProcessId <= 0)
        {
            return;
        }

        try
        {
            using var parentProcess = Process.GetProcessById(parentProcessId);
            while (!parentProcess.WaitForExit(500))
            {
            }
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Creates the log directory on demand and appends one line stamped with UTC time in round-trip
    /// format. Every error is swallowed.
    /// </summary>
    private static void AppendLog(string path, string message)
    {
        try
        {
            var directoryPath = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            File.AppendAllText(path, $"[{DateTimeOffset.UtcNow:O}] {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// For example, a plan at C:\tmp\plan.json gives C:\tmp\client-restart.log, and a bare file
    /// name falls back to the application base directory.
    /// </summary>
    private static string GetFallbackLogPath(string planPath)
    {
        var directoryPath = Path.GetDirectoryName(planPath);
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            directoryPath = AppContext.BaseDirectory;
        }

        return Path.Combine(directoryPath, "client-restart.log");
    }

    /// <summary>
    /// If the updated client is still running when the window ends, the attempt counts as
    /// succeeded. An early exit counts as a startup crash and triggers rollback, a crash report and
    /// a history entry.
    /// </summary>
    private static int MonitorUpdatedClient(
        string planPath,
        ClientRestartPlan plan,
        ClientUpdateAttemptContext attemptContext,
        Process restartedProcess)
    {
        var updateSafetyStore = new ClientUpdateSafetyStore();
        // The window has an 8-second floor: a StartupMonitorSeconds of 3 gives 8 s, and 30 gives
        // 30 s.
        var monitorWindow = TimeSpan.FromSeconds(Math.Max(8, attemptContext.StartupMonitorSeconds));
        AppendLog(plan.LogPath, $"Monitoring startup for client update attempt '{attemptContext.AttemptId}' during {monitorWindow.TotalSeconds:F0}s.");

        // WaitForExit returns false when the process is still alive at the timeout. The helper
        // then stops watching and leaves the client running.
        if (!restartedProcess.WaitForExit(monitorWindow))
        {
            AppendLog(plan.LogPath, $"Updated client stayed alive through the startup monitor window. Marking attempt '{attemptContext.AttemptId}' as successful.");
            updateSafetyStore.UpsertHistoryEntry(new ClientUpdateHistoryEntry(
                attemptContext.AttemptId,
                attemptContext.RequestedAtUtc,
                DateTimeOffset.UtcNow,
                attemptContext.Trigger,
                "succeeded",
                attemptContext.SourceVersionId,
                attemptContext.SourceVersion,
                attemptContext.SourceExecutablePath,
                attemptContext.TargetVersionId,
                attemptContext.TargetVersion,
                attemptContext.TargetExecutablePath,
                "The updated client stayed alive through the startup validation window.",
                CrashReportSent: false));

            updateSafetyStore.DeleteAttemptArtifacts(attemptContext.AttemptId, keepStartupLog: false);
            TryDelete(planPath, plan.LogPath);
            return 0;
        }

        // The exit code can be unreadable, and then it is reported as "unknown".
        int? exitCode = TryGetExitCode(restartedProcess);

        // Crash details that the updated client saved for this attempt take priority. Otherwise a
        // record with stage "process-exited-early" is built from the exit code, machine info and
        // the tail of the startup log.
        var startupCrashDetails = updateSafetyStore.TryLoadCrashDetails(attemptContext.AttemptId) ??
                                  new ClientStartupCrashDetails(
                                      DateTimeOffset.UtcNow,
                                      "process-exited-early",
                                      $"Updated client exited during startup validation with code {exitCode?.ToString() ?? "unknown"}.",
                                      exitCode,
                                      Path.GetDirectoryName(plan.TargetExecutablePath) ?? string.Empty,
                                      plan.TargetExecutablePath,
                                      ClientUpdateSafetyStore.CaptureMachineInfo(),
                                      null,
                                      updateSafetyStore.ReadStartupLogTail(attemptContext.AttemptId));

        AppendLog(plan.LogPath, $"Updated client exited early for attempt '{attemptContext.AttemptId}' with code {exitCode?.ToString() ?? "unknown"}.");

        // Rollback runs first so the crash report and the history entry can state whether it
        // started.
        var rollbackStarted = TryStartRollback(attemptContext, plan.LogPath);
        var crashReportDelivered = TrySendCrashReport(attemptContext, startupCrashDetails, rollbackStarted, plan.LogPath);

        updateSafetyStore.UpsertHistoryEntry(new ClientUpdateHistoryEntry(
            attemptContext.AttemptId,
            attemptContext.RequestedAtUtc,
            DateTimeOffset.UtcNow,
            attemptContext.Trigger,
            rollbackStarted ? "rolledBack" : "failed",
            attemptContext.SourceVersionId,
            attemptContext.SourceVersion,
            attemptContext.SourceExecutablePath,
            attemptContext.TargetVersionId,
            attemptContext.TargetVersion,
            attemptContext.TargetExecutablePath,
            rollbackStarted
                ? $"Startup crash detected. Automatically rolled back to {attemptContext.SourceVersion}."
                : startupCrashDetails.Summary,
            crashReportDelivered));

        TryDelete(plan.UpdateAttemptContextPath, plan.LogPath);
        TryDelete(planPath, plan.LogPath);
        // A failed update still returns 0 when a rollback started; only a failed rollback returns
        // 1.
        return rollbackStarted ? 0 : 1;
    }

    /// <summary>
    /// Builds crash details from the launch exception and saves them under the attempt id. It then
    /// follows the same sequence as MonitorUpdatedClient: rollback, crash report, history entry and
    /// file deletion.
    /// </summary>
    private static int HandleUpdatedClientLaunchFailure(
        string planPath,
        ClientRestartPlan plan,
        ClientUpdateAttemptContext attemptContext,
        Exception exception)
    {
        var updateSafetyStore = new ClientUpdateSafetyStore();
        var startupCrashDetails = new ClientStartupCrashDetails(
            DateTimeOffset.UtcNow,
            "process-start-failed",
            $"Updated client could not be started: {exception.Message}",
            null,
            plan.TargetWorkingDirectory,
            plan.TargetExecutablePath,
            ClientUpdateSafetyStore.CaptureMachineInfo(),
            new ClientExceptionInfo(exception.GetType().FullName ?? exception.GetType().Name, exception.Message, exception.ToString(), exception.Source, IsTerminating: false),
            updateSafetyStore.ReadStartupLogTail(attemptContext.AttemptId));

        updateSafetyStore.WriteCrashDetails(attemptContext.AttemptId, startupCrashDetails);

        var rollbackStarted = TryStartRollback(attemptContext, plan.LogPath);
        var crashReportDelivered = TrySendCrashReport(attemptContext, startupCrashDetails, rollbackStarted, plan.LogPath);
        updateSafetyStore.UpsertHistoryEntry(new ClientUpdateHistoryEntry(
            attemptContext.AttemptId,
            attemptContext.RequestedAtUtc,
            DateTimeOffset.UtcNow,
            attemptContext.Trigger,
            rollbackStarted ? "rolledBack" : "failed",
            attemptContext.SourceVersionId,
            attemptContext.SourceVersion,
            attemptContext.SourceExecutablePath,
            attemptContext.TargetVersionId,
            attemptContext.TargetVersion,
            attemptContext.TargetExecutablePath,
            rollbackStarted
                ? $"Updated client could not be started. Automatically rolled back to {attemptContext.SourceVersion}."
                : startupCrashDetails.Summary,
            crashReportDelivered));

        TryDelete(plan.UpdateAttemptContextPath, plan.LogPath);
        TryDelete(planPath, plan.LogPath);
        return rollbackStarted ? 0 : 1;
    }

    /// <summary>
    /// Posts the report as JSON to CrashReportUrl and returns true only on a success status code. A
    /// bad URL, a timeout, a network error or a non-success status is logged and returns false, so
    /// a failed report never stops history recording.
    /// </summary>
    private static bool TrySendCrashReport(ClientUpdateAttemptContext attemptContext, ClientStartupCrashDetails crashDetails, bool rollbackStarted, string logPath)
    {
        try
        {
            var request = new ClientStartupCrashReportRequest(
                attemptContext.AttemptId,
                attemptContext.TargetVersionId,
                attemptContext.TargetVersion,
                attemptContext.SourceVersionId,
                attemptContext.SourceVersion,
                attemptContext.NodeId,
                attemptContext.AppId,
                attemptContext.NodeName,
                DateTimeOffset.UtcNow,
                "startupCrash",
                crashDetails.FailureStage,
                crashDetails.Summary,
                rollbackStarted,
                crashDetails.ExitCode,
                crashDetails.Machine,
                crashDetails.Exception,
                crashDetails.LogTail);

            var uri = new Uri(attemptContext.CrashReportUrl);
            using var handler = new HttpClientHandler();
            handler.Proxy = ClientProxyUtility.CreateProxy(uri, attemptContext.ProxySettings);
            // A proxy is used only when CreateProxy returns one; otherwise the request goes out
            // directly.
            handler.UseProxy = handler.Proxy != null;
            using var httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(12)
            };
            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(request, ProxyJsonContext.Options),
                    Encoding.UTF8,
                    "application/json")
            };

            // The access key header is sent only when the context carries a key.
            if (!string.IsNullOrWhiteSpace(attemptContext.AccessKey))
            {
                requestMessage.Headers.Add("X-AldaRio-AccessKey", attemptContext.AccessKey);
            }

            // The synchronous Send blocks for at most the 12-second timeout set above.
            using var response = httpClient.Send(requestMessage);
            if (!response.IsSuccessStatusCode)
            {
                AppendLog(logPath, $"Crash report POST returned {(int)response.StatusCode} {response.ReasonPhrase}.");
                return false;
            }

            AppendLog(logPath, $"Crash report for attempt '{attemptContext.AttemptId}' was delivered to server.");
            return true;
        }
        catch (Exception ex)
        {
            AppendLog(logPath, $"Crash report delivery failed for attempt '{attemptContext.AttemptId}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns true as soon as the previous executable starts; it does not check whether that
    /// process stays up. The rollback gets the source arguments plus the resume-state switch when a
    /// resume path is set.
    /// </summary>
    private static bool TryStartRollback(ClientUpdateAttemptContext attemptContext, string logPath)
    {
        if (string.IsNullOrWhiteSpace(attemptContext.SourceExecutablePath) ||
            !File.Exists(attemptContext.SourceExecutablePath))
        {
            AppendLog(logPath, $"Automatic rollback skipped because previous executable '{attemptContext.SourceExecutablePath}' is missing.");
            return false;
        }

        try
        {
            var arguments = attemptContext.SourceArguments.ToList();
            if (!string.IsNullOrWhiteSpace(attemptContext.ResumeStatePath))
            {
                arguments.Add("--resume-state");
                arguments.Add(attemptContext.ResumeStatePath);
            }

            var process = StartClientProcess(
                attemptContext.SourceExecutablePath,
                attemptContext.SourceWorkingDirectory,
                arguments,
                true,
                logPath,
                "Rollback client");
            AppendLog(logPath, $"Rollback started previous client pid={process.Id} at '{attemptContext.SourceExecutablePath}'.");
            return true;
        }
        catch (Exception ex)
        {
            AppendLog(logPath, $"Automatic rollback failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// A null result from Process.Start counts as a failure just like an exception. If both the
    /// direct start and the ShellExecute start fail, the thrown exception carries both messages,
    /// with the shell exception as its inner exception.
    /// </summary>
    private static Process StartClientProcess(
        string executablePath,
        string workingDirectory,
        IReadOnlyList<string> arguments,
        bool createNoWindow,
        string logPath,
        string label)
    {
        try
        {
            return Process.Start(CreateStartInfo(executablePath, workingDirectory, arguments, createNoWindow, useShellExecute: false)) ??
                   throw new InvalidOperationException($"{label} process did not start.");
        }
        catch (Exception directStartException)
        {
            AppendLog(logPath, $"{label} direct start failed: {directStartException.Message}. Retrying through ShellExecute.");
            try
            {
                return Process.Start(CreateStartInfo(executablePath, workingDirectory, arguments, createNoWindow, useShellExecute: true)) ??
                       throw new InvalidOperationException($"{label} shell process did not start.");
            }
            catch (Exception shellException)
            {
                throw new InvalidOperationException($"{label} process did not start. Direct start: {directStartException.Message}; ShellExecute: {shellException.Message}", shellException);
            }
        }
    }

    /// <summary>
    /// A blank working directory falls back to the executable's directory, and then to the
    /// application base directory.
    /// </summary>
    private static ProcessStartInfo CreateStartInfo(
        string executablePath,
        string workingDirectory,
        IReadOnlyList<string> arguments,
        bool createNoWindow,
        bool useShellExecute)
    {
        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = useShellExecute,
            WorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory)
                ? Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory
                : workingDirectory
        };

        // CreateNoWindow has no effect under ShellExecute, so a hidden window style is set there
        // instead. The arguments are joined into a single quoted command-line string rather than
        // added to ArgumentList.
        if (useShellExecute)
        {
            startInfo.WindowStyle = createNoWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;
            startInfo.Arguments = string.Join(" ", arguments.Select(QuoteArgument));
        }
        else
        {
            startInfo.CreateNoWindow = createNoWindow;
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
        }

        return startInfo;
    }

    /// <summary>
    /// Quotes one argument for a Windows-style command line. An empty argument becomes "", and text
    /// without whitespace or quotes passes through unchanged. For example, a b becomes "a b", and
    /// say "hi" becomes "say \"hi\"".
    /// </summary>
    private static string QuoteArgument(string argument)
    {
        if (string.IsNullOrEmpty(argument))
        {
            return "\"\"";
        }

        if (!argument.Any(char.IsWhiteSpace) && !argument.Contains('"'))
        {
            return argument;
        }

        var quoted = new StringBuilder();
        quoted.Append('"');
        // Backslashes are counted rather than copied, because their meaning depends on whether a
        // quote follows them.
        var backslashes = 0;

        foreach (var ch in argument)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }

            if (ch == '"')
            {
                // Backslashes before a quote are doubled and one more escapes the quote itself.
                // For example, a\"b with 1 backslash becomes a\\\"b, which is 3 backslashes
                // followed by the quote.
                quoted.Append('\\', backslashes * 2 + 1);
                quoted.Append('"');
                backslashes = 0;
                continue;
            }

            // Backslashes that are not followed by a quote are copied unchanged.
            quoted.Append('\\', backslashes);
            backslashes = 0;
            quoted.Append(ch);
        }

        // Trailing backslashes are doubled so they do not escape the closing quote. For example,
        // C:\my dir\ becomes "C:\my dir\\".
        quoted.Append('\\', backslashes * 2);
        quoted.Append('"');
        return quoted.ToString();
    }

    /// <summary>
    /// Reading HasExited or ExitCode can throw; any error, or a process that is still running,
    /// gives null.
    /// </summary>
    private static int? TryGetExitCode(Process process)
    {
        try
        {
            return process.HasExited ? process.ExitCode : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Also used for the attempt context file. A blank path is skipped, and a delete error is
    /// logged instead of thrown.
    /// </summary>
    private static void TryDelete(string planPath, string logPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(planPath))
            {
                return;
            }

            File.Delete(planPath);
        }
        catch (Exception ex)
        {
            AppendLog(logPath, $"Failed to delete restart plan '{planPath}': {ex.Message}");
        }
    }
}

/// <summary>
/// The plan read by Run. A ParentProcessId of zero or less skips the wait, and a blank
/// ResumeStatePath or UpdateAttemptContextPath leaves out the matching switch.
/// </summary>
internal sealed record ClientRestartPlan(
    int ParentProcessId,
    int DelaySeconds,
    string TargetExecutablePath,
    string TargetWorkingDirectory,
    IReadOnlyList<string> TargetArguments,
    string ResumeStatePath,
    string LogPath,
    string UpdateAttemptContextPath);
