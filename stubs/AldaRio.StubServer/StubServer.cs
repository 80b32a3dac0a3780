// Stand-in for the AldaRio relay server (not the real one): hosting, access keys, portal/update HTTP API, admin calls.
//
// HTTP (base http://127.0.0.1:{port}):
//   POST /api/access/register {email}       -> ClientRegistrationResponse; the key comes back in ActionUrl as aldario://access-key?accessKey=...
//   POST /api/access/resend {email}         -> the same for an e-mail already registered
//   GET  /api/access/current-key            (header X-AldaRio-AccessKey) -> {success, message, email, accessKey}
//   POST /api/client-crash-report           -> ClientStartupCrashReportResponse (the report is read and acknowledged)
//   GET  /api/client/latest                 -> ClientLatestReleaseInfo {servedVersionId, servedVersion, downloadPath, serverVersion, downloadUrl, serviceEndpoints}
//   GET  /api/client/bootstrap              (header X-AldaRio-AccessKey) -> {success, message, clientVersionId, clientVersion}
//   GET  /api/client/package/{versionId}    (header X-AldaRio-AccessKey) -> zip from the packages folder
//   WS   /ws                                control channel (StubServer.Control.cs)
//   WS   /relay-core                        relay-core data channel (StubServer.RelayCore.cs)
//   any  /public/{publicHost}/{**path}      public HTTP endpoint by path; a request whose Host header is a saved public host works too (StubServer.Public.cs)
// Admin: POST /api/admin/node-control {nodeId, action, reason?} -> the node's NodeControlAck (an update targets the served version).
// Admin: POST /api/admin/relay-core {tunnelId, action} -> action "offer": {switched} (both sides on relay-core), "drop": {dropped} (relay sockets aborted).
// Public TCP endpoints listen on 127.0.0.1 at their public port.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AldaRio.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AldaRio.StubServer;

public sealed partial class StubServer : IAsyncDisposable
{
    public const string AccessKeyHeader = "X-AldaRio-AccessKey";
    public const string PresetEmail = "preset@stub.local";
    private const string ServerVersion = "stub-1.0.0";

    private readonly StubServerOptions _options;
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _keysByEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _emailsByKey = new(StringComparer.Ordinal);
    private readonly HashSet<string> _agreementAcceptedKeys = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<RelayDataPlaneStatusMessage> _relayStatuses = new();
    private readonly DateTimeOffset _agreementPublishedAtUtc = DateTimeOffset.UtcNow.AddDays(-1);
    private WebApplication? _app;

    private StubServer(StubServerOptions options)
    {
        _options = options;
        ServedVersionId = options.ServedVersionId ?? options.ServedVersion;
        ServedVersion = options.ServedVersion ?? options.ServedVersionId;
        foreach (var key in options.AccessKeys.Where(key => !string.IsNullOrWhiteSpace(key)))
        {
            _emailsByKey[key.Trim()] = PresetEmail;
            _keysByEmail.TryAdd(PresetEmail, key.Trim());
        }
    }

    public string BaseUrl { get; private set; } = string.Empty;

    public string WebSocketUrl => WebSocketUrlOf(BaseUrl, "/ws");

    private string? ServedVersionId { get; }

    private string? ServedVersion { get; }

    public IReadOnlyList<RelayDataPlaneStatusMessage> RelayStatuses => _relayStatuses.ToList();

    public static async Task<StubServer> StartAsync(StubServerOptions? options = null, CancellationToken cancellationToken = default)
    {
        var server = new StubServer(options ?? new StubServerOptions());
        await server.StartCoreAsync(cancellationToken);
        return server;
    }

