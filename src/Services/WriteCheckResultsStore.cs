/*
 * Keeps Write&Check reviews in a JSON file under the local application data folder, newest first
 * and trimmed to 40 on each save. Save reads the list through Load, puts a new entry at the front
 * and rewrites the file. The entry holds a 300-character preview of the analysis and a score
 * parsed from it. A missing or unreadable file loads as empty. ParseScorePercent takes the first
 * match of ScoreRegex in the markdown and turns it into a whole percent.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BellaLio.App.Services;

/// <summary>One Write&amp;Check review of a draft.</summary>
public sealed class WriteCheckResultEntry
{
    public string Id { get; set; } = "";
    public string Task { get; set; } = "";
    public string TaskType { get; set; } = "";
    public string? CitationStyle { get; set; }
    /// <summary>The overall score the review states, or null when it gives none.</summary>
    public int? ScorePercent { get; set; }
    public string AnalysisPreview { get; set; } = "";
    public long CompletedAtMillis { get; set; }
}

/// <summary>
/// Write&amp;Check reviews kept newest first and capped at 40 entries.
/// </summary>
public static class WriteCheckResultsStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "write_check_results.json");

    /// <summary>
    /// Reads a score written as "Score: 78/100", "Overall score - 78 %" or "**Score:** 7.8/10";
    /// an out-of-ten score is scaled to a percent.
    /// </summary>
    private static readonly Regex ScoreRegex = new(
        @"score\W{0,6}(\d{1,3}(?:\.\d+)?)\s*(?:(%)|/\s*(100|10)\b)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static void Save(string task, string taskType, string? citationStyle, string analysisMarkdown)
    {
        var entry = new WriteCheckResultEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Task = task,
            TaskType = taskType,
            CitationStyle = citationStyle,
            ScorePercent = ParseScorePercent(analysisMarkdown),
            AnalysisPreview = analysisMarkdown.Length > 300 ? analysisMarkdown[..300] : analysisMarkdown,
            CompletedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        var list = Load();
        list.Insert(0, entry);
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(list.Take(40).ToList()));
    }

    public static List<WriteCheckResultEntry> Load()
    {
        if (!File.Exists(StorePath))
            return new List<WriteCheckResultEntry>();
        try
        {
            return JsonSerializer.Deserialize<List<WriteCheckResultEntry>>(File.ReadAllText(StorePath)) ?? new List<WriteCheckResultEntry>();
        }
        catch
        {
            return new List<WriteCheckResultEntry>();
        }
    }

    private static int? ParseScorePercent(string markdown)
    {
        var m = ScoreRegex.Match(markdown ?? "");
        // A failed match returns null. The number is parsed with the invariant culture, so a dot
        // is always the decimal separator.
        if (!m.Success || !double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
            return null;
        // Group 3 holds the denominator, and only "/10" scales the value, so "7.8/10" becomes 78,
        // while "%" and "/100" leave the number as it is.
        if (m.Groups[3].Value == "10")
            value *= 10;
        // Rounding and then clamping keeps the result within 0 to 100: "78.6%" gives 79, and
        // "150/100" gives 100.
        return Math.Clamp((int)Math.Round(value), 0, 100);
    }
}
