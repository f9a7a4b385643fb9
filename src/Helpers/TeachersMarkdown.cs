/*
 * Cleans model markdown for classroom display and converts it into spreadsheet rows.
 * NormalizeForClassroom trims each line, drops table separator rows, flattens table rows into
 * bullets and collapses runs of blank lines. ToSheetRows runs that normalization first, then walks
 * the lines while tracking the current heading and subheading to label each detail row. When no
 * heading or detail row is produced, it falls back to a simpler sheet built from the text.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

public static class TeachersMarkdown
{
    /// <summary>Light cleanup of model output; markdown tables become bullet lines.</summary>
    public static string NormalizeForClassroom(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        var text = ChatDocumentExporter.NormalizeResponseText(raw);
        var lines = text.Split('\n');
        var sb = new StringBuilder();

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                sb.AppendLine();
                continue;
            }

            // Separator rows such as |---|:--:| hold only pipes, colons, dashes and spaces and
            // carry no content.
            if (IsTableSeparator(trimmed))
                continue;

            if (IsTableRow(trimmed))
            {
                // Empty cells and dash-only cells are dropped; for example '| Time | 10 min |'
                // yields two cells and becomes '- **Time:** 10 min'.
                var cells = ParseTableRow(trimmed)
                    .Where(c => c.Length > 0 && !IsAllDashes(c))
                    .ToList();
                if (cells.Count == 0)
                    continue;
                if (cells.Count == 1)
                    sb.AppendLine("- " + cells[0]);
                else if (cells.Count == 2)
                    sb.AppendLine($"- **{cells[0]}:** {cells[1]}");
                else
                    sb.AppendLine("- " + string.Join(" — ", cells));
                continue;
            }

            sb.AppendLine(trimmed);
        }

        // Three or more newlines collapse into a single blank line, and the final Trim removes
        // leading and trailing blank lines.
        return Regex.Replace(sb.ToString(), @"\n{3,}", "\n\n").Trim();
    }

    private static bool IsTableRow(string line)
    {
        if (line.Count(c => c == '|') < 1)
            return false;
        // At least two non-empty pipe-separated parts are required, so 'a | b' counts as a row but
        // '| note' does not.
        return line.Split('|', StringSplitOptions.TrimEntries).Count(p => p.Length > 0) >= 2;
    }

    private static bool IsTableSeparator(string line)
    {
        var core = line.Replace("|", "").Replace(":", "").Replace("-", "").Replace(" ", "");
        // The dash check keeps a line made only of pipes or colons from being taken as a
        // separator.
        return core.Length == 0 && line.Contains('-');
    }

    private static bool IsAllDashes(string s)
    {
        return s.Length > 0 && s.All(c => c is ' ' or '-' or ':');
    }

    private static List<string> ParseTableRow(string line)
    {
        return line.Trim().Trim('|').Split('|').Select(c => StripInline(c.Trim())).ToList();
    }

    private static string StripInline(string s)
    {
        return s.Replace("**", "").Replace("__", "").Replace("`", "").Trim();
    }

    /// <summary>Turn teaching markdown into title + Section/Detail sheet rows.</summary>
    public static List<List<string>> ToSheetRows(string title, string? markdown)
    {
        var text = NormalizeForClassroom(markdown ?? "");
        var rows = new List<List<string>>
        {
            new() { title },
            new() { "Section", "Detail" }
        };

        string? section = null;
        string? sub = null;

        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;

            // Both '# ' and '## ' headings start a new section row and clear the subheading, while
            // '### ' only sets the subheading that is joined to the section label.
            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                section = StripInline(line[2..]);
                sub = null;
                rows.Add([section, ""]);
                continue;
            }

            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                section = StripInline(line[3..]);
                sub = null;
                rows.Add([section, ""]);
                continue;
            }

            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                sub = StripInline(line[4..]);
                continue;
            }

            var detail = line;
            if (detail.StartsWith("- ", StringComparison.Ordinal) ||
                detail.StartsWith("* ", StringComparison.Ordinal) ||
                detail.StartsWith("• ", StringComparison.Ordinal))
            {
                detail = detail[2..].Trim();
            }

            detail = StripInline(detail);
            if (detail.Length == 0)
                continue;

            // For example, under '## Warm-up' and '### Pairs', the line '- Discuss' becomes the
            // row ['Warm-up · Pairs', 'Discuss']; before any heading the label is 'Content'.
            var label = string.IsNullOrWhiteSpace(sub)
                ? string.IsNullOrWhiteSpace(section) ? "Content" : section
                : $"{section} · {sub}";

            rows.Add([label, detail]);
        }

        // The title and header rows are always present, so a count above two means at least one
        // heading or detail row was added.
        return rows.Count > 2 ? rows : ChatDocumentExporter.BuildSimpleSheetRows(text);
    }
}
