/*
 * Shows a session recap in a light-themed dialog. ToolTalkSummaryHelper.BuildSummary turns the
 * chat messages into Markdown, which a MarkdownTextPresenter renders inside a scroll area, with a
 * single Done button.
 */
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class ToolTalkSummaryDialog
{
    public static async Task ShowAsync(
        Microsoft.UI.Xaml.XamlRoot xamlRoot,
        string toolDisplayName,
        string? topic,
        IReadOnlyList<ChatMessage> messages)
    {
        var markdown = ToolTalkSummaryHelper.BuildSummary(messages, toolDisplayName, topic);
        // MaxHeight 420 on the ScrollViewer makes a long summary scroll instead of stretching the
        // dialog. The XamlRoot has to be set for a ContentDialog to display.
        var dialog = new ContentDialog
        {
            Title = "Nice work",
            RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Light,
            Content = new ScrollViewer
            {
                MaxHeight = 420,
                Content = new Controls.MarkdownTextPresenter
                {
                    DisplayMode = MarkdownDisplayMode.Assistant,
                    Markdown = markdown,
                    MaxWidth = 480
                }
            },
            PrimaryButtonText = "Done",
            XamlRoot = xamlRoot,
            DefaultButton = ContentDialogButton.Primary
        };

        await ContentDialogGate.ShowAsync(dialog);
    }
}
