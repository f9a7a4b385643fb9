/*
 * Creates PdfSharpCore fonts by installing a FontResolver once, then trying a fixed list of
 * Windows font families in order until one loads.
 */
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;

namespace BellaLio.App.Helpers;

/// <summary>
/// Resolves TTF fonts for PdfSharpCore (required on Windows for DrawString).
/// </summary>
public static class PdfFonts
{
    private static readonly string[] Candidates =
    {
        "Segoe UI",
        "Arial",
        "Calibri",
        "Tahoma",
        "Microsoft Sans Serif",
        "Times New Roman"
    };

    /// <summary>
    /// This is set after the first attempt even if that attempt threw, so setup is never retried.
    /// </summary>
    private static bool _resolverAttempted;

    public static void EnsureResolver()
    {
        if (_resolverAttempted)
            return;

        try
        {
            // A resolver that is already registered is kept.
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new FontResolver();
        }
        catch
        {
        }

        _resolverAttempted = true;
    }

    public static XFont Create(double size, XFontStyle style = XFontStyle.Regular)
    {
        EnsureResolver();

        Exception? last = null;
        foreach (var name in Candidates)
        {
            try
            {
                return new XFont(name, size, style);
            }
            catch (Exception ex)
            {
                last = ex;
                // A styled request that fails retries the same family as Regular before moving on
                // to the next family.
                if (style != XFontStyle.Regular)
                {
                    try
                    {
                        return new XFont(name, size, XFontStyle.Regular);
                    }
                    catch (Exception ex2)
                    {
                        last = ex2;
                    }
                }
            }
        }

        // Reached only when every family failed; the last error is kept as the inner exception.
        throw new InvalidOperationException(
            "Could not load a PDF font. Install Segoe UI or Arial, then try again.",
            last);
    }
}
