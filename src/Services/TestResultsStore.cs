using System.Text.Json;

namespace BellaLio.App.Services;

/// <summary>One graded exam, from the Test tool or a course topic quiz.</summary>
public sealed class TestResultEntry
{
    /// <summary>Caller-chosen key; saving again under the same key replaces the earlier result.</summary>
    public string Key { get; set; } = "";
    public string Topic { get; set; } = "";
    public double Score { get; set; }
    public double MaxScore { get; set; }
    public string TestTypeId { get; set; } = "";
    public int DurationMinutes { get; set; }
    /// <summary>Where the result came from, e.g. "test" or "study_topic_test".</summary>
    public string Source { get; set; } = "";
    public long CompletedAtMillis { get; set; }
}

/// <summary>
/// Graded exam results for the dashboard, newest first and capped at 100.
/// </summary>
public static class TestResultsStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "test_results.json");

    public static void Save(
        string topic,
        double score,
        double maxScore,
        string testTypeId,
        int durationMinutes,
        string source,
        string key)
    {
        var entry = new TestResultEntry
        {
            Key = key,
            Topic = topic,
            Score = score,
            MaxScore = maxScore,
            TestTypeId = testTypeId,
            DurationMinutes = durationMinutes,
            Source = source,
            CompletedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        var list = Load();
        // A retake under the same key moves to the front with its new score.
        list.RemoveAll(e => e.Key == key);
        list.Insert(0, entry);
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(list.Take(100).ToList()));
    }

    public static List<TestResultEntry> Load()
    {
        if (!File.Exists(StorePath))
            return new List<TestResultEntry>();
        try
        {
            return JsonSerializer.Deserialize<List<TestResultEntry>>(File.ReadAllText(StorePath)) ?? new List<TestResultEntry>();
        }
        catch
        {
            return new List<TestResultEntry>();
        }
    }
}
