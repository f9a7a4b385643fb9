/*
 * Builds a one-person resume as an A4 PDF with PdfSharpCore, lays it out in one of three styles,
 * saves it under the user's folders and returns the file path. ExportToUserDocuments registers the
 * font resolver before any font is created, then hands a fresh document to ExportClassic,
 * ExportModern or ExportMinimal. Each layout draws from the top down with a running y cursor.
 * Local EnsureSpace and NewPage functions stamp the footer, dispose the page's graphics and open a
 * new page once content would pass ContentBottom. Role-style text is broken into
 * header-plus-bullet blocks by ParseRoleEntries, and all text lines come from
 * ResumeTextCleaner.CleanLines and are word-wrapped by measuring with the page graphics.
 */
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using BellaLio.App.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Exports resume content as a professional PDF (PDFsharpCore).
/// </summary>
public static class ResumePdfExporter
{
    /// <summary>
    /// Matches a year of the form 19xx or 20xx in one of two shapes. The first is after an opening
    /// parenthesis, as in "(2021". The second is before a hyphen, en dash or em dash, optionally
    /// followed by "Present" or another year, as in "2019 – Present" or "2019-2021". IgnoreCase
    /// lets "present" match too.
    /// </summary>
    private static readonly Regex ResumeRoleHeaderPattern = new(
        @"\(\s*(19|20)\d{2}|\b(19|20)\d{2}\s*[–—-]\s*(Present|(19|20)\d{2})?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A4 size in PDF points: 595 × 842.
    /// </summary>
    private const double A4W = 595;
    private const double A4H = 842;
    /// <summary>
    /// With 40pt on each side the text column is 595 − 80 = 515pt wide, which is where the literal
    /// 515 wrap widths below come from.
    /// </summary>
    private const double Margin = 40;
    private const double LineHeight = 12.5;
    /// <summary>
    /// Lowest y any body line may reach; the footer sits below it, in the strip from 824 to 838 on
    /// an A4 page.
    /// </summary>
    private const double ContentBottom = 800;

    /// <summary>
    /// Returns the full path of the written PDF, or throws IOException when the saved file is
    /// missing or smaller than 100 bytes.
    /// </summary>
    public static string ExportToUserDocuments(
        CareerLaunchData data,
        ResumePdfTemplate template = ResumePdfTemplate.Classic)
    {
        PdfFonts.EnsureResolver();
        var outputDir = ResolveOutputDirectory();
        Directory.CreateDirectory(outputDir);

        // Splits the name on characters that are invalid in file names and rejoins the pieces with
        // "_", so "A/B" becomes "A_B"; a name made only of such characters ends up empty and falls
        // back to "resume".
        var safeName = string.Join("_", data.FullName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "resume";
        // The Unix-millisecond suffix gives each export its own file name instead of overwriting
        // the previous one.
        var file = Path.Combine(outputDir, $"{safeName}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.pdf");

        using var doc = new PdfDocument();
        doc.Info.Title = "Resume — " + data.FullName;
        doc.Info.Author = "BellaLio Career Launch";

        // Any value other than Modern or Minimal, Classic included, gets the classic layout.
        switch (template)
        {
            case ResumePdfTemplate.Modern:
                ExportModern(doc, data);
                break;
            case ResumePdfTemplate.Minimal:
                ExportMinimal(doc, data);
                break;
            default:
                ExportClassic(doc, data);
                break;
        }

        doc.Save(file);

        // A file under 100 bytes is treated as a failed write, even though Save returned normally.
        if (!File.Exists(file) || new FileInfo(file).Length < 100)
            throw new IOException("PDF file was not written correctly.");

        return file;
    }

    /// <summary>
    /// Prefers Documents/BellaLio/Resumes; if that path is blank or creating it throws, the
    /// exception is swallowed and LocalApplicationData/BellaLio/Resumes is used, whose creation is
    /// not guarded and so can throw to the caller.
    /// </summary>
    public static string ResolveOutputDirectory()
    {
        try
        {
            var my = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrWhiteSpace(my))
            {
                var dir = Path.Combine(my, "BellaLio", "Resumes");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        catch { }

        var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaLio", "Resumes");
        Directory.CreateDirectory(fallback);
        return fallback;
    }

    private static void ExportClassic(PdfDocument doc, CareerLaunchData data)
    {
        // Paginated — blue header + bold section rules (default template)
        var titleFont = PdfFonts.Create(20, XFontStyle.Bold);
        var headlineFont = PdfFonts.Create(11, XFontStyle.Regular);
        var metaFont = PdfFonts.Create(9, XFontStyle.Regular);
        var sectionFont = PdfFonts.Create(10.5, XFontStyle.Bold);
        var roleFont = PdfFonts.Create(10, XFontStyle.Bold);
        var bodyFont = PdfFonts.Create(9.5, XFontStyle.Regular);
        var footerFont = PdfFonts.Create(6.5, XFontStyle.Regular);
        var repeatFont = PdfFonts.Create(8.5, XFontStyle.Regular);

        // The header fill and textDark share the same navy, so section headings match the top
        // band.
        var headerFill = new XSolidBrush(XColor.FromArgb(30, 58, 138));
        var accentBrush = new XSolidBrush(XColor.FromArgb(37, 99, 235));
        var textDark = new XSolidBrush(XColor.FromArgb(30, 58, 138));
        var bodyText = new XSolidBrush(XColor.FromArgb(55, 65, 81));
        var bulletBrush = new XSolidBrush(XColor.FromArgb(107, 114, 128));
        var headerSubBrush = new XSolidBrush(XColor.FromArgb(191, 219, 254));
        var headerMetaBrush = new XSolidBrush(XColor.FromArgb(224, 231, 255));
        var linePen = new XPen(XColor.FromArgb(219, 234, 254), 0.8);

        // y is the vertical position of the next line to draw; every draw below advances it by
        // that element's height.
        var page = AddPage(doc);
        var gfx = XGraphics.FromPdfPage(page);
        double y = 0;

        // A 102pt navy band with a 3.5pt accent strip beneath it; the three header lines at y 36,
        // 56 and 71 all fall inside the band.
        gfx.DrawRectangle(headerFill, 0, 0, A4W, 102);
        gfx.DrawRectangle(accentBrush, 0, 102, A4W, 3.5);

        y = 36;
        gfx.DrawString(SafeValue(data.FullName, "Your Name"), titleFont, XBrushes.White, Margin, y);
        y += 20;

        var subline = SafeValue(data.TargetRole, "Professional");
        // With TargetRole "Designer" and Experience "5 years" the line reads "Designer  ·  5 years
        // experience".
        if (!string.IsNullOrWhiteSpace(data.Experience))
            subline += "  ·  " + data.Experience.Trim() + " experience";
        gfx.DrawString(subline, headlineFont, headerSubBrush, Margin, y);
        y += 15;

        // Empty when both email and phone are blank, in which case nothing is drawn and the header
        // keeps its fixed height.
        var metaLine = FormatContactLine(data);
        if (!string.IsNullOrWhiteSpace(metaLine))
            gfx.DrawString(metaLine, metaFont, headerMetaBrush, Margin, y);

        // Body content starts at a fixed 120, below the band and strip, whatever the header held.
        y = 120;

        // Sections come in GetSections order; a blank body skips the whole section, heading
        // included.
        foreach (var (heading, body, isRoleSection) in GetSections(data))
        {
            if (string.IsNullOrWhiteSpace(body)) continue;

            // Opens a new page first if fewer than 28pt remain above ContentBottom for the
            // heading.
            EnsureSpace(28);
            // A 3 × 13 accent tick starting 8pt above y sits to the left of the heading text.
            gfx.DrawRectangle(accentBrush, Margin, y - 8, 3, 13);
            gfx.DrawString(heading.ToUpperInvariant(), sectionFont, textDark, Margin + 8, y);
            y += 4;
            gfx.DrawLine(linePen, Margin + 8, y + 4, A4W - Margin, y + 4);
            y += 14;

            // Role sections draw bold header lines at the margin and bullets indented 6pt, wrapped
            // at 509 = 515 − 6 so their right edge lines up with plain text.
            if (isRoleSection)
            {
                foreach (var entry in ParseRoleEntries(body))
                {
                    if (!string.IsNullOrWhiteSpace(entry.Header))
                    {
                        EnsureSpace(16.5);
                        foreach (var line in WrapText(entry.Header, roleFont, gfx, 515))
                        {
                            EnsureSpace(13.5);
                            gfx.DrawString(line, roleFont, textDark, Margin, y);
                            y += LineHeight;
                        }

                        // Spacing: 1pt after a header, 5pt after each entry, 4pt after a role
                        // section, 10pt after a plain section.
                        y += 1;
                    }

                    foreach (var bullet in entry.Bullets)
                    {
                        foreach (var line in WrapText("•  " + bullet, bodyFont, gfx, 509))
                        {
                            EnsureSpace(13.5);
                            gfx.DrawString(line, bodyFont, bodyText, Margin + 6, y);
                            y += LineHeight;
                        }
                    }

                    y += 5;
                }

                y += 4;
                continue;
            }

            // Plain sections wrap each cleaned line to the full 515pt column with no bullet
            // handling.
            foreach (var paragraph in SplitParagraphs(body))
            {
                foreach (var rawLine in WrapText(paragraph, bodyFont, gfx, 515))
                {
                    EnsureSpace(13.5);
                    gfx.DrawString(rawLine, bodyFont, bodyText, Margin, y);
                    y += LineHeight;
                }
            }

            y += 10;
        }

        // The last page gets its footer here; every earlier page got one from NewPage before it
        // was replaced.
        DrawFooter(gfx, footerFont, page);
        gfx.Dispose();

        // These local functions capture y, gfx and page, so NewPage's reassignments redirect all
        // later drawing in the loops above to the new page.
        void EnsureSpace(double needed)
        {
            if (y + needed > ContentBottom)
                NewPage();
        }

        void NewPage()
        {
            DrawFooter(gfx, footerFont, page);
            gfx.Dispose();
            page = AddPage(doc);
            gfx = XGraphics.FromPdfPage(page);
            // Continuation pages get a 3pt accent strip, a small "Name — continued" line at y 24,
            // and content resumes at y 42.
            gfx.DrawRectangle(accentBrush, 0, 0, A4W, 3);
            gfx.DrawString(SafeValue(data.FullName, "Resume") + " — continued", repeatFont, bulletBrush, Margin, 24);
            y = 42;
        }
    }

    private static void ExportModern(PdfDocument doc, CareerLaunchData data)
    {
        // Two-column, paginated — narrow dark sidebar on every page + wide body
        var sidebarW = 175.0;
        // The right column starts at 197 and is 595 − 197 − 40 = 358pt wide.
        var rightX = sidebarW + 22;
        var rightW = A4W - rightX - Margin;

        var nameFont = PdfFonts.Create(18, XFontStyle.Bold);
        var roleFont = PdfFonts.Create(10.5, XFontStyle.Regular);
        var contactFont = PdfFonts.Create(9, XFontStyle.Regular);
        var headingFont = PdfFonts.Create(9.5, XFontStyle.Bold);
        var sectionFont = PdfFonts.Create(11.5, XFontStyle.Bold);
        var entryFont = PdfFonts.Create(10, XFontStyle.Bold);
        var bodyFont = PdfFonts.Create(10.5, XFontStyle.Regular);
        var footerFont = PdfFonts.Create(6.5, XFontStyle.Regular);

        var sidebarFill = new XSolidBrush(XColor.FromArgb(15, 23, 42));
        var accentBrush = new XSolidBrush(XColor.FromArgb(56, 189, 248));
        var darkText = new XSolidBrush(XColor.FromArgb(31, 41, 55));

        // Email and phone are joined with a newline here, not with the " · " separator that
        // FormatContactLine uses in the other layouts.
        var contactLine = string.Join("\n", new[] { data.Email, data.Phone }.Where(v => !string.IsNullOrWhiteSpace(v)));
        // Built once and redrawn by DrawSidebar on every page; only nonblank fields are added, and
        // skills pass through FormatCommaList first.
        var sidebarSections = new List<(string h, string b)>();
        if (!string.IsNullOrWhiteSpace(contactLine))
            sidebarSections.Add(("Contact", contactLine));
        if (!string.IsNullOrWhiteSpace(data.Experience))
            sidebarSections.Add(("Experience", data.Experience.Trim()));
        if (!string.IsNullOrWhiteSpace(data.Skills))
            sidebarSections.Add(("Skills", FormatCommaList(data.Skills)));
        if (!string.IsNullOrWhiteSpace(data.Education))
            sidebarSections.Add(("Education", data.Education));
        if (!string.IsNullOrWhiteSpace(data.Certifications))
            sidebarSections.Add(("Certifications", data.Certifications));

        var page = AddPage(doc);
        var gfx = XGraphics.FromPdfPage(page);
        // The right column starts at y 40; drawing the sidebar first keeps the body confined to
        // the area right of it.
        var y = 40.0;
        DrawSidebar();

        // In this layout the right column holds only the summary, work experience and projects;
        // education and certifications appear only in the sidebar.
        if (!string.IsNullOrWhiteSpace(data.Suggestions))
        {
            EnsureSpace(28);
            gfx.DrawString("PROFESSIONAL SUMMARY", sectionFont, sidebarFill, rightX, y);
            y += 5;
            gfx.DrawRectangle(accentBrush, rightX, y, 36, 2);
            y += 14;
            foreach (var paragraph in SplitParagraphs(data.Suggestions))
            foreach (var line in WrapText(paragraph, bodyFont, gfx, rightW))
            {
                EnsureSpace(14.5);
                gfx.DrawString(line, bodyFont, darkText, rightX, y);
                y += LineHeight;
            }

            y += 12;
        }

        DrawRightSection("Work experience", data.WorkExperience);
        DrawRightSection("Projects", data.Projects);
        DrawFooter(gfx, footerFont, page);
        gfx.Dispose();

        // The sidebar keeps its own cursor sy, separate from y. The name wraps at 147pt with 18pt
        // steps, the role with 14pt steps, and section text wraps at 143pt.
        void DrawSidebar()
        {
            gfx.DrawRectangle(sidebarFill, 0, 0, sidebarW, A4H);

            var sy = 46.0;
            foreach (var line in WrapText(SafeValue(data.FullName, "Your Name"), nameFont, gfx, sidebarW - 28))
            {
                gfx.DrawString(line, nameFont, XBrushes.White, 16, sy);
                sy += 18;
            }

            sy += 4;
            foreach (var line in WrapText(SafeValue(data.TargetRole, "Professional"), roleFont, gfx, sidebarW - 28))
            {
                gfx.DrawString(line, roleFont, accentBrush, 16, sy);
                sy += 14;
            }

            sy += 8;
            foreach (var (heading, body) in sidebarSections)
            {
                sy += 8;
                // When the next heading or line would pass ContentBottom the method returns, so
                // the rest of the sidebar is not drawn on that page or continued on the next.
                if (sy + 20 > ContentBottom) return;
                gfx.DrawString(heading.ToUpperInvariant(), headingFont, accentBrush, 16, sy);
                sy += 14;
                foreach (var paragraph in SplitParagraphs(body))
                foreach (var line in WrapText(paragraph, contactFont, gfx, sidebarW - 32))
                {
                    if (sy + 12.5 > ContentBottom) return;
                    gfx.DrawString(line, contactFont, XBrushes.White, 16, sy);
                    sy += 11.5;
                }
            }
        }

        // Every new page repeats the whole sidebar, and the body restarts at y 40 with no
        // continuation banner.
        void NewPage()
        {
            DrawFooter(gfx, footerFont, page);
            gfx.Dispose();
            page = AddPage(doc);
            gfx = XGraphics.FromPdfPage(page);
            DrawSidebar();
            y = 40;
        }

        void EnsureSpace(double needed)
        {
            if (y + needed > ContentBottom)
                NewPage();
        }

        // Every body here is parsed as role entries; headers and bullets share the column's left
        // edge with no indent.
        void DrawRightSection(string heading, string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return;

            EnsureSpace(28);
            gfx.DrawString(heading.ToUpperInvariant(), sectionFont, sidebarFill, rightX, y);
            y += 5;
            gfx.DrawRectangle(accentBrush, rightX, y, 36, 2);
            y += 14;

            foreach (var entry in ParseRoleEntries(body))
            {
                if (!string.IsNullOrWhiteSpace(entry.Header))
                {
                    foreach (var line in WrapText(entry.Header, entryFont, gfx, rightW))
                    {
                        EnsureSpace(14.5);
                        gfx.DrawString(line, entryFont, sidebarFill, rightX, y);
                        y += LineHeight;
                    }
                }

                foreach (var bullet in entry.Bullets)
                {
                    foreach (var line in WrapText("•  " + bullet, bodyFont, gfx, rightW))
                    {
                        EnsureSpace(14.5);
                        gfx.DrawString(line, bodyFont, darkText, rightX, y);
                        y += LineHeight;
                    }
                }

                y += 6;
            }

            y += 6;
        }
    }

    private static void ExportMinimal(PdfDocument doc, CareerLaunchData data)
    {
        // Paginated — white, thin caps, no fill
        var titleFont = PdfFonts.Create(22, XFontStyle.Bold);
        var subFont = PdfFonts.Create(11.5, XFontStyle.Regular);
        var metaFont = PdfFonts.Create(9.5, XFontStyle.Regular);
        var sectionFont = PdfFonts.Create(10.5, XFontStyle.Bold);
        var roleFont = PdfFonts.Create(10, XFontStyle.Bold);
        var bodyFont = PdfFonts.Create(10.5, XFontStyle.Regular);
        var footerFont = PdfFonts.Create(6.5, XFontStyle.Regular);
        var repeatFont = PdfFonts.Create(9, XFontStyle.Regular);

        var dark = new XSolidBrush(XColor.FromArgb(17, 24, 39));
        var gray = new XSolidBrush(XColor.FromArgb(107, 114, 128));
        // Because this pen is named line, the text loops below use l for each wrapped line.
        var line = new XPen(XColor.FromArgb(229, 231, 235), 1);

        var page = AddPage(doc);
        var gfx = XGraphics.FromPdfPage(page);
        double y = 44;

        gfx.DrawString(SafeValue(data.FullName, "Your Name"), titleFont, dark, Margin, y);
        y += 26;

        var role = SafeValue(data.TargetRole, "Professional");
        if (!string.IsNullOrWhiteSpace(data.Experience))
            role += "  ·  " + data.Experience.Trim();
        gfx.DrawString(role, subFont, gray, Margin, y);
        y += 16;

        var contact = FormatContactLine(data);
        // The 14pt advance is taken only when a contact line exists, so the rule below moves up
        // when both email and phone are blank.
        if (!string.IsNullOrWhiteSpace(contact))
        {
            gfx.DrawString(contact, metaFont, gray, Margin, y);
            y += 14;
        }

        // A single light hairline under the header is the only decoration in this layout.
        gfx.DrawLine(line, Margin, y, A4W - Margin, y);
        y += 18;

        foreach (var (heading, body, isRoleSection) in GetSections(data))
        {
            if (string.IsNullOrWhiteSpace(body)) continue;

            EnsureSpace(28);
            gfx.DrawString(heading.ToUpperInvariant(), sectionFont, dark, Margin, y);
            y += 14;

            if (isRoleSection)
            {
                foreach (var entry in ParseRoleEntries(body))
                {
                    if (!string.IsNullOrWhiteSpace(entry.Header))
                    {
                        foreach (var l in WrapText(entry.Header, roleFont, gfx, 515))
                        {
                            EnsureSpace(14.5);
                            gfx.DrawString(l, roleFont, dark, Margin, y);
                            y += LineHeight;
                        }
                    }

                    foreach (var bullet in entry.Bullets)
                    {
                        foreach (var l in WrapText("•  " + bullet, bodyFont, gfx, 515))
                        {
                            EnsureSpace(14.5);
                            gfx.DrawString(l, bodyFont, gray, Margin, y);
                            y += LineHeight;
                        }
                    }

                    y += 6;
                }

                y += 8;
                continue;
            }

            foreach (var paragraph in SplitParagraphs(body))
            foreach (var l in WrapText(paragraph, bodyFont, gfx, 515))
            {
                EnsureSpace(14.5);
                gfx.DrawString(l, bodyFont, gray, Margin, y);
                y += LineHeight;
            }

            y += 8;
        }

        DrawFooter(gfx, footerFont, page);
        gfx.Dispose();

        void EnsureSpace(double needed)
        {
            if (y + needed > ContentBottom)
                NewPage();
        }

        // Continuation pages show "Name — continued" at y 28 and a rule at 36, and content resumes
        // at 52.
        void NewPage()
        {
            DrawFooter(gfx, footerFont, page);
            gfx.Dispose();
            page = AddPage(doc);
            gfx = XGraphics.FromPdfPage(page);
            gfx.DrawString(SafeValue(data.FullName, "Resume") + " — continued", repeatFont, gray, Margin, 28);
            gfx.DrawLine(line, Margin, 36, A4W - Margin, 36);
            y = 52;
        }
    }

    /// <summary>
    /// Sets the page size explicitly in points, so every page is 595 × 842.
    /// </summary>
    private static PdfPage AddPage(PdfDocument doc)
    {
        var p = doc.AddPage();
        p.Width = XUnit.FromPoint(A4W);
        p.Height = XUnit.FromPoint(A4H);
        return p;
    }

    /// <summary>
    /// Centers the text in a 14pt-high box whose top is 18pt above the page bottom. The date comes
    /// from local time in the current culture, while the file name uses UTC.
    /// </summary>
    private static void DrawFooter(XGraphics gfx, XFont font, PdfPage page)
    {
        var footerBrush = new XSolidBrush(XColor.FromArgb(192, 196, 204));
        gfx.DrawString(
            $"BellaLio · {DateTime.Now:MMM d, yyyy}",
            font,
            footerBrush,
            new XRect(0, page.Height.Point - 18, page.Width.Point, 14),
            XStringFormats.TopCenter);
    }

    /// <summary>
    /// Uses only email and phone, drops blank ones and returns "" when both are blank.
    /// </summary>
    private static string FormatContactLine(CareerLaunchData data)
        => string.Join("  ·  ", new[] { data.Email, data.Phone }.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>
    /// Whitespace-only counts as missing; a non-blank value is returned untrimmed.
    /// </summary>
    private static string SafeValue(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value!;

    /// <summary>
    /// Six sections in fixed order; bodies may be null or blank and callers skip those. Education
    /// is flagged as a role section, so the classic and minimal layouts parse it into headers and
    /// bullets.
    /// </summary>
    private static IEnumerable<(string heading, string body, bool isRoleSection)> GetSections(CareerLaunchData data)
    {
        yield return ("Professional summary",data.Suggestions,false);
        yield return ("Skills",FormatCommaList(data.Skills),false);
        yield return ("Work experience",data.WorkExperience,true);
        yield return ("Projects",data.Projects,true);
        yield return ("Education",data.Education,true);
        yield return("Certifications",data.Certifications,false);
    }

    /// <summary>
    /// Newlines become commas, then the text is split on ",", ";" and "|", trimming each part,
    /// which also drops a "\r" left by CRLF. "C#, SQL\nAzure" becomes "C#  ·  SQL  ·  Azure". With
    /// only one part, the original trimmed text is returned as is.
    /// </summary>
    private static string FormatCommaList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var parts = value.Replace('\n', ',').Split([',', ';', '|'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(static p => p.Length > 0).ToArray();
        return parts.Length > 1 ? string.Join("  ·  ", parts) : value.Trim();
    }

    /// <summary>
    /// Parses resume text into role blocks (header + bullets) for PDF export.
    /// </summary>
    private static IEnumerable<ResumeRoleEntry> ParseRoleEntries(string? body)
    {
        // current is the entry that non-header lines attach to. Lines before any header go into a
        // headerless entry, which EnsureRoleEntry creates lazily.
        var entries = new List<ResumeRoleEntry>();
        ResumeRoleEntry? current = null;

        foreach (var rawLine in SplitParagraphs(body))
        {
            // The bullet marker is stripped for the text, but bullet status is judged from the raw
            // line, because the stripped text no longer shows it.
            var line = TrimBulletPrefix(rawLine);
            if (string.IsNullOrWhiteSpace(line)) continue;

            var isBullet = IsBulletLine(rawLine);
            // "Developer — Team (2020 – Present)" starts a new entry, while "- Built the API"
            // under it becomes a bullet.
            if (!isBullet && IsLikelyRoleHeader(line))
            {
                current = new ResumeRoleEntry { Header = line };
                entries.Add(current);
                continue;
            }

            EnsureRoleEntry();
            // A non-bullet line only fills the header of a headerless entry; after a header, plain
            // lines are kept as bullets.
            if (string.IsNullOrWhiteSpace(current!.Header) && !isBullet)
                current.Header = line;
            else
                current.Bullets.Add(line);
        }

        return entries.Where(static e => !string.IsNullOrWhiteSpace(e.Header) || e.Bullets.Count > 0);

        void EnsureRoleEntry()
        {
            if (current != null) return;
            current = new ResumeRoleEntry();
            entries.Add(current);
        }
    }

    /// <summary>
    /// A marker counts only when followed by a space, so "-5%" is not a bullet; leading whitespace
    /// is ignored.
    /// </summary>
    private static bool IsBulletLine(string rawLine)
    {
        var trimmed = rawLine.TrimStart();
        return trimmed.StartsWith("- ") || trimmed.StartsWith("* ") || trimmed.StartsWith("• ")
            || trimmed.StartsWith("– ") || trimmed.StartsWith("— ");
    }

    /// <summary>
    /// Every marker is two UTF-16 chars, the symbol plus a space, so [2..] removes exactly one
    /// marker; a second marker stays.
    /// </summary>
    private static string TrimBulletPrefix(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.StartsWith("- ") || trimmed.StartsWith("* ") || trimmed.StartsWith("• ")
            || trimmed.StartsWith("– ") || trimmed.StartsWith("— "))
            return trimmed[2..].Trim();
        return trimmed;
    }

    /// <summary>
    /// Checks run in order: a spaced em or en dash anywhere makes a header; a spaced hyphen needs
    /// an uppercase first character, so "Software Engineer - Retail Team" qualifies but "cut costs
    /// - fast" does not; the year pattern is tried last.
    /// </summary>
    private static bool IsLikelyRoleHeader(string line)
    {
        if (IsBulletLine(line)) return false;
        if (line.Contains(" — ", StringComparison.Ordinal) || line.Contains(" – ", StringComparison.Ordinal))
            return true;
        // Containing " - " guarantees the line is at least three characters, so line[0] exists.
        if (line.Contains(" - ", StringComparison.Ordinal) && char.IsUpper(line[0])) return true;
        if (ResumeRoleHeaderPattern.IsMatch(line)) return true;
        return false;
    }

    /// <summary>
    /// All line splitting and cleanup of user text in this class goes through
    /// ResumeTextCleaner.CleanLines.
    /// </summary>
    private static IEnumerable<string> SplitParagraphs(string? text)
        => ResumeTextCleaner.CleanLines(text);

    /// <summary>
    /// Greedy word wrap: each word is added while the measured width stays within maxWidth,
    /// otherwise the current line is yielded. A single word wider than maxWidth is emitted alone
    /// and unbroken. Runs of spaces collapse to one.
    /// </summary>
    private static IEnumerable<string> WrapText(string text, XFont font, XGraphics gfx, double maxWidth)
    {
        // Null or empty text yields one empty line, which callers still draw and advance y past.
        if (string.IsNullOrEmpty(text))
        {
            yield return "";
            yield break;
        }

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only spaces remain, so the text is returned unchanged as one line.
        if (words.Length == 0)
        {
            yield return text;
            yield break;
        }

        // Measuring happens during enumeration, using the gfx passed when the call was made.
        var current = words[0];
        for (var i = 1; i < words.Length; i++)
        {
            var candidate = current + " " + words[i];
            if (gfx.MeasureString(candidate, font).Width <= maxWidth)
            {
                current = candidate;
            }
            else
            {
                yield return current;
                current = words[i];
            }
        }

        yield return current;
    }

    /// <summary>
    /// An empty Header means the entry has no header line; Bullets is created empty and filled in
    /// place by ParseRoleEntries.
    /// </summary>
    private sealed class ResumeRoleEntry
    {
        public string Header { get; set; } = "";
        public List<string> Bullets { get; } = [];
    }
}
