/*
 * Shows one tool's chat conversation in a dark "talk" look and rebuilds the visible state from the
 * shared chat and speech services in Refresh. Refresh runs when chat state changes, when dictation
 * or speaking events arrive (queued onto the UI thread), once per second while a StagePro session
 * runs, and when the host calls it. Attach must be called with the navigation data to set the
 * title, route id and icon. Loaded and Unloaded add and remove the service subscriptions and
 * switch the theme. The panel does not navigate itself: it raises RequestHome, RequestBack and
 * RequestDebateSummary, and the Home and Back handlers end the talk session before raising theirs.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using System.Linq;
using BellaLio.App.Models;
using BellaLio.App.Services;
using BellaLio.App.Helpers;

namespace BellaLio.App.Controls;

public sealed partial class ToolUnityChatPanel : UserControl
{
    /// <summary>
    /// Voice bar owned by the host. While it is null, voice state updates and error messages are
    /// skipped through null-conditional calls.
    /// </summary>
    internal TalkVoiceBar? ExternalVoiceBar { get; set; }

    public event EventHandler? RequestHome;
    public event EventHandler? RequestBack;
    /// <summary>
    /// Carries the current chat id. It is raised automatically once per chat when a debate
    /// completes, and again on demand from End Debate.
    /// </summary>
    public event EventHandler<string>? RequestDebateSummary;

    /// <summary>
    /// Runs only while StagePro is active, so the countdown subtitle updates even when the chat
    /// itself does not change.
    /// </summary>
    private readonly DispatcherTimer _stageProTimer;
    private string _speechLanguageTag = "en-US";
    private bool _conversationStarted;
    /// <summary>
    /// Fingerprint of the last list that was bound. Refresh compares against it so ItemsSource is
    /// not reassigned on every call.
    /// </summary>
    private string? _lastMessagesKey;
    private string _toolDisplayName = "Tool";
    private string _toolRouteId = "";
    /// <summary>
    /// Makes the interview-complete overlay appear only once per interview. It is reset when no
    /// interview is active, so a later interview can show the overlay again.
    /// </summary>
    private bool _interviewCompletePromptShown;
    /// <summary>
    /// Chat id whose debate summary was already requested. It keeps Refresh from raising
    /// RequestDebateSummary again on every later state change.
    /// </summary>
    private string? _debateSummaryShownForChatId;
    /// <summary>
    /// Set as soon as time-up handling starts, so the timer is not restarted and the end sequence
    /// runs only once.
    /// </summary>
    private bool _stageProTimeUpHandled;

    public ToolUnityChatPanel()
    {
        InitializeComponent();
        _stageProTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _stageProTimer.Tick += (_, _) => Refresh();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Exceptions from skipping memorization are swallowed so the Ready click cannot surface an
        // error.
        RecallGuruPanel.ReadyClicked += (_, _) =>
        {
            try
            {
                AppServices.Chat.RecallGuru.SkipMemorizeNow(AppServices.Chat);
            }
            catch
            {
                // ignored
            }
        };
    }

    public void Attach(ToolUnityNav nav)
    {
        _toolRouteId = nav.ToolRouteId ?? "";
        // Falls back to the raw route id when there is no display name for it.
        _toolDisplayName = AppConstants.ToolApiNames.TryGetValue(nav.ToolRouteId, out var n) ? n : nav.ToolRouteId;
        ToolTitleText.Text = _toolDisplayName;

        var tool = AppConstants.HomeApps.FirstOrDefault(a =>
            string.Equals(a.Id, nav.ToolRouteId, StringComparison.OrdinalIgnoreCase));
        if (tool != null)
            ToolIcon.Glyph = tool.IconGlyph;

        ChatListScrollHelper.EnableUserWheelScroll(MessagesList);
        // Re-attaching to a chat that already has messages counts as a started conversation.
        _conversationStarted = AppServices.Chat.Messages.Count > 0;
        InputBar.AutoSendOnMicStop = AppServices.Chat.TalkWithAiMode;
        Refresh();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // These theme and chrome changes are undone in OnUnloaded.
        ChatChromeTheme.Current = ChatChromeTheme.Mode.TalkDark;
        InputBar.ApplyTalkDarkChrome(true);
        InputBar.UseDarkSurfaceDisclaimer();
        InputBar.IsCompactMode = true;
        _speechLanguageTag = SpeechPreferences.LoadLanguageTag();
        AppServices.Speech.ApplySpeechLanguage(_speechLanguageTag);
        // Both prewarms are fire-and-forget, so loading is not delayed by speech start-up.
        _ = AppServices.Speech.Dictation.PrewarmAsync();
        _ = EdgeTtsSpeech.PrewarmAsync();
        // Each subscription here is removed in OnUnloaded, so an unloaded panel stops refreshing
        // from service events.
        AppServices.Chat.StateChanged += Refresh;
        AppServices.Speech.Dictation.ListeningStateChanged += OnDictationListeningChanged;
        AppServices.Speech.SpeakingStateChanged += OnSpeakingStateChanged;
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _stageProTimer.Stop();
        AppServices.Chat.StateChanged -= Refresh;
        AppServices.Speech.Dictation.ListeningStateChanged -= OnDictationListeningChanged;
        AppServices.Speech.SpeakingStateChanged -= OnSpeakingStateChanged;
        InputBar.ApplyTalkDarkChrome(false);
        ChatChromeTheme.Current = ChatChromeTheme.Mode.Light;
    }

    public void SyncChrome() => Refresh();

    public async Task EnsureConversationStartedAsync()
    {
        // The flag can only turn on here; an empty chat leaves an earlier true value in place.
        _conversationStarted = AppServices.Chat.Messages.Count > 0 || _conversationStarted;
        Refresh();

        // Only the first assistant message is queued for speech, and only in talk mode. Its
        // speakable fields are filled in first.
        var firstAssistant = AppServices.Chat.Messages.FirstOrDefault(m =>
            string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase));
        if (firstAssistant != null && AppServices.Chat.TalkWithAiMode)
        {
            TalkWithAiResponses.EnsureSpeakableTalkFields(firstAssistant);
            UnityTalkSpeechCoordinator.QueuePendingSpeech(firstAssistant);
        }

        // There are no real awaits above, so the task completes synchronously.
        await Task.CompletedTask;
    }

    public async Task ToggleMicPublicAsync() => await HeroMic_ClickAsync();
    public async Task HeroMicPublicAsync() => await HeroMic_ClickAsync();

    public void ShowLanguagePicker(FrameworkElement anchor)
    {
        // The callback stores the chosen tag, applies it to speech and refreshes, so the language
        // code shown in the voice bar updates.
        SpeechLanguageFlyout.Show(anchor, _speechLanguageTag, tag =>
        {
            _speechLanguageTag = tag;
            AppServices.Speech.ApplySpeechLanguage(tag);
            Refresh();
        });
    }

    private void Refresh()
    {
        var chat = AppServices.Chat;
        // Recall Guru builds its own rows; every other tool maps each message to a row that keeps
        // its index.
        var rows = string.Equals(chat.CurrentToolDisplayName, "Recall Guru", StringComparison.OrdinalIgnoreCase)
            ? RecallGuruChatUi.BuildMessageRows(chat)
            : chat.Messages.Select((m, i) => new ChatMessageRow { Index = i, Message = m }).ToList();
        var last = chat.Messages.LastOrDefault();
        // Example key: "c1|4|False|assistant|120|m7". As a streamed reply grows, the content
        // length changes, so the list rebinds while text arrives. An update that keeps the same
        // length and id does not rebind.
        var messagesKey = $"{chat.CurrentChatId}|{rows.Count}|{chat.IsLoading}|{last?.Role}|{last?.Content?.Length ?? 0}|{last?.Id}";
        // A null ItemsSource forces the first bind even when the key happens to match.
        var messagesChanged = messagesKey != _lastMessagesKey || MessagesList.ItemsSource == null;
        if (messagesChanged)
        {
            _lastMessagesKey = messagesKey;
            MessagesList.ItemsSource = rows;
        }

        var hasMessages = rows.Count > 0;
        // An open insights or interview-complete overlay hides both the thinking bar and the empty
        // state.
        var debateInsightsOpen = DebateInsightsHost.Visibility == Visibility.Visible;
        var interviewCompleteOpen = InterviewCompleteHost.Visibility == Visibility.Visible;
        ThinkingBar.Visibility = chat.IsLoading && !debateInsightsOpen && !interviewCompleteOpen
            ? Visibility.Visible
            : Visibility.Collapsed;
        EmptyStatePanel.Visibility = !hasMessages && !debateInsightsOpen && !interviewCompleteOpen && !chat.IsLoading
            ? Visibility.Visible
            : Visibility.Collapsed;
        InputBar.AutoSendOnMicStop = chat.TalkWithAiMode;
        // This default subtitle can be overwritten right after by the StagePro countdown or the
        // interview progress text.
        ToolSubtitleText.Text = chat.ToolHeaderSubtitle ?? (chat.TalkWithAiMode ? "Talk with AI" : "Chat with AI");
        UpdateStageProProgressUi(chat);
        UpdateInterviewProgressUi(chat);
        DebateInsightsBtn.Visibility = chat.IsDebateMasterActive()
            ? Visibility.Visible
            : Visibility.Collapsed;
        // End Debate appears only after at least one round has been scored.
        EndDebateBtn.Visibility = chat.IsDebateMasterActive() && DebateRoundTracker.ScoredRounds(chat.Messages) > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        ViewFeedbackBtn.Visibility = chat.InterviewFeedbackReady
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The summary request fires once per chat id, and only after the debate is complete and no
        // reply is still loading.
        if (chat.IsDebateMasterActive()
            && chat.CurrentChatId != null
            && DebateRoundTracker.IsComplete(chat.Messages)
            && _debateSummaryShownForChatId != chat.CurrentChatId
            && !chat.IsLoading)
        {
            _debateSummaryShownForChatId = chat.CurrentChatId;
            RequestDebateSummary?.Invoke(this, chat.CurrentChatId);
        }
        // The tooltip is chosen by route id first and then by the active mode; the first match
        // wins.
        if (string.Equals(_toolRouteId, "researcher", StringComparison.OrdinalIgnoreCase))
            ToolTipService.SetToolTip(BackBtn, "Back to Researcher setup");
        else if (string.Equals(_toolRouteId, "career_launch", StringComparison.OrdinalIgnoreCase)
                 || chat.IsCareerLaunchInterviewActive())
            ToolTipService.SetToolTip(BackBtn, "Back to Career Launch");
        else if (string.Equals(_toolRouteId, "depression_control_buddy", StringComparison.OrdinalIgnoreCase)
                 || chat.IsMentalWellnessActive())
            ToolTipService.SetToolTip(BackBtn, "Back to Mental Wellness");
        else if (chat.IsStageProActive())
            ToolTipService.SetToolTip(BackBtn, "End practice");
        else
            ToolTipService.SetToolTip(BackBtn, "Go back");
        BackBtn.Visibility = Visibility.Visible;

        if (string.Equals(chat.CurrentToolDisplayName, "Recall Guru", StringComparison.OrdinalIgnoreCase))
        {
            RecallGuruHost.Visibility = Visibility.Visible;
            RecallGuruChatUi.UpdateMemorizePanel(RecallGuruPanel, chat.RecallGuru);
            // In Recall Guru, the current memorize state decides whether typing is locked. Other
            // tools always unlock input.
            InputBar.IsInputLocked = chat.RecallGuru.State.LocksUserInput;
        }
        else
        {
            RecallGuruPanel.HidePanel();
            RecallGuruHost.Visibility = Visibility.Collapsed;
            InputBar.IsInputLocked = false;
        }

        ExternalVoiceBar?.ApplyState(BuildVoiceUiState(chat, rows.Count));
        // Auto-scroll happens only when the list was just rebound, has rows, and the user has not
        // paused speech.
        if (messagesChanged && rows.Count > 0 && !AppServices.Speech.IsUserPaused)
        {
            ChatListScrollHelper.ScheduleScrollToEnd(MessagesList, false);
        }
    }

    private void UpdateStageProProgressUi(ChatService chat)
    {
        // Leaving StagePro stops the timer and clears the time-up flag, so a new session starts
        // fresh.
        if (!chat.IsStageProActive())
        {
            _stageProTimer.Stop();
            _stageProTimeUpHandled = false;
            return;
        }

        // Once time-up has been handled, the timer stays stopped.
        if (!_stageProTimer.IsEnabled && !_stageProTimeUpHandled)
            _stageProTimer.Start();

        // The duration falls back to 10 minutes when it cannot be parsed.
        var totalMin = StageProFeedbackHelper.ParseDurationMinutes(chat.StageProDuration, 10);
        var total = TimeSpan.FromMinutes(totalMin);
        // The start time is the earliest positive message timestamp in Unix milliseconds. With no
        // such message it is now, so the full duration remains. Example: a 10-minute session whose
        // first message was 9:30 ago has 00:30 left.
        var start = DateTimeOffset.FromUnixTimeMilliseconds(
            chat.Messages.Where(m => m.Timestamp > 0).Select(m => m.Timestamp)
                .DefaultIfEmpty(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).Min());
        var elapsed = DateTimeOffset.UtcNow - start;
        var remaining = total - elapsed;
        if (remaining < TimeSpan.Zero)
            remaining = TimeSpan.Zero;

        var scenario = string.IsNullOrWhiteSpace(chat.StageProScenario) ? "StagePro" : chat.StageProScenario;
        // Remaining time was clamped at zero above, so an overrun also lands in this branch.
        if (remaining == TimeSpan.Zero)
        {
            ToolSubtitleText.Text = $"{scenario} · Time's up";
            if (!_stageProTimeUpHandled)
            {
                _stageProTimeUpHandled = true;
                _stageProTimer.Stop();
                _ = EndStageProForTimeUpAsync();
            }
        }
        else
        {
            // Example: a "Pitch" scenario with 4 minutes 5 seconds remaining shows "Pitch · 04:05
            // left".
            ToolSubtitleText.Text = $"{scenario} · {remaining:mm\\:ss} left";
        }
    }

    /// <summary>
    /// Speech and avatar failures are ignored so that navigation home still happens.
    /// </summary>
    private async Task EndStageProForTimeUpAsync()
    {
        try
        {
            await AppServices.Speech.EndTalkSessionAsync();
            UnityAvatarBridge.Reset();
        }
        catch
        {
            // ignored
        }

        RequestHome?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Interview progress is derived only from the number of user messages.
    /// </summary>
    private void UpdateInterviewProgressUi(ChatService chat)
    {
        if (!chat.IsCareerLaunchInterviewActive())
        {
            _interviewCompletePromptShown = false;
            InterviewCompleteHost.Visibility = Visibility.Collapsed;
            return;
        }

        var role = chat.CareerLaunchRole ?? chat.ToolSessionTopic ?? "Interview";
        var userReplies = chat.Messages.Count(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase));
        if (chat.InterviewFeedbackReady)
        {
            ToolSubtitleText.Text = $"{role} · Interview complete";
            if (!_interviewCompletePromptShown)
            {
                _interviewCompletePromptShown = true;
                InterviewCompleteHost.Visibility = Visibility.Visible;
            }
            return;
        }

        InterviewCompleteHost.Visibility = Visibility.Collapsed;
        // Traced: 0 replies shows Introduction, 1 shows Getting started, 3 shows Question 2 of 10,
        // and 11 or more shows Generating feedback.
        if (userReplies <= 0)
        {
            ToolSubtitleText.Text = $"{role} · Introduction";
            return;
        }
        if (userReplies == 1)
        {
            ToolSubtitleText.Text = $"{role} · Getting started";
            return;
        }
        if (userReplies >= 11)
            ToolSubtitleText.Text = $"{role} · Generating feedback…";
        else
            ToolSubtitleText.Text = $"{role} · Question {Math.Clamp(userReplies - 1, 1, 10)} of 10";
    }

    /// <summary>
    /// Only hides the overlay. The shown flag stays set, so Refresh will not reopen it during this
    /// interview.
    /// </summary>
    private void InterviewStay_Click(object sender, RoutedEventArgs e)
    {
        InterviewCompleteHost.Visibility = Visibility.Collapsed;
    }

    private TalkVoiceUiState BuildVoiceUiState(ChatService chat, int messageCount)
    {
        // The instruction text and its bold flag depend on whether a reply is loading.
        var (text, bold) = TalkInstructionHelper.Resolve(chat.IsLoading, true);
        return new TalkVoiceUiState
        {
            UseCompactChrome = true,
            ShowVoiceChrome = true,
            ShowInstruction = true,
            InstructionText = text,
            InstructionBold = bold,
            ShowImageToggle = true,
            ImagesEnabled = chat.LandscapeImagesEnabled,
            LanguageShort = SpeechLanguages.ShortCode(_speechLanguageTag),
            MicListening = AppServices.Speech.Dictation.IsListening
        };
    }

    /// <summary>
    /// Toggles the mic. If it is listening, it stops, clears the input bar and sends any non-blank
    /// transcript. Otherwise it stops assistant playback, reapplies the language and starts
    /// dictation.
    /// </summary>
    private async Task HeroMic_ClickAsync()
    {
        try
        {
            _conversationStarted = true;
            var dictation = AppServices.Speech.Dictation;
            if (dictation.IsListening)
            {
                UnityAvatarBridge.OnUserListeningEnded();
                var text = await dictation.StopAsync();
                InputBar.Text = "";
                if (!string.IsNullOrWhiteSpace(text))
                {
                    await AppServices.Chat.SendMessageAsync(text);
                }
            }
            else
            {
                await AppServices.Speech.StopAssistantPlaybackAsync();
                AppServices.Speech.ApplySpeechLanguage(_speechLanguageTag);
                UnityAvatarBridge.OnUserListeningStarted();
                await dictation.PrewarmAsync();
                await dictation.StartAsync("");
            }
        }
        catch (Exception ex)
        {
            // The error appears both as a voice-bar instruction (setup message if one can be
            // extracted) and in a setup dialog.
            ExternalVoiceBar?.ShowInstruction(
                SpeechSetupRequiredException.TryWrap(ex, out var setup) ? setup.Message : ex.Message, true);
            await SpeechSetupDialog.ShowAsync(ex, ExternalVoiceBar?.DialogPlacementHost);
        }
    }

    /// <summary>
    /// Speech events may arrive off the UI thread, so Refresh is queued onto the dispatcher.
    /// </summary>
    private void OnDictationListeningChanged(bool listening) =>
        DispatcherQueue.TryEnqueue(Refresh);

    private void OnSpeakingStateChanged() =>
        DispatcherQueue.TryEnqueue(() => Refresh());

    /// <summary>
    /// This is an async void event handler, so exceptions from sending are not observed by the
    /// caller.
    /// </summary>
    private async void InputBar_SendRequested(object? sender, ChatSendRequest request)
    {
        await AppServices.Chat.SendMessageAsync(request.Text, request.ImagePath, request.FilePath);
    }

    private void InputBar_SpeechError(object? sender, string message)
    {
    }

    /// <summary>
    /// Toggles an inline insights panel in place of the message list. Its content loads only after
    /// the panel is shown.
    /// </summary>
    private async void DebateInsights_Click(object sender, RoutedEventArgs e)
    {
        if (!AppServices.Chat.IsDebateMasterActive())
            return;

        if (DebateInsightsHost.Visibility == Visibility.Visible)
        {
            HideDebateInsights();
            return;
        }

        MessagesList.Visibility = Visibility.Collapsed;
        ThinkingBar.Visibility = Visibility.Collapsed;
        // Cleared first so that repeated opens do not stack panels.
        DebateInsightsContent.Children.Clear();

        var (panel, load) = DebateInsightsDialog.BuildInlinePanel(AppServices.Chat);
        DebateInsightsContent.Children.Add(panel);
        DebateInsightsHost.Visibility = Visibility.Visible;
        await load();
    }

    private void DebateInsightsClose_Click(object sender, RoutedEventArgs e)
    {
        HideDebateInsights();
    }

    private void HideDebateInsights()
    {
        DebateInsightsHost.Visibility = Visibility.Collapsed;
        DebateInsightsContent.Children.Clear();
        MessagesList.Visibility = Visibility.Visible;
        // The thinking bar is restored from the current loading state rather than from what it was
        // before.
        ThinkingBar.Visibility = AppServices.Chat.IsLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ScrollChatToEndNow()
    {
        // There is nothing to scroll to when the list is empty.
        if (MessagesList.Items.Count == 0)
        {
            return;
        }

        ChatListScrollHelper.ScheduleScrollToEnd(MessagesList, true);
    }

    private async void Home_Click(object sender, RoutedEventArgs e)
    {
        await AppServices.Speech.EndTalkSessionAsync();
        AppServices.Chat.CancelPendingReplies();
        UnityAvatarBridge.Reset();
        RequestHome?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Routes that have a setup screen go back to it; all others go home.
    /// </summary>
    private async void Back_Click(object sender, RoutedEventArgs e)
    {
        await AppServices.Speech.EndTalkSessionAsync();
        AppServices.Chat.CancelPendingReplies();
        UnityAvatarBridge.Reset();
        if (UsesSetupBack(_toolRouteId))
        {
            RequestBack?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            RequestHome?.Invoke(this, EventArgs.Empty);
        }
    }

    private static bool UsesSetupBack(string toolRouteId)
    {
        // Uses an exact, case-sensitive match against the route id.
        return toolRouteId == "researcher"
               || toolRouteId == "career_launch"
               || toolRouteId == "depression_control_buddy";
    }

    private void ViewFeedback_Click(object sender, RoutedEventArgs e)
    {
        RequestHome?.Invoke(this, EventArgs.Empty);
    }

    private void EndDebate_Click(object sender, RoutedEventArgs e)
    {
        var chatId = AppServices.Chat.CurrentChatId;
        if (string.IsNullOrWhiteSpace(chatId))
            return;
        // Marking the chat here stops Refresh from requesting the same summary automatically.
        _debateSummaryShownForChatId = chatId;
        RequestDebateSummary?.Invoke(this, chatId);
    }

    public void FocusPrimaryControl()
    {
        try
        {
            // Focus failures are ignored.
            InputBar.Focus(FocusState.Programmatic);
        }
        catch
        {
            // ignored
        }
    }
}
