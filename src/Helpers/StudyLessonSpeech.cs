/*
 * Turns markdown lesson text into one line of plain text for text-to-speech, and joins a fallback
 * sentence from lesson parts. MarkdownToPlainForSpeech first swaps fenced and inline code for
 * numbered placeholders so the later markdown-stripping regexes cannot alter code. It then
 * flattens tables, removes headings, quotes, links, emphasis and list markers, and restores the
 * code. Last, it turns line breaks and dashes into spoken pauses via NormalizeDashesForSpeech. The
 * code lists are local to each call, so calls share no state.
 */
namespace BellaLio.App.Helpers;

/// <summary>Strips markdown for TTS and provides short fallback copy for Q&A speech.</summary>
public static class StudyLessonSpeech
{
    /// <summary>
    /// Both placeholders begin with U+E000, a Unicode private-use character, so ordinary lesson
    /// text is unlikely to contain them and the restore loops replace only what this method
    /// inserted.
    /// </summary>
    private const string CodeBlockPlaceholder = "\uE000CODE";
    private const string InlineCodePlaceholder = "\uE000INL";

    /// <summary>
    /// Converts markdown lesson text to plain speech: keeps code inside blocks/inline as spoken text
    /// (whitespace normalized), removes fences/backticks syntax, and never reads lone "backticks".
    /// </summary>
    public static string MarkdownToPlainForSpeech(string md)
    {
        // Null, empty or whitespace-only input yields an empty string rather than an exception.
        if (string.IsNullOrWhiteSpace(md))
        {
            return "";
        }

        // Line endings are unified to \n first because every later line-based rule splits or
        // anchors on \n only.
        var text = md.Replace("\r\n", "\n").Replace('\r', '\n');
        var fencedSpeech = new List<string>();
        var inlineSpeech = new List<string>();

        // Handles fenced blocks that have an opening line. Anything after the opening backticks,
        // such as a language tag, is dropped, and the body is captured lazily up to the next
        // fence; the s flag lets . cross newlines. Each body is flattened by CodeToSpeechLine, and
        // its list index becomes the placeholder number.
        text = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"(?is)```[^\n]*\n(.*?)```",
            m =>
            {
                fencedSpeech.Add(CodeToSpeechLine(m.Groups[1].Value));
                // The spaces around the placeholder keep it a separate word, so neighbouring
                // emphasis or link rules cannot merge with it.
                return $" {CodeBlockPlaceholder}{fencedSpeech.Count - 1} ";
            });

