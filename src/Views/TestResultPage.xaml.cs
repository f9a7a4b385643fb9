/*
 * Shows the outcome of a finished test session and offers follow-up actions. On navigation it
 * loads the session whose id arrives as the navigation parameter. It records the mark in the
 * student dashboard, as a topic mark when the test belongs to a study session and as a standalone
 * result otherwise, and picks a weak topic to offer for revision. It then renders the result,
 * shows the Revise and Recall buttons depending on score and target, and places the visible
 * buttons in equal grid columns. The click handlers re-read the session from the store and route
 * through the main window to the next study point, a course, recall practice or a new test.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Windows.Foundation;

namespace BellaLio.App.Views;

public sealed partial class TestResultPage : Page
{
    /// <summary>
    /// All navigation goes through this window; the constructor casts the app's main window to
    /// MainWindow.
    /// </summary>
    private readonly MainWindow _shell;
    private readonly StudentDashboardRepository _dashboard = new();
    private string? _sessionId;
    /// <summary>
    /// Weak topic offered by the Revise button, rebuilt on every navigation.
    /// </summary>
    private WeakTopicRef? _reviseTarget;
    /// <summary>
    /// Topic handed to recall practice: the test's own topic, or else the revise target's label.
    /// </summary>
    private string? _recallTopic;

    public TestResultPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance!;
        BrandHeader.Apply("Results", goHomeOnBack: false);
        SizeChanged += (_, e) =>
        {
            // Keeps both centre columns at page width minus 32, bounded to 320–720: a 1000-wide
            // page gives 720, a 500-wide page gives 468, and a 300-wide page gives 320.
            var w = Math.Clamp(e.NewSize.Width - 32, 320, 720);
            ResultCenterCol.Width = new GridLength(w);
            ResultFooterCenterCol.Width = new GridLength(w);
        };
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _sessionId = e.Parameter as string;
        // Resets state, the panel and the buttons first so nothing from an earlier result carries
        // over if the same page instance is shown again.
        _reviseTarget = null;
        _recallTopic = null;
        var session = _sessionId != null ? TestSessionStore.Get(_sessionId) : null;
        PageHost.Background = ToolTheme.PageGradient("Test");
        NextBtn.Background = ToolTheme.CtaBrush("Test");
        ResultPanel.Children.Clear();
        ReviseBtn.Visibility = Visibility.Collapsed;
        RecallBtn.Visibility = Visibility.Collapsed;
        // A missing id, an unknown id or a session without a result shows only this text, and the
        // action row is not laid out.
        if (session?.Result == null)
        {
            ResultPanel.Children.Add(new TextBlock { Text = "No results." });
            return;
        }

        if (session.StudySessionId is { } studyId
            && session.StudyPointIndex is { } pointIdx)
        {
            var studySess = StudySessionStore.Get(studyId);
            if (studySess != null)
            {
                StudentDashboardRepository.SaveTopicExamMarkFromTest(session, studySess, pointIdx, "study_topic_test");
                // Percentage of total score over the maximum score, falling back to the session's
                // total marks; a missing score counts as zero and the divisor is at least 1.
                var pct = (int)Math.Round((session.Result.TotalScore ?? 0) / Math.Max(1, session.Result.MaxScore ?? session.TotalMarks) * 100);
                // Only a score below 60 makes this study point the revise target; the label falls
                // back to the bare topic when the point index is out of range.
                if (pct < 60)
                {
                    var pt = studySess.Points.ElementAtOrDefault(pointIdx);
                    _reviseTarget = new WeakTopicRef
                    {
                        SessionId = studyId,
                        PointIndex = pointIdx,
                        Label = pt != null
                            ? $"{studySess.Topic} — {pt.Chapter} → {pt.SubPoint}"
                            : studySess.Topic,
                        Percent = Math.Clamp(pct, 0, 100),
                        ToolRouteId = studySess.ToolRouteId
                    };
                }
            }
        }
        else
        {
            StudentDashboardRepository.SaveStandaloneTestResult(session);
            // Read after saving, so the first weak topic in the snapshot already reflects this
            // result.
            _reviseTarget = _dashboard.LoadSnapshot().WeakTopics.FirstOrDefault();
        }

        TestExamUiBuilder.RenderResult(ResultPanel, session);
        NextBtn.Content = session.StudySessionId != null ? "Next topic" : "Start New Test";

        var score = (int)Math.Round((session.Result.TotalScore ?? 0) / Math.Max(1, session.Result.MaxScore ?? session.TotalMarks) * 100);
        _recallTopic = !string.IsNullOrWhiteSpace(session.Topic) ? session.Topic : _reviseTarget?.Label;
        // A standalone test under 60 shows Revise even with no target; the click then goes to the
        // courses home on the default route.
        if (_reviseTarget != null || (session.StudySessionId == null && score < 60))
        {
            ReviseBtn.Visibility = Visibility.Visible;
            ReviseBtn.Background = ToolTheme.CtaBrush("StudyMaster");
            ReviseBtn.Content = session.StudySessionId != null
                ? "Revise this topic in Courses"
                : "Revise weak topics in Courses";
        }

        // Recall needs both a failing score and a non-blank topic.
        if (score < 60 && !string.IsNullOrWhiteSpace(_recallTopic))
        {
            RecallBtn.Visibility = Visibility.Visible;
            RecallBtn.Background = ToolTheme.CtaBrush("Recall Guru");
            RecallBtn.Content = "Practice recall for this topic";
        }

        LayoutActionRow();
    }

    private void LayoutActionRow()
    {
        // Next is always added, so there is at least one column; the order is Revise, Recall,
        // Next.
        var visible = new System.Collections.Generic.List<Button>();
        if (ReviseBtn.Visibility == Visibility.Visible) visible.Add(ReviseBtn);
        if (RecallBtn.Visibility == Visibility.Visible) visible.Add(RecallBtn);
        visible.Add(NextBtn);

        if (ActionRow == null) return;
        ActionRow.ColumnDefinitions.Clear();
        for (var i = 0; i < Math.Max(1, visible.Count); i++)
            ActionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Clears placement on all three buttons, including collapsed ones, so the visible buttons
        // get only columns 0, 1 and 2.
        foreach (var b in new[] { ReviseBtn, RecallBtn, NextBtn })
        {
            b.ClearValue(Grid.ColumnProperty);
            b.ClearValue(Grid.ColumnSpanProperty);
        }

        for (var i = 0; i < visible.Count; i++)
            Grid.SetColumn(visible[i], i);
    }

    private void Recall_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_recallTopic))
            _shell.GoRecallWithTopic(_recallTopic);
    }

    private void Revise_Click(object sender, RoutedEventArgs e)
    {
        var session = _sessionId != null ? TestSessionStore.Get(_sessionId) : null;
        // Jumps to the exact study point only for a study-session test with a target; otherwise it
        // opens the courses home on the target's route or "study_master".
        if (session?.StudySessionId != null && _reviseTarget != null)
            WeakTopicNavigationHelper.NavigateToWeakTopic(_shell, _reviseTarget);
        else
            WeakTopicNavigationHelper.NavigateToCoursesHome(_shell, _reviseTarget?.ToolRouteId ?? "study_master");
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        var session = _sessionId != null ? TestSessionStore.Get(_sessionId) : null;
        if (session?.StudySessionId is { } id && StudySessionStore.Get(id) is { } st)
        {
            // A missing point index counts as 0, so the next point is 1; an index past the last
            // point leads to the completion page.
            var next = (session.StudyPointIndex ?? 0) + 1;
            if (next < st.Points.Count)
            {
                // A stored Unity mode resumes in the Unity view with talk mode, and the named
                // model opens the plain lesson; both save the resume index first, while any other
                // case asks for a model.
                if (!string.IsNullOrEmpty(st.LastUnityMode))
                {
                    st.ResumePointIndex = next;
                    StudySessionStore.Update(st);
                    _shell.GoStudyUnity(new StudyLessonNav
                    {
                        SessionId = id,
                        PointIndex = next,
                        Phase = StudyLessonPhase.Explanation,
                        Model = st.LastModel,
                        UnityMode = st.LastUnityMode,
                        TalkWithAiMode = true
                    });
                }
                else if (string.Equals(st.LastModel, "Texiq AI", StringComparison.OrdinalIgnoreCase))
                {
                    st.ResumePointIndex = next;
                    StudySessionStore.Update(st);
                    _shell.GoStudyLesson(new StudyLessonNav
                    {
                        SessionId = id,
                        PointIndex = next,
                        Phase = StudyLessonPhase.Explanation,
                        Model = st.LastModel,
                        UnityMode = null,
                        TalkWithAiMode = false
                    });
                }
                else
                    _shell.GoStudyModelSelect(new StudyModelSelectNav { SessionId = id, PointIndex = next });
            }
            else
                _shell.GoStudyCompleted(id);
        }
        else
            _shell.GoTestSetup();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _shell.GoBack();
}
