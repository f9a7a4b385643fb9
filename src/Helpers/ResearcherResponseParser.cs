using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Splits a Researcher reply into titled sections at its markdown headings, picks the sections a
/// research depth shows, and finds the angles offered as deep-dive chips.
/// </summary>
public static class ResearcherResponseParser
{
    private static readonly Regex BulletLine = new(@"^\s*(?:[-*•+]|\d+[.)])\s+(?<t>.+)$", RegexOptions.Compiled);

    /// <summary>Titles a Survey (quick brief) keeps: the overview, the findings and the summary.</summary>
    private static readonly string[] SurveyTitleWords =
        ["overview", "summary", "key finding", "findings", "takeaway", "answer", "brief", "conclusion"];

    /// <summary>Titles whose bullets are the angles to dig into.</summary>
    private static readonly string[] AngleTitleWords =
        ["angle", "future", "open question", "gap", "next step", "further", "direction", "explore"];

    /// <summary>A blank depth counts as Survey, the default depth.</summary>
    public static bool IsSurveyDepth(string? depth) =>
        string.IsNullOrWhiteSpace(depth) || string.Equals(depth.Trim(), "Survey", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Text before the first heading becomes an "In brief" section; a reply with no headings is one
    /// "Research brief" section. Sections with an empty body are dropped.
    /// </summary>
    public static List<ResearchBriefSection> Parse(string? markdown) =>
        MarkdownSections.Split(markdown, "In brief", "Research brief")
            .Select(s => new ResearchBriefSection { Title = s.Title, Body = s.Body })
            .ToList();

    /// <summary>
    /// A deep dive shows every section; a Survey shows the overview, findings and summary sections,
    /// or every section when none of them is titled that way.
    /// </summary>
    public static List<ResearchBriefSection> FilterForDepth(IReadOnlyList<ResearchBriefSection> sections, string? depth)
    {
        if (!IsSurveyDepth(depth))
            return sections.ToList();
        var kept = sections.Where(s => TitleHasAny(s.Title, SurveyTitleWords)).ToList();
        return kept.Count > 0 ? kept : sections.ToList();
    }

    /// <summary>
    /// Bullets of the angles / future directions / open questions sections, else the titles of the
    /// sections other than the overview and summary; bold marks are dropped and each angle is cut
    /// to 60 characters.
    /// </summary>
    public static List<string> ExtractAngles(string? markdown, int max)
    {
        var sections = Parse(markdown);
        var angles = sections
            .Where(s => TitleHasAny(s.Title, AngleTitleWords))
            .SelectMany(s => s.Body.Split('\n'))
            .Select(l => BulletLine.Match(l))
            .Where(m => m.Success)
            .Select(m => m.Groups["t"].Value)
            .ToList();
        if (angles.Count == 0)
            angles = sections
                .Select(s => s.Title)
                .Where(t => !TitleHasAny(t, SurveyTitleWords) && !TitleHasAny(t, ["source", "reference"]))
                .ToList();

        return angles
            .Select(Clean)
            .Where(a => a.Length > 2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(0, max))
            .ToList();
    }

    private static bool TitleHasAny(string title, IEnumerable<string> words) =>
        words.Any(w => title.Contains(w, StringComparison.OrdinalIgnoreCase));

    private static string Clean(string text)
    {
        var t = text.Replace("**", "").Replace("__", "").Replace("`", "").Trim().TrimEnd('.', ':', ';');
        // Only the lead of a long bullet is kept, ending at its first colon or dash when there is one.
        var cut = t.IndexOfAny([':', '—']);
        if (cut > 3)
            t = t[..cut].Trim();
        return t.Length > 60 ? t[..60].TrimEnd() + "…" : t;
    }
}
