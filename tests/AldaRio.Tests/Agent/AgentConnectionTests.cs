using System.Collections.Concurrent;
using AldaRio.Client;
using AldaRio.Shared;
using AldaRio.StubServer;
using Stub = AldaRio.StubServer.StubServer;
using Xunit;
using static AldaRio.Tests.Agent.AgentHarness;

namespace AldaRio.Tests.Agent;

public sealed class AgentConnectionTests
{
    [Fact]
    public async Task Connect_with_an_issued_key_gets_a_snapshot_of_the_node_and_its_routes_then_disconnects()
    {
        await using var harness = await StartAsync();
        var states = new ConcurrentQueue<string>();
        var agent = await harness.ConnectAsync("conn-node", [Publish("conn-web", 8080)], configure: a => a.ConnectionStateChanged += states.Enqueue);
        var snapshot = NextAsync<SnapshotResponseMessage>(h => agent.SnapshotUpdated += h, s => s.Routes.Any(r => r.RouteKey == "conn-web"));
        await agent.RequestSnapshotAsync(CancellationToken.None);

        Assert.Contains((await snapshot).Nodes, node => node.NodeId == "conn-node" && node.Version == agent.ClientVersion);
        Assert.True(agent.IsConnected);
        await agent.DisconnectAsync();
        Assert.False(agent.IsConnected);
        Assert.Equal(["Connected", "Disconnected"], states);
    }

    [Fact]
    public async Task Wrong_key_is_refused_with_the_server_message()
    {
        await using var harness = await StartAsync();
        var error = await Assert.ThrowsAsync<AccessKeyValidationException>(() => harness.ConnectAsync("wrong-key-node", accessKey: "AR-never-issued"));
        Assert.Equal("access_key_invalid", error.Code);
        Assert.Contains("not recognized", error.Message);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Agreement_revision_is_prompted_and_the_decision_decides_the_connection(bool accept)
    {
        await using var harness = await StartAsync(new StubServerOptions { AgreementRevision = "terms-7" });
        ClientAgreementPromptContext? prompt = null;
        var connect = harness.ConnectAsync($"agreement-{accept}", configure: agent => agent.AgreementPromptRequestedAsync = (context, _) =>
        {
            prompt = context;
            return Task.FromResult(new ClientAgreementPromptDecision(accept, Deferred: false));
        });

        if (accept)
        {
            Assert.True((await connect).IsConnected);
        }
        else
        {
            Assert.Equal("agreement_declined", (await Assert.ThrowsAsync<AccessKeyValidationException>(() => connect)).Code);
        }

        Assert.Equal("terms-7", prompt?.RevisionId);
    }

    [Fact]
    public async Task Route_saved_for_another_node_arrives_there_and_public_endpoint_save_is_acknowledged()
    {
        await using var harness = await StartAsync();
        var nodeB = await harness.ConnectAsync("commands-b");
        var nodeA = await harness.ConnectAsync("commands-a");
        var routeSaved = NextAsync<SaveRouteMessage>(h => nodeB.RouteSaveRequested += h);
        await nodeA.SaveRouteAsync(new SaveRouteMessage("commands-b", Publish("commands-svc", 9000).ToRegistration("commands-b", "tests")), CancellationToken.None);
        Assert.Equal("commands-svc", (await routeSaved).Route.RouteKey);

        var requestId = Guid.NewGuid();
        var acked = NextAsync<ClientPublicEndpointAckMessage>(h => nodeA.PublicEndpointAckReceived += h);
        await nodeA.SavePublicEndpointAsync(new ClientPublicEndpointSaveMessage(
            requestId, string.Empty, true, "http", null, null, null, "commands", null, null, null, "http", "127.0.0.1", 9000, "/", null, null, null, null, []), CancellationToken.None);
        var ack = await acked;
        Assert.True(ack.Success, ack.Message);
        Assert.Equal(requestId, ack.RequestId);
    }

    [Fact]
    public async Task Server_going_away_leads_to_reconnecting_and_back_to_connected_when_it_returns()
    {
        var options = new StubServerOptions();
        options.AccessKeys.Add("AR-reconnect-" + Guid.NewGuid().ToString("N"));
        var server = await Stub.StartAsync(options);
        await using var agent = new ProxyClientAgent();
        await agent.ConnectAsync(server.WebSocketUrl, options.AccessKeys[0], "reconnect-node", "tests", "reconnect-node", [], Direct, CancellationToken.None).WaitAsync(WaitTime);
        var reconnecting = NextAsync<string>(h => agent.ConnectionStateChanged += h, state => state.StartsWith("Reconnecting", StringComparison.Ordinal));
        var connectedAgain = NextAsync<string>(h => agent.ConnectionStateChanged += h, state => state == "Connected", TimeSpan.FromSeconds(30));

        options.Urls = server.BaseUrl;
        await server.DisposeAsync();
        await reconnecting;
        await using var restarted = await Stub.StartAsync(options);
        await connectedAgain;
        Assert.True(agent.IsConnected);
    }
}
