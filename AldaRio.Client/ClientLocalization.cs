/*
 * Translates English source strings into the current UI language, English or Russian, using
 * resources keyed by the English text, and maps Russian text back to that key. SetLanguage sets
 * the static language and culture that Translate and Format read, along with the process culture
 * defaults. In English mode Translate returns the source without a resource lookup. The remaining
 * helpers turn route, transport, proxy mode, session state and update trigger values into display
 * labels.
 */
using System.Resources;
using AldaRio.Shared;

namespace AldaRio.Client;

internal static class ClientLocalization
{
    private static readonly ResourceManager ResourceManager = new(
        "AldaRio.Client.Localization.ClientStrings",
        typeof(ClientLocalization).Assembly);
    /// <summary>
    /// Built from the ru-RU resources on first use by ResolveSourceText.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> ReverseRuTranslations = new(BuildReverseRuTranslations);

    private static string _currentLanguage = "en";
    private static System.Globalization.CultureInfo _currentCulture = System.Globalization.CultureInfo.GetCultureInfo("en");

    public static string CurrentLanguage => _currentLanguage;
    public static System.Globalization.CultureInfo CurrentCulture => _currentCulture;

    /// <summary>
    /// Anything but "ru" in any case, including null, is treated as English.
    /// </summary>
    public static string NormalizeLanguage(string? value)
    {
        return string.Equals(value, "ru", StringComparison.OrdinalIgnoreCase)
            ? "ru"
            : "en";
    }

    public static void SetLanguage(string? value)
    {
        _currentLanguage = NormalizeLanguage(value);
        _currentCulture = System.Globalization.CultureInfo.GetCultureInfo(
            _currentLanguage == "ru" ? "ru-RU" : "en-US");
        // Setting both the current and the default thread cultures makes formatting and resource
        // lookup follow the language on this thread and on threads that have not set their own.
        System.Globalization.CultureInfo.CurrentUICulture = _currentCulture;
        System.Globalization.CultureInfo.CurrentCulture = _currentCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = _currentCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = _currentCulture;
    }

    public static string Translate(string source)
    {
        // Null gives an empty string; empty stays empty.
        if (string.IsNullOrEmpty(source))
            return source ?? string.Empty;

        if (string.Equals(_currentLanguage, "en", StringComparison.OrdinalIgnoreCase))
            return source;

        // A key missing from the resources falls back to the English source.
        return ResourceManager.GetString(source, _currentCulture) ?? source;
    }

    public static string Format(string source, params object[] args)
    {
        // The format string is translated first, so a translation must keep the same placeholders
        // as the English text.
        return string.Format(_currentCulture, Translate(source), args);
    }

    /// <summary>
    /// If the trimmed value is a known Russian translation, returns its English key; other text,
    /// English included, comes back unchanged and untrimmed. This lets a control already showing
    /// Russian be retranslated after a language switch.
    /// </summary>
    public static string ResolveSourceText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return value ?? string.Empty;

        var trimmed = value.Trim();
        return ReverseRuTranslations.Value.TryGetValue(trimmed, out var english)
            ? english
            : value;
    }

    public static string FormatRouteHelp(bool isPublishMode, string transportLabel)
    {
        // Russian sentences are built inline here; the English branch runs only outside Russian
        // mode, where Format leaves the text untranslated.
        return _currentLanguage == "ru"
            ? string.Format(
                _currentCulture,
                isPublishMode
                    ? "Публикация локальной цели: этот клиент может достичь реального сервиса {0} и публикует его для других узлов по ключу маршрута."
                    : "Прослушивание локального порта: этот клиент открывает локальную точку входа {0} для приложений и пересылает трафик на опубликованный ключ маршрута.",
                transportLabel)
            : Format(
                isPublishMode
                    ? "Publish local target: this client can reach the real {0} service and exposes it to other nodes by Route key."
                    : "Listen local port: this client opens a local {0} entrypoint for apps and forwards traffic to the published Route key.",
                transportLabel);
    }

    public static string TranslateRouteKind(RouteKind kind)
    {
        return kind == RouteKind.Publish
            ? Translate("Publish local target")
            : Translate("Listen local port");
    }

    /// <summary>
    /// Only "Listen" in any case maps to the listen label; anything else, null included, shows as
    /// publish.
    /// </summary>
    public static string TranslateRouteKindName(string? kind)
    {
        return string.Equals(kind, nameof(RouteKind.Listen), StringComparison.OrdinalIgnoreCase)
            ? Translate("Listen local port")
            : Translate("Publish local target");
    }

    /// <summary>
    /// Transport labels are not translated, and anything but UDP shows as TCP.
    /// </summary>
    public static string TranslateTransport(TransportKind transport)
    {
        return transport == TransportKind.Udp ? "UDP" : "TCP";
    }

    public static string TranslateTransportName(string? transport)
    {
        return string.Equals(transport, nameof(TransportKind.Udp), StringComparison.OrdinalIgnoreCase)
            ? "UDP"
            : "TCP";
    }

    public static string TranslateTargetProxyMode(RouteTargetProxyMode mode)
    {
        // Any value besides the three named modes shows as "Current settings".
        return mode switch
        {
            RouteTargetProxyMode.Direct => Translate("Direct"),
            RouteTargetProxyMode.System => Translate("System"),
            RouteTargetProxyMode.Manual => Translate("Manual profile"),
            _ => Translate("Current settings"),
        };
    }

    public static string TranslateSessionState(string? state)
    {
        if (string.IsNullOrWhiteSpace(state))
            return string.Empty;

        // States match after trimming and lowercasing; an unknown state is returned as given.
        return state.Trim().ToLowerInvariant() switch
        {
            "opening" => Translate("Opening"),
            "queued" => Translate("Queued"),
            "active" => Translate("Active"),
            "closing" => Translate("Closing"),
            "rejected" => Translate("Rejected"),
            _ => state,
        };
    }

    /// <summary>
    /// A blank trigger shows as "Update"; "auto" and "auto-idle" share one label, as do both
    /// rollback spellings.
    /// </summary>
    public static string TranslateUpdateTrigger(string? trigger)
    {
        if (string.IsNullOrWhiteSpace(trigger))
            return Translate("Update");

        return trigger.Trim().ToLowerInvariant() switch
        {
            "manual" => Translate("Manual"),
            "auto" => Translate("Automatic"),
            "auto-idle" => Translate("Automatic"),
            "manualrollback" => Translate("Manual rollback"),
            "manual-rollback" => Translate("Manual rollback"),
            "update" => Translate("Update"),
            _ => trigger,
        };
    }

    private static Dictionary<string, string> BuildReverseRuTranslations()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var culture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        // With tryParents the lookup can fall back to parent cultures; the table stays empty only
        // when no set is found.
        var resourceSet = ResourceManager.GetResourceSet(culture, createIfNotExists: true, tryParents: true);
        if (resourceSet is null)
            return result;

        foreach (System.Collections.DictionaryEntry entry in resourceSet)
        {
            if (entry.Key is not string english || entry.Value is not string russian)
                continue;

            var trimmedRussian = russian.Trim();
            if (string.IsNullOrWhiteSpace(trimmedRussian))
                continue;

            // When two English keys share the same Russian text, the first one enumerated keeps
            // it.
            if (!result.ContainsKey(trimmedRussian))
                result[trimmedRussian] = english;
        }

        return result;
    }
}
