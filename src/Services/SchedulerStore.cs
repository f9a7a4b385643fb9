using System.Text.Json;
using BellaLio.App.Services;

namespace BellaLio.App.Services;

/// <summary>Local persistence for Smart Scheduler plans (no backend).</summary>
public static class SchedulerStore
{
    static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "scheduler_plans.json");

    public const double MaxHoursWarning = 14.0;

    public static SavedSchedulerPlan Save(
        string topic, string wake, string sleep, List<SchedulerBlock> blocks)
    {
        var plan = new SavedSchedulerPlan
        {
            Id          = Guid.NewGuid().ToString("N"),
            Topic       = topic,
            WakeTime    = wake,
            SleepTime   = sleep,
            Blocks      = blocks,
            SavedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        // Newest plan goes first, so trimming to twenty below drops the oldest; if the file holds
        // invalid JSON the save starts a fresh list, while a read failure throws and leaves the file as is.
        var all = new List<SavedSchedulerPlan>();
        if (File.Exists(StorePath))
        {
            var json = File.ReadAllText(StorePath);
            try { all = JsonSerializer.Deserialize<List<SavedSchedulerPlan>>(json) ?? new(); }
            catch (JsonException) { }
        }
        all.Insert(0, plan);
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        // Only the first 20 entries are written, so a 21st save discards the oldest plan on disk.
        File.WriteAllText(StorePath, JsonSerializer.Serialize(all.Take(20).ToList()));
        return plan;
    }

    public static List<SavedSchedulerPlan> Load()
    {
        // A missing file, corrupt JSON or a literal "null" all yield an empty list rather than an
        // exception.
        if (!File.Exists(StorePath)) return new();
        try
        {
            return JsonSerializer.Deserialize<List<SavedSchedulerPlan>>(
                File.ReadAllText(StorePath)) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>Build a quick default week grid from quiz profile values.</summary>
    public static List<SchedulerBlock> BuildDefaultWeek(
        string studyHours, string classes)
    {
        // Example: five weekdays with two blocks each plus one Saturday block gives 11 blocks.
        var days = new[] { "Mon", "Tue", "Wed", "Thu", "Fri" };
        var blocks = new List<SchedulerBlock>();
        foreach (var d in days)
        {
            blocks.Add(new SchedulerBlock { Day = d,
                StartTime = "09:00", EndTime = "15:00",
                Label = classes });
            blocks.Add(new SchedulerBlock { Day = d,
                StartTime = "17:00", EndTime = "19:00",
                Label = studyHours });
        }
        blocks.Add(new SchedulerBlock { Day = "Sat",
            StartTime = "10:00", EndTime = "13:00",
            Label = studyHours });
        return blocks;
    }
}
