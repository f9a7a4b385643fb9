using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

public static class ResumeTextCleaner
{
    // A sentence that runs straight into a "Title — Role" header: break the
    // line after the full stop so the header starts on its own line.
    private static readonly Regex PdfTextLayerStartRegex =
        new(@"(?<=[a-z0-9])\.\s*(?=[A-Z][^\n.]{1,60}?\s[—–]\s)", RegexOptions.Compiled);

    // Inline "-" or "•" bullets after a word, full stop or closing bracket
    // (e.g. "Discussions) - Aligned") are turned back into list lines.
    private static readonly Regex PdfTextLayerBulletRegex =
        new(@"(?<=[)\]\w\.])\s*[-•]\s+", RegexOptions.Compiled);

    // Markdown heading prefixes (### Title) — strip the prefix.
    private static readonly Regex MarkdownHeadingRegex =
        new(@"^#{1,6}\s*", RegexOptions.Compiled);

    // Horizontal rule / divider lines that sometimes appear in results.
    private static readonly Regex DividerLineRegex =
        new(@"^[\-\*_=·•\s]{3,}$", RegexOptions.Compiled);

    // Standalone meta-section headers that should never appear in the saved
    // resume — they're commentary from the AI, not part of the CV. Cut the
    // body at the first of these we encounter.
    private static readonly Regex MetaHeaderRegex = new(
        @"^(additional information|other information|extra information|" +
        @"polish tips?|tips|notes?|suggestions?|recommendations?|" +
        @"recommended(\s+next)?(\s+(steps?|actions?))?|next\s+actions?|next\s+steps?|action items?|" +
        @"further\s+(improvements?|suggestions?|steps?|actions?)|" +
        @"improvements?|areas?\s+(for|to)\s+improve\w*|things?\s+to\s+improve|" +
        @"changes?\s+made|summary of changes|what\s+(i|we)\s+changed|" +
        @"disclaimer|references?|declaration|objective|about( me)?|languages?|interests?|hobbies)" +
        @"\s*[:\-–—]?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Markdown table alignment cell, e.g. "---" or ":--:"
    private static readonly Regex TableSeparatorRegex =
        new(@"^:?-{2,}:?$", RegexOptions.Compiled);

    // Closing chatter the AI sometimes tacks onto the final section.
    private static readonly Regex ClosingChatterRegex =
        new(@"^(feel free|let me know|i hope|hope (this|that)|would you like|please note|note that|as requested|p\.?s\.?\b|i can help)\b",
             RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Truncate the LLM response at the first "meta-section" header so commentary
    /// like "Additional Information", "Next steps", "Polish tips" etc. doesn't
    /// end up in the saved resume body. Keeps everything before that point.
    /// </summary>
    public static string CutAtMetaTail(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return "";

        // Lines split on LF only after dropping CR, so CRLF and LF input are handled the same.
        var rawLines = body.Replace("\r", "").Split('\n');
        var kept = new List<string>(rawLines.Length);

        foreach (var raw in rawLines)
        {
            var trimmed = raw.Trim();
            trimmed = MarkdownHeadingRegex.Replace(trimmed, "");
            // Bullet and dash prefixes are removed so "- Notes:" is still seen as a header.
            trimmed = trimmed.TrimStart('-', '*', '•', '–', '—', ' ').Trim();
            // Strip light emphasis so "**Things to improve:**" still matches.
            trimmed = trimmed.Replace("**", "").Replace("__", "").Replace("*", "").Trim();

            // Everything from the first meta header or closing remark onward is dropped, including
            // any real content after it.
            if (trimmed.Length > 0 &&
                (MetaHeaderRegex.IsMatch(trimmed) || ClosingChatterRegex.IsMatch(trimmed)))
                break;

            // The untrimmed line is kept so indentation and markdown survive; CleanSection handles
            // those later.
            kept.Add(raw);
        }

        return string.Join("\n", kept).Trim();
    }

    /// <summary>
    /// Clean a resume section body by removing common AI artifacts:
    /// - Markdown headings (## Title → Title)
    /// - Horizontal rules (---, ***, ___)
    /// - Tables → label lines followed by "- " bullets
    /// - Inline markdown emphasis (**bold**, *italic*, `code`)
    /// - Blank lines
    /// </summary>
    public static string CleanSection(string body)
    {
        var lines = CleanLines(body).ToList();
        return lines.Count == 0 ? "" : string.Join("\n", lines);
    }

    /// <summary>
    /// Replace markdown tables with plain lines. The header row and alignment
    /// rows are dropped. A one-cell row becomes a "- " bullet; a two-cell row
    /// becomes its label on one line and a bullet with the content; wider rows
    /// become "first — second" followed by a bullet with the remaining cells.
    /// </summary>
    private static string UnwrapMarkdownTables(string input)
    {
        // With no pipe there can be no table, so the input is returned unchanged.
        if (input.IndexOf('|') < 0) return input;

        var outLines = new List<string>();
        var tableBuffer = new List<string>();

        void FlushTable()
        {
            if (tableBuffer.Count == 0) return;
            foreach (var row in RewriteTable(tableBuffer))
                outLines.Add(row);
            tableBuffer.Clear();
        }

        foreach (var line in input.Split('\n'))
        {
            if (IsTableRow(line))
            {
                tableBuffer.Add(line);
                continue;
            }

            // Any non-table line ends the current table, so two tables split by text are rewritten
            // separately.
            FlushTable();
            outLines.Add(line);
        }

        FlushTable();
        return string.Join("\n", outLines);
    }

    private static bool IsTableRow(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length == 0) return false;
        // A line starting with "|" counts as a row even with one pipe; otherwise two pipes are
        // needed, so "a | b" alone is not a row.
        if (trimmed.StartsWith("|")) return true;

        var pipeCount = 0;
        foreach (var c in trimmed)
            if (c == '|') pipeCount++;
        return pipeCount >= 2;
    }

    private static string[] SplitTableRow(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.StartsWith("|")) trimmed = trimmed[1..];
        if (trimmed.EndsWith("|")) trimmed = trimmed[..^1];
        var cells = trimmed.Split('|');
        for (var i = 0; i < cells.Length; i++) cells[i] = cells[i].Trim();
        return cells;
    }

