/*
 * Builds a preview and editor pair for generated teaching content inside a host panel, with one
 * button that switches between them. A local editingSource flag decides which card shows, and
 * Refresh applies it to the label, the cards and the button; both the button click and text
 * changes call it. SetContent later replaces the text and, through the callback stored in the
 * editor's Tag, recomputes the mode without access to Attach's locals. Children are added in a
 * fixed order: hint, label, preview card, editor card, button, disclaimer.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Controls;

namespace BellaLio.App.Helpers;

public static class TeachersArtifactUi
{
    public static (MarkdownTextPresenter preview, TextBox editor) Attach(
        Panel host,
        ToolStepUi ui,
        string? content,
        string? placeholder = null)
    {
        host.Children.Add(new TextBlock
        {
            Text = "Preview is the formatted plan. Tap Edit source only if you want to change the wording.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            Margin = new Thickness(2, 0, 0, 4)
        });

        var srcLabel = new TextBlock
        {
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            Margin = new Thickness(2, 4, 0, 0)
        };

        var preview = new MarkdownTextPresenter
        {
            Markdown = content ?? "",
            DisplayMode = MarkdownDisplayMode.Assistant,
            ShowAiDisclaimer = false
        };
        var previewCard = ui.WrapFormCard(preview);

        var editor = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 280,
            PlaceholderText = placeholder ?? "Generate content, then edit before exporting.",
            Text = content ?? ""
        };
        var editorCard = ui.WrapFormCard(editor);

        var editButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 4, 0, 0)
        };

        // With no content the pair starts in source mode, so a fresh artifact opens on the empty
        // editor instead of a blank preview.
        var editingSource = string.IsNullOrWhiteSpace(content);

        void Refresh()
        {
            if (editingSource)
            {
                srcLabel.Text = "Edit source";
                previewCard.Visibility = Visibility.Collapsed;
                editorCard.Visibility = Visibility.Visible;
                editButton.Content = "Done — show preview";
                // The toggle is hidden while the editor is blank, so the user cannot switch to an
                // empty preview.
                editButton.Visibility = string.IsNullOrWhiteSpace(editor.Text)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
            else
            {
                srcLabel.Text = "Preview";
                // The preview is reloaded from the editor on each switch to preview mode, which
                // carries over edits made in source mode.
                preview.Markdown = editor.Text ?? "";
                previewCard.Visibility = string.IsNullOrWhiteSpace(editor.Text)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                editorCard.Visibility = Visibility.Collapsed;
                editButton.Content = "Edit source";
                editButton.Visibility = string.IsNullOrWhiteSpace(editor.Text)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        editButton.Click += (_, _) =>
        {
            editingSource = !editingSource;
            Refresh();
        };

        editor.TextChanged += (_, _) =>
        {
            // The preview markdown follows every keystroke, even while its card is hidden.
            preview.Markdown = editor.Text ?? "";
            // In preview mode a full Refresh is needed because clearing the text must also hide
            // the preview card; in source mode only the button's visibility can change.
            if (!editingSource)
                Refresh();
            else
                editButton.Visibility = string.IsNullOrWhiteSpace(editor.Text)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
        };

        // Stores a mode callback on the editor so SetContent can switch to preview (or to source
        // when the text is blank) without holding the local state.
        editor.Tag = new Action(() =>
        {
            editingSource = string.IsNullOrWhiteSpace(editor.Text);
            Refresh();
        });

        host.Children.Add(srcLabel);
        host.Children.Add(previewCard);
        host.Children.Add(editorCard);
        host.Children.Add(editButton);
        host.Children.Add(new AiDisclaimerTag { Margin = new Thickness(0, 4, 0, 0) });

        // This first Refresh sets the label, button text and card visibility; without it both
        // cards would show and the button would have no content.
        Refresh();
        return (preview, editor);
    }

    public static void SetContent(MarkdownTextPresenter? preview, TextBox? editor, string? text)
    {
        // Setting the text raises TextChanged, which updates the preview under the current mode;
        // the Tag callback below then derives the mode again from the new text.
        if (editor != null)
            editor.Text = text;
        if (preview != null)
        {
            preview.Markdown = text;
            preview.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // An editor not created by Attach has no Action in its Tag, so only its text and the
        // preview are updated.
        if (editor?.Tag is Action show)
            show();
    }
}
