using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>Plain speech text and spoken SSML for study lessons read by the avatar.</summary>
public static class StudyTalkSsml
{
    /// <summary>Longest lesson the avatar reads in one go, in words (the talk replies' spoken cap).</summary>
    private const int MaxAvatarWords = 900;

    /// <summary>True when the SSML holds any text to speak; null or blank is not speakable.</summary>
    public static bool HasSpeakableContent(string? ssml) =>
        !string.IsNullOrWhiteSpace(ssml) && TalkWithAiResponses.HasSpeakableSsmlContent(ssml);

    /// <summary>Lesson markdown as plain speech text (markdown, code fences and tables flattened); null when nothing is left.</summary>
    public static string? LessonPlainForSpeech(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
            return null;
        var plain = TalkWithAiResponses.MarkdownToPlainForSpeechPublic(markdown).Trim();
        return plain.Length == 0 ? null : plain;
    }

    /// <summary>
    /// Cuts text longer than <see cref="MaxAvatarWords"/> words, ending at the last sentence stop
    /// inside the cut when there is one.
    /// </summary>
    public static string CapPlainForAvatarSpeech(string plain)
    {
        var text = (plain ?? "").Trim();
        var words = Regex.Matches(text, @"\S+");
        if (words.Count <= MaxAvatarWords)
            return text;

        var last = words[MaxAvatarWords - 1];
        var clipped = text[..(last.Index + last.Length)];
        var stop = clipped.LastIndexOfAny(new[] { '.', '!', '?', '।' });
        return (stop > 0 ? clipped[..(stop + 1)] : clipped).Trim();
    }

    /// <summary>
    /// Study-lesson SSML for plain text: the language comes from <paramref name="lang"/> or, when
    /// absent, from the text itself.
    /// </summary>
    public static string SpeakPlainToSsml(string plain, string? lang = null) =>
        TalkWithAiResponses.PolishSsmlForTts(
            plain,
            studyLesson: true,
            languageTag: string.IsNullOrWhiteSpace(lang) ? SpeechTextLanguage.ResolveForTts(plain, null, null) : lang);
}
