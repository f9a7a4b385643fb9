/*
 * Records mood check-ins in a JSON file under the local application data folder. Record stamps an
 * entry with a new id and the UTC time, puts it at the front of the list read by Load, rewrites
 * the file keeping 200, and returns the entry. Recent reads the same file and returns its first
 * entries, and a negative count gives an empty list. A missing or unreadable file reads as an
 * empty list.
 */
using System.Text.Json;

namespace BellaLio.App.Services;

/// <summary>
/// Mental Wellness mood check-ins (1–5), newest first and capped at 200.
/// </summary>
public static class WellnessMoodStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "wellness_moods.json");

    public static WellnessMoodEntry Record(int mood, string? exerciseId, string? chatId = null)
    {
        // A blank or whitespace-only exercise id is stored as null, while the mood is stored as
        // passed in.
        var entry = new WellnessMoodEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            ChatId = chatId,
            Mood = mood,
            ExerciseId = string.IsNullOrWhiteSpace(exerciseId) ? null : exerciseId,
            RecordedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        var list = Load();
        list.Insert(0, entry);
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(list.Take(200).ToList()));
        return entry;
    }

    /// <summary>The newest <paramref name="count"/> check-ins, newest first.</summary>
    public static List<WellnessMoodEntry> Recent(int count) => Load().Take(Math.Max(0, count)).ToList();

    public static List<WellnessMoodEntry> Load()
    {
        if (!File.Exists(StorePath))
            return new List<WellnessMoodEntry>();
        try
        {
            return JsonSerializer.Deserialize<List<WellnessMoodEntry>>(File.ReadAllText(StorePath)) ?? new List<WellnessMoodEntry>();
        }
        catch
        {
            return new List<WellnessMoodEntry>();
        }
    }
}
