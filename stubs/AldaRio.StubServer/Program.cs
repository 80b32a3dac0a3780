// Stand-in for the AldaRio relay server (not the real one): command-line start of the in-memory stub.
namespace AldaRio.StubServer;

internal static class Program
{
    // dotnet run --project stubs/AldaRio.StubServer -- --urls http://127.0.0.1:5080
    //   [--access-key K]... [--agreement-revision R] [--packages DIR] [--served-version V] [--served-version-id ID]
    private static async Task<int> Main(string[] args)
    {
        var options = new StubServerOptions { Urls = "http://127.0.0.1:5080", ConsoleMode = true };
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"Missing value for {args[i]}.");
            switch (args[i])
            {
                case "--urls": options.Urls = Next(); break;
                case "--access-key": options.AccessKeys.Add(Next()); break;
                case "--agreement-revision": options.AgreementRevision = Next(); break;
                case "--packages": options.PackagesDirectory = Next(); break;
                case "--served-version": options.ServedVersion = Next(); break;
                case "--served-version-id": options.ServedVersionId = Next(); break;
                default:
                    Console.Error.WriteLine($"Unknown argument '{args[i]}'.");
                    return 2;
            }
        }

        await using var server = await StubServer.StartAsync(options);
        Console.WriteLine($"AldaRio stand-in server listening on {server.BaseUrl} (control WebSocket {server.WebSocketUrl}).");
        await server.WaitForShutdownAsync();
        return 0;
    }
}
