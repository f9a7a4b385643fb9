/// <summary>
/// Talk mode overlay — Figma node 78:888.
/// Chat panel, input bar, conversation drawer, and language picker live only in this control;
/// Setup UI is replaced on the Talk page and restored when leaving Talk mode.
/// </summary>

using System;
using System.Linq;
using System.Threading.Tasks;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Windows.Foundation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;

namespace BellaLio.App.Controls;

public sealed partial class TalkChatOverlay : UserControl
{
    /// <summary>Embedded bottom bar (phone or tablet).</summary>
    public bool UseEmbeddedVoiceChrome { get; set; } = true;

    public static readonly DependencyProperty IsPortraitProperty =
        DependencyProperty.Register(
            nameof(IsPortrait),
            typeof(bool),
            typeof(TalkChatOverlay),
            new PropertyMetadata(false, OnIsPortraitChanged));

    /// <summary>Voice bar hosted outside this control; kept in sync with the chat state.</summary>
    internal TalkVoiceBar? ExternalVoiceBar { get; set; }

    public bool IsPortrait
    {
        get => (bool)GetValue(IsPortraitProperty);
        set => SetValue(IsPortraitProperty, value);
    }

    public static readonly DependencyProperty IsWindowsFixedLayoutProperty =
        DependencyProperty.Register(
            nameof(IsWindowsFixedLayout),
            typeof(bool),
            typeof(TalkChatOverlay),
            new PropertyMetadata(false, OnIsWindowsFixedLayoutChanged));

    /// <summary>Figma desktop frame: always-visible composer, no open/close icons.</summary>
    public bool IsWindowsFixedLayout
    {
        get => (bool)GetValue(IsWindowsFixedLayoutProperty);
        set => SetValue(IsWindowsFixedLayoutProperty, value);
    }

    /// <summary>When true, app bottom nav should hide (Talk chat is open).</summary>
    public bool IsChatPanelOpen =>
        IsWindowsFixedLayout
        || _chatExpanded
        || _inputBarVisible;

    /// <summary>
    /// Holds the current speech language tag, starting as "en-US". OnLoaded replaces it with the
    /// saved preference and ApplySpeechLanguage replaces it after a pick. It supplies the language
    /// chip text and the short code sent to the external voice bar.
    /// </summary>
    private string _speechLanguageTag = "en-US";
    /// <summary>
    /// Ticks every 400 ms while dictation is listening, making the mic pulse alternate. It starts
    /// and stops in OnDictationListeningChanged and is also stopped in OnUnloaded.
    /// </summary>
    private readonly DispatcherTimer _heroPulseTimer;
    private bool _heroPulseUp;
    /// <summary>
    /// Cached list of sessions with a blank ToolId. UpdateSessionsUi rebuilds it and
    /// ApplySessionFilter narrows it, so typing in the search box filters without re-reading the
    /// chat service.
    /// </summary>
    private System.Collections.Generic.List<ChatSession> _allSessions = new();
    /// <summary>
    /// Once set, the Start button stays hidden even with zero messages. It is cleared only when the
    /// greeting fails or when a new chat is created outside the fixed desktop layout.
    /// </summary>
    private bool _conversationStarted;
    /// <summary>
    /// Landscape-only flag that shows both the chat panel and the input host. In portrait layout it
    /// is ignored for visibility and for the voice bar state.
    /// </summary>
    private bool _chatExpanded;
    /// <summary>
    /// Portrait-only flag for the chat panel; StartConversationAsync and NewChat_Click reset it to
    /// hidden.
    /// </summary>
    private bool _messagesVisible;
    /// <summary>
    /// Portrait-only flag for the input host. It also hides the portrait instruction pill while the
    /// keyboard bar is open.
    /// </summary>
    private bool _inputBarVisible;
    /// <summary>
    /// Fingerprint of the message list from the last rebind. Refresh reassigns ItemsSource only
    /// when the freshly built key differs.
    /// </summary>
    private string? _lastMessagesKey;

    public event EventHandler? RequestHome;
    /// <summary>
    /// Raised at the end of every Refresh so hosts can re-read IsChatPanelOpen and adjust their own
    /// chrome.
    /// </summary>
    public event Action? LayoutStateChanged;