    private static bool IsAlignmentRow(string[] cells)
    {
        var sawAlignment = false;
        foreach (var cell in cells)
        {
            // Empty cells, such as those left by a trailing "||", are ignored; a row of only empty
            // cells is not an alignment row.
            if (cell.Length == 0) continue;
            if (!TableSeparatorRegex.IsMatch(cell))
                return false;
            sawAlignment = true;
        }
        return sawAlignment;
    }

    private static IEnumerable<string> RewriteTable(List<string> rows)
    {
        var parsedRows = rows.Select(SplitTableRow).ToList();
        var alignmentIndices = new HashSet<int>();
        var headerEndIndex = -1;

        // Every alignment row is dropped, but only the first marks where the header is.
        for (var i = 0; i < parsedRows.Count; i++)
            if (IsAlignmentRow(parsedRows[i]))
            {
                alignmentIndices.Add(i);
                if (headerEndIndex < 0) headerEndIndex = i;
            }

        // The row just above the first alignment row is the header: drop it too.
        if (headerEndIndex > 0)
            alignmentIndices.Add(headerEndIndex - 1);

        var result = new List<string>();
        for (var i = 0; i < parsedRows.Count; i++)
        {
            if (alignmentIndices.Contains(i))
                continue;
            // Empty cells are dropped before counting, so "| a | | b |" is handled as a two-cell
            // row.
            var row = parsedRows[i].Where(c => c.Length > 0).ToArray();
            if (row.Length == 0) continue;

            if (row.Length == 1)
                result.Add($"- {row[0]}");
            else if (row.Length == 2)
            {
                result.Add(row[0]);
                result.Add($"- {row[1]}");
            }
            else
            {
                result.Add($"{row[0]} — {row[1]}");
                // Example: "Python | 5 yrs | Django | APIs" gives "Python — 5 yrs" then "- Django;
                // APIs".
                result.Add($"- {string.Join("; ", row.Skip(2))}");
            }
        }
        return result;
    }

    private static string CleanSectionLine(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.Length == 0) return "";
        trimmed = MarkdownHeadingRegex.Replace(trimmed, "");
        trimmed = StripMarkdownEmphasis(trimmed);
        return trimmed.Trim();
    }

    private static string StripMarkdownEmphasis(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        var sb = new System.Text.StringBuilder(text.Length);
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];

            if (c == '*')
            {
                i++;
                continue;
            }

            if (c == '`')
            {
                i++;
                continue;
            }

            // Only "__" is stripped; a single "_" is kept so names like snake_case stay intact.
            if (c == '_' && i + 1 < text.Length && text[i + 1] == '_')
            {
                i += 2;
                continue;
            }

            sb.Append(c);
            i++;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Yield the cleaned, non-empty lines of a section body.
    /// </summary>
    public static IEnumerable<string> CleanLines(string? body)
    {
        // Lazy iterator: nothing is cleaned until the result is enumerated, and null or whitespace
        // yields no lines.
        if (string.IsNullOrWhiteSpace(body)) yield break;

        // Unwrap tables first, then give sentence-ending headers and inline
        // bullets their own lines.
        var normalised = body.Replace("\r", "");
        // Tables go first; the bullet regex would otherwise split cell text such as "a - b" before
        // the rows are parsed.
        normalised = UnwrapMarkdownTables(normalised);
        normalised = PdfTextLayerStartRegex.Replace(normalised, ".\n");
        // Also matches hyphens between words, so "full-time" is split into a new bullet line.
        normalised = PdfTextLayerBulletRegex.Replace(normalised, "\n- ");
        var rawLines = normalised.Split('\n');
        foreach (var raw in rawLines)
        {
            var trimmed = CleanSectionLine(raw);
            if (trimmed.Length == 0) continue;
            // Checked after emphasis is removed, so a "***" line is already empty by here and was
            // skipped above.
            if (DividerLineRegex.IsMatch(trimmed)) continue;

            yield return trimmed;
        }
    }
}
