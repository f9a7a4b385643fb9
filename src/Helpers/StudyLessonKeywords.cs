/*
 * Chooses the short lab-chat prompt and the language-lock line for a study session, first by
 * course route and then by lesson phase, and delegates the wording to StudyLearnOutputPrompts.
 * Routes are checked in a fixed order: "learn_lang", then "syllabus_path" with a MyBook language
 * subject, then a general fallback. The fallback uses the session's API tool, topic and output
 * language. The two language routes differ only in which StudySessionLanguages getters supply the
 * target and bridge languages.
 */
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>
/// Short keyword prompts for lab chat, chosen by course route and lesson phase.
/// </summary>
public static class StudyLessonKeywords
{
    public static string LanguageLockFor(StudySession session)
    {
        // Route ids are compared with ==, which is ordinal and case-sensitive. Any other id,
        // including null, takes the final fallback branch.
        if (session.ToolRouteId == "learn_lang")
        {
            // LanguageLockLine takes the bridge language first and the target language second, the
            // reverse of the keyword builders, which take target then bridge.
            return StudyLearnOutputPrompts.LanguageLockLine(
                StudySessionLanguages.BridgeLanguage(session),
                StudySessionLanguages.TargetLanguage(session));
        }

        if (session.ToolRouteId == "syllabus_path" && StudySessionLanguages.IsMyBookLanguageSubject(session))
        {
            return StudyLearnOutputPrompts.LanguageLockLine(
                StudySessionLanguages.MyBookTeachingBridge(session),
                StudySessionLanguages.MyBookSubjectLanguage(session));
        }

        // For courses that are not language courses, only the output language is passed, with null
        // as the second argument.
        return StudyLearnOutputPrompts.LanguageLockLine(
            StudySessionLanguages.OutputLanguage(session),
            null);
    }

    /// <summary>
    /// point.Chapter and point.SubPoint are passed to every prompt builder. The doubt text reaches
    /// a builder only in the Doubt phase and is ignored in every other phase.
    /// </summary>
    public static string Build(
        StudySession session,
        StudyMasterPoint point,
        StudyLessonPhase phase,
        bool talkWithAiMode,
        string doubt = "")
    {
        if (session.ToolRouteId == "learn_lang")
        {
            // Summary, Doubt and Practice each map to their own builder. The discard arm sends
            // Explanation, and any other phase value, to the explanation builder.
            return phase switch
            {
                StudyLessonPhase.Summary => StudyLearnOutputPrompts.SummaryLearnLangKeyword(
                    StudySessionLanguages.TargetLanguage(session),
                    StudySessionLanguages.BridgeLanguage(session),
                    point.Chapter,
                    point.SubPoint,
                    talkWithAiMode),
                StudyLessonPhase.Doubt => StudyLearnOutputPrompts.DoubtLearnLangKeyword(
                    StudySessionLanguages.TargetLanguage(session),
                    StudySessionLanguages.BridgeLanguage(session),
                    point.Chapter,
                    point.SubPoint,
                    doubt,
                    talkWithAiMode),
                StudyLessonPhase.Practice => StudyLearnOutputPrompts.PracticeLearnLangKeyword(
                    StudySessionLanguages.TargetLanguage(session),
                    StudySessionLanguages.BridgeLanguage(session),
                    point.Chapter,
                    point.SubPoint,
                    talkWithAiMode),
                _ => StudyLearnOutputPrompts.ExplanationLearnLangKeyword(
                    StudySessionLanguages.TargetLanguage(session),
                    StudySessionLanguages.BridgeLanguage(session),
                    point.Chapter,
                    point.SubPoint,
                    talkWithAiMode),
            };
        }

        if (session.ToolRouteId == "syllabus_path" && StudySessionLanguages.IsMyBookLanguageSubject(session))
        {
            // Uses the MyBook subject language as the target and the teaching bridge as the
            // bridge, in the same argument order as the learn_lang branch.
            var syllabusTarget = StudySessionLanguages.MyBookSubjectLanguage(session);
            var syllabusBridge = StudySessionLanguages.MyBookTeachingBridge(session);
            return phase switch
            {
                StudyLessonPhase.Summary => StudyLearnOutputPrompts.SummaryLearnLangKeyword(
                    syllabusTarget, syllabusBridge, point.Chapter, point.SubPoint, talkWithAiMode),
                StudyLessonPhase.Doubt => StudyLearnOutputPrompts.DoubtLearnLangKeyword(
                    syllabusTarget, syllabusBridge, point.Chapter, point.SubPoint, doubt, talkWithAiMode),
                StudyLessonPhase.Practice => StudyLearnOutputPrompts.PracticeLearnLangKeyword(
                    syllabusTarget, syllabusBridge, point.Chapter, point.SubPoint, talkWithAiMode),
                _ => StudyLearnOutputPrompts.ExplanationLearnLangKeyword(
                    syllabusTarget, syllabusBridge, point.Chapter, point.SubPoint, talkWithAiMode),
            };
        }

        // The fallback builders take the API tool and topic and pass the output language after the
        // chapter and sub-point.
        var outputLanguage = StudySessionLanguages.OutputLanguage(session);
        return phase switch
        {
            StudyLessonPhase.Summary => StudyLearnOutputPrompts.SummaryKeyword(
                session.ApiTool,
                session.Topic,
                point.Chapter,
                point.SubPoint,
                outputLanguage,
                talkWithAiMode),
            StudyLessonPhase.Doubt => StudyLearnOutputPrompts.DoubtKeyword(
                session.ApiTool,
                session.Topic,
                point.Chapter,
                point.SubPoint,
                outputLanguage,
                doubt,
                talkWithAiMode),
            StudyLessonPhase.Practice => StudyLearnOutputPrompts.PracticeKeyword(
                session.ApiTool,
                session.Topic,
                point.Chapter,
                point.SubPoint,
                outputLanguage,
                talkWithAiMode),
            _ => StudyLearnOutputPrompts.ExplanationKeyword(
                session.ApiTool,
                session.Topic,
                point.Chapter,
                point.SubPoint,
                outputLanguage,
                talkWithAiMode),
        };
    }
}
