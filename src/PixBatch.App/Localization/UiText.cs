/*
 * Resolves a language preference to one supported locale code, loads that locale's JSON string
 * table on top of the English table, and sets the process cultures to match. UiLocales.Resolve
 * chooses the code through Match and MatchChinese, UiText.Initialize loads tables and applies
 * cultures, and T, Tf and FormatDescription read the tables it built. Until Initialize runs, both
 * tables are empty and T returns each key unchanged.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Markup;

namespace PixBatch.App;

/// <summary>Runtime switch to the app language; strings come from Localization/i18n/{locale}.json.</summary>
public static class UiLocales
{
    /// <summary>
    /// Preference value meaning "use the OS UI culture"; compared case-insensitively.
    /// </summary>
    public const string Auto = "auto";
    /// <summary>
    /// English is both the last-resort locale and the table always loaded for fallback.
    /// </summary>
    public const string Default = "en";

    /// <summary>Settings combo options, labeled in the current UI language.</summary>
    public static IReadOnlyList<Option> Options =>
    [
        new(Auto, UiText.T("settings.language_auto")),
        new("en", UiText.T("settings.language_en")),
        new("zh-Hans", UiText.T("settings.language_zh_hans")),
        new("es", UiText.T("settings.language_es")),
        new("ar", UiText.T("settings.language_ar")),
        new("hi", UiText.T("settings.language_hi")),
        new("ru", UiText.T("settings.language_ru")),
        new("fr", UiText.T("settings.language_fr")),
        new("pt", UiText.T("settings.language_pt")),
        new("de", UiText.T("settings.language_de")),
        new("ja", UiText.T("settings.language_ja")),
        new("id", UiText.T("settings.language_id"))
    ];

    /// <summary>Maps saved preference ("auto" or a culture) to a supported locale; else OS language; else English.</summary>
    public static string Resolve(string? preference)
    {
        // An explicit preference wins only if Match maps it to a supported code; an unsupported
        // culture falls through to the OS language instead of failing.
        if (!string.IsNullOrWhiteSpace(preference) &&
            !preference.Equals(Auto, StringComparison.OrdinalIgnoreCase) &&
            Match(preference) is { } resolved)
        {
            return resolved;
        }

        CultureInfo culture = CultureInfo.CurrentUICulture;
        // Tries the full OS culture name, then its two-letter language, then the Chinese rule,
        // then English. The "zh" guard matters: for zh-TW, Match returns null, and passing bare
        // "zh" to Match would yield zh-Hans, so Traditional Chinese would wrongly get Simplified
        // text; with the guard zh-TW ends at "en".
        return Match(culture.Name) ?? (culture.TwoLetterISOLanguageName == "zh" ? null : Match(culture.TwoLetterISOLanguageName)) ??
            MatchChinese(culture) ?? Default;
    }

    /// <summary>Culture for this <see cref="UiText.Locale"/>, applied to numbers and dates.</summary>
    public static CultureInfo Culture(string locale) => locale switch
    {
        "zh-Hans" => CultureInfo.GetCultureInfo("zh-CN"),
        "ar" => CultureInfo.GetCultureInfo("ar"),
        "pt" => CultureInfo.GetCultureInfo("pt"),
        _ => CultureInfo.GetCultureInfo(locale),
    };

    /// <summary>
    /// Returns zh-Hans for any Chinese culture except Traditional ones (a name containing Hant, or
    /// zh-TW, zh-HK, zh-MO), which return null.
    /// </summary>
    private static string? MatchChinese(CultureInfo culture)
    {
        if (!culture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string name = culture.Name;
        return (name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
            || name.Equals("zh-TW", StringComparison.OrdinalIgnoreCase)
            || name.Equals("zh-HK", StringComparison.OrdinalIgnoreCase)
            || name.Equals("zh-MO", StringComparison.OrdinalIgnoreCase))
            ? null
            : "zh-Hans";
    }

    /// <summary>
    /// First an exact case-insensitive match against Supported, then a match on the language part
    /// alone; e.g. "fr-CA" has no exact match, yields "fr", and returns "fr".
    /// </summary>
    private static string? Match(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        foreach (string code in Supported)
        {
            if (value.Equals(code, StringComparison.OrdinalIgnoreCase))
            {
                return code;
            }
        }

        // A separator at index 0 is ignored, so the whole value is treated as the language.
        int separator = value.IndexOf('-');
        string language = separator > 0 ? value[..separator] : value;
        // Chinese is never matched by language alone, because script and region decide between
        // zh-Hans and no match.
        if (language.Equals("zh", StringComparison.OrdinalIgnoreCase))
        {
            return MatchChinese(CultureInfo.GetCultureInfo(value));
        }

        foreach (string code in Supported)
        {
            if (code.Equals(language, StringComparison.OrdinalIgnoreCase))
            {
                return code;
            }
        }

        return null;
    }

    public static readonly string[] Supported =
        ["en", "zh-Hans", "es", "ar", "hi", "ru", "fr", "pt", "de", "ja", "id"];

    public sealed record Option(string Code, string Label);
}

/// <summary>Localized UI strings; default locale is English.</summary>
public static class UiText
{
    private static readonly JsonSerializerOptions JsonOptions =
        new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// Active table; an entry missing from the locale file is filled from _english by Merge.
    /// </summary>
    private static Dictionary<string, string> _current = new(StringComparer.Ordinal);
    private static Dictionary<string, string> _english = new(StringComparer.Ordinal);

    public static string Locale { get; private set; } = UiLocales.Default;

    /// <summary>
    /// Arabic is the only right-to-left locale.
    /// </summary>
    public static bool IsRtl =>
        Locale.Equals("ar", StringComparison.OrdinalIgnoreCase);

    public static FlowDirection Flow => IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Loads the chosen locale and the English table used for fallback.</summary>
    public static void Initialize(string? preference)
    {
        Locale = UiLocales.Resolve(preference);
        _english = Load(UiLocales.Default);
        // For English both fields reference the same dictionary; otherwise locale values override
        // English ones.
        _current = Locale.Equals(UiLocales.Default, StringComparison.OrdinalIgnoreCase)
            ? _english
            : Merge(Load(Locale), fallback: _english);

        CultureInfo culture = UiLocales.Culture(Locale);
        // Sets both the defaults for threads created later and the cultures of the calling thread.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
    }

    public static string T(string key)
    {
        // Empty strings count as missing, falling back to English and then to the key itself, so a
        // lookup never returns an empty string or null.
        if (_current.TryGetValue(key, out string? value) && value.Length > 0)
        {
            return value;
        }

        if (_english.TryGetValue(key, out value) && value.Length > 0)
        {
            return value;
        }

        return key;
    }

    /// <summary>
    /// Formats with CurrentUICulture, which Initialize set to the locale's culture.
    /// </summary>
    public static string Tf(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentUICulture, T(key), args);

    public static string FormatDescription(string key, string fallback)
    {
        string text = T("format." + key);
        // T echoes the key when neither table has it, so a result still starting with "format."
        // means untranslated; e.g. an absent "format.png" returns the fallback.
        return text.StartsWith("format.", StringComparison.Ordinal) ? fallback : text;
    }

    private static Dictionary<string, string> Merge(
        Dictionary<string, string> primary,
        Dictionary<string, string> fallback)
    {
        // Starts from a copy of the fallback, so the caller's English dictionary is not modified.
        var merged = new Dictionary<string, string>(fallback, StringComparer.Ordinal);
        foreach ((string key, string value) in primary)
        {
            if (!string.IsNullOrEmpty(value))
            {
                merged[key] = value;
            }
        }

        return merged;
    }

    private static Dictionary<string, string> Load(string locale)
    {
        // Reads from the application base directory, not the working directory.
        string path = Path.Combine(AppContext.BaseDirectory, "Localization", "i18n", locale + ".json");
        if (!File.Exists(path))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        try
        {
            Dictionary<string, string>? values =
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), JsonOptions);
            // A file holding JSON null gives an empty table rather than null.
            return values is null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(values, StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
