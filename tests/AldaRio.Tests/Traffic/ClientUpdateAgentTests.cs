using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using AldaRio.Client;
using AldaRio.Shared;
using AldaRio.Tests.Support;
using Xunit;
using static AldaRio.Tests.Agent.AgentHarness;
using static AldaRio.Tests.Traffic.TrafficHarness;

namespace AldaRio.Tests.Traffic;

// Shares the update history and settings files of the test profile with the Support tests, so it runs in their serial collection.
[Collection(SupportProfile.Name)]
public class ClientUpdateAgentTests
{
    [Fact]
    public async Task LatestReleaseAndBootstrapReturnTheServedVersion()
    {
        // The served version id and the version differ on purpose, so each assertion shows which
        // field a value came from.
        await using var stub = await StartStubAsync(options =>
        {
            options.ServedVersionId = "traffic-2.4.0-b7";
            options.ServedVersion = "2.4.0";
        });
        await using var agent = new ProxyClientAgent();

        var latest = await agent.GetLatestClientReleaseInfoAsync(stub.WebSocketUrl, Direct).WaitAsync(Wait);
        var bootstrap = await agent.TryGetClientBootstrapAsync(stub.WebSocketUrl, AccessKey).WaitAsync(Wait);

        Assert.Equal(("traffic-2.4.0-b7", "2.4.0"), (latest.ServedVersionId, latest.ServedVersion));
        Assert.Equal("/api/client/package/traffic-2.4.0-b7", latest.DownloadPath);
        Assert.Equal(("traffic-2.4.0-b7", "2.4.0"), bootstrap);

        // An https server URL keeps the API request, and the access key it carries, on https.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port.
        listener.Start();
        // This call is left pending while the listener inspects the first byte the client sends.
        var overHttps = agent.TryGetClientBootstrapAsync($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/ws", AccessKey);
        using (var accepted = await listener.AcceptTcpClientAsync().WaitAsync(Wait))
        {
            var first = new byte[1];
            // One byte is enough to tell a TLS record from a plain-text request.
            await accepted.GetStream().ReadExactlyAsync(first).AsTask().WaitAsync(Wait);
            Assert.Equal(0x16, first[0]); // a TLS handshake record, not a plain "GET"
        }

        // The handshake is never answered and the connection is already closed, so the pending
        // request has to fail; any exception type is accepted.
        listener.Stop();
        await Assert.ThrowsAnyAsync<Exception>(() => overHttps);
    }

    [Fact]
    public async Task HistoryAndRollbackCandidateComeFromTheSafetyStore()
    {
        await using var agent = new ProxyClientAgent();
        var source = Path.Combine(TestProfile.Root, "traffic-previous", "AldaRio.Client.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        File.WriteAllText(source, "previous client");
        // A unique attempt id keeps entries written by other tests in the shared history from
        // matching.
        var attemptId = "traffic-" + Guid.NewGuid().ToString("N");
        new ClientUpdateSafetyStore().UpsertHistoryEntry(new ClientUpdateHistoryEntry(
            attemptId, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, "manual", "succeeded", "traffic-0.9", "0.9.0", source,
            "traffic-current", agent.ClientVersion, Environment.ProcessPath, "ok"));

        Assert.Contains(agent.GetUpdateHistoryEntries(), entry => entry.AttemptId == attemptId && entry.Outcome == "succeeded");
        // The candidate must point back to the entry just written: its earlier version and
        // executable, not the running one.
        var candidate = agent.GetRollbackCandidate();
        Assert.NotNull(candidate);
        Assert.Equal((attemptId, "0.9.0", source), (candidate.AttemptId, candidate.Version, candidate.ExecutablePath));
    }

    [Fact]
    public async Task NodeControlDisconnectFromTheServerDisconnectsAndIsAcknowledged()
    {
        await using var stub = await StartStubAsync();
        await using var agent = await ConnectAsync(stub, "traffic-control-node");
        // Subscribed before the admin request is posted, so the state change cannot fire before
        // anyone listens.
        var disconnected = NextAsync<string>(h => agent.ConnectionStateChanged += h, state => state == "Disconnected");

        using var http = new HttpClient { Timeout = Wait };
        using var response = await http.PostAsJsonAsync(
            stub.BaseUrl + "/api/admin/node-control",
            new { nodeId = "traffic-control-node", action = "disconnect", reason = "test" },
            ProxyJsonContext.Options);
        var ack = await response.Content.ReadFromJsonAsync<NodeControlAckMessage>(ProxyJsonContext.Options);

        Assert.True(response.IsSuccessStatusCode);
        Assert.Equal((NodeControlAction.Disconnect, true), (ack!.Action, ack.Accepted));
        await disconnected;
        Assert.False(agent.IsConnected);
    }

    [Fact]
    public async Task UpdateToLatestDownloadsAndUnpacksThePackageAndStopsWhenItIsTheRunningVersion()
    {
        await using var agent = new ProxyClientAgent();
        var packages = Path.Combine(TestProfile.Root, "traffic-packages");
        var executable = Path.Combine(packages, "traffic-same", "app", "AldaRio.Client.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
        // Builds a minimal assembly whose informational version equals the running client's, so
        // the file's ProductVersion matches and the update stops instead of exiting the process.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("AldaRio.Client"), typeof(object).Assembly);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(AssemblyInformationalVersionAttribute).GetConstructor([typeof(string)])!, [agent.ClientVersion]));
        assembly.DefineDynamicModule("AldaRio.Client");
        using (var file = File.Create(executable))
        {
            assembly.Save(file);
        }

        // Only a package of the running version returns; any other ends the process (Environment.Exit).
        Assert.Equal(agent.ClientVersion, FileVersionInfo.GetVersionInfo(executable).ProductVersion);
        await using var stub = await StartStubAsync(options =>
        {
            options.PackagesDirectory = packages;
            options.ServedVersionId = "traffic-same";
        });
        var log = new ConcurrentQueue<string>();
        agent.LogReceived += log.Enqueue;

        await agent.UpdateToLatestAsync(stub.WebSocketUrl, AccessKey, "traffic-update-node", "traffic", "update", [], Direct, CancellationToken.None, "manual")
            .WaitAsync(Wait);

        Assert.Contains(log, line => line.Contains($"already on version {agent.ClientVersion}"));
        var settings = new ClientLocalSettingsStore().Load();
        // The package zip is still downloaded, but no version app directory is unpacked for the
        // running version.
        Assert.True(File.Exists(Path.Combine(ClientLocalSettingsStore.ResolveUpdateDownloadRoot(settings), "traffic-same.zip")));
        Assert.False(Directory.Exists(ClientLocalSettingsStore.ResolveVersionAppDirectory("traffic-same", "traffic-same", settings)));
    }
}
