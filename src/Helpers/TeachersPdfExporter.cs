/*
 * Writes a teacher's text to a PDF and an Excel workbook under Documents/BellaLio/Teachers.
 * ExportPdfAndExcel normalizes the body once and takes one UTC millisecond stamp, so both files
 * share the base name "{title}_{stamp}". The PDF exporter draws a coloured header, then lays body
 * lines down the page with a running y cursor. It starts a fresh A4 page whenever the next item
 * would pass PageBottom. WrapText measures text with the current graphics object to split lines
 * that fit the printable width.
 */
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>PDF export for Teachers reference outputs.</summary>
public static class TeachersPdfExporter
{
    /// <summary>
    /// All values are in PDF points. PageBottom sits at 780 of 842, which leaves room for the
    /// footer caption drawn at 814.
    /// </summary>
    private const double MarginLeft = 40;
    private const double MarginTop = 40;
    private const double PageBottom = 780;

    /// <summary>
    /// Creates the folder when it is missing. An existing folder is left as it is, so every call
    /// can run this first.
    /// </summary>
    public static string ResolveOutputDirectory()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var root = Path.Combine(docs, "BellaLio", "Teachers");
        Directory.CreateDirectory(root);
        return root;
    }

    public static (string PdfPath, string XlsxPath) ExportPdfAndExcel(string title, string subtitle, string body)
    {
        body = TeachersMarkdown.NormalizeForClassroom(body);
        var stampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var pdf = ExportToUserDocuments(title, subtitle, body, stampMs);
        var xlsx = ExportExcelToUserDocuments(title, body, stampMs);
        return (pdf, xlsx);
    }

    /// <summary>
    /// A null stampMs takes a fresh stamp, and a null title becomes "Teachers" in the sheet rows.
    /// The body is not normalized here, so only callers going through ExportPdfAndExcel get
    /// normalized Excel content.
    /// </summary>
    public static string ExportExcelToUserDocuments(string title, string body, long? stampMs = null)
    {
        var dir = ResolveOutputDirectory();
        var safeTitle = SafeFileName(title);
        var stamp = stampMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var path = Path.Combine(dir, $"{safeTitle}_{stamp}.xlsx");
        var rows = TeachersMarkdown.ToSheetRows(title ?? "Teachers", body ?? "");
        ClassroomDataExport.WriteXlsxFile(path, "Teachers", rows);
        return path;
    }

    public static string ExportToUserDocuments(string title, string subtitle, string body, long? stampMs = null)
    {
        PdfFonts.EnsureResolver();

        var dir = ResolveOutputDirectory();
        var safeTitle = SafeFileName(title);
        var stamp = stampMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var path = Path.Combine(dir, $"{safeTitle}_{stamp}.pdf");

        using var doc = new PdfDocument();
        doc.Info.Title = title;
        var page = doc.AddPage();
        // 595 × 842 points is A4 portrait.
        page.Width = XUnit.FromPoint(595);
        page.Height = XUnit.FromPoint(842);
        var gfx = XGraphics.FromPdfPage(page);
        var y = 0d;

        var accent = new XSolidBrush(XColor.FromArgb(146, 95, 43));
        var soft = new XSolidBrush(XColor.FromArgb(255, 212, 168));
        var fontTitle = PdfFonts.Create(18, XFontStyle.Bold);
        var fontSub = PdfFonts.Create(11, XFontStyle.Regular);
        var fontBody = PdfFonts.Create(10, XFontStyle.Regular);
        var fontBold = PdfFonts.Create(12, XFontStyle.Bold);
        var fontCaption = PdfFonts.Create(8, XFontStyle.Italic);

        gfx.DrawRectangle(accent, 0, 0, page.Width.Point, 90);
        gfx.DrawRectangle(soft, 0, 90, page.Width.Point, 4);
        DrawLine(title, fontTitle, XBrushes.White, MarginLeft, 22, page.Width.Point - 80, 20);
        if (!string.IsNullOrWhiteSpace(subtitle))
            DrawLine(subtitle, fontSub, new XSolidBrush(XColor.FromArgb(255, 247, 237)), MarginLeft, 52, page.Width.Point - 80, 14);

        y = 110;
        // This reassigns the captured page, gfx and y, so every later draw lands on the new page.
        // The old graphics object is disposed before the page is swapped. Continuation pages start
        // at MarginTop (40), not at 110.
        void NewPage()
        {
            gfx.Dispose();
            page = doc.AddPage();
            page.Width = XUnit.FromPoint(595);
            page.Height = XUnit.FromPoint(842);
            gfx = XGraphics.FromPdfPage(page);
            y = MarginTop;
        }

        void EnsureSpace(double needed)
        {
            if (y + needed > PageBottom)
                NewPage();
        }

        void DrawLine(string text, XFont font, XBrush brush, double x, double lineY, double width, double height)
        {
            var yy = lineY;
            foreach (var line in WrapText(text, font, gfx, width))
            {
                gfx.DrawString(line, font, brush, x, yy);
                yy += height;
            }
        }

        // 595 − 40 − 40 = 515 points of usable width.
        var maxWidth = page.Width.Point - MarginLeft - MarginLeft;
        foreach (var (text, bold) in ChatDocumentExporter.LinesWithEmphasis(TeachersMarkdown.NormalizeForClassroom(body)))
        {
            var font = bold ? fontBold : fontBody;
            // This is the line advance. Headings step 18+4 = 22 points and regular lines step 14+2
            // = 16.
            var size = bold ? 18.0 : 14.0;
            if (string.IsNullOrEmpty(text))
            {
                // Blank lines add an 8-point gap without a page check. The next drawn line's
                // EnsureSpace covers any overflow.
                y += 8;
                continue;
            }

            if (bold)
            {
                // A heading reserves 28 points, so it does not sit alone at a page bottom, and
                // then gets 6 points of space above it.
                EnsureSpace(size + 10);
                y += 6;
            }

            foreach (var line in WrapText(text, font, gfx, maxWidth))
            {
                EnsureSpace(size + 2);
                gfx.DrawString(line, font, XBrushes.Black, MarginLeft, y);
                y += size + (bold ? 4 : 2);
            }
        }

        // The caption is placed at a fixed spot near the page bottom, whatever y is. A new page is
        // taken only when y is past 756.
        EnsureSpace(24);
        gfx.DrawString(
            $"Generated with BellaLio Teachers · {DateTime.Now:MMMM d, yyyy}",
            fontCaption,
            XBrushes.Gray,
            new XRect(0, page.Height.Point - 28, page.Width.Point, 20),
            XStringFormats.TopCenter);

        // The graphics object is disposed before Save, so drawing on the last page is complete.
        gfx.Dispose();
        doc.Save(path);
        return path;
    }

    private static string SafeFileName(string name)
    {
        var cleaned = (name ?? "").Replace('—', '-').Replace('–', '-').Replace('|', '-').Trim();
        // Runs of invalid filename characters collapse into one underscore, e.g.
        // "Fractions/Decimals" becomes "Fractions_Decimals".
        var safe = string.Join("_", cleaned.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(safe)) safe = "teachers";
        // Long titles are cut to their first 48 characters.
        return safe.Length > 48 ? safe[..48] : safe;
    }

    /// <summary>
    /// First, any single word wider than maxWidth is broken into character chunks. Then the pieces
    /// are joined greedily with spaces while the measured width still fits.
    /// </summary>
    private static IEnumerable<string> WrapText(string text, XFont font, XGraphics gfx, double maxWidth)
    {
        if (string.IsNullOrEmpty(text)) { yield return ""; yield break; }
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A string of only spaces comes back unchanged as one line.
        if (words.Length == 0) { yield return text; yield break; }

        var lines = new List<string>();
        foreach (var word in words)
        {
            var w = gfx.MeasureString(word, font);
            if (w.Width <= maxWidth) { lines.Add(word); continue; }
            var chunk = "";
            foreach (var ch in word)
            {
                var candidate = chunk + ch;
                // The chunk.Length check keeps at least one character per chunk, even when a
                // single character is wider than maxWidth.
                if (chunk.Length > 0 && gfx.MeasureString(candidate, font).Width > maxWidth)
                {
                    lines.Add(chunk);
                    chunk = ch.ToString();
                }
                else chunk = candidate;
            }
            if (chunk.Length > 0) lines.Add(chunk);
        }

        if (lines.Count == 0) { yield return text; yield break; }
        var cur = lines[0];
        for (var i = 1; i < lines.Count; i++)
        {
            var next = cur + " " + lines[i];
            var size = gfx.MeasureString(next, font);
            if (size.Width <= maxWidth) { cur = next; continue; }
            yield return cur;
            cur = lines[i];
        }
        yield return cur;
    }
}
