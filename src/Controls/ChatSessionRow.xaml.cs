/*
 * Shows one chat session as a clickable row with its title, its formatted last-message time and a
 * highlighted look when its id equals the chat service's CurrentChatId. The session arrives
 * through either the Session dependency property or the DataContext, and both paths end in
 * ApplySession, which also reruns on the UI thread whenever the chat service raises StateChanged
 * while the row is loaded. A press on the row selects the chat and raises the static
 * SessionActivated event, and the inline delete button and the right-click menu both delete
 * through the chat service.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Windows.UI;

namespace BellaLio.App.Controls;

public sealed partial class ChatSessionRow : UserControl
{
    public static readonly DependencyProperty SessionProperty = DependencyProperty.Register(
        nameof(Session),
        typeof(ChatSession),
        typeof(ChatSessionRow),
        new PropertyMetadata(null, OnSessionChanged));

    public ChatSession? Session
    {
        get => (ChatSession?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    public ChatSessionRow()
    {
        InitializeComponent();
        // When the row gets a new item, a ChatSession context is copied into Session. ApplySession
        // runs on every context change, so a context that is not a ChatSession just redraws
        // whatever Session already holds.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ChatSession row)
                Session = row;
            ApplySession();
        };
        // The handler is attached only while the row is in the visual tree, so a removed row stops
        // reacting to chat changes.
        Loaded += (_, _) => AppServices.Chat.StateChanged += OnChatStateChanged;
        Unloaded += (_, _) => AppServices.Chat.StateChanged -= OnChatStateChanged;
    }

    private static void OnSessionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ChatSessionRow row)
            row.ApplySession();
    }

    private void OnChatStateChanged()
    {
        // StateChanged is not assumed to arrive on the UI thread, so the redraw is queued onto
        // this control's dispatcher instead of touching elements directly.
        DispatcherQueue.TryEnqueue(ApplySession);
    }

    private void ApplySession()
    {
        var session = Session;
        if (session == null)
            return;

        TitleText.Text = session.Title;
        TimeText.Text = ChatSessionFormat.FormatLastMessageTime(session.LastMessageTime);

        // The comparison is ordinal, so ids must match character for character, with no case or
        // culture folding.
        bool selected = string.Equals(
            session.Id,
            AppServices.Chat.CurrentChatId,
            StringComparison.Ordinal);

        RootBorder.Background = selected
            ? (Brush)Application.Current.Resources["InfoCardBgBrush"]
            : new SolidColorBrush(Microsoft.UI.Colors.White);
        RootBorder.BorderBrush = selected
            ? (Brush)Application.Current.Resources["PrimaryBlueBrush"]
            : new SolidColorBrush(Color.FromArgb(255, 229, 231, 235));
        SelectedIcon.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The event is static, so one subscriber hears activations from every row, and the sender is
    /// the row that was pressed.
    /// </summary>
    public static event EventHandler? SessionActivated;

    private void ActivateSession()
    {
        if (Session == null)
            return;

        AppServices.Chat.SelectChat(Session.Id);
        SessionActivated?.Invoke(this, EventArgs.Empty);
    }

    private void Root_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // A press on the inline delete button or anything inside it must not also select the chat,
        // so the row checks the press source before activating.
        if (e.OriginalSource is FrameworkElement original && IsDeleteButton(original))
            return;

        ActivateSession();
    }

    private static bool IsDeleteButton(FrameworkElement? element)
    {
        // Walks up the Parent chain from the pressed element and stops at the first parent that is
        // not a FrameworkElement.
        for (FrameworkElement? current = element; current != null; current = current.Parent as FrameworkElement)
        {
            // The delete button is recognised by string content equal to the same glyph the
            // context menu's delete item uses.
            if (current is Button button && button.Content as string == "\uE74D")
                return true;
        }

        return false;
    }

    private void Root_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (Session == null)
            return;

        var flyout = new MenuFlyout();
        var delete = new MenuFlyoutItem
        {
            Text = "Delete chat",
            Icon = new FontIcon { Glyph = "\uE74D" },
        };
        // The session id is taken when the menu opens, not when the item is clicked.
        var sessionId = Session.Id;
        delete.Click += (_, _) => AppServices.Chat.DeleteChat(sessionId);
        flyout.Items.Add(delete);
        flyout.ShowAt(RootBorder, e.GetPosition(RootBorder));
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Reads Session when the button is clicked, so it deletes whatever session the row shows
        // at that moment.
        if (Session == null)
            return;
        AppServices.Chat.DeleteChat(Session.Id);
    }
}
