/*
 * Computes the largest rectangle of a fixed aspect ratio that fits centered inside a host area,
 * returning its pixel offset and size. Both public methods pass their ratio to Fit: 16:9 for
 * Letterbox16x9 and 9:16 for LetterboxPortrait9x16.
 */
namespace BellaLio.App.Helpers;

/// <summary>Maps Unity reference resolutions to embedded PiP host layout (16:9 and legacy 9:16).</summary>
public static class UnityLayoutHelper
{
    public const double AspectWidth = 16.0;
    public const double AspectHeight = 9.0;

    /// <summary>16:9 inside host (letterbox / pillarbox).</summary>
    public static (int X, int Y, int Width, int Height) Letterbox16x9(int hostWidth, int hostHeight) =>
        Fit(hostWidth, hostHeight, AspectWidth / AspectHeight);

    /// <summary>Legacy 9:16 portrait letterbox.</summary>
    public static (int X, int Y, int Width, int Height) LetterboxPortrait9x16(int hostWidth, int hostHeight) =>
        Fit(hostWidth, hostHeight, AspectHeight / AspectWidth);

    private static (int X, int Y, int Width, int Height) Fit(int w, int h, double aspect)
    {
        // Sizes below 1 are raised to 1, so the ratio division never divides by zero.
        if (w < 1) w = 1;
        if (h < 1) h = 1;
        double container = w / (double)h;
        int fitW, fitH, offX, offY;
        // A host wider than the target is height-limited (pillarbox), otherwise width-limited
        // (letterbox); e.g. 1920x1200 at 16:9 gives ratio 1.6 < 1.78, so fitH = round(1920 /
        // 1.778) = 1080 and offY = 60.
        if (container > aspect)
        {
            fitH = h;
            fitW = Math.Max(1, (int)Math.Round(h * aspect));
            offX = (w - fitW) / 2;
            offY = 0;
        }
        else
        {
            fitW = w;
            fitH = Math.Max(1, (int)Math.Round(w / aspect));
            offX = 0;
            offY = (h - fitH) / 2;
        }
        return (offX, offY, fitW, fitH);
    }
}
