/*
 * Plain init-only records that carry summaries of recall attempts, due reviews, writing-check use,
 * wellness tools, mood points, goals and chat sessions. Every timestamp is a long count of
 * milliseconds. The classes hold no logic and do not reference each other, except that
 * ChatActivitySummary groups StudentChatSessionSummary lists.
 */
namespace BellaLio.App.Models;

public sealed class RecallAttemptSummary
{
    public string ChatId { get; init; } = "";
    public string Title { get; init; } = "";
    public int Accuracy { get; init; }
    public long CompletedAtMillis { get; init; }
}

public sealed class RecallDueReviewSummary
{
    public string Topic { get; init; } = "";
    public string? SourceLabel { get; init; }
    public int LastAccuracy { get; init; }
    public long NextReviewMillis { get; init; }
}

public sealed class WriteCheckUsageSummary
{
    public string Task { get; init; } = "";
    public string? TaskType { get; init; }
    /// <summary>
    /// Null means no score exists, which is different from a real score of zero.
    /// </summary>
    public int? ScorePercent { get; init; }
    public bool HasAnalysis { get; init; }
    public string? AnalysisPreview { get; init; }
    public long LastUsedMillis { get; init; }
}

public sealed class WellnessToolSummary
{
    public int SessionCount { get; init; }
    public int MessageCount { get; init; }
    /// <summary>
    /// Both nullable ints separate "no value" from zero.
    /// </summary>
    public int? ProgressPercent { get; init; }
    public int? AverageMood { get; init; }
    public long LastUsedMillis { get; init; }
}

public sealed class MoodTrendPoint
{
    public int Mood { get; init; }
    public long RecordedAtMillis { get; init; }
}

public sealed class GoalAchieverSummary
{
    public string GoalText { get; init; } = "";
    public int CompletionPercent { get; init; }
    public int ChecklistTotal { get; init; }
    public long UpdatedAtMillis { get; init; }
}

public sealed class ChatActivitySummary
{
    /// <summary>
    /// Both lists start empty through collection expressions, so an unset summary can be enumerated
    /// without a null check.
    /// </summary>
    public List<StudentChatSessionSummary> TalkWithAiSessions { get; init; } = [];
    public List<StudentChatSessionSummary> ChatWithAiSessions { get; init; } = [];
}

public sealed class StudentChatSessionSummary
{
    public string ChatId { get; init; } = "";
    public string Title { get; init; } = "";
    public int MessageCount { get; init; }
    public int UserMessageCount { get; init; }
    public long LastActivityMillis { get; init; }
    /// <summary>
    /// Starts empty; the number of hints is not limited here.
    /// </summary>
    public List<string> TopicHints { get; init; } = [];
}
