using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using AldaRio.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace AldaRio.Tests.Shared;

public sealed class SharedProtocolTests
{
    // One loopback WebSocket pair; the server's request stays open until `done` is set.
    private static async Task<(WebApplication App, SecureWebSocketChannel Client, TaskCompletionSource<SecureWebSocketChannel> Server)> OpenPairAsync(TaskCompletionSource done)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.UseWebSockets();
        var serverChannel = new TaskCompletionSource<SecureWebSocketChannel>();
        // The handler holds the request open so the server socket lives until `done` is set.
        app.Map("/ws", async (HttpContext context) =>
        {
            var socket = await context.WebSockets.AcceptWebSocketAsync();
            serverChannel.SetResult(new SecureWebSocketChannel(socket));
            await done.Task;
        });
        await app.StartAsync();
        // The app binds port 0, so the real port is read from its URLs after start.
        var port = new Uri(app.Urls.First()).Port;
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws"), CancellationToken.None);
        return (app, new SecureWebSocketChannel(socket), serverChannel);
    }

    [Fact]
    public async Task Channel_carries_envelopes_and_binary_frames_plain_and_encrypted()
    {
        var done = new TaskCompletionSource();
        var (app, client, serverTask) = await OpenPairAsync(done);
        await using var _ = app;
        var server = await serverTask.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var ct = CancellationToken.None;

        // Sent before encryption is enabled, so the hello travels in the clear.
        await client.SendPlainAsync(ProxyMessageKind.ClientHello, new ClientHelloMessage("node-a", "Node A", "pk", "nonce", "proof"), ct);
        var hello = await server.ReceiveAsync(ct);
        Assert.Equal(ProxyMessageKind.ClientHello, hello!.Kind);
        Assert.Equal("Node A", hello.Deserialize<ClientHelloMessage>().NodeName);

        var tunnelId = Guid.NewGuid();
        await client.SendTunnelDataAsync(tunnelId, new byte[] { 1, 2, 3 }, ct);
        var frame = await server.ReceiveAsync(ct);
        // Tunnel data arrives as a binary frame carrying the tunnel id and the raw payload.
        Assert.True(frame!.TryGetBinaryTunnelData(out var binary));
        Assert.Equal(tunnelId, binary.TunnelId);
        Assert.Equal(new byte[] { 1, 2, 3 }, binary.Payload);

        var key = RandomNumberGenerator.GetBytes(32);
        client.EnableEncryption(new SessionCrypto(key));
        // Both sides use the same key. `isServer` marks the direction, and the nonce check below
        // depends on it.
        server.EnableEncryption(new SessionCrypto(key, isServer: true));
        await server.SendAsync(ProxyMessageKind.CloseTunnel, new CloseTunnelMessage(tunnelId, "done"), ct);
        var close = await client.ReceiveAsync(ct);
        Assert.Equal("done", close!.Deserialize<CloseTunnelMessage>().Reason);
        await client.SendTunnelDataAsync(tunnelId, new byte[] { 9 }, ct);
        Assert.True((await server.ReceiveAsync(ct))!.TryGetBinaryTunnelData(out var encrypted));
        Assert.Equal(new byte[] { 9 }, encrypted.Payload);

        // A frame sealed with another key does not open.
        server.EnableEncryption(new SessionCrypto(RandomNumberGenerator.GetBytes(32), isServer: true));
        await client.SendAsync(ProxyMessageKind.SnapshotRequest, new { }, ct);
        // ThrowsAny also accepts subclasses of CryptographicException.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => server.ReceiveAsync(ct));
        // Releases the server handler before the client socket is disposed.
        done.SetResult();
        await client.DisposeAsync();

        // The two directions never share a nonce, and a frame opens once, in its turn.
        using var clientCrypto = new SessionCrypto(key);
        using var serverCrypto = new SessionCrypto(key, isServer: true);
        var sealedByClient = clientCrypto.Encrypt("first"u8);
        // The first 12 bytes of a sealed frame are its nonce.
        Assert.NotEqual(sealedByClient[..12], serverCrypto.Encrypt("first"u8)[..12]);
        Assert.Equal("first"u8.ToArray(), serverCrypto.Decrypt(sealedByClient));
        // Opening the same frame a second time fails.
        Assert.ThrowsAny<CryptographicException>(() => serverCrypto.Decrypt(sealedByClient));
    }

    [Fact]
    public void Access_key_deep_link_round_trips_and_refuses_malformed_links()
    {
        // Surrounding spaces are trimmed, and the slash survives the round trip.
        var uri = AccessKeyDeepLink.BuildUri(" key with/slash ");
        Assert.True(AccessKeyDeepLink.TryParse(uri, out var payload));
        Assert.Equal("key with/slash", payload!.AccessKey);

        // Wrong host, wrong scheme and an empty key are all refused.
        Assert.False(AccessKeyDeepLink.TryParse("aldario://other?accessKey=abc", out _));
        Assert.False(AccessKeyDeepLink.TryParse("https://access-key?accessKey=abc", out _));
        Assert.False(AccessKeyDeepLink.TryParse("aldario://access-key?accessKey=", out _));
    }
}
