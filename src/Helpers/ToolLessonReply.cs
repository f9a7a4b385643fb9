/*
 * Converts a server ApiResponse into a ParsedLesson that holds display text and optional SSML for
 * speech. FromApi first rejects errors, empty text and failure text. It then parses the study
 * lesson and, in voice mode, merges it with the voice section. It takes the first SSML that has
 * speakable content and, if none has any, builds SSML from the plain display text. The display
 * text comes from PreferStudyDisplay's fallback chain and then passes through
 * AssistantIdentitySanitize.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class ToolLessonReply
{
    public static ParsedLesson FromApi(ApiResponse response, bool voiceMode)
    {
        // An error with no response text is thrown as is. An error that comes with text is
        // ignored, so the text is still parsed.
        if (!string.IsNullOrWhiteSpace(response.Error) && string.IsNullOrWhiteSpace(response.ResponseText))
            throw new InvalidOperationException(response.Error);

        var raw = response.ResponseText;
        if (string.IsNullOrWhiteSpace(raw))
            throw new InvalidOperationException(response.FailReason ?? response.Error ?? "Empty response from server.");
        if (StudyApiResponses.IsFailureText(raw))
            throw new InvalidOperationException(response.FailReason ?? response.Error ?? raw.Trim());

        var study = TalkWithAiResponses.StudyLessonFromRaw(raw);
        TalkWithAiResponses.ToolConversationReply parsed;

        if (voiceMode)
        {
            TalkWithAiResponses.ToolConversationReply? voice = null;
            // Voice parsing runs only when the raw text contains the spoken-SSML marker, matched
            // case-insensitively. Otherwise voice stays null and the study values fill each slot.
            if (raw.Contains("---SPOKEN_SSML---", StringComparison.OrdinalIgnoreCase))
                voice = TalkWithAiResponses.CoursesVoiceFromRaw(raw);

            var display = PreferStudyDisplay(
                study.DisplayText,
                voice?.DisplayText,
                raw);
            // The SSML candidates are tried in priority order: voice, then study, then the
            // response field. FirstOrDefault yields null when none is speakable.
            var spoken = new[] { voice?.SpokenSsml, study.SpokenSsml, response.SpokenSsml }
                .FirstOrDefault(StudyTalkSsml.HasSpeakableContent);
            parsed = new TalkWithAiResponses.ToolConversationReply(display, spoken, voice?.SpokenDisplayText);
        }
        else
        {
            parsed = study;
        }

        // When no SSML is speakable, SSML is built from the lesson's plain text. It replaces the
        // existing SSML only if the result is itself speakable.
        if (!StudyTalkSsml.HasSpeakableContent(parsed.SpokenSsml))
        {
            var plain = StudyTalkSsml.LessonPlainForSpeech(parsed.DisplayText);
            if (!string.IsNullOrWhiteSpace(plain))
            {
                var synthSsml = StudyTalkSsml.SpeakPlainToSsml(plain);
                if (StudyTalkSsml.HasSpeakableContent(synthSsml))
                    parsed = parsed with { SpokenSsml = synthSsml };
            }
        }

        // The fallback chain runs again here with no voice text. In non-voice mode this is the
        // only pass the study display gets. Rewrite is applied last, so it sees the final text.
        var rewrittenDisplay = AssistantIdentitySanitize.Rewrite(
            PreferStudyDisplay(parsed.DisplayText, null, raw));
        return new ParsedLesson(
            rewrittenDisplay,
            StudyTalkSsml.HasSpeakableContent(parsed.SpokenSsml) ? parsed.SpokenSsml : null);
    }

    /// <summary>
    /// Picks the first usable text in this order: study, voice, the lesson markdown taken from raw,
    /// then raw with SSML removed. It returns an empty string when none is usable.
    /// </summary>
    private static string PreferStudyDisplay(string studyDisplay, string? voiceDisplay, string raw)
    {
        if (IsUsable(studyDisplay))
            return studyDisplay.Trim();

        if (IsUsable(voiceDisplay))
            return voiceDisplay!.Trim();

        var markdown = TalkWithAiResponses.StudyLessonDisplayMarkdown(raw);
        if (IsUsable(markdown))
            return markdown.Trim();

        var ssmlStripped = TalkWithAiResponses.SsmlFreeDisplayText(raw);
        if (IsUsable(ssmlStripped))
            return ssmlStripped.Trim();

        return "";
    }

    /// <summary>
    /// "Usable" means only that StudyApiResponses.IsFailureText does not flag the text.
    /// </summary>
    private static bool IsUsable(string? text) =>
        !StudyApiResponses.IsFailureText(text);

    public sealed record ParsedLesson(string DisplayText, string? SpokenSsml);
}
