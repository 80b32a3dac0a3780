// Stand-in for the AldaRio relay server (not the real one): start options of the in-memory stub.
namespace AldaRio.StubServer;

public sealed class StubServerOptions
{
    /// <summary>Addresses to bind; tests keep the default (127.0.0.1, a free port).</summary>
    public string Urls { get; set; } = "http://127.0.0.1:0";

    /// <summary>Access keys valid from the start (owner e-mail preset@stub.local).</summary>
    public List<string> AccessKeys { get; } = [];

    /// <summary>Terms revision every access key must accept (prompted once per key); null = none.</summary>
    public string? AgreementRevision { get; set; }

    /// <summary>Folder with client packages: {versionId}.zip, or a folder {versionId}/ zipped on request.</summary>
    public string? PackagesDirectory { get; set; }

    public string? ServedVersionId { get; set; }

    public string? ServedVersion { get; set; }

    /// <summary>Command-line mode: log to the console and stop on Ctrl+C / SIGTERM (in-process tests leave it off).</summary>
    public bool ConsoleMode { get; set; }
}
