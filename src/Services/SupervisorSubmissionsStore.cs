/*
 * Keeps a rolling list of Supervisor reviews in one JSON file under the user's local application
 * data folder. Save builds an entry with a new id and the UTC time in Unix milliseconds, reads the
 * current list through Load, puts the entry at the front and rewrites the whole file with only the
 * first 40. Load treats a missing, empty or unreadable file as an empty list, so the next save
 * overwrites such a file.
 */
using System.Text.Json;

namespace BellaLio.App.Services;

/// <summary>One Supervisor review of a submitted piece of work.</summary>
public sealed class SupervisorSubmissionEntry
{
    public string Id { get; set; } = "";
    public string TaskTitle { get; set; } = "";
    public string Rubric { get; set; } = "";
    public string Preview { get; set; } = "";
    public long SavedAtMillis { get; set; }
}

/// <summary>
/// Supervisor reviews kept newest first and capped at 40 entries.
/// </summary>
public static class SupervisorSubmissionsStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "supervisor_submissions.json");

    public static void Save(string taskTitle, string rubric, string feedbackMarkdown)
    {
        // Preview keeps at most the first 300 characters of the feedback; feedbackMarkdown must
        // not be null, since its Length is read.
        var entry = new SupervisorSubmissionEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            TaskTitle = taskTitle,
            Rubric = rubric,
            Preview = feedbackMarkdown.Length > 300 ? feedbackMarkdown[..300] : feedbackMarkdown,
            SavedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        var list = Load();
        list.Insert(0, entry);
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(list.Take(40).ToList()));
    }

    public static List<SupervisorSubmissionEntry> Load()
    {
        if (!File.Exists(StorePath))
            return new List<SupervisorSubmissionEntry>();
        try
        {
            return JsonSerializer.Deserialize<List<SupervisorSubmissionEntry>>(File.ReadAllText(StorePath)) ?? new List<SupervisorSubmissionEntry>();
        }
        catch
        {
            return new List<SupervisorSubmissionEntry>();
        }
    }
}
