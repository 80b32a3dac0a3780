/*
 * Holds one shared JsonSerializerOptions instance, so every payload serialized with it uses the
 * same camelCase, compact format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AldaRio.Shared;

public sealed class ProxyJsonContext
{
    /// <summary>
    /// Enums are written as camelCase strings, integer enum values are still accepted, and
    /// indentation is off to keep output compact.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(
                namingPolicy: JsonNamingPolicy.CamelCase,
                allowIntegerValues: true)
        },
        WriteIndented = false
    };
}
