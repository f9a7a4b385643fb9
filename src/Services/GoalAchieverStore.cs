/*
 * Keeps a newest-first list of goals in a JSON file under LocalApplicationData. Each goal holds
 * its plan markdown, the checklist items taken from that plan and one completion flag per item.
 * Save and Upsert re-read the file through LoadCore in write mode, change the list in memory, move
 * the touched entry to the front and rewrite at most 40 entries through Persist. UpdateChecklist
 * only rewrites flags. Every write keeps the flag list the same length as the item list.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BellaLio.App.Services;

/// <summary>Persists Goal Achiever plans and checklist progress to disk.</summary>
public static class GoalAchieverStore
{
    private static readonly string StorePath = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "goal_achiever_goals.json");

    /// <summary>
    /// Every part before the capture is optional, so any non-empty trimmed line matches; for "- [x]
    /// Run 5km" the bullet and box are consumed and group 1 is "Run 5km".
    /// </summary>
    private static readonly Regex ChecklistLine = new(
        @"^[\s]*[-*]?\s*(?:\[[ xX]\])?\s*(.+)$",
        RegexOptions.Compiled);

    public static GoalAchieverGoalEntry Save(string goalText, string planMarkdown)
    {
        var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var items = ExtractChecklistItems(planMarkdown);
        var entry = new GoalAchieverGoalEntry
        {
            Id = System.Guid.NewGuid().ToString("N"),
            GoalText = goalText.Trim(),
            PlanMarkdown = planMarkdown?.Trim() ?? "",
            ChecklistItems = items,
            CompletedFlags = items.Select(_ => false).ToList(),
            CreatedAtMillis = now,
            UpdatedAtMillis = now,
        };

        // LoadCore returns the list sorted newest first, so inserting at index 0 and keeping the
        // first 40 drops the oldest entries.
        var list = LoadCore(forWrite: true);
        list.Insert(0, entry);
        Persist(list.Take(40).ToList());
        return entry;
    }

    /// <summary>Update existing goal or create new when <paramref name="existingId"/> is empty.</summary>
    public static GoalAchieverGoalEntry Upsert(string? existingId, string goalText, string planMarkdown)
    {
        if (string.IsNullOrWhiteSpace(existingId))
            return Save(goalText, planMarkdown);

        var list = LoadCore(forWrite: true);
        var current = list.FirstOrDefault(g => g.Id == existingId);
        if (current == null)
            return Save(goalText, planMarkdown);

        // Flags carry over by position, not by item text: old flags [true, false] with a new
        // three-item checklist become [true, false, false].
        var items = ExtractChecklistItems(planMarkdown);
        var oldFlags = current.CompletedFlags;
        current.GoalText = goalText.Trim();
        current.PlanMarkdown = planMarkdown?.Trim() ?? "";
        current.ChecklistItems = items;
        current.CompletedFlags = items.Select((_, i) => i < oldFlags.Count && oldFlags[i]).ToList();
        current.UpdatedAtMillis = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        list.Remove(current);
        list.Insert(0, current);
        Persist(list.Take(40).ToList());
        return current;
    }

    public static void UpdateChecklist(string goalId, IReadOnlyList<bool> flags)
    {
        var list = LoadCore(forWrite: true);
        var index = list.FindIndex(g => g.Id == goalId);
        if (index < 0)
            return;
        // Extra flags are cut off and missing ones are filled with false, so the counts match. The
        // entry keeps its place in the file; the sort in LoadCore brings it to the front on the
        // next load.
        list[index].CompletedFlags = flags.Take(list[index].ChecklistItems.Count).ToList();
        while (list[index].CompletedFlags.Count < list[index].ChecklistItems.Count)
            list[index].CompletedFlags.Add(false);
        list[index].UpdatedAtMillis = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Persist(list);
    }

    public static List<GoalAchieverGoalEntry> Load() => LoadCore(forWrite: false);

    private static List<GoalAchieverGoalEntry> LoadCore(bool forWrite)
    {
        if (!System.IO.File.Exists(StorePath))
            return new List<GoalAchieverGoalEntry>();
        try
        {
            var json = System.IO.File.ReadAllText(StorePath);
            var list = JsonSerializer.Deserialize<List<GoalAchieverGoalEntry>>(json) ?? new List<GoalAchieverGoalEntry>();
            // Entries missing an id, goal text or plan are dropped, and ordering uses
            // UpdatedAtMillis, falling back to CreatedAtMillis when it is zero.
            return list
                .Where(e => !string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.GoalText) && !string.IsNullOrWhiteSpace(e.PlanMarkdown))
                .OrderByDescending(e => e.UpdatedAtMillis > 0 ? e.UpdatedAtMillis : e.CreatedAtMillis)
                .ToList();
        }
        catch (Exception ex) when (!forWrite || ex is JsonException)
        {
            // A corrupt or unreadable file reads as empty; a save replaces a malformed file but
            // lets a read failure surface instead of overwriting the file.
            return new List<GoalAchieverGoalEntry>();
        }
    }

    /// <summary>
    /// Returns null for a blank id; each call reads the file again.
    /// </summary>
    public static GoalAchieverGoalEntry? Find(string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : Load().FirstOrDefault(g => g.Id == id);

    /// <summary>
    /// Takes lines under a "## Progress Checklist" or "## Checklist" heading, matched ignoring
    /// case, up to the next level-two heading, and keeps captures longer than two characters. If
    /// that finds nothing, it takes every dash-bulleted line in the whole plan with no length
    /// limit. At most 20 items are returned.
    /// </summary>
    private static List<string> ExtractChecklistItems(string planMarkdown)
    {
        var lines = planMarkdown.Split('\n');
        var inSection = false;
        var items = new List<string>();

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith("## Progress Checklist", System.StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("## Checklist", System.StringComparison.OrdinalIgnoreCase))
            {
                inSection = true;
                continue;
            }

            if (inSection && line.StartsWith("## "))
                break;

            if (!inSection)
                continue;

            var match = ChecklistLine.Match(line);
            if (!match.Success)
                continue;

            var text = match.Groups[1].Value;
            if (text.Length > 2)
                items.Add(text.Trim());
        }

        if (items.Count == 0)
        {
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                var match = ChecklistLine.Match(line);
                if (!match.Success)
                    continue;
                // In the fallback only dash bullets count; a line such as "* item" or plain text
                // is skipped even though the pattern matches it.
                if (!raw.TrimStart().StartsWith('-'))
                    continue;
                items.Add(match.Groups[1].Value.Trim());
            }
        }

        return items.Take(20).ToList();
    }

    private static void Persist(List<GoalAchieverGoalEntry> list)
    {
        // Writing a .tmp file and then moving it over the store path replaces the file with a
        // fully written copy instead of rewriting it in place.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StorePath)!);
        var json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
        var tmp = StorePath + ".tmp";
        System.IO.File.WriteAllText(tmp, json);
        System.IO.File.Move(tmp, StorePath, overwrite: true);
    }
}
