/*
 * Records finished interview sessions in a JSON file under LocalApplicationData, each with four
 * optional percent scores and a feedback preview. The list is kept newest first and capped at 40.
 * ExportPlacementCsv reads the same list, writes it as a CSV file under Documents and returns the
 * file's path.
 */
using System.Text;
using System.Text.Json;
using BellaLio.App.Helpers;

namespace BellaLio.App.Services;

public sealed class InterviewSessionEntry
{
    public string Id { get; set; } = "";
    public string Role { get; set; } = "";
    public string InterviewType { get; set; } = "";
    public string CandidateName { get; set; } = "";
    /// <summary>
    /// Scores are nullable, and a missing score becomes an empty CSV cell.
    /// </summary>
    public int? ClarityPercent { get; set; }
    public int? ConfidencePercent { get; set; }
    public int? TechnicalPercent { get; set; }
    public int? CommunicationPercent { get; set; }
    public long CompletedAtMillis { get; set; }
    public string Preview { get; set; } = "";
}

public static class InterviewSessionsStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "interview_sessions.json");

    public static void Save(
        string role,
        string interviewType,
        string candidateName,
        int? clarity,
        int? confidence,
        int? technical,
        int? communication,
        string feedbackMarkdown)
    {
        // The preview keeps only the first 320 characters of the feedback markdown.
        var entry = new InterviewSessionEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Role = role,
            InterviewType = interviewType,
            CandidateName = candidateName,
            ClarityPercent = clarity,
            ConfidencePercent = confidence,
            TechnicalPercent = technical,
            CommunicationPercent = communication,
            Preview = feedbackMarkdown.Length > 320 ? feedbackMarkdown[..320] : feedbackMarkdown,
            CompletedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        // Load returns an empty list for a missing or unreadable file, so a save then starts a
        // fresh list. The file is written directly, without a temporary copy.
        var list = Load();
        list.Insert(0, entry);
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(list.Take(40).ToList()));
    }

    public static List<InterviewSessionEntry> Load()
    {
        if (!File.Exists(StorePath))
            return new List<InterviewSessionEntry>();
        try
        {
            var json = File.ReadAllText(StorePath);
            return JsonSerializer.Deserialize<List<InterviewSessionEntry>>(json) ?? new List<InterviewSessionEntry>();
        }
        catch
        {
            return new List<InterviewSessionEntry>();
        }
    }

    public static string ExportPlacementCsv()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Name,Role,Interview type,Clarity %,Confidence %,Technical %,Communication %,Completed");
        // Rows follow the stored order, newest first.
        foreach (var row in Load())
        {
            sb.AppendLine(string.Join(",", new[]
            {
                Csv(row.CandidateName),
                Csv(row.Role),
                Csv(row.InterviewType),
                row.ClarityPercent?.ToString() ?? "",
                row.ConfidencePercent?.ToString() ?? "",
                row.TechnicalPercent?.ToString() ?? "",
                row.CommunicationPercent?.ToString() ?? "",
                StudentDashboardRepository.FormatDate(row.CompletedAtMillis),
            }));
        }

        var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BellaLio");
        System.IO.Directory.CreateDirectory(folder);
        // The Unix-millisecond timestamp in the name gives each export its own file.
        var path = System.IO.Path.Combine(folder, $"placement_export_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.csv");
        System.IO.File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>
    /// Doubles every quote and wraps the value in quotes when it contains a comma or quote, so
    /// Smith, Jo becomes "Smith, Jo", while a value with neither is left unchanged.
    /// </summary>
    private static string Csv(string value)
    {
        var escaped = value.Replace("\"", "\"\"");
        return escaped.Contains(',') || escaped.Contains('"') ? $"\"{escaped}\"" : escaped;
    }
}
