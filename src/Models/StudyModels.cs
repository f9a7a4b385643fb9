namespace BellaLio.App.Models;

/// <summary>One saved syllabus point (same shape as API response item).</summary>
public sealed class TopicExamMark
{
    public int PointIndex { get; set; }
    public string Chapter { get; set; } = "";
    public string SubPoint { get; set; } = "";
    public double Score { get; set; }
    /// <summary>
    /// Defaults to 10, so a mark saved without an explicit maximum is read as out of ten.
    /// </summary>
    public double MaxScore { get; set; } = 10;
    public long CompletedAtMillis { get; set; }
}

public sealed class PersistedTestResult
{
    public string Id { get; set; } = "";
    public string Topic { get; set; } = "";
    public double Score { get; set; }
    public double MaxScore { get; set; } = 10;
    /// <summary>
    /// Defaults to "test"; set another value when the result comes from a different flow.
    /// </summary>
    public string Source { get; set; } = "test";
    public string? TestTypeId { get; set; }
    public int? DurationMinutes { get; set; }
    public long CompletedAtMillis { get; set; }
}

public sealed class StudyMasterPoint
{
    /// <summary>
    /// Required init members, so a point can only be built with both its chapter and sub-point set.
    /// </summary>
    public required string Chapter { get; init; }
    public required string SubPoint { get; init; }
}

/// <summary>In-memory Study Master session (today's syllabus + progress).</summary>
public sealed class StudySession
{
    public int Id { get; set; }
    public string ToolRouteId { get; set; } = "study_master";
    public string ApiTool { get; set; } = "StudyMaster";
    public string Topic { get; set; } = "";
    public string Language { get; set; } = "English";
    /// <summary>Bridge language for lesson explanations (UI label). Saved per chat after first pick.</summary>
    public string? BridgeLanguage { get; set; }
    public string SyllabusJson { get; set; } = "";
    public List<StudyMasterPoint> Points { get; set; } = [];
    /// <summary>
    /// Stores point indices, so each value is meaningful only against the same Points list.
    /// </summary>
    public List<int> CompletedPointIndices { get; set; } = [];
    public List<TopicExamMark> TopicExamMarks { get; set; } = [];
    /// <summary>
    /// An index into Points; nothing here bounds it, so callers must check it before use.
    /// </summary>
    public int ResumePointIndex { get; set; }
    public long CreatedAtMillis { get; set; }
    public string? LastModel { get; set; }
    public string? LastUnityMode { get; set; }
    /// <summary>True after the student confirms the bridge language from the parent-style prompt.</summary>
    public bool LearningStarted { get; set; }
}

/// <summary>Navigate to Unity for a lesson under Study Master.</summary>
public sealed class StudyLessonNav
{
    public required int SessionId { get; init; }
    public required int PointIndex { get; init; }
    /// <summary>
    /// Left unset, this takes the enum's default (zero) member.
    /// </summary>
    public StudyLessonPhase Phase { get; init; }
    public string? Model { get; init; }
    public string? UnityMode { get; init; }
    /// <summary>AI Lesson only: AI opens with “Hi {Student}...” as []--…--0/1[] on first turn.</summary>
    public bool TalkWithAiMode { get; init; }
    public string? TestSessionId { get; init; }
}

/// <summary>Navigate to an AI Lesson model picker for one syllabus point.</summary>
public sealed class StudyModelSelectNav
{
    /// <summary>
    /// Both members are required, so a picker navigation always names a session and a point.
    /// </summary>
    public required int SessionId { get; init; }
    public required int PointIndex { get; init; }
}

/// <summary>One chat turn in the Study Master doubt panel.</summary>
public sealed class StudyDoubtMessage
{
    public required string Text { get; init; }
    public bool IsUser { get; init; }
}

/// <summary>Lesson message-bar chrome: Study Master vs Chat with AI.</summary>
public sealed class StudyTalkChromeConfig
{
    public bool IsActive { get; init; }
    public string? PrimaryLabel { get; init; }
    public bool ShowPrimary { get; init; }
    public bool ShowSummary { get; init; }
    public bool ShowBack { get; init; }
    /// <summary>
    /// Holds a WinUI brush, so this config belongs to the UI thread and is not meant for JSON.
    /// </summary>
    public Microsoft.UI.Xaml.Media.SolidColorBrush? Accent { get; init; }
}
