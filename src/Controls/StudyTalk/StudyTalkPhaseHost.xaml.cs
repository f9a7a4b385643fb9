/*
 * Hosts one phase of a study lesson (Explanation, Practice, Doubt or Summary): it fetches or
 * reuses the phase content, renders it, and can narrate it with an avatar voice while scrolling to
 * follow the speech. Attach binds a StudyLessonController to the navigation state and starts
 * LoadPhaseAsync. That method takes the reply from the content cache, a prefetch task or a fresh
 * fetch, then renders markdown, a coder panel or the doubt chat thread. Every load and every
 * Detach increments _loadGeneration, and each async continuation compares the generation it
 * captured so that stale loads, speech and scroll loops stop touching the UI. The follow-scroll
 * loop and the ViewChanged handler share the target offset, the user-paused flag and the
 * programmatic flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Controls.StudyTalk;

public sealed partial class StudyTalkPhaseHost : UserControl
{
    /// <summary>
    /// Created on the first Attach that binds and reused by later Attach calls; while it is null
    /// almost every handler returns early.
    /// </summary>
    private StudyLessonController? _controller;
    /// <summary>
    /// Replaced on each LoadPhaseAsync; its token reaches only FetchPhaseContentAsync, so awaiting
    /// the prefetch task cannot be cancelled by it.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Non-null only while a follow-scroll loop is running; the ViewChanged handler treats null as
    /// "not following".
    /// </summary>
    private CancellationTokenSource? _followScrollCts;
    /// <summary>
    /// Captured at the start of each load; async work compares the captured value with this field
    /// and drops its result once a newer load or Detach has incremented it.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Remembered so the Retry button can call Attach again with the same phase.
    /// </summary>
    private StudyLessonPhase _expectedPhase;
    /// <summary>
    /// Consumed at most once: after it is awaited, the field is cleared and its reply goes into the
    /// content cache.
    /// </summary>
    private Task<StudyLearnService.LessonReply>? _prefetchTask;
    /// <summary>
    /// The markdown presenter that is currently in ContentPanel, if any; null means the panel holds
    /// something else (placeholder, coder panel, doubt thread) and must be rebuilt before markdown
    /// is shown.
    /// </summary>
    private MarkdownTextPresenter? _lessonPresenter;

    public event Action<IReadOnlyList<string>>? LessonImagesReady;
    public event Action<string?>? StatusTextChanged;
    public event Action? SyllabusRequested;

    /// <summary>
    /// Set when the user scrolls well above the speech target; while set, the loop updates the
    /// target but does not move the view.
    /// </summary>
    private bool _followScrollPausedByUser;
    /// <summary>
    /// True only during ApplyFollowScrollOffset's ChangeView call, so a ViewChanged raised by that
    /// call is not read as a user scroll.
    /// </summary>
    private bool _followScrollProgrammatic;
    /// <summary>
    /// The offset the follow loop last aimed at, in pixels.
    /// </summary>
    private double _followScrollSpeechTargetOffset;
    /// <summary>
    /// With a target of 500, any offset below 452 counts as the user scrolling away.
    /// </summary>
    private const double FollowScrollManualThresholdPx = 48;
    private const double FollowScrollBottomThresholdPx = 56;

    /// <summary>
    /// ViewChanged is subscribed here, once per instance, so user scrolling is tracked for every
    /// later follow-scroll run.
    /// </summary>
    public StudyTalkPhaseHost()
    {
        InitializeComponent();
        ContentScroll.ViewChanged += ContentScroll_FollowScrollViewChanged;
        NestedScrollAssist.ConfigureVerticalPageScroll(ContentScroll);
        NestedScrollAssist.EnableReliableWheelScroll(ContentScroll);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Runs only while a follow loop exists and the change did not come from
    /// ApplyFollowScrollOffset. For example, with a target of 500, an offset of 440 pauses
    /// following and an offset of 460 resumes it.
    /// </summary>
    private void ContentScroll_FollowScrollViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        if (_followScrollProgrammatic || _followScrollCts == null)
            return;

        var offset = ContentScroll.VerticalOffset;
        // A scrollable height of 8 px or less means the content nearly fits, so there is nothing
        // to follow.
        if (ContentScroll.ScrollableHeight <= 8)
            return;

        if (offset < _followScrollSpeechTargetOffset - FollowScrollManualThresholdPx)
            _followScrollPausedByUser = true;
        else if (offset >= _followScrollSpeechTargetOffset - FollowScrollManualThresholdPx || IsNearScrollBottom())
            _followScrollPausedByUser = false;
    }

    /// <summary>
    /// Returns true when the content nearly fits, or when the remaining distance is within 56 px;
    /// for example, range 1000 and offset 950 leave 50, so the result is true.
    /// </summary>
    private bool IsNearScrollBottom()
    {
        var range = ContentScroll.ScrollableHeight;
        if (range <= 8)
            return true;
        return range - ContentScroll.VerticalOffset <= FollowScrollBottomThresholdPx;
    }

    /// <summary>
    /// Puts the doubt input bar into its dark, compact talk styling and makes it send automatically
    /// when the mic stops; Unloaded reverses only the chrome.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        DoubtInputBar.ApplyTalkDarkChrome(true);
        DoubtInputBar.UseDarkSurfaceDisclaimer();
        DoubtInputBar.IsCompactMode = true;
        DoubtInputBar.AutoSendOnMicStop = true;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) =>
        DoubtInputBar.ApplyTalkDarkChrome(false);

    /// <summary>
    /// Passed to SpeechSetupDialog.ShowAsync when the mic fails; it may stay null.
    /// </summary>
    public FrameworkElement? SpeechDialogPlacementHost { get; set; }

    /// <summary>
    /// Binds the host to a lesson position and starts loading. When the navigation phase differs
    /// from the expected one, it only asks for navigation to the expected phase and returns,
    /// leaving this host unbound and not loading on that call.
    /// </summary>
    public void Attach(StudyLessonNav nav, StudyLessonPhase expectedPhase,
        Task<StudyLearnService.LessonReply>? prefetch = null)
    {
        _expectedPhase = expectedPhase;
        _prefetchTask = prefetch;

        if (nav.Phase != expectedPhase)
        {
            // This controller is used only to navigate and is not stored.
            new StudyLessonController((MainWindow)App.MainWindowInstance).NavigatePhase(expectedPhase);
            return;
        }

        _controller ??= new StudyLessonController((MainWindow)App.MainWindowInstance);
        _controller.Bind(nav);

        // The accent comes from the session's API tool, or from "StudyMaster" when there is no
        // session.
        var accent = ToolTheme.CtaBrush(_controller.Session?.ApiTool ?? "StudyMaster");
        PrimaryBtn.Background = accent;
        PrimaryBtn.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        ApplyPhasePills(nav.Phase, accent);
        // Not awaited; LoadPhaseAsync catches its own errors other than cancellation.
        _ = LoadPhaseAsync();
    }

    /// <summary>
    /// Styles the four step pills. The current pill gets the accent, earlier pills stay enabled,
    /// and later pills are disabled at 0.45 opacity. For example, in Doubt (index 2), Explain and
    /// Practice are enabled, Doubt is accented, and Summary is disabled.
    /// </summary>
    private void ApplyPhasePills(StudyLessonPhase phase, Brush accent)
    {
        var idleBg = (Brush)Application.Current.Resources["StudyTalkPillIdleBrush"];
        var idleFg = (Brush)Application.Current.Resources["StudyTalkPillIdleTextBrush"];
        var idleBorder = (Brush)Application.Current.Resources["StudyTalkPanelBorderBrush"];

        void StylePill(Button pill, bool active, bool enabled)
        {
            pill.IsEnabled = enabled;
            pill.Opacity = enabled ? 1 : 0.45;
            if (active)
            {
                pill.Background = accent;
                pill.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
                pill.BorderBrush = accent;
            }
            else
            {
                pill.Background = idleBg;
                pill.Foreground = idleFg;
                pill.BorderBrush = idleBorder;
            }
        }

        // Any phase not listed is treated like Explanation (index 0).
        var index = phase switch
        {
            StudyLessonPhase.Explanation => 0,
            StudyLessonPhase.Practice => 1,
            StudyLessonPhase.Doubt => 2,
            StudyLessonPhase.Summary => 3,
            _ => 0
        };

        StylePill(PillExplain, index == 0, true);
        StylePill(PillPractice, index == 1, index >= 1);
        StylePill(PillDoubt, index == 2, index >= 2);
        StylePill(PillSummary, index == 3, index >= 3);
    }

    private void PillExplain_Click(object sender, RoutedEventArgs e) => GoPhase(StudyLessonPhase.Explanation);
    private void PillPractice_Click(object sender, RoutedEventArgs e) => GoPhase(StudyLessonPhase.Practice);
    private void PillDoubt_Click(object sender, RoutedEventArgs e) => GoPhase(StudyLessonPhase.Doubt);
    private void PillSummary_Click(object sender, RoutedEventArgs e) => GoPhase(StudyLessonPhase.Summary);
    private void Syllabus_Click(object sender, RoutedEventArgs e) => RequestSyllabus();

    /// <summary>
    /// Raised by the Home button; the host itself does nothing else on Home.
    /// </summary>
    public event EventHandler? RequestHome;

    private void Home_Click(object sender, RoutedEventArgs e) => RequestHome?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Raises StatusTextChanged before updating the local bar, even for null; null, empty or
    /// whitespace text hides the bar.
    /// </summary>
    private void SetStatus(string? text)
    {
        StatusTextChanged?.Invoke(text);
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusPill.Text = "";
            StatusBar.Visibility = Visibility.Collapsed;
            ContentScroll.Opacity = 1;
            return;
        }

        StatusPill.Text = text;
        StatusBar.Visibility = Visibility.Visible;
        ContentScroll.Opacity = 1;
    }

    /// <summary>
    /// Loads and renders the bound phase. It cancels the previous load, claims a new generation,
    /// resets the header, pills and footer, then gets the reply and renders it. Speech,
    /// follow-scroll and images are started only in talk mode, and each await is followed by a
    /// generation check.
    /// </summary>
    private async Task LoadPhaseAsync()
    {
        if (_controller == null || !_controller.IsValid)
            return;

        // The previous fetch is cancelled before a new token is created, so at most one fetch is
        // tied to a live token.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;
        var generation = ++_loadGeneration;
        // Stops any scroll loop from the previous content before the new content replaces it.
        StopSpeechFollowScroll();
        // Captured so a navigation that happens during the fetch can be detected afterwards.
        var phase = _controller.Nav.Phase;

        PhaseTitle.Text = StudyTalkPhaseCoordinator.PhaseTitle(phase);
        BreadcrumbText.Text = _controller.Breadcrumb;

        var accent = ToolTheme.CtaBrush(_controller.Session?.ApiTool ?? "StudyMaster");
        ApplyPhasePills(phase, accent);

        // Doubt shows the input bar and hides the primary button and its footer; every other phase
        // does the opposite.
        DoubtBar.Visibility = phase == StudyLessonPhase.Doubt ? Visibility.Visible : Visibility.Collapsed;
        PrimaryBtn.Visibility = phase == StudyLessonPhase.Doubt ? Visibility.Collapsed : Visibility.Visible;
        PrimaryFooter.Visibility = PrimaryBtn.Visibility;
        // The label names the next step; Doubt falls to "Next", but the button is hidden in that
        // phase.
        PrimaryBtn.Content = phase switch
        {
            StudyLessonPhase.Explanation => "Practice",
            StudyLessonPhase.Practice => "Doubt Clearing Session",
            StudyLessonPhase.Summary => "Take Topic Test",
            _ => "Next"
        };
        ToolTipService.SetToolTip(PrimaryBtn, phase switch
        {
            StudyLessonPhase.Explanation => "Continue to Practice — try questions or coding on this topic",
            StudyLessonPhase.Practice => "Open Doubt Clearing — ask questions about this topic",
            StudyLessonPhase.Summary => "Take a short test on this topic",
            _ => "Continue to the next step"
        });

        // Doubt content comes from the controller's message list, so no fetch happens.
        if (phase == StudyLessonPhase.Doubt)
        {
            SetStatus(null);
            RenderDoubtThread();
            return;
        }

        // Warms the TTS voice for the session's speech language in talk mode; the call is not
        // awaited.
        if (_controller.Nav.TalkWithAiMode && _controller.Session != null)
        {
            EdgeTtsSpeech.PrewarmAsync(SpeechLanguages.TagForName(
                StudySessionLanguages.SpeechLanguageName(_controller.Session)), default);
        }

        // Looked up by the current navigation position.
        var cached = StudyLessonContentCache.TryGet(_controller.Nav);
        // A placeholder is added only when nothing is cached and the panel is empty, so content
        // that is already shown stays visible while new content loads.
        if (cached == null && ContentPanel.Children.Count == 0)
        {
            _lessonPresenter = null;
            ContentPanel.Children.Add(new TextBlock
            {
                Text = StudyTalkPhaseCoordinator.FetchLabel(phase),
                Opacity = 0.72,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0)
            });
        }

        // The loading status shows when there is no cached reply and no prefetch, or when no
        // presenter is on screen yet; a cached reply with an existing presenter shows no status.
        if (cached == null && _prefetchTask == null)
            SetStatus(StudyTalkPhaseCoordinator.FetchLabel(phase));
        else if (_lessonPresenter == null)
            SetStatus(StudyTalkPhaseCoordinator.FetchLabel(phase));

        try
        {
            StudyLearnService.LessonReply reply;
            // Source priority: cached reply, then the prefetch task (whose result is cached
            // afterwards), then a fresh fetch that can be cancelled.
            if (cached != null)
                reply = cached;
            else if (_prefetchTask != null)
            {
                reply = await _prefetchTask.ConfigureAwait(true);
                _prefetchTask = null;
                StudyLessonContentCache.Put(_controller.Nav, reply);
            }
            else
                reply = await _controller.FetchPhaseContentAsync(ct);

            // Drops the reply if a newer load started or the phase changed while awaiting.
            if (generation != _loadGeneration || _controller.Nav.Phase != phase)
                return;

            var markdown = reply.DisplayText?.Trim() ?? "";
            // A failed Practice reply is replaced with locally built practice content when the
            // session and point are known.
            if (StudyApiResponses.IsFailureText(markdown) && phase == StudyLessonPhase.Practice
                && _controller.Session != null && _controller.Point != null)
            {
                reply = StudyPracticeFallback.Build(_controller.Session, _controller.Point);
                markdown = reply.DisplayText.Trim();
            }

            // Failure text is never rendered as is; a fixed italic markdown message is shown in
            // its place.
            var speakText = StudyApiResponses.IsFailureText(markdown)
                ? "_BellaLio could not generate a response right now. Please try again._"
                : markdown;

            // Speech starts before rendering and is not awaited; failure text is never spoken.
            if (_controller.Nav.TalkWithAiMode && !StudyApiResponses.IsFailureText(speakText))
                _ = SpeakAvatarAfterBriefSettleAsync(reply, generation);

            // Coding topics get the interactive coder panel; if building it throws, the same text
            // is shown as markdown.
            if (phase == StudyLessonPhase.Practice
                && _controller.Session != null
                && _controller.Point != null
                && StudyCodingTopicDetect.NeedsCoderPractice(_controller.Session, _controller.Point)
                && !StudyApiResponses.IsFailureText(speakText))
            {
                try
                {
                    ShowPracticeCoder(speakText);
                }
                catch (Exception codeEx)
                {
                    DebugLog.Info($"Practice coder panel skipped: {codeEx.GetType().Name} — {codeEx.Message}");
                    ShowLessonMarkdown(speakText);
                }
            }
            else
                ShowLessonMarkdown(speakText);
            // Jumps to the top with animation disabled, so new content always starts at its
            // beginning.
            ContentScroll.ChangeView(null, 0, null, true);

            // Doubt has already returned above, so in talk mode every phase that reaches here is
            // followed unless it is outside the three listed.
            var followSpeech = _controller.Nav.TalkWithAiMode
                               && phase is StudyLessonPhase.Explanation or StudyLessonPhase.Practice
                                   or StudyLessonPhase.Summary;
            if (followSpeech && !StudyApiResponses.IsFailureText(speakText))
                StartSpeechFollowScroll(generation, speakText);

            // Lesson images are published only for Explanation in talk mode.
            if (phase == StudyLessonPhase.Explanation && _controller.Nav.TalkWithAiMode)
                LessonImagesReady?.Invoke(reply.ImageUrls);

            SetStatus(null);
            ContentScroll.Opacity = 1;

            // Starts fetching Practice content in the background while the Explanation is being
            // read.
            if (phase == StudyLessonPhase.Explanation)
            {
                if (App.MainWindowInstance is MainWindow main)
                    StudyLessonPrefetch.StartPracticeAhead(main, _controller.Nav);
            }

            // On failure, a Retry button is appended under the message; clicking it calls Attach
            // with the stored phase, which clears the prefetch and reloads.
            if (StudyApiResponses.IsFailureText(speakText))
            {
                ContentPanel.Children.Add(new Button
                {
                    Content = "Retry",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 12, 0, 0),
                    Background = ToolTheme.CtaBrush(_controller.Session?.ApiTool ?? "StudyMaster"),
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.White)
                });
                // The button just added is the last child, which is how the click handler is
                // attached.
                var retryPanel = ContentPanel.Children;
                ((Button)retryPanel[^1]).Click += (_, _) =>
                {
                    if (_controller != null)
                        Attach(_controller.Nav, _expectedPhase);
                };
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Errors from a superseded load are ignored.
            if (generation != _loadGeneration)
                return;
            // Practice shows local fallback content instead of an error whenever the session and
            // point are known.
            if (phase == StudyLessonPhase.Practice
                && _controller?.Session != null
                && _controller.Point != null)
            {
                var fallback = StudyPracticeFallback.Build(_controller.Session, _controller.Point);
                ShowLessonMarkdown(fallback.DisplayText);
                SetStatus(null);
                ContentScroll.Opacity = 1;
                return;
            }

            // Otherwise the panel is cleared and replaced by a readable error message.
            SetStatus(null);
            ContentPanel.Children.Clear();
            ContentPanel.Children.Add(new TextBlock
            {
                Text = ApiErrorMessages.FromException(ex),
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.IndianRed),
                TextWrapping = TextWrapping.Wrap
            });
        }
    }

    /// <summary>
    /// Speaks the reply through the controller, logging any failure. The final status clear runs
    /// through the dispatcher because ConfigureAwait(false) can leave this code off the UI thread,
    /// and it runs only if this load is still current.
    /// </summary>
    private async Task SpeakAvatarWithStatusAsync(StudyLearnService.LessonReply reply, int generation)
    {
        if (_controller == null)
            return;

        try
        {
            await _controller.SpeakIfNeededAsync(reply).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DebugLog.Info("Study avatar speak skipped: " + ex.GetType().Name + " — " + ex.Message);
        }
        finally
        {
            if (generation == _loadGeneration)
            {
                await AppDispatcher.EnqueueAsync(() => SetStatus(null));
            }
        }
    }

    /// <summary>
    /// Stops any earlier playback first, letting it drain for at most 800 ms and falling back to a
    /// quiet stop on timeout or error, then waits 120 ms and speaks if the load is still current.
    /// If anything in that sequence throws, it tries speaking once more.
    /// </summary>
    private async Task SpeakAvatarAfterBriefSettleAsync(StudyLearnService.LessonReply reply, int generation)
    {
        try
        {
            try
            {
                using var drainCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(800));
                await AppServices.Speech.StopAssistantPlaybackAndDrainAsync(drainCts.Token).ConfigureAwait(false);
            }
            catch
            {
                AppServices.Speech.StopAssistantPlaybackQuiet();
            }

            await Task.Delay(120).ConfigureAwait(false);
            if (generation != _loadGeneration || _controller == null)
                return;

            await SpeakAvatarWithStatusAsync(reply, generation).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DebugLog.Info($"Study phase speak after settle skipped: {ex.Message}");
            if (generation == _loadGeneration && _controller != null)
            {
                try
                {
                    await SpeakAvatarWithStatusAsync(reply, generation).ConfigureAwait(false);
                }
                catch (Exception retryEx)
                {
                    DebugLog.Info($"Study phase speak retry skipped: {retryEx.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Reuses the existing presenter and only swaps its markdown; when none exists, it clears the
    /// panel, which removes the placeholder or coder panel, and creates one.
    /// </summary>
    private void ShowLessonMarkdown(string markdown)
    {
        if (_lessonPresenter == null)
        {
            ContentPanel.Children.Clear();
            _lessonPresenter = new MarkdownTextPresenter
            {
                DisplayMode = MarkdownDisplayMode.StudyLesson,
                TextBrush = (Brush)Application.Current.Resources["TalkAssistantBubbleTextBrush"]
            };
            ContentPanel.Children.Add(_lessonPresenter);
        }

        _lessonPresenter.Markdown = markdown;
    }

    /// <summary>Follow the Study Guide scroll bar to narrated progress.</summary>
    private void StartSpeechFollowScroll(int generation, string markdown)
    {
        StopSpeechFollowScroll();
        _followScrollPausedByUser = false;
        _followScrollSpeechTargetOffset = 0;
        // Falls back to the raw markdown when no plain speech text is produced.
        var plain = StudyTalkSsml.LessonPlainForSpeech(markdown) ?? markdown;
        var sentences = Regex.Split(plain, @"(?<=[\.!\?।…])\s+")
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
        var totalWords = CountWords(plain);
        var introSegments = sentences.Take(1).ToList();
        // Counts as at least 1 word, so text that is empty or has no sentence still gives a
        // defined hold time.
        var introWords = Math.Max(1, introSegments.Sum(CountWords));
        var wps = SpeechPreferences.LoadScrollWordsPerSec();
        var holdSec = Math.Clamp(introWords / wps, 14, 40);
        var durationSec = Math.Clamp(totalWords / wps, holdSec + 12, 420);
        _followScrollCts = new CancellationTokenSource();
        var ct = _followScrollCts.Token;

        _ = RunSpeechFollowScrollAsync(generation, durationSec, holdSec, ct);
    }

    /// <summary>
    /// Counts runs of characters separated by spaces, tabs or line breaks; empty pieces are
    /// skipped.
    /// </summary>
    private static int CountWords(string text) =>
        text.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Cancels and disposes the loop's token, swallowing any error, and resets the shared state so
    /// the ViewChanged handler goes idle.
    /// </summary>
    private void StopSpeechFollowScroll()
    {
        try { _followScrollCts?.Cancel(); }
        catch { /* ignore */ }
        try { _followScrollCts?.Dispose(); }
        catch { /* ignore */ }
        _followScrollCts = null;
        _followScrollPausedByUser = false;
        _followScrollSpeechTargetOffset = 0;
    }

    /// <summary>Smoothly tie the scroll bar to speech playback; hold intro before moving.</summary>
    private async Task RunSpeechFollowScrollAsync(int generation, double durationSec, double holdSec, CancellationToken ct)
    {
        try
        {
            var waitStart = DateTimeOffset.UtcNow;
            while (!ct.IsCancellationRequested && generation == _loadGeneration)
            {
                if (AppServices.Speech.IsSpeaking)
                    break;

                if ((DateTimeOffset.UtcNow - waitStart).TotalSeconds > 45)
                    return;

                await Task.Delay(120, ct).ConfigureAwait(false);
            }

            if (ct.IsCancellationRequested || generation != _loadGeneration)
                return;

            // UI work is marshalled through the dispatcher because this loop continues off the UI
            // thread.
            await AppDispatcher.EnqueueAsync(() =>
            {
                if (generation != _loadGeneration)
                    return;
                ApplyFollowScrollOffset(0);
            }).ConfigureAwait(false);

            var speakStart = DateTimeOffset.UtcNow;
            var pausedAccumulated = TimeSpan.Zero;
            DateTimeOffset? pauseBegan = null;
            var idleMs = 0;
            double lastProgress = 0;

            while (!ct.IsCancellationRequested && generation == _loadGeneration)
            {
                // While the user has paused playback, the start of the pause is recorded once;
                // that time is later excluded from elapsed time so scrolling does not run ahead.
                if (AppServices.Speech.IsUserPaused)
                {
                    pauseBegan ??= DateTimeOffset.UtcNow;
                    idleMs = 0;
                    await Task.Delay(200, ct).ConfigureAwait(false);
                    continue;
                }

                if (pauseBegan != null)
                {
                    pausedAccumulated += DateTimeOffset.UtcNow - pauseBegan.Value;
                    pauseBegan = null;
                }

                var speaking = AppServices.Speech.IsSpeaking
                               || AppServices.Speech.IsSynthesizing;
                if (!speaking)
                {
                    // The idle counter adds the tick length rather than measuring real time; 4
                    // quiet ticks (1800 ms) pass the 1500 ms limit and end the loop.
                    idleMs += 450;
                    if (idleMs >= 1500)
                        break;
                }
                else
                    idleMs = 0;

                var elapsed = (DateTimeOffset.UtcNow - speakStart - pausedAccumulated).TotalSeconds;
                double scrollProgress;
                // The view holds at the top during the intro, then moves linearly until the
                // estimated end, capped at 90% of the range. For example, with a hold of 14 s and
                // a duration of 300 s, 157 s elapsed gives 143 / 286 = 0.5.
                if (elapsed < holdSec)
                    scrollProgress = 0;
                else
                {
                    var span = durationSec - holdSec;
                    if (span < 1)
                        span = 1;
                    scrollProgress = Math.Clamp((elapsed - holdSec) / span, 0, 0.9);
                }

                // Limits each tick's step to 0.008 × (words per second / 1.35), kept within
                // 0.004–0.016; at 2 words/s that is about 0.0119 of the range per tick. Progress
                // never moves backwards.
                var creep = Math.Clamp(0.008 * (SpeechPreferences.LoadScrollWordsPerSec() / 1.35), 0.004, 0.016);
                var progress = Math.Min(scrollProgress, lastProgress + creep);
                if (progress < lastProgress)
                    progress = lastProgress;
                lastProgress = progress;

                // When the user has scrolled away, only the target is updated, so scrolling back
                // near it resumes following at the current position.
                if (!_followScrollPausedByUser)
                {
                    await AppDispatcher.EnqueueAsync(() =>
                    {
                        if (generation != _loadGeneration)
                            return;

                        try
                        {
                            // Refreshes layout so ScrollableHeight includes content rendered since
                            // the last tick; layout errors are ignored.
                            ContentScroll.UpdateLayout();
                        }
                        catch
                        {
                            // ignored
                        }

                        var range = ContentScroll.ScrollableHeight;
                        if (range <= 8)
                            return;

                        // For example, a range of 2000 px at progress 0.5 gives a target of 1000
                        // px.
                        var target = range * progress;
                        _followScrollSpeechTargetOffset = target;
                        ApplyFollowScrollOffset(target);
                    }).ConfigureAwait(false);
                }
                else
                {
                    await AppDispatcher.EnqueueAsync(() =>
                    {
                        if (generation != _loadGeneration)
                            return;
                        try
                        {
                            ContentScroll.UpdateLayout();
                        }
                        catch
                        {
                            // ignored
                        }

                        var range = ContentScroll.ScrollableHeight;
                        if (range <= 8)
                            return;
                        _followScrollSpeechTargetOffset = range * progress;
                    }).ConfigureAwait(false);
                }

                await Task.Delay(450, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // expected when phase changes
        }
        catch (Exception ex)
        {
            DebugLog.Info($"Study explain follow-scroll skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Records the target and sets the programmatic flag around ChangeView, so a ViewChanged raised
    /// during the call does not pause following.
    /// </summary>
    private void ApplyFollowScrollOffset(double verticalOffset)
    {
        _followScrollSpeechTargetOffset = verticalOffset;
        _followScrollProgrammatic = true;
        try
        {
            ContentScroll.ChangeView(null, verticalOffset, null, true);
        }
        finally
        {
            _followScrollProgrammatic = false;
        }
    }

    /// <summary>Practice: coding topics get the coder panel instead of markdown only.</summary>
    private void ShowPracticeCoder(string practiceMarkdown)
    {
        if (_controller?.Session == null || _controller.Point == null)
            return;

        _lessonPresenter = null;
        ContentPanel.Children.Clear();

        var coder = new StudyPracticeCoderPanel();
        coder.Bind(_controller.Session, _controller.Point, practiceMarkdown);
        ContentPanel.Children.Add(coder);
        NestedScrollAssist.RefreshInteractiveScrollHooks(ContentScroll);
        ContentScroll.ChangeView(null, 0, null, true);
    }

    /// <summary>
    /// Rebuilds the whole doubt thread on every call: a hint when there are no messages, one bubble
    /// per message (user on the right, tutor on the left with a disclaimer), and a "Go to Summary"
    /// button. It then scrolls to the end.
    /// </summary>
    private void RenderDoubtThread()
    {
        if (_controller == null)
            return;

        _lessonPresenter = null;
        ContentPanel.Children.Clear();
        var mutedBrush = (Brush)Application.Current.Resources["StudyTalkMutedTextBrush"];

        if (_controller.DoubtMessages.Count == 0)
        {
            ContentPanel.Children.Add(new TextBlock
            {
                Text = "Ask anything about this topic. Your AI tutor will answer here.",
                Foreground = mutedBrush,
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Width falls back from the panel, to the scroll viewer, to 360 when neither is laid out
        // past 40 px.
        var containerWidth = ContentPanel.ActualWidth > 40
            ? ContentPanel.ActualWidth
            : ContentScroll.ActualWidth > 40
                ? ContentScroll.ActualWidth
                : 360;
        // Bubbles may take 90% of the width but never less than 220; for example, 300 gives 270
        // and 200 gives 220.
        var maxBubbleWidth = Math.Max(220, containerWidth * 0.9);

        foreach (var message in _controller.DoubtMessages)
        {
            var alignment = message.IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            var fill = message.IsUser
                ? ResolveResourceBrush("TalkUserBubbleGradientBrush")
                : ResolveResourceBrush("TalkAssistantBubbleFillBrush");
            var text = message.IsUser
                ? ResolveResourceBrush("TalkUserBubbleTextBrush")
                : ResolveResourceBrush("TalkAssistantBubbleTextBrush");

            ContentPanel.Children.Add(new Border
            {
                HorizontalAlignment = alignment,
                Background = fill,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 4, 0, 4),
                MaxWidth = maxBubbleWidth,
                BorderBrush = message.IsUser
                    ? ResolveResourceBrush("TalkUserBubbleBorderBrush")
                    : ResolveResourceBrush("TalkAssistantBubbleBorderBrush"),
                BorderThickness = new Thickness(1),
                Child = new MarkdownTextPresenter
                {
                    DisplayMode = message.IsUser ? MarkdownDisplayMode.Chat : MarkdownDisplayMode.IntroductionAssistant,
                    Markdown = message.Text,
                    TextBrush = text,
                    ShowAiDisclaimer = !message.IsUser
                }
            });
        }

        var testBtn = new Button
        {
            Content = "Go to Summary",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 0),
            Background = ToolTheme.CtaBrush(_controller.Session?.ApiTool ?? "StudyMaster"),
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            CornerRadius = new CornerRadius(10)
        };
        testBtn.Click += (_, _) => GoPhase(StudyLessonPhase.Summary);
        ContentPanel.Children.Add(testBtn);
        ContentScroll.ChangeView(null, double.MaxValue, null);
    }

    /// <summary>
    /// A resource that is missing or is not a brush falls back to white.
    /// </summary>
    private static Brush ResolveResourceBrush(string key)
    {
        if (Application.Current.Resources.TryGetValue(key, out var value) && value is Brush brush)
            return brush;
        return new SolidColorBrush(Microsoft.UI.Colors.White);
    }

    /// <summary>
    /// Phase changes go through the controller; with no controller, clicks do nothing.
    /// </summary>
    private void GoPhase(StudyLessonPhase phase)
    {
        if (_controller == null)
            return;

        _controller.NavigatePhase(phase);
    }

    /// <summary>
    /// Sends typed doubt text, re-renders the thread and, in talk mode, speaks the latest tutor
    /// message. As an async void handler, it catches every error and shows it below the thread.
    /// Text that is empty after trimming is ignored.
    /// </summary>
    private async void DoubtInput_SendRequested(object? sender, ChatSendRequest e)
    {
        if (_controller == null)
            return;

        var text = e.Text.Trim();
        if (text.Length == 0)
            return;

        SetStatus("Thinking…");

        try
        {
            await _controller.SendDoubtAsync(text);
            RenderDoubtThread();
            SetStatus(null);

            var lastAi = _controller.DoubtMessages.LastOrDefault(m => !m.IsUser);
            if (lastAi != null && _controller.Nav.TalkWithAiMode && _controller.Session != null)
            {
                SetStatus("Speaking…");
                try
                {
                    await StudyTalkSpeech.SpeakAvatarAsync(lastAi.Text, _controller.Session, null, null, true);
                }
                finally
                {
                    // The status is cleared even if speaking throws.
                    SetStatus(null);
                }
            }
        }
        catch (Exception ex)
        {
            SetStatus(null);
            ContentPanel.Children.Add(new TextBlock
            {
                Text = ApiErrorMessages.FromException(ex),
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.IndianRed),
                TextWrapping = TextWrapping.Wrap
            });
        }
    }

    /// <summary>
    /// Messages that mention online speech, privacy or speech recognition (any letter case) are
    /// replaced with directions to the Windows setting; other messages are shown as they are.
    /// </summary>
    private void DoubtInput_SpeechError(object? sender, string message)
    {
        var text = message?.ToLowerInvariant() ?? "";
        if (text.Contains("online speech") || text.Contains("privacy") || text.Contains("speech recognition"))
        {
            SetStatus("Turn on Settings -> Privacy -> Speech -> Online speech recognition, then try the mic again.");
            return;
        }

        SetStatus(message);
    }

    /// <summary>
    /// Advances one step; Doubt has no case because the primary button is hidden there, and Summary
    /// starts the topic test.
    /// </summary>
    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_controller == null)
            return;

        switch (_controller.Nav.Phase)
        {
            case StudyLessonPhase.Explanation:
                GoPhase(StudyLessonPhase.Practice);
                break;
            case StudyLessonPhase.Practice:
                GoPhase(StudyLessonPhase.Doubt);
                break;
            case StudyLessonPhase.Summary:
                _controller.StartTopicTest();
                break;
        }
    }

    /// <summary>
    /// Lets outside callers reuse the Back button's step-back logic.
    /// </summary>
    public void PerformBack() => Back_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Moving to another point always starts at its Explanation phase.
    /// </summary>
    public void NavigateToPoint(int pointIndex)
    {
        if (_controller == null)
            return;

        _controller.NavigatePoint(pointIndex, StudyLessonPhase.Explanation);
    }

    public StudySession? CurrentSession => _controller?.Session;

    /// <summary>
    /// Focuses the primary button outside Doubt and the doubt input bar in Doubt.
    /// </summary>
    public void FocusPrimaryControl()
    {
        if (PrimaryBtn.Visibility == Visibility.Visible)
        {
            PrimaryBtn.Focus(FocusState.Programmatic);
        }
        else if (DoubtBar.Visibility == Visibility.Visible)
        {
            DoubtInputBar.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Toggles dictation. Stopping takes the result and, only in the Doubt phase and only if it is
    /// not blank, sends it with the same render-and-speak flow as typed text. Starting stops
    /// assistant playback, applies the session's speech language, notifies the avatar, then
    /// prewarms and starts listening. On any error, listening is ended and the speech setup dialog
    /// is shown.
    /// </summary>
    public async Task ToggleMicAsync()
    {
        if (_controller == null)
            return;

        try
        {
            var dictation = AppServices.Speech.Dictation;
            if (dictation.IsListening)
            {
                UnityAvatarBridge.OnUserListeningEnded();
                var result = await dictation.StopAsync();
                if (string.IsNullOrWhiteSpace(result))
                    return;

                if (_controller.Nav.Phase != StudyLessonPhase.Doubt)
                    return;

                SetStatus("Thinking…");
                await _controller.SendDoubtAsync(result);
                RenderDoubtThread();
                SetStatus(null);

                var lastAi = _controller.DoubtMessages.LastOrDefault(m => !m.IsUser);
                if (lastAi != null && _controller.Nav.TalkWithAiMode && _controller.Session != null)
                {
                    SetStatus("Speaking…");
                    try
                    {
                        await StudyTalkSpeech.SpeakAvatarAsync(lastAi.Text, _controller.Session, null, null, true);
                    }
                    finally
                    {
                        SetStatus(null);
                    }
                }
            }
            else
            {
                await AppServices.Speech.StopAssistantPlaybackAsync();
                var sttSession = _controller.Session;
                if (sttSession != null)
                    AppServices.Speech.ApplySpeechLanguage(
                        SpeechLanguages.TagForName(StudySessionLanguages.SpeechLanguageName(sttSession)));
                UnityAvatarBridge.OnUserListeningStarted();
                await dictation.PrewarmAsync();
                await dictation.StartAsync("");
            }
        }
        catch (Exception ex)
        {
            // Cleanup errors are ignored so the status and dialog below are always reached.
            try { UnityAvatarBridge.OnUserListeningEnded(); } catch { /* ignored */ }
            try
            {
                if (AppServices.Speech.Dictation.IsListening)
                    _ = AppServices.Speech.Dictation.StopAsync();
            }
            catch { /* ignored */ }

            // When the error is not a speech setup problem, setupReq stays null and the general
            // API error text is used.
            SpeechSetupRequiredException.TryWrap(ex, out var setupReq);
            string statusLine = setupReq?.Message
                ?? BellaLio.App.Helpers.ApiErrorMessages.FromException(ex);
            SetStatus(statusLine);
            await SpeechSetupDialog.ShowAsync(ex, SpeechDialogPlacementHost);
        }
    }

    /// <summary>
    /// Steps back one phase; Explanation and any other phase go back to model selection.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_controller == null)
            return;

        switch (_controller.Nav.Phase)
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
                _controller.GoModelSelect();
                break;
        }
    }

    public void RequestSyllabus() => SyllabusRequested?.Invoke();

    /// <summary>
    /// Stops the scroll loop, cancels the fetch and increments the generation so that pending load,
    /// speech and scroll continuations discard their results. It also forgets the prefetch and
    /// presenter and stops playback quietly. The controller is kept for a later Attach.
    /// </summary>
    public void Detach()
    {
        StopSpeechFollowScroll();
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        _loadGeneration++;
        _prefetchTask = null;
        _lessonPresenter = null;
        AppServices.Speech.StopAssistantPlaybackQuiet();
    }
}
