/*
 * Runs as a separate helper process that relaunches the client after the old process exits, driven
 * by a JSON restart plan whose path follows --restart-helper. Run reads the plan, waits for the
 * parent pid, optionally sleeps, then starts the target with the plan's arguments plus
 * resume-state and update-attempt flags. When an update attempt context loads,
 * MonitorUpdatedClient watches the new process for a startup window and either records success, or
 * starts a rollback, posts a crash report and records the failure. Each step logs to the plan's
 * log file.
 */
using System.Text.Json;
using AldaRio.Shared;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;

namespace AldaRio.Client.CS;

internal static class RestartHelper
{
    /// <summary>
    /// Only the first --restart-helper flag counts, matched case-insensitively, and the next
    /// argument is the path: ["--restart-helper", "plan.json"] gives true; the flag as the last
    /// argument, or followed by a blank value, gives false.
    /// </summary>
    public static bool TryResolvePlanPath(string[] args, out string planPath)
    {
        planPath = string.Empty;
        for (var i = 0; i < args.Length; i++)
        {
            if (!string.Equals(args[i], "--restart-helper", StringComparison.OrdinalIgnoreCase))
                continue;
            if (i + 1 >= args.Length)
                return false;
            planPath = args[i + 1];
            return !string.IsNullOrWhiteSpace(planPath);
        }

        return false;
    }

    /// <summary>
    /// Returns 0 when the target started and, for an update attempt, survived or was rolled back;
    /// returns 1 otherwise. Every exception, including an unreadable plan, is caught and logged.
    /// </summary>
    public static int Run(string planPath)
    {
        ClientRestartPlan? plan = null;

        try
        {
            var json = File.ReadAllText(planPath, Encoding.UTF8);
            // A JSON literal null deserializes to null and becomes an exception, so the catch
            // block logs it.
            plan = JsonSerializer.Deserialize<ClientRestartPlan>(json)
                ?? throw new InvalidOperationException("Restart plan file is empty or invalid.");

            AppendLog(plan.LogPath, $"Restart helper started. ParentPid={plan.ParentProcessId}, Target='{plan.TargetExecutablePath}'.");
            // The target is started only after the parent exits, so the old and new client never
            // run at the same time.
            WaitForParentExit(plan.ParentProcessId);

            if (plan.DelaySeconds > 0)
                Thread.Sleep(TimeSpan.FromSeconds(plan.DelaySeconds));

            var startInfo = new ProcessStartInfo(plan.TargetExecutablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = plan.TargetWorkingDirectory
            };

            foreach (var arg in plan.TargetArguments)
                startInfo.ArgumentList.Add(arg);

            if (!string.IsNullOrWhiteSpace(plan.ResumeStatePath))
            {
                startInfo.ArgumentList.Add("--resume-state");
                startInfo.ArgumentList.Add(plan.ResumeStatePath);
            }

            ClientUpdateAttemptContext? attemptContext = null;
            // The update-attempt flag is added only when LoadAttemptContext returns a context; a
            // null result leaves this a plain restart with no startup monitoring.
            if (!string.IsNullOrWhiteSpace(plan.UpdateAttemptContextPath))
            {
                var safetyStore = new ClientUpdateSafetyStore();
                attemptContext = safetyStore.LoadAttemptContext(plan.UpdateAttemptContextPath);
                if (attemptContext is not null)
                {
                    startInfo.ArgumentList.Add("--update-attempt");
                    startInfo.ArgumentList.Add(plan.UpdateAttemptContextPath);
                }
            }

            var restartedProcess = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Target client process did not start.");

            AppendLog(plan.LogPath, $"Restart helper started target pid={restartedProcess.Id} at '{plan.TargetExecutablePath}'.");
            // In the monitored case the plan file is left for MonitorUpdatedClient to delete once
            // the outcome is known.
            if (attemptContext is not null)
            {
                return MonitorUpdatedClient(planPath, plan, attemptContext, restartedProcess);
            }

            TryDelete(planPath, plan.LogPath);
            return 0;
        }
        catch (Exception ex)
        {
            // A failure before the plan was read has no configured log path, so the log goes
            // beside the plan file.
            var logPath = plan?.LogPath ?? GetFallbackLogPath(planPath);
            AppendLog(logPath, $"Restart helper failed: {ex}");
            return 1;
        }
    }

