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
    private static readonly string[] PositiveWords =
        ["strength", "works well", "what went well", "done well", "positive", "good", "praise", "highlight"];

    /// <summary>
    /// Text above the first heading becomes an "Overview" section, and a review with no headings is
    /// one "Feedback" section; sections with an empty body are dropped.
    /// </summary>
    public static List<SupervisorFeedbackSection> Parse(string? markdown) =>
        MarkdownSections.Split(markdown, "Overview", "Feedback")
            .Select(s => new SupervisorFeedbackSection
            {
                Title = s.Title,
                Body = s.Body,
                IsPositive = PositiveWords.Any(w => s.Title.Contains(w, StringComparison.OrdinalIgnoreCase))
            })
            .ToList();
}
