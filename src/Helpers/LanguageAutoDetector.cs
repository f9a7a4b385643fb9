/*
 * Guesses whether text is Hindi or Marathi by counting how many marker words from each language
 * occur, and returns a speech tag or null. Text containing Devanagari is scored by plain substring
 * checks against the Devanagari lists. Other text is lowercased and scored against the romanized
 * lists, where short markers must stand as whole words. Each marker counts at most once, however
 * often it occurs.
 */
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Heuristic Hindi vs Marathi detection for auto-detect dictation / TTS.
/// Hindi keywords: hai, nahin, tum, mujhe, mera, kya, accha.
/// Marathi keywords: ahe, nahi, tu, mala, kay.
/// </summary>
public static class LanguageAutoDetector
{
    private const string DevanagariPattern = @"[\u0900-\u097F]";

    private static readonly string[] HindiDevanagariMarkers =
    {
        "है", "नहीं", "नहींं", "तुम", "आप", "मुझे", "मेरे", "मेरा", "क्या", "कहाँ", "क्यों", "कौन",
        "कैसा", "कैसे", "खाना", "खाया", "हाल",
    };

    private static readonly string[] MarathiDevanagariMarkers =
    {
        "आई", "बाबा", "वडील", "आहे", "नाही", "नाहीं", "तू", "तुम्ही", "मला", "माझा", "माझी", "माझं",
        "काय", "कशी", "कोण", "कुठे", "का", "जेवण", "झाले", "तुला", "तुज्या",
    };

    private static readonly string[] HindiLatinMarkers =
    {
        "hai", "nahin", "tum", "aap", "mujhe", "mere", "mera", "meri", "kya", "kahan", "kyon", "kyu",
        "kaun", "kaise", "kaisa", "kaisi", "khana", "khaya", "khaye", "khao", "haal", "hal",
        "theek", "thik", "accha", "acha",
    };

    private static readonly string[] MarathiLatinMarkers =
    {
        "ahe", "aahes", "nahi", "tumhi", "tujh", "tuze", "tuzha", "tuzhi", "mala", "mazh", "mazha", "mazhi",
        "kay", "kash", "kon", "kuth", "jevan", "zale", "zala", "zal", "kel", "gele", "chale", "chaley",
        "bhava", "bhaava", "bhai", "dada", "mavshi",
    };

    private static readonly string[] ShortMarathiLatin = { "ka", "tu" };
    private static readonly string[] ShortHindiLatin = { "ho", "ki" };

    /// <returns><c>hi-IN</c> or <c>mr-IN</c>, or <c>null</c> when uncertain.</returns>
    public static string? DetectHindiMarathiTag(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var trimmed = text.Trim();
        // A single Devanagari character is enough to switch the whole text to the Devanagari
        // lists.
        var hasDevanagari = Regex.IsMatch(trimmed, DevanagariPattern);
        var lower = trimmed.ToLowerInvariant();

        int hindiScore;
        int marathiScore;

        if (hasDevanagari)
        {
            // Substring matching here also counts markers that sit inside longer words.
            hindiScore = CountMarkers(trimmed, HindiDevanagariMarkers);
            marathiScore = CountMarkers(trimmed, MarathiDevanagariMarkers);
        }
        else
        {
            hindiScore = CountMarkers(lower, HindiLatinMarkers, ShortHindiLatin);
            marathiScore = CountMarkers(lower, MarathiLatinMarkers, ShortMarathiLatin);
        }

        // Romanized text needs at least two hits combined before any guess is made. Devanagari
        // text skips this check, but it still returns null when both scores are zero.
        if (!hasDevanagari && hindiScore == 0 && marathiScore == 0)
            return null;

        if (!hasDevanagari && hindiScore + marathiScore < 2)
            return null;

        // Any nonzero result picks the higher score, and ties go to Hindi. For example, "kya hai"
        // scores Hindi 2 and Marathi 0, giving hi-IN, while "tu kay" scores Marathi 2, giving
        // mr-IN.
        if (Math.Abs(hindiScore - marathiScore) >= 2)
            return hindiScore >= marathiScore ? "hi-IN" : "mr-IN";

        if (hindiScore != 0 || marathiScore != 0)
            return hindiScore >= marathiScore ? "hi-IN" : "mr-IN";

        return null;
    }

    private static int CountMarkers(string text, IReadOnlyList<string> markers)
    {
        var score = 0;
        foreach (var marker in markers)
        {
            if (text.Contains(marker, StringComparison.Ordinal))
                score++;
        }

        return score;
    }

    private static int CountMarkers(
        string text,
        IReadOnlyList<string> markers,
        IReadOnlyList<string> shortMarkers)
    {
        var score = 0;
        foreach (var marker in markers)
        {
            // Markers of three letters or fewer need word boundaries, but longer ones match as
            // substrings. So "nahin" scores for Hindi and also matches the Marathi "nahi".
            if (MarkerMatches(text, marker, requireTokenBoundary: marker.Length <= 3))
                score++;
        }

        foreach (var marker in shortMarkers)
        {
            if (MarkerMatches(text, marker, requireTokenBoundary: true))
                score++;
        }

        return score;
    }

    private static bool MarkerMatches(string text, string marker, bool requireTokenBoundary)
    {
        // An empty marker would match any text through Contains, so it is rejected.
        if (marker.Length == 0)
            return false;

        if (!requireTokenBoundary)
            return text.Contains(marker, StringComparison.Ordinal);

        return Regex.IsMatch(
            text,
            $@"\b{Regex.Escape(marker)}\b",
            RegexOptions.CultureInvariant);
    }
}
