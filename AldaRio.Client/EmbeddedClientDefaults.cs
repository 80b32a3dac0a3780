/*
 * Loads optional client defaults from a fixed-name JSON file in the given directory. A missing
 * file, a JSON null or any read or parse failure yields an instance whose properties are all null,
 * so callers never receive null.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using AldaRio.Shared;

namespace AldaRio.Client;

internal sealed class EmbeddedClientDefaults
{
    public string? ServerUrl { get; set; }
    public string? DefaultLanguage { get; set; }
    public string? WebsiteUrl { get; set; }
    public string? TermsOfServiceUrl { get; set; }

    public static EmbeddedClientDefaults Load(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, "aldario-client.defaults.json");
        if (!File.Exists(path))
        {
            return new EmbeddedClientDefaults();
        }

        try
        {
            // Deserialize returns null for a literal JSON null, which the ?? turns into empty
            // defaults.
            return JsonSerializer.Deserialize<EmbeddedClientDefaults>(
                       File.ReadAllText(path, Encoding.UTF8),
                       ProxyJsonContext.Options)
                   ?? new EmbeddedClientDefaults();
        }
        catch
        {
            return new EmbeddedClientDefaults();
        }
    }
}