        // Catches single-line fences such as ```x = 1```, which have no newline after the opening
        // backticks and so were missed by the pattern above.
        text = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"(?is)```([^`]+)```",
            m =>
            {
                fencedSpeech.Add(CodeToSpeechLine(m.Groups[1].Value));
                return $" {CodeBlockPlaceholder}{fencedSpeech.Count - 1} ";
            });

        // Inline code spans cannot cross a line, and their content is only trimmed, not
        // line-joined.
        text = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"`([^`\n]+)`",
            m =>
            {
                inlineSpeech.Add(m.Groups[1].Value.Trim());
                return $" {InlineCodePlaceholder}{inlineSpeech.Count - 1} ";
            });

        // Tables are flattened before the pipe cleanup below, so each row becomes comma-separated
        // cells instead of loose spaces.
        text = ConvertMarkdownTables(text);
        // A whole line made of three or more rule characters (----, ***, ===, box-drawing lines)
        // becomes a bare line break.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?m)^\s*[=*_~#\-─—–]{3,}\s*$", "\n");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?m)^#{1,6}\s+", "");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?m)^>\s?", "");
        // The image rule runs before the link rule, which would otherwise turn "![alt](src)" into
        // "!alt".
        text = System.Text.RegularExpressions.Regex.Replace(text, @"!\[([^\]]*)\]\([^)]+\)", "$1");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\[([^\]]+)\]\([^)]+\)", "$1");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\*\*([^*]+)\*\*", "$1");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\*([^*]+)\*", "$1");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"__([^_]+)__", "$1");
        // The lookarounds strip only underscores that are not attached to word characters, so a
        // prose word like snake_case_name stays intact.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?<!\w)_([^_]+)_(?!\w)", "$1");
        // Bullet and numbered-list prefixes are removed, but each item still ends at a newline,
        // which later becomes a sentence break.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?m)^\s*[-*•]\s+", "");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?m)^\s*\d+\.\s+", "");

        // Inline code is restored before fenced code. Each kind uses its own prefix, so neither
        // loop touches the other's placeholders.
        for (var i = inlineSpeech.Count - 1; i >= 0; i--)
        {
            text = text.Replace($"{InlineCodePlaceholder}{i}", inlineSpeech[i]);
        }

        // Both restores run from the highest index down: placeholder 1 is a prefix of placeholder
        // 10, so restoring "1" first would also hit "10" and leave a trailing "0".
        for (var i = fencedSpeech.Count - 1; i >= 0; i--)
        {
            text = text.Replace($"{CodeBlockPlaceholder}{i}", fencedSpeech[i]);
        }

        // This runs after the restore, so pipes become spaces even inside restored code.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\|", " ");
        // A free-standing -- (not between word characters) becomes a comma pause, while text like
        // x--y is kept.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?<!\w)--+(?!\w)", ", ");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s*[=*_~#\-─—–]{3,}\s*", " ");
        // Runs of blank lines collapse first so a paragraph break gives one ". " instead of one
        // per newline; for example "A\n\nB" becomes "A. B", not "A. . B".
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\n{2,}", ". ");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\n", ". ");
        text = NormalizeDashesForSpeech(text);
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
        return text;
    }

    /// <summary>Turns dash separators into speakable pauses (not the word "dash").</summary>
    public static string NormalizeDashesForSpeech(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        // A bold lead-in followed by an en or em dash, as in "**Term** — meaning", becomes "Term,
        // meaning". This must run before the general dash rule, which would leave the asterisks
        // behind.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\*\*([^*]+)\*\*\s*[–—]\s*", "$1, ");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s*[–—]\s*", ", ");
        // Spaced hyphens between words ("A - B") become commas, while unspaced words like
        // well-known are untouched.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?<=\w)\s+-\s+(?=\w)", ", ");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s{2,}", " ");
        return text.Trim();
    }

    /// <summary>Short spoken fallback built from the point, the user's doubt (if any), chapter, and topic.</summary>
    public static string FallbackPlain(string topic, string chapter, string point, string? userDoubt = null)
    {
        // Blank parts are skipped before joining. With point "Verbs", no doubt, chapter "Ch 1" and
        // an empty topic, the result is "Verbs. Ch 1"; only the doubt is trimmed.
        if (!string.IsNullOrWhiteSpace(userDoubt))
        {
            return string.Join(
                ". ",
                new[] { point, userDoubt.Trim(), chapter, topic }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        return string.Join(
            ". ",
            new[] { point, chapter, topic }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// Joins the non-blank lines of a code body with ". " so each line is spoken as its own
    /// sentence; "a = 1\n\n  b = 2" becomes "a = 1. b = 2". A body with no non-blank lines gives an
    /// empty string.
    /// </summary>
    private static string CodeToSpeechLine(string raw)
    {
        var lines = raw.Split('\n')
            .Select(l => l.TrimEnd())
            .Where(l => l.Length > 0)
            .ToList();
        if (lines.Count == 0)
        {
            return "";
        }

        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(". ");
            }

            sb.Append(lines[i].Trim());
        }

        return sb.ToString();
    }

    /// <summary>
    /// Works line by line. Blank lines are kept as \n and separator rows are dropped. Any other
    /// line containing a pipe is treated as a table row, and its non-empty trimmed cells are joined
    /// with commas ("| a | b |" becomes "a, b"). Remaining lines pass through unchanged.
    /// </summary>
    private static string ConvertMarkdownTables(string text)
    {
        var lines = text.Split('\n');
        var sb = new System.Text.StringBuilder();
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (t.Length == 0)
            {
                sb.Append('\n');
                continue;
            }

            // This pattern also matches a plain --- rule line, so such a line is removed here
            // rather than by the rule-line regex in the caller.
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^\|?[\s\-:|]+\|?\s*$"))
            {
                continue;
            }

            if (t.Contains('|'))
            {
                var cells = t.Trim('|')
                    .Split('|')
                    .Select(c => c.Trim())
                    .Where(c => c.Length > 0);
                sb.AppendLine(string.Join(", ", cells));
            }
            else
            {
                sb.AppendLine(line);
            }
        }

        return sb.ToString();
    }
}
