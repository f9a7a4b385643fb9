/*
 * Builds the text sent to the lesson model and the parameters for the lesson image request. Each
 * keyword method returns a slash command for its mode (/teach, /doubt, /recap or /drill), then a
 * blank line, then the line from LanguageLockLine that fixes the reply language. The
 * learn-language variants lock to the bridge language and name the target language being taught.
 * The mode constants are plain strings for callers.
 */
namespace BellaLio.App.Helpers;

/// <summary>Keywords for lesson LLM generation (aligned with API csMode helpers).</summary>
public static class StudyLearnOutputPrompts
{
    public const string ModeExplanation = "explanation";
    public const string ModeDoubt = "doubt";
    public const string ModeSummary = "summary";
    public const string ModePractice = "practice";

    /// <summary>
    /// Query parameters for the lesson image request; also passes canonical course keys.
    /// </summary>
    public static Dictionary<string, string> LessonImageApiParams(
        string subject,
        string chapter,
        string currentPoint)
    {
        // Only non-empty trimmed values are added, and subject and point are each sent under two
        // keys. Example: subject " Physics ", an empty chapter and point "Ohm's law" give topic
        // and course_subject "Physics", and lesson_point and current_lesson_point "Ohm's law",
        // with no lesson_chapter.
        var d = new Dictionary<string, string>();
        var s = subject.Trim();
        var c = chapter.Trim();
        var p = currentPoint.Trim();
        if (s.Length > 0)
        {
            d["topic"] = s;
            d["course_subject"] = s;
        }

        if (c.Length > 0)
        {
            d["lesson_chapter"] = c;
        }

        if (p.Length > 0)
        {
            d["lesson_point"] = p;
            d["current_lesson_point"] = p;
        }

        return d;
    }

    // One control token + language lock (no duplicate COURSE/CHAPTER lines).
    public static string ExplanationKeyword(
        string apiTool,
        string subject,
        string chapter,
        string point,
        string language,
        bool voiceMode)
        => "/teach\n\n" + LanguageLockLine(language);

    /// <summary>
    /// A blank doubt becomes the same generic clarification request that the doubt transcript uses;
    /// any other doubt text is trimmed.
    /// </summary>
    public static string DoubtKeyword(
        string apiTool,
        string subject,
        string chapter,
        string point,
        string language,
        string doubt,
        bool voiceMode)
    {
        var doubtLine = string.IsNullOrWhiteSpace(doubt) ? "Clarify this learning point." : doubt.Trim();
        return $"/doubt {doubtLine}\n\n" + LanguageLockLine(language);
    }

    public static string SummaryKeyword(
        string apiTool,
        string subject,
        string chapter,
        string point,
        string language,
        bool voiceMode)
        => "/recap\n\n" + LanguageLockLine(language);

    public static string PracticeKeyword(
        string apiTool,
        string subject,
        string chapter,
        string point,
        string language,
        bool voiceMode)
        => "/drill\n\n" + LanguageLockLine(language);

    /// <summary>Language-learning practice: explanations in bridge language, /drill.</summary>
    public static string PracticeLearnLangKeyword(
        string targetLanguage,
        string bridgeLanguage,
        string chapter,
        string point,
        bool voiceMode)
        => "/drill\n\n" + LanguageLockLine(bridgeLanguage, targetLanguage);

    public static string ExplanationLearnLangKeyword(
        string targetLanguage,
        string bridgeLanguage,
        string chapter,
        string point,
        bool voiceMode)
        => "/teach\n\n" + LanguageLockLine(bridgeLanguage, targetLanguage);

    public static string DoubtLearnLangKeyword(
        string targetLanguage,
        string bridgeLanguage,
        string chapter,
        string point,
        string doubt,
        bool voiceMode)
    {
        var doubtLine = string.IsNullOrWhiteSpace(doubt) ? "Clarify this learning point." : doubt.Trim();
        return $"/doubt {doubtLine}\n\n" + LanguageLockLine(bridgeLanguage, targetLanguage);
    }

    public static string SummaryLearnLangKeyword(
        string targetLanguage,
        string bridgeLanguage,
        string chapter,
        string point,
        bool voiceMode)
        => "/recap\n\n" + LanguageLockLine(bridgeLanguage, targetLanguage);

    /// <summary>
    /// A blank output language defaults to English. With no target, or a target equal to the output
    /// language ignoring case, the single-language instruction is returned; otherwise the bridge
    /// form is used. For example, ("English", "Spanish") says to explain in English and use Spanish
    /// only for taught examples, while ("Hindi", "hindi") gets the single-language text.
    /// </summary>
    public static string LanguageLockLine(string outputLanguage, string? targetLanguage = null)
    {
        var outLang = string.IsNullOrWhiteSpace(outputLanguage) ? "English" : outputLanguage.Trim();
        var target = targetLanguage?.Trim() ?? "";

        if (target.Length == 0 || string.Equals(outLang, target, StringComparison.OrdinalIgnoreCase))
        {
            return
                $"Reply entirely in {outLang}. Do not switch to another language. "
                + $"Keep English words, numbers, and abbreviations (AM, PM, OK, TV) as those English words — speak them, do not skip or replace them.";
        }

        return
            $"Explain only in {outLang} (bridge language). Use {target} only for example words or phrases being taught, then explain them in {outLang}. "
            + $"Never switch the explanation into Hindi or any other language. "
            + $"Keep numbers, clock times, and English abbreviations in {outLang} (say \"twelve PM\" in {outLang}, not mixed \"baara PM\"). "
            + $"Speak every English word that appears — do not skip it.";
    }

    /// <summary>
    /// Returns the bare command with no language lock line, whatever voiceMode is.
    /// </summary>
    public static string VisualizeKeyword(bool voiceMode = false) => "/visualize";

}
