/*
 * Shows one phase of a study lesson (explanation, practice, doubt thread or summary) for the point
 * named by a StudyLessonNav, and moves between phases, topics and shell pages. On navigation the
 * page binds a StudyLessonController to the nav, takes its session and point, and fills
 * LessonPanel with a coding panel, rendered markdown or chat bubbles. Phase content loads
 * asynchronously, either from StudyLessonContentCache or the controller, and a cancellation source
 * plus a generation counter let a late reply from an older load be dropped. Handlers rebind the
 * controller to _nav before acting, because the controller or the MainWindow shell performs the
 * actual navigation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class StudyLessonPage : Page
{
    private readonly MainWindow _shell;
    private readonly StudyLessonController _controller;
    private string _lessonMarkdown = "";
    private readonly List<string> _imageUrls = new();
    private StudyLessonNav? _nav;
    private StudySession? _session;
    private StudyMasterPoint? _point;

    public StudyLessonPage()
    {
        InitializeComponent();
        // The cast throws InvalidCastException if App.MainWindowInstance is not a MainWindow.
        _shell = (MainWindow)App.MainWindowInstance;
        _controller = new StudyLessonController(_shell);
        // The header's back arrow reuses the phase-aware Back_Click logic.
        HeaderTitle.BackAction = () => Back_Click(this, new RoutedEventArgs());
        NestedScrollAssist.ConfigureVerticalPageScroll(LessonScroll);
        NestedScrollAssist.EnableReliableWheelScroll(LessonScroll);
        // Keeps the centre column 32 px narrower than the scroller, clamped to 320–720: a width of
        // 800 gives 768, which clamps to 720, while 300 gives 268, which rises to 320.
        LessonScroll.SizeChanged += (_, e) =>
            LessonCenterCol.Width = new GridLength(Math.Clamp(e.NewSize.Width - 32, 320, 720));
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter leaves _nav unchanged and loads nothing.
        if (e.Parameter is StudyLessonNav nav)
        {
            _nav = nav;
            // Fire-and-forget: LoadPhaseAsync handles its own exceptions.
            _ = LoadPhaseAsync();
        }
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Cancelling and bumping the generation make any load still awaiting a reply discard its
        // result when it resumes.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        _loadGeneration++;
    }

    /// <summary>
    /// _loadCts cancels the in-flight fetch, and _loadGeneration identifies the newest load so
    /// stale completions can tell they are outdated.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private int _loadGeneration;

    private async Task LoadPhaseAsync()
    {
        if (_nav == null) return;
        _controller.Bind(_nav);
        _session = _controller.Session;
        _point = _controller.Point;
        // Adds a message and stops before any cancellation source or generation is created.
        if (_session == null || _point == null)
        {
            LessonPanel.Children.Add(new TextBlock { Text = "Lesson not found." });
            return;
        }

        // Cancels and replaces the source of the previous load, so only one fetch carries a live
        // token.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;
        // Generation, phase and point index are captured now and compared after the await to
        // detect a newer load or a changed nav.
        var generation = ++_loadGeneration;
        var phase = _nav.Phase;
        var pointIndex = _nav.PointIndex;

        PageHost.Background = ToolTheme.PageGradient(_session.ApiTool);
        PrimaryActionBtn.Background = ToolTheme.CtaBrush(_session.ApiTool);
        HeaderTitle.Title = _controller.ToolLabel;
        var lessonHeaderSubtitle = $"{_point.Chapter} → {_point.SubPoint}";
        StudyLessonLayout.BuildHeader(LessonHeaderPanel, _session.ApiTool, _nav.Phase, lessonHeaderSubtitle);
        ApplyLessonCardChrome();
        DoubtBar.Visibility = _nav.Phase == StudyLessonPhase.Doubt ? Visibility.Visible : Visibility.Collapsed;
        ActionBar.Visibility = _nav.Phase == StudyLessonPhase.Doubt ? Visibility.Collapsed : Visibility.Visible;
        
        PrimaryActionBtn.Content = _nav.Phase switch
        {
            StudyLessonPhase.Explanation => "Practice",
            StudyLessonPhase.Practice => "Doubt Clearing Session",
            StudyLessonPhase.Summary => "Take Topic Test",
            _ => "Next"
        };

        // The doubt phase renders stored messages and fetches no content.
        if (_nav.Phase == StudyLessonPhase.Doubt)
        {
            RenderDoubtThread();
            return;
        }

        // On a cache hit the loading overlay and placeholder are skipped, and the cached reply is
        // used directly.
        var cached = _nav != null ? StudyLessonContentCache.TryGet(_nav) : null;
        if (cached == null)
        {
            LoadingLayer.Visibility = Visibility.Visible;
            LessonPanel.Children.Clear();
            LessonPanel.Children.Add(StudyLessonLayout.LoadingState());
        }
        try
        {
            var reply = cached ?? await _controller.FetchPhaseContentAsync(ct);
            // A newer load, navigation away, or a nav whose phase or point differs makes this
            // reply stale, so it is dropped without touching the panel; the finally block still
            // hides the overlay.
            if (generation != _loadGeneration || _nav == null
                || _nav.Phase != phase || _nav.PointIndex != pointIndex)
                return;

            _lessonMarkdown = reply.DisplayText;
            _imageUrls.Clear();
            LessonPanel.Children.Clear();
            var codeBody = reply.DisplayText?.Trim() ?? "";
            // The interactive coder panel is used only in Practice, when the topic needs coding
            // practice and the reply is not failure text; otherwise the reply is shown as
            // markdown.
            if (_nav.Phase == StudyLessonPhase.Practice &&
                StudyCodingTopicDetect.NeedsCoderPractice(_session, _point) &&
                !StudyApiResponses.IsFailureText(codeBody))
            {
                // Any exception while building or binding the coder panel falls back to plain
                // markdown of the same text.
                try
                {
                    var coderPanel = new StudyPracticeCoderPanel();
                    coderPanel.Bind(_session, _point, codeBody);
                    LessonPanel.Children.Add(coderPanel);
                    NestedScrollAssist.RefreshInteractiveScrollHooks(LessonScroll);
                }
                catch
                {
                    LessonPanel.Children.Add(new MarkdownTextPresenter
                    {
                        Markdown = codeBody,
                        DisplayMode = MarkdownDisplayMode.StudyLesson
                    });
                }
            }
            else
            {
                LessonPanel.Children.Add(new MarkdownTextPresenter
                {
                    Markdown = codeBody,
                    DisplayMode = MarkdownDisplayMode.StudyLesson
                });
            }            if (_controller.Nav.TalkWithAiMode)
                _ = _controller.SpeakIfNeededAsync(reply);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the current generation shows an error; unlike the success path, phase and point
            // are not rechecked here.
            if (generation != _loadGeneration) return;
            LessonPanel.Children.Clear();
            LessonPanel.Children.Add(new TextBlock
            {
                Text = ApiErrorMessages.FromException(ex),
                Foreground = new SolidColorBrush(Colors.IndianRed),
                TextWrapping = TextWrapping.Wrap
            });
        }
        finally
        {
            // Runs for success, staleness, cancellation and errors alike, so the overlay never
            // stays visible after a load ends.
            LoadingLayer.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Styles the lesson card in code as a white, rounded, light-bordered card at least 320 px
    /// tall.
    /// </summary>
    private void ApplyLessonCardChrome()
    {
        LessonCard.Background = new SolidColorBrush(Colors.White);
        LessonCard.CornerRadius = new CornerRadius(18);
        LessonCard.Padding = new Thickness(32, 28, 32, 28);
        LessonCard.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 232, 240));
        LessonCard.BorderThickness = new Thickness(1);
        LessonCard.MinHeight = 320;
        LessonCard.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    /// <summary>
    /// Rebuilds the whole panel from the controller's DoubtMessages on each call. User messages
    /// align right with a blue tint; replies align left in grey with the AI disclaimer.
    /// </summary>
    private void RenderDoubtThread()
    {
        if (_nav == null || _session == null) return;
        _controller.Bind(_nav);
        LessonPanel.Children.Clear();
        foreach (var m in _controller.DoubtMessages)
        {
            var align = m.IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            var bubble = new Microsoft.UI.Xaml.Controls.Border
            {
                HorizontalAlignment = align,
                Background = m.IsUser
                    ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 219, 234, 254))
                    : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 243, 244, 246)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 4, 0, 4),
                MaxWidth = 720
            };
            bubble.Child = new MarkdownTextPresenter
            {
                Markdown = m.Text,
                DisplayMode = m.IsUser ? MarkdownDisplayMode.Default : MarkdownDisplayMode.StudyLesson,
                ShowAiDisclaimer = !m.IsUser
            };
            LessonPanel.Children.Add(bubble);
        }
        // The "Go to Summary" button is appended after the last message and depends on the
        // ToolCtaButton style resource.
        var toSummary = new Button
        {
            Content = "Go to Summary",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolCtaButton"],
            Background = ToolTheme.CtaBrush(_session.ApiTool),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 12, 0, 0)
        };
        toSummary.Click += (_, _) => GoPhase(StudyLessonPhase.Summary);
        LessonPanel.Children.Add(toSummary);
    }

    /// <summary>
    /// Whitespace-only input is ignored. The box is cleared before sending, so the typed text is
    /// not restored on failure.
    /// </summary>
    private async void SendDoubt_Click(object sender, RoutedEventArgs e)
    {
        if (_nav == null) return;
        var text = DoubtInput.Text.Trim();
        if (text.Length == 0) return;
        DoubtInput.Text = "";
        _controller.Bind(_nav);
        LoadingLayer.Visibility = Visibility.Visible;
        try
        {
            await _controller.SendDoubtAsync(text);
            RenderDoubtThread();
            // A vertical offset of double.MaxValue scrolls to the bottom so the newest reply is
            // visible.
            LessonScroll.ChangeView(null, double.MaxValue, null);
        }
        catch (Exception ex)
        {
            // On failure the error text is recorded through StudySessionStore as a non-user
            // message, so it appears in the thread like a reply.
            StudySessionStore.AddDoubtMessage(_nav.SessionId, _nav.PointIndex,
                new StudyDoubtMessage { Text = ApiErrorMessages.FromException(ex), IsUser = false });
            RenderDoubtThread();
        }
        finally
        {
            LoadingLayer.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Advances one phase per click. Doubt has no action here because its ActionBar is collapsed,
    /// and Summary starts the topic test.
    /// </summary>
    private void PrimaryAction_Click(object sender, RoutedEventArgs e)
    {
        if (_nav == null) return;
        switch (_nav.Phase)
        {
            case StudyLessonPhase.Explanation:
                GoPhase(StudyLessonPhase.Practice);
                break;
            case StudyLessonPhase.Practice:
                GoPhase(StudyLessonPhase.Doubt);
                break;
            case StudyLessonPhase.Doubt:
                break;
            case StudyLessonPhase.Summary:
                _controller.Bind(_nav);
                _controller.StartTopicTest();
                break;
        }
    }

    /// <summary>
    /// Rebinds first so the controller navigates from the page's current nav.
    /// </summary>
    private void GoPhase(StudyLessonPhase phase)
    {
        if (_nav == null) return;
        _controller.Bind(_nav);
        _controller.NavigatePhase(phase);
    }

    private void Syllabus_Click(object sender, RoutedEventArgs e) =>
        _ = SyllabusPickerAsync();

    private async Task SyllabusPickerAsync()
    {
        if (_session == null || XamlRoot == null) return;
        var result = await StudySyllabusPickerDialog.ShowAsync(_session, XamlRoot);
        // Opening certification leaves the lesson for the completed view of this session.
        if (result.OpenCertification)
        {
            _shell.GoStudyCompleted(_session.Id);
            return;
        }

        // Choosing a topic always opens it at the Explanation phase. _nav is non-null whenever
        // _session is set, because only LoadPhaseAsync assigns _session and it requires _nav.
        if (result.TopicIndex is { } idx)
        {
            _controller.Bind(_nav!);
            _controller.NavigatePoint(idx, StudyLessonPhase.Explanation);
        }
    }

    /// <summary>
    /// Steps back one phase. Explanation, or any other phase, returns to the syllabus of the
    /// session.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_nav == null) return;
        switch (_nav.Phase)
        {
            case StudyLessonPhase.Practice:
                GoPhase(StudyLessonPhase.Explanation);
                break;
            case StudyLessonPhase.Doubt:
                GoPhase(StudyLessonPhase.Practice);
                break;
            case StudyLessonPhase.Summary:
                GoPhase(StudyLessonPhase.Doubt);
                break;
            default:
                _shell.GoStudySyllabus(_nav.SessionId);
                break;
        }
    }

    private void Home_Click(object sender, RoutedEventArgs e) => _shell.GoHome();
}
