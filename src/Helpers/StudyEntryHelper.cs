/*
 * Creates study sessions, routes the user into a lesson, and adds recent-course lists to a page.
 * CreateStudySessionAsync fetches a syllabus, stores the new session and records it in tool
 * history. AppendHistorySection later lists those records and passes the stored session id to its
 * resume callback. NavigateToLesson and CanSkipModelSelect both choose the next page from the
 * session's last Unity mode and last model, so they must agree on those rules.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>Create study sessions, resume navigation, and shared history UI.</summary>
public static class StudyEntryHelper
{
    /// <summary>
    /// Errors from the syllabus fetch propagate before anything is stored; only the bridge-language
    /// step for learn_lang may fail silently. The returned id comes from the session that
    /// StudySessionStore.Create returns.
    /// </summary>
    public static async Task<int> CreateStudySessionAsync(
        string toolRouteId,
        string apiTool,
        string topic,
        string language,
        string? bridgeLanguage = null,
        CancellationToken ct = default)
    {
        var (syllabusJson, points) = await AppServices.StudyLearn.FetchSyllabusAsync(
            apiTool,
            topic,
            toolRouteId,
            language,
            bridgeLanguage,
            ct);

        var session = new StudySession
        {
            ToolRouteId = toolRouteId,
            ApiTool = apiTool,
            Topic = topic,
            Language = language,
            BridgeLanguage = bridgeLanguage,
            SyllabusJson = syllabusJson,
            Points = points,
            ResumePointIndex = 0,
        };

        var stored = StudySessionStore.Create(session);
        if (toolRouteId == "learn_lang")
        {
            try
            {
                await LearnLangSyllabusHelper.EnsureBridgeLanguageSyllabusAsync(stored, ct);
            }
            catch
            {
                // Keep target-language syllabus if bridge generation fails.
            }
        }

        // The history preview is the first syllabus point's chapter, or the topic when the
        // syllabus is empty. learn_lang entries fall back to English as the bridge language.
        if (toolRouteId == "study_master")
        {
            ToolHistoryStore.SaveStudyMaster(topic, language, points.FirstOrDefault()?.Chapter ?? topic, stored.Id);
        }
        else if (toolRouteId == "learn_lang")
        {
            ToolHistoryStore.SaveLearnLang(
                topic,
                bridgeLanguage ?? "English",
                points.FirstOrDefault()?.Chapter ?? topic,
                stored.Id);
        }

        return stored.Id;
    }

    /// <summary>
    /// True in exactly the cases where NavigateToLesson goes straight to a lesson page rather than
    /// to model selection, so change both together.
    /// </summary>
    public static bool CanSkipModelSelect(StudySession session)
    {
        return !string.IsNullOrEmpty(session.LastUnityMode)
               || string.Equals(session.LastModel, "Texiq AI", StringComparison.OrdinalIgnoreCase);
    }

    public static void NavigateToLesson(
        MainWindow shell,
        StudySession session,
        int pointIndex,
        StudyLessonPhase phase = StudyLessonPhase.Explanation)
    {
        // The resume index is saved before routing, so the session reopens at this point even when
        // the user is sent to model selection.
        session.ResumePointIndex = pointIndex;
        StudySessionStore.Update(session);

        // A saved Unity mode takes priority over the model, so a session that has both goes to the
        // Unity view with talk mode on.
        if (!string.IsNullOrEmpty(session.LastUnityMode))
        {
            shell.GoStudyUnity(new StudyLessonNav
            {
                SessionId = session.Id,
                PointIndex = pointIndex,
                Phase = phase,
                Model = session.LastModel,
                UnityMode = session.LastUnityMode,
                TalkWithAiMode = true,
            });
            return;
        }

        if (string.Equals(session.LastModel, "Texiq AI", StringComparison.OrdinalIgnoreCase))
        {
            shell.GoStudyLesson(new StudyLessonNav
            {
                SessionId = session.Id,
                PointIndex = pointIndex,
                Phase = phase,
                Model = session.LastModel,
                UnityMode = null,
                TalkWithAiMode = false,
            });
            return;
        }

        shell.GoStudyModelSelect(new StudyModelSelectNav
        {
            SessionId = session.Id,
            PointIndex = pointIndex,
        });
    }

    /// <summary>
    /// Adds nothing for route ids other than study_master and learn_lang, or when the history is
    /// empty, so no section title appears without cards. The search query filters only the
    /// study_master history.
    /// </summary>
    public static void AppendHistorySection(
        StackPanel host,
        string toolRouteId,
        ToolStepUi ui,
        Action<int> onResume,
        string? searchQuery = null)
    {
        if (toolRouteId == "study_master")
        {
            IEnumerable<StudyMasterHistoryItem> history = ToolHistoryStore.LoadStudyMaster();
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                history = history.Where(c =>
                    c.Topic.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ||
                    c.Language.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ||
                    c.Preview.Contains(searchQuery, StringComparison.OrdinalIgnoreCase));
            }
            // At most eight courses are shown, counted after the search filter.
            var recent = history.Take(8).ToList();

            if (recent.Count == 0)
            {
                return;
            }

            host.Children.Add(ui.SectionTitle("Recent courses"));
            foreach (var item in recent)
            {
                var preview =
                    string.IsNullOrWhiteSpace(item.Preview) ? "Study in " + item.Language : item.Preview;
                host.Children.Add(ui.BuildCourseHistoryCard(
                    string.IsNullOrWhiteSpace(item.Topic) ? "Untitled course" : item.Topic,
                    preview,
                    item.Language,
                    "Continue",
                    () => onResume(item.SessionId)));
            }
        }
        else if (toolRouteId == "learn_lang")
        {
            var history = ToolHistoryStore.LoadLearnLang();
            if (history.Count == 0)
            {
                return;
            }

            // The clicked row index is used directly on the loaded history. Rows are built from
            // its first eight entries in the same order, so the indexes line up.
            host.Children.Add(ui.BuildRecentSection(
                "Recent language courses",
                history.Take(8)
                    .Select(c => (c.TargetLanguage, c.BridgeLanguage,
                        ToolHistoryStore.FormatHistoryTime(c.SavedAt)))
                    .ToList(),
                index => onResume(history[index].SessionId)));
        }
    }
}
