/*
 * Starts background fetches of lesson content for a navigation target and stores successful
 * results in StudyLessonContentCache. StartIfNeeded returns the in-flight task so a caller can
 * await the same fetch, while a fire-and-forget observer writes the result to the cache.
 * StartPracticeAhead builds a Practice target from an Explanation target and starts it the same
 * way.
 */
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>Starts Udemy-style prefetch of lesson content so the next tap is instant.</summary>
public static class StudyLessonPrefetch
{
    public static Task<StudyLearnService.LessonReply>? StartIfNeeded(MainWindow shell, StudyLessonNav nav)
    {
        // Returns null without fetching when nav is null or the phase is Doubt.
        if (nav == null || nav.Phase == StudyLessonPhase.Doubt)
            return null;

        // A cache hit also returns null, so a null result does not mean the content is missing.
        if (StudyLessonContentCache.TryGet(nav) != null)
            return null;

        var controller = new StudyLessonController(shell);
        controller.Bind(nav);
        // A new controller is bound to nav. If the binding is not valid, nothing is fetched.
        if (!controller.IsValid)
            return null;

        // The fetch uses CancellationToken.None, so it cannot be cancelled.
        var task = controller.FetchPhaseContentAsync(CancellationToken.None);
        // The observer is not awaited. The returned task is the same one the observer waits on.
        _ = ObserveAndCacheAsync(nav, task);
        return task;
    }

    private static async Task ObserveAndCacheAsync(StudyLessonNav nav, Task<StudyLearnService.LessonReply> task)
    {
        try
        {
            // ConfigureAwait(false) lets the cache write run without the UI thread. A null reply
            // is not cached.
            var content = await task.ConfigureAwait(false);
            if (content != null)
                StudyLessonContentCache.Put(nav, content);
        }
        catch
        {
            // Errors stay in the shared task; other waiters still observe failure.
        }
    }

    /// <summary>Udemy-style: after Explain is visible, silently fetch Practice for the same point.</summary>
    public static void StartPracticeAhead(MainWindow shell, StudyLessonNav? explainNav)
    {
        // Only an Explanation target leads to a Practice prefetch.
        if (explainNav == null || explainNav.Phase != StudyLessonPhase.Explanation)
            return;

        // Any exception while building or starting the prefetch is swallowed, so it never reaches
        // the caller.
        try
        {
            // Copies the session, point, model and mode flags from the Explanation target and
            // changes only the phase.
            var practiceNav = new StudyLessonNav
            {
                SessionId = explainNav.SessionId,
                PointIndex = explainNav.PointIndex,
                Phase = StudyLessonPhase.Practice,
                Model = explainNav.Model,
                UnityMode = explainNav.UnityMode,
                TalkWithAiMode = explainNav.TalkWithAiMode,
            };
            StartIfNeeded(shell, practiceNav);
        }
        catch
        {
        }
    }
}
