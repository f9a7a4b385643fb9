using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>One generated Teachers output (unit plan, lesson plan, worksheet or test paper).</summary>
public sealed class TeachersArtifactEntry
{
    public string Id { get; set; } = "";
    public string Subject { get; set; } = "";
    public string ClassYear { get; set; } = "";
    public string Board { get; set; } = "";
    /// <summary>The generation mode, e.g. "unit_plan", "lesson_plan", "worksheet", "test_paper".</summary>
    public string ArtifactType { get; set; } = "";
    public string Preview { get; set; } = "";
    public long SavedAtMillis { get; set; }
}

/// <summary>
/// The Teachers class setup and its four plans, shared by the Teachers pages and kept on disk so
/// they survive a restart; plus the list of generated artifacts, newest first, capped at 60.
/// </summary>
public static class TeachersSessionStore
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaLio");

    private static readonly string ContextPath = Path.Combine(Folder, "teachers_context.json");
    private static readonly string ArtifactsPath = Path.Combine(Folder, "teachers_artifacts.json");

    private static TeachersContext? _current;

    /// <summary>Loaded from disk on first use; a missing or corrupt file gives an empty context.</summary>
    public static TeachersContext Current => _current ??= LoadContext();

    /// <summary>Stores the class setup fields, trimmed, and saves the context.</summary>
    public static void ApplySetup(string subject, string classYear, string board, string unitTopic)
    {
        var ctx = Current;
        ctx.Subject = (subject ?? "").Trim();
        ctx.ClassYear = (classYear ?? "").Trim();
        ctx.Board = (board ?? "").Trim();
        ctx.UnitTopic = (unitTopic ?? "").Trim();
        SaveContext();
    }

    public static void SaveContext()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(ContextPath, JsonSerializer.Serialize(Current));
    }

    /// <summary>Adds one artifact of the current subject at the front of the list.</summary>
    public static void RecordArtifact(string artifactType, string content)
    {
        var ctx = Current;
        var text = content ?? "";
        var entry = new TeachersArtifactEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Subject = ctx.Subject,
            ClassYear = ctx.ClassYear,
            Board = ctx.Board,
            ArtifactType = artifactType,
            Preview = text.Length > 300 ? text[..300] : text,
            SavedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        var list = LoadArtifacts();
        list.Insert(0, entry);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(ArtifactsPath, JsonSerializer.Serialize(list.Take(60).ToList()));
    }

    public static List<TeachersArtifactEntry> LoadArtifacts()
    {
        if (!File.Exists(ArtifactsPath))
            return new List<TeachersArtifactEntry>();
        try
        {
            return JsonSerializer.Deserialize<List<TeachersArtifactEntry>>(File.ReadAllText(ArtifactsPath)) ?? new List<TeachersArtifactEntry>();
        }
        catch
        {
            return new List<TeachersArtifactEntry>();
        }
    }

    private static TeachersContext LoadContext()
    {
        if (!File.Exists(ContextPath))
            return new TeachersContext();
        try
        {
            return JsonSerializer.Deserialize<TeachersContext>(File.ReadAllText(ContextPath)) ?? new TeachersContext();
        }
        catch
        {
            return new TeachersContext();
        }
    }
}
