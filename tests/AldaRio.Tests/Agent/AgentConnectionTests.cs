using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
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
    public async Task Connect_snapshots_the_node_and_its_routes_and_disconnect_stops_the_listeners()
    {
        await using var harness = await StartAsync();
        var states = new ConcurrentQueue<string>();
        // The port is released again at once so the agent can bind it for the Listen route; the
        // connect below proves that listener exists, and the refused connect at the end proves it
        // was closed.
        var listenPort = FreeTcpPort();
        var agent = await harness.ConnectAsync("conn-node", [Publish("conn-web", 8080)], configure: a => a.ConnectionStateChanged += states.Enqueue);
        // The handler is subscribed before routes are registered so no snapshot is missed. The
        // match skips any snapshot that does not yet hold both routes.
        var snapshot = NextAsync<SnapshotResponseMessage>(h => agent.SnapshotUpdated += h, s => s.Routes.Any(r => r.RouteKey == "conn-web") && s.Routes.Any(r => r.RemoteRouteKey == "conn-remote"));
        await agent.RegisterRoutesAsync([Publish("conn-web", 8080), Listen("conn-remote", listenPort)], CancellationToken.None);
        await agent.RequestSnapshotAsync(CancellationToken.None);

        Assert.Contains((await snapshot).Nodes, node => node.NodeId == "conn-node" && node.Version == agent.ClientVersion);
        using (var accepted = new TcpClient())
        {
            await accepted.ConnectAsync(IPAddress.Loopback, listenPort);
        }

        Assert.True(agent.IsConnected);
        await agent.DisconnectAsync();
        Assert.False(agent.IsConnected);
        // The handler was attached by configure before ConnectAsync, so the very first state is
        // recorded. An explicit disconnect yields exactly these two states and no reconnect
        // attempt.
        Assert.Equal(["Connected", "Disconnected"], states);
        using var refused = new TcpClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => refused.ConnectAsync(IPAddress.Loopback, listenPort));
    }

    [Fact]
    public async Task Wrong_key_is_refused_with_the_server_message()
    {
        await using var harness = await StartAsync();
        // This key was never issued by this server; the harness's own key is not used.
        var error = await Assert.ThrowsAsync<AccessKeyValidationException>(() => harness.ConnectAsync("wrong-key-node", accessKey: "AR-never-issued"));
        Assert.Equal("access_key_invalid", error.Code);
        Assert.Contains("not recognized", error.Message);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(false, false)]
    public async Task Agreement_revision_is_prompted_and_the_decision_decides_the_connection(bool accept, bool defer)
    {
        await using var harness = await StartAsync(new StubServerOptions { AgreementRevision = "terms-7" });
        var prompts = new ConcurrentQueue<ClientAgreementPromptContext>();
        Task<ProxyClientAgent> Connect(string nodeId) => harness.ConnectAsync(nodeId, configure: agent => agent.AgreementPromptRequestedAsync = (context, _) =>
        {
            prompts.Enqueue(context);
            return Task.FromResult(new ClientAgreementPromptDecision(accept, defer));
        });

        if (accept || defer)
        {
            // Both connections use the harness's single access key, so the second one sees the
            // decision recorded for that key.
            Assert.True((await Connect($"agreement-{accept}-{defer}")).IsConnected);
            // A deferred decision is asked again on the next connection with the same key; an accepted one is not.
            Assert.True((await Connect($"agreement-{accept}-{defer}-again")).IsConnected);
        }
        else
        {
            Assert.Equal("agreement_declined", (await Assert.ThrowsAsync<AccessKeyValidationException>(() => Connect("agreement-declined"))).Code);
        }

        // Accepted: only the first connection prompts. Deferred: both connections prompt.
        // Declined: the single failed attempt prompts once.
        Assert.Equal(defer ? 2 : 1, prompts.Count);
        Assert.All(prompts, prompt => Assert.Equal("terms-7", prompt.RevisionId));
    }

    // The public endpoint save and its ack are the first step of every Traffic/PublicTrafficTests run (TrafficHarness.SavePublicEndpointAsync).
    [Fact]
    public async Task Route_saved_and_deleted_for_another_node_arrives_there()
    {
        await using var harness = await StartAsync();
        var nodeB = await harness.ConnectAsync("commands-b");
        var nodeA = await harness.ConnectAsync("commands-a");
        // The subscription is made before node A sends, so node B cannot receive the command
        // before the test is listening for it.
        var routeSaved = NextAsync<SaveRouteMessage>(h => nodeB.RouteSaveRequested += h);
        await nodeA.SaveRouteAsync(new SaveRouteMessage("commands-b", Publish("commands-svc", 9000).ToRegistration("commands-b", "tests")), CancellationToken.None);
        Assert.Equal("commands-svc", (await routeSaved).Route.RouteKey);
        var routeDeleted = NextAsync<DeleteRouteMessage>(h => nodeB.RouteDeleteRequested += h);
        await nodeA.DeleteRouteAsync(new DeleteRouteMessage("commands-b", "commands-svc", RouteKind.Publish), CancellationToken.None);
        Assert.Equal("commands-svc", (await routeDeleted).RouteKey);
    }

    [Fact]
    public async Task Node_name_update_while_connected_shows_in_the_server_snapshot()
    {
        await using var harness = await StartAsync();
        var agent = await harness.ConnectAsync("rename-node");
        var renamed = NextAsync<SnapshotResponseMessage>(h => agent.SnapshotUpdated += h, s => s.Nodes.Any(n => n.NodeId == "rename-node" && n.NodeName == "Renamed node"));
        await agent.UpdateIdentityAsync("Renamed node", CancellationToken.None);
        await renamed;
        Assert.Equal("Renamed node", Assert.Single(harness.Server.GetSnapshot().Nodes, n => n.NodeId == "rename-node").NodeName);
    }

    [Fact]
    public async Task Server_going_away_leads_to_reconnecting_and_back_to_connected_when_it_returns()
    {
        var options = new StubServerOptions();
        // The key is preset through options rather than issued, so the restarted server, which
        // starts with empty state, still recognizes it.
        options.AccessKeys.Add("AR-reconnect-" + Guid.NewGuid().ToString("N"));
        var server = await Stub.StartAsync(options);
        await using var agent = new ProxyClientAgent();
        await agent.ConnectAsync(server.WebSocketUrl, options.AccessKeys[0], "reconnect-node", "tests", "reconnect-node", [], Direct, CancellationToken.None).WaitAsync(WaitTime);
        var reconnecting = NextAsync<string>(h => agent.ConnectionStateChanged += h, state => state.StartsWith("Reconnecting", StringComparison.Ordinal));
        // This is subscribed now, before the outage, and waits longer than the default 10 s
        // WaitTime to leave room for the agent's reconnect attempts.
        var connectedAgain = NextAsync<string>(h => agent.ConnectionStateChanged += h, state => state == "Connected", TimeSpan.FromSeconds(30));

        // This pins the restart to the port actually bound, not port 0, so the agent's retries
        // reach the new instance at the same URL.
        options.Urls = server.BaseUrl;
        await server.DisposeAsync();
        await reconnecting;
        await using var restarted = await Stub.StartAsync(options);
        await connectedAgain;
        Assert.True(agent.IsConnected);
    }
}
