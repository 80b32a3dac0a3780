using System.Net;
using AldaRio.Client;
using AldaRio.Shared;
using AldaRio.StubServer;
using Stub = AldaRio.StubServer.StubServer;
using Xunit;

namespace AldaRio.Tests.Support;

[Collection(SupportProfile.Name)]
public class SupportServicesTests
{
    private static readonly ProxyConnectionSettings Direct = new(ProxyConnectionMode.Direct, null, false, null, null);

    [Fact]
    public async Task ActivityLogLinesReachTheDaysFile()
    {
        var directory = Path.Combine(TestProfile.Root, "support-activity-" + Guid.NewGuid().ToString("N"));
        var log = new ClientActivityLog();
        // This line is kept in memory but not written, since no directory is set yet.
        log.Add("before directory");
        log.SetDirectory(directory);
        log.Add("first line");
        log.Add("second line");
        // Disposing flushes the pending lines to the file.
        await log.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        // The file name uses the UTC date.
        var path = Path.Combine(directory, $"client-{DateTime.UtcNow:yyyyMMdd}.log");
        Assert.Equal(["first line", "second line"], File.ReadAllLines(path));
        long revision = 0;
        // Recent lines come back newest first. The revision advances, so the next call reports
        // nothing new.
        Assert.True(log.TryReadRecent(ref revision, out var recent));
        Assert.Equal(["second line", "first line", "before directory"], recent);
        Assert.False(log.TryReadRecent(ref revision, out _));
    }

    [Fact]
    public void LocalizationSwitchesToRussianAndResolvesRussianLabelsBack()
    {
        try
        {
            Assert.Equal("Connect", ClientLocalization.Translate("Connect"));
            // The language code is accepted in upper case.
            ClientLocalization.SetLanguage("RU");
            Assert.Equal("Подключить", ClientLocalization.Translate("Connect"));
            Assert.Equal("Шаг 2 из 3", ClientLocalization.Format("Step {0} of {1}", 2, 3));
            // Text without a translation is returned unchanged.
            Assert.Equal("No such text", ClientLocalization.Translate("No such text"));
            // Reverse lookup trims its input. Unknown text comes back as given.
            Assert.Equal("Connect", ClientLocalization.ResolveSourceText(" Подключить "));
            Assert.Equal("Не переведено", ClientLocalization.ResolveSourceText("Не переведено"));
        }
        finally
        {
            // The language is process-wide, so it is restored for other tests.
            ClientLocalization.SetLanguage("en");
        }

        Assert.Equal("Connect", ClientLocalization.Translate("Connect"));
    }

    [Fact]
    public void ProxyResolutionForManualAndDirectModes()
    {
        var target = new Uri("wss://relay.example.test/ws");
        // The address and user name are trimmed, and the password is kept as given.
        var manual = ClientProxyUtility.ResolveEffectiveSettings(target, new ProxyConnectionSettings(ProxyConnectionMode.Manual, " http://127.0.0.1:3128 ", false, " user ", "secret"));
        Assert.Equal(new ProxyConnectionSettings(ProxyConnectionMode.Manual, "http://127.0.0.1:3128", false, "user", "secret"), manual);
        var proxy = Assert.IsType<WebProxy>(ClientProxyUtility.CreateProxy(target, manual));
        Assert.Equal(new Uri("http://127.0.0.1:3128"), proxy.Address);
        Assert.Equal("user", ((NetworkCredential)proxy.Credentials!).UserName);
        // Manual mode with a blank address throws.
        Assert.Throws<InvalidOperationException>(() => ClientProxyUtility.CreateProxy(target, manual with { ProxyAddress = " " }));

        Assert.Null(ClientProxyUtility.CreateProxy(target, Direct));
        // Direct settings give a web socket proxy that bypasses the target.
        Assert.True(ClientProxyUtility.CreateWebSocketProxyFromResolvedSettings(ClientProxyUtility.ResolveEffectiveSettings(target, Direct))!.IsBypassed(target));
        // A wss target is looked up as https.
        Assert.Equal(new Uri("https://relay.example.test/ws"), ClientProxyUtility.NormalizeProxyLookupUri(target));
    }

    [Fact]
    public async Task PortalRegistersAKeyTheServerThenAccepts()
    {
        await using var server = await Stub.StartAsync(new StubServerOptions());
        var portal = new ClientAccessPortalClient();
        var timeout = TimeSpan.FromSeconds(10);

        var registration = await portal.RegisterAsync(server.WebSocketUrl, "portal@b.test", Direct, CancellationToken.None).WaitAsync(timeout);
        // The registration's action URL is a deep link that carries the issued key.
        Assert.True(AccessKeyDeepLink.TryParse(registration.ActionUrl, out var link));
        Assert.Equal("portal@b.test", (await portal.GetCurrentAccessKeyAsync(server.WebSocketUrl, link!.AccessKey, Direct, CancellationToken.None).WaitAsync(timeout)).Email);
        // An unknown key and a second registration for the same email both throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => portal.GetCurrentAccessKeyAsync(server.WebSocketUrl, "not-issued", Direct, CancellationToken.None).WaitAsync(timeout));
        await Assert.ThrowsAsync<InvalidOperationException>(() => portal.RegisterAsync(server.WebSocketUrl, "portal@b.test", Direct, CancellationToken.None).WaitAsync(timeout));

        await using var agent = new ProxyClientAgent();
        await agent.ConnectAsync(server.WebSocketUrl, link.AccessKey, "portal-node", "tests", "Portal node", [], Direct, CancellationToken.None).WaitAsync(timeout);
        Assert.True(agent.IsConnected);

        // The email is escaped, the path becomes /subscription, the port is kept and the original
        // query is dropped.
        Assert.Equal("https://relay.example.test/subscription?email=a%2Bb%40c.test", portal.BuildSubscriptionUrl("https://relay.example.test/ws", "a+b@c.test"));
        Assert.Equal("https://relay.example.test:8443/subscription?email=x", portal.BuildSubscriptionUrl("wss://relay.example.test:8443/ws?x=1", "x"));
    }
}
