/*
 * Prepares text for speech by removing emoji. It drops code points in a fixed set of ranges, then
 * removes "waving hand" phrases, whether spoken loose or wrapped in brackets. Finally it collapses
 * the leftover whitespace. Null or blank input yields an empty string.
 */
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Removes emojis (and their TTS descriptions in brackets) before speaking.
/// </summary>
public static class SpeechEmojiFilter
{
    /// <summary>
    /// Removes the whole parenthesised phrase, not just the words.
    /// </summary>
    private static readonly Regex ParenWavingHandRegex = new(
        @"\([^)]*waving hand[^)]*\)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex BracketWavingHandRegex = new(
        @"\[[^\]]*waving hand[^\]]*\]",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex LoneHandWavingRegex = new(
        @"\bhand waving\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex LoneWavingHandRegex = new(
        @"\bwaving hand\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex LoneWavingHandSignRegex = new(
        @"\bwaving hand sign\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string StripForSpeech(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return "";

        var text = StripEmojiCodePoints(input);
        text = StripVoiceEmojiArtifacts(text);
        // Each removal leaves a space behind; runs of two or more whitespace characters collapse
        // to one, and the ends are trimmed.
        text = Regex.Replace(text, @"\s{2,}", " ").Trim();
        return text;
    }

    private static string StripEmojiCodePoints(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // A valid surrogate pair is combined into one code point and i is advanced past the
            // low half; a lone surrogate is checked as its own value.
            var cp = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                ? char.ConvertToUtf32(text, i++)
                : text[i];

            // Kept code points above the basic plane are written back as a surrogate pair.
            if (!IsEmojiCodePoint(cp))
                sb.Append(cp <= 0xFFFF ? ((char)cp).ToString() : char.ConvertFromUtf32(cp));
        }

        return sb.ToString();
    }

    /// <summary>
    /// A code point inside any listed range, or equal to one of the listed single values, counts as
    /// emoji and is dropped.
    /// </summary>
    private static bool IsEmojiCodePoint(int cp) =>
        cp switch
        {
            >= 0x1F300 and <= 0x1FAFF => true,
            >= 0x1F1E6 and <= 0x1F1FF => true,
            >= 0x2600 and <= 0x26FF => true,
            >= 0x2700 and <= 0x27BF => true,
            >= 0x2300 and <= 0x23FF => true,
            0x2B50 => true,
            0x200C or 0x200D => true,
            0xFE0F => true,
            _ => false
        };

    private static string StripVoiceEmojiArtifacts(string text)
    {
        // Bracketed forms are removed before the loose phrases, so stripping the words cannot
        // leave empty "( )" or "[ ]" behind.
        text = ParenWavingHandRegex.Replace(text, " ");
        text = BracketWavingHandRegex.Replace(text, " ");
        text = LoneHandWavingRegex.Replace(text, " ");
        text = LoneWavingHandRegex.Replace(text, " ");
        text = LoneWavingHandSignRegex.Replace(text, " ");
        return text;
    }
}
