/*
 * Hosts an embedded Unity avatar window inside a WinUI page for a voice/chat talk session, either
 * in free-talk mode (ChatOverlay) or tool mode (ToolChat), chosen from the navigation parameter.
 * OnNavigatedTo sets chat flags, input hooks and a right-Ctrl mic watcher and shows a loading
 * overlay. StartSessionAsync then waits for layout, launches the Unity player, waits for the
 * avatar, dismisses the overlay and starts the conversation. The _loadingSession counter works as
 * a cancellation token: each async step captures it and stops once OnNavigatedFrom increments it.
 * UpdateUnityBounds keeps the Unity window over UnityHost in physical pixels, and the finish
 * methods end speech, park Unity and route onward.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class UnityTalkPage : Page
{
    /// <summary>
    /// Minimum time the overlay stays up, measured from _loadingShownAt; DismissLoadingOverlayAsync
    /// only waits it out when called with fast set to false.
    /// </summary>
    private static readonly TimeSpan MinLoadingDuration = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Delay before RunLoadingWatchdogAsync force-dismisses a still-visible overlay. Its timer
    /// starts before Unity launches, so a slow launch plus the full 20 s avatar wait can let the
    /// watchdog fire first.
    /// </summary>
    private static readonly TimeSpan MaxLoadingDuration = TimeSpan.FromSeconds(22);
    /// <summary>
    /// Upper bound handed to WaitForAvatarReadyAsync together with the session start time.
    /// </summary>
    private static readonly TimeSpan AvatarReadyMaxWait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Share of the chrome card height below its 40-unit label given to the reference image panel,
    /// with a 180-unit floor.
    /// </summary>
    private const double ImageBoxHeightFraction = 0.72;

    /// <summary>
    /// Set once by a cast in the constructor; every later use dereferences it with the
    /// null-forgiving operator.
    /// </summary>
    private readonly MainWindow? _shell;
    /// <summary>
    /// Ensures StartSessionAsync runs only once per navigation. It is reset in OnNavigatedTo and
    /// also gates the mic watcher and the present logic in RootGrid_SizeChanged.
    /// </summary>
    private bool _sessionStarted;
    /// <summary>
    /// Generation counter for the loading sequence. StartSessionAsync increments it and
    /// OnNavigatedFrom bumps it, so any awaited step holding an older value returns early.
    /// </summary>
    private int _loadingSession;
    /// <summary>
    /// Start time of the current overlay display, used for the minimum-duration check.
    /// </summary>
    private DateTimeOffset _loadingShownAt = DateTimeOffset.UtcNow;
    private int _pageSession;
    /// <summary>
    /// Guards keep attach and detach of the chrome hooks idempotent, so repeated navigations never
    /// double-subscribe.
    /// </summary>
    private bool _chromeHooksAttached;
    private bool _windowEscAttached;
    private bool _isToolMode;
    /// <summary>
    /// Tool routing data from the navigation parameter; the finish methods branch on its
    /// ToolRouteId.
    /// </summary>
    private ToolUnityNav? _toolNav;
    private RightCtrlMicToggleWatcher? _rightCtrlMicWatcher;

    public UnityTalkPage()
    {
        // Handlers wired here live for the page's lifetime, unlike the per-navigation hooks
        // attached in OnNavigatedTo.
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance;
        VoiceBar.UseCompactChrome = true;
        ChatOverlay.IsWindowsFixedLayout = true;
        // Home and back requests go through RunFinishAsync, so an exception shows the error dialog
        // or falls back to GoHome.
        ChatOverlay.RequestHome += (_, _) => RunFinishAsync(FinishToolSessionAsync);
        ToolChat.RequestHome += (_, _) => RunFinishAsync(FinishToolSessionAsync);
        ToolChat.RequestBack += (_, _) => RunFinishAsync(FinishToolSessionBackAsync);
        ToolChat.RequestDebateSummary += (_, chatId) => FinishDebateWithSummaryAsync(chatId);

        Loaded += (_, _) =>
        {
            // Raises the loading layer above its sibling elements so it covers the chrome while
            // Unity boots.
            Canvas.SetZIndex(LoadingLayer, 10000);
            UpdateUnityBounds();
        };
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Mode fields are reset before reading the parameter, so a navigation without a
        // UnityTalkNavigation falls back to free-talk mode with no tool data.
        _pageSession++;
        _isToolMode = false;
        _toolNav = null;
        if (e.Parameter is UnityTalkNavigation nav)
        {
            _isToolMode = nav.IsToolMode;
            _toolNav = nav.ToolNav;
        }
        _sessionStarted = false;
        // The speech coordinator session is begun only in free-talk mode, but
        // MarkReadyAndSpeakAsync is still awaited in both modes later.
        if (!_isToolMode)
            UnityTalkSpeechCoordinator.BeginSession();
        ChatOverlay.Visibility = _isToolMode ? Visibility.Collapsed : Visibility.Visible;
        ToolChat.Visibility = _isToolMode ? Visibility.Visible : Visibility.Collapsed;
        if (_isToolMode && _toolNav != null)
        {
            // The tool chat control gets its routing data before VoiceBar attaches to it below.
            ToolChat.Attach(_toolNav);
        }
        // Landscape image and panel flags are set here and set again in StartSessionAsync;
        // OnNavigatedFrom restores the reference-image and framing flags.
        AppServices.Chat.LandscapeReferenceImages = true;
        AppServices.Chat.LandscapeImagesEnabled = true;
        AppServices.Chat.LandscapeChatPanelEnabled = !_isToolMode;
        // Disabled for the whole talk page and set back to true in OnNavigatedFrom.
        UnityAvatarBridge.LandscapeFramingEnabled = false;
        AppServices.Chat.StateChanged += OnChatStateChanged;
        if (_isToolMode)
            VoiceBar.Attach(ToolChat);
        else
            VoiceBar.Attach(ChatOverlay);
        VoiceBar.PlacementHost = LeftColumnHost;
        // The watcher receives the dispatcher, a predicate that allows toggling only after the
        // session has started and the overlay is hidden, and a toggle action aimed at whichever
        // chat control is active.
        _rightCtrlMicWatcher = new RightCtrlMicToggleWatcher(
            DispatcherQueue,
            () => _sessionStarted && LoadingLayer.Visibility != Visibility.Visible,
            () => _isToolMode ? ToolChat.ToggleMicPublicAsync() : ChatOverlay.ToggleMicPublicAsync());
        _rightCtrlMicWatcher.Start();
        AttachWindowEscHandler();
        AttachChromeInputHooks();
        UpdateReferenceImages();

        // Also hides the Unity window explicitly so nothing shows through before the overlay
        // appears.
        UpdateUnityBounds(); // seed bounds before Unity starts (hidden behind loading)
        AppServices.Unity.SetUnityWindowVisible(false);
        ShowLoadingOverlay();

        // WinUI can ignore another OnNavigatedTo after StartSessionAsync returns;
        // always retry on Loaded so a full launch/dismiss sequence runs again.
        Loaded -= OnFirstLoadedForSession;
        // Removing first keeps exactly one subscription even if the page is navigated to again
        // before it loads.
        Loaded += OnFirstLoadedForSession;

        // Loaded won't fire for a page that is already loaded, so the session starts here. If the
        // pending Loaded handler runs later anyway, _sessionStarted turns it into a no-op.
        if (IsLoaded)
            _ = StartSessionAsync();
    }

    private void OnFirstLoadedForSession(object sender, RoutedEventArgs e)
    {
        // One-shot handler: it unsubscribes itself so later Loaded events don't restart the
        // session.
        Loaded -= OnFirstLoadedForSession;
        _ = StartSessionAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Invalidates every in-flight StartSessionAsync step, the watchdog and queued dismiss work
        // before any teardown begins.
        _loadingSession++;
        _pageSession++;
        DetachWindowEscHandler();
        DetachChromeInputHooks();
        // Hide is wrapped because the overlay may already be gone; teardown must continue
        // regardless.
        try { LoadingLayer.Hide(); } catch { }
        AppServices.Unity.ReleaseHostInputCapture();
        // Hands input back and releases capture so the Unity window doesn't keep the mouse after
        // leaving the page.
        AppServices.Unity.SetUnityInputEnabled(true);
        UnityTalkSpeechCoordinator.Cancel();
        try { UnityAvatarBridge.PreferTalkChromeInput(); } catch { }
        _ = UnityAvatarBridge.BurstReleaseMouseCaptureAsync();
        _rightCtrlMicWatcher?.Dispose();
        _rightCtrlMicWatcher = null;
        AppServices.Chat.StateChanged -= OnChatStateChanged;
        UnityAvatarBridge.LandscapeFramingEnabled = true;
        AppServices.Chat.LandscapeReferenceImages = false;
        // Clears images so a later talk session doesn't briefly show stale references.
        ReferenceImagePanel.Clear();
        UnityAvatarBridge.Reset();
        AppServices.Unity.SetUnityWindowVisible(false);
        AppServices.Chat.TalkWithAiMode = false;
        // Pending replies are cancelled before the speech session ends, so no late answer is
        // spoken after leaving.
        AppServices.Chat.CancelPendingReplies();
        _ = AppServices.Speech.EndTalkSessionAsync();
    }

    private void OnChatStateChanged()
    {
        // The work is queued onto the page's dispatcher because it touches UI elements; the thread
        // the event arrives on is not relied upon.
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateReferenceImages();
            if (_isToolMode)
                ToolChat.SyncChrome();
            else
                ChatOverlay.SyncChrome();
            // Chat state can change the chrome's size, so the Unity window position is refreshed
            // after syncing.
            UpdateUnityBounds();
        });
    }

    /// <summary>
    /// Shows or hides the reference image panel from the chat's URLs and sizes it against the left
    /// chrome card. It runs on chat changes, on navigation and on every resize.
    /// </summary>
    private void UpdateReferenceImages()
    {
        // Outside images have their own boxes — neutralise this in-Unity reference panel.
        if (!AppServices.Chat.LandscapeImagesEnabled)
        {
            ReferenceImagePanel.Clear();
            ReferenceImagePanel.Visibility = Visibility.Collapsed;
            return;
        }

        // The filtered list's count decides visibility; an empty result collapses the panel.
        var displayable = ChatMessageImages.FilterDisplayable(
            AppServices.Chat.ReferenceImageUrls,
            requireSpecificTopic: true);
        ReferenceImagePanel.SetImageUrls(displayable.ToList());
        var hasImages = displayable.Count > 0;
        ReferenceImagePanel.Visibility = hasImages ? Visibility.Visible : Visibility.Collapsed;
        if (!hasImages) return;

        // Image box ≈72% of the left chrome card below its label.
        if (FreeTalkLeftChrome.ActualHeight <= 1) return;

        const double labelHeight = 40;
        ReferenceImagePanel.Margin = new Thickness(0, labelHeight, 0, 0);
        var cardHeight = Math.Max(0, FreeTalkLeftChrome.ActualHeight - labelHeight);
        // Example: a card of 540 gives 500 after the label and 500 × 0.72 = 360; a card of 200
        // gives 160 × 0.72 = 115.2, which is raised to the 180 floor.
        ReferenceImagePanel.Height = Math.Max(180, cardHeight * ImageBoxHeightFraction);
    }

    private void ShowLoadingOverlay()
    {
        // Resets the timestamp the minimum-duration check measures from.
        _loadingShownAt = DateTimeOffset.UtcNow;
        AppServices.Unity.SetUnityWindowVisible(false);
        LoadingLayer.Show();
    }

    /// <summary>
    /// Portrait embed only in tool mode. UpdateUnityBounds always forces portrait off, so this must
    /// run after it to leave the correct framing.
    /// </summary>
    private void ApplyTalkFraming() =>
        UnityAvatarBridge.SetWindowsEmbedPortrait(_isToolMode);

    /// <summary>
    /// Drives the full startup: chat mode setup, layout wait, Unity launch, avatar-ready wait,
    /// overlay dismissal, focus, then the conversation greeting and speech. After each await it
    /// checks its captured session and stops if navigation has moved on.
    /// </summary>
    private async Task StartSessionAsync()
    {
        if (_sessionStarted) return;
        _sessionStarted = true;
        // The captured value identifies this run; every later check compares against it.
        var session = ++_loadingSession;
        var sessionStartedAt = DateTimeOffset.UtcNow;
        _loadingShownAt = sessionStartedAt;

        // Fire-and-forget; the watchdog checks the same session value after its delay.
        _ = RunLoadingWatchdogAsync(session);

        try
        {
            if (_isToolMode)
            {
                AppServices.Chat.TalkWithAiMode = true;
                AppServices.Chat.LandscapeReferenceImages = true;
                AppServices.Chat.LandscapeImagesEnabled = true;
                AppServices.Chat.LandscapeChatPanelEnabled = false;
            }
            else
            {
                var chat = AppServices.Chat;
                // A fresh talk chat is created when talk mode was off or a tool session is still
                // active, so free talk never continues a tool conversation.
                if (!chat.TalkWithAiMode || chat.HasActiveToolSession())
                    chat.NewTalkChat();
                chat.TalkWithAiMode = true;
                AppServices.Chat.LandscapeReferenceImages = true;
                AppServices.Chat.LandscapeImagesEnabled = true;
                AppServices.Chat.LandscapeChatPanelEnabled = true; // single transparent panel on the right
            }

            // Wait for layout BEFORE Unity boots + avatar init.
            await WaitForHostLayoutAsync(session);
            if (!IsActiveLoadingSession(session)) return;

            await DispatcherQueue.EnqueueAsync(() =>
            {
                // Bounds are pushed while the window stays hidden behind the overlay.
                UpdateUnityBounds();
                AppServices.Unity.SetUnityWindowVisible(false);
            });

            // Without a player build the session ends in an error dialog that sends the user home.
            if (!AppServices.Unity.IsPlayerInstalled)
            {
                await ShowErrorAndExit(session, "Unity player not found.\n\nCopy your Windows Standalone build to:\n" +
                    AppServices.Unity.PlayerDirectory);
                return;
            }

            // Launches the player in talk mode with this fixed argument.
            await AppServices.Unity.LaunchTalkModeAsync("actraa");
            if (!IsActiveLoadingSession(session)) return;

            // Framing is applied right after launch, then bounds are re-pushed with the window
            // still hidden.
            ApplyTalkFraming();
            await DispatcherQueue.EnqueueAsync(() =>
            {
                UpdateUnityBounds();
                AppServices.Unity.SetUnityWindowVisible(false);
            });

            // Wait for Unity to report the avatar ready BEFORE hiding the loading overlay.
            await AppServices.Unity.WaitForAvatarReadyAsync(sessionStartedAt, AvatarReadyMaxWait);
            if (!IsActiveLoadingSession(session)) return;

            // Fast mode skips the minimum-duration wait, since the avatar wait already took time.
            await DismissLoadingOverlayAsync(session, fast: true);
            await NudgeUnityPresentationAsync(session);
            if (!IsActiveLoadingSession(session)) return;
            // Input goes back to the chrome after the reveal, so typing and the mic work before
            // the user clicks Unity.
            UnityAvatarBridge.PreferTalkChromeInput();
            FocusTalkChrome();
            _ = UnityAvatarBridge.BurstReleaseMouseCaptureAsync();

            // Conversation greeting + avatar speech start only after everything is ready.
            if (_isToolMode)
                await ToolChat.EnsureConversationStartedAsync();
            else
                await ChatOverlay.EnsureConversationStartedAsync();

            // Runs after the greeting is ensured, so the avatar speaks only once the conversation
            // exists.
            await UnityTalkSpeechCoordinator.MarkReadyAndSpeakAsync();

            if (_isToolMode)
                await UnityTalkSpeechCoordinator.RetryPendingSpeechAsync(maxAttempts: 6, delayMs: 450);
        }
        catch (Exception ex)
        {
            // Errors from a superseded session are dropped silently; only the current one shows a
            // dialog.
            if (IsActiveLoadingSession(session))
                await ShowErrorAndExit(session, ApiErrorMessages.FromException(ex));
        }
        finally
        {
            // Safety net: if this session is still current and the overlay is still showing (for
            // example after an error path), it is dismissed and input handed back to the chrome.
            // Its failures are swallowed.
            if (IsActiveLoadingSession(session) && LoadingLayer.Visibility == Visibility.Visible)
            {
                try
                {
                    await DismissLoadingOverlayAsync(session, fast: true);
                    UnityAvatarBridge.PreferTalkChromeInput();
                    _ = UnityAvatarBridge.BurstReleaseMouseCaptureAsync();
                    FocusTalkChrome();
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Pointer entry or presses on any chrome column route input to WinUI; presses on UnityHost
    /// route it to the avatar. Esc on the root grid returns focus to the chrome.
    /// </summary>
    private void AttachChromeInputHooks()
    {
        if (_chromeHooksAttached)
            return;
        _chromeHooksAttached = true;

        LeftColumnHost.PointerEntered += OnChromePointerEntered;
        RightColumnHost.PointerEntered += OnChromePointerEntered;
        FreeTalkLeftChrome.PointerEntered += OnChromePointerEntered;

        LeftColumnHost.PointerPressed += OnChromePointerPressed;
        RightColumnHost.PointerPressed += OnChromePointerPressed;
        FreeTalkLeftChrome.PointerPressed += OnChromePointerPressed;

        // Only presses, not hover, give input to Unity, so passing the pointer over the avatar
        // doesn't steal keyboard input.
        UnityHost.PointerPressed += OnUnityHostPointerPressed;
        RootGrid.PreviewKeyDown += OnHostKeyDown;
    }

    private void DetachChromeInputHooks()
    {
        if (!_chromeHooksAttached)
            return;
        _chromeHooksAttached = false;

        LeftColumnHost.PointerEntered -= OnChromePointerEntered;
        RightColumnHost.PointerEntered -= OnChromePointerEntered;
        FreeTalkLeftChrome.PointerEntered -= OnChromePointerEntered;

        LeftColumnHost.PointerPressed -= OnChromePointerPressed;
        RightColumnHost.PointerPressed -= OnChromePointerPressed;
        FreeTalkLeftChrome.PointerPressed -= OnChromePointerPressed;

        UnityHost.PointerPressed -= OnUnityHostPointerPressed;
        RootGrid.PreviewKeyDown -= OnHostKeyDown;
    }

    /// <summary>
    /// Esc is also caught on the window's root frame, which sees keys even when focus is outside
    /// RootGrid.
    /// </summary>
    private void AttachWindowEscHandler()
    {
        if (_windowEscAttached)
            return;
        _windowEscAttached = true;
        _shell!.RootFrame.PreviewKeyDown += OnWindowPreviewKeyDown;
    }

    private void DetachWindowEscHandler()
    {
        if (!_windowEscAttached)
            return;
        _windowEscAttached = false;
        _shell!.RootFrame.PreviewKeyDown -= OnWindowPreviewKeyDown;
    }

    private void OnChromePointerEntered(object sender, PointerRoutedEventArgs e) =>
        ActivateTalkChromeInput();

    private void OnChromePointerPressed(object sender, PointerRoutedEventArgs e) =>
        ActivateTalkChromeInput();

    private void OnUnityHostPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Left column is all WinUI chrome; the middle Unity host is the 3D window.
        var pt = e.GetCurrentPoint(UnityHost).Position;
        var scale = UnityHost.XamlRoot?.RasterizationScale ?? 1.0;
        UnityAvatarBridge.PreferUnityAvatarInput(
            (int)(pt.X * scale),
            (int)(pt.Y * scale));
    }

    private static void ActivateTalkChromeInput() =>
        UnityAvatarBridge.PreferTalkChromeInput();

    /// <summary>
    /// Esc returns input and focus to the chrome; it is marked handled so it doesn't propagate
    /// further.
    /// </summary>
    private void OnHostKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Escape)
            return;
        ActivateTalkChromeInput();
        FocusTalkChrome();
        e.Handled = true;
    }

    private void OnWindowPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Escape)
            return;
        ActivateTalkChromeInput();
        FocusTalkChrome();
        e.Handled = true;
    }

    /// <summary>
    /// Focus failures are swallowed, since focusing is best-effort while controls may be unloaded.
    /// </summary>
    private void FocusTalkChrome()
    {
        try
        {
            if (_isToolMode)
                ToolChat.FocusPrimaryControl();
            else
                ChatOverlay.FocusPrimaryControl();
        }
        catch { }
    }

    /// <summary>
    /// True only for the newest loading generation; OnNavigatedFrom and each new StartSessionAsync
    /// make older values false.
    /// </summary>
    private bool IsActiveLoadingSession(int session) => session == _loadingSession;

    /// <summary>
    /// Polls every 50 ms for up to 80 tries, about 4 s, for UnityHost to get a nonzero size. On
    /// timeout it returns normally and startup continues without a laid-out host.
    /// </summary>
    private async Task WaitForHostLayoutAsync(int session)
    {
        for (var i = 0; i < 80; i++)
        {
            if (!IsActiveLoadingSession(session)) return;
            if (UnityHost.ActualWidth >= 1 && UnityHost.ActualHeight >= 1)
                return;
            await Task.Delay(50);
        }
    }

    /// <summary>Last-resort auto-dismiss of the loading overlay.</summary>
    private async Task RunLoadingWatchdogAsync(int session)
    {
        // The check below ensures a later navigation or an already-dismissed overlay makes this a
        // no-op.
        await Task.Delay(MaxLoadingDuration);
        if (!IsActiveLoadingSession(session))
            return;
        if (LoadingLayer.Visibility != Visibility.Visible)
            return;
        await DismissLoadingOverlayAsync(session, fast: true);
        await NudgeUnityPresentationAsync(session);
    }

    /// <summary>
    /// Hides the overlay for the given session, then positions, presents and frames Unity and syncs
    /// the chrome. It returns early if the session is stale or the overlay is already hidden, so
    /// the many callers can overlap safely.
    /// </summary>
    private async Task DismissLoadingOverlayAsync(int session, bool fast = false)
    {
        if (!IsActiveLoadingSession(session)) return;

        var alreadyDismissed = false;
        await DispatcherQueue.EnqueueAsync(() =>
        {
            // Visibility is read on the dispatcher, since this method can continue on a
            // thread-pool thread after Task.Delay.
            alreadyDismissed = LoadingLayer.Visibility != Visibility.Visible;
        });
        if (alreadyDismissed) return;

        if (!fast)
        {
            // Example: shown 120 ms ago gives a 180 ms wait to reach the 300 ms minimum.
            var elapsed = DateTimeOffset.UtcNow - _loadingShownAt;
            if (elapsed < MinLoadingDuration)
                await Task.Delay(MinLoadingDuration - elapsed);
        }

        if (!IsActiveLoadingSession(session)) return;

        await DispatcherQueue.EnqueueAsync(() =>
        {
            // Checked again inside the callback because the queued work may run after the page was
            // left.
            if (!IsActiveLoadingSession(session)) return;
            LoadingLayer.Hide();
            UpdateUnityBounds();
            AppServices.Unity.PresentUnity();
            // Runs after UpdateUnityBounds, which resets portrait framing, so tool mode ends in
            // portrait.
            ApplyTalkFraming();
            if (_isToolMode)
                ToolChat.SyncChrome();
            else
                ChatOverlay.SyncChrome();
        });
    }

    /// <summary>
    /// Re-applies bounds, presentation and framing once, 50 ms after dismissal, for the same
    /// session.
    /// </summary>
    private async Task NudgeUnityPresentationAsync(int session)
    {
        if (!IsActiveLoadingSession(session)) return;
        // Quick post-dismiss nudge; the embed watcher already keeps things flush
        // between frames, so anything heavier just delays the visible Unity reveal.
        await Task.Delay(50);
        await DispatcherQueue.EnqueueAsync(() =>
        {
            if (!IsActiveLoadingSession(session)) return;
            UpdateUnityBounds();
            AppServices.Unity.PresentUnity();
            ApplyTalkFraming();
            if (_isToolMode)
                ToolChat.SyncChrome();
            else
                ChatOverlay.SyncChrome();
        });
    }

    private async Task ShowErrorAndExit(int session, string message)
    {
        await DispatcherQueue.EnqueueAsync(() =>
        {
            // Only the current session hides the overlay; the dialog below is queued separately.
            if (!IsActiveLoadingSession(session)) return;
            LoadingLayer.Hide();
            AppServices.Unity.PresentUnity();
        });
        await DispatcherQueue.EnqueueAsync(async () =>
        {
            var dialog = new ContentDialog
            {
                Title = "Talk with AI",
                Content = message,
                PrimaryButtonText = "Home",
                XamlRoot = XamlRoot
            };
            await dialog.ShowAsync();
            // After the dialog closes, Unity is parked and the app returns home, whichever button
            // was used.
            AppServices.Unity.ParkHidden();
            _shell!.GoHome();
        });
    }

    /// <summary>
    /// On resize, images and bounds are recomputed. Unity is shown only once the session has
    /// started and the overlay is hidden; otherwise it is kept hidden so it doesn't float above the
    /// overlay.
    /// </summary>
    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateReferenceImages();
        UpdateUnityBounds();
        if (_sessionStarted && LoadingLayer.Visibility != Visibility.Visible)
        {
            AppServices.Unity.PresentUnity();
            ApplyTalkFraming();
        }
        else if (_sessionStarted)
        {
            AppServices.Unity.SetUnityWindowVisible(false);
        }
    }

    /// <summary>
    /// Converts UnityHost's window-relative DIP position and size into physical pixels and passes
    /// them with the main window handle to the Unity service. It exits without changes if the host
    /// is not laid out or not in the visual tree.
    /// </summary>
    private void UpdateUnityBounds()
    {
        if (App.MainWindowInstance is not MainWindow shell) return;
        if (UnityHost.ActualWidth < 1 || UnityHost.ActualHeight < 1) return;

        Windows.Foundation.Point offset;
        // TransformToVisual(null) gives the position relative to the window content; it can throw
        // while the element is being removed, in which case the update is skipped.
        try { offset = UnityHost.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0)); }
        catch { return; }

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(shell);
        var scale = UnityHost.XamlRoot?.RasterizationScale ?? 1.0;
        // Example: 800 × 450 DIP at scale 1.5 gives 1200 × 675 pixels; sizes are floored to at
        // least 1.
        var width = Math.Max(1, (int)(UnityHost.ActualWidth * scale));
        var height = Math.Max(1, (int)(UnityHost.ActualHeight * scale));

        if (_isToolMode)
        {
            var sessionX = Math.Max(0, (int)(offset.X * scale));
            var sessionY = Math.Max(0, (int)(offset.Y * scale));
            AppServices.Unity.SetHostBounds(hwnd, sessionX, sessionY, width, height);
            UnityAvatarBridge.SetWindowsEmbedPortrait(false);
            return;
        }

        // Negative offsets, e.g. during a layout animation, are clamped to 0 so the window never
        // starts outside the client area.
        var x = Math.Max(0, (int)(offset.X * scale));
        var y = Math.Max(0, (int)(offset.Y * scale));
        AppServices.Unity.SetHostBounds(hwnd, x, y, width, height);
        UnityAvatarBridge.SetWindowsEmbedPortrait(false);
    }

    /// <summary>
    /// Runs a finish routine and reports its failure with the error dialog under the current
    /// session. If showing the dialog fails too, it falls back to GoHome, swallowing any further
    /// error.
    /// </summary>
    private async Task RunFinishAsync(Func<Task> finish)
    {
        try { await finish(); }
        catch (Exception ex)
        {
            try { await ShowErrorAndExit(_loadingSession, ApiErrorMessages.FromException(ex)); }
            catch { try { _shell!.GoHome(); } catch { } }
        }
    }

    private async Task FinishDebateWithSummaryAsync(string chatId)
    {
        // Speech ends and Unity is parked before navigating; a blank chat id goes home instead of
        // to the summary.
        await AppServices.Speech.EndTalkSessionAsync();
        AppServices.Unity.ParkHidden();
        AppServices.Chat.CancelPendingReplies();
        AppServices.Chat.TalkWithAiMode = false;
        if (!string.IsNullOrWhiteSpace(chatId))
            _shell!.GoDebateSummary(new DebateSummaryNav { ChatId = chatId });
        else
            _shell!.GoHome();
    }

    /// <summary>
    /// Ends the session and picks a destination in fixed order: debate summary when rounds were
    /// scored, interview feedback when ready, StagePro analysis, an optional tool summary dialog,
    /// then home. In free-talk mode it goes straight home.
    /// </summary>
    private async Task FinishToolSessionAsync()
    {
        try { LoadingLayer.Hide(); } catch { }
        await AppServices.Speech.EndTalkSessionAsync();
        AppServices.Chat.CancelPendingReplies();
        AppServices.Chat.TalkWithAiMode = false;
        try { AppServices.Unity.ParkHidden(); } catch { }

        // StagePro / Debate Master — route to their summary pages after talk session ends.
        if (_isToolMode && _toolNav != null)
        {
            var chat = AppServices.Chat;

            if (string.Equals(_toolNav.ToolRouteId, "debate_master", StringComparison.OrdinalIgnoreCase))
            {
                // Only a debate with at least one scored round and a current chat id goes to the
                // summary; otherwise routing falls through to the checks below.
                int scoredRounds = DebateRoundTracker.ScoredRounds(chat.Messages);
                if (scoredRounds > 0 && chat.CurrentChatId != null)
                {
                    _shell!.GoDebateSummary(new DebateSummaryNav { ChatId = chat.CurrentChatId });
                    return;
                }
            }

            if (chat.InterviewFeedbackReady && chat.PendingInterviewFeedback is { } report)
            {
                // Feedback is cleared before navigating so the report is consumed once.
                chat.ClearInterviewFeedback();
                _shell!.GoInterviewFeedback(report);
                return;
            }

            if (string.Equals(_toolNav.ToolRouteId, "stagepro", StringComparison.OrdinalIgnoreCase))
            {
                // The loading layer doubles as a busy indicator during analysis. The finally
                // collapses it even when analysis throws, and the exception then reaches
                // RunFinishAsync.
                LoadingLayer.Visibility = Visibility.Visible;
                try
                {
                    var lastAssistant = chat.Messages.LastOrDefault(m =>
                        string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase));
                    var studentTurns = Helpers.StageProFeedbackHelper.CountMeaningfulUserTurns(chat.Messages);
                    var analysis = await Helpers.StageProFeedbackHelper.AnalyzeAsync(
                        chat.Messages,
                        chat.StageProScenario ?? "Viva",
                        chat.ToolSessionTopic ?? "",
                        chat.StageProAiRole ?? "Examiner",
                        chat.StageProDuration);
                    // The store receives "10 min" when no duration is set, while AnalyzeAsync
                    // receives the raw, possibly null, value.
                    Services.StageProSessionsStore.Save(
                        chat.StageProScenario ?? "Viva",
                        chat.ToolSessionTopic ?? "",
                        chat.StageProAiRole ?? "Examiner",
                        chat.StageProDuration ?? "10 min",
                        studentTurns,
                        lastAssistant?.Content ?? "");
                    _shell!.GoStageProSummary(new StageProSummaryNav
                    {
                        Scenario = chat.StageProScenario ?? "Viva",
                        Topic = chat.ToolSessionTopic ?? "",
                        AiRole = chat.StageProAiRole ?? "Examiner",
                        Duration = chat.StageProDuration ?? "10 min",
                        MessageCount = studentTurns,
                        Overall = analysis.Overall,
                        Strengths = analysis.Strengths,
                        Improvements = analysis.Improvements,
                        Tip = analysis.Tip,
                        ClarityStars = analysis.ClarityStars,
                        ConfidenceStars = analysis.ConfidenceStars,
                        ContentStars = analysis.ContentStars,
                    });
                }
                finally
                {
                    LoadingLayer.Visibility = Visibility.Collapsed;
                }
                return;
            }

            // Tool Talk summary modal.
            int userTurns = chat.Messages.Count(m =>
                string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase));
            // Example: a single user message skips the dialog; two or more show it for tools that
            // support summaries.
            if (ToolTalkSummaryHelper.SupportsSummary(_toolNav.ToolRouteId) && userTurns >= 2)
            {
                await ToolTalkSummaryDialog.ShowAsync(
                    XamlRoot,
                    chat.CurrentToolDisplayName ?? _toolNav.ToolRouteId,
                    chat.ToolSessionTopic,
                    chat.Messages.ToList());
            }
        }
        // Reached by every path that did not navigate to a summary or feedback page, including
        // after the summary dialog closes.
        _shell!.GoHome();
    }

    /// <summary>
    /// Same teardown as the home finish, but returns to the tool's own page for the listed route
    /// ids and otherwise goes back in the frame, falling home only when there is no back entry.
    /// </summary>
    private async Task FinishToolSessionBackAsync()
    {
        try { LoadingLayer.Hide(); } catch { }
        await AppServices.Speech.EndTalkSessionAsync();
        AppServices.Chat.CancelPendingReplies();
        AppServices.Chat.TalkWithAiMode = false;
        try { AppServices.Unity.ParkHidden(); } catch { }

        if (_isToolMode && _toolNav != null)
        {
            // Researcher → back to Researcher selection
            if (string.Equals(_toolNav.ToolRouteId, "researcher", StringComparison.OrdinalIgnoreCase))
            {
                _shell!.GoTool("researcher");
                return;
            }
            // Career Launch → Select role screen
            if (string.Equals(_toolNav.ToolRouteId, "career_launch", StringComparison.OrdinalIgnoreCase))
            {
                // Stale interview feedback is cleared so re-entering role selection starts fresh.
                AppServices.Chat.ClearInterviewFeedback();
                _shell!.GoCareerLaunch();
                return;
            }
            // Depression Control Buddy → back to its tool page
            if (string.Equals(_toolNav.ToolRouteId, "depression_control_buddy", StringComparison.OrdinalIgnoreCase))
            {
                _shell!.GoTool("depression_control_buddy");
                return;
            }
        }

        // Other tools: go back to previous page (tool list) — NOT Home
        if (_shell!.RootFrame.CanGoBack)
            _shell.GoBack();
        else
            _shell.GoHome();
    }

    /// <summary>
    /// async void, so exceptions from the awaited calls are not visible to any caller; teardown
    /// mirrors the other finish paths, then goes home.
    /// </summary>
    private async void ExitToHome()
    {
        await AppServices.Speech.EndTalkSessionAsync();
        AppServices.Chat.CancelPendingReplies();
        AppServices.Chat.TalkWithAiMode = false;
        try { AppServices.Unity.ParkHidden(); } catch { }
        _shell!.GoHome();
    }
}
