/*
 * Cleans model-generated lesson text for display by removing slash-command lines, spoken/SSML
 * sections and markers, format labels, section headings, mode banners, echoed prompt lines and
 * lines that contain known instruction or reasoning phrases. StripInternalLabels is the main
 * pipeline: it normalizes line endings and then runs the private line filters in a fixed order.
 * The public predicates are the tests those filters apply to each line. Most tests look at a copy
 * of the line with leading and trailing asterisks removed. Heading-style patterns are matched
 * against the raw line, because they absorb # and ** themselves. The only state is the static
 * read-only regexes and phrase tables, so calls share nothing else.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Display-only cleanup so Study Master UI never shows internal slash names or banner echoes.
/// </summary>
public static class StudyLessonDisplayFilters
{
    /// <summary>
    /// Without the Multiline option, ^ is the start of the whole string, so this pattern only
    /// targets a slash token, optionally preceded by COMMAND, at the very beginning of the text,
    /// together with the spaces or tabs after it.
    /// </summary>
    private static readonly Regex CommandLine = new(
        @"^\s*(?:COMMAND\s+)?/[a-zA-Z_][\w-]*\b[^\S\n]*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex CommandNameAnywhere = new(
        @"(?im)^\s*(?:\*\*|__)?\s*(?:COMMAND\s+)?/[a-zA-Z_][\w-]*\b[^\n]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a line that is only a "Spoken Path" heading, with up to six # and optional
    /// asterisks. StripSpokenHeadingLines treats it as the start of a block to skip.
    /// </summary>
    private static readonly Regex SpokenPathHeadingEn = new(
        @"(?im)^\s*#{0,6}\s*\**\s*Spoken\s+Path\s*\**\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches an inline bracketed format tag together with the whitespace before it, such as "
    /// (Markdown)" or "[plain text]". The tag is cut out of the line rather than the line being
    /// dropped.
    /// </summary>
    private static readonly Regex SummaryStyleFormatLabel = new(
        @"\s*[\(\[]\s*(?:markdown|ssml|plain(?:\s*text)?|html|rich\s*text|spoken\s*ssml)\s*[\)\]]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a line that is only a bare format name, optionally as a heading or in bold, such as
    /// "## SSML". StripFormatMetaLabels drops the whole line.
    /// </summary>
    private static readonly Regex NumberedFormatHeading = new(
        @"(?im)^\s*#{0,6}\s*\**\s*(?:markdown|ssml|plain\s*text|rich\s*text)\s*\**\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a whole line that is a lesson-section heading such as "On-screen lesson (Markdown)",
    /// "Spoken version (SSML)" or "SSML block". Both the strip filter and the echo test use it on
    /// the raw line.
    /// </summary>
    private static readonly Regex LessonSectionHeading = new(
        @"(?im)^\s*#{0,6}\s*\**\s*(?:on[- ]?screen\s+lesson(?:\s*\(\s*markdown\s*\))?|spoken\s+(?:version|ssml|block|path)(?:\s*\(\s*ssml\s*\))?|(?:markdown|ssml|spoken\s*ssml)\s*(?:block|section)?)\s*\**\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a route name followed by a middle dot "·" and at least one more character. It is
    /// anchored to the whole input and has no Multiline option, so callers apply it to one line at
    /// a time.
    /// </summary>
    private static readonly Regex InternalModeBannerEn = new(
        @"(?i)^(StudyMaster|LearnLang|SyllabusPath(?:\s*\(MyBook\))?|Courses|Language Courses)\s*·\s*.+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a line made only of three or more dashes followed by SPOKEN, with optional SSML,
    /// possibly wrapped in *, _, ~ or ` characters.
    /// </summary>
    private static readonly Regex SpokenSsmlHeaderOnly = new(
        @"(?im)^\s*[*_~`]*\s*---+\s*SPOKEN(?:[_\s-]*SSML)?\s*-*\s*[*_~`]*\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Multiline);

    /// <summary>
    /// Singleline lets .* run across newlines, so a match removes the marker and everything after
    /// it up to the end of the text. For example, "Intro\n---SPOKEN_SSML---\n&lt;speak&gt;…" leaves
    /// "Intro".
    /// </summary>
    private static readonly Regex SpokenSsmlTrailingStrip = new(
        @"(?is)[*_~`]*\s*---+[^\S\n]*SPOKEN(?:[_\s-]*SSML)?\s*-*.*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex LanguageCourseModeLineEn = new(
        @"(?i)^(Explanation|Overview|Summary|Doubt|Introduction|Practice)\s+mode$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches metadata labels at the start of a line, such as "Learning point:" or "Target
    /// language to learn:".
    /// </summary>
    private static readonly Regex LineLabelPrefix = new(
        @"(?i)^(Course subject|Learning point|Student doubt|Bridge language|Target language(?:\s+to\s+learn)?|Session|Explanations in bridge language|Subject)\s*:",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ChapterPointLabelEn = new(
        @"(?i)^(?:Chapter|Point)\s*:",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Removes only leading and trailing runs of asterisks. Underscores, # and asterisks in the
    /// middle of the text are kept.
    /// </summary>
    private static readonly Regex MarkdownMarkers = new(
        @"^\*+|\*+$",
        RegexOptions.Compiled);

    /// <summary>
    /// Anchored with ^, so it matches only lines that begin with one of these phrases, not lines
    /// that merely contain one.
    /// </summary>
    private static readonly Regex PromptEchoEn = new(
        @"(?i)^(Teach this language point|Interactive language lesson|Answer only the doubt|Answer only the student's doubt" +
        @"|Brief (?:spoken )?recap|COMPLETION:|Conversational spoken paragraphs only|like a live tutor" +
        @"|OUTPUT\s*[—–-]\s*use exactly|COMPLETE on-screen lesson|STUDY TALK|VOICE LESSON" +
        @"|HIDDEN IMAGE METADATA|STRICT OUTPUT HYGIENE|COURSE SUBJECT ANCHOR|LANGUAGE OUTPUT" +
        @"|BRIDGE-ONLY OUTPUT|TEACHING TONE|Do NOT use live web search|Give a (?:\*\*)?short(?:\*\*)? recap only)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Each entry is tested as a substring of ToLowerInvariant text using an ordinal comparison, so
    /// every entry must be lowercase to ever match. The en-dash and hyphen variants are both listed
    /// because an ordinal comparison treats them as different characters.
    /// </summary>
    private static readonly string[] InstructionFingerprintPhrases =
    {
        "complete on-screen lesson first",
        "never omit ssml",
        "do not invent closing markers",
        "do not invent closing marker",
        "spoken sentences summarizing the point for the avatar",
        "no markdown inside <speak>",
        "no markdown inside speak",
        "output — use exactly this structure",
        "output - use exactly this structure",
        "output — use this structure",
        "output - use this structure",
        "first, the on-screen lesson",
        "first the on-screen lesson",
        "in your natural rich markdown",
        "in natural rich markdown",
        "then one <speak>",
        "then one speak",
        "then one block immediately",
        "spoken version (ssml)",
        "on-screen lesson (markdown)",
        "teach the same lesson out loud",
        "hidden image metadata",
        "then one short <speak>",
        "then one short speak",
        "2–5 spoken sentences",
        "2-5 spoken sentences",
        "do not read tables or long",
        "finish every table, list, and section",
        "never stop mid-row",
        "use <break time",
        "use break time=",
        "---spoken_ssml---",
        "---endspokenssml---",
        "---end_spoken_ssml---",
        "study talk · explanation flavour",
        "your only hard rule: clearly",
        "do not force a fixed section template",
        "do not use ---detail---",
        "bellalio_image_meta",
        "need_image",
        "image_query must",
        "imageiquery",
        "strict output hygiene",
        "reply with only the finished lesson",
        "never repeat, quote, paraphrase",
        "do not preface the answer",
        "start directly with the actual content",
        "course subject anchor",
        "every example, syntax, and explanation must stay",
        "do not drift into sql, python",
        "language output (required",
        "bridge-only output",
        "do not use live web search",
        "do not use live web",
        "no full lesson, no long examples",
        "answer only the student's doubt",
        "teaching tone:",
        "udemy-style live trainer",
        "practice coach — tasks first",
        "practice coach - tasks first",
        "recap only (~",
        "recap only (",
        "80–140 words",
        "80-140 words",
        "4–7 bullets",
        "4-7 bullets",
        "use `## quick recap` then",
        "quick recap` then",
    };

    /// <summary>
    /// Follows the same lowercase substring rule as InstructionFingerprintPhrases.
    /// IsModelReasoningLine checks this table before its compound keyword rules.
    /// </summary>
    private static readonly string[] ModelReasoningPhrases =
    {
        "system instruction says",
        "we must output the structure",
        "must output the structure",
        "then image meta",
        "ok. let's write",
        "ok let's write",
        "let's draft",
        "lets draft",
        "word count:",
        "we'll write ~",
        "we'll write about",
        "the instruction says we must",
        "we need to output the on-screen",
        "but the user only wants",
        "but the user didn't ask",
        "but they want spoken recap",
        "they didn't ask for on-screen",
        "minimal on-screen content",
        "minimal on-screen lesson",
        "provide the spoken recap inside",
        "then the speak block",
        "and after that the image metadata",
        "we can provide minimal on-screen",
        "however the system instruction",
        "they want spoken recap only",
        "we might still provide a minimal",
        "so we need to output",
        "but the instruction says",
        "user-visible answer first",
        "never shown to the user",
    };

    /// <summary>Strips model labels like (Markdown), [SSML], and stray SPOKEN_SSML slugs.</summary>
    public static string StripInternalLabels(string text)
    {
        // Null or blank input gives "", so callers never receive null.
        if (string.IsNullOrWhiteSpace(text))
            return "";

        // Normalizes \r\n and lone \r to \n, so every later Split('\n') sees single-character line
        // ends.
        var t = text.Replace("\r\n", "\n").Replace('\r', '\n');
        // The trailing strip runs first and removes the first spoken marker and the whole tail
        // after it. The header-only pass then drops any standalone marker lines that are left.
        t = SpokenSsmlTrailingStrip.Replace(t, "");
        t = SpokenSsmlHeaderOnly.Replace(t, "");
        t = StripCommandHeadings(t);
        t = StripSpokenHeadingLines(t);
        t = StripFormatMetaLabels(t);
        t = StripLessonSectionHeadingLines(t);
        // The leading echo strip runs here and again after banners and fingerprint lines are
        // removed, because those removals can bring a new echo line to the top.
        t = StripPromptEchoLines(t);
        t = StripModeBannerLines(t);
        t = StripInstructionFingerprintLines(t);
        t = StripPromptEchoLines(t);
        t = StripCommandHeadings(t);
        // Collapses runs of blank lines to a single blank line, so "A\n\n\n\nB" becomes "A\n\nB",
        // then trims the ends.
        return Regex.Replace(t, @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>True when a line is only an internal mode banner (StudyMaster · …, Explanation mode).</summary>
    public static bool IsModeBannerLine(string line)
    {
        // Asterisks are stripped first so that "**Explanation mode**" still matches. A blank line
        // returns false, so StripModeBannerLines keeps blank lines.
        var plain = StripMdMarkers(line.Trim());
        if (plain.Length == 0)
            return false;

        return InternalModeBannerEn.IsMatch(plain)
               || LanguageCourseModeLineEn.IsMatch(plain);
    }

    /// <summary>True when a line is an echoed prompt, label or internal metadata, not learner-facing lesson copy.</summary>
    public static bool IsLeadingPromptEchoLine(string line)
    {
        // A blank line counts as an echo line, so StripPromptEchoLines also removes blank lines at
        // the top of the text.
        var plain = StripMdMarkers(line.Trim());
        if (plain.Length == 0)
            return true;

        if (IsModeBannerLine(line))
            return true;

        // This test and the spoken-path and section-heading tests use the raw line, because those
        // patterns already allow leading #, ** or __.
        if (CommandNameAnywhere.IsMatch(line))
            return true;

        if (SpokenPathHeadingEn.IsMatch(line))
            return true;

        if (LineLabelPrefix.IsMatch(plain))
            return true;

        if (ChapterPointLabelEn.IsMatch(plain))
            return true;

        if (PromptEchoEn.IsMatch(plain))
            return true;

        // Treats any line that begins with a "Language:" label as metadata.
        if (Regex.IsMatch(plain, @"(?i)^Language\s*:"))
            return true;

        if (IsInstructionFingerprintLine(plain))
            return true;

        if (IsModelReasoningLine(plain))
            return true;

        if (LessonSectionHeading.IsMatch(line))
            return true;

        return false;
    }

    public static bool IsInstructionFingerprintLine(string line)
    {
        // The line is lowercased after markers are stripped, so a line like "**Strict Output
        // Hygiene**" becomes "strict output hygiene" and matches the table. A blank line returns
        // false.
        var lower = StripMdMarkers(line).Trim().ToLowerInvariant();
        if (lower.Length == 0)
            return false;

        foreach (var phrase in InstructionFingerprintPhrases)
        {
            if (lower.Contains(phrase, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    public static bool IsModelReasoningLine(string line)
    {
        // The line is lowercased and markers are stripped the same way as in
        // IsInstructionFingerprintLine. A blank line returns false.
        var lower = StripMdMarkers(line).Trim().ToLowerInvariant();
        if (lower.Length == 0)
            return false;

        foreach (var phrase in ModelReasoningPhrases)
        {
            if (lower.Contains(phrase, StringComparison.Ordinal))
                return true;
        }

        // A compound rule: "on-screen lesson" together with any of the listed words counts as
        // reasoning. For example, "We need the on-screen lesson first" matches on "we need".
        if (lower.Contains("on-screen lesson", StringComparison.Ordinal) &&
            (lower.Contains("instruction", StringComparison.Ordinal)
             || lower.Contains("we need", StringComparison.Ordinal)
             || lower.Contains("must output", StringComparison.Ordinal)
             || lower.Contains("spoken recap", StringComparison.Ordinal)
             || lower.Contains("markdown", StringComparison.Ordinal)
             || lower.Contains("structure", StringComparison.Ordinal)))
            return true;

        // A second compound rule: "spoken version" together with "ssml", "avatar" or "speak"
        // counts as reasoning.
        if (lower.Contains("spoken version", StringComparison.Ordinal) &&
            (lower.Contains("ssml", StringComparison.Ordinal)
             || lower.Contains("avatar", StringComparison.Ordinal)
             || lower.Contains("speak", StringComparison.Ordinal)))
            return true;

        return false;
    }

    /// <summary>Removes [markdown], (SSML) tags and bare format headings.</summary>
    public static string StripFormatMetaLabels(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        // Only \r\n is normalized here. StripInternalLabels has already normalized all line
        // endings before it calls this method.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var outLines = new List<string>();
        foreach (var line in lines)
        {
            if (NumberedFormatHeading.IsMatch(line))
                continue;

            // Cuts out the inline tag and then trailing whitespace, so "## Overview (Markdown)"
            // becomes "## Overview".
            var cleaned = SummaryStyleFormatLabel.Replace(line, "").TrimEnd();
            // If the tag was the line's only content, for example "## [SSML]" becoming "##", the
            // leftover line is dropped. Lines left as only two or more asterisks are dropped the
            // same way.
            if (Regex.IsMatch(cleaned, @"^\s*#{1,6}\s*$") || Regex.IsMatch(cleaned, @"^\s*\*{2,}\s*$"))
                continue;

            outLines.Add(cleaned);
        }

        return string.Join('\n', outLines);
    }

    private static string StripMdMarkers(string s)
        => MarkdownMarkers.Replace(s, "").Trim();

    /// <summary>
    /// A public wrapper that accepts null for chat bubbles. Null or blank input returns "", and
    /// other text goes through only the command pass.
    /// </summary>
    public static string StripCommandEchoesForBubble(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        return StripCommandHeadings(text);
    }

    private static string StripCommandHeadings(string t)
    {
        // First removes every whole command line anywhere in the text.
        var lines = string.Join(
            '\n',
            t.Split('\n').Where(l => !CommandNameAnywhere.IsMatch(l)));
        // Then trims the start of the text, applies the start-anchored token pattern and trims
        // both ends of the result.
        return CommandLine.Replace(
            lines.TrimStart(),
            "").Trim();
    }

    private static string StripLessonSectionHeadingLines(string text)
        => string.Join('\n',
            text.Split('\n').Where(l => !LessonSectionHeading.IsMatch(l)));

    private static string StripPromptEchoLines(string text)
    {
        // Removes lines only from the top and stops at the first line that is not an echo.
        // Matching lines further down stay in the text.
        var lines = text.Split('\n').ToList();
        while (lines.Count > 0 && IsLeadingPromptEchoLine(lines[0]))
            lines.RemoveAt(0);
        return string.Join('\n', lines).Trim();
    }

    private static string StripSpokenHeadingLines(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var outLines = new List<string>();
        // Set after a Spoken Path heading and cleared at the next markdown heading. While it is
        // set, every line is skipped.
        var skipSpokenBlock = false;
        foreach (var line in lines)
        {
            if (SpokenPathHeadingEn.IsMatch(line))
            {
                skipSpokenBlock = true;
                continue;
            }

            if (skipSpokenBlock)
            {
                // The block ends at the first line with # followed by a space and text, and that
                // heading is kept. For example, "Spoken Path\nhello\n## Next" becomes "## Next".
                // If no such heading follows, the rest of the text is dropped.
                if (Regex.IsMatch(line, @"^\s*#{1,6}\s+\S"))
                    skipSpokenBlock = false;
                else
                    continue;
            }

            if (!skipSpokenBlock)
                outLines.Add(line);
        }

        return string.Join('\n', outLines);
    }

    /// <summary>
    /// IsModeBannerLine returns false for blank lines, so blank lines pass through this filter.
    /// </summary>
    private static string StripModeBannerLines(string text)
        => string.Join('\n',
            text.Split('\n').Where(l => !IsModeBannerLine(l)));

    private static string StripInstructionFingerprintLines(string text)
        => string.Join('\n',
            text.Split('\n').Where(line =>
            {
                // Unlike the leading echo strip, this filter keeps blank lines anywhere in the
                // text.
                var plain = StripMdMarkers(line.Trim());
                if (plain.Length == 0)
                    return true;

                // The phrase tests use the marker-stripped line, while the section-heading test
                // uses the raw line.
                return !IsInstructionFingerprintLine(plain)
                       && !IsModelReasoningLine(plain)
                       && !LessonSectionHeading.IsMatch(line);
            }));
}
