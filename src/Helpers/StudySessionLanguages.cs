/*
 * Decides which language a study session is spoken, taught and written in, using its route id,
 * Topic, Language and BridgeLanguage. A learn_lang session treats its topic as the target language
 * and teaches through a bridge language. A syllabus_path (My Book) session whose topic maps to a
 * language subject either runs in bridge mode or uses the subject's default output language. Other
 * sessions fall back to Language, then English.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>Resolves native, target, and bridge language for tracked study sessions.</summary>
public static class StudySessionLanguages
{
    /// <summary>
    /// Route ids are compared ignoring case.
    /// </summary>
    public static bool IsLearnLang(StudySession session) =>
        string.Equals(session.ToolRouteId, "learn_lang", StringComparison.OrdinalIgnoreCase);

    public static bool IsMyBook(StudySession session) =>
        string.Equals(session.ToolRouteId, "syllabus_path", StringComparison.OrdinalIgnoreCase);

    public static string BridgeLanguage(StudySession session)
    {
        // For learn_lang the order is: an explicit BridgeLanguage, then Language unless it equals
        // the topic (a language taught through itself), then English.
        if (IsLearnLang(session))
        {
            if (!string.IsNullOrWhiteSpace(session.BridgeLanguage))
            {
                return AppSupportedLanguages.NormalizeBridgeLanguageName(session.BridgeLanguage);
            }

            if (!string.IsNullOrWhiteSpace(session.Language) &&
                !string.Equals(session.Language, session.Topic, StringComparison.OrdinalIgnoreCase))
            {
                return AppSupportedLanguages.NormalizeBridgeLanguageName(session.Language);
            }

            return "English";
        }

        if (IsMyBook(session) && UsesMyBookBridgeMode(session))
        {
            return AppSupportedLanguages.NormalizeBridgeLanguageName(session.BridgeLanguage ?? "English");
        }

        // In every other case the session's own Language is normalized.
        return AppSupportedLanguages.NormalizeBridgeLanguageName(session.Language);
    }

    public static string TargetLanguage(StudySession session) => session.Topic.Trim();

    /// <summary>Output language for a language-dedicated book attempt (not the study coach language).</summary>
    public static string MyBookSubjectLanguage(StudySession session) =>
        SyllabusPathConfig.DefaultOutputLanguage(SyllabusPathConfig.SubjectFromTopic(session.Topic));

    /// <summary>
    /// True when a language-dedicated book uses translation-coach mode. Omitting a bridge
    /// language always means the book's subject language — never the user's app coach language.
    /// </summary>
    public static bool UsesMyBookBridgeMode(StudySession session)
    {
        // Bridge mode needs four things: the My Book route, a language subject, a non-blank
        // BridgeLanguage, and a bridge that differs from the subject's default output language,
        // ignoring case. A bridge equal to that language counts as no bridge.
        if (!IsMyBook(session)) return false;
        var subject = SyllabusPathConfig.SubjectFromTopic(session.Topic);
        if (!SyllabusPathConfig.IsLanguageSubject(subject)) return false;
        var bridge = session.BridgeLanguage?.Trim();
        if (string.IsNullOrEmpty(bridge)) return false;
        return !string.Equals(
            bridge,
            MyBookSubjectLanguage(session),
            StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsMyBookLanguageSubject(StudySession session)
    {
        if (!IsMyBook(session)) return false;
        return SyllabusPathConfig.IsLanguageSubject(
            SyllabusPathConfig.SubjectFromTopic(session.Topic));
    }

    /// <summary>Spoken/read text for the active attempt language (not the user's UI coach language).</summary>
    public static string SpeechLanguageName(StudySession session)
    {
        // Priority is the learn_lang bridge, then a My Book language subject (its bridge or its
        // subject language), then the trimmed Language, then English.
        if (IsLearnLang(session))
        {
            return BridgeLanguage(session);
        }

        if (IsMyBookLanguageSubject(session))
        {
            if (UsesMyBookBridgeMode(session))
            {
                return BridgeLanguage(session);
            }

            return MyBookSubjectLanguage(session);
        }

        if (!string.IsNullOrWhiteSpace(session.Language))
        {
            return session.Language.Trim();
        }

        return "English";
    }

    /// <summary>
    /// Unlike SpeechLanguageName, this ignores any bridge. A My Book language subject always writes
    /// in its subject language, and a learn_lang session uses Language like any other session.
    /// </summary>
    public static string OutputLanguage(StudySession session)
    {
        if (IsMyBookLanguageSubject(session))
        {
            return MyBookSubjectLanguage(session);
        }

        if (!string.IsNullOrWhiteSpace(session.Language))
        {
            return session.Language.Trim();
        }

        return "English";
    }

    public static string MyBookTeachingBridge(StudySession session)
    {
        // Outside bridge mode the teaching language is the subject language, which also covers
        // non-language books and sessions that are not My Book.
        if (!UsesMyBookBridgeMode(session))
        {
            return MyBookSubjectLanguage(session);
        }

        return BridgeLanguage(session);
    }
}
