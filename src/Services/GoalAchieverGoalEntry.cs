using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

public sealed class GoalAchieverGoalEntry
{
    public string Id { get; set; } = "";
    public string GoalText { get; set; } = "";
    public string PlanMarkdown { get; set; } = "";
    public List<string> ChecklistItems { get; set; } = new();
    public List<bool> CompletedFlags { get; set; } = new();
    public long CreatedAtMillis { get; set; }
    public long UpdatedAtMillis { get; set; }

    /// <summary>
    /// The checklist with its ticks as JSON, e.g. [{"item":"Read daily","done":true}]; a flag
    /// missing for an item counts as not done.
    /// </summary>
    public string ChecklistJson => JsonSerializer.Serialize(ChecklistItems.Select((item, i) =>
        new { item, done = i < CompletedFlags.Count && CompletedFlags[i] }));

    public int CompletionPercent
    {
        get
        {
            // An empty checklist counts as 0%, which avoids dividing by zero.
            if (ChecklistItems.Count == 0)
                return 0;
            var n = ChecklistItems.Count;
            // Flags past the item count are ignored, and missing flags count as not done. For
            // example, 2 of 3 done gives 67.
            var done = CompletedFlags.Take(n).Count(f => f);
            return Math.Clamp((int)Math.Round(done * 100.0 / n), 0, 100);
        }
    }
}
