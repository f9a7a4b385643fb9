/*
 * Turns a tool name into colors and brushes for its UI. The name is normalized and looked up in
 * two tables, a light tint and a darker accent. Most brushes mix those with fixed colors through
 * Blend, which works on "#RRGGBB" strings, so Color values are converted back with ToHex first.
 * Unknown or blank names fall back to a default tint, and their accent is derived from it by
 * EnsureDarkAccent.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace BellaLio.App.Helpers;

/// <summary>
/// Maps tool tiles on Home to consistent light tints, dark accents, and per-page backgrounds.
/// </summary>
public static class ToolTheme
{
    /// <summary>
    /// Keys ignore case. Spaced and unspaced spellings both appear because NormalizeKey turns
    /// underscores into spaces but keeps existing spaces, so "StudyMaster" and "Study_Master" reach
    /// different entries.
    /// </summary>
    private static readonly Dictionary<string, string> LightShades = new(StringComparer.OrdinalIgnoreCase)
    {
        ["circularstudy"] = "#CDB6FF",
        ["circular study"] = "#CDB6FF",
        ["studymaster"] = "#A7F3D0",
        ["study master"] = "#A7F3D0",
        ["courses"] = "#A7F3D0",
        ["learnlang"] = "#7DE3C5",
        ["learn lang"] = "#7DE3C5",
        ["language courses"] = "#7DE3C5",
        ["debate master"] = "#F28B8B",
        ["test"] = "#9AB8F8",
        ["writecheck"] = "#9CD0FF",
        ["write&check"] = "#9CD0FF",
        ["recall guru"] = "#FFD966",
        ["be my"] = "#B7F0DD",
        ["confidence booster"] = "#B6EDC4",
        ["personality development"] = "#D4B8FF",
        ["mental wellness"] = "#FF9EC4",
        ["researcher"] = "#FFD8A8",
        ["supervisor"] = "#C5C9FF",
        ["habit craft"] = "#B7EFE8",
        ["scheduler"] = "#B7EFE8",
        ["logic booster"] = "#FFE58D",
        ["goal achiever"] = "#A7F3D0",
        ["bellalio 360"] = "#8EC5FF",
        ["teachers"] = "#FFD4A8",
        ["career launch"] = "#A8D4FF",
        ["bellalio coder"] = "#C4A8FF",
        ["stagepro"] = "#FFA8D4"
    };

    /// <summary>
    /// Holds the same keys as LightShades. A name found here uses this accent directly rather than
    /// one derived from its tint.
    /// </summary>
    private static readonly Dictionary<string, string> Accents = new(StringComparer.OrdinalIgnoreCase)
    {
        ["circularstudy"] = "#7C3AED",
        ["circular study"] = "#7C3AED",
        ["studymaster"] = "#059669",
        ["study master"] = "#059669",
        ["courses"] = "#059669",
        ["learnlang"] = "#22C55E",
        ["learn lang"] = "#22C55E",
        ["language courses"] = "#22C55E",
        ["debate master"] = "#DC2626",
        ["test"] = "#2563EB",
        ["writecheck"] = "#0284C7",
        ["write&check"] = "#0284C7",
        ["recall guru"] = "#D97706",
        ["be my"] = "#0F766E",
        ["confidence booster"] = "#16A34A",
        ["personality development"] = "#7C3AED",
        ["mental wellness"] = "#DB2777",
        ["researcher"] = "#EA580C",
        ["supervisor"] = "#6366F1",
        ["habit craft"] = "#0F766E",
        ["scheduler"] = "#0D9488",
        ["logic booster"] = "#CA8A04",
        ["goal achiever"] = "#059669",
        ["bellalio 360"] = "#2563EB",
        ["teachers"] = "#EA580C",
        ["career launch"] = "#2563EB",
        ["bellalio coder"] = "#7C3AED",
        ["stagepro"] = "#DB2777"
    };

    public static string LightShade(string? toolName)
    {
        var key = NormalizeKey(toolName);
        // An empty normalized key skips the lookup. Any miss returns the same default tint as
        // HomeBackgroundTop.
        return key.Length > 0 && LightShades.TryGetValue(key, out var hex)
            ? hex
            : "#D9EEFF";
    }

    public static SolidColorBrush LightShadeBrush(string? toolName) =>
        ToBrush(LightShade(toolName));

    public static Color AccentColor(string? toolName)
    {
        var key = NormalizeKey(toolName);
        if (key.Length > 0 && Accents.TryGetValue(key, out var hex))
            return HexToColor(hex);

        // Unknown name: the default tint (217, 238, 255) has a luminance of about 0.92, so each
        // channel is darkened, giving (122, 130, 136).
        return EnsureDarkAccent(HexToColor(LightShade(toolName)));
    }

    public static SolidColorBrush AccentBrush(string? toolName) =>
        new(AccentColor(toolName));

    /// <summary>
    /// A value that isn't six hex digits becomes white, with luminance 1, and so comes out as (136,
    /// 136, 136).
    /// </summary>
    public static SolidColorBrush AccentBrushFromHex(string? colorHex) =>
        new(EnsureDarkAccent(HexToColor(colorHex)));

    /// <summary>
    /// The accent goes back to hex because Blend takes strings. A t of 0.12 moves it 12% toward the
    /// second color.
    /// </summary>
    public static SolidColorBrush CtaBrush(string? toolName) =>
        ToBrush(Blend(ToHex(AccentColor(toolName)), "#1E3A5F", 0.12));

    public static SolidColorBrush InfoCardBackground(string? toolName) =>
        ToBrush(Blend("#FFFFFF", LightShade(toolName), 0.3));

    public static SolidColorBrush InfoCardBorder(string? toolName) =>
        ToBrush(Blend(LightShade(toolName), ToHex(AccentColor(toolName)), 0.55));

    public static SolidColorBrush UseCardBackground(string? toolName) =>
        ToBrush(Blend("#FFFBF5", Blend(LightShade(toolName), "#FFD89A", 0.35), 0.22));

    public static SolidColorBrush UseCardBorder(string? toolName) =>
        ToBrush(Blend("#FBBF24", LightShade(toolName), 0.25));

    public static SolidColorBrush FormCardBorder(string? toolName) =>
        ToBrush(Blend(LightShade(toolName), ToHex(AccentColor(toolName)), 0.42));

    public static SolidColorBrush ChipIdleBackground(string? toolName) =>
        ToBrush(Blend("#FFFFFF", LightShade(toolName), 0.2));

    public static SolidColorBrush ChipIdleBorder(string? toolName) =>
        ToBrush(Blend(LightShade(toolName), ToHex(AccentColor(toolName)), 0.48));

    public static LinearGradientBrush PageGradient(string? toolName)
    {
        // Start (0,0) and end (0,1) are relative to the filled area, so the stops run top to
        // bottom.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(0, 1)
        };
        brush.GradientStops.Add(new GradientStop { Color = HexToColor("#FFFFFF"), Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = HexToColor("#F8FAFC"), Offset = 0.55 });
        brush.GradientStops.Add(new GradientStop { Color = HexToColor("#FFFFFF"), Offset = 1 });
        return brush;
    }

    public static Color HomeBackgroundTop => HexToColor("#D9EEFF");

    public static Color SectionBackground => HexToColor("#FCFBF8");

    public static Color DrawerBackground => HexToColor("#F4F1EC");

    public static Color PrimaryBlue => HexToColor("#007AFF");

    public static Color ProfileYellow => HexToColor("#FFD54F");

    public static Color ProfileText => HexToColor("#3D2A00");

    public static Color SecondaryText => HexToColor("#4B5563");

    public static Color PrimaryText => HexToColor("#111111");

    public static SolidColorBrush ChatDrawerBackgroundBrush(string? toolDisplayName)
    {
        // Blank names get the plain drawer color. Any other name, even an unknown one, gets its
        // tint moved 72% toward that drawer color.
        if (string.IsNullOrWhiteSpace(toolDisplayName))
            return new SolidColorBrush(DrawerBackground);

        var lightShade = LightShade(toolDisplayName);
        return ToBrush(Blend(lightShade, "#F4F1EC", 0.72));
    }

    /// <summary>
    /// Trims, lowercases and turns underscores into spaces, so " Be_My " becomes "be my". Null
    /// becomes an empty key.
    /// </summary>
    private static string NormalizeKey(string? raw) =>
        (raw ?? "").Trim().ToLowerInvariant().Replace('_', ' ');

    private static SolidColorBrush ToBrush(string hex) =>
        new(HexToColor(hex));

    private static Color HexToColor(string? hex)
    {
        // Leading '#' characters are stripped. Any other length than six gives opaque white, while
        // six non-hex characters make Convert.ToByte throw FormatException. Alpha is always 255.
        var value = (hex ?? "").TrimStart('#');
        if (value.Length != 6)
            return Colors.White;

        return Color.FromArgb(
            255,
            Convert.ToByte(value[..2], 16),
            Convert.ToByte(value[2..4], 16),
            Convert.ToByte(value[4..6], 16));
    }

    private static string Blend(string hexA, string hexB, double t)
    {
        var a = HexToColor(hexA);
        var b = HexToColor(hexB);
        // Each channel is interpolated separately and written as two uppercase hex digits. With t
        // = 0 the result is the first color, and with t = 1 the second.
        return $"#{Lerp(a.R, b.R, t):X2}{Lerp(a.G, b.G, t):X2}{Lerp(a.B, b.B, t):X2}";
    }

    private static string ToHex(Color c) =>
        $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Math.Round rounds halves to even by default, so Lerp(255, 0, 0.3) gives 178.5, which becomes
    /// 178.
    /// </summary>
    private static byte Lerp(byte a, byte b, double t) =>
        (byte)Math.Round(a + (b - a) * t);

    private static Color EnsureDarkAccent(Color c)
    {
        // Brightness runs from 0 to 1 using the 0.299/0.587/0.114 luma weights. Colors below 0.55
        // pass through unchanged.
        var luminance = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        return luminance < 0.55
            ? c
            : Color.FromArgb(255, Darken(c.R), Darken(c.G), Darken(c.B));
    }

    /// <summary>
    /// Takes 38% of the channel, adds 40 and truncates, so 0 maps to 40 and 255 to 136. Darkened
    /// colors therefore stay mid-dark rather than black.
    /// </summary>
    internal static byte Darken(byte channel) =>
        (byte)Math.Clamp((int)(channel * 0.38 + 40), 0, 210);
}