    private async Task StartCoreAsync(CancellationToken cancellationToken)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(_options.Urls);
        builder.Logging.ClearProviders();
        if (_options.ConsoleMode)
        {
            builder.Logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Information).AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        }
        else
        {
            builder.Services.AddSingleton<IHostLifetime, InProcessLifetime>();
        }

        var app = builder.Build();
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        app.Use(async (context, next) =>
        {
            if (!await TryServePublicHttpByHostAsync(context))
            {
                await next(context);
            }
        });

        app.Map("/ws", HandleControlSocketAsync);
        app.Map("/relay-core", HandleRelayCoreSocketAsync);
        app.Map("/public/{publicHost}/{**path}", ServePublicHttpByPathAsync);
        app.MapPost("/api/access/register", (Delegate)((HttpContext context) => HandleAccessEmailAsync(context, resend: false)));
        app.MapPost("/api/access/resend", (Delegate)((HttpContext context) => HandleAccessEmailAsync(context, resend: true)));
        app.MapGet("/api/access/current-key", (Delegate)HandleCurrentKey);
        app.MapPost("/api/client-crash-report", (Delegate)HandleCrashReportAsync);
        app.MapGet("/api/client/latest", (HttpContext context) => Json(BuildLatestRelease(BaseUrlOf(context))));
        app.MapGet("/api/client/bootstrap", (Delegate)HandleBootstrap);
        app.MapGet("/api/client/package/{versionId}", (Delegate)HandlePackageDownload);
        app.MapPost("/api/admin/node-control", (Delegate)HandleAdminNodeControlAsync);
        app.MapPost("/api/admin/relay-core", (Delegate)HandleAdminRelayCoreAsync);

        await app.StartAsync(cancellationToken);
        _app = app;
        var address = app.Urls.First();
        BaseUrl = address.Replace("://[::]", "://127.0.0.1", StringComparison.Ordinal).Replace("://0.0.0.0", "://127.0.0.1", StringComparison.Ordinal).TrimEnd('/');
    }

    /// <summary>Completes when the host stops (Ctrl+C / SIGTERM in console mode).</summary>
    public Task WaitForShutdownAsync() => _app!.WaitForShutdownAsync();

    /// <summary>Issues (or returns the existing) access key for an e-mail, as the portal's register call does.</summary>
    public string IssueAccessKey(string email)
    {
        lock (_gate)
        {
            if (_keysByEmail.TryGetValue(email.Trim(), out var existing))
            {
                return existing;
            }

            var key = "AR-" + RandomNumberGenerator.GetHexString(32);
            _keysByEmail[email.Trim()] = key;
            _emailsByKey[key] = email.Trim();
            return key;
        }
    }

    private string? FindEmailForKey(string? accessKey)
    {
        if (string.IsNullOrWhiteSpace(accessKey))
        {
            return null;
        }

        lock (_gate)
        {
            return _emailsByKey.TryGetValue(accessKey.Trim(), out var email) ? email : null;
        }
    }

    // Copied from AldaRio.Client/AccessControlHelpers.cs (ComputeAccessKeyId).
    internal static string ComputeAccessKeyId(string accessKey)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(accessKey.Trim()));
        return Convert.ToHexString(bytes);
    }

    private static IResult Json(object value, int statusCode = 200) => Results.Json(value, ProxyJsonContext.Options, statusCode: statusCode);

    private static string BaseUrlOf(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

    private static string WebSocketUrlOf(string baseUrl, string path) => "ws" + baseUrl[4..] + path;

    private async Task<IResult> HandleAccessEmailAsync(HttpContext context, bool resend)
    {
        StubAccessEmailRequest? request = null;
        try
        {
            request = await JsonSerializer.DeserializeAsync<StubAccessEmailRequest>(context.Request.Body, ProxyJsonContext.Options, context.RequestAborted);
        }
        catch (JsonException)
        {
        }

        var email = request?.Email?.Trim() ?? string.Empty;
        if (email.Length < 3 || !email.Contains('@') || email.StartsWith('@') || email.EndsWith('@'))
        {
            return Json(new StubRegistrationResponse(false, "invalid_email", "Enter a valid e-mail address.", email, null, false, null), 400);
        }

        bool known;
        lock (_gate)
        {
            known = _keysByEmail.ContainsKey(email);
        }

        if (!resend && known)
        {
            return Json(new StubRegistrationResponse(false, "already_registered", "This e-mail is already registered. Use resend to get the access key again.", email, null, true, null), 409);
        }

        if (resend && !known)
        {
            return Json(new StubRegistrationResponse(false, "not_registered", "This e-mail is not registered yet.", email, null, false, null), 404);
        }

        var key = IssueAccessKey(email);
        return Json(new StubRegistrationResponse(
            true,
            resend ? "resent" : "registered",
            resend ? "The access key was sent again." : "The access key was issued.",
            email,
            AccessKeyDeepLink.BuildUri(key),
            true,
            null));
    }

    private IResult HandleCurrentKey(HttpContext context)
    {
        var key = context.Request.Headers[AccessKeyHeader].ToString().Trim();
        var email = FindEmailForKey(key);
        return email is null
            ? Json(new StubCurrentKeyResponse(false, "The access key is not recognized.", string.Empty, string.Empty), 401)
            : Json(new StubCurrentKeyResponse(true, "The access key is valid.", email, key));
    }

    private async Task<IResult> HandleCrashReportAsync(HttpContext context)
    {
        ClientStartupCrashReportRequest? report = null;
        try
        {
            report = await JsonSerializer.DeserializeAsync<ClientStartupCrashReportRequest>(context.Request.Body, ProxyJsonContext.Options, context.RequestAborted);
        }
        catch (JsonException)
        {
        }

        return report is null
            ? Json(new ClientStartupCrashReportResponse(false, false, "The crash report could not be read."), 400)
            : Json(new ClientStartupCrashReportResponse(true, false, $"Report {report.ReportKind} for version {report.Version} received."));
    }

    private string? ClientDownloadPath => string.IsNullOrWhiteSpace(ServedVersionId) ? null : $"/api/client/package/{Uri.EscapeDataString(ServedVersionId)}";

    private StubLatestReleaseInfo BuildLatestRelease(string baseUrl)
    {
        var path = ClientDownloadPath;
        return new StubLatestReleaseInfo(
            ServedVersionId ?? string.Empty,
            ServedVersion ?? string.Empty,
            path ?? string.Empty,
            ServerVersion,
            path is null ? null : baseUrl + path,
            BuildServiceEndpoints(baseUrl));
    }

    private IResult HandleBootstrap(HttpContext context)
    {
        if (FindEmailForKey(context.Request.Headers[AccessKeyHeader]) is null)
        {
            return Json(new StubBootstrapResponse(false, "The access key is not recognized.", string.Empty, string.Empty), 401);
        }

        return Json(new StubBootstrapResponse(
            true,
            ServedVersionId is null ? "No client package is selected." : "Client package is selected.",
            ServedVersionId ?? string.Empty,
            ServedVersion ?? string.Empty));
    }

    private IResult HandlePackageDownload(HttpContext context, string versionId)
    {
        if (FindEmailForKey(context.Request.Headers[AccessKeyHeader]) is null)
        {
            return Results.Text("The access key is not recognized.", statusCode: 401);
        }

        if (string.IsNullOrWhiteSpace(_options.PackagesDirectory)
            || versionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || versionId is "." or "..")
        {
            return Results.NotFound();
        }

        var zipPath = Path.Combine(_options.PackagesDirectory, versionId + ".zip");
        if (File.Exists(zipPath))
        {
            return Results.File(zipPath, "application/zip", Path.GetFileName(zipPath));
        }

        var folder = Path.Combine(_options.PackagesDirectory, versionId);
        if (!Directory.Exists(folder))
        {
            return Results.NotFound();
        }

        var buffer = new MemoryStream();
        ZipFile.CreateFromDirectory(folder, buffer);
        return Results.File(buffer.ToArray(), "application/zip", versionId + ".zip");
    }

    private async Task<IResult> HandleAdminNodeControlAsync(HttpContext context)
    {
        var request = await JsonSerializer.DeserializeAsync<StubNodeControlRequest>(context.Request.Body, ProxyJsonContext.Options, context.RequestAborted)
            ?? throw new BadHttpRequestException("A node-control request body is required.");
        try
        {
            var update = request.Action == NodeControlAction.Update;
            return Json(await SendNodeControlAsync(request.NodeId, new NodeControlCommandMessage(
                request.Action,
                request.Reason ?? "Requested by the stand-in admin call.",
                TargetVersionId: update ? ServedVersionId : null,
                TargetVersion: update ? ServedVersion : null,
                DownloadPath: update ? ClientDownloadPath : null)));
        }
        catch (InvalidOperationException ex)
        {
            return Json(new { error = ex.Message }, 404);
        }
        catch (TimeoutException)
        {
            return Json(new { error = "The node did not acknowledge the command in time." }, 504);
        }
    }

    private async Task<IResult> HandleAdminRelayCoreAsync(HttpContext context)
    {
        var request = await JsonSerializer.DeserializeAsync<StubRelayCoreRequest>(context.Request.Body, ProxyJsonContext.Options, context.RequestAborted)
            ?? throw new BadHttpRequestException("A relay-core request body is required.");
        lock (_gate)
        {
            if (!_tunnels.ContainsKey(request.TunnelId))
            {
                return Json(new { error = $"Tunnel {request.TunnelId} is not open on this server." }, 404);
            }
        }

        return request.Action switch
        {
            "offer" => Json(new { switched = await OfferRelayCoreAsync(request.TunnelId) }),
            "drop" => Json(new { dropped = DropRelaySockets(request.TunnelId) }),
            _ => Json(new { error = $"Unknown action '{request.Action}' (offer or drop)." }, 400)
        };
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var listener in _publicTcpListeners.Values)
        {
            listener.Dispose();
        }

        List<StubNodeConnection> connections;
        lock (_gate)
        {
            connections = _connections.ToList();
        }

        connections.ForEach(connection => connection.Abort());
        DropRelaySockets();

        if (_app is not null)
        {
            try
            {
                await _app.StopAsync(TimeSpan.FromSeconds(2));
            }
            catch
            {
            }

            await _app.DisposeAsync();
        }
    }
}

/// <summary>
/// Replaces the host's default console lifetime, which hooks Ctrl+C and SIGTERM to stop the
/// application. Both methods here return at once and register nothing, so outside console mode a
/// signal does not stop the host; it stops through calls such as the StopAsync in DisposeAsync.
/// </summary>
internal sealed class InProcessLifetime : IHostLifetime
{
    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

public sealed record StubAccessEmailRequest(string? Email);

public sealed record StubRegistrationResponse(bool Success, string Status, string Message, string? Email, string? ActionUrl, bool CanResend, DateTimeOffset? ExpiresAtUtc);

public sealed record StubCurrentKeyResponse(bool Success, string Message, string Email, string AccessKey);

public sealed record StubLatestReleaseInfo(
    string ServedVersionId,
    string ServedVersion,
    string DownloadPath,
    string ServerVersion,
    string? DownloadUrl = null,
    ClientServiceEndpoints? ServiceEndpoints = null);

public sealed record StubBootstrapResponse(bool Success, string Message, string ClientVersionId, string ClientVersion);

public sealed record StubNodeControlRequest(string NodeId, NodeControlAction Action, string? Reason = null);

public sealed record StubRelayCoreRequest(Guid TunnelId, string Action);
