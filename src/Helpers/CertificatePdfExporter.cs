/*
 * Draws a one-page A4 completion certificate with PdfSharpCore, saves it in BellaLio\Certificates
 * under the user's Documents folder with the certificate ID as its file name, and returns the
 * saved path. Text is laid out top to bottom with a running y position that each line advances by
 * a fixed step, and every line is centered across the full page width.
 */
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class CertificatePdfExporter
{
    public static string ExportToUserDocuments(CourseCertificate cert)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BellaLio", "Certificates");
        // CreateDirectory also creates missing parent folders and does nothing when the folder
        // already exists.
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, cert.CertificateId + ".pdf");

        using var pdf = new PdfDocument();
        pdf.Info.Title = "BellaLio Certificate — " + cert.CourseTitle;

        var page = pdf.AddPage();
        // 595 × 842 points is A4 at 72 points per inch.
        page.Width = XUnit.FromPoint(595);   // A4 portrait
        page.Height = XUnit.FromPoint(842);
        var gfx = XGraphics.FromPdfPage(page);

        var topPad = 36d;
        var pen = new XPen(XColor.FromArgb(22, 163, 74), 3d);
        // The border sits 36 points inside each edge, so the rectangle is 523 × 770 points.
        gfx.DrawRectangle(pen, topPad, topPad, page.Width.Point - topPad * 2, page.Height.Point - topPad * 2);

        var titleFont = new XFont("Segoe UI", 24, XFontStyle.Bold);
        var bodyFont = new XFont("Segoe UI", 14, XFontStyle.Regular);
        var nameFont = new XFont("Segoe UI", 20, XFontStyle.Bold);
        var smallFont = new XFont("Segoe UI", 12, XFontStyle.Regular);
        var idFont = new XFont("Segoe UI", 13, XFontStyle.Bold);

        // Vertical cursor in points from the top; with a language line present the ID is drawn at
        // y = 120 + 40 + 60 + 36 + 44 + 36 + 30 + 28 + 50 + 50 + 24 = 518.
        double y = 120;

        gfx.DrawString("Certificate of Completion", titleFont, XBrushes.Black,
            new XRect(0, y, page.Width.Point, 30), XStringFormats.TopCenter);
        y += 40;

        gfx.DrawString("Issued by BellaLio", smallFont, XBrushes.Gray,
            new XRect(0, y, page.Width.Point, 20), XStringFormats.TopCenter);
        y += 60;

        gfx.DrawString("This certifies that", bodyFont, XBrushes.DarkGray,
            new XRect(0, y, page.Width.Point, 20), XStringFormats.TopCenter);
        y += 36;

        gfx.DrawString(string.IsNullOrWhiteSpace(cert.StudentName) ? "Student" : cert.StudentName,
            nameFont, XBrushes.Black,
            new XRect(0, y, page.Width.Point, 24), XStringFormats.TopCenter);
        y += 44;

        gfx.DrawString("has successfully completed", bodyFont, XBrushes.DarkGray,
            new XRect(0, y, page.Width.Point, 20), XStringFormats.TopCenter);
        y += 36;

        gfx.DrawString(cert.CourseTitle, nameFont, XBrushes.Black,
            new XRect(0, y, page.Width.Point, 24), XStringFormats.TopCenter);
        y += 30;

        // The language line is optional; when present it pushes everything below it down by 28
        // points.
        if (!string.IsNullOrWhiteSpace(cert.Language))
        {
            gfx.DrawString("Language: " + cert.Language, bodyFont, XBrushes.DarkGray,
                new XRect(0, y, page.Width.Point, 20), XStringFormats.TopCenter);
            y += 28;
        }

        gfx.DrawString($"All {cert.TotalTopics} topics completed", bodyFont, XBrushes.DarkGray,
            new XRect(0, y, page.Width.Point, 20), XStringFormats.TopCenter);
        y += 50;

        // IssuedAtMillis is read as Unix epoch milliseconds and shown in the machine's local time,
        // with the month name taken from the current culture.
        var issued = DateTimeOffset.FromUnixTimeMilliseconds(cert.IssuedAtMillis).LocalDateTime;
        gfx.DrawString("Issued on " + issued.ToString("MMMM d, yyyy"), smallFont, XBrushes.Gray,
            new XRect(0, y, page.Width.Point, 20), XStringFormats.TopCenter);
        y += 50;

        gfx.DrawString("Certificate ID", smallFont, XBrushes.Gray,
            new XRect(0, y, page.Width.Point, 20), XStringFormats.TopCenter);
        y += 24;
        gfx.DrawString(cert.CertificateId, idFont, new XSolidBrush(XColor.FromArgb(22, 163, 74)),
            new XRect(0, y, page.Width.Point, 20), XStringFormats.TopCenter);

        // Saving writes the file, and the using declaration then disposes the document when the
        // method returns.
        pdf.Save(path);
        return path;
    }
}