    public TalkChatOverlay()
    {
        InitializeComponent();

        // The pulse timer is created here but only runs between a listening-started and a
        // listening-stopped notification.
        _heroPulseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _heroPulseTimer.Tick += (_, _) => AnimateHeroPulse();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // SizeChanged can fire before the control is parented or measured. The width check skips
        // layout passes that would run against a zero-width parent.
        SizeChanged += (_, _) =>
        {
            // Re-apply the layout only once the parent has a real width.
            if (Parent is FrameworkElement { ActualWidth: > 0 })
                ApplyLayoutMode();
        };

        BellaLio.App.Helpers.ChatListScrollHelper.EnableUserWheelScroll(MessagesList);

        StartConversationBtn.Content = "Start conversation";
        DrawerSearchBox.PlaceholderText = "Search chats";
        InputBar.PlaceholderText = "Type a message…";
        InputBar.UseDarkSurfaceDisclaimer();

        // Subscribed in the constructor, removed in OnUnloaded and attached again in OnLoaded.
        ChatSessionRow.SessionActivated += OnDrawerSessionActivated;
    }

    /// <summary>
    /// After a drawer row is activated, the chat service switches to Talk mode and the overlay
    /// marks the conversation started. That hides the Start button, and the drawer is then closed
    /// before the UI is rebuilt.
    /// </summary>
    private void OnDrawerSessionActivated(object? sender, EventArgs e)
    {
        AppServices.Chat.TalkWithAiMode = true;
        _conversationStarted = true;
        CloseDrawer();
        Refresh();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Scope: Talk chat drawer is the only place that uses the mixed
        // light/dark palette. Restore on Unloaded so Chat tab keeps light.
        ChatChromeTheme.Current = ChatChromeTheme.Mode.TalkDark;
        // The input bar gets the dark chrome together with the global theme switch; OnUnloaded
        // undoes both.
        InputBar.ApplyTalkDarkChrome(true);

        _speechLanguageTag = BellaLio.App.Helpers.SpeechPreferences.LoadLanguageTag();
        AppServices.Speech.ApplySpeechLanguage(_speechLanguageTag);
        // Both prewarm tasks are fire-and-forget, so their results and exceptions are not observed
        // here. They only cut the delay before the first dictation or speech.
        _ = AppServices.Speech.Dictation.PrewarmAsync();
        _ = BellaLio.App.Helpers.EdgeTtsSpeech.PrewarmAsync();
        // Service subscriptions are paired one-for-one with removals in OnUnloaded, so a load
        // after an unload does not stack handlers.
        AppServices.Chat.StateChanged += Refresh;
        AppServices.Speech.Dictation.ListeningStateChanged += OnDictationListeningChanged;
        AppServices.Speech.SpeakingStateChanged += OnSpeakingStateChanged;
        // Removing before adding keeps a single subscription. The constructor already attached
        // this handler, and on first load this pair would otherwise attach it twice.
        ChatSessionRow.SessionActivated -= OnDrawerSessionActivated;
        ChatSessionRow.SessionActivated += OnDrawerSessionActivated;
        // Layout is applied before sessions are loaded and Refresh runs, so the visibility rules
        // in Refresh start from the current orientation and mode.
        ApplyLayoutMode();
        UpdateLanguageChip();
        // Sessions are loaded before Refresh so that UpdateSessionsUi fills the drawer list on the
        // first pass.
        AppServices.Chat.LoadSessions();
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The timer is stopped first so no pulse tick runs against a control that is leaving the
        // tree.
        _heroPulseTimer.Stop();
        AppServices.Chat.StateChanged -= Refresh;
        AppServices.Speech.Dictation.ListeningStateChanged -= OnDictationListeningChanged;
        AppServices.Speech.SpeakingStateChanged -= OnSpeakingStateChanged;
        ChatSessionRow.SessionActivated -= OnDrawerSessionActivated;
        InputBar.ApplyTalkDarkChrome(false);
        // Restore Chat tab (and any later visitor) to the light default.
        ChatChromeTheme.Current = ChatChromeTheme.Mode.Light;
    }

