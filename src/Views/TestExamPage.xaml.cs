/*
 * Loads a stored test session by id and generates its paper through the test API if it has none
 * yet. It then shows one leaf question at a time, with a question palette and Prev, Next and
 * Submit buttons. A one-second DispatcherTimer counts down the session duration and submits the
 * exam automatically at zero. Answers sit in a dictionary keyed by question id, which is handed to
 * the UI builder and later turned into a responses JSON. That JSON is graded, the score is
 * reconciled, the result is stored, and the page navigates to the result view. A load-generation
 * counter stops a stale async load from starting the timer or hiding the loading overlay.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Text.Json;
using BellaLio.App;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class TestExamPage : Page
{
    /// <summary>
    /// Keyed by leaf question id, as looked up in CountUnansweredQuestions; a null or
    /// whitespace-only string value counts as unanswered.
    /// </summary>
    private readonly Dictionary<string, object?> _answers = [];
    private readonly MainWindow _shell;
    private TestSession? _session;
    private DispatcherTimer? _examTimer;
    /// <summary>
    /// Only meaningful when the session has a positive duration; otherwise the timer label is blank
    /// and no timer runs.
    /// </summary>
    private int _remainingSeconds;
    /// <summary>
    /// Set once the countdown reaches zero; it keeps navigation disabled, skips the
    /// unanswered-questions dialog and stops the submit path's finally block from re-enabling
    /// buttons.
    /// </summary>
    private bool _timeExpired;
    private int _questionIndex;
    /// <summary>
    /// Incremented on every navigation to and from the page; a load compares its captured value
    /// with this field to know whether it is still current.
    /// </summary>
    private int _loadGeneration;

    public TestExamPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance!;
        // Routes the header back button through Back_Click so the timer is stopped before leaving.
        HeaderTitle.Apply("Exam", goHomeOnBack: false, backAction: () => Back_Click(this, new RoutedEventArgs()));
        Unloaded += (_, _) => StopExamTimer();
        SizeChanged += (_, e) =>
        {
            // Keeps a 16px margin on each side, bounded to 320–720: a 500px page gives 468, a
            // 300px page gives 320 and a 1000px page gives 720.
            var rail = Math.Clamp(e.NewSize.Width - 32, 320, 720);
            ExamCenterCol.Width = new GridLength(rail);
            ExamFooterCenterCol.Width = new GridLength(rail);
        };
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is string id)
            _ = LoadExamAsync(id, ++_loadGeneration);
    }

    protected override void OnNavigatingFrom(Microsoft.UI.Xaml.Navigation.NavigatingCancelEventArgs e)
    {
        // Invalidates any load still awaiting paper generation, so it will not start the timer
        // after the page is left.
        _loadGeneration++;
        StopExamTimer();
        base.OnNavigatingFrom(e);
    }

    private async Task LoadExamAsync(string sessionId, int generation)
    {
        // Clears all per-exam state first, because the same page instance can be navigated to
        // again with another session id.
        StopExamTimer();
        _answers.Clear();
        _questionIndex = 0;
        _timeExpired = false;
        ExamPanel.Children.Clear();
        QuestionProgressHost.Child = null;

        _session = TestSessionStore.Get(sessionId);
        if (_session is null)
        {
            ExamPanel.Children.Add(new TextBlock { Text = "Session not found." });
            return;
        }

        HeaderTitle.Title = _session.Topic;
        PageHost.Background = ToolTheme.PageGradient("Test");
        NextBtn.Background = ToolTheme.CtaBrush("Test");
        SubmitBtn.Background = ToolTheme.CtaBrush("Test");

        if (_session.DurationMinutes > 0)
        {
            // Shows the full duration before the paper arrives; 45 minutes gives 2700 seconds and
            // the label "45:00".
            _remainingSeconds = _session.DurationMinutes * 60;
            UpdateTimerLabel();
        }
        else
            TimerText.Text = "";

        LoadingLayer.Visibility = Visibility.Visible;
        try
        {
            if (_session.Paper is null)
            {
                // Generation runs only when the session has no paper yet; the result is saved in
                // the store so a revisit reuses it.
                var (json, paper) = await AppServices.TestApi.GeneratePaperAsync(
                    _session.Topic, _session.DurationMinutes, _session.TestTypeId, _session.TotalMarks,
                    _session.OutputLanguage, _session.MaxQuestions);
                TestSessionStore.SetPaper(sessionId, json, paper);
                _session.Paper = paper;
                _session.PaperJson = json;
            }

            // Re-reads the session from the store, keeping the local copy if the store no longer
            // has it.
            _session = TestSessionStore.Get(sessionId) ?? _session;
            _questionIndex = 0;

            // A paper with no leaf questions cannot be navigated or graded, so an error is shown
            // instead of an empty view.
            if (TestExamUiBuilder.LeafQuestionCount(_session) == 0)
            {
                ExamPanel.Children.Clear();
                UiNotice.ShowError(this, "The exam came back with no answerable questions. Please regenerate.");
                return;
            }

            RenderCurrentQuestion();
            // The question is rendered either way, but only a load that is still current starts
            // the countdown.
            if (generation == _loadGeneration)
                StartExamTimer();
        }
        catch (Exception ex)
        {
            // A stale load fails silently, so its error does not appear over a newer exam.
            if (generation != _loadGeneration) return;
            ExamPanel.Children.Clear();
            UiNotice.ShowError(this, ApiErrorMessages.FromException(ex));
        }
        finally
        {
            if (generation == _loadGeneration)
                LoadingLayer.Visibility = Visibility.Collapsed;
        }
    }

    private void RenderCurrentQuestion()
    {
        ExamPanel.Children.Clear();
        QuestionProgressHost.Child = null;
        if (_session?.Paper is null) return;

        var total = TestExamUiBuilder.LeafQuestionCount(_session);
        if (total == 0) return;

        // Clamped because the total can change between renders; with 5 questions an index of 7
        // becomes 4.
        _questionIndex = Math.Clamp(_questionIndex, 0, total - 1);
        QuestionProgressHost.Child = TestExamUiBuilder.BuildQuestionPalette(_session, _questionIndex, _answers,
            idx =>
            {
                _questionIndex = idx;
                RenderCurrentQuestion();
            });
        TestExamUiBuilder.RenderSingleLightQuestion(ExamPanel, _session, _questionIndex, _answers);
        UpdateNavButtons(total);
    }

    private void UpdateNavButtons(int total)
    {
        PrevBtn.IsEnabled = _questionIndex > 0 && !_timeExpired;

        // The last question swaps Next for Submit; a single-question exam shows Submit
        // immediately.
        if (_questionIndex >= total - 1)
        {
            NextBtn.Visibility = Visibility.Collapsed;
            SubmitBtn.Visibility = Visibility.Visible;
            SubmitBtn.IsEnabled = !_timeExpired;
        }
        else
        {
            SubmitBtn.Visibility = Visibility.Collapsed;
            NextBtn.Visibility = Visibility.Visible;
            NextBtn.IsEnabled = !_timeExpired;
        }
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_questionIndex <= 0) return;
        _questionIndex--;
        RenderCurrentQuestion();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_session?.Paper is null) return;
        var total = TestExamUiBuilder.LeafQuestionCount(_session);
        if (_questionIndex >= total - 1) return;
        _questionIndex++;
        RenderCurrentQuestion();
    }

    private void StartExamTimer()
    {
        StopExamTimer();
        if (_session is null || _session.DurationMinutes <= 0)
        {
            TimerText.Text = "";
            return;
        }

        // Always restarts from the full duration, not from the value shown during loading.
        _remainingSeconds = _session.DurationMinutes * 60;
        _timeExpired = false;
        UpdateTimerLabel();
        _examTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _examTimer.Tick += ExamTimer_Tick;
        _examTimer.Start();
    }

    private void StopExamTimer()
    {
        if (_examTimer is null) return;
        _examTimer.Stop();
        _examTimer.Tick -= ExamTimer_Tick;
        _examTimer = null;
    }

    private void ExamTimer_Tick(object? sender, object e)
    {
        _remainingSeconds--;
        if (_remainingSeconds <= 0)
        {
            _remainingSeconds = 0;
            _timeExpired = true;
            StopExamTimer();
            TimerText.Text = "Time's up";
            // SubmitBtn is re-enabled here because SubmitExamCoreAsync returns without doing
            // anything while the button is disabled.
            if (_session?.PaperJson is not null)
            {
                SubmitBtn.Visibility = Visibility.Visible;
                SubmitBtn.IsEnabled = true;
                NextBtn.Visibility = Visibility.Collapsed;
                _ = SubmitExamCoreAsync();
            }
            return;
        }
        UpdateTimerLabel();
    }

    private void UpdateTimerLabel()
    {
        // 125 seconds shows "02:05"; the label turns red at 60 seconds or less.
        var m = _remainingSeconds / 60;
        var s = _remainingSeconds % 60;
        TimerText.Text = $"{m:00}:{s:00}";
        TimerText.Foreground = _remainingSeconds <= 60
            ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed)
            : (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryBlueBrush"];
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_session?.PaperJson is null || !SubmitBtn.IsEnabled) return;

        var unanswered = CountUnansweredQuestions();
        // Once time has expired, submission goes ahead without asking about unanswered questions.
        if (unanswered > 0 && !_timeExpired)
        {
            var dlg = new ContentDialog
            {
                Title = "Submit exam?",
                Content = $"You have {unanswered} unanswered question{(unanswered == 1 ? "" : "s")}. Submit anyway?",
                PrimaryButtonText = "Submit exam",
                CloseButtonText = "Keep working",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        }

        await SubmitExamCoreAsync();
    }

    private int CountUnansweredQuestions()
    {
        if (_session?.Paper is null) return 0;
        var total = TestExamUiBuilder.LeafQuestionCount(_session);
        var unanswered = 0;
        for (var i = 0; i < total; i++)
        {
            var qid = TestExamUiBuilder.LeafQuestionId(_session, i);
            // Questions without an id cannot hold an answer, so they are not counted as
            // unanswered.
            if (string.IsNullOrWhiteSpace(qid)) continue;
            if (!_answers.TryGetValue(qid, out var value) || IsBlankAnswer(value))
                unanswered++;
        }
        return unanswered;
    }

    private static bool IsBlankAnswer(object? value) =>
        value is null || (value is string s && string.IsNullOrWhiteSpace(s));

    private async Task SubmitExamCoreAsync()
    {
        // The disabled SubmitBtn also acts as an in-progress flag, so a click and an auto-submit
        // cannot both grade the exam.
        if (_session?.PaperJson is null || !SubmitBtn.IsEnabled)
            return;

        SubmitBtn.IsEnabled = false;
        NextBtn.IsEnabled = false;
        PrevBtn.IsEnabled = false;
        StopExamTimer();
        LoadingLayer.Visibility = Visibility.Visible;

        try
        {
            var responsesJson = TestExamUiBuilder.BuildUserResponsesJson(_session, _answers);
            var result = await AppServices.TestApi.GradeAsync(
                _session.PaperJson, responsesJson, _session.TotalMarks, _session.OutputLanguage);
            // The graded result is reconciled against the session's total marks before it is
            // stored.
            result = TestScoreReconciler.Reconcile(result, _session.TotalMarks);

            TestSessionStore.SetResult(_session.Id, result);
            // The linked study point is marked complete only when the session carries both a study
            // session id and a point index.
            if (_session.StudySessionId is { } exSid && _session.StudyPointIndex is { } exPt)
                StudySessionStore.MarkPointCompleted(exSid, exPt);

            _shell.GoTestResult(_session.Id);
        }
        catch (Exception ex)
        {
            var msg = ApiErrorMessages.FromException(ex);
            // Messages that point to content loading, deserialization or JSON problems, and any
            // JsonException, are shown as one retryable grading message.
            if (msg.Contains("couldn't load this content", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("deserialization", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("json", StringComparison.OrdinalIgnoreCase)
                || ex is JsonException)
            {
                msg = "Couldn't grade this exam cleanly. Please try submitting again.";
            }

            UiNotice.ShowError(this, msg);
            // After a failure the exam stays open, so navigation is re-enabled to let the user
            // retry.
            SubmitBtn.IsEnabled = true;
            NextBtn.IsEnabled = true;
            PrevBtn.IsEnabled = true;
        }
        finally
        {
            LoadingLayer.Visibility = Visibility.Collapsed;
            // Runs after success and after failure; UpdateNavButtons then sets Prev and Next from
            // the current position, while an expired exam keeps its buttons disabled.
            if (!_timeExpired)
            {
                SubmitBtn.IsEnabled = true;
                UpdateNavButtons(TestExamUiBuilder.LeafQuestionCount(_session));
            }
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Stops the countdown so no tick fires after leaving.
        StopExamTimer();
        _shell.GoBack();
    }
}
