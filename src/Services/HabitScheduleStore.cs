/*
 * Saves habit reminder schedules as a newest-first JSON list capped at 30 entries. Save reads the
 * current list through Load, puts the new schedule first and rewrites the whole file.
 */
using System.Linq;
using System.Text.Json;
using BellaLio.App.Helpers;

namespace BellaLio.App.Services;

/// <summary>
/// One saved schedule: the topic, its habit entries, a streak count and the save time in Unix
/// milliseconds.
/// </summary>
public sealed class SavedHabitSchedule
{
    public string Id { get; set; } = "";
    public string Topic { get; set; } = "";
    public List<HabitEntry> Entries { get; set; } = new();
    public int StreakDays { get; set; }
    public long SavedAtMillis { get; set; }
}

/// <summary>Persists habit reminder schedules and streaks to LocalApplicationData/BellaLio.</summary>
public static class HabitScheduleStore
{
    private static readonly string StorePath = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "habit_schedules.json");

    public static SavedHabitSchedule Save(string topic, IReadOnlyList<HabitEntry> entries)
    {
        // A new schedule starts with a streak of one day.
        var entry = new SavedHabitSchedule
        {
            Id = System.Guid.NewGuid().ToString("N"),
            Topic = topic,
            Entries = entries.ToList(),
            StreakDays = 1,
            SavedAtMillis = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        var list = Load();
        list.Insert(0, entry);
        Persist(list.Take(30).ToList());
        return entry;
    }

    /// <summary>
    /// Any read or parse error returns an empty list, so a Save over an unreadable file starts a
    /// fresh list holding only the new schedule.
    /// </summary>
    public static List<SavedHabitSchedule> Load()
    {
        if (!System.IO.File.Exists(StorePath))
            return new List<SavedHabitSchedule>();
        try
        {
            var json = System.IO.File.ReadAllText(StorePath);
            return JsonSerializer.Deserialize<List<SavedHabitSchedule>>(json) ?? new List<SavedHabitSchedule>();
        }
        catch
        {
            return new List<SavedHabitSchedule>();
        }
    }

    private static void Persist(List<SavedHabitSchedule> list)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StorePath)!);
        System.IO.File.WriteAllText(StorePath, JsonSerializer.Serialize(list));
    }
}
