/*
 * Turns a chat reply into a saved PDF or workbook. The text is first normalised through
 * ChatMarkdownUtils. LinesWithEmphasis then reduces the markdown to plain lines flagged bold or
 * not, and the PDF exporter lays these out with one vertical cursor, moving to a fresh page and
 * graphics object when the next line would pass PageBottom. BuildSimpleSheetRows turns the same
 * text into rows that ClassroomDataExport writes as one sheet. Both exporters name the file from a
 * sanitised title plus the current Unix time in milliseconds, inside the folder
 * ResolveOutputDirectory creates.
 */
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace BellaLio.App.Helpers;

/// <summary>
/// Saves chat replies as PDF or Excel files under Documents\BellaLio\Chats, and turns markdown
/// replies into the plain lines and sheet rows that the document exporters write.
/// </summary>
public static class ChatDocumentExporter
{
    /// <summary>
    /// Page geometry in points. Text is wrapped to PageWidth minus both margins, and a line is
    /// drawn only while its y plus its advance stays at or above PageBottom.
    /// </summary>
    private const double PageWidth = 595;
    private const double PageHeight = 842;
    private const double Margin = 40;
    private const double PageBottom = 790;

    private static readonly Regex HeadingRegex = new(@"^#{1,6}\s*", RegexOptions.Compiled);
    private static readonly Regex BulletRegex = new(@"^(?:[-*•+])\s+", RegexOptions.Compiled);
    private static readonly Regex RuleRegex = new(@"^(\*{3,}|-{3,}|_{3,})$", RegexOptions.Compiled);
    private static readonly Regex LinkRegex = new(@"\[([^\]]+)\]\(([^)\s]+)\)", RegexOptions.Compiled);
    /// <summary>
    /// Matches a single * or _ pair not touching a word character or another asterisk, so
    /// snake_case names stay intact; it runs after ** and __ are removed, turning "*note*" into
    /// "note".
    /// </summary>
    private static readonly Regex ItalicRegex = new(@"(?<![\w*])[*_](\S(?:[^*_\n]*?\S)?)[*_](?![\w*])", RegexOptions.Compiled);

    public static string ResolveOutputDirectory()
    {
        // Create: the Documents folder may not exist yet (GetFolderPath would then return "").
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        var dir = Path.Combine(docs, "BellaLio", "Chats");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Model output with unified line endings, no trailing spaces and single blank lines.</summary>
    public static string NormalizeResponseText(string? raw) => ChatMarkdownUtils.NormalizeDisplayMarkdown(raw);

    /// <summary>
    /// Plain document lines: headings and whole-line bold titles come back bold, bullets as "• "
    /// lines, table rows as cells joined with " | ", and blank lines as empty entries. Inline
    /// markup is removed.
    /// </summary>
    public static IEnumerable<(string Text, bool Bold)> LinesWithEmphasis(string? text)
    {
        foreach (var raw in NormalizeResponseText(text).Split('\n'))
        {
            var line = raw.Trim();
            // Only the fence lines are dropped; the code inside a fence still comes out as
            // ordinary lines.
            if (line.StartsWith("```", StringComparison.Ordinal))
                continue;
            if (line.Length == 0 || RuleRegex.IsMatch(line))
            {
                yield return ("", false);
                continue;
            }
            // Must run before IsTableRow, since "|---|---|" also has two non-empty parts and would
            // otherwise be emitted as a row of dashes.
            if (IsTableSeparator(line))
                continue;
            if (IsTableRow(line))
            {
                yield return (string.Join(" | ", TableCells(line)), false);
                continue;
            }
            if (HeadingRegex.IsMatch(line))
            {
                yield return (StripInline(HeadingRegex.Replace(line, "")), true);
                continue;
            }
            // Exactly four asterisks means one bold span covering the whole line, so "**a** and
            // **b**" (eight) stays normal text; Length > 4 rules out a bare "****".
            if (line.Length > 4 && line.StartsWith("**", StringComparison.Ordinal)
                && line.EndsWith("**", StringComparison.Ordinal) && line.Count(c => c == '*') == 4)
            {
                yield return (StripInline(line[2..^2]), true);
                continue;
            }
            // Numbered items such as "1. step" do not match and fall through as plain lines.
            if (BulletRegex.IsMatch(line))
            {
                yield return ("• " + StripInline(BulletRegex.Replace(line, "")), false);
                continue;
            }
            yield return (StripInline(line), false);
        }
    }

    /// <summary>One row per non-empty line; markdown table rows keep one cell per column.</summary>
    public static List<List<string>> BuildSimpleSheetRows(string? text)
    {
        var rows = new List<List<string>>();
        foreach (var raw in NormalizeResponseText(text).Split('\n'))
        {
            var line = raw.Trim();
            if (IsTableSeparator(line))
                continue;
            // Table rows are caught here, before LinesWithEmphasis, so each cell keeps its own
            // column instead of being joined with " | ".
            if (IsTableRow(line))
            {
                rows.Add(TableCells(line));
                continue;
            }
            // A single line goes through LinesWithEmphasis, so blank lines, rules and fence lines
            // come back empty and are skipped.
            foreach (var (cell, _) in LinesWithEmphasis(line))
            {
                if (cell.Length > 0)
                    rows.Add([cell]);
            }
        }
        return rows;
    }

    /// <summary>Writes an .xlsx with the title in the first row and the text below; returns its path.</summary>
    public static string ExportExcelToUserDocuments(string title, string text)
    {
        var path = Path.Combine(ResolveOutputDirectory(),
            $"{SafeFileName(title)}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.xlsx");
        // A null title still gives a "Chat" first row, while the file name falls back to "chat".
        var rows = new List<List<string>> { new() { title ?? "Chat" } };
        rows.AddRange(BuildSimpleSheetRows(text));
        ClassroomDataExport.WriteXlsxFile(path, "Chat", rows);
        return path;
    }

    /// <summary>Writes an A4 PDF with a title band and the text as wrapped lines; returns its path.</summary>
    public static string ExportPdfToUserDocuments(string title, string text)
    {
        // The font resolver has to be in place before the first PdfFonts.Create call below.
        PdfFonts.EnsureResolver();
        var path = Path.Combine(ResolveOutputDirectory(),
            $"{SafeFileName(title)}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.pdf");

        using var doc = new PdfDocument();
        doc.Info.Title = title ?? "Chat";
        var fontTitle = PdfFonts.Create(18, XFontStyle.Bold);
        var fontBody = PdfFonts.Create(10.5);
        var fontBold = PdfFonts.Create(12, XFontStyle.Bold);
        var fontCaption = PdfFonts.Create(8, XFontStyle.Italic);

        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(PageWidth);
        page.Height = XUnit.FromPoint(PageHeight);
        var gfx = XGraphics.FromPdfPage(page);
        var maxWidth = PageWidth - 2 * Margin;

        // The band is 70 points tall; at most two title lines are drawn at y 30 and 50, and body
        // text always starts at 95.
        gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(37, 99, 235)), 0, 0, PageWidth, 70);
        var y = 30d;
        foreach (var line in WrapText(title ?? "Chat", fontTitle, gfx, maxWidth).Take(2))
        {
            gfx.DrawString(line, fontTitle, XBrushes.White, Margin, y);
            y += 20;
        }
        y = 95;

