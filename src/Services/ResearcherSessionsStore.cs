/*
 * Keeps a history of Researcher analyses in one JSON file, newest first and capped at 40 entries.
 * Each entry stores the question, field, depth and a short preview of the analysis markdown. A
 * missing or unreadable file loads as an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BellaLio.App.Services;

/// <summary>Cached Researcher Guru analysis sessions for history.</summary>
public sealed class ResearcherSessionEntry
{
    public string Id { get; set; } = "";
    public string Question { get; set; } = "";
    public string Field { get; set; } = "";
    public string Depth { get; set; } = "";
    public string Preview { get; set; } = "";
    public long SavedAtMillis { get; set; }
}

public static class ResearcherSessionsStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio",
        "researcher_sessions.json");

    public static void Save(string question, string field, string depth, string analysisMarkdown)
    {
        // The preview holds only the first 300 characters, so a 1,000-character analysis stores
        // characters 0–299.
        var entry = new ResearcherSessionEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Question = question,
            Field = field,
            Depth = depth,
            Preview = analysisMarkdown.Length > 300 ? analysisMarkdown[..300] : analysisMarkdown,
            SavedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        var list = Load();
        // Inserting at the front keeps the list newest first, so Take(40) below drops the oldest
        // entries.
        list.Insert(0, entry);
        // Creates the folder on every save, so the first save works on a fresh install.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(list.Take(40).ToList()));
    }

    public static List<ResearcherSessionEntry> Load()
    {
        if (!File.Exists(StorePath))
        {
            return new List<ResearcherSessionEntry>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<ResearcherSessionEntry>>(File.ReadAllText(StorePath)) ?? new List<ResearcherSessionEntry>();
        }
        catch
        {
            return new List<ResearcherSessionEntry>();
        }
    }
}
