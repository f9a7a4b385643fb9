/*
 * Embeds a Unity avatar window next to the study lesson chrome and manages the session from
 * navigation to teardown. OnPageNavigatedTo reads the lesson from the navigation parameter, wires
 * PhaseHost events and sets the shared chat and bridge flags. It then either reuses an already
 * running Unity at once, or shows the loading overlay and runs StartSessionAsync.
 * StartSessionAsync waits for layout, launches Unity, waits for the avatar, dismisses the overlay,
 * and then attaches PhaseHost, the mic watcher and the chrome input guard. The `_loadingSession`
 * counter lets pending async steps notice they are stale, and `_freezeUnityHost` (set outside the
 * talk phase) turns bounds and input steps into no-ops.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using System.Linq;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using BellaLio.App.Styles;

namespace BellaLio.App.Controls;

public sealed partial class StudyUnitySessionHost : UserControl
{
    /// <summary>
    /// Cast from App.MainWindowInstance in the constructor. Used for the RootFrame key hook, lesson
    /// prefetch and page navigation.
    /// </summary>
    private readonly MainWindow _shell;
    private StudyLessonNav? _studyNav;
    private StudyLessonPhase _expectedPhase;
    private bool _sessionStarted;
    /// <summary>
    /// Loading generation. StartSessionAsync takes `++_loadingSession` as its token and
    /// OnPageNavigatedFrom bumps it. For example, if a start holds token 3 and the user leaves, the
    /// counter becomes 4, and every later IsActiveLoadingSession(3) check makes that start return.
    /// </summary>
    private int _loadingSession;
    /// <summary>
    /// Token from StudyUnityTalkReadiness.BeginSession. MarkReady and Cancel receive it, so
    /// readiness is tied to one navigation.
    /// </summary>
    private int _talkSessionGen;
    private RightCtrlMicToggleWatcher? _rightCtrlMicWatcher;
    /// <summary>
    /// Together with `_windowEscAttached`, makes attach and detach idempotent, so a repeated Loaded
    /// or Unloaded does not double-subscribe or over-unsubscribe.
    /// </summary>
    private bool _chromeHooksAttached;
    private bool _windowEscAttached;
    /// <summary>
    /// Owned by Start/StopChromeInputGuard. It is non-null only while a guard loop may be running.
    /// </summary>
    private CancellationTokenSource? _chromeGuardCts;

    /// <summary>
    /// Minimum time the overlay stays up, enforced only when DismissLoadingOverlayAsync is called
    /// with fast set to false.
    /// </summary>
    private static readonly TimeSpan MinLoadingDuration = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Delay after which RunLoadingWatchdogAsync force-hides an overlay that is still showing.
    /// </summary>
    private static readonly TimeSpan MaxLoadingDuration = TimeSpan.FromSeconds(22);
    private static readonly TimeSpan AvatarReadyMaxWait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Reset by ShowLoadingOverlay and StartSessionAsync. The minimum-duration check measures from
    /// this time.
    /// </summary>
    private DateTimeOffset _loadingShownAt = DateTimeOffset.UtcNow;
    /// <summary>True when the current phase is not the talk phase; Unity host bounds and input are left untouched.</summary>
    private bool _freezeUnityHost;

    public StudyUnitySessionHost()
    {
        InitializeComponent();
        // Speech dialogs raised by PhaseHost are placed inside the left chrome.
        PhaseHost.SpeechDialogPlacementHost = StudyLeftChrome;
        PhaseHost.RequestHome += PhaseHost_RequestHome;
        // Throws if the app's main window is not a MainWindow.
        _shell = (MainWindow)App.MainWindowInstance;

        Loaded += (_, _) =>
        {
            // Keeps the loading overlay above the Unity host and the chrome.
            Canvas.SetZIndex(LoadingLayer, 10000);
            UpdateUnityBounds();
            AttachChromeInputHooks();
        };
        Unloaded += (_, _) =>
        {
            // Mirrors Loaded. Because of the attach flags, a later reload re-subscribes cleanly.
            StopChromeInputGuard();
            DetachChromeInputHooks();
            DetachWindowEscHandler();
        };
        KeyDown += OnHostKeyDown;
    }

    /// <summary>
    /// Pointer activity over the chrome hands input to the XAML side, while a press on the Unity
    /// host area hands it to the avatar.
    /// </summary>
    private void AttachChromeInputHooks()
    {
        if (_chromeHooksAttached)
            return;
        _chromeHooksAttached = true;
        Hook(StudyLeftChrome);
        Hook(PhaseHost);
        UnityHostLandscape.PointerPressed += OnUnityHostPointerPressed;

        void Hook(UIElement el)
        {
            el.PointerEntered += OnChromePointerEntered;
            el.PointerPressed += OnChromePointerPressed;
        }
    }

    private void DetachChromeInputHooks()
    {
        if (!_chromeHooksAttached)
            return;
        _chromeHooksAttached = false;
        Unhook(StudyLeftChrome);
        Unhook(PhaseHost);
        UnityHostLandscape.PointerPressed -= OnUnityHostPointerPressed;

        void Unhook(UIElement el)
        {
            el.PointerEntered -= OnChromePointerEntered;
            el.PointerPressed -= OnChromePointerPressed;
        }
    }

    private static void OnChromePointerEntered(object sender, PointerRoutedEventArgs e) =>
        UnityAvatarBridge.PreferTalkChromeInput();

    private static void OnChromePointerPressed(object sender, PointerRoutedEventArgs e) =>
        UnityAvatarBridge.PreferTalkChromeInput();

    /// <summary>
    /// Converts the press from DIPs to physical pixels relative to the host. For example, (100, 50)
    /// at scale 1.5 becomes (150, 75).
    /// </summary>
    private void OnUnityHostPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var pos = e.GetCurrentPoint(UnityHostLandscape).Position;
        var rasterScale = UnityHostLandscape.XamlRoot?.RasterizationScale ?? 1.0;
        UnityAvatarBridge.PreferUnityAvatarInput(
            (int)(pos.X * rasterScale),
            (int)(pos.Y * rasterScale));
    }

    /// <summary>
    /// Esc hands input back to the chrome and is marked handled, so it is not processed further.
    /// </summary>
    private void OnHostKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Escape)
            return;
        UnityAvatarBridge.PreferTalkChromeInput();
        e.Handled = true;
    }

    /// <summary>
    /// Uses PreviewKeyDown on the shell's RootFrame, so Esc reaches this handler before focused
    /// controls elsewhere in the window see it.
    /// </summary>
    private void AttachWindowEscHandler()
    {
        if (_windowEscAttached)
            return;
        _windowEscAttached = true;
        _shell.RootFrame.PreviewKeyDown += OnWindowPreviewKeyDown;
    }

    private void DetachWindowEscHandler()
    {
        if (!_windowEscAttached)
            return;
        _windowEscAttached = false;
        _shell.RootFrame.PreviewKeyDown -= OnWindowPreviewKeyDown;
    }

    private void OnWindowPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Escape)
            return;
        UnityAvatarBridge.PreferTalkChromeInput();
        e.Handled = true;
    }

    /// <summary>
    /// The parameter may be a UnityTalkNavigation whose StudyNav is set, or a plain StudyLessonNav.
    /// Anything else leaves `_studyNav` null and the method does nothing more.
    /// </summary>
    public void OnPageNavigatedTo(NavigationEventArgs e, StudyLessonPhase expectedPhase)
    {
        _expectedPhase = expectedPhase;
        _studyNav = null;
        if (e.Parameter is UnityTalkNavigation talkNav && talkNav.StudyNav is not null)
            _studyNav = talkNav.StudyNav;
        else if (e.Parameter is StudyLessonNav nav)
            _studyNav = nav;

        if (_studyNav is null)
            return;

        // Before the control is in the tree, the call is deferred to the first Loaded. A handler
        // that removes itself then replays this call with the same arguments.
        if (XamlRoot is null && !IsLoaded)
        {
            RoutedEventHandler? once = null;
            once = (_, _) =>
            {
                Loaded -= once;
                OnPageNavigatedTo(e, expectedPhase);
            };
            Loaded += once;
            return;
        }

        AttachWindowEscHandler();

        // Removing before adding keeps repeated navigations from stacking duplicate handlers.
        PhaseHost.LessonImagesReady -= OnLessonImagesReady;
        PhaseHost.StatusTextChanged -= OnStatusTextChanged;
        PhaseHost.SyllabusRequested -= OnSyllabusRequested;
        PhaseHost.LessonImagesReady += OnLessonImagesReady;
        PhaseHost.StatusTextChanged += OnStatusTextChanged;
        PhaseHost.SyllabusRequested += OnSyllabusRequested;

        // For a known session, applies its speech language, starts a TTS prewarm without awaiting
        // it and shows the language name. For an unknown session, the label is cleared.
        var session = StudySessionStore.Get(_studyNav.SessionId);
        if (session is not null)
        {
            var speechName = StudySessionLanguages.SpeechLanguageName(session);
            var speechTag = SpeechLanguages.TagForName(speechName);
            AppServices.Speech.ApplySpeechLanguage(speechTag);
            _ = EdgeTtsSpeech.PrewarmAsync(speechTag);
            StudyLeftChrome.SetLanguageLabel(speechName);
        }
        else
            StudyLeftChrome.SetLanguageLabel(null);

        // Starts with no images. LessonImagesReady fills them in later.
        StudyLeftChrome.SetLessonImages([]);
        UpdateTopBarTitle();

        // Unity image-only, no chat panel.
        AppServices.Chat.LandscapeReferenceImages = true;
        AppServices.Chat.LandscapeImagesEnabled = true;
        AppServices.Chat.LandscapeChatPanelEnabled = false;
        UnityAvatarBridge.LandscapeFramingEnabled = false;
        UnityAvatarBridge.LockTalkChromeInput = true;
        // Warm path: a previous page left Unity running and asked to skip shutdown. The session is
        // marked ready at once with no overlay, and PhaseHost is attached. The talk phase also
        // gets click-through, focus, the guard and layout retries, while other phases only release
        // the mouse capture.
        if (StudyUnitySessionState.SkipUnityShutdown && AppServices.Unity.IsRunning)
        {
            StudyUnitySessionState.Clear();
            _sessionStarted = true;
            _freezeUnityHost = expectedPhase != StudyLessonPhase.Talk;
            _talkSessionGen = StudyUnityTalkReadiness.BeginSession();
            AppServices.Chat.TalkWithAiMode = true;
            StudyUnityTalkReadiness.MarkReady(_talkSessionGen);
            var warmLoad = StudyLessonPrefetch.StartIfNeeded(_shell, _studyNav);
            PhaseHost.Attach(_studyNav, _expectedPhase, warmLoad);
            if (!_freezeUnityHost)
            {
                EnsureStudyChromeClickThrough();
                FocusSessionChrome();
                StartChromeInputGuard();
                _ = EnsureChromeInputAfterLayoutAsync();
            }
            else
                AppServices.Unity.ReleaseMouseCaptureOnly();

            StartMicWatcher();
            _ = UnityAvatarBridge.BurstReleaseMouseCaptureAsync(24, 200);
            LoadingLayer.Hide();
            LoadingLayer.IsHitTestVisible = false;
            return;
        }

        // Cold path: clears the carried-over state, opens a new readiness generation and shows the
        // overlay. If the control is already loaded, the session starts now, and a later Loaded
        // finds `_sessionStarted` already set.
        StudyUnitySessionState.Clear();
        _talkSessionGen = StudyUnityTalkReadiness.BeginSession();
        _sessionStarted = false;
        ShowLoadingOverlay();
        Loaded -= OnFirstLoadedForSession;
        Loaded += OnFirstLoadedForSession;
        if (IsLoaded)
            _ = StartSessionAsync();
    }

    /// <summary>Switch learn phase without shutting down Unity or disposing the host.</summary>
    public bool TrySwitchPhaseInPlace(StudyLessonNav nav)
    {
        // Returns false only when no session has started and Unity is not running. The caller then
        // has to navigate normally.
        if (!_sessionStarted && !AppServices.Unity.IsRunning)
            return false;

        _studyNav = nav;
        _expectedPhase = nav.Phase;
        _sessionStarted = true;
        UnityAvatarBridge.LockTalkChromeInput = true;
        AppServices.Chat.TalkWithAiMode = true;
        // Silences the previous phase's assistant audio before the new phase is attached.
        AppServices.Speech.StopAssistantPlaybackQuiet();

        _freezeUnityHost = nav.Phase != StudyLessonPhase.Talk;
        if (_freezeUnityHost)
            AppServices.Unity.ReleaseMouseCaptureOnly();
        else
            EnsureStudyChromeClickThrough();

        var warmLoad = StudyLessonPrefetch.StartIfNeeded(_shell, nav);
        // Detach comes before Attach so that the previous phase's state is released first.
        PhaseHost.Detach();
        PhaseHost.Attach(nav, nav.Phase, warmLoad);
        if (!_freezeUnityHost)
        {
            EnsureStudyChromeClickThrough();
            FocusSessionChrome();
        }
        StartMicWatcher();
        // The guard runs only in the talk phase. Other phases leave Unity's capture alone.
        if (_freezeUnityHost)
            StopChromeInputGuard();
        else
            StartChromeInputGuard();

        LoadingLayer.Hide();
        LoadingLayer.IsHitTestVisible = false;
        return true;
    }

    /// <summary>
    /// Does nothing when frozen. Otherwise it locks chrome input, applies safe input, re-fits
    /// bounds and framing, and finally releases Unity's mouse capture.
    /// </summary>
    private void EnsureStudyChromeClickThrough()
    {
        if (_freezeUnityHost)
            return;
        UnityAvatarBridge.LockTalkChromeInput = true;
        AppServices.Unity.SetStudyChromeSafeInput();
        UpdateUnityBounds();
        ApplyStudyAvatarFraming();
        AppServices.Unity.ReleaseMouseCaptureOnly();
    }

    public void OnPageNavigatedFrom(NavigationEventArgs e)
    {
        // The generation is bumped first so that any StartSessionAsync still in flight drops out
        // at its next check.
        _loadingSession++;
        StopChromeInputGuard();
        DetachWindowEscHandler();
        StudyUnityTalkReadiness.Cancel(_talkSessionGen);
        _rightCtrlMicWatcher?.Dispose();
        _rightCtrlMicWatcher = null;
        PhaseHost.Detach();
        PhaseHost.LessonImagesReady -= OnLessonImagesReady;
        PhaseHost.StatusTextChanged -= OnStatusTextChanged;
        PhaseHost.SyllabusRequested -= OnSyllabusRequested;
        StudyLeftChrome.HideSyllabusPicker();
        AppServices.Unity.ReleaseHostInputCapture();
        // When shutdown is skipped, Unity and the shared flags stay set for the next page, whose
        // warm path consumes the state. Only playback stops.
        if (StudyUnitySessionState.SkipUnityShutdown)
        {
            _ = AppServices.Speech.StopAssistantPlaybackAsync();
            UnityAvatarBridge.PreferTalkChromeInput();
            return;
        }

        // Full teardown: restores the landscape defaults, re-enables Unity input, resets the
        // bridge, hides Unity and ends the talk session.
        UnityAvatarBridge.LockTalkChromeInput = false;
        AppServices.Unity.SetUnityInputEnabled(true);
        UnityAvatarBridge.LandscapeFramingEnabled = true;
        AppServices.Chat.LandscapeReferenceImages = false;
        UnityAvatarBridge.Reset();
        AppServices.Unity.SetUnityWindowVisible(false);
        AppServices.Chat.TalkWithAiMode = false;
        _ = AppServices.Speech.EndTalkSessionAsync();
    }

    private void StartChromeInputGuard()
    {
        // Cancels any previous loop first, so at most one guard loop is tied to `_chromeGuardCts`.
        StopChromeInputGuard();
        _chromeGuardCts = new CancellationTokenSource();
        _ = RunChromeInputGuardAsync(_chromeGuardCts.Token);
    }

    private void StopChromeInputGuard()
    {
        try
        {
            // Exceptions from Cancel are swallowed, so stopping twice or after a failure never
            // throws.
            _chromeGuardCts?.Cancel();
        }
        catch
        {
            /* ignored */
        }

        _chromeGuardCts?.Dispose();
        _chromeGuardCts = null;
    }

    /// <summary>Periodically releases Unity's mouse capture while the host is not frozen.</summary>
    private async Task RunChromeInputGuardAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // After ConfigureAwait(false) the loop is not resumed on the UI thread.
                // Cancellation during the delay throws and ends the loop.
                await Task.Delay(500, ct).ConfigureAwait(false);
                // The flag is read on every tick, so switching phases pauses or resumes the
                // releases without restarting the loop.
                if (_freezeUnityHost)
                    continue;
                AppServices.Unity.ReleaseMouseCaptureOnly();
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task EnsureChromeInputAfterLayoutAsync()
    {
        // Retries click-through up to 10 times at 50 ms intervals (about 0.5 s) while layout
        // settles. The state is checked before dispatching and again on the UI thread.
        for (var i = 0; i < 10; i++)
        {
            await Task.Delay(50);
            if (!_sessionStarted || _freezeUnityHost)
                return;
            await DispatcherQueue.EnqueueAsync(() =>
            {
                if (!_sessionStarted || _freezeUnityHost)
                    return;
                EnsureStudyChromeClickThrough();
                LoadingLayer.IsHitTestVisible = false;
            });
        }
    }

    private void OnLessonImagesReady(IReadOnlyList<string> urls)
    {
        // A null list becomes empty. New images can resize the host, so its bounds are refreshed.
        StudyLeftChrome.SetLessonImages(urls ?? []);
        if (!_freezeUnityHost)
            UpdateUnityBounds();
    }

    private void UpdateTopBarTitle()
    {
    }

    private void PhaseHost_RequestHome(object? sender, EventArgs e) => ExitToHome();

    /// <summary>
    /// Async void, because it is an event path. Unity is parked only after the talk session has
    /// ended, and navigation home comes last.
    /// </summary>
    private async void ExitToHome()
    {
        StopChromeInputGuard();
        UnityAvatarBridge.LockTalkChromeInput = false;
        await AppServices.Speech.EndTalkSessionAsync();
        AppServices.Unity.ParkHidden();
        AppServices.Chat.TalkWithAiMode = false;
        UnityAvatarBridge.LandscapeFramingEnabled = true;
        _shell.GoHome();
    }

    private void OnSyllabusRequested()
    {
        // Nothing happens without a current session. A picker result carrying neither
        // certification nor a topic index is ignored.
        if (PhaseHost.CurrentSession is not { } session)
            return;

        StudyLeftChrome.ShowSyllabusPicker(session, result =>
        {
            if (result.OpenCertification)
            {
                _shell.GoStudyCompleted(session.Id);
                return;
            }

            if (result.TopicIndex is { } idx)
                PhaseHost.NavigateToPoint(idx);
        });
    }

    private void OnStatusTextChanged(string text) => StudyLeftChrome.SetInstruction(text, bold: false);

    /// <summary>
    /// One-shot. It removes itself before starting the session.
    /// </summary>
    private void OnFirstLoadedForSession(object sender, RoutedEventArgs e)
    {
        Loaded -= OnFirstLoadedForSession;
        _ = StartSessionAsync();
    }

    private void ShowLoadingOverlay()
    {
        _loadingShownAt = DateTimeOffset.UtcNow;
        // Hides the native Unity window so it does not show while the overlay is up.
        AppServices.Unity.SetUnityWindowVisible(false);
        LoadingLayer.IsHitTestVisible = true;
        LoadingLayer.Show();
    }

    private void ApplyStudyAvatarFraming()
    {
        UnityAvatarBridge.SetWindowsEmbedPortrait(false);
    }

    /// <summary>
    /// Runs at most once per navigation because of `_sessionStarted`. The session is checked after
    /// each await, so leaving mid-load stops further steps.
    /// </summary>
    private async Task StartSessionAsync()
    {
        if (_sessionStarted || _studyNav is null)
            return;

        _sessionStarted = true;
        var session = ++_loadingSession;
        var sessionStartedAt = DateTimeOffset.UtcNow;
        _loadingShownAt = sessionStartedAt;

        // Starts lesson prefetch early so that content loads while Unity launches. The result is
        // handed to PhaseHost.Attach later.
        var prefetch = StudyLessonPrefetch.StartIfNeeded(_shell, _studyNav);
        _ = RunLoadingWatchdogAsync(session);

        try
        {
            AppServices.Chat.TalkWithAiMode = true;
            await WaitForHostLayoutAsync(session);
            if (!IsActiveLoadingSession(session))
                return;

            await DispatcherQueue.EnqueueAsync(() =>
            {
                UpdateUnityBounds();
                AppServices.Unity.SetUnityWindowVisible(false);
            });

            // If no player is installed, the method shows the target folder in an error dialog and
            // returns home.
            if (!AppServices.Unity.IsPlayerInstalled)
            {
                await ShowErrorAndExit(
                    session,
                    "Unity player not found.\n\nCopy your Windows Standalone build to:\n" +
                    AppServices.Unity.PlayerDirectory);
                return;
            }

            await AppServices.Unity.LaunchTalkModeAsync("actraa");
            if (!IsActiveLoadingSession(session))
                return;

            ApplyStudyAvatarFraming();
            await DispatcherQueue.EnqueueAsync(() =>
            {
                UpdateUnityBounds();
                AppServices.Unity.SetUnityWindowVisible(false);
            });
            // Waits until the avatar is ready or the AvatarReadyMaxWait cap is reached. The start
            // time is passed along with the cap.
            await AppServices.Unity.WaitForAvatarReadyAsync(sessionStartedAt, AvatarReadyMaxWait);
            if (!IsActiveLoadingSession(session))
                return;

            await DismissLoadingOverlayAsync(session, fast: true);
            await NudgeUnityPresentationAsync(session);
            if (!IsActiveLoadingSession(session))
                return;
            // Readiness is marked and PhaseHost attached only after the overlay is dismissed and
            // the presentation nudged.
            StudyUnityTalkReadiness.MarkReady(_talkSessionGen);
            if (_studyNav is not null)
                PhaseHost.Attach(_studyNav, _expectedPhase, prefetch);
            StartMicWatcher();
            StartChromeInputGuard();
            _ = UnityAvatarBridge.BurstReleaseMouseCaptureAsync(24, 200);
        }
        catch (Exception ex)
        {
            // Exceptions from a stale session are dropped, because the user has already left.
            if (IsActiveLoadingSession(session))
                await ShowErrorAndExit(session, ex.Message);
        }
    }

    private void StartMicWatcher()
    {
        // Created once and reused until OnPageNavigatedFrom disposes it. It calls
        // PhaseHost.ToggleMicAsync only while a session has started and the overlay is hidden.
        _rightCtrlMicWatcher ??= new RightCtrlMicToggleWatcher(
            DispatcherQueue,
            () => _sessionStarted && LoadingLayer.Visibility != Visibility.Visible,
            () => PhaseHost.ToggleMicAsync());
        _rightCtrlMicWatcher.Start();
    }

    private void FocusSessionChrome()
    {
        try
        {
            // Focus failures are swallowed, so a missing primary control never breaks session
            // setup.
            PhaseHost.FocusPrimaryControl();
        }
        catch
        {
            /* ignored */
        }
    }

    private bool IsActiveLoadingSession(int session) => session == _loadingSession;

    private async Task WaitForHostLayoutAsync(int session)
    {
        // Polls up to 80 times at 50 ms intervals (about 4 s) for a non-zero host size. On timeout
        // it simply returns and later steps run anyway.
        for (var i = 0; i < 80; i++)
        {
            if (!IsActiveLoadingSession(session))
                return;
            if (UnityHostLandscape.ActualWidth >= 1 && UnityHostLandscape.ActualHeight >= 1)
                return;
            await Task.Delay(50);
        }
    }

    private async Task RunLoadingWatchdogAsync(int session)
    {
        // Hard fallback only, for an overlay still shown after the maximum loading time.
        await Task.Delay(MaxLoadingDuration);
        // Returns when the session is stale or the overlay is already gone, so it acts only on a
        // stuck overlay.
        if (!IsActiveLoadingSession(session))
            return;
        if (LoadingLayer.Visibility != Visibility.Visible)
            return;

        await DismissLoadingOverlayAsync(session, fast: true);
    }

    private async Task DismissLoadingOverlayAsync(int session, bool fast = false)
    {
        if (!IsActiveLoadingSession(session))
            return;

        // Visibility is read on the UI thread, so an overlay already hidden by the watchdog or
        // another caller is not dismissed twice.
        var alreadyDismissed = false;
        await DispatcherQueue.EnqueueAsync(() =>
        {
            alreadyDismissed = LoadingLayer.Visibility != Visibility.Visible;
        });
        if (alreadyDismissed)
            return;

        if (!fast)
        {
            // For example, with the overlay shown at t=0 and a non-fast dismissal at 120 ms, this
            // waits 180 ms more.
            var elapsed = DateTimeOffset.UtcNow - _loadingShownAt;
            if (elapsed < MinLoadingDuration)
                await Task.Delay(MinLoadingDuration - elapsed);
        }

        if (!IsActiveLoadingSession(session))
            return;

        await DispatcherQueue.EnqueueAsync(() =>
        {
            // Checked again on the UI thread, because the session may have changed during the
            // delay.
            if (!IsActiveLoadingSession(session))
                return;
            LoadingLayer.Hide();
            LoadingLayer.IsHitTestVisible = false;
            UpdateUnityBounds();
            AppServices.Unity.PresentUnity();
            ApplyStudyAvatarFraming();
            UnityAvatarBridge.PreferTalkChromeInput();
            FocusSessionChrome();
        });
    }

    private async Task NudgeUnityPresentationAsync(int session)
    {
        if (!IsActiveLoadingSession(session))
            return;

        // A short delay followed by a second bounds, present and framing pass after the overlay
        // goes away.
        await Task.Delay(50);
        await DispatcherQueue.EnqueueAsync(() =>
        {
            if (!IsActiveLoadingSession(session))
                return;
            UpdateUnityBounds();
            AppServices.Unity.PresentUnity();
            ApplyStudyAvatarFraming();
        });
    }

    private async Task ShowErrorAndExit(int session, string message)
    {
        await DispatcherQueue.EnqueueAsync(() =>
        {
            // The overlay is hidden and Unity presented only if the session is still current.
            if (!IsActiveLoadingSession(session))
                return;
            LoadingLayer.Hide();
            AppServices.Unity.PresentUnity();
        });

        await DispatcherQueue.EnqueueAsync(async () =>
        {
            var dlg = new ContentDialog
            {
                Title = "Courses — Talk with AI",
                Content = message,
                PrimaryButtonText = "Home",
                XamlRoot = XamlRoot,
            };
            // After the user closes the dialog, Unity is parked and the app returns home.
            await dlg.ShowAsync();
            AppServices.Unity.ParkHidden();
            _shell.GoHome();
        });
    }

    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Frozen phases ignore resizes. After loading, a resize re-runs full click-through and
        // bounds. During loading it only keeps Unity hidden.
        if (_freezeUnityHost)
            return;
        if (_sessionStarted && LoadingLayer.Visibility is not Visibility.Visible)
            EnsureStudyChromeClickThrough();
        else if (_sessionStarted)
            AppServices.Unity.SetUnityWindowVisible(false);
    }

    private void UpdateUnityBounds()
    {
        if (_freezeUnityHost)
            return;
        if (App.MainWindowInstance is not MainWindow shell)
            return;

        var host = UnityHostLandscape;
        // Zero-sized layout is skipped, so Unity never gets a degenerate rectangle.
        if (host.ActualWidth < 1 || host.ActualHeight < 1)
            return;

        Windows.Foundation.Point origin;
        try
        {
            // Transforming to the window root throws when the element is not in a live tree. In
            // that case the bounds stay unchanged.
            origin = host.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
        }
        catch
        {
            return;
        }

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(shell);
        var rasterScale = UnityHostLandscape.XamlRoot?.RasterizationScale ?? 1.0;
        // Physical-pixel rectangle clamped to at least 1×1 with a non-negative origin. For
        // example, a host at (200, 80) DIP sized 800×600 at scale 1.25 gives left 250, top 100,
        // width 1000 and height 750.
        var width = Math.Max(1, (int)(host.ActualWidth * rasterScale));
        var height = Math.Max(1, (int)(host.ActualHeight * rasterScale));
        var left = Math.Max(0, (int)(origin.X * rasterScale));
        var top = Math.Max(0, (int)(origin.Y * rasterScale));
        AppServices.Unity.SetHostBounds(hwnd, left, top, width, height);
        UnityAvatarBridge.SetWindowsEmbedPortrait(false);
    }
}
