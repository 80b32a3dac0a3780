using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace AldaRio.Tests.Support;

// The settings pointer and the UI language are process-wide: tests that switch them run with nothing beside them.
[CollectionDefinition(Name, DisableParallelization = true)]
public class SupportProfile
{
    /// <summary>
    /// Name used by [Collection] on tests that change process-wide state.
    /// </summary>
    public const string Name = "Support profile";
}

// A throw-away HTTP listener on 127.0.0.1 and a port the OS picks, for the client's HTTP calls.
internal sealed class LocalHttp : IAsyncDisposable
{
    private readonly WebApplication _app;

    private LocalHttp(WebApplication app, string baseUrl)
    {
        _app = app;
        BaseUrl = baseUrl;
    }

    public string BaseUrl { get; }

    /// <summary>
    /// `map` runs before start, because routes must be added before the app starts.
    /// </summary>
    public static async Task<LocalHttp> StartAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        map(app);
        await app.StartAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // The trailing slash is trimmed so callers can append paths that start with "/".
        return new LocalHttp(app, app.Urls.First().TrimEnd('/'));
    }

    public async ValueTask DisposeAsync()
    {
        // The app is stopped before it is disposed.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
