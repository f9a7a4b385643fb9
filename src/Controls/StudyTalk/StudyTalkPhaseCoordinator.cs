/*
 * Maps each lesson phase to its display strings, its input and message-handling flags, and the
 * buttons and accent shown around the talk view. Every member is a static function of its
 * arguments and keeps no state, so callers can query it in any order. Test and Result fall through
 * to defaults in FetchLabel and BuildChrome, which gives them a generic loading label and an
 * inactive chrome.
 */
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Helpers;
using BellaLio.App.Models;

namespace BellaLio.App.Controls.StudyTalk;

/// <summary>Phase orchestration; owns no tool services.</summary>
public static class StudyTalkPhaseCoordinator
{
    /// <summary>
    /// Explanation is titled "Lab". Any phase not listed here, including undefined enum values,
    /// gets "Lesson".
    /// </summary>
    public static string PhaseTitle(StudyLessonPhase phase) => phase switch
    {
        StudyLessonPhase.Explanation => "Lab",
        StudyLessonPhase.Practice => "Practice",
        StudyLessonPhase.Doubt => "Doubt Clearing",
        StudyLessonPhase.Summary => "Summary",
        StudyLessonPhase.Test => "Topic Test",
        StudyLessonPhase.Result => "Test Result",
        _ => "Lesson",
    };

    /// <summary>
    /// Test and Result have no specific text, so they show the generic "Loading content…".
    /// </summary>
    public static string FetchLabel(StudyLessonPhase phase) => phase switch
    {
        StudyLessonPhase.Summary => "Loading summary…",
        StudyLessonPhase.Doubt => "Loading doubt help…",
        StudyLessonPhase.Practice => "Loading practice…",
        StudyLessonPhase.Explanation => "Loading lesson…",
        _ => "Loading content…",
    };

    public static bool UsesDoubtInput(StudyLessonPhase phase) => phase == StudyLessonPhase.Doubt;

    /// <summary>
    /// Test and Result are excluded, so only the four teaching phases use the lesson message list.
    /// </summary>
    public static bool UsesLessonMessages(StudyLessonPhase phase) =>
        phase is StudyLessonPhase.Explanation or StudyLessonPhase.Practice
            or StudyLessonPhase.Doubt or StudyLessonPhase.Summary;

    /// <summary>
    /// Doubt uses lesson messages but is left out here, so unlike the other three it is not flagged
    /// to clear messages on entry.
    /// </summary>
    public static bool ClearsMessagesOnEnter(StudyLessonPhase phase) =>
        phase is StudyLessonPhase.Explanation or StudyLessonPhase.Practice or StudyLessonPhase.Summary;

    /// <summary>
    /// pointIndex only affects Explanation. At index 0 the back button is hidden, and at 1 or more
    /// it is shown.
    /// </summary>
    public static StudyTalkChromeConfig BuildChrome(StudyLessonPhase phase, string? apiTool, int pointIndex)
    {
        // A null tool name falls back to "StudyMaster" for the brush lookup.
        SolidColorBrush accent = ToolTheme.CtaBrush(apiTool ?? "StudyMaster");
        // Doubt shows the summary button instead of a primary button. Test, Result and any other
        // phase get a config with only IsActive set to false.
        return phase switch
        {
            StudyLessonPhase.Explanation => new StudyTalkChromeConfig
            {
                IsActive = true,
                Accent = accent,
                ShowPrimary = true,
                PrimaryLabel = "Practice",
                ShowBack = pointIndex > 0,
            },
            StudyLessonPhase.Practice => new StudyTalkChromeConfig
            {
                IsActive = true,
                Accent = accent,
                ShowPrimary = true,
                PrimaryLabel = "Doubt Clearing Session",
                ShowBack = true,
            },
            StudyLessonPhase.Doubt => new StudyTalkChromeConfig
            {
                IsActive = true,
                Accent = accent,
                ShowSummary = true,
                ShowBack = true,
            },
            StudyLessonPhase.Summary => new StudyTalkChromeConfig
            {
                IsActive = true,
                Accent = accent,
                ShowPrimary = true,
                PrimaryLabel = "Take Topic Test",
                ShowBack = true,
            },
            _ => new StudyTalkChromeConfig { IsActive = false },
        };
    }
}
