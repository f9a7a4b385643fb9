/*
 * Records finished StagePro rounds in stagepro_sessions.json under LocalApplicationData\BellaLio;
 * Save loads the current list, puts the new round in front and rewrites the whole file, and Load
 * returns what is there.
 */
using System.Text.Json;

namespace BellaLio.App.Services;

/// <summary>One finished StagePro practice round.</summary>
public sealed class StageProSessionEntry
{
    public string Id { get; set; } = "";
    public string Scenario { get; set; } = "";
    public string Topic { get; set; } = "";
    public string AiRole { get; set; } = "";
    public string Duration { get; set; } = "";
    /// <summary>Meaningful student turns in the round.</summary>
    public int MessageCount { get; set; }
    public string Preview { get; set; } = "";
    public long CompletedAtMillis { get; set; }
}

/// <summary>
/// StagePro history kept newest first and capped at 40 rounds.
/// </summary>
public static class StageProSessionsStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "stagepro_sessions.json");

    public static void Save(string scenario, string topic, string aiRole, string duration, int messageCount, string lastFeedback)
    {
        // The id is a new GUID in "N" form, 32 hex digits without dashes, and the preview keeps at
        // most the first 300 characters of the last feedback.
        var entry = new StageProSessionEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Scenario = scenario,
            Topic = topic,
            AiRole = aiRole,
            Duration = duration,
            MessageCount = messageCount,
            Preview = lastFeedback.Length > 300 ? lastFeedback[..300] : lastFeedback,
            CompletedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        var list = Load();
        // Inserting at index 0 keeps the list newest first, so Take(40) drops the oldest: with 40
        // rounds stored, saving a 41st writes the new one plus the 39 newest before it.
        list.Insert(0, entry);
        // The folder may not exist before the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(list.Take(40).ToList()));
    }

    public static List<StageProSessionEntry> Load()
    {
        if (!File.Exists(StorePath))
            return new List<StageProSessionEntry>();
        try
        {
            // A corrupt or null file reads as an empty history.
            return JsonSerializer.Deserialize<List<StageProSessionEntry>>(File.ReadAllText(StorePath)) ?? new List<StageProSessionEntry>();
        }
        catch
        {
            return new List<StageProSessionEntry>();
        }
    }
}