    /// <summary>
    /// The dependency property change callback only re-runs ApplyLayoutMode; Refresh is left to
    /// later state changes.
    /// </summary>
    private static void OnIsPortraitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TalkChatOverlay overlay)
            overlay.ApplyLayoutMode();
    }

    /// <summary>
    /// Turning the fixed layout on forces the chat panel and composer open before layout and
    /// refresh. Turning it off leaves both flags as they were.
    /// </summary>
    private static void OnIsWindowsFixedLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TalkChatOverlay overlay)
        {
            if (overlay.IsWindowsFixedLayout)
            {
                overlay._chatExpanded = true;
                overlay._inputBarVisible = true;
            }
            overlay.ApplyLayoutMode();
            overlay.Refresh();
        }
    }

    /// <summary>
    /// Derives header and voice-bar chrome from orientation and mode. For example, portrait in
    /// non-fixed mode shows the voice bar host at a minimum height of 120 with margin 8,4,8,8. It
    /// shows the keyboard and show-chat buttons and hides the chat toggle. The fixed layout
    /// collapses the host to zero margin, swaps the menu and new-chat buttons for the back button
    /// and title, and zeroes the header margin.
    /// </summary>
    internal void ApplyLayoutMode()
    {
        var portrait = IsPortrait;
        var fixedWindows = IsWindowsFixedLayout;
        // UseEmbeddedVoiceChrome defaults to true, so the embedded bar also shows in landscape
        // unless a host sets it to false.
        var showBar = portrait || UseEmbeddedVoiceChrome;

        EmbeddedVoiceBarHost.Visibility = showBar && !fixedWindows ? Visibility.Visible : Visibility.Collapsed;
        EmbeddedVoiceBarHost.MinHeight = showBar && !fixedWindows ? 120 : 0;
        EmbeddedVoiceBarHost.Margin = showBar && !fixedWindows
            ? portrait
                ? new Thickness(8, 4, 8, 8)
                : new Thickness(8, 8, 8, 4)
            : new Thickness(0);

        KeyboardToggleBtn.Visibility = portrait ? Visibility.Visible : Visibility.Collapsed;
        ChatToggleBtn.Visibility = portrait || fixedWindows ? Visibility.Collapsed : Visibility.Visible;
        ShowChatBtn.Visibility = portrait ? Visibility.Visible : Visibility.Collapsed;
        BackBtn.Visibility = fixedWindows ? Visibility.Visible : Visibility.Collapsed;
        MenuBtn.Visibility = fixedWindows ? Visibility.Collapsed : Visibility.Visible;
        FixedTitleText.Visibility = fixedWindows ? Visibility.Visible : Visibility.Collapsed;
        NewChatBtn.Visibility = fixedWindows ? Visibility.Collapsed : Visibility.Visible;

        HeaderBar.Margin = fixedWindows
            ? new Thickness(0)
            : portrait
                ? new Thickness(8, 4, 8, 0)
                : new Thickness(8, 8, 8, 0);
    }

    /// <summary>
    /// Rebuilds message rows with their list index and only rebinds the list when the fingerprint
    /// changes. It then updates the status row, input behaviour, drawer, chrome, instruction,
    /// toggle styles and the external voice bar, and finally notifies the host.
    /// </summary>
    private void Refresh()
    {
        var chat = AppServices.Chat;
        var rows = chat.Messages
            .Select((m, i) => new ChatMessageRow { Index = i, Message = m })
            .ToList();

        var last = chat.Messages.LastOrDefault();
        // The key changes when a streamed reply grows. For example, with three messages while
        // loading, the last one 17 characters long, the key ends "|3|True|Assistant|17|id". A
        // chunk taking it to 25 characters changes the key and rebinds the list.
        var messagesKey = $"{chat.CurrentChatId}|{rows.Count}|{chat.IsLoading}|{last?.Role}|{last?.Content?.Length ?? 0}|{last?.Id}";

        // A null ItemsSource forces the first bind even if the key happens to match the stored
        // one.
        var messagesListDirty =
            messagesKey != _lastMessagesKey || MessagesList.ItemsSource == null;
        if (messagesListDirty)
        {
            _lastMessagesKey = messagesKey;
            MessagesList.ItemsSource = rows;
        }

        ChatStatusRow.Visibility = chat.IsLoading ? Visibility.Visible : Visibility.Collapsed;
        ThinkingBar.Visibility = chat.IsLoading ? Visibility.Visible : Visibility.Collapsed;
        ChatStatusText.Text = chat.IsLoading ? "Thinking…" : "";

        // In Talk mode the input bar sends automatically when the mic stops; otherwise dictated
        // text waits in the box.
        InputBar.AutoSendOnMicStop = chat.TalkWithAiMode;

        UpdateSessionsUi();
        // This must run before the scroll check below, because the check reads the ChatPanel
        // visibility set here.
        UpdateChromeVisibility(chat, rows.Count);
        UpdateInstruction(chat);
        UpdateToggleButtons();
        SyncExternalVoiceBar(chat, rows.Count);
        LayoutStateChanged?.Invoke();

        // Streaming replies update the last bubble only — keep auto-scroll without wiping user scroll.
        if (messagesListDirty && rows.Count > 0 && ChatPanel.Visibility == Visibility.Visible)
        {
            // Scroll on every content change (initial load, mood, streaming) — newest message visible.
            // Skip while the user has paused Talk: they're browsing past replies and shouldn't be
            // yanked to the end just because a new chunk arrived in the background.
            if (!AppServices.Speech.IsUserPaused)
                BellaLio.App.Helpers.ChatListScrollHelper.ScheduleScrollToEnd(MessagesList, false);
        }
    }

    /// <summary>
    /// Computes which chrome is visible. In portrait, the chat panel and input host follow their
    /// own flags and the method returns. The fixed layout shows both and returns. Landscape ties
    /// both to _chatExpanded and then positions the avatar.
    /// </summary>
    private void UpdateChromeVisibility(ChatService chat, int messageCount)
    {
        // The Start button shows only before a conversation starts, with no messages and no reply
        // in progress. The voice bar takes the opposite visibility.
        var showStart = !_conversationStarted && messageCount == 0 && !chat.IsLoading;
        StartConversationBtn.Visibility = showStart ? Visibility.Visible : Visibility.Collapsed;
        VoiceBar.Visibility = showStart ? Visibility.Collapsed : Visibility.Visible;

        var isPortrait = IsPortrait;
        var fixedWindows = IsWindowsFixedLayout;
        var showEmbedded = isPortrait || UseEmbeddedVoiceChrome;
        // In landscape the instruction shows whenever Start is hidden. In portrait it also hides
        // while the keyboard input bar is open.
        var showInstruction = !showStart && (!isPortrait || !_inputBarVisible);
        InstructionPill.Visibility = showEmbedded && showInstruction
            ? Visibility.Visible : Visibility.Collapsed;

        // Portrait is tested before the fixed layout, so if both are set the portrait flags decide
        // the panel visibility.
        if (isPortrait)
        {
            ChatPanel.Visibility = _messagesVisible ? Visibility.Visible : Visibility.Collapsed;
            InputHost.Visibility = _inputBarVisible ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        else if (fixedWindows)
        {
            ChatPanel.Visibility = Visibility.Visible;
            InputHost.Visibility = Visibility.Visible;
            return;
        }
        else
        {
            ChatPanel.Visibility = _chatExpanded ? Visibility.Visible : Visibility.Collapsed;
            InputHost.Visibility = _chatExpanded ? Visibility.Visible : Visibility.Collapsed;
        }

        // Unity avatar shifts right when the landscape reference panel is visible.
        var landscapeImageVisible = chat.LandscapeImagesEnabled
            && ChatMessageImages.FilterDisplayable(chat.ReferenceImageUrls, true).Count > 0;
        // Shift only after user already started a conversation. Setup UI has no avatar,
        // so banner + Start button are always centered until Start is pressed.
        var chatContentVisible = _conversationStarted && !_chatExpanded && !showStart;
        // An expanded chat tells the avatar bridge the landscape chat is open. Otherwise the
        // avatar shifts right only when a displayable reference image exists and the conversation
        // has started with Start hidden.
        if (_chatExpanded)
            UnityAvatarBridge.SetLandscapeChatOpen(true, false);
        else
            UnityAvatarBridge.SetLandscapeShiftRight(landscapeImageVisible && chatContentVisible);
    }

    /// <summary>
    /// Bold or medium weight comes from the same resolver that feeds the external voice bar, so
    /// both show matching text.
    /// </summary>
    private void UpdateInstruction(ChatService chat)
    {
        var (text, bold) = BuildInstruction(chat);
        InstructionText.Text = text;
        InstructionText.FontWeight = bold
            ? Microsoft.UI.Text.FontWeights.Bold
            : Microsoft.UI.Text.FontWeights.Medium;
    }

    private (string text, bool bold) BuildInstruction(ChatService chat)
    {
        // Only the loading flag and fixed-layout flag vary here; the last two arguments are always
        // null and false.
        return TalkInstructionHelper.Resolve(
            chat.IsLoading,
            IsWindowsFixedLayout,
            null,
            false);
    }

    private void SyncExternalVoiceBar(ChatService chat, int messageCount)
        => ExternalVoiceBar?.ApplyState(BuildVoiceUiState(chat, messageCount));

    /// <summary>
    /// Packs the chat state for the external voice bar. In landscape before any conversation with
    /// no messages, ShowStartConversation and ShowVoiceChrome are true while the instruction and
    /// image toggle are hidden. The same state in portrait turns all of those off.
    /// </summary>
    private TalkVoiceUiState BuildVoiceUiState(ChatService chat, int messageCount)
    {
        // The fixed desktop layout always reports compact chrome with the instruction and the
        // image toggle visible, whatever the conversation state.
        if (IsWindowsFixedLayout)
        {
            var (instr, bold) = BuildInstruction(chat);
            return new TalkVoiceUiState
            {
                UseCompactChrome = true,
                ShowVoiceChrome = true,
                ShowInstruction = true,
                InstructionText = instr,
                InstructionBold = bold,
                ShowImageToggle = true,
                ImagesEnabled = chat.LandscapeImagesEnabled,
                LanguageShort = SpeechLanguages.ShortCode(_speechLanguageTag),
                MicListening = AppServices.Speech.Dictation.IsListening,
            };
        }

        var showStart = !_conversationStarted && messageCount == 0 && !chat.IsLoading;
        var isPortrait = IsPortrait;
        // Expansion counts only in landscape, which matches UpdateChromeVisibility ignoring
        // _chatExpanded in portrait.
        var chatExpanded = !isPortrait && _chatExpanded;
        var showInstruction = isPortrait
            ? !showStart && !_inputBarVisible
            : !showStart && !chatExpanded;
        // A reference image counts as active only in landscape, with images enabled and at least
        // one displayable URL. It is reported only while the instruction is shown.
        var landscapeImageActive = !isPortrait
            && chat.LandscapeImagesEnabled
            && ChatMessageImages.FilterDisplayable(chat.ReferenceImageUrls, true).Count > 0;

        var (instrText, instrBold) = BuildInstruction(chat);

        return new TalkVoiceUiState
        {
            ShowStartConversation = showStart && !isPortrait,
            ShowVoiceChrome = !isPortrait && (showInstruction || showStart),
            ShowInstruction = showInstruction,
            InstructionText = instrText,
            InstructionBold = instrBold,
            LanguageShort = SpeechLanguages.ShortCode(_speechLanguageTag),
            MicListening = AppServices.Speech.Dictation.IsListening,
            ReferenceImageActive = landscapeImageActive && showInstruction,
            ShowImageToggle = !isPortrait && !showStart && !chatExpanded,
            ImagesEnabled = chat.LandscapeImagesEnabled,
        };
    }

    /// <summary>
    /// Public entry for hosts to rebuild the whole overlay state after external changes.
    /// </summary>
    public void SyncChrome() => Refresh();

    /// <summary>After window state restore, ensure in-chat layout if conversation was active.</summary>
    public async System.Threading.Tasks.Task EnsureConversationStartedAsync()
    {
        // Only the fixed desktop layout auto-starts. Other layouts keep the Start button until the
        // user acts.
        if (IsWindowsFixedLayout && !_conversationStarted)
            await StartConversationAsync();
    }

    public Task StartConversationPublicAsync() => StartConversationAsync();
    /// <summary>
    /// Both public mic entry points share the same toggle logic.
    /// </summary>
    public Task ToggleMicPublicAsync() => HeroMic_ClickAsync();
    public Task HeroMicPublicAsync() => HeroMic_ClickAsync();

    public void ShowLanguagePicker(FrameworkElement anchor)
    {
        // The flyout opens on the current tag and reports the chosen tag back through
        // ApplySpeechLanguage.
        SpeechLanguageFlyout.Show(anchor, _speechLanguageTag, ApplySpeechLanguage);
    }

    /// <summary>
    /// Starts a conversation once. The flags are set before the first await, so a second call
    /// during the greeting returns immediately instead of greeting twice.
    /// </summary>
    private async Task StartConversationAsync()
    {
        if (_conversationStarted) return;

        _conversationStarted = true;
        // Fixed desktop layout: always open the full chat + composer.
        _chatExpanded = IsWindowsFixedLayout || _chatExpanded;
        // The portrait chat panel starts hidden until the user opens it with the show-chat button.
        _messagesVisible = false;
        _inputBarVisible = IsWindowsFixedLayout || _inputBarVisible;

        // The avatar is told about the start and the scheduled greeting before the greeting
        // request is awaited.
        UnityAvatarBridge.OnStartConversation();
        UnityAvatarBridge.NotifyGreetingScheduled();
        try
        {
            await AppServices.Chat.StartTalkGreetingAsync(true);
        }
        catch (Exception ex)
        {
            // On failure the started flag is cleared so Start reappears. Refresh runs before the
            // error text is set, because UpdateInstruction inside Refresh would otherwise
            // overwrite the message.
            _conversationStarted = false;
            Refresh();
            var message = ex.Message;
            // Only InvalidOperationException gets the speech log location appended to the shown
            // message.
            if (ex is InvalidOperationException)
                message += "\n\nLog: %LocalAppData%\\BellaLio\\speech.log";
            InstructionText.Text = message;
            ExternalVoiceBar?.ShowInstruction(message);
            return;
        }

        Refresh();
    }

    /// <summary>
    /// Toggles dictation and starts the conversation first if needed. Stopping sends the recognised
    /// text when it is not blank. Starting first cuts off any assistant playback, then re-applies
    /// the language and prewarms. Any exception is shown in both instruction spots and then passed
    /// to the setup dialog.
    /// </summary>
    private async Task HeroMic_ClickAsync()
    {
        try
        {
            if (!_conversationStarted)
                await StartConversationAsync();

            var dictation = AppServices.Speech.Dictation;
            if (dictation.IsListening)
            {
                UnityAvatarBridge.OnUserListeningEnded();
                var text = await dictation.StopAsync();
                // The input box is cleared whether or not the dictated text is sent.
                InputBar.Text = "";
                if (!string.IsNullOrWhiteSpace(text))
                    await AppServices.Chat.SendMessageAsync(text);
            }
            else
            {
                // Stop the avatar's reply if it's still speaking/animating.
                await AppServices.Speech.StopAssistantPlaybackAsync();
                // The language is re-applied right before listening so dictation uses the current
                // tag, even after another screen changed it.
                AppServices.Speech.ApplySpeechLanguage(_speechLanguageTag);
                UnityAvatarBridge.OnUserListeningStarted();
                await dictation.PrewarmAsync();
                await dictation.StartAsync("");
            }
        }
        catch (Exception ex)
        {
            // The boolean result is discarded; a wrapped setup exception, when produced, supplies
            // a friendlier message than the raw one.
            _ = SpeechSetupRequiredException.TryWrap(ex, out var setup);
            var message = setup?.Message ?? ex.Message;
            ExternalVoiceBar?.ShowInstruction(message, true);
            InstructionText.Text = message;
            ExternalVoiceBar?.ApplyState(BuildVoiceUiState(AppServices.Chat, AppServices.Chat.Messages.Count));
            await SpeechSetupDialog.ShowAsync(ex, placementHost: ExternalVoiceBar?.DialogPlacementHost);
        }
    }

    /// <summary>
    /// Each tick flips between a bright state (opacity 0.5, scale 1.1) and a dim one (opacity 0.2,
    /// scale 0.92). The scale is centred on point 40,40, and a new transform is assigned each tick.
    /// </summary>
    private void AnimateHeroPulse()
    {
        _heroPulseUp = !_heroPulseUp;
        HeroMicPulse.Opacity = _heroPulseUp ? 0.5 : 0.2;
        HeroMicPulse.RenderTransform = new Microsoft.UI.Xaml.Media.ScaleTransform
        {
            ScaleX = _heroPulseUp ? 1.1 : 0.92,
            ScaleY = _heroPulseUp ? 1.1 : 0.92,
            CenterX = 40,
            CenterY = 40,
        };
    }

    private void OnDictationListeningChanged(bool listening)
    {
        // The change is queued onto this control's dispatcher queue, so the UI updates run on the
        // UI thread whichever thread raised the event.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (listening)
            {
                _heroPulseTimer.Start();
                // While listening, the mic button gets an opaque red brush.
                HeroMicBtn.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 77, 77));
                ToolTipService.SetToolTip(HeroMicBtn, "Listening — tap again to stop speech input");
            }
            else
            {
                _heroPulseTimer.Stop();
                HeroMicPulse.Opacity = 0;
                // ClearValue drops the local red brush so the button falls back to its styled
                // background rather than a hard-coded one.
                HeroMicBtn.ClearValue(Control.BackgroundProperty);
                ToolTipService.SetToolTip(HeroMicBtn, "Speech input — tap to talk to the avatar");
            }

            Refresh();
        });
    }
    /// <summary>
    /// Refreshes on every speaking change. It also scrolls to the newest message when speech starts
    /// and the user has not paused, because speech alone may not change the message fingerprint
    /// that Refresh uses to decide on scrolling.
    /// </summary>
    private void OnSpeakingStateChanged()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            Refresh();
            // Speaking started — follow the newest message so the user sees the line being read.
            if (AppServices.Speech.IsSpeaking
                && !AppServices.Speech.IsUserPaused
                && MessagesList.Items.Count > 0
                && ChatPanel.Visibility == Visibility.Visible)
            {
                BellaLio.App.Helpers.ChatListScrollHelper.ScheduleScrollToEnd(MessagesList, false);
            }
        });
    }

    // ── Drawer (conversation list) ─────────────────────────────────

    private void OpenDrawer()
    {
        // Opening the drawer clears the search box and filters explicitly, since the text-changed
        // handler ignores programmatic text changes.
        DrawerPanel.Visibility = Visibility.Visible;
        DrawerScrim.Visibility = Visibility.Visible;
        DrawerSearchBox.Text = "";
        ApplySessionFilter();
    }

    private void CloseDrawer()
    {
        // Closing the drawer clears the search text without refiltering; the next open rebuilds
        // the list.
        DrawerPanel.Visibility = Visibility.Collapsed;
        DrawerScrim.Visibility = Visibility.Collapsed;
        DrawerSearchBox.Text = "";
    }

    private void ToggleDrawer()
    {
        if (DrawerPanel.Visibility == Visibility.Visible)
            CloseDrawer();
        else
            OpenDrawer();
    }

    // ── Click handlers ─────────────────────────────────────────────

    private async void StartConversation_Click(object sender, RoutedEventArgs e)
        => await StartConversationAsync();
    private async void HeroMic_Click(object sender, RoutedEventArgs e)
        => await HeroMic_ClickAsync();

    private void Menu_Click(object sender, RoutedEventArgs e) => ToggleDrawer();
    /// <summary>
    /// Tapping the scrim outside the drawer closes it.
    /// </summary>
    private void DrawerScrim_Tapped(object sender, TappedRoutedEventArgs e) => CloseDrawer();

    private async void Home_Click(object sender, RoutedEventArgs e)
    {
        // The speech session ends before pending replies are cancelled and the avatar is reset, so
        // leaving Talk does not keep audio or a reply running.
        await AppServices.Speech.EndTalkSessionAsync();
        AppServices.Chat.CancelPendingReplies();
        UnityAvatarBridge.Reset();
        RequestHome?.Invoke(this, EventArgs.Empty);
    }
    private async void Back_Click(object sender, RoutedEventArgs e)
    {
        await AppServices.Speech.EndTalkSessionAsync();
        AppServices.Chat.CancelPendingReplies();
        UnityAvatarBridge.Reset();
        // Navigation goes back when the main window frame has history; otherwise it falls back to
        // the same home request as the home button.
        if (App.MainWindowInstance is MainWindow win && win.RootFrame.CanGoBack)
            win.GoBack();
        else
            RequestHome?.Invoke(this, EventArgs.Empty);
    }

    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        // Outside the fixed layout the started flag resets to false, so an empty new chat shows
        // the Start button again. The fixed layout keeps the chat and composer open.
        AppServices.Chat.NewTalkChat();
        _conversationStarted = IsWindowsFixedLayout;
        _chatExpanded = IsWindowsFixedLayout || _chatExpanded;
        _messagesVisible = false;
        _inputBarVisible = IsWindowsFixedLayout || _inputBarVisible;
        CloseDrawer();
        Refresh();

        if (IsWindowsFixedLayout)
            _ = EnsureConversationStartedAsync();
    }

    private void ChatToggle_Click(object sender, RoutedEventArgs e)
    {
        // The chat toggle works only in non-fixed landscape. Either direction marks the
        // conversation started so Start stays hidden.
        if (IsPortrait || IsWindowsFixedLayout) return;
        _chatExpanded = !_chatExpanded;
        _conversationStarted = true;
        Refresh();
    }

    private void KeyboardToggle_Click(object sender, RoutedEventArgs e)
    {
        // Only opening the input bar marks the conversation started; closing it leaves the flag
        // unchanged.
        _inputBarVisible = !_inputBarVisible;
        if (_inputBarVisible)
            _conversationStarted = true;
        Refresh();
    }

    private void ShowChat_Click(object sender, RoutedEventArgs e)
    {
        // Only revealing the messages marks the conversation started; hiding them leaves the flag
        // unchanged.
        _messagesVisible = !_messagesVisible;
        if (_messagesVisible)
            _conversationStarted = true;
        Refresh();
    }

    /// <summary>
    /// Shows the active state of the relevant toggle by swapping between two application style
    /// resources. The show-chat button dims to 0.55 opacity while messages are hidden.
    /// </summary>
    private void UpdateToggleButtons()
    {
        if (IsPortrait)
        {
            KeyboardToggleBtn.Style = (Style)Application.Current.Resources[
                _inputBarVisible ? "TalkOverlayActiveButton" : "TalkOverlayHeaderButton"];
        }
        else
        {
            ChatToggleBtn.Style = (Style)Application.Current.Resources[
                _chatExpanded ? "TalkOverlayActiveButton" : "TalkOverlayHeaderButton"];
        }
        ShowChatBtn.Opacity = _messagesVisible ? 1.0 : 0.55;
    }

    private void Language_Click(object sender, RoutedEventArgs e) => ShowLanguagePicker(LanguageBtn);

    private void Speed_Click(object sender, RoutedEventArgs e)
    {
        // The flyout anchors to the clicked element, or to SpeedBtn when the sender is not a
        // framework element. Its callback jumps the chat to the end after a speed choice.
        TalkSpeedFlyout.Show(sender as FrameworkElement ?? SpeedBtn, ScrollChatToEndNow);
    }

    /// <summary>Jumps the chat list to the last message, e.g. right after the user
    /// picks a new speed setting in the speed flyout.</summary>
    public void ScrollChatToEndNow()
    {
        // An empty list is skipped; otherwise the scroll helper is called with true, unlike the
        // false passed on the Refresh and speaking paths.
        if (MessagesList.Items.Count == 0) return;
        BellaLio.App.Helpers.ChatListScrollHelper.ScheduleScrollToEnd(MessagesList, true);
    }

    private void UpdateLanguageChip()
        => LanguageBtn.Content = SpeechLanguages.ShortCode(_speechLanguageTag);

    private void ApplySpeechLanguage(string tag)
    {
        // The tag is stored, applied to speech and persisted, so the next OnLoaded restores it.
        // The chip and the external voice bar are then updated.
        _speechLanguageTag = tag;
        AppServices.Speech.ApplySpeechLanguage(tag);
        BellaLio.App.Helpers.SpeechPreferences.SaveLanguageTag(tag);
        UpdateLanguageChip();
        SyncExternalVoiceBar(AppServices.Chat, AppServices.Chat.Messages.Count);
    }

    // ── Input bar ──────────────────────────────────────────────────

    private async void InputBar_SendRequested(object? sender, ChatSendRequest request)
    {
        // Sending a message also starts the conversation if not already started.
        if (!_conversationStarted)
            await StartConversationAsync();

        // If the avatar is still speaking a previous reply, cut it off before sending the new one.
        await AppServices.Speech.StopAssistantPlaybackAsync();

        // Text, image path and file path go to the chat service together. Playback is already
        // stopped by this point, so the new reply does not overlap the old one.
        await AppServices.Chat.SendMessageAsync(
            request.Text, request.ImagePath, request.FilePath);
    }

    private void InputBar_SpeechError(object? sender, string message)
    {
        // The external voice bar is brought up to date first, and the speech error is then shown
        // there as an error instruction.
        ExternalVoiceBar?.ApplyState(BuildVoiceUiState(AppServices.Chat, AppServices.Chat.Messages.Count));
        ExternalVoiceBar?.ShowInstruction(message, true);
    }

    // ── Drawer helpers ─────────────────────────────────────────────

    private void UpdateSessionsUi()
    {
        // The Talk drawer lists only sessions without a tool id. The cached list is then filtered
        // by the current search text.
        _allSessions = AppServices.Chat.Sessions
            .Where(s => string.IsNullOrWhiteSpace(s.ToolId))
            .ToList();
        ApplySessionFilter();
    }

    private void ApplySessionFilter()
    {
        // A null box or text counts as an empty query, and the query is trimmed. An empty query
        // binds the cached list itself; otherwise titles are matched case-insensitively.
        var query = DrawerSearchBox?.Text?.Trim() ?? string.Empty;
        SessionsList.ItemsSource = string.IsNullOrEmpty(query)
            ? _allSessions
            : _allSessions
                .Where(s => s.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    private void DrawerSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Programmatic changes, such as the resets in OpenDrawer and CloseDrawer, are skipped;
        // only typing triggers filtering here.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.ProgrammaticChange)
            return;
        ApplySessionFilter();
    }

    public void FocusPrimaryControl()
    {
        // Focus failures are swallowed, so calling this at any moment never throws.
        try { InputBar.Focus(FocusState.Programmatic); }
        catch { /* ignore */ }
    }

}