    /// <summary>
    /// A pid of zero or less means no parent to wait for. Otherwise this polls every 500 ms until
    /// the process exits; GetProcessById throws ArgumentException for a pid no longer running,
    /// treated as already exited.
    /// </summary>
    private static void WaitForParentExit(int parentProcessId)
    {
        if (parentProcessId <= 0)
            return;

        try
        {
            using var process = Process.GetProcessById(parentProcessId);
            while (!process.WaitForExit(milliseconds: 500))
            {
            }
        }
        catch (ArgumentException)
        {
            // Parent has already exited.
        }
        catch (InvalidOperationException)
        {
            // Parent has already exited.
        }
    }

    /// <summary>
    /// Writes one UTC line in round-trip ISO 8601 form, creating the directory first; any I/O error
    /// is swallowed.
    /// </summary>
    private static void AppendLog(string path, string message)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            var line = $"[{DateTimeOffset.UtcNow:O}] {message}{Environment.NewLine}";
            File.AppendAllText(path, line, Encoding.UTF8);
        }
        catch
        {
            // Logging must never break restart flow.
        }
    }

    /// <summary>
    /// Uses the plan file's directory, or the application base directory when the plan path has no
    /// directory part.
    /// </summary>
    private static string GetFallbackLogPath(string planPath)
    {
        var directory = Path.GetDirectoryName(planPath);
        if (string.IsNullOrWhiteSpace(directory))
            directory = AppContext.BaseDirectory;

        return Path.Combine(directory, "client-restart.log");
    }

    /// <summary>
    /// Surviving the monitor window counts as success; exiting inside it counts as a startup crash.
    /// Returns 0 on success or when a rollback started, 1 otherwise.
    /// </summary>
    private static int MonitorUpdatedClient(
        string planPath,
        ClientRestartPlan plan,
        ClientUpdateAttemptContext attemptContext,
        Process restartedProcess)
    {
        var safetyStore = new ClientUpdateSafetyStore();
        // The window is never shorter than 8 seconds: StartupMonitorSeconds of 5 gives 8 s, 30
        // gives 30 s.
        var monitorWindow = TimeSpan.FromSeconds(Math.Max(8, attemptContext.StartupMonitorSeconds));
        AppendLog(plan.LogPath, $"Monitoring startup for client update attempt '{attemptContext.AttemptId}' during {monitorWindow.TotalSeconds:F0}s.");

        // False means the timeout elapsed with the process still running, which is the success
        // case.
        var exited = restartedProcess.WaitForExit(monitorWindow);
        if (!exited)
        {
            AppendLog(plan.LogPath, $"Updated client stayed alive through the startup monitor window. Marking attempt '{attemptContext.AttemptId}' as successful.");
            safetyStore.UpsertHistoryEntry(new ClientUpdateHistoryEntry(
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
                false));
            safetyStore.DeleteAttemptArtifacts(attemptContext.AttemptId, keepStartupLog: false);
            TryDelete(planPath, plan.LogPath);
            return 0;
        }

        var exitCode = TryGetExitCode(restartedProcess);
        // Crash details the updated client saved for this attempt are preferred; otherwise a
        // generic process-exited-early record is built from the exit code, machine info and the
        // startup log tail read with a limit of 40.
        var crashDetails = safetyStore.TryLoadCrashDetails(attemptContext.AttemptId)
            ?? new ClientStartupCrashDetails(
                DateTimeOffset.UtcNow,
                "process-exited-early",
                $"Updated client exited during startup validation with code {(exitCode.HasValue ? exitCode.Value.ToString() : "unknown")}.",
                exitCode,
                Path.GetDirectoryName(plan.TargetExecutablePath) ?? string.Empty,
                plan.TargetExecutablePath,
                ClientUpdateSafetyStore.CaptureMachineInfo(),
                null,
                safetyStore.ReadStartupLogTail(attemptContext.AttemptId, 40));

        AppendLog(plan.LogPath, $"Updated client exited early for attempt '{attemptContext.AttemptId}' with code {(exitCode.HasValue ? exitCode.Value.ToString() : "unknown")}.");
        // Rollback runs first so the report can state whether the client was auto-rolled back, and
        // the history entry records whether the report was delivered.
        var rollbackStarted = TryStartRollback(attemptContext, plan.LogPath);
        var reportSent = TrySendCrashReport(attemptContext, crashDetails, rollbackStarted, plan.LogPath);
        safetyStore.UpsertHistoryEntry(new ClientUpdateHistoryEntry(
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
                : crashDetails.Summary,
            reportSent));
        TryDelete(plan.UpdateAttemptContextPath, plan.LogPath);
        TryDelete(planPath, plan.LogPath);
        // A started rollback is a handled outcome, so the helper exits with 0 even though the
        // update failed.
        return rollbackStarted ? 0 : 1;
    }

    /// <summary>
    /// Returns true only for a success status; error replies and any exception, including a
    /// malformed CrashReportUrl, are logged and give false.
    /// </summary>
    private static bool TrySendCrashReport(
        ClientUpdateAttemptContext attemptContext,
        ClientStartupCrashDetails crashDetails,
        bool rollbackStarted,
        string logPath)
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
                AutoRolledBack: rollbackStarted,
                crashDetails.ExitCode,
                crashDetails.Machine,
                crashDetails.Exception,
                crashDetails.LogTail);

            var requestUri = new Uri(attemptContext.CrashReportUrl);
            using var handler = new HttpClientHandler();
            // The handler connects directly unless the attempt's proxy settings produce a proxy
            // for this URI.
            handler.Proxy = ClientProxyUtility.CreateProxy(requestUri, attemptContext.ProxySettings);
            handler.UseProxy = handler.Proxy is not null;

            using var httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(12)
            };

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, requestUri);
            httpRequest.Content = new StringContent(
                JsonSerializer.Serialize(request, ProxyJsonContext.Options),
                Encoding.UTF8,
                "application/json");

            if (!string.IsNullOrWhiteSpace(attemptContext.AccessKey))
                httpRequest.Headers.Add("X-AldaRio-AccessKey", attemptContext.AccessKey);

            using var response = httpClient.Send(httpRequest);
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
    /// Relaunches the previous executable with its working directory, arguments and resume-state
    /// flag, but without --update-attempt. Returns false, after logging, when the source path is
    /// blank or missing, or the process fails to start.
    /// </summary>
    private static bool TryStartRollback(ClientUpdateAttemptContext attemptContext, string logPath)
    {
        if (string.IsNullOrWhiteSpace(attemptContext.SourceExecutablePath) || !File.Exists(attemptContext.SourceExecutablePath))
        {
            AppendLog(logPath, $"Automatic rollback skipped because previous executable '{attemptContext.SourceExecutablePath}' is missing.");
            return false;
        }

        try
        {
            var startInfo = new ProcessStartInfo(attemptContext.SourceExecutablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = attemptContext.SourceWorkingDirectory
            };

            foreach (var arg in attemptContext.SourceArguments)
                startInfo.ArgumentList.Add(arg);

            if (!string.IsNullOrWhiteSpace(attemptContext.ResumeStatePath))
            {
                startInfo.ArgumentList.Add("--resume-state");
                startInfo.ArgumentList.Add(attemptContext.ResumeStatePath);
            }

            var rollbackProcess = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Rollback client process did not start.");

            AppendLog(logPath, $"Rollback started previous client pid={rollbackProcess.Id} at '{attemptContext.SourceExecutablePath}'.");
            return true;
        }
        catch (Exception ex)
        {
            AppendLog(logPath, $"Automatic rollback failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Yields null instead of throwing when the process is still running or its exit code cannot be
    /// read.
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
    /// Deletes any path it is given, not only plans; a blank path is a no-op, and a failed delete
    /// is only logged, so cleanup never changes the helper's result.
    /// </summary>
    private static void TryDelete(string planPath, string logPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(planPath))
                return;

            File.Delete(planPath);
        }
        catch (Exception ex)
        {
            AppendLog(logPath, $"Failed to delete restart plan '{planPath}': {ex.Message}");
        }
    }
}
