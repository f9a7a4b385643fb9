/*
 * Holds the fixed table of speech-recognition tags and the language names shown for them, and
 * answers lookups against it. Each entry pairs one speech tag with a display name and a picker
 * label, and several tags may share one display name. Two views are derived from the table: a
 * lowercase-keyed index for tag lookups and a sorted list of distinct display names. Tag lookups
 * ignore case and surrounding spaces. Name lookups also accept a few alternate spellings.
 */
using System.Linq;

namespace BellaLio.App.Helpers;

/// <summary>Languages BellaLio offers for speech (STT) and assistant replies (bridge).</summary>
public static class AppSupportedLanguages
{
    /// <summary>
    /// Static initializers run in textual order, so this table must stay above the fields derived
    /// from it, or they would read null. Each tag must be unique ignoring case, because the index
    /// below throws on a duplicate key during type initialization.
    /// </summary>
    public static readonly IReadOnlyList<AppLanguageSpec> Entries = new[]
    {
        new AppLanguageSpec("English", "en-US", "English (US)"),
        new AppLanguageSpec("English", "en-GB", "English (UK)"),
        new AppLanguageSpec("English", "en-IN", "English (India)"),
        new AppLanguageSpec("English", "en-AU", "English (Australia)"),
        new AppLanguageSpec("English", "en-CA", "English (Canada)"),
        new AppLanguageSpec("English", "en-NZ", "English (New Zealand)"),
        new AppLanguageSpec("English", "en-PH", "English (Philippines)"),
        new AppLanguageSpec("English", "en-SG", "English (Singapore)"),
        new AppLanguageSpec("Hindi", "hi-IN", "Hindi"),
        new AppLanguageSpec("Bengali", "bn-IN", "Bengali"),
        new AppLanguageSpec("Telugu", "te-IN", "Telugu"),
        new AppLanguageSpec("Marathi", "mr-IN", "Marathi"),
        new AppLanguageSpec("Tamil", "ta-IN", "Tamil"),
        new AppLanguageSpec("Urdu", "ur-IN", "Urdu"),
        new AppLanguageSpec("Gujarati", "gu-IN", "Gujarati"),
        new AppLanguageSpec("Kannada", "kn-IN", "Kannada"),
        new AppLanguageSpec("Malayalam", "ml-IN", "Malayalam"),
        new AppLanguageSpec("Punjabi", "pa-IN", "Punjabi"),
        new AppLanguageSpec("Assamese", "as-IN", "Assamese"),
        new AppLanguageSpec("Odia", "or-IN", "Odia"),
        new AppLanguageSpec("Nepali", "ne-NP", "Nepali"),
        new AppLanguageSpec("Sinhala", "si-LK", "Sinhala"),
        new AppLanguageSpec("Spanish", "es-ES", "Spanish (Spain)"),
        new AppLanguageSpec("Spanish", "es-US", "Spanish (US)"),
        new AppLanguageSpec("Spanish", "es-MX", "Spanish (Mexico)"),
        new AppLanguageSpec("French", "fr-FR", "French (France)"),
        new AppLanguageSpec("French", "fr-CA", "French (Canada)"),
        new AppLanguageSpec("German", "de-DE", "German"),
        new AppLanguageSpec("Italian", "it-IT", "Italian"),
        new AppLanguageSpec("Portuguese", "pt-BR", "Portuguese (Brazil)"),
        new AppLanguageSpec("Portuguese", "pt-PT", "Portuguese (Portugal)"),
        new AppLanguageSpec("Dutch", "nl-NL", "Dutch"),
        new AppLanguageSpec("Russian", "ru-RU", "Russian"),
        new AppLanguageSpec("Polish", "pl-PL", "Polish"),
        new AppLanguageSpec("Ukrainian", "uk-UA", "Ukrainian"),
        new AppLanguageSpec("Czech", "cs-CZ", "Czech"),
        new AppLanguageSpec("Slovak", "sk-SK", "Slovak"),
        new AppLanguageSpec("Romanian", "ro-RO", "Romanian"),
        new AppLanguageSpec("Hungarian", "hu-HU", "Hungarian"),
        new AppLanguageSpec("Greek", "el-GR", "Greek"),
        new AppLanguageSpec("Bulgarian", "bg-BG", "Bulgarian"),
        new AppLanguageSpec("Croatian", "hr-HR", "Croatian"),
        new AppLanguageSpec("Serbian", "sr-RS", "Serbian"),
        new AppLanguageSpec("Slovenian", "sl-SI", "Slovenian"),
        new AppLanguageSpec("Swedish", "sv-SE", "Swedish"),
        new AppLanguageSpec("Danish", "da-DK", "Danish"),
        new AppLanguageSpec("Norwegian", "nb-NO", "Norwegian"),
        new AppLanguageSpec("Finnish", "fi-FI", "Finnish"),
        new AppLanguageSpec("Icelandic", "is-IS", "Icelandic"),
        new AppLanguageSpec("Lithuanian", "lt-LT", "Lithuanian"),
        new AppLanguageSpec("Latvian", "lv-LV", "Latvian"),
        new AppLanguageSpec("Estonian", "et-EE", "Estonian"),
        new AppLanguageSpec("Belarusian", "be-BY", "Belarusian"),
        new AppLanguageSpec("Macedonian", "mk-MK", "Macedonian"),
        new AppLanguageSpec("Albanian", "sq-AL", "Albanian"),
        new AppLanguageSpec("Bosnian", "bs-BA", "Bosnian"),
        new AppLanguageSpec("Catalan", "ca-ES", "Catalan"),
        new AppLanguageSpec("Basque", "eu-ES", "Basque"),
        new AppLanguageSpec("Galician", "gl-ES", "Galician"),
        new AppLanguageSpec("Chinese (Simplified)", "zh-CN", "Chinese (Simplified)"),
        new AppLanguageSpec("Chinese (Traditional)", "zh-TW", "Chinese (Traditional)"),
        new AppLanguageSpec("Chinese (Traditional)", "zh-HK", "Chinese (Hong Kong)"),
        new AppLanguageSpec("Japanese", "ja-JP", "Japanese"),
        new AppLanguageSpec("Korean", "ko-KR", "Korean"),
        new AppLanguageSpec("Thai", "th-TH", "Thai"),
        new AppLanguageSpec("Vietnamese", "vi-VN", "Vietnamese"),
        new AppLanguageSpec("Indonesian", "id-ID", "Indonesian"),
        new AppLanguageSpec("Malay", "ms-MY", "Malay"),
        new AppLanguageSpec("Filipino", "fil-PH", "Filipino"),
        new AppLanguageSpec("Khmer", "km-KH", "Khmer"),
        new AppLanguageSpec("Lao", "lo-LA", "Lao"),
        new AppLanguageSpec("Burmese", "my-MM", "Burmese"),
        new AppLanguageSpec("Mongolian", "mn-MN", "Mongolian"),
        new AppLanguageSpec("Arabic", "ar", "Arabic"),
        new AppLanguageSpec("Arabic", "ar-SA", "Arabic (Saudi Arabia)"),
        new AppLanguageSpec("Arabic", "ar-EG", "Arabic (Egypt)"),
        new AppLanguageSpec("Arabic", "ar-AE", "Arabic (UAE)"),
        new AppLanguageSpec("Hebrew", "he-IL", "Hebrew"),
        new AppLanguageSpec("Persian", "fa-IR", "Persian"),
        new AppLanguageSpec("Turkish", "tr-TR", "Turkish"),
        new AppLanguageSpec("Georgian", "ka-GE", "Georgian"),
        new AppLanguageSpec("Armenian", "hy-AM", "Armenian"),
        new AppLanguageSpec("Azerbaijani", "az-AZ", "Azerbaijani"),
        new AppLanguageSpec("Kazakh", "kk-KZ", "Kazakh"),
        new AppLanguageSpec("Uzbek", "uz-UZ", "Uzbek"),
        new AppLanguageSpec("Swahili", "sw-KE", "Swahili"),
        new AppLanguageSpec("Amharic", "am-ET", "Amharic"),
        new AppLanguageSpec("Zulu", "zu-ZA", "Zulu"),
        new AppLanguageSpec("Afrikaans", "af-ZA", "Afrikaans"),
        new AppLanguageSpec("Hausa", "ha-NG", "Hausa"),
        new AppLanguageSpec("Yoruba", "yo-NG", "Yoruba"),
        new AppLanguageSpec("Igbo", "ig-NG", "Igbo")
    };

