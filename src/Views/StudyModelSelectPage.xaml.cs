/*
 * Shows the model choices for one topic of a stored study session and opens the lesson in the
 * model the user picks. Navigation passes a session id and topic index. The page looks up the
 * session and its tool flow config, then Render rebuilds the content with one button per model
 * that the config's filter allows. Picking a model records progress on the session, saves it, and
 * opens either the Unity view or the plain lesson. Render also reruns when the width crosses the
 * one-or-two-column breakpoint.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class StudyModelSelectPage : Page
{
    private readonly MainWindow _shell;
    private StudyModelSelectNav? _nav;
    private StudySession? _session;
    private ToolFlowConfig? _config;
    /// <summary>
    /// Null means no layout decision yet, so the first size change after navigation always counts
    /// as a change.
    /// </summary>
    private bool? _lastTwoColumn;

    public StudyModelSelectPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance;
        HeaderTitle.BackAction = () => Back_Click(this, new RoutedEventArgs());
        PageHost.SizeChanged += (_, _) =>
        {
            // 1200 is used as the width until the host has been measured.
            var twoCol = PageLayoutHost.UseTwoColumns(
                PageLayoutMetrics.ContentWidth(PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200));
            // Resizing within the same layout does nothing, so the content is only rebuilt when
            // the column choice flips.
            if (_lastTwoColumn == twoCol)
                return;
            _lastTwoColumn = twoCol;
            Render();
        };
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // With a wrong parameter or an unknown session, the page stays empty because Render
        // returns early while _session or _config is null.
        if (e.Parameter is not StudyModelSelectNav nav)
            return;

        _nav = nav;
        _session = StudySessionStore.Get(nav.SessionId);
        if (_session == null)
            return;

        _config = ToolFlows.Get(_session.ToolRouteId);
        _lastTwoColumn = null;
        Render();
    }

    private void Render()
    {
        if (_session == null || _config == null)
            return;

        ContentPanel.Children.Clear();
        PageHost.Background = ToolTheme.PageGradient(_config.DisplayName);
        HeaderTitle.Title = _config.DisplayName;
        var ui = new ToolStepUi(_config);
        // An index out of range gives null, and the hero then falls back to the session topic.
        var point = _session.Points.ElementAtOrDefault(_nav?.PointIndex ?? 0);
        var lessonTitle = point != null
            ? $"{point.Chapter} → {point.SubPoint}"
            : _session.Topic;
        var contentWidth = PageLayoutMetrics.ContentWidth(
            PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200);
        var modeTitle = ui.SectionTitle(CopyStrings.Tool.ChooseMode(_config.DisplayName));

        var modePanel = new StackPanel { Spacing = 6 };
        var ctaBrush = ToolTheme.CtaBrush(_config.DisplayName);
        foreach (var modelOption in ToolFlows.ModelsFor(_config.ModelFilter))
        {
            modePanel.Children.Add(ToolModelCards.CreateButton(
                modelOption,
                (_, _) => LaunchLesson(modelOption.Id, modelOption.UnityMode),
                ctaBrush));
        }

        // PointIndex is zero-based, so index 0 is shown as "Topic 1".
        ToolStepLayout.AddHeroWithPanel(
            ContentPanel, ui, contentWidth,
            $"Topic {_nav!.PointIndex + 1}: {lessonTitle}",
            modePanel,
            modeTitle);
    }

    private async void LaunchLesson(string model, string? unityMode)
    {
        if (_session == null || _nav == null)
            return;

        // Both the Unity route and TalkWithAiMode depend only on whether the normalized mode is
        // non-null.
        var normalizedUnity = TalkModeHelper.NormalizeUnityMode(unityMode);
        var nav = new StudyLessonNav
        {
            SessionId = _session.Id,
            PointIndex = _nav.PointIndex,
            Phase = StudyLessonPhase.Explanation,
            Model = TalkModeHelper.NormalizeTalkModel(model),
            UnityMode = normalizedUnity,
            TalkWithAiMode = normalizedUnity != null
        };

        _session.LearningStarted = true;
        _session.ResumePointIndex = _nav.PointIndex;
        // This stores the raw model id, while the navigation object carries the normalized one.
        _session.LastModel = model;
        _session.LastUnityMode = normalizedUnity;
        // The session is saved before navigating, so the resume point is kept even if navigation
        // throws.
        StudySessionStore.Update(_session);

        LoadingLayer.Visibility = Visibility.Visible;
        try
        {
            if (normalizedUnity != null)
                _shell.GoStudyUnity(nav);
            else
                _shell.GoStudyLesson(nav);
        }
        catch (Exception ex)
        {
            var dialog = new ContentDialog
            {
                Title = "Could not open Talk with AI",
                Content = ApiErrorMessages.FromException(ex),
                CloseButtonText = "OK",
                XamlRoot = XamlRoot
            };
            await dialog.ShowAsync();
        }
        finally
        {
            // This runs on success and after the error dialog closes, so the loading layer is
            // always hidden again.
            LoadingLayer.Visibility = Visibility.Collapsed;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Goes back to the session's syllabus, or home when no session was loaded.
        if (_session != null)
            _shell.GoStudySyllabus(_session.Id);
        else
            _shell.GoHome();
    }
}
