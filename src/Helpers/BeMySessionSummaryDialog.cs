/*
 * Shows a session summary dialog for an active "Be my…" session. The dialog opens at once with a
 * placeholder text. The summary is fetched in the background and written into that same text
 * block, with a locally built summary used if the fetch throws. For roles containing "HR", a
 * secondary button leads to Career Launch.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class BeMySessionSummaryDialog
{
    public static async Task ShowAsync(XamlRoot xamlRoot, ChatService chat)
    {
        // Nothing is shown when no "Be my…" session is running.
        if (!chat.IsBeMyActive())
            return;

        var role = chat.ToolSessionTopic ?? "your role";
        var body = new TextBlock
        {
            Text = "Preparing session summary…",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 480
        };

        var dialog = new ContentDialog
        {
            Title = $"Session summary · {role}",
            Content = new ScrollViewer { MaxHeight = 360, Content = body },
            PrimaryButtonText = "Done",
            SecondaryButtonText = role.Contains("HR", StringComparison.OrdinalIgnoreCase)
                ? "Career Launch"
                : "",
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Light,
            DefaultButton = ContentDialogButton.Primary
        };

        // Not awaited, so the dialog opens immediately and the text updates while it is visible.
        // LoadSummaryAsync catches its own exceptions.
        _ = LoadSummaryAsync(body, chat);
        var result = await ContentDialogGate.ShowAsync(dialog);
        if (result == ContentDialogResult.Secondary &&
            App.MainWindowInstance is MainWindow mw)
        {
            mw.GoCareerLaunch();
        }
    }

    private static async Task LoadSummaryAsync(TextBlock bodyText, ChatService chat)
    {
        try
        {
            var summary = await BeMySessionSummaryHelper.FetchSummaryAsync(chat);
            bodyText.Text = summary;
        }
        catch (Exception ex)
        {
            // The fallback builds its summary from the chat messages and appends the exception
            // message in parentheses.
            bodyText.Text = BeMySessionSummaryHelper.BuildLocalSummary(
                chat.Messages,
                chat.ToolSessionTopic ?? "your role") + $"\n\n({ex.Message})";
        }
    }
}