    /// <summary>
    /// Keys are lowercased here and every lookup lowercases its input, so "EN-us" and "en-US" find
    /// the same entry even though the dictionary uses the default ordinal comparer.
    /// </summary>
    private static readonly Dictionary<string, AppLanguageSpec> ByStt =
        Entries.ToDictionary(e => e.SttTag.ToLowerInvariant());

    /// <summary>
    /// Maps alternate names to a display name that exists in the table, matching
    /// case-insensitively; for example "mandarin chinese" becomes "Chinese (Simplified)".
    /// </summary>
    private static readonly Dictionary<string, string> AliasBridge = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Chinese (Mandarin)"] = "Chinese (Simplified)",
        ["Chinese (Cantonese)"] = "Chinese (Traditional)",
        ["Mandarin Chinese"] = "Chinese (Simplified)"
    };

    /// <summary>
    /// Collapses shared display names and sorts them. The eight English tags, for example, yield
    /// one "English".
    /// </summary>
    public static readonly IReadOnlyList<string> BridgeLanguageNames =
        Entries.Select(e => e.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Blank or null input yields "English". An alias yields its mapped name. Any other trimmed
    /// input is returned as typed, with the caller's casing, whether or not it appears in the list.
    /// </summary>
    public static string NormalizeBridgeLanguageName(string? name)
    {
        var t = name?.Trim() ?? "";
        if (t.Length == 0) return "English";
        if (AliasBridge.TryGetValue(t, out var mapped)) return mapped;
        if (BridgeLanguageNames.Contains(t, StringComparer.OrdinalIgnoreCase)) return t;
        return t;
    }

    /// <summary>
    /// Returns null when the tag is unknown; " en-gb " trims and lowers to "en-gb" and yields
    /// "English (UK)".
    /// </summary>
    public static string? SpeechPickerLabelForTag(string sttTag)
    {
        var key = sttTag.Trim().ToLowerInvariant();
        return ByStt.TryGetValue(key, out var spec) ? spec.SpeechPickerLabel : null;
    }

    /// <summary>
    /// Several tags share a display name; "zh-HK", for example, yields "Chinese (Traditional)".
    /// </summary>
    public static string? DisplayNameForSttTag(string sttTag)
    {
        var key = sttTag.Trim().ToLowerInvariant();
        return ByStt.TryGetValue(key, out var spec) ? spec.DisplayName : null;
    }

    /// <summary>
    /// A known tag is returned trimmed but with the caller's casing. An unknown or blank tag
    /// returns the fallback; "xx-YY", for example, gives "en-US".
    /// </summary>
    public static string NormalizeSttTag(string? sttTag, string fallback = "en-US")
    {
        var t = sttTag?.Trim() ?? "";
        if (t.Length == 0) return fallback;
        var key = t.ToLowerInvariant();
        return ByStt.ContainsKey(key) ? t : fallback;
    }

    /// <summary>
    /// Builds a new list on each call, in table order rather than sorted, with one option per tag.
    /// </summary>
    public static IReadOnlyList<(string Stt, string Label)> SpeechPickerOptions() =>
        Entries.Select(e => (e.SttTag, e.SpeechPickerLabel)).ToList();
}
