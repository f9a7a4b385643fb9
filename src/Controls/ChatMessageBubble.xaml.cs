/*
 * Renders one chat message as a bubble whose layout, brushes, labels and markdown come from the
 * ChatMessageRow in DataContext, and offers a per-message actions menu. ApplyRow rebuilds the
 * whole visual state and runs again whenever the data context, either show flag or the shared
 * chrome theme changes, so every visual choice should live there. SizeChanged only recomputes the
 * bubble's maximum width. Menu actions capture the row when the flyout opens and pass it on to the
 * app-wide chat, speech, share, clipboard and export services.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;
using Clipboard = Windows.ApplicationModel.DataTransfer.Clipboard;

namespace BellaLio.App.Controls;

public sealed partial class ChatMessageBubble : UserControl
{
    /// <summary>
    /// Defaults to true; any change re-runs ApplyRow so the more button's visibility follows at
    /// once.
    /// </summary>
    public static readonly DependencyProperty ShowActionsProperty =
        DependencyProperty.Register(
            nameof(ShowActions),
            typeof(bool),
            typeof(ChatMessageBubble),
            new PropertyMetadata(true, OnShowFlagsChanged));

    /// <summary>
    /// Defaults to false; talk-dark mode shows the metadata row even when this flag is false.
    /// </summary>
    public static readonly DependencyProperty ShowMetaLabelsProperty =
        DependencyProperty.Register(
            nameof(ShowMetaLabels),
            typeof(bool),
            typeof(ChatMessageBubble),
            new PropertyMetadata(false, OnShowFlagsChanged));

    public bool ShowActions
    {
        get => (bool)GetValue(ShowActionsProperty);
        set => SetValue(ShowActionsProperty, value);
    }

    public bool ShowMetaLabels
    {
        get => (bool)GetValue(ShowMetaLabelsProperty);
        set => SetValue(ShowMetaLabelsProperty, value);
    }

    public ChatMessageBubble()
    {
        InitializeComponent();
        MarkdownBody.ShowAiDisclaimer = false;
        // DataContextChanged is the main entry point; it re-applies everything when the control is
        // bound to another row.
        DataContextChanged += (_, _) => ApplyRow();
        // Only the width cap depends on the control's size, so resizing skips the full ApplyRow.
        SizeChanged += (_, _) => ApplyBubbleWidth();
        // Chrome theme updates can land after the first ApplyRow; subscribe so the row is re-applied
        // (metadata labels, more-button style and bubble brushes) once IsTalkDark is definitive.
        Loaded += (_, _) => ChatChromeTheme.Changed += OnChromeThemeChanged;
        // Unsubscribing from the static event stops theme changes from reaching a bubble that has
        // left the visual tree.
        Unloaded += (_, _) => ChatChromeTheme.Changed -= OnChromeThemeChanged;
    }

    private static void OnShowFlagsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The callback is static and shared by both flags, so it finds the instance through the
        // sender.
        if (d is ChatMessageBubble bubble) bubble.ApplyRow();
    }

    private void OnChromeThemeChanged(object? sender, EventArgs e) => ApplyRow();

    /// <summary>
    /// Null until a ChatMessageRow is bound, and also when the data context is any other type.
    /// </summary>
    private ChatMessageRow? Row => DataContext as ChatMessageRow;

    private void ApplyRow()
    {
        var row = Row;
        // The flag callbacks can fire before binding, so ApplyRow has nothing to do without a row.
        if (row is null) return;

        // User messages align right and every other role aligns left, for the panel, the bubble
        // and the metadata row alike.
        RootPanel.HorizontalAlignment = row.IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        BubbleBorder.HorizontalAlignment = row.IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        MetaRow.HorizontalAlignment = row.IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        ApplyBubbleWidth();

        MoreBtn.HorizontalAlignment = HorizontalAlignment.Left;
        MoreBtn.Style = (Style)Application.Current.Resources[
            ChatChromeTheme.IsTalkDark ? "TalkChatMessageMoreButton" : "ChatMessageMoreButton"];

        // Talk-dark forces the role and time labels on and, below, hides the more button. Actions
        // are then reached only by right-tapping the bubble.
        bool showMeta = ShowMetaLabels || ChatChromeTheme.IsTalkDark;
        MetaRow.Visibility = showMeta ? Visibility.Visible : Visibility.Collapsed;
        if (showMeta)
        {
            RoleLabel.Text = row.IsUser ? "You" : "BellaLio";
            TimeLabel.Text = FormatTimestamp(row.Message.Timestamp);
        }

        bool showMore = ShowActions && !ChatChromeTheme.IsTalkDark;
        MoreBtn.Visibility = showMore ? Visibility.Visible : Visibility.Collapsed;

        var message = row.Message;
        BubbleBorder.Background = ResolveBubbleBrush(message.Role);
        BubbleBorder.BorderBrush = ResolveBubbleBorderBrush(message.Role);
        MarkdownBody.TextBrush = ResolveTextBrush(message.Role);
        MarkdownBody.Markdown = ResolveBubbleMarkdown(message);

        var localPath = message.LocalImagePath;
        // The file is checked on every apply. A missing or blank path clears the image, so a
        // bubble that is re-bound does not keep the previous row's attachment.
        if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
        {
            AttachmentImage.Source = new BitmapImage(new Uri(localPath));
            AttachmentImage.Visibility = Visibility.Visible;
        }
        else
        {
            AttachmentImage.Source = null;
            AttachmentImage.Visibility = Visibility.Collapsed;
        }
    }

    private static string FormatTimestamp(long millis)
    {
        // Zero or negative values mean no timestamp. Out-of-range values make
        // FromUnixTimeMilliseconds throw, and the catch also turns those into an empty label.
        if (millis <= 0) return "";
        try
        {
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(millis).ToLocalTime();
            // Twelve-hour local time, so a message sent at 14:05 local shows as "2:05 PM", with
            // the AM/PM marker taken from the current culture.
            return dt.ToString("h:mm tt");
        }
        catch
        {
            return "";
        }
    }

    private void ApplyBubbleWidth()
    {
        // The bubble leaves 8 px of slack but never drops below 220. For example, a width of 300
        // gives 292 and a width of 100 gives 220. Before the first layout, ActualWidth is 0 and
        // the layout maximum is used.
        double available = ActualWidth > 0
            ? Math.Max(220, ActualWidth - 8)
            : ChatLayoutMetrics.BubbleMaxWidth;
        // The result is still capped at ChatLayoutMetrics.BubbleMaxWidth, so wide windows do not
        // stretch the bubble.
        BubbleBorder.MaxWidth = Math.Min(ChatLayoutMetrics.BubbleMaxWidth, available);
    }

    private static Brush ResolveBubbleBrush(string role)
    {
        // Only a case-insensitive "user" role gets user styling. Any other role, including null,
        // gets the assistant brushes from whichever key BrushKey picks.
        return ResolveResourceBrush(string.Equals(role, "user", StringComparison.OrdinalIgnoreCase)
            ? ChatChromeTheme.BrushKey("UserBubbleGradientBrush", "TalkUserBubbleGradientBrush")
            : ChatChromeTheme.BrushKey("AssistantBubbleFillBrush", "TalkAssistantBubbleFillBrush"));
    }

    private static Brush ResolveBubbleBorderBrush(string role)
    {
        return ResolveResourceBrush(string.Equals(role, "user", StringComparison.OrdinalIgnoreCase)
            ? ChatChromeTheme.BrushKey("UserBubbleBorderBrush", "TalkUserBubbleBorderBrush")
            : ChatChromeTheme.BrushKey("AssistantBubbleBorderBrush", "TalkAssistantBubbleBorderBrush"));
    }

    private static Brush ResolveTextBrush(string role)
    {
        return ResolveResourceBrush(string.Equals(role, "user", StringComparison.OrdinalIgnoreCase)
            ? ChatChromeTheme.BrushKey("UserBubbleTextBrush", "TalkUserBubbleTextBrush")
            : ChatChromeTheme.BrushKey("AssistantBubbleTextBrush", "TalkAssistantBubbleTextBrush"));
    }

    private static Brush ResolveResourceBrush(string key)
    {
        // A missing key, or a resource that is not a Brush, falls back to PrimaryTextBrush instead
        // of throwing an invalid cast.
        if (Application.Current.Resources.TryGetValue(key, out var value) && value is Brush brush)
            return brush;
        return (Brush)Application.Current.Resources["PrimaryTextBrush"];
    }

    /// <summary>
    /// User messages render verbatim. Assistant messages use the bubble display markdown
    /// with the confidence booster applied, falling back to the raw content and finally
    /// to the sanitized assistant text.
    /// </summary>
    private static string ResolveBubbleMarkdown(ChatMessage message)
    {
        if (string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase))
            return message.Content ?? "";

        string basis = TalkWithAiResponses.ConfidenceBoosterBubbleMarkdown(
            TalkWithAiResponses.BubbleDisplayMarkdown(message));
        // Whitespace-only output counts as empty, so each fallback step also replaces a blank
        // result.
        if (string.IsNullOrWhiteSpace(basis))
            basis = TalkWithAiResponses.ConfidenceBoosterBubbleMarkdown(message.Content ?? "");
        if (string.IsNullOrWhiteSpace(basis))
            basis = TalkWithAiResponses.SanitizeAssistantBubbleText(message.Content ?? "");
        return basis;
    }

    private void More_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Right-tap works when actions are enabled or in talk-dark, where the more button is
        // hidden. The flyout then anchors on the bubble itself.
        if (!ShowActions && !ChatChromeTheme.IsTalkDark) return;
        ShowActionsFlyout(BubbleBorder);
        e.Handled = true;
    }

    private void More_Click(object sender, RoutedEventArgs e) => ShowActionsFlyout(MoreBtn);

    private void ShowActionsFlyout(FrameworkElement anchor)
    {
        var row = Row;
        if (row is null) return;

        // The flyout is rebuilt on every open. Items depend on the role, and every handler closes
        // over the row as it was when the menu opened.
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.Bottom };

        if (row.IsUser)
        {
            var edit = new MenuFlyoutItem
            {
                Text = "Edit",
                Icon = new FontIcon { Glyph = "\uE70D" } // Edit (pencil)
            };
            edit.Click += async (_, _) => await EditMessageAsync(row);
            flyout.Items.Add(edit);
        }

        var copy = new MenuFlyoutItem { Text = "Copy", Icon = new FontIcon { Glyph = "\uE8C8" } };
        copy.Click += (_, _) => CopyMessage(row.Message);
        flyout.Items.Add(copy);

        if (!row.IsUser)
        {
            var speak = new MenuFlyoutItem { Text = "Speak", Icon = new FontIcon { Glyph = "\uE767" } };
            speak.Click += async (_, _) => await SpeakMessageAsync(row.Message);
            flyout.Items.Add(speak);
        }

        var share = new MenuFlyoutItem { Text = "Share", Icon = new FontIcon { Glyph = "\uE72D" } };
        share.Click += (_, _) => ShareMessage(row.Message);
        flyout.Items.Add(share);

        var pdf = new MenuFlyoutItem { Text = "Save as PDF", Icon = new FontIcon { Glyph = "\uEA90" } };
        pdf.Click += async (_, _) => await ExportPdfAsync(row.Message);
        flyout.Items.Add(pdf);

        var excel = new MenuFlyoutItem { Text = "Save as Excel", Icon = new FontIcon { Glyph = "\uE9F9" } };
        excel.Click += async (_, _) => await ExportExcelAsync(row.Message);
        flyout.Items.Add(excel);

        var delete = new MenuFlyoutItem
        {
            Text = "Delete",
            Icon = new FontIcon { Glyph = "\uE74D", Foreground = new SolidColorBrush(Microsoft.UI.Colors.IndianRed) },
        };
        // Deletes straight away, using the row's index as captured when the flyout opened.
        delete.Click += (_, _) => AppServices.Chat.DeleteMessage(row.Index);
        flyout.Items.Add(delete);

        flyout.ShowAt(anchor);
    }

    private static void CopyMessage(ChatMessage message)
    {
        // Copy, share and both exports use UserVisibleText rather than the markdown the bubble
        // renders.
        var text = TalkWithAiResponses.UserVisibleText(message);
        var pkg = new DataPackage();
        pkg.SetText(text);
        Clipboard.SetContent(pkg);
    }

    private static void ShareMessage(ChatMessage message)
    {
        var text = TalkWithAiResponses.UserVisibleText(message);
        var window = App.MainWindowInstance;
        // Sharing needs the main window's native handle, so without a main window the action does
        // nothing.
        if (window is null) return;
        var hwnd = WindowNative.GetWindowHandle(window);
        ShareHelper.ShareText(text, hwnd);
    }

    private async Task ExportPdfAsync(ChatMessage message)
    {
        var text = TalkWithAiResponses.UserVisibleText(message).Trim();
        // The text is trimmed first, so whitespace-only messages produce the "Nothing to export."
        // dialog instead of an empty file.
        if (string.IsNullOrWhiteSpace(text))
        {
            await ShowExportDialog("Export PDF", "Nothing to export.");
            return;
        }
        try
        {
            var title = string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase)
                ? "Chat message"
                : "Chat with AI";
            // The export runs on the thread pool to keep the UI thread free. Its returned path, or
            // any exception message, is then shown in a dialog.
            var path = await Task.Run(() => ChatDocumentExporter.ExportPdfToUserDocuments(title, text));
            await ShowExportDialog("PDF saved", path);
        }
        catch (Exception ex)
        {
            await ShowExportDialog("Could not create PDF", ex.Message);
        }
    }

    private async Task ExportExcelAsync(ChatMessage message)
    {
        var text = TalkWithAiResponses.UserVisibleText(message).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            await ShowExportDialog("Export Excel", "Nothing to export.");
            return;
        }
        try
        {
            var title = string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase)
                ? "Chat message"
                : "Chat with AI";
            // Same flow as the PDF export, differing only in the exporter call and the dialog
            // texts.
            var path = await Task.Run(() => ChatDocumentExporter.ExportExcelToUserDocuments(title, text));
            await ShowExportDialog("Excel saved", path);
        }
        catch (Exception ex)
        {
            await ShowExportDialog("Could not create Excel", ex.Message);
        }
    }

    private async Task ShowExportDialog(string title, string message)
    {
        // A WinUI 3 ContentDialog must have a XamlRoot, so it borrows this control's root.
        var dlg = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = XamlRoot,
        };
        await dlg.ShowAsync();
    }

    private static async Task SpeakMessageAsync(ChatMessage message)
    {
        try
        {
            // Assistant messages go through the talk-specific speech path, and every other role
            // speaks the raw content. The menu offers Speak only for non-user rows.
            if (string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                await AppServices.Speech.SpeakTalkMessageAsync(message);
            else
                await AppServices.Speech.SpeakAsync(message.Content);
        }
        catch (Exception ex)
        {
            // Other speech failures are swallowed. When TryWrap yields a setup error, the settings
            // URI is launched without awaiting it.
            SpeechSetupRequiredException.TryWrap(ex, out var setup);
            if (setup is not null)
                _ = Windows.System.Launcher.LaunchUriAsync(new Uri(setup.SettingsUri));
        }
    }

    private async Task EditMessageAsync(ChatMessageRow row)
    {
        var textBox = new TextBox
        {
            Text = row.Message.Content,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120,
            MaxHeight = 240,
        };
        var dlg = new ContentDialog
        {
            Title = "Edit message",
            Content = textBox,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        var result = await dlg.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // Cancelling, or saving text that is empty after trimming, leaves the message
            // unchanged. Otherwise the edit goes to the chat service by row index.
            var newText = textBox.Text.Trim();
            if (newText.Length > 0)
                await AppServices.Chat.EditMessageAsync(row.Index, newText);
        }
    }
}
