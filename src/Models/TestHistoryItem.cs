/*
 * Mutable history rows for saved language-learning, test and writing-check entries, each with a
 * string Id and a long SavedAt stamp, so they can be serialized and edited.
 */
namespace BellaLio.App.Models;

public sealed class LearnLangHistoryItem
{
    public string Id { get; set; } = "";
    public string TargetLanguage { get; set; } = "";
    public string BridgeLanguage { get; set; } = "";
    public string Preview { get; set; } = "";
    /// <summary>
    /// A long stamp kept as a raw number and not a DateTime.
    /// </summary>
    public long SavedAt { get; set; }
    /// <summary>Student app session id (same row as left-panel chat) for Unity conversation restore.</summary>
    public int SessionId { get; set; }
}

public sealed class TestHistoryItem
{
    public string Id { get; set; } = "";
    public string Topic { get; set; } = "";
    public string TestTypeId { get; set; } = "";
    /// <summary>
    /// Together with TotalMarks, this records the paper setup used, not the score achieved.
    /// </summary>
    public int DurationMinutes { get; set; }
    public int TotalMarks { get; set; }
    public long SavedAt { get; set; }
}

public sealed class WriteCheckTaskHistoryItem
{
    public string Id { get; set; } = "";
    public string Task { get; set; } = "";
    public long SavedAt { get; set; }
}
