using System.Net.Sockets;
using System.Text;
using AldaRio.Client;
using AldaRio.Shared;
using AldaRio.Tests.Support;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;
using static AldaRio.Tests.Agent.AgentHarness;
using static AldaRio.Tests.Traffic.TrafficHarness;

namespace AldaRio.Tests.Traffic;

public class PublicTrafficTests
{
    [Fact]
    public async Task HttpEndpointCarriesPostBodyToLocalListenerAndAnswerBack()
    {
        // The catch-all route echoes method, path, query and body, and its 201 status shows that
        // the target's own status passes through.
        await using var target = await LocalHttp.StartAsync(app => app.Map("/{**path}", async (HttpContext context) =>
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            context.Response.StatusCode = 201;
            context.Response.Headers["X-Echo-Method"] = context.Request.Method;
            await context.Response.WriteAsync($"{context.Request.Path}{context.Request.QueryString}|{body}");
        }));
        await using var stub = await StartStubAsync();
        await using var agent = await ConnectAsync(stub, "traffic-http-node");
        var port = new Uri(target.BaseUrl).Port;
        // With the "/base" prefix, "/public/post.app.localhost/items/7?x=1" should reach the
        // target as "/base/items/7?x=1".
        var saved = await SavePublicEndpointAsync(agent, "http", "post.app.localhost", "127.0.0.1", port, "/base");

        using var http = new HttpClient { Timeout = Wait };
        using var response = await http.PostAsync(
            stub.BaseUrl + "/public/post.app.localhost/items/7?x=1",
            new StringContent("hello body", Encoding.UTF8, "text/plain"));

        Assert.Equal(201, (int)response.StatusCode);
        Assert.Equal("POST", Assert.Single(response.Headers.GetValues("X-Echo-Method")));
        Assert.Equal("/base/items/7?x=1|hello body", await response.Content.ReadAsStringAsync());

        await DeletePublicEndpointAsync(agent, saved.Endpoint!.Id);
        // After the delete, the same host must no longer route and is answered with 404.
        using var afterDelete = await http.GetAsync(stub.BaseUrl + "/public/post.app.localhost/items/7");
        Assert.Equal(404, (int)afterDelete.StatusCode);
    }

    [Fact]
    public async Task HttpEndpointWithRefusedTargetAnswersWithError()
    {
        await using var stub = await StartStubAsync();
        await using var agent = await ConnectAsync(stub, "traffic-refused-node");
        // Nothing listens on the free port, so the node's connection to the target is refused.
        await SavePublicEndpointAsync(agent, "http", "refused.app.localhost", "127.0.0.1", FreeTcpPort());

        using var http = new HttpClient { Timeout = Wait };
        using var response = await http.GetAsync(stub.BaseUrl + "/public/refused.app.localhost/");

        Assert.Equal(502, (int)response.StatusCode);
        Assert.False(string.IsNullOrWhiteSpace(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task TcpEndpointEchoesBytesThroughTheNode()
    {
        var echo = StartTcpEcho();
        try
        {
            await using var stub = await StartStubAsync();
            await using var agent = await ConnectAsync(stub, "traffic-tcp-node");
            // A tcp endpoint has no public host; the server assigns the public port and returns it
            // in the ack.
            var ack = await SavePublicEndpointAsync(agent, "tcp", null, "127.0.0.1", Port(echo));

            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", ack.Endpoint!.PublicPort!.Value).WaitAsync(Wait);
            var stream = client.GetStream();
            // Two round trips on one connection show that it stays open between messages.
            Assert.Equal("ping-1", await RoundTripAsync(stream, "ping-1"));
            Assert.Equal("ping-2", await RoundTripAsync(stream, "ping-2"));
        }
        finally
        {
            echo.Stop();
        }
    }

    [Fact]
    public async Task RelayCoreTunnelCarriesBytesAndFallsBackWhenRelayDrops()
    {
        var echo = StartTcpEcho();
        try
        {
            await using var stub = await StartStubAsync();
            var routeKey = "traffic-relay-" + Guid.NewGuid().ToString("N")[..8];
            var listenPort = FreeTcpPort();
            await using var provider = await ConnectAsync(stub, "traffic-relay-provider", Publish(routeKey, Port(echo)));
            await using var consumer = await ConnectAsync(stub, "traffic-relay-consumer", Listen(routeKey, listenPort));

            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", listenPort).WaitAsync(Wait);
            var stream = client.GetStream();
            // The first round trip goes over the control path, before any relay core is offered.
            Assert.Equal("control", await RoundTripAsync(stream, "control"));

            // The session is looked up only after traffic has flowed on the route.
            var session = await stub.WaitForSessionAsync(routeKey, Wait);
            Assert.True(await stub.OfferRelayCoreAsync(session.TunnelId, Wait), "Both nodes should attach to the relay core.");
            Assert.Equal("via-relay", await RoundTripAsync(stream, "via-relay"));

            // A count above zero proves relay sockets existed; the next round trip on the same
            // client stream must then succeed over the fallback path.
            Assert.True(stub.DropRelaySockets(session.TunnelId) > 0);
            Assert.Equal("after-drop", await RoundTripAsync(stream, "after-drop"));
            Assert.Contains(stub.RelayStatuses, status => status.TunnelId == session.TunnelId && status.Ready);
        }
        finally
        {
            echo.Stop();
        }
    }
}
