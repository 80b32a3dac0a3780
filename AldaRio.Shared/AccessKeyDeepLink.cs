using System.Text;

namespace AldaRio.Shared;

public sealed record AccessKeyDeepLinkPayload(string AccessKey, string SourceUri);

public static class AccessKeyDeepLink
{
    public const string Scheme = "aldario";
    public const string Host = "access-key";
    private const string AccessKeyParameter = "accessKey";

    public static string BuildUri(string accessKey)
    {
        var escapedKey = Uri.EscapeDataString(accessKey.Trim());
        return new StringBuilder()
            .Append(Scheme)
            .Append("://")
            .Append(Host)
            .Append('?')
            .Append(AccessKeyParameter)
            .Append('=')
            .Append(escapedKey)
            .ToString();
    }

    public static bool TryParse(string? rawValue, out AccessKeyDeepLinkPayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        var trimmedValue = rawValue.Trim().Trim('"');
        if (!Uri.TryCreate(trimmedValue, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var queryValues = ParseQuery(uri.Query);
        if (!queryValues.TryGetValue(AccessKeyParameter, out var accessKey) || string.IsNullOrWhiteSpace(accessKey))
        {
            return false;
        }

        // SourceUri keeps the trimmed input text as given, not the normalized Uri form.
        payload = new AccessKeyDeepLinkPayload(accessKey.Trim(), trimmedValue);
        return true;
    }

    private static Dictionary<string, string> ParseQuery(string? rawQuery)
    {
        // Keys match regardless of case, so "ACCESSKEY=x" is also found.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(rawQuery))
        {
            return values;
        }

        // Uri.Query includes the leading '?', which is dropped before splitting.
        var sanitized = rawQuery[0] == '?' ? rawQuery[1..] : rawQuery;
        foreach (var segment in sanitized.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separatorIndex = segment.IndexOf('=');
            // Segments with no '=' or an empty name (such as "=x") are skipped.
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = Uri.UnescapeDataString(segment[..separatorIndex]);
            var value = Uri.UnescapeDataString(segment[(separatorIndex + 1)..]);
            // If a key repeats, the later segment overwrites the earlier one.
            values[key] = value;
        }

        return values;
    }
}