        foreach (var (lineText, bold) in LinesWithEmphasis(text))
        {
            if (lineText.Length == 0)
            {
                // A gap is added without a page check; if it pushes y too far, the next drawn line
                // starts a new page.
                y += 8;
                continue;
            }
            var font = bold ? fontBold : fontBody;
            var advance = bold ? 18.0 : 15.0;
            // Bold lines get 4 extra points above them as well as the larger 18-point advance.
            if (bold)
                y += 4;
            foreach (var line in WrapText(lineText, font, gfx, maxWidth))
            {
                if (y + advance > PageBottom)
                {
                    // The previous page's graphics are disposed before switching. Continuation
                    // pages have no title band and start at y 50.
                    gfx.Dispose();
                    page = doc.AddPage();
                    page.Width = XUnit.FromPoint(PageWidth);
                    page.Height = XUnit.FromPoint(PageHeight);
                    gfx = XGraphics.FromPdfPage(page);
                    y = Margin + 10;
                }
                gfx.DrawString(line, font, XBrushes.Black, Margin, y);
                y += advance;
            }
        }

        // gfx now belongs to the last page, so only that page gets the caption, dated in local
        // time.
        gfx.DrawString(
            $"Exported from BellaLio · {DateTime.Now:MMMM d, yyyy}",
            fontCaption,
            XBrushes.Gray,
            new XRect(0, PageHeight - 28, PageWidth, 20),
            XStringFormats.TopCenter);
        gfx.Dispose();
        doc.Save(path);
        return path;
    }

    private static bool IsTableRow(string line) =>
        line.Contains('|') && line.Split('|', StringSplitOptions.TrimEntries).Count(p => p.Length > 0) >= 2;

    private static bool IsTableSeparator(string line) =>
        line.Contains('-') && line.Contains('|')
        && line.Replace("|", "").Replace(":", "").Replace("-", "").Trim().Length == 0;

    private static List<string> TableCells(string line) =>
        line.Trim().Trim('|').Split('|').Select(c => StripInline(c.Trim())).ToList();

    private static string StripInline(string s)
    {
        var t = LinkRegex.Replace(s, "$1 ($2)");
        t = t.Replace("**", "").Replace("__", "").Replace("~~", "").Replace("`", "")
            .Replace("<u>", "").Replace("</u>", "");
        return ItalicRegex.Replace(t, "$1").Trim();
    }

    private static string SafeFileName(string? name)
    {
        // Spaces and invalid file-name characters split the name, empty runs are dropped and the
        // pieces are joined with "_": "  My  report " becomes "My_report".
        var safe = string.Join("_", (name ?? "").Trim()
            .Split(Path.GetInvalidFileNameChars().Append(' ').ToArray(), StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(safe))
            safe = "chat";
        // Names are cut to 48 characters so the timestamp suffix keeps the path short.
        return safe.Length > 48 ? safe[..48] : safe;
    }

    private static IEnumerable<string> WrapText(string text, XFont font, XGraphics gfx, double maxWidth)
    {
        var current = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var piece = word;
            // A word wider than the line is cut into pieces that fit.
            while (gfx.MeasureString(piece, font).Width > maxWidth && piece.Length > 1)
            {
                var n = piece.Length - 1;
                // Counts down to the longest prefix that fits, but never below one character, so
                // each pass shortens piece and the loop ends.
                while (n > 1 && gfx.MeasureString(piece[..n], font).Width > maxWidth)
                    n--;
                if (current.Length > 0)
                {
                    yield return current;
                    current = "";
                }
                yield return piece[..n];
                piece = piece[n..];
            }

            var candidate = current.Length == 0 ? piece : current + " " + piece;
            // The first piece on a line is always taken, even if it alone is wider than maxWidth.
            if (current.Length > 0 && gfx.MeasureString(candidate, font).Width > maxWidth)
            {
                yield return current;
                current = piece;
            }
            else
            {
                current = candidate;
            }
        }
        // Emits the last partial line; text with no words yields no lines at all.
        if (current.Length > 0)
            yield return current;
    }
}
