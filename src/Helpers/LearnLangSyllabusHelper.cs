/*
 * Makes sure a learn-language study session whose bridge language is not English has syllabus
 * titles written in that language. ShouldUseBridgeLanguageTitles gates the other two public
 * methods. TitlesAppearInBridgeLanguage samples up to ten chapter and sub-point pairs and checks
 * them with TextLanguageAlignment. EnsureBridgeLanguageSyllabusAsync refetches the syllabus up to
 * twice, replacing the session's JSON and points and saving through StudySessionStore after each
 * non-empty fetch.
 */
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class LearnLangSyllabusHelper
{
    public static bool ShouldUseBridgeLanguageTitles(StudySession session)
    {
        if (!StudySessionLanguages.IsLearnLang(session))
            return false;
        var bridge = StudySessionLanguages.BridgeLanguage(session);
        return !string.Equals(bridge, "English", StringComparison.OrdinalIgnoreCase);
    }

    public static bool TitlesAppearInBridgeLanguage(StudySession session)
    {
        // Sessions that don't need bridge titles count as aligned. A session with no points counts
        // as misaligned, so a fetch is attempted.
        if (!ShouldUseBridgeLanguageTitles(session))
            return true;
        if (session.Points.Count == 0)
            return false;

        var bridge = StudySessionLanguages.BridgeLanguage(session);
        // Script inference can't confirm Latin-script languages, so they are assumed correct.
        if (!RequiresNonLatinCheck(bridge))
        {
            return true;
        }

        var probe = string.Join(
            "\n",
            session.Points.Take(10).Select(p => p.Chapter + "\n" + p.SubPoint));
        return TextLanguageAlignment.MatchesSelectedLanguage(probe, bridge);
    }

    public static async Task EnsureBridgeLanguageSyllabusAsync(StudySession session, CancellationToken ct = default)
    {
        if (!ShouldUseBridgeLanguageTitles(session) || TitlesAppearInBridgeLanguage(session))
            return;

        // Two attempts are made, with a 400 ms pause after each one that doesn't return. Empty
        // results and exceptions just move on, and cancellation throws from both the check and the
        // delay.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var bridge = StudySessionLanguages.BridgeLanguage(session);
                var (json, points) = await AppServices.StudyLearn.FetchSyllabusAsync(
                        session.ApiTool,
                        session.Topic,
                        session.ToolRouteId,
                        bridge,
                        bridge,
                        ct)
                    .ConfigureAwait(false);
                if (points.Count == 0)
                    continue;

                session.SyllabusJson = json;
                session.Points = points;
                // The new syllabus is saved even if it still fails the language check.
                StudySessionStore.Update(session);
                if (TitlesAppearInBridgeLanguage(session))
                    return;
            }
            catch
            {
            }

            await Task.Delay(400, ct).ConfigureAwait(false);
        }
    }

    private static bool RequiresNonLatinCheck(string? bridgeLanguage)
    {
        var tag = SpeechLanguages.TagForName(bridgeLanguage);
        if (tag.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            return false;
        // Keeps the primary subtag, so "hi-IN" becomes "hi".
        var lang = tag.Split('-')[0];
        return NonLatinLanguageCodes.Contains(lang);
    }

    private static readonly HashSet<string> NonLatinLanguageCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "hi", "mr", "bn", "pa", "gu", "ta", "te", "kn", "ml", "ar", "zh", "ko", "ru", "ja", "th", "he", "fa",
        "ur",
    };
}
