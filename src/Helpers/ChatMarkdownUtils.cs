using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Text-level markdown cleanup shared by chat bubbles, study lessons and the markdown renderer.
/// Code regions (fenced blocks and inline code spans) are never altered.
/// </summary>
public static class ChatMarkdownUtils
{
    private const char TokenStart = '\uE000';
    private const char TokenEnd = '\uE001';

    /// <summary>Closed fences first, then single-line inline code spans.</summary>
    private static readonly Regex CodeRegionRegex = new(@"```[\s\S]*?```|`[^`\n]+`", RegexOptions.Compiled);
    private static readonly Regex TokenRegex = new("\uE000(\\d+)\uE001", RegexOptions.Compiled);
    private static readonly Regex HtmlBreakRegex = new(@"(?i)<br\s*/?>", RegexOptions.Compiled);
    /// <summary>Bullet glyphs models use instead of "- ", with any indentation.</summary>
    private static readonly Regex GlyphBulletRegex = new(@"(?m)^[ \t]*[•●▪◦‣∙–+][ \t]+", RegexOptions.Compiled);
    private static readonly Regex TrailingSpaceRegex = new(@"(?m)[ \t]+$", RegexOptions.Compiled);
    private static readonly Regex BlankRunRegex = new(@"\n{3,}", RegexOptions.Compiled);

    /// <summary>
    /// Replaces every code region with a numbered placeholder so later text passes cannot touch
    /// it. <see cref="RestoreCodeRegions"/> puts the originals back.
    /// </summary>
    public static string ProtectCodeRegions(string text, out List<string> codeRegions)
    {
        var regions = new List<string>();
        codeRegions = regions;
        if (string.IsNullOrEmpty(text))
            return text ?? "";

        return CodeRegionRegex.Replace(text, m =>
        {
            regions.Add(m.Value);
            return $"{TokenStart}{regions.Count - 1}{TokenEnd}";
        });
    }

    /// <summary>Puts back the regions taken out by <see cref="ProtectCodeRegions"/>.</summary>
    public static string RestoreCodeRegions(string text, IReadOnlyList<string>? codeRegions)
    {
        if (string.IsNullOrEmpty(text) || codeRegions is null || codeRegions.Count == 0)
            return text ?? "";

        return TokenRegex.Replace(text, m =>
            int.TryParse(m.Groups[1].Value, out var i) && i >= 0 && i < codeRegions.Count
                ? codeRegions[i]
                : m.Value);
    }

    /// <summary>
    /// Unifies line endings, drops trailing spaces and collapses runs of blank lines to one.
    /// </summary>
    public static string NormalizeDisplayMarkdown(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        var t = ProtectCodeRegions(text.Replace("\r\n", "\n").Replace('\r', '\n'), out var regions);
        t = TrailingSpaceRegex.Replace(t, "");
        t = BlankRunRegex.Replace(t, "\n\n");
        return RestoreCodeRegions(t.Trim('\n'), regions).Trim();
    }

    /// <summary>
    /// Brings assistant replies into the markdown subset <see cref="MarkdownRenderer"/> draws:
    /// HTML line breaks become newlines and glyph bullets become "- " items, then the text is
    /// normalised.
    /// </summary>
    public static string PreprocessAssistantMarkdown(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        var t = ProtectCodeRegions(text.Replace("\r\n", "\n").Replace('\r', '\n'), out var regions);
        t = HtmlBreakRegex.Replace(t, "\n");
        t = GlyphBulletRegex.Replace(t, "- ");
        return NormalizeDisplayMarkdown(RestoreCodeRegions(t, regions));
    }

    /// <summary>
    /// Study lesson display: strips internal labels, prompt echoes and spoken-channel leftovers,
    /// then applies the assistant cleanup.
    /// </summary>
    public static string CleanupStudyLessonMarkdown(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        var t = ProtectCodeRegions(text, out var regions);
        t = StudyLessonDisplayFilters.StripInternalLabels(t);
        return PreprocessAssistantMarkdown(RestoreCodeRegions(t, regions));
    }
}
