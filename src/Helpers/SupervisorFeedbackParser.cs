using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>One titled part of a Supervisor review.</summary>
public sealed class SupervisorFeedbackSection
{
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    /// <summary>True for praise sections (strengths, what works well), shown in green.</summary>
    public bool IsPositive { get; init; }
}

/// <summary>Splits a Supervisor review into titled sections at its markdown headings.</summary>
public static class SupervisorFeedbackParser
{
    /// <summary>A "#".."######" heading, or a line that is only bold text ("**Strengths**").</summary>
    private static readonly Regex HeadingLine = new(
        @"^\s*(?:#{1,6}\s+(?<t>.+?)\s*#*\s*|\*\*(?<t>[^*]+?)\*\*:?\s*)$",
        RegexOptions.Compiled);

    private static readonly string[] PositiveWords =
        ["strength", "works well", "what went well", "done well", "positive", "good", "praise", "highlight"];

    /// <summary>
    /// Text above the first heading becomes an "Overview" section, and a review with no headings is
    /// one "Feedback" section; sections with an empty body are dropped.
    /// </summary>
    public static List<SupervisorFeedbackSection> Parse(string? markdown)
    {
        var sections = new List<SupervisorFeedbackSection>();
        string? title = null;
        var body = new List<string>();
        var sawHeading = false;

        void Flush()
        {
            var text = string.Join("\n", body).Trim();
            if (text.Length > 0)
            {
                var t = title ?? (sawHeading ? "Overview" : "Feedback");
                sections.Add(new SupervisorFeedbackSection
                {
                    Title = t,
                    Body = text,
                    IsPositive = PositiveWords.Any(w => t.Contains(w, StringComparison.OrdinalIgnoreCase))
                });
            }
            body.Clear();
        }

        foreach (var line in (markdown ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var m = HeadingLine.Match(line);
            if (m.Success)
            {
                sawHeading = true;
                Flush();
                title = m.Groups["t"].Value.Trim();
                continue;
            }
            body.Add(line);
        }
        Flush();
        return sections;
    }
}
