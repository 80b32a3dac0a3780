using System.Net;
using AldaRio.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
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
        log.Add("before directory");
        log.SetDirectory(directory);
        log.Add("first line");
        log.Add("second line");
        await log.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        var path = Path.Combine(directory, $"client-{DateTime.UtcNow:yyyyMMdd}.log");
        Assert.Equal(["first line", "second line"], File.ReadAllLines(path));
        long revision = 0;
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
            ClientLocalization.SetLanguage("RU");
            Assert.Equal("Подключить", ClientLocalization.Translate("Connect"));
            Assert.Equal("Шаг 2 из 3", ClientLocalization.Format("Step {0} of {1}", 2, 3));
            Assert.Equal("No such text", ClientLocalization.Translate("No such text"));
            Assert.Equal("Connect", ClientLocalization.ResolveSourceText(" Подключить "));
            Assert.Equal("Не переведено", ClientLocalization.ResolveSourceText("Не переведено"));
        }
        finally
        {
            ClientLocalization.SetLanguage("en");
        }

        Assert.Equal("Connect", ClientLocalization.Translate("Connect"));
    }

    [Fact]
    public void ProxyResolutionForManualAndDirectModes()
    {
        var target = new Uri("wss://relay.example.test/ws");
        var manual = ClientProxyUtility.ResolveEffectiveSettings(target, new ProxyConnectionSettings(ProxyConnectionMode.Manual, " http://127.0.0.1:3128 ", false, " user ", "secret"));
        Assert.Equal(new ProxyConnectionSettings(ProxyConnectionMode.Manual, "http://127.0.0.1:3128", false, "user", "secret"), manual);
        var proxy = Assert.IsType<WebProxy>(ClientProxyUtility.CreateProxy(target, manual));
        Assert.Equal(new Uri("http://127.0.0.1:3128"), proxy.Address);
        Assert.Equal("user", ((NetworkCredential)proxy.Credentials!).UserName);
        Assert.Throws<InvalidOperationException>(() => ClientProxyUtility.CreateProxy(target, manual with { ProxyAddress = " " }));

        Assert.Null(ClientProxyUtility.CreateProxy(target, Direct));
        Assert.True(ClientProxyUtility.CreateWebSocketProxyFromResolvedSettings(ClientProxyUtility.ResolveEffectiveSettings(target, Direct))!.IsBypassed(target));
        Assert.Equal(new Uri("https://relay.example.test/ws"), ClientProxyUtility.NormalizeProxyLookupUri(target));
    }

    [Fact]
    public async Task PortalRegistersAndReadsTheCurrentKey()
    {
        var registered = new List<string>();
        await using var server = await LocalHttp.StartAsync(app =>
        {
            app.MapPost("/api/access/register", (AccessEmailRequest request) =>
            {
                lock (registered) registered.Add(request.Email);
                return Results.Json(new ClientRegistrationResponse(true, "sent", "Check your mail.", request.Email, "aldario://access-key?accessKey=k1", true, null));
            });
            app.MapGet("/api/access/current-key", (HttpRequest request) => request.Headers["X-AldaRio-AccessKey"] == "k1"
                ? Results.Json(new CurrentAccessKeyResponse(true, "ok", "a@b.test", "k1"))
                : Results.Json(new CurrentAccessKeyResponse(false, "Access key is not valid.", "", ""), statusCode: 401));
        });
        var portal = new ClientAccessPortalClient();
        var serverUrl = server.BaseUrl.Replace("http://", "ws://") + "/ws";
        var timeout = TimeSpan.FromSeconds(10);

        var registration = await portal.RegisterAsync(serverUrl, "a@b.test", Direct, CancellationToken.None).WaitAsync(timeout);
        Assert.Equal(("sent", "aldario://access-key?accessKey=k1"), (registration.Status, registration.ActionUrl));
        Assert.Equal(["a@b.test"], registered);
        Assert.Equal("a@b.test", (await portal.GetCurrentAccessKeyAsync(serverUrl, "k1", Direct, CancellationToken.None).WaitAsync(timeout)).Email);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => portal.GetCurrentAccessKeyAsync(serverUrl, "k2", Direct, CancellationToken.None).WaitAsync(timeout));
        Assert.Equal("Access key is not valid.", refused.Message);

        Assert.Equal("https://relay.example.test/subscription?email=a%2Bb%40c.test", portal.BuildSubscriptionUrl("https://relay.example.test/ws", "a+b@c.test"));
        Assert.Equal("https://relay.example.test:8443/subscription?email=x", portal.BuildSubscriptionUrl("wss://relay.example.test:8443/ws?x=1", "x"));
    }
}
