/*
 * A title and body pair, both empty by default and set only during initialization.
 */
namespace BellaLio.App.Helpers;

public sealed class ResearchBriefSection
{
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
}
