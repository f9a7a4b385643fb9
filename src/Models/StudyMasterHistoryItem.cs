namespace BellaLio.App.Models;

/// <summary>One "Recent courses" entry of Courses (study_master), pointing at its study session.</summary>
public sealed class StudyMasterHistoryItem
{
    public string Topic { get; set; } = "";
    public string Language { get; set; } = "English";
    /// <summary>First chapter of the syllabus, or the topic when the syllabus had no points.</summary>
    public string Preview { get; set; } = "";
    public int SessionId { get; set; }
    public long SavedAt { get; set; }
}
