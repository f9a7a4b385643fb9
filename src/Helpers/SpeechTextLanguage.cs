namespace BellaLio.App.Helpers;

/// <summary>
/// Works out which language a piece of reply text is written in, from the script its letters use,
/// so each chunk is spoken by a voice of that language (English chunk → English voice, Hindi
/// chunk → Hindi voice).
/// </summary>
public static class SpeechTextLanguage
{
    public const string Latin = "Latin";

    /// <summary>Unicode blocks of the scripts the app's speech languages use, with the tag each script implies.</summary>
    private static readonly (int From, int To, string Script, string Tag)[] Scripts =
    {
        (0x0370, 0x03FF, "Greek", "el-GR"),
        (0x0400, 0x04FF, "Cyrillic", "ru-RU"),
        (0x0530, 0x058F, "Armenian", "hy-AM"),
        (0x0590, 0x05FF, "Hebrew", "he-IL"),
        (0x0600, 0x06FF, "Arabic", "ar-SA"),
        (0x0900, 0x097F, "Devanagari", "hi-IN"),
        (0x0980, 0x09FF, "Bengali", "bn-IN"),
        (0x0A00, 0x0A7F, "Gurmukhi", "pa-IN"),
        (0x0A80, 0x0AFF, "Gujarati", "gu-IN"),
        (0x0B00, 0x0B7F, "Oriya", "or-IN"),
        (0x0B80, 0x0BFF, "Tamil", "ta-IN"),
        (0x0C00, 0x0C7F, "Telugu", "te-IN"),
        (0x0C80, 0x0CFF, "Kannada", "kn-IN"),
        (0x0D00, 0x0D7F, "Malayalam", "ml-IN"),
        (0x0D80, 0x0DFF, "Sinhala", "si-LK"),
        (0x0E00, 0x0E7F, "Thai", "th-TH"),
        (0x10A0, 0x10FF, "Georgian", "ka-GE"),
        (0x1100, 0x11FF, "Hangul", "ko-KR"),
        (0x3040, 0x30FF, "Kana", "ja-JP"),
        (0x4E00, 0x9FFF, "Han", "zh-CN"),
        (0xAC00, 0xD7AF, "Hangul", "ko-KR"),
    };

    /// <summary>Languages written in a script other than Latin whose primary subtag is not already implied by <see cref="Scripts"/>.</summary>
    private static readonly Dictionary<string, string> OtherScriptLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mr"] = "Devanagari", ["ne"] = "Devanagari", ["as"] = "Bengali",
        ["ur"] = "Arabic", ["fa"] = "Arabic",
        ["uk"] = "Cyrillic", ["bg"] = "Cyrillic", ["sr"] = "Cyrillic", ["mk"] = "Cyrillic",
        ["be"] = "Cyrillic", ["kk"] = "Cyrillic", ["mn"] = "Cyrillic",
    };

    /// <summary>
    /// The script of one character: <see cref="Latin"/> for Latin letters, a script name from the
    /// table, or null for digits, punctuation, spaces and letters of other scripts.
    /// </summary>
    public static string? ScriptOf(char c)
    {
        if (c < 0x0250)
            return char.IsLetter(c) ? Latin : null;
        foreach (var (from, to, script, _) in Scripts)
        {
            if (c >= from && c <= to)
                return char.IsLetter(c) || char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.NonSpacingMark
                    or System.Globalization.UnicodeCategory.SpacingCombiningMark
                    ? script
                    : null;
        }

        return null;
    }

    /// <summary>
    /// The scripts a voice of this language can read: Latin for every voice, plus the language's
    /// own script (Japanese reads Kana and Han).
    /// </summary>
    public static IReadOnlySet<string> ScriptsReadableBy(string? languageTag)
    {
        var primary = (string.IsNullOrWhiteSpace(languageTag) ? SpeechLanguages.DefaultTag : languageTag.Trim())
            .Split('-')[0];
        var set = new HashSet<string>(StringComparer.Ordinal) { Latin };
        if (OtherScriptLanguages.TryGetValue(primary, out var other))
            set.Add(other);
        foreach (var (_, _, script, tag) in Scripts)
        {
            if (tag.Split('-')[0].Equals(primary, StringComparison.OrdinalIgnoreCase))
                set.Add(script);
        }

        if (primary.Equals("ja", StringComparison.OrdinalIgnoreCase))
            set.Add("Han");
        return set;
    }

    /// <summary>
    /// Tag of the language the text is written in, or null when the text gives no clear answer
    /// (no letters, or Latin letters that are not romanised Hindi/Marathi). The script with the
    /// most letters decides; Devanagari is split into Hindi/Marathi by their words, and Han text
    /// with Kana in it is Japanese.
    /// </summary>
    public static string? InferFromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var c in text)
        {
            var script = ScriptOf(c);
            if (script != null)
                counts[script] = counts.GetValueOrDefault(script) + 1;
        }

        if (counts.Count == 0)
            return null;

        var top = counts.OrderByDescending(kv => kv.Value).First().Key;
        switch (top)
        {
            case Latin:
                // Romanised Hindi/Marathi is read best by the Indian voice; other Latin text is
                // left to the caller's fallback.
                return LanguageAutoDetector.DetectHindiMarathiTag(text);
            case "Devanagari":
                return LanguageAutoDetector.DetectHindiMarathiTag(text) ?? "hi-IN";
            case "Han" when counts.ContainsKey("Kana"):
                return "ja-JP";
            default:
                return Scripts.First(s => s.Script == top).Tag;
        }
    }

    /// <summary>
    /// Voice language for one piece of reply text. Text in a non-Latin script picks its own
    /// language; Latin text uses the user's language when that is written in Latin too, else
    /// English. Text with no letters falls back to the SSML's xml:lang, then the user's language.
    /// "auto" counts as no user language.
    /// </summary>
    public static string ResolveForTts(string? plain, string? ssml, string? inputLanguageTag)
    {
        var text = !string.IsNullOrWhiteSpace(plain)
            ? plain
            : string.IsNullOrWhiteSpace(ssml) ? "" : TalkWithAiResponses.StripSsmlToPlain(ssml);

        var inferred = InferFromText(text);
        if (inferred != null)
            return inferred;

        var input = string.IsNullOrWhiteSpace(inputLanguageTag) || SpeechLanguages.IsAuto(inputLanguageTag)
            ? null
            : SpeechLanguages.ResolveSttTag(inputLanguageTag);

        if (text.Any(c => ScriptOf(c) == Latin))
            return input != null && ScriptsReadableBy(input).Count == 1 ? input : SpeechLanguages.DefaultTag;

        return XmlLang(ssml) ?? input ?? SpeechLanguages.DefaultTag;
    }

    private static string? XmlLang(string? ssml)
    {
        if (string.IsNullOrWhiteSpace(ssml))
            return null;
        var m = System.Text.RegularExpressions.Regex.Match(ssml, @"xml:lang\s*=\s*[""']([A-Za-z]{2,3}(?:-[A-Za-z0-9]{2,8})*)[""']");
        return m.Success ? m.Groups[1].Value : null;
    }
}
