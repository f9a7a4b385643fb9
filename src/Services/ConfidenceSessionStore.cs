/*
 * Records before-and-after confidence and calm ratings for practice sessions in one local JSON
 * file. Start creates an entry with ratings clamped to 1 through 10, puts it first and keeps the
 * newest 60. SetLadderStep and Complete find an entry by Id, change it and write the whole list
 * back. Every call reloads the file, so entries are shared only through disk.
 */
using System.Text.Json;

namespace BellaLio.App.Services;

public sealed class ConfidenceSessionEntry
{
    public string Id { get; set; } = "";
    public string? ChatId { get; set; }
    public string Topic { get; set; } = "";
    public int BeforeConfidence { get; set; }
    public int BeforeCalm { get; set; }
    /// <summary>
    /// Null until Complete runs for this entry.
    /// </summary>
    public int? AfterConfidence { get; set; }
    public int? AfterCalm { get; set; }
    public int LadderStepIndex { get; set; }
    public long StartedAtMillis { get; set; }
}

public static class ConfidenceSessionStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "confidence_sessions.json");

    /// <summary>
    /// Out-of-range ratings are clamped, e.g. 0 becomes 1 and 12 becomes 10. The returned entry's
    /// Id is what SetLadderStep and Complete need.
    /// </summary>
    public static ConfidenceSessionEntry Start(string topic, int beforeConfidence, int beforeCalm, string? chatId = null)
    {
        var entry = new ConfidenceSessionEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            ChatId = chatId,
            Topic = topic.Trim(),
            BeforeConfidence = Math.Clamp(beforeConfidence, 1, 10),
            BeforeCalm = Math.Clamp(beforeCalm, 1, 10),
            LadderStepIndex = 0,
            StartedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        var list = Load();
        list.Insert(0, entry);
        // Only the newest 60 are kept, so calls with the Id of an entry that has dropped off do
        // nothing.
        Persist(list.Take(60).ToList());
        return entry;
    }

    public static void SetLadderStep(string entryId, int stepIndex)
    {
        var list = Load();
        var item = list.FirstOrDefault(e => e.Id == entryId);
        if (item == null)
            return;
        // Negative steps become 0; no upper bound is applied here.
        item.LadderStepIndex = Math.Max(0, stepIndex);
        Persist(list);
    }

    public static void Complete(string entryId, int afterConfidence, int afterCalm)
    {
        var list = Load();
        var item = list.FirstOrDefault(e => e.Id == entryId);
        if (item == null)
            return;
        item.AfterConfidence = Math.Clamp(afterConfidence, 1, 10);
        item.AfterCalm = Math.Clamp(afterCalm, 1, 10);
        Persist(list);
    }

    /// <summary>
    /// A missing, unreadable or malformed file reads as an empty list, which the next Persist then
    /// overwrites.
    /// </summary>
    public static List<ConfidenceSessionEntry> Load()
    {
        if (!File.Exists(StorePath))
            return [];
        try
        {
            return JsonSerializer.Deserialize<List<ConfidenceSessionEntry>>(File.ReadAllText(StorePath)) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Creates the folder on first write and replaces the whole file; write errors propagate to the
    /// caller.
    /// </summary>
    private static void Persist(List<ConfidenceSessionEntry> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(list));
    }
}
