namespace BellaLio.App.Helpers;

/// <summary>Neural voices per language for lesson playback (Edge online TTS).</summary>
public static class EdgeTtsVoices
{
    /// <summary>
    /// Every English tag also resolves to this voice, and it is the final fallback for tags with no
    /// mapped language prefix.
    /// </summary>
    public const string DefaultVoice = "en-IN-PrabhatNeural";

    /// <summary>
    /// Lookups ignore case, so "EN-us" and "en-US" hit the same entry.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en-US"] = DefaultVoice,
        ["en-GB"] = DefaultVoice,
        ["en-IN"] = DefaultVoice,
        ["hi-IN"] = "hi-IN-MadhurNeural",
        ["es-ES"] = "es-ES-AlvaroNeural",
        ["fr-FR"] = "fr-FR-HenriNeural",
        ["de-DE"] = "de-DE-ConradNeural",
        ["ja-JP"] = "ja-JP-KeitaNeural",
        ["ko-KR"] = "ko-KR-InJoonNeural",
        ["zh-CN"] = "zh-CN-YunjianNeural",
        ["ar-SA"] = "ar-SA-HamedNeural",
        ["pt-BR"] = "pt-BR-AntonioNeural",
        ["ru-RU"] = "ru-RU-DmitryNeural",
        ["ta-IN"] = "ta-IN-ValluvarNeural",
        ["te-IN"] = "te-IN-MohanNeural",
        ["mr-IN"] = "mr-IN-ManoharNeural",
        ["bn-IN"] = "bn-IN-BashkarNeural",
        ["kn-IN"] = "kn-IN-GaganNeural",
        ["ml-IN"] = "ml-IN-MidhunNeural",
        ["gu-IN"] = "gu-IN-NiranjanNeural",
        ["pa-IN"] = "pa-IN-VaaniNeural",
        ["it-IT"] = "it-IT-DiegoNeural",
    };

    /// <summary>
    /// Prosody rate string for the user's saved TTS rate; legacy lesson baselines
    /// map to -20% in Learn mode and -10% otherwise.
    /// </summary>
    public static string ProsodyRate(bool studyLesson, string? languageTag = null)
        => SpeechPreferences.FormatProsodyRate(ResolveRatePercent(studyLesson, languageTag));

    /// <summary>Absolute Edge/Azure rate percent (negative = slower). Saved rates are used as-is.</summary>
    public static int ResolveRatePercent(bool studyLesson, string? languageTag = null)
    {
        // Whatever this returns is used directly as the Edge prosody percent, so its sign and
        // scale must match Edge's.
        var userPercent = SpeechPreferences.LoadTtsRatePercent();

        // Legacy installs stored approved lesson baselines -10% / -20% (incorrectly mapped from renderer %).
        if (userPercent is -10 or -20)
            return studyLesson ? -20 : -10;

        // Saved renderer rates map 1:1 to Edge prosody; no offset is applied.
        return userPercent;
    }

    /// <summary>Slight -1st pitch for lesson delivery.</summary>
    public static string ProsodyPitch() => "-1st";

    public static bool HasMappedVoice(string languageTag)
    {
        // Null, empty or whitespace tags are treated as "en-US", so this returns true for them.
        var tag = string.IsNullOrWhiteSpace(languageTag) ? "en-US" : languageTag.Trim();
        if (Map.ContainsKey(tag)) return true;
        // Only the part before the first hyphen is compared, so "es-MX" counts as mapped through
        // "es-ES".
        var prefix = tag.Split('-')[0];
        return prefix.Equals("en", StringComparison.OrdinalIgnoreCase)
               || Map.Keys.Any(k => k.Split('-')[0].Equals(prefix, StringComparison.OrdinalIgnoreCase));
    }

    public static string Resolve(string languageTag)
    {
        // Must stay in step with HasMappedVoice: any tag that method accepts has to resolve here
        // by the same rules.
        var tag = string.IsNullOrWhiteSpace(languageTag) ? "en-US" : languageTag.Trim();
        if (Map.TryGetValue(tag, out var v)) return v;

        // For "pt-PT" the prefix is "pt", which falls through to the first map entry starting with
        // "pt".
        var prefix = tag.Split('-')[0];
        // English variants outside the map, such as "en-AU", go straight to the en-US voice
        // without scanning the map.
        if (prefix.Equals("en", StringComparison.OrdinalIgnoreCase))
            return Map["en-US"];

        // Dictionary enumeration order is not guaranteed, so if two entries ever share a prefix,
        // which one wins is unspecified.
        foreach (var kv in Map)
        {
            if (kv.Key.Split('-')[0].Equals(prefix, StringComparison.OrdinalIgnoreCase))
                return kv.Value;
        }

        // Unknown languages get the English voice rather than an error.
        return DefaultVoice;
    }

    /// <summary>True for an empty tag or any English tag.</summary>
    private static bool IsEnglishTag(string? languageTag)
    {
        // A null or whitespace tag counts as English, matching the "en-US" default used by
        // Resolve.
        if (string.IsNullOrWhiteSpace(languageTag)) return true;
        return languageTag.Trim().Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase);
    }
}
