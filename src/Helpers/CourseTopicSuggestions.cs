/*
 * Supplies the suggested course topics and picks an icon glyph, accent colour and washed-out soft
 * colour for any topic name. VisualFor tries an exact name in Topics first, then the first keyword
 * in KeywordIcons found inside the name. If neither matches, it uses a generic glyph with a colour
 * from HomeAppTileFactory.HubPalette chosen by hashing the name. Hex strings become Colors through
 * ParseColor, and soft shades blend each channel toward white with SoftChannel.
 */
using Windows.UI;

namespace BellaLio.App.Helpers;

public static class CourseTopicSuggestions
{
    /// <summary>
    /// Holds the same thirteen names, in the same order, as Topics.
    /// </summary>
    public static readonly string[] All =
    {
        "Python Programming", "Psychology", "Data Science", "Digital Marketing", "Photography",
        "Machine Learning", "Graphic Design", "Public Speaking", "Creative Writing", "Entrepreneurship",
        "Artificial Intelligence", "Web Development", "Nutrition & Wellness",
    };

    private static readonly (string Name, string Icon, string Hex)[] Topics =
    {
        ("Python Programming", "\uE943", "#3B82F6"),
        ("Psychology", "\uE9D9", "#A855F7"),
        ("Data Science", "\uE9D2", "#14B8A6"),
        ("Digital Marketing", "\uE8BD", "#F97316"),
        ("Photography", "\uE722", "#EAB308"),
        ("Machine Learning", "\uE950", "#6366F1"),
        ("Graphic Design", "\uE790", "#EC4899"),
        ("Public Speaking", "\uE720", "#EF4444"),
        ("Creative Writing", "\uE70F", "#22C55E"),
        ("Entrepreneurship", "\uE7C3", "#F59E0B"),
        ("Artificial Intelligence", "\uE945", "#8B5CF6"),
        ("Web Development", "\uE774", "#06B6D4"),
        ("Nutrition & Wellness", "\uE95E", "#10B981"),
    };

    /// <summary>
    /// True for any topic containing "history", in any letter case.
    /// </summary>
    public static bool UsesBridgeLanguageChip(string? topic) =>
        !string.IsNullOrWhiteSpace(topic) &&
        topic.Contains("history", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Order decides ties because the first contained keyword wins. "Web Design" hits "design"
    /// before "web" and gets the pink design glyph, and "Health Data" gets the data glyph.
    /// </summary>
    private static readonly (string Keyword, string Icon, string Hex)[] KeywordIcons =
    {
        ("python", "\uE943", "#3B82F6"),
        ("program", "\uE943", "#3B82F6"),
        ("psych", "\uE9D9", "#A855F7"),
        ("data", "\uE9D2", "#14B8A6"),
        ("market", "\uE8BD", "#F97316"),
        ("photo", "\uE722", "#EAB308"),
        ("camera", "\uE722", "#EAB308"),
        ("machine", "\uE950", "#6366F1"),
        ("design", "\uE790", "#EC4899"),
        ("speak", "\uE720", "#EF4444"),
        ("writ", "\uE70F", "#22C55E"),
        ("entrepreneur", "\uE7C3", "#F59E0B"),
        ("faculty", "\uE716", "#0D9488"),
        ("develop", "\uE716", "#0D9488"),
        ("artificial", "\uE945", "#8B5CF6"),
        ("intelligence", "\uE945", "#8B5CF6"),
        ("web", "\uE774", "#06B6D4"),
        ("nutrition", "\uE95E", "#10B981"),
        ("health", "\uE95E", "#10B981"),
        ("wellness", "\uE95E", "#10B981"),
    };

    public static (string Icon, Color Accent, Color Soft) VisualFor(string? topic)
    {
        var name = (topic ?? "").Trim();
        foreach (var t in Topics)
        {
            if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                return Build(t.Icon, t.Hex);
        }

        foreach (var (kw, icon, hex) in KeywordIcons)
        {
            if (name.Contains(kw, StringComparison.OrdinalIgnoreCase))
                return Build(icon, hex);
        }

        var palette = Helpers.HomeAppTileFactory.HubPalette;
        // An empty name always uses index 0. Otherwise the string hash is randomised per process
        // in .NET, so an unmatched name can get a different palette colour on each run.
        var index = string.IsNullOrEmpty(name) ? 0 : Math.Abs(name.GetHashCode(StringComparison.OrdinalIgnoreCase)) % palette.Length;
        return Build("\uE8F1", palette[index]);
    }

    public static Color ColorFromHex(string hex) => ParseColor(hex);

    /// <summary>
    /// Uses the same 0.82 mix as the Soft colour from VisualFor.
    /// </summary>
    public static Color SoftAccent(Color accent) => SoftColor(accent, 0.82);

    /// <summary>
    /// The lower 0.68 mix keeps more of the accent, so chip fills look stronger than SoftAccent.
    /// </summary>
    public static Color ChipFill(Color accent) => SoftColor(accent, 0.68);

    private static (string Icon, Color Accent, Color Soft) Build(string icon, string hex)
    {
        var accent = ParseColor(hex);
        return (icon, accent, SoftColor(accent, 0.82));
    }

    private static Color SoftColor(Color accent, double mix) =>
        Color.FromArgb(255, SoftChannel(accent.R, 255, mix), SoftChannel(accent.G, 255, mix), SoftChannel(accent.B, 255, mix));

    /// <summary>
    /// Moves the channel a mix fraction of the way toward wash. For example, 59 with wash 255 and
    /// mix 0.82 gives 59 + 196 × 0.82 = 219.72, which rounds to 220.
    /// </summary>
    internal static byte SoftChannel(byte channel, byte wash, double mix) =>
        (byte)Math.Round(channel + (wash - channel) * mix);

    /// <summary>
    /// Leading '#' characters are stripped. Any length other than six falls back to orange (249,
    /// 115, 22), while six characters that are not hex digits make Convert.ToByte throw.
    /// </summary>
    private static Color ParseColor(string hex)
    {
        hex = hex.TrimStart('#');
        if (hex.Length != 6)
            return Color.FromArgb(255, 249, 115, 22);
        return Color.FromArgb(
            255,
            Convert.ToByte(hex.Substring(0, 2), 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16));
    }
}
