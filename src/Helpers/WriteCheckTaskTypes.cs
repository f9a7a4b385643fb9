namespace BellaLio.App.Helpers;

/// <summary>Write&amp;Check task types (id sent as "task_type") and citation styles.</summary>
public static class WriteCheckTaskTypes
{
    public sealed record TaskType(string Id, string Label);

    /// <summary>"essay" comes first as the default; only "citation" adds the style picker.</summary>
    public static readonly TaskType[] TaskTypes =
    [
        new("essay", "Essay"),
        new("report", "Report"),
        new("creative", "Creative writing"),
        new("citation", "Citation"),
    ];

    public static readonly string[] CitationStyles = ["APA", "MLA", "Chicago", "Harvard", "IEEE"];

    /// <summary>The label for a type id, matched case-insensitively; an unknown id gives "Essay".</summary>
    public static string LabelFor(string? id) =>
        TaskTypes.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))?.Label
        ?? TaskTypes[0].Label;
}
