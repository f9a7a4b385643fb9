/*
 * Keeps a spaced-review list of topics in one JSON file. Every change loads the whole list, edits
 * it and writes it back, keeping at most 80 entries. ScheduleAfterAttempt adds or updates an
 * entry, matching the topic case-insensitively, and sets its next review from the score.
 * ScheduleCourseTopic adds a course entry that is due at once, unless the label already exists.
 * DueReviews lists entries that are due, earliest first. A missing or unreadable file loads as an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BellaLio.App.Services;

public sealed class RecallScheduleEntry
{
    public string Id { get; set; } = "";
    public string Topic { get; set; } = "";
    public string? SourceLabel { get; set; }
    public int LastAccuracy { get; set; }
    public int IntervalDays { get; set; } = 1;
    /// <summary>
    /// Both times are UTC Unix milliseconds; 0 marks a topic never reviewed.
    /// </summary>
    public long LastReviewMillis { get; set; }
    public long NextReviewMillis { get; set; }
}

public static class RecallScheduleStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio",
        "recall_schedule.json");

    public static List<RecallScheduleEntry> Load()
    {
        if (!File.Exists(StorePath))
        {
            return new List<RecallScheduleEntry>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<RecallScheduleEntry>>(File.ReadAllText(StorePath)) ?? new List<RecallScheduleEntry>();
        }
        catch
        {
            return new List<RecallScheduleEntry>();
        }
    }

    public static void ScheduleAfterAttempt(string topic, int accuracyPercent, string? sourceLabel = null)
    {
        var topicTrim = topic.Trim();
        // A blank topic is dropped without touching the file.
        if (topicTrim.Length == 0)
        {
            return;
        }

        var all = Load();
        // Matching ignores case, so "Optics" and "optics" share one entry, and the first stored
        // spelling is kept.
        var existing = all.FirstOrDefault(e => string.Equals(e.Topic, topicTrim, StringComparison.OrdinalIgnoreCase));
        // Scores of 80 or more wait 7 days, 60–79 wait 3, and anything lower waits 1. For example,
        // a score of 75 sets the next review 3 days from now.
        var interval = accuracyPercent >= 80 ? 7 : accuracyPercent >= 60 ? 3 : 1;
        var now = DateTimeOffset.UtcNow;
        var nextMs = now.AddDays(interval).ToUnixTimeMilliseconds();

        if (existing != null)
        {
            existing.LastAccuracy = accuracyPercent;
            existing.IntervalDays = interval;
            existing.LastReviewMillis = now.ToUnixTimeMilliseconds();
            existing.NextReviewMillis = nextMs;
            // A blank label leaves the earlier source label in place.
            if (!string.IsNullOrWhiteSpace(sourceLabel))
            {
                existing.SourceLabel = sourceLabel;
            }
        }
        else
        {
            all.Add(new RecallScheduleEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                Topic = topicTrim,
                SourceLabel = sourceLabel,
                LastAccuracy = accuracyPercent,
                IntervalDays = interval,
                LastReviewMillis = now.ToUnixTimeMilliseconds(),
                NextReviewMillis = nextMs
            });
        }

        Persist(all);
    }

    public static void ScheduleCourseTopic(string courseTopic, string? chapterLabel = null)
    {
        // With a chapter, the label is "Course — Chapter"; without one, it is the course topic
        // alone.
        var label = string.IsNullOrWhiteSpace(chapterLabel) ? courseTopic : courseTopic + " — " + chapterLabel;
        var all = Load();
        if (all.Any(e => string.Equals(e.Topic, label, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        all.Add(new RecallScheduleEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Topic = label,
            SourceLabel = "Courses",
            LastAccuracy = 0,
            IntervalDays = 1,
            LastReviewMillis = 0,
            NextReviewMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        Persist(all);
    }

    public static IReadOnlyList<RecallScheduleEntry> DueReviews()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Includes every entry due at or before now, with the one overdue longest first.
        return Load().Where(e => e.NextReviewMillis <= now).OrderBy(e => e.NextReviewMillis).ToList();
    }

    private static void Persist(List<RecallScheduleEntry> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        // Keeps the last 80 entries in list order. New entries are appended at the end, so the
        // earliest-added ones drop first, while updated entries keep their position.
        var trimmed = list.TakeLast(80).ToList();
        File.WriteAllText(StorePath, JsonSerializer.Serialize(trimmed));
    }
}
