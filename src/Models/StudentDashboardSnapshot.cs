/*
 * Read-only snapshot of what a student dashboard shows, filled once through init-only properties.
 * Every list starts empty rather than null, so a view can loop over any of them without a null
 * check. ConfidenceBooster, MentalWellness and AverageExamPercent are the only nullable
 * properties. The small classes after it are row types for some of these lists, and each one is
 * also init-only with defaults.
 */
using BellaLio.App.Services;

namespace BellaLio.App.Models;

public sealed class StudentDashboardSnapshot
{
    public List<TestResultSummary> TestResults { get; init; } = new();
    public List<CourseProgressSummary> Courses { get; init; } = new();
    public List<CourseProgressSummary> LanguageCourses { get; init; } = new();
    public List<CourseProgressSummary> BoardSyllabus { get; init; } = new();
    public List<DebateSessionSummary> DebateSessions { get; init; } = new();
    public List<RecallAttemptSummary> RecallAttempts { get; init; } = new();
    public List<RecallDueReviewSummary> DueRecallReviews { get; init; } = new();
    public List<WriteCheckUsageSummary> WriteCheckUsages { get; init; } = new();
    public int LogicBoosterStreak { get; init; }
    public int LogicBoosterSolved { get; init; }
    public List<GoalAchieverSummary> GoalAchieverGoals { get; init; } = new();
    public WellnessToolSummary? ConfidenceBooster { get; init; }
    public WellnessToolSummary? MentalWellness { get; init; }
    public List<MoodTrendPoint> MoodTrend { get; init; } = new();
    public List<ResearcherSessionEntry> ResearchSessions { get; init; } = new();
    public List<SupervisorSubmissionEntry> SupervisorSubmissions { get; init; } = new();
    public List<SavedHabitSchedule>      HabitSchedules       { get; init; } = new();
    public List<SavedSchedulerPlan>      SchedulerPlans       { get; init; } = new();
    public List<TeachersArtifactEntry>   TeachersArtifacts    { get; init; } = new();
    public List<InterviewSessionEntry>   InterviewSessions    { get; init; } = new();
    public List<StageProSessionEntry>    StageProSessions     { get; init; } = new();
    public List<CoderSessionEntry>       CoderSessions        { get; init; } = new();
    public List<CourseCertificate>       Certificates         { get; init; } = new();
    public int TotalExamsTaken { get; init; }
    /// <summary>
    /// Null keeps the case of no average apart from an average of 0.
    /// </summary>
    public int? AverageExamPercent { get; init; }
    /// <summary>
    /// Starts as a new instance, so it is not null unless it is set to null.
    /// </summary>
    public ChatActivitySummary ChatActivity { get; init; } = new();
    public List<string> StrongestSubjects { get; init; } = new();
    public List<string> NeedsAttentionSubjects { get; init; } = new();
    public List<WeakTopicRef> WeakTopics { get; init; } = new();
}

/// <summary>
/// Refers to one weak topic by session id and point index, with its percent; ToolRouteId is
/// "study_master" unless it is set.
/// </summary>
public sealed class WeakTopicRef
{
    public string Label { get; init; } = "";
    public int SessionId { get; init; }
    public int PointIndex { get; init; }
    public int Percent { get; init; }
    public string ToolRouteId { get; init; } = "study_master";
}

/// <summary>
/// One result row; Percent is a value stored with the row and is not computed from Score and
/// MaxScore in this class.
/// </summary>
public sealed class TestResultSummary
{
    public string Topic { get; init; } = "";
    public double Score { get; init; }
    public double MaxScore { get; init; }
    public int Percent { get; init; }
    /// <summary>
    /// Is "test" unless it is set.
    /// </summary>
    public string Source { get; init; } = "test";
    public long CompletedAtMillis { get; init; }
}

/// <summary>
/// Progress of one course session; CompletedTopics and CompletionPercent are stored values and are
/// not derived from TopicMarks or TotalTopics here.
/// </summary>
public sealed class CourseProgressSummary
{
    public int SessionId { get; init; }
    public string Title { get; init; } = "";
    public string Language { get; init; } = "";
    public int TotalTopics { get; init; }
    public int CompletedTopics { get; init; }
    public int CompletionPercent { get; init; }
    public long LastActivityMillis { get; init; }
    public List<TopicMarkSummary> TopicMarks { get; init; } = new();
    public bool HasCertificate { get; init; }
    public int ResumePointIndex { get; init; }
}

/// <summary>
/// Mark for one topic, keyed by its PointIndex, with Percent stored next to the raw score.
/// </summary>
public sealed class TopicMarkSummary
{
    public int PointIndex { get; init; }
    public string Label { get; init; } = "";
    public double Score { get; init; }
    public double MaxScore { get; init; }
    public int Percent { get; init; }
}

/// <summary>
/// Summary of one debate, keyed by a string ChatId rather than the integer session ids the course
/// rows use; AverageScore is a whole number.
/// </summary>
public sealed class DebateSessionSummary
{
    public string ChatId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Topic { get; init; } = "";
    public int AverageScore { get; init; }
    public int MessageCount { get; init; }
    public long LastActivityMillis { get; init; }
}
