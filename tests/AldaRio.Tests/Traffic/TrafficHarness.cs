using System.Net.Sockets;
using AldaRio.Client;
using AldaRio.Shared;
using AldaRio.StubServer;
using Xunit;
using static AldaRio.Tests.Agent.AgentHarness;
using Stub = AldaRio.StubServer.StubServer;

namespace AldaRio.Tests.Traffic;

// Starts the stand-in server and connects agents to it the way the window does (public ConnectAsync).
internal static class TrafficHarness
{
    public const string AccessKey = "traffic-access-key";
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    public static Task<Stub> StartStubAsync(Action<StubServerOptions>? configure = null)
    {
        var options = new StubServerOptions();
        // The key is added before the callback runs, so a test can still change the key list.
        options.AccessKeys.Add(AccessKey);
        configure?.Invoke(options);
        return Stub.StartAsync(options).WaitAsync(Wait);
    }

    public static async Task<ProxyClientAgent> ConnectAsync(Stub stub, string nodeId, params LocalRouteEntry[] routes)
    {
        var agent = new ProxyClientAgent();
        await agent.ConnectAsync(stub.WebSocketUrl, AccessKey, nodeId, "traffic", nodeId, routes, Direct, CancellationToken.None).WaitAsync(Wait);
        // Waits until the stub has registered the node with all of its routes, so tests do not
        // race registration.
        await stub.WaitForNodeAsync(nodeId, Wait, routes.Length);
        return agent;
    }

    public static Task<ClientPublicEndpointAckMessage> SavePublicEndpointAsync(
        ProxyClientAgent agent, string mode, string? publicHost, string targetHost, int targetPort, string? pathPrefix = null)
        => SendAndAwaitAckAsync(agent, requestId => agent.SavePublicEndpointAsync(new ClientPublicEndpointSaveMessage(
            requestId, string.Empty, true, mode, publicHost, null, null, null, null, null, null,
            "http", targetHost, targetPort, pathPrefix, "Direct", "public", null, null, []), CancellationToken.None));

    public static Task<ClientPublicEndpointAckMessage> DeletePublicEndpointAsync(ProxyClientAgent agent, string endpointId)
        => SendAndAwaitAckAsync(agent, requestId => agent.DeletePublicEndpointAsync(new ClientPublicEndpointDeleteMessage(requestId, endpointId), CancellationToken.None));

    private static async Task<ClientPublicEndpointAckMessage> SendAndAwaitAckAsync(ProxyClientAgent agent, Func<Guid, Task> send)
    {
        var requestId = Guid.NewGuid();
        // Continuations run asynchronously so test code awaiting the ack does not run inline on
        // the agent's event thread.
        var ack = new TaskCompletionSource<ClientPublicEndpointAckMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before sending so an immediate ack is not missed; the request id filters out
        // acks meant for other requests.
        agent.PublicEndpointAckReceived += message =>
        {
            if (message.RequestId == requestId)
            {
                ack.TrySetResult(message);
            }
        };
        await send(requestId);
        var result = await ack.Task.WaitAsync(Wait);
        // The server's message becomes the failure text when the save or delete is rejected.
        Assert.True(result.Success, result.Message);
        return result;
    }

    public static async Task<string> RoundTripAsync(NetworkStream stream, string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        await stream.WriteAsync(bytes).AsTask().WaitAsync(Wait);
        // The buffer is sized to the bytes sent, and the loop reads until it is full, because TCP
        // may split the echo; "ping-1" can arrive as 2 bytes and then 4.
        var buffer = new byte[bytes.Length];
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(read)).AsTask().WaitAsync(Wait);
            Assert.True(count > 0, "The connection closed before the echo came back.");
            read += count;
        }

        return System.Text.Encoding.UTF8.GetString(buffer);
    }
}
