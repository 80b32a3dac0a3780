using System.Text.Json;
using AldaRio.Client;
using AldaRio.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace AldaRio.Tests.Support;

[Collection("Support")]
public class RestartHelperTests
{
    [Fact]
    public async Task TargetThatExitsAtOnceIsReportedAndRolledBack()
    {
        var reports = new List<(string? AccessKey, ClientStartupCrashReportRequest Report)>();
        await using var server = await LocalHttp.StartAsync(app => app.MapPost("/api/client-crash-report", async (HttpRequest request) =>
        {
            var report = await JsonSerializer.DeserializeAsync<ClientStartupCrashReportRequest>(request.Body, ProxyJsonContext.Options);
            lock (reports) reports.Add((request.Headers["X-AldaRio-AccessKey"].ToString(), report!));
            return Results.Json(new ClientStartupCrashReportResponse(true, false, "stored"));
        }));
        var rollbackMarker = Path.Combine(TestProfile.Root, "support-rolled-back-" + Guid.NewGuid().ToString("N"));

        // The target exits at once with code 3. The source arguments are what the rollback runs,
        // and they create the marker file.
        var (exitCode, context, entry) = await RunAsync(["-c", "exit 3"], ["-c", $"touch '{rollbackMarker}'"], server.BaseUrl + "/api/client-crash-report");

        // The helper itself exits with 0 even though the target failed.
        Assert.Equal(0, exitCode);
        var (accessKey, report) = Assert.Single(reports);
        Assert.Equal("support-restart-key", accessKey);
        // The report carries the target version, the stage and the target's exit code 3.
        Assert.Equal((context.AttemptId, "tv-2", "process-exited-early", 3), (report.AttemptId, report.VersionId, report.FailureStage, report.ExitCode));
        Assert.Equal("rolledBack", entry.Outcome);
        Assert.True(entry.CrashReportSent);
        // The attempt context file is removed once the attempt is handled.
        Assert.False(File.Exists(new ClientUpdateSafetyStore().GetAttemptContextPath(context.AttemptId)));
        // The helper does not wait for the rollback process, so the marker file is polled for.
        await WaitForFileAsync(rollbackMarker);
    }

    [Fact]
    public async Task TargetThatKeepsRunningThroughTheWindowIsMarkedSucceeded()
    {
        // "sleep 10" outlives the watch window. The crash URL on port 0 is never contacted.
        var (exitCode, _, entry) = await RunAsync(["-c", "sleep 10"], ["-c", "exit 0"], "http://127.0.0.1:0/unused");

        Assert.Equal(0, exitCode);
        Assert.Equal("succeeded", entry.Outcome);
        Assert.False(entry.CrashReportSent);
    }

    private static async Task<(int ExitCode, ClientUpdateAttemptContext Context, ClientUpdateHistoryEntry Entry)> RunAsync(
        string[] targetArguments,
        string[] sourceArguments,
        string crashReportUrl)
    {
        var store = new ClientUpdateSafetyStore();
        var context = new ClientUpdateAttemptContext(
            "support-" + Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, "manual", 1, "ws://127.0.0.1:0/ws", crashReportUrl,
            "support-restart-key", "support-node", "app-support", "Support", new ProxyConnectionSettings(ProxyConnectionMode.Direct, null, false, null, null),
            "1.0.0", "/bin/sh", TestProfile.Root, sourceArguments, "sv-1",
            "2.0.0", "/bin/sh", TestProfile.Root, [], "tv-2", null);
        store.SaveAttemptContext(context);
        var planPath = Path.Combine(TestProfile.Root, $"support-plan-{context.AttemptId}.json");
        File.WriteAllText(planPath, JsonSerializer.Serialize(new ClientRestartPlan(
            0, 0, "/bin/sh", TestProfile.Root, targetArguments, "", Path.Combine(TestProfile.Root, "support-restart.log"), store.GetAttemptContextPath(context.AttemptId))));

        var exitCode = await Task.Run(() => RestartHelper.Run(planPath)).WaitAsync(TimeSpan.FromSeconds(30));

        // The helper deletes its plan file.
        Assert.False(File.Exists(planPath));
        return (exitCode, context, Assert.Single(store.LoadHistoryEntries(), item => item.AttemptId == context.AttemptId));
    }

    private static async Task WaitForFileAsync(string path)
    {
        // Polls every 50 ms for up to 10 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(path) && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        Assert.True(File.Exists(path), "the rollback process did not run");
    }
}
