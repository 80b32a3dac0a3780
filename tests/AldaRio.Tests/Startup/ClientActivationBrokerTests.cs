using AldaRio.Client;
using AldaRio.Shared;
using Xunit;

namespace AldaRio.Tests.Startup;

public class ClientActivationBrokerTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task ForwardedRequestReachesRunningBrokerAndItsAnswerComesBack()
    {
        // A fresh id per run keeps concurrent runs from reaching each other's broker.
        var runtimeId = ClientActivationBroker.BuildRuntimeInstanceId("t" + Guid.NewGuid().ToString("N")[..12]);
        var received = new List<ClientActivationRequest>();
        await using var broker = new ClientActivationBroker(runtimeId, (request, _) =>
        {
            lock (received) received.Add(request);
            return Task.FromResult(new ClientActivationResponse(request.AccessKey == "good-key", "answered"));
        });
        broker.Start();

        // The forward returns the handler's accepted flag: true only for "good-key".
        Assert.True(await ClientActivationBroker.TryForwardToRunningInstanceAsync(new ClientActivationRequest("good-key", "aldario://access-key?accessKey=good-key"), runtimeId, CancellationToken.None).WaitAsync(Timeout));
        Assert.False(await ClientActivationBroker.TryForwardToRunningInstanceAsync(new ClientActivationRequest("other-key", "x"), runtimeId, CancellationToken.None).WaitAsync(Timeout));
        Assert.Equal(["good-key", "other-key"], received.Select(request => request.AccessKey));
        Assert.Equal("aldario://access-key?accessKey=good-key", received[0].SourceUri);

        // After UpdateState(false, ...) the forward reports false without calling the handler, so
        // the count stays at 2.
        broker.UpdateState(false, "Connected", "node-1", "app-1");
        Assert.False(await ClientActivationBroker.TryForwardToRunningInstanceAsync(new ClientActivationRequest("good-key", "x"), runtimeId, CancellationToken.None).WaitAsync(Timeout));
        Assert.Equal(2, received.Count);
    }

    [Fact]
    public async Task ForwardWithoutRunningBrokerReportsFalse()
    {
        // No broker was started under this id.
        var runtimeId = "none-" + Guid.NewGuid().ToString("N")[..12];
        Assert.False(await ClientActivationBroker.TryForwardToRunningInstanceAsync(new ClientActivationRequest("key", "x"), runtimeId, CancellationToken.None).WaitAsync(Timeout));
    }

    [Fact]
    public void TryResolveFromArgsTakesDeepLinkAndRefusesMalformedOnes()
    {
        var link = AccessKeyDeepLink.BuildUri("abc+/=key");
        // Other arguments are skipped, and the deep link is found among them.
        Assert.True(ClientActivationBroker.TryResolveFromArgs(["--minimized", link], out var request));
        Assert.Equal("abc+/=key", request!.AccessKey);
        Assert.Equal(link, request.SourceUri);

        // Missing key, wrong host and wrong scheme are each refused.
        Assert.False(ClientActivationBroker.TryResolveFromArgs(["aldario://access-key?other=1", "aldario://wrong-host?accessKey=k", "https://access-key?accessKey=k"], out _));
        Assert.False(ClientActivationBroker.TryResolveFromArgs([], out _));
    }
}
