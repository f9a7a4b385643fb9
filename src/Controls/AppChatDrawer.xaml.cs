/*
 * Side drawer that lists chat sessions from AppServices.Chat with a search filter, shows the
 * user's initials and a welcome line, and tints its background from ToolDisplayName. It subscribes
 * to chat-state and session-activation events on Loaded and removes them on Unloaded, so it
 * refreshes only while it is in the visual tree. Button clicks are passed on as events for the
 * host to handle. The drawer itself only swaps the Talk/Chat segment styles.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Controls;

public sealed partial class AppChatDrawer : UserControl
{
    /// <summary>
    /// Changing the tool name re-tints the background immediately, without waiting for a Refresh.
    /// </summary>
    public static readonly DependencyProperty ToolDisplayNameProperty =
        DependencyProperty.Register(
            nameof(ToolDisplayName),
            typeof(string),
            typeof(AppChatDrawer),
            new PropertyMetadata(null, (d, _) =>
            {
                if (d is AppChatDrawer drawer)
                    drawer.ApplyBackgroundTint();
            }));

    public string? ToolDisplayName
    {
        get => (string?)GetValue(ToolDisplayNameProperty);
        set => SetValue(ToolDisplayNameProperty, value);
    }

    public event EventHandler? NewChatRequested;
    public event EventHandler? HomeRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? TalkWithAiRequested;

    /// <summary>
    /// Snapshot of the sessions taken in Refresh. The search filter always works over this copy, so
    /// typing does not re-read the service.
    /// </summary>
    private List<ChatSession> _allSessions = [];

    public AppChatDrawer()
    {
        InitializeComponent();
        SearchBox.PlaceholderText = "Search chats";
        Loaded += (_, _) =>
        {
            AppServices.Chat.StateChanged += OnChatStateChanged;
            ChatSessionRow.SessionActivated += OnSessionActivated;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            AppServices.Chat.StateChanged -= OnChatStateChanged;
            ChatSessionRow.SessionActivated -= OnSessionActivated;
        };
    }

    public void Refresh()
    {
        _allSessions = AppServices.Chat.Sessions.ToList();
        ProfileBtn.Content = ProfileInitials();
        WelcomeText.Text = CopyStrings.Drawer.WelcomeBack(AppServices.Auth.CurrentUser?.Email ?? "Guest");
        // Every refresh resets the mode segment to Chat.
        SetModeSegment(false);
        ApplySessionFilter();
        ApplyBackgroundTint();
    }

    public void ClearSearch()
    {
        SearchBox.Text = "";
        ApplySessionFilter();
    }

    private void OnChatStateChanged()
    {
        // Refresh touches UI elements, so it is queued onto this control's dispatcher queue
        // instead of running in the raiser's context.
        DispatcherQueue.TryEnqueue(Refresh);
    }

    private void OnSessionActivated(object? sender, EventArgs e)
    {
        SessionActivated?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? SessionActivated;

    private void ApplyBackgroundTint()
    {
        RootGrid.Background = ToolTheme.ChatDrawerBackgroundBrush(ToolDisplayName);
    }

    private void ApplySessionFilter()
    {
        // A blank query shows every session. Otherwise the filter keeps titles containing the
        // query as a case-insensitive substring; for example, "tax" matches "Tax return".
        var query = SearchBox?.Text?.Trim() ?? "";
        SessionsList.ItemsSource = string.IsNullOrEmpty(query)
            ? _allSessions
            : _allSessions
                .Where(s => s.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    /// <summary>
    /// Takes the text before the first '@' and splits it on space, dot, underscore and hyphen. It
    /// then uppercases the first letter of up to two pieces: "first.last@host" gives "FL" and
    /// "admin@host" gives "A". No user, or no pieces, gives "U".
    /// </summary>
    private static string ProfileInitials()
    {
        var email = AppServices.Auth.CurrentUser?.Email ?? "";
        var name = email.Contains('@') ? email[..email.IndexOf('@')] : email;
        var parts = name.Split(new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
        var initials = string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
        return string.IsNullOrEmpty(initials) ? "U" : initials;
    }

    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // ClearSearch sets the text in code and then filters by itself, so programmatic changes
        // are skipped here to avoid filtering twice.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.ProgrammaticChange)
            return;

        ApplySessionFilter();
    }

    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        SetModeSegment(false);
        NewChatRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Home_Click(object sender, RoutedEventArgs e)
    {
        HomeRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Profile_Click(object sender, RoutedEventArgs e)
    {
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void TalkSeg_Click(object sender, RoutedEventArgs e)
    {
        SetModeSegment(true);
        TalkWithAiRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The Chat segment behaves exactly like the New chat button, including resetting the segment
    /// style.
    /// </summary>
    private void ChatSeg_Click(object sender, RoutedEventArgs e)
    {
        NewChat_Click(sender, e);
    }

    private void SetModeSegment(bool talkActive)
    {
        // Exactly one of the two segments gets the active style at any time.
        TalkSeg.Style = (Style)Application.Current.Resources[talkActive ? "SidebarModeSegmentActiveButton" : "SidebarModeSegmentButton"];
        ChatSeg.Style = (Style)Application.Current.Resources[talkActive ? "SidebarModeSegmentButton" : "SidebarModeSegmentActiveButton"];
    }
}
