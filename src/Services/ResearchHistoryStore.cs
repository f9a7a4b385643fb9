namespace BellaLio.App.Services;

/// <summary>One past research brief as the Research Studio's recent list shows it.</summary>
public sealed class ResearchHistoryEntry
{
    public string Id { get; init; } = "";
    /// <summary>The research question.</summary>
    public string Title { get; init; } = "";
    public string? Field { get; init; }
    public string Depth { get; init; } = "";
    public string Preview { get; init; } = "";
    public long SavedAtMillis { get; init; }
}

/// <summary>
/// Research Studio history: the saved Researcher sessions (<see cref="ResearcherSessionsStore"/>),
/// newest first, as rows that can refill the studio form.
/// </summary>
public static class ResearchHistoryStore
{
    public static List<ResearchHistoryEntry> Load() =>
        ResearcherSessionsStore.Load()
            .Select(s => new ResearchHistoryEntry
            {
                Id = s.Id,
                Title = s.Question,
                Field = string.IsNullOrWhiteSpace(s.Field) ? null : s.Field,
                Depth = s.Depth,
                Preview = s.Preview,
                SavedAtMillis = s.SavedAtMillis,
            })
            .ToList();
}
