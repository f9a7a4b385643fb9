/*
 * Routes the main window to a study screen from a weak-topic reference or a saved session id.
 * Depending on recorded progress, the target is a lesson, model selection or the syllabus. If the
 * session is missing, it falls back to a course home.
 */
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class WeakTopicNavigationHelper
{
    public static void NavigateToWeakTopic(MainWindow shell, WeakTopicRef weak)
    {
        var session = StudySessionStore.Get(weak.SessionId);
        // An unknown or deleted session falls back to the course home chosen by the tool route id.
        if (session != null)
        {
            StudyEntryHelper.NavigateToLesson(shell, session, weak.PointIndex, StudyLessonPhase.Explanation);
            return;
        }

        NavigateToCoursesHome(shell, weak.ToolRouteId);
    }

    public static void NavigateToCoursesHome(MainWindow shell, string toolRouteId)
    {
        if (string.Equals(toolRouteId, "learn_lang", StringComparison.OrdinalIgnoreCase))
        {
            shell.GoLearnLangHome();
            return;
        }

        if (string.Equals(toolRouteId, "syllabus_path", StringComparison.OrdinalIgnoreCase))
        {
            shell.GoMyBookHome();
            return;
        }

        // Route ids compare case-insensitively; any other value, including null, goes to the study
        // master home.
        shell.GoStudyMasterHome();
    }

    public static void ResumeCourse(MainWindow shell, int sessionId)
    {
        var session = StudySessionStore.Get(sessionId);
        if (session == null) return;

        if (session.LearningStarted && StudyEntryHelper.CanSkipModelSelect(session))
        {
            // Clamped into the point list; with no points Math.Max keeps the range at 0..0.
            var idx = Math.Clamp(session.ResumePointIndex, 0, Math.Max(0, session.Points.Count - 1));
            StudyEntryHelper.NavigateToLesson(shell, session, idx, StudyLessonPhase.Explanation);
            return;
        }

        // Progress without a started lesson reopens model selection at the resume point; a fresh
        // session opens the syllabus.
        if (session.CompletedPointIndices.Count > 0 || session.ResumePointIndex > 0)
        {
            var idx = session.Points.Count == 0
                ? 0
                : Math.Clamp(session.ResumePointIndex, 0, session.Points.Count - 1);
            shell.GoStudyModelSelect(new StudyModelSelectNav
            {
                SessionId = session.Id,
                PointIndex = idx
            });
            return;
        }

        shell.GoStudySyllabus(sessionId);
    }
}
