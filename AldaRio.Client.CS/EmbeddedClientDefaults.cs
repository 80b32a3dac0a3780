/*
 * Reads optional defaults, here only a server address, from aldario-client.defaults.json in the
 * given directory.
 */
using System.Text;
using AldaRio.Shared;

namespace AldaRio.Client.CS;

internal sealed class EmbeddedClientDefaults
{
    public string? ServerUrl { get; set; }

    public static EmbeddedClientDefaults Load(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, "aldario-client.defaults.json");
        if (!File.Exists(path))
        {
            return new EmbeddedClientDefaults();
        }

        // A missing file, unreadable text, malformed JSON or a JSON null each yield an empty
        // instance whose ServerUrl is null.
        try
        {
            var json = File.ReadAllText(path, Encoding.UTF8);
            return System.Text.Json.JsonSerializer.Deserialize<EmbeddedClientDefaults>(json, ProxyJsonContext.Options) ?? new EmbeddedClientDefaults();
        }
        catch
        {
            return new EmbeddedClientDefaults();
        }
    }
}
