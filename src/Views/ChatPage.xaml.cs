/*
 * Mirrors the shared chat service's state into the UI: the message list, empty and loading
 * indicators, an error bar, per-tool action buttons, suggestion chips and a history list. History
 * is shown either as a docked sidebar on wide windows or as an overlay drawer on narrow ones. The
 * constructor subscribes Refresh to the service's StateChanged event, and OnLoaded also calls it
 * after loading sessions. Refresh is the central pass that recomputes every visible element from
 * service state. Buttons and chips either send text through the chat service or navigate through
 * the main window's Go methods.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Windows.System;

namespace BellaLio.App.Views;

public sealed partial class ChatPage : Page
{
    /// <summary>
    /// Root width in pixels at or above which the history sidebar can be docked; below it only the
    /// drawer is offered.
    /// </summary>
    private const double WideSidebarBreakpoint = 1180;

    /// <summary>
    /// Cast once in the constructor and used for every navigation; the cast throws if the app's
    /// main window is not a MainWindow.
    /// </summary>
    private readonly MainWindow _shell;
    /// <summary>
    /// Kept in this order so that index i matches both the default suggestion strings and the
    /// researcher follow-up chips.
    /// </summary>
    private readonly Button[] _suggestionButtons;
    /// <summary>
    /// Makes the tool-session sidebar default apply at most once per load; OnLoaded resets it to
    /// false.
    /// </summary>
    private bool _appliedToolSidebarDefault;
    /// <summary>
    /// Unfiltered snapshot of the service's sessions, taken in UpdateDrawerUi; ApplySessionFilter
    /// always filters from this copy.
    /// </summary>
    private List<ChatSession> _allSessions = [];
    /// <summary>
    /// The user's docking choice; it only has an effect when the root is at least
    /// WideSidebarBreakpoint wide.
    /// </summary>
    private bool _desktopSidebarVisible = true;
    /// <summary>
    /// Fingerprint of the rows last bound to MessagesList, compared in Refresh to skip rebinding
    /// when nothing relevant changed.
    /// </summary>
    private string? _lastMessagesKey;
    /// <summary>
    /// Chat id whose debate summary was already opened automatically, so Refresh does not navigate
    /// there twice for the same chat.
    /// </summary>
    private string? _debateSummaryShownForChatId;

    public ChatPage()
    {
        // Must run first, because every named element used below is created here.
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance;
        _suggestionButtons = [Suggestion0, Suggestion1, Suggestion2, Suggestion3];
        BellaLio.App.Helpers.ChatListScrollHelper.EnableUserWheelScroll(MessagesList);
        // Removed again in OnUnloaded.
        AppServices.Chat.StateChanged += Refresh;
        // Activating any session row closes the drawer.
        ChatSessionRow.SessionActivated += OnSessionActivated;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DrawerSearchBox.TextChanged += DrawerSearch_TextChanged;
        SidebarSearchBox.TextChanged += SidebarSearch_TextChanged;
        RootGrid.SizeChanged += RootGrid_SizeChanged;
        MainHost.SizeChanged += (_, _) => UpdateLayoutMetrics();
        // Ensures a current chat exists before the first Refresh builds its message key.
        if (AppServices.Chat.CurrentChatId == null)
            AppServices.Chat.NewChat();
        // These texts are only initial values; UpdateRecallGuruUi replaces them on every Refresh.
        InputBar.PlaceholderText = "Type a message…";
        // In talk mode, stopping the mic does not send automatically; Refresh reapplies this on
        // every state change.
        InputBar.AutoSendOnMicStop = !AppServices.Chat.TalkWithAiMode;
        EmptyTitleText.Text = "What can I help you with?";
        EmptySubtitleText.Text = "Type a message or tap a suggestion to get started.";
        DrawerSearchBox.PlaceholderText = "Search chats";
        SidebarSearchBox.PlaceholderText = "Search chats";
        // Bounded by the shorter of the two arrays, so with three strings the fourth button keeps
        // its XAML content.
        for (var i = 0; i < _suggestionButtons.Length && i < BellaLio.App.Copy.CopyStrings.Chat.Suggestions.Length; i++)
            _suggestionButtons[i].Content = BellaLio.App.Copy.CopyStrings.Chat.Suggestions[i];
        RecallGuruPanel.ReadyClicked += (_, _) =>
        {
            // Any exception from skipping the memorize step is swallowed, so the click never
            // escapes this handler.
            try
            {
                AppServices.Chat.RecallGuru.SkipMemorizeNow(AppServices.Chat);
            }
            catch
            {
                /* ignore */
            }
        };
    }

    private void OnSessionActivated(object? sender, EventArgs e) => CloseDrawer();

    /// <summary>
    /// The order matters: the flag is reset so a tool default can apply for this load, layout is
    /// settled before the drawer closes, and sessions are loaded before Refresh binds the history
    /// lists.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        _appliedToolSidebarDefault = false;
        ApplyToolSessionSidebarDefault();
        UpdateResponsiveLayout();
        CloseDrawer();
        UpdateDrawerUi();
        AppServices.Chat.LoadSessions();
        Refresh();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // Only these two handlers are detached; the ones attached to child elements and to the
        // page's own Loaded and Unloaded events stay attached.
        AppServices.Chat.StateChanged -= Refresh;
        ChatSessionRow.SessionActivated -= OnSessionActivated;
    }

    /// <summary>
    /// A resize can cross the breakpoint and also changes the bubble width, so both are recomputed.
    /// </summary>
    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveLayout();
        UpdateLayoutMetrics();
    }

    /// <summary>
    /// Docks the sidebar only when wide and the user flag is set; MainHost then sits alone in
    /// column 1, otherwise it spans both columns from column 0. For example, at width 1000 the
    /// sidebar collapses and the menu button shows; at 1300 with the flag set the sidebar shows and
    /// the expand button hides.
    /// </summary>
    private void UpdateResponsiveLayout()
    {
        ApplyToolSessionSidebarDefault();
        var isWide = RootGrid.ActualWidth >= WideSidebarBreakpoint;
        var showDesktopSidebar = isWide && _desktopSidebarVisible;
        SidebarHost.Visibility = showDesktopSidebar ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(MainHost, showDesktopSidebar ? 1 : 0);
        Grid.SetColumnSpan(MainHost, showDesktopSidebar ? 1 : 2);

        // With a tool session and a docked sidebar, the header's new-chat and home buttons are
        // hidden.
        var hideHeaderActions = showDesktopSidebar && AppServices.Chat.HasActiveToolSession();
        if (isWide)
        {
            MenuBtn.Visibility = Visibility.Collapsed;
            SidebarExpandBtn.Visibility = showDesktopSidebar ? Visibility.Collapsed : Visibility.Visible;
            HeaderNewChatBtn.Visibility = hideHeaderActions ? Visibility.Collapsed : Visibility.Visible;
            HeaderHomeBtn.Visibility = hideHeaderActions ? Visibility.Collapsed : Visibility.Visible;
            // Reaching the wide layout closes any open drawer.
            CloseDrawer();
        }
        else
        {
            MenuBtn.Visibility = Visibility.Visible;
            SidebarExpandBtn.Visibility = Visibility.Collapsed;
            HeaderNewChatBtn.Visibility = Visibility.Visible;
            HeaderHomeBtn.Visibility = Visibility.Visible;
        }

        // The left margin shrinks from 16 to 12 when the sidebar sits next to the main area.
        MainHost.Margin = showDesktopSidebar
            ? new Thickness(12, 14, 16, 14)
            : new Thickness(16, 14, 16, 14);
    }

    private void SidebarCollapse_Click(object sender, RoutedEventArgs e)
    {
        _desktopSidebarVisible = false;
        UpdateResponsiveLayout();
        UpdateLayoutMetrics();
    }

    private void SidebarExpand_Click(object sender, RoutedEventArgs e)
    {
        // On a wide window this re-docks the sidebar; on a narrow one it opens or closes the
        // drawer instead.
        if (RootGrid.ActualWidth >= WideSidebarBreakpoint)
        {
            _desktopSidebarVisible = true;
            UpdateResponsiveLayout();
            UpdateLayoutMetrics();
        }
        else
            ToggleDrawer();
    }

    private void UpdateLayoutMetrics()
    {
        // Before MainHost has been measured its ActualWidth is 0, so the root width is used
        // instead.
        var width = MainHost.ActualWidth > 0 ? MainHost.ActualWidth : RootGrid.ActualWidth;
        // Written to a static setting that is shared with the message templates rather than kept
        // per page.
        ChatLayoutMetrics.BubbleMaxWidth = PageLayoutMetrics.ChatBubbleMaxWidth(width);
    }

    /// <summary>Tool chats open with History collapsed until the user expands it.</summary>
    private void ApplyToolSessionSidebarDefault()
    {
        // Once applied, later calls return at once, so Refresh and resizes do not collapse a
        // sidebar the user re-expanded. Without an active tool session the flag stays false, so
        // the default can still apply if a tool session starts during this load.
        if (_appliedToolSidebarDefault)
            return;
        if (!AppServices.Chat.HasActiveToolSession())
            return;

        _desktopSidebarVisible = false;
        _appliedToolSidebarDefault = true;
    }

    /// <summary>
    /// Runs on every StateChanged event and on load; each call rebuilds all visible state from the
    /// service, so it must stay idempotent.
    /// </summary>
    private void Refresh()
    {
        var chat = AppServices.Chat;
        ApplyToolSessionSidebarDefault();
        UpdateResponsiveLayout();
        // Recall Guru chats get rows built by RecallGuruChatUi; every other chat maps each message
        // to a row that carries its position index.
        var rows = string.Equals(chat.CurrentToolDisplayName, "Recall Guru", StringComparison.OrdinalIgnoreCase)
            ? RecallGuruChatUi.BuildMessageRows(chat)
            : chat.Messages.Select((m, i) => new ChatMessageRow { Index = i, Message = m }).ToList();
        var last = chat.Messages.LastOrDefault();
        // Combines chat id, row count, loading flag and the last message's role, text length and
        // id, e.g. "c1|4|False|assistant|120|m9". Streamed text that grows changes the length and
        // so the key.
        var messagesKey = $"{chat.CurrentChatId}|{rows.Count}|{chat.IsLoading}|{last?.Role}|{last?.Content?.Length ?? 0}|{last?.Id}";
        // Rebinding happens when one of these values differs or nothing has been bound yet.
        var messagesChanged = messagesKey != _lastMessagesKey || MessagesList.ItemsSource == null;
        if (messagesChanged)
        {
            _lastMessagesKey = messagesKey;
            // Do not Clear() IRVirtualizingSourceCollection (IItemsRange.Count crash).
            MessagesList.ItemsSource = rows;
        }

        // Loading with rows shows the small thinking pill; loading with no rows shows the
        // full-page loader instead.
        var empty = rows.Count == 0;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ThinkingPill.Visibility = chat.IsLoading && rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PageLoading.Visibility = chat.IsLoading && empty ? Visibility.Visible : Visibility.Collapsed;
        InputBar.AutoSendOnMicStop = !chat.TalkWithAiMode;
        InputBar.IsMicVisible = true;

        // Tool names are compared case-insensitively here, in UpdateRecallGuruUi and in
        // UpdateResearcherFollowUpChips.
        if (string.Equals(chat.CurrentToolDisplayName, "Recall Guru", StringComparison.OrdinalIgnoreCase))
            RecallGuruChatUi.UpdateMemorizePanel(RecallGuruPanel, chat.RecallGuru);
        else
            RecallGuruPanel.HidePanel();

        UpdateRecallGuruUi(chat, rows.Count);

        UpdateConfidenceLadderPanel(chat);

        // The review button needs an analysis longer than 80 characters; exactly 80 keeps it
        // hidden.
        var lastAnalysis = chat.LastWriteCheckAnalysis;
        WriteCheckReviewBtn.Visibility = chat.IsWriteCheckActive()
            && lastAnalysis != null
            && lastAnalysis.Length > 80
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Shown once the chat holds at least two user messages, counting roles case-insensitively.
        BeMySummaryBtn.Visibility = chat.IsBeMyActive()
            && chat.Messages.Count(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)) >= 2
            ? Visibility.Visible
            : Visibility.Collapsed;

        var lastAssistant = chat.LastAssistantContent;
        // Shown only when the parser finds at least one habit entry; null content is parsed as an
        // empty string.
        HabitScheduleBtn.Visibility = chat.IsHabitCraftActive()
            && HabitEntriesParser.Parse(lastAssistant ?? "").Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The research brief needs more than 80 characters of assistant text, and the supervisor
        // review below needs more than 60.
        ResearchBriefBtn.Visibility = chat.IsResearcherActive()
            && lastAssistant != null
            && lastAssistant.Length > 80
            ? Visibility.Visible
            : Visibility.Collapsed;

        SupervisorReviewBtn.Visibility = chat.IsSupervisorActive()
            && lastAssistant != null
            && lastAssistant.Length > 60
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Runs after the tool buttons and may overwrite the content and visibility of the
        // suggestion buttons.
        UpdateResearcherFollowUpChips(chat, lastAssistant);

        var isDebate = chat.IsDebateMasterActive();
        // Ending the debate is offered only after at least one scored round.
        EndDebateBtn.Visibility = isDebate && DebateRoundTracker.ScoredRounds(chat.Messages) > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateToolHeader(chat.CurrentToolDisplayName);
        UpdateDrawerUi();
        // Every refresh marks the Chat segment active and Talk inactive.
        SetModeSegment(false);

        // Opens the summary automatically once per chat, when all rounds are complete and no reply
        // is loading. The id is stored before navigating so that a Refresh caused by the
        // navigation cannot open it again.
        if (isDebate && chat.CurrentChatId != null && DebateRoundTracker.IsComplete(chat.Messages)
            && _debateSummaryShownForChatId != chat.CurrentChatId && !chat.IsLoading)
        {
            _debateSummaryShownForChatId = chat.CurrentChatId;
            _shell.GoDebateSummary(new DebateSummaryNav { ChatId = chat.CurrentChatId });
        }
        // Scrolls only after a rebind that has rows, and not while the user has paused speech.
        if (messagesChanged && rows.Count > 0 && !AppServices.Speech.IsUserPaused)
            ChatListScrollHelper.ScheduleScrollToEnd(MessagesList);
        // An error overrides the thinking pill set above, so the two never show together.
        if (!string.IsNullOrEmpty(chat.Error))
        {
            ErrorBar.Message = chat.Error;
            ErrorBar.IsOpen = true;
            ThinkingPill.Visibility = Visibility.Collapsed;
        }
        else
            ErrorBar.IsOpen = false;
    }

    private void UpdateToolHeader(string? toolDisplayName)
    {
        // With no tool name the header falls back to the plain chat title and hides all tool
        // controls.
        if (string.IsNullOrWhiteSpace(toolDisplayName))
        {
            HeaderToolIcon.Visibility = Visibility.Collapsed;
            HeaderSubtitle.Text = "Chat with AI";
            DebateInsightsBtn.Visibility = Visibility.Collapsed;
            ToolBackBtn.Visibility = Visibility.Collapsed;
            return;
        }

        // Matches a home app either by title or by the API name mapped from its id,
        // case-insensitively; the first match wins.
        var app = AppConstants.HomeApps.FirstOrDefault(a =>
            string.Equals(a.Title, toolDisplayName, StringComparison.OrdinalIgnoreCase)
            || (AppConstants.ToolApiNames.TryGetValue(a.Id, out var api)
                && string.Equals(api, toolDisplayName, StringComparison.OrdinalIgnoreCase)));
        // Falls back to a default glyph when no home app matches.
        HeaderToolIcon.Glyph = app?.IconGlyph ?? "\uE71D";
        HeaderToolIcon.Visibility = Visibility.Visible;
        var chat = AppServices.Chat;
        // A subtitle from the service takes precedence over the tool name.
        HeaderSubtitle.Text = chat.ToolHeaderSubtitle ?? toolDisplayName;
        DebateInsightsBtn.Visibility = chat.IsDebateMasterActive() ? Visibility.Visible : Visibility.Collapsed;
        // The back button appears for these three tool kinds; ToolBack_Click picks the destination
        // for each.
        ToolBackBtn.Visibility = chat.IsResearcherActive()
            || chat.IsCareerLaunchInterviewActive()
            || chat.IsMentalWellnessActive()
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void DebateInsights_Click(object sender, RoutedEventArgs e)
    {
        // The dialog receives this page's XamlRoot so it opens over this window.
        await DebateInsightsDialog.ShowAsync(XamlRoot, AppServices.Chat);
    }

    private async void BeMySummary_Click(object sender, RoutedEventArgs e)
    {
        await BeMySessionSummaryDialog.ShowAsync(XamlRoot, AppServices.Chat);
    }

    private void HabitSchedule_Click(object sender, RoutedEventArgs e)
    {
        var chat = AppServices.Chat;
        // The last assistant reply is parsed again at click time; with no entries nothing happens.
        var entries = HabitEntriesParser.Parse(chat.LastAssistantContent ?? "");
        if (entries.Count == 0)
            return;

        _shell.GoHabitSchedule(new HabitScheduleNav
        {
            Topic = chat.ToolSessionTopic ?? "Habits",
            Entries = entries
        });
    }

    private void ResearchBrief_Click(object sender, RoutedEventArgs e)
    {
        var chat = AppServices.Chat;
        var md = chat.LastAssistantContent;
        // Blank content returns without navigating; topic and depth fall back to "Research" and
        // "Survey".
        if (string.IsNullOrWhiteSpace(md))
            return;
        _shell.GoResearchBrief(new ResearchBriefNav
        {
            Title = chat.ToolSessionTopic ?? "Research",
            Markdown = md,
            Depth = chat.ResearchDepth ?? "Survey"
        });
    }

    private void SupervisorReview_Click(object sender, RoutedEventArgs e)
    {
        var chat = AppServices.Chat;
        var md = chat.LastAssistantContent;
        // Blank content returns without navigating; a missing topic becomes "Task".
        if (string.IsNullOrWhiteSpace(md))
            return;
        _shell.GoSupervisorReview(new SupervisorReviewNav
        {
            TaskTitle = chat.ToolSessionTopic ?? "Task",
            FeedbackMarkdown = md
        });
    }

    private void UpdateConfidenceLadderPanel(ChatService chat)
    {
        // Children are cleared first so repeated Refresh calls do not stack duplicate ladders.
        ConfidenceLadderPanel.Children.Clear();
        if (!chat.IsConfidenceBoosterActive())
        {
            ConfidenceLadderHost.Visibility = Visibility.Collapsed;
            return;
        }

        // Takes the last message with the assistant role straight from the message list.
        var last = chat.Messages.LastOrDefault(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase))?.Content;
        var ladder = last != null ? ConfidenceLadderParser.TryParse(last) : null;
        // A reply that does not parse, or a ladder with no steps, hides the whole panel.
        if (ladder == null || ladder.Steps.Count == 0)
        {
            ConfidenceLadderHost.Visibility = Visibility.Collapsed;
            return;
        }

        ConfidenceLadderHost.Visibility = Visibility.Visible;
        ConfidenceLadderPanel.Children.Add(new TextBlock
        {
            Text = "Confidence ladder",
            FontWeight = FontWeights.SemiBold
        });
        for (var i = 0; i < ladder.Steps.Count; i++)
        {
            // Steps are numbered from 1, e.g. "1. first step".
            ConfidenceLadderPanel.Children.Add(new TextBlock
            {
                Text = $"{i + 1}. {ladder.Steps[i]}",
                TextWrapping = TextWrapping.Wrap
            });
        }

        if (ladder.Tasks.Count > 0)
        {
            ConfidenceLadderPanel.Children.Add(new TextBlock
            {
                Text = "Micro-actions",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 0)
            });
            // At most four micro-actions are shown, however many were parsed.
            foreach (var t in ladder.Tasks.Take(4))
            {
                ConfidenceLadderPanel.Children.Add(new TextBlock
                {
                    Text = "• " + t,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Opacity = 0.9
                });
            }
        }
    }

    private void WriteCheckReview_Click(object sender, RoutedEventArgs e)
    {
        var chat = AppServices.Chat;
        var md = chat.LastWriteCheckAnalysis;
        // Uses the stored write-check analysis, not the last assistant reply; a blank one returns.
        if (string.IsNullOrWhiteSpace(md))
            return;
        _shell.GoWriteCheckReview(new WriteCheckReviewNav
        {
            TaskTitle = chat.ToolSessionTopic ?? "Writing task",
            AnalysisMarkdown = md
        });
    }

    private void EndDebate_Click(object sender, RoutedEventArgs e)
    {
        var chat = AppServices.Chat;
        // Does nothing without a current chat or outside a debate session.
        if (chat.CurrentChatId == null || !chat.IsDebateMasterActive())
            return;
        _shell.GoDebateSummary(new DebateSummaryNav { ChatId = chat.CurrentChatId });
    }

    private void UpdateDrawerUi()
    {
        // Takes a fresh snapshot of the sessions, then filters it and fills the profile fields of
        // both the sidebar and the drawer.
        _allSessions = AppServices.Chat.Sessions.ToList();
        ApplySessionFilter();

        var initials = ProfileInitials();
        // Without a signed-in user this is "Guest", which ProfileDisplayName maps back to "Guest".
        var email = AppServices.Auth.CurrentUser?.Email ?? "Guest";
        var displayName = ProfileDisplayName(email);

        SidebarProfileInitials.Text = initials;
        DrawerProfileInitials.Text = initials;
        SidebarProfileName.Text = displayName;
        DrawerProfileName.Text = displayName;
        SidebarProfileEmail.Text = email;
        ToolTipService.SetToolTip(SidebarProfileEmail, email);
        DrawerProfileEmail.Text = email;
        ToolTipService.SetToolTip(DrawerProfileEmail, email);
    }

    private static string ProfileDisplayName(string email)
    {
        // Builds a name from the part before '@' by splitting on space, dot, underscore and hyphen
        // and capitalizing each part: "first.last@host" gives "First Last", and "AB_cd" gives "Ab
        // Cd".
        if (string.IsNullOrWhiteSpace(email) || email == "Guest")
            return "Guest";

        // Without an '@', the whole string is treated as the local part.
        var local = email.Contains('@') ? email[..email.IndexOf('@')] : email;
        var parts = local.Split([' ', '.', '_', '-'], StringSplitOptions.RemoveEmptyEntries);
        // A local part made only of separators, e.g. "..", returns the email unchanged.
        if (parts.Length == 0)
            return email;

        return string.Join(' ', parts.Select(p =>
            char.ToUpperInvariant(p[0]) + (p.Length > 1 ? p[1..].ToLowerInvariant() : "")));
    }

    private void ApplySessionFilter()
    {
        var drawerQuery = DrawerSearchBox?.Text?.Trim() ?? "";
        var sidebarQuery = SidebarSearchBox?.Text?.Trim() ?? "";
        // Only the search box of the visible container is used; the other box's text is ignored.
        var query = SidebarHost.Visibility == Visibility.Visible ? sidebarQuery : drawerQuery;
        var filtered = string.IsNullOrEmpty(query)
            ? _allSessions
            : _allSessions.Where(s => s.Title.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        // Both lists get the same filtered list, so they always show matching sessions.
        SessionsList.ItemsSource = filtered;
        SidebarSessionsList.ItemsSource = filtered;
    }

    private static string ProfileInitials()
    {
        // Takes the first letter of at most two parts of the local part: "first.last@host" gives
        // "FL", and no parts gives "U".
        var email = AppServices.Auth.CurrentUser?.Email ?? "";
        var local = email.Contains('@') ? email[..email.IndexOf('@')] : email;
        var parts = local.Split([' ', '.', '_', '-'], StringSplitOptions.RemoveEmptyEntries);
        var initials = string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
        return string.IsNullOrEmpty(initials) ? "U" : initials;
    }

    private void OpenDrawer()
    {
        // Does nothing while the sidebar is docked, so the drawer and the sidebar never show
        // together.
        if (SidebarHost.Visibility == Visibility.Visible)
            return;

        DrawerPanel.Visibility = Visibility.Visible;
        DrawerScrim.Visibility = Visibility.Visible;
        // Programmatic text changes are ignored by the search handler, so the filter is reapplied
        // explicitly below.
        DrawerSearchBox.Text = "";
        ApplySessionFilter();
    }

    private void CloseDrawer()
    {
        DrawerPanel.Visibility = Visibility.Collapsed;
        DrawerScrim.Visibility = Visibility.Collapsed;
        // Clears the query without refiltering; OpenDrawer refilters the next time the drawer
        // opens.
        DrawerSearchBox.Text = "";
    }

    private void ToggleDrawer()
    {
        if (DrawerPanel.Visibility == Visibility.Visible)
            CloseDrawer();
        else
            OpenDrawer();
    }

    private void Menu_Click(object sender, RoutedEventArgs e) => ToggleDrawer();

    private void DrawerScrim_Tapped(object sender, TappedRoutedEventArgs e) => CloseDrawer();

    private void CloseDrawer_Click(object sender, RoutedEventArgs e) => CloseDrawer();

    private void Home_Click(object sender, RoutedEventArgs e) => _shell.GoHome();

    /// <summary>
    /// Checks researcher, then career interview, then mental wellness; any other chat goes back in
    /// the frame, or home when there is no back entry.
    /// </summary>
    private void ToolBack_Click(object sender, RoutedEventArgs e)
    {
        if (AppServices.Chat.IsResearcherActive())
        {
            _shell.GoTool("researcher");
            return;
        }

        if (AppServices.Chat.IsCareerLaunchInterviewActive())
        {
            // Interview feedback is cleared before leaving for Career Launch.
            AppServices.Chat.ClearInterviewFeedback();
            _shell.GoCareerLaunch();
            return;
        }

        if (AppServices.Chat.IsMentalWellnessActive())
        {
            _shell.GoTool("depression_control_buddy");
            return;
        }

        if (_shell.RootFrame.CanGoBack)
            _shell.GoBack();
        else
            _shell.GoHome();
    }

    /// <summary>
    /// Tapping the profile row behaves like the profile button: close the drawer, then open
    /// settings.
    /// </summary>
    private void ProfileRow_Tapped(object sender, TappedRoutedEventArgs e) => DrawerProfile_Click(sender, e);

    private void DrawerProfile_Click(object sender, RoutedEventArgs e)
    {
        CloseDrawer();
        _shell.GoSettings();
    }

    private void DrawerSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Ignores programmatic changes such as the clearing done in OpenDrawer and CloseDrawer.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.ProgrammaticChange)
            return;
        ApplySessionFilter();
    }

    private void SidebarSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        if (args.Reason == AutoSuggestionBoxTextChangeReason.ProgrammaticChange)
            return;
        ApplySessionFilter();
    }

    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        // The segment is reset before the service creates the new chat.
        SetModeSegment(false);
        AppServices.Chat.NewChat();
        CloseDrawer();
    }

    /// <summary>
    /// Landscape, Portrait and TalkWithAi all go through the same handler.
    /// </summary>
    private void Landscape_Click(object sender, RoutedEventArgs e) => TalkWithAi_Click(sender, e);

    private void Portrait_Click(object sender, RoutedEventArgs e) => TalkWithAi_Click(sender, e);

    private void TalkWithAi_Click(object sender, RoutedEventArgs e)
    {
        // If the launcher refuses, nothing changes: the segment, drawer and mode stay as they
        // were.
        if (!ToolLauncher.TryLaunchTalk(_shell, sender as FrameworkElement))
            return;
        SetModeSegment(true);
        CloseDrawer();
        var chat = AppServices.Chat;
        // A tool session with its own Unity target turns on talk mode before navigating there;
        // otherwise the generic Unity view opens.
        if (chat.TryGetActiveToolUnityNav(out var nav))
        {
            chat.TalkWithAiMode = true;
            _shell.GoToolUnity(nav!);
        }
        else
            _shell.GoUnity("actraa");
    }

    private void SetModeSegment(bool talkActive)
    {
        // The active style goes to both Talk segments and the other style to both Chat segments,
        // so sidebar and drawer always look the same.
        var activeSegment = talkActive ? (Style)Application.Current.Resources["SidebarModeSegmentActiveButton"] : (Style)Application.Current.Resources["SidebarModeSegmentButton"];
        var inactiveSegment = talkActive ? (Style)Application.Current.Resources["SidebarModeSegmentButton"] : (Style)Application.Current.Resources["SidebarModeSegmentActiveButton"];
        SidebarTalkSeg.Style = activeSegment;
        DrawerTalkSeg.Style = activeSegment;
        SidebarChatSeg.Style = inactiveSegment;
        DrawerChatSeg.Style = inactiveSegment;
        ToolTipService.SetToolTip(SidebarTalkSeg, talkActive ? "Talk (active)" : "Talk with AI");
        ToolTipService.SetToolTip(DrawerTalkSeg, talkActive ? "Talk (active)" : "Talk with AI");
        ToolTipService.SetToolTip(SidebarChatSeg, talkActive ? "Chat with AI" : "Chat (active)");
        ToolTipService.SetToolTip(DrawerChatSeg, talkActive ? "Chat with AI" : "Chat (active)");
    }

    private void UpdateRecallGuruUi(ChatService chat, int messageRowCount)
    {
        // Any non-Recall-Guru chat hides the chips and unlocks input.
        if (!string.Equals(chat.CurrentToolDisplayName, "Recall Guru", StringComparison.OrdinalIgnoreCase))
        {
            RecallGuruChipsPanel.Visibility = Visibility.Collapsed;
            InputBar.IsInputLocked = false;
            // Any other chat gets the plain chat's texts back, replacing those a Recall Guru chat set.
            InputBar.PlaceholderText = BellaLio.App.Copy.CopyStrings.Chat.Placeholder;
            EmptyTitleText.Text = BellaLio.App.Copy.CopyStrings.Chat.EmptyTitle;
            EmptySubtitleText.Text = BellaLio.App.Copy.CopyStrings.Chat.EmptySubtitle;
            return;
        }

        var state = chat.RecallGuru.State;
        // Chips show only while the chat waits for a topic or for the choice of text source.
        var showChips = state is RecallGuruState.AwaitingRecallTopic or RecallGuruState.AwaitingTextSourceChoice;
        RecallGuruChipsPanel.Visibility = showChips ? Visibility.Visible : Visibility.Collapsed;

        RecallChipGenerate.Content = "Generate text with AI";
        RecallChipPaste.Content = "Paste my own study text";
        // While the state locks input, the lock message takes precedence over every per-state
        // placeholder.
        InputBar.IsInputLocked = state.LocksUserInput;
        InputBar.PlaceholderText = state.LocksUserInput ? "Memorize the passage — input unlocks when the timer ends"
            : state switch
            {
                RecallGuruState.AwaitingRecallTopic => "What do you want to recall?",
                RecallGuruState.AwaitingTextSourceChoice => "Type generate or paste",
                RecallGuruState.AwaitingUserMemorizeText => "Paste the passage to memorize…",
                RecallGuruState.AwaitingRecall => "Write what you remember…",
                _ => "Type a message…"
            };

        // Only the topic state replaces the empty-state text; other Recall Guru states keep the
        // text already shown.
        if (state is RecallGuruState.AwaitingRecallTopic)
        {
            EmptyTitleText.Text = "What do you want to recall?";
            EmptySubtitleText.Text =
                "1. Read  2. Memorize  3. Test recall — type a topic, then Generate or Paste.";
        }
    }

    private async void RecallGuruChip_Click(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not buttons with a non-empty string label.
        if (sender is not Button { Content: string label } || string.IsNullOrEmpty(label))
            return;
        // "Generate text with AI" sends "generate"; any other label sends "paste".
        var token = string.Equals(label, "Generate text with AI", StringComparison.OrdinalIgnoreCase)
            ? "generate"
            : "paste";
        await AppServices.Chat.SendMessageAsync(token);
    }

    private void UpdateResearcherFollowUpChips(ChatService chat, string? lastAssistant)
    {
        // Recall Guru chats leave the suggestion buttons untouched.
        if (string.Equals(chat.CurrentToolDisplayName, "Recall Guru", StringComparison.OrdinalIgnoreCase))
            return;

        // When any of these conditions holds, the default suggestions come back and every button
        // shown is made visible again.
        if (!chat.IsResearcherActive()
            || ResearcherResponseParser.IsSurveyDepth(chat.ResearchDepth)
            || string.IsNullOrWhiteSpace(lastAssistant)
            || lastAssistant.Length < 80
            || chat.Messages.Count == 0)
        {
            for (var i = 0; i < _suggestionButtons.Length && i < BellaLio.App.Copy.CopyStrings.Chat.Suggestions.Length; i++)
            {
                _suggestionButtons[i].Content = BellaLio.App.Copy.CopyStrings.Chat.Suggestions[i];
                _suggestionButtons[i].Visibility = Visibility.Visible;
            }
            return;
        }

        // Two fixed chips plus up to two angles taken from the reply; with one angle there are
        // three chips, and the fourth button is emptied and collapsed.
        var chips = new List<string> { "Find sources", "Refine the brief" };
        chips.AddRange(ResearcherResponseParser.ExtractAngles(lastAssistant, 2));
        for (var i = 0; i < _suggestionButtons.Length; i++)
        {
            _suggestionButtons[i].Content = i < chips.Count ? chips[i] : "";
            _suggestionButtons[i].Visibility = i < chips.Count ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private async void Suggestion_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Content: string text } || string.IsNullOrEmpty(text))
            return;
        // In a researcher session that is not at survey depth, chip text is turned into a command:
        // "Find sources" becomes "/sources", other text not starting with '/' gets a "/deepdive "
        // prefix.
        if (AppServices.Chat.IsResearcherActive() && !ResearcherResponseParser.IsSurveyDepth(AppServices.Chat.ResearchDepth))
        {
            if (string.Equals(text, "Find sources", StringComparison.OrdinalIgnoreCase))
                text = "/sources";
            else if (string.Equals(text, "Refine the brief", StringComparison.OrdinalIgnoreCase))
                text = "Refine the brief: go deeper on the weakest claim and sharpen next steps.";
            else if (!text.StartsWith('/'))
                text = "/deepdive " + text;
        }
        await AppServices.Chat.SendMessageAsync(text);
    }

    private async void InputBar_SendRequested(object? sender, ChatSendRequest request)
    {
        // Sends the text along with any image and file paths from the input bar.
        await AppServices.Chat.SendMessageAsync(request.Text, request.ImagePath, request.FilePath);
    }

    private void InputBar_SpeechError(object? sender, string message)
    {
        // Speech errors are not stored on the chat service, so the next Refresh without a service
        // error closes this bar.
        ErrorBar.Message = ApiErrorMessages.FromRawError(message);
        ErrorBar.IsOpen = true;
    }

    private void ErrorBar_CloseButtonClick(InfoBar sender, object args)
    {
        // The service error is cleared too; otherwise the next Refresh would reopen the bar.
        AppServices.Chat.ClearError();
        ErrorBar.IsOpen = false;
    }
}
