/*
 * Builds the writing review step and sends a draft to the WriteCheck tool. A tinted header shows
 * the task title and type, plus the citation style when the type is "citation". Below it are a
 * draft box with a live word count and a review button. On a click the draft is kept in _draft and
 * RequestWriteCheckFeedbackAsync posts it and returns cleaned feedback. The feedback is then saved
 * to the results store and tool history before the shell opens the review page with the title and
 * markdown. Empty feedback and exceptions end in an error notice through ShowWriteCheckDialog, and
 * the loading layer is hidden on every path.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Windows.UI;

namespace BellaLio.App.Views;

public sealed partial class ToolFlowPage
{
    // ── Write Notes ──
    private void BuildWriteNotesStep()
    {
        var ui = new ToolStepUi(_config);
        var accent = ToolTheme.AccentColor(_config.DisplayName);
        // Each accent channel is moved 88% of the way toward white. A channel of 100 becomes 100 +
        // 155 × 0.88 = 236.4, which rounds to 236.
        var light = Windows.UI.Color.FromArgb(255,
            (byte)Math.Round(accent.R + (255 - accent.R) * 0.88),
            (byte)Math.Round(accent.G + (255 - accent.G) * 0.88),
            (byte)Math.Round(accent.B + (255 - accent.B) * 0.88));

        var headerBox = new Border
        {
            Background = new SolidColorBrush(light),
            BorderBrush = ToolTheme.AccentBrush(_config.DisplayName),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 4)
        };

        var headerStack = new StackPanel { Spacing = 6 };
        headerStack.Children.Add(new TextBlock
        {
            Text = "Writing studio",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = ToolTheme.AccentBrush(_config.DisplayName)
        });
        headerStack.Children.Add(new TextBlock
        {
            Text = _taskTitle,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
        });
        var metaRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        metaRow.Children.Add(WriteCheckMetaChip(WriteCheckTaskTypes.LabelFor(_writeTaskTypeId), accent));
        // The citation style chip appears only when the task type is "citation", ignoring case.
        // The save and request code use the same test.
        if (string.Equals(_writeTaskTypeId, "citation", StringComparison.OrdinalIgnoreCase))
            metaRow.Children.Add(WriteCheckMetaChip(_citationStyle, accent));
        headerStack.Children.Add(metaRow);
        headerBox.Child = headerStack;
        StepHost.Children.Add(headerBox);

        var form = ui.BeginForm();
        form.Children.Add(new TextBlock
        {
            Text = "Your draft",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
        });

        var wordCountText = new TextBlock
        {
            Text = "0 words",
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var notes = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 340,
            Text = _draft,
            PlaceholderText = "Write or paste your draft here…",
            Style = (Style)Application.Current.Resources["ToolFormInput"],
            FontSize = 14,
            Padding = new Thickness(14),
        };
        notes.TextChanged += (_, _) =>
        {
            // Words are runs of characters between spaces, newlines, carriage returns or tabs,
            // with empty pieces dropped. "a  b\nc" counts as 3, and an empty box counts as 0.
            // Other whitespace characters do not split words.
            var wc = notes.Text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            wordCountText.Text = $"{wc} words";
        };
        // The count is also computed once here, because the handler was attached after Text was
        // set from _draft.
        var wc0 = notes.Text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
        wordCountText.Text = $"{wc0} words";

        form.Children.Add(notes);
        form.Children.Add(wordCountText);
        form.Children.Add(new TextBlock
        {
            Text = "Tip: paste the full draft you want reviewed. Longer drafts get more useful feedback.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
        });

        // The button starts enabled only if the prefilled draft has non-whitespace text.
        var cta = ui.CreateCta("Review my writing", !string.IsNullOrWhiteSpace(notes.Text));
        ToolStepUi.BindCtaToInput(ui, cta, notes);
        cta.Click += async (_, _) =>
        {
            // The text is copied to _draft before the blank check, so even a blank draft is kept.
            // A blank draft then returns without any request.
            _draft = notes.Text;
            if (string.IsNullOrWhiteSpace(_draft))
                return;

            // The finally block hides the loading layer on every way out: success, empty feedback,
            // or exception.
            LoadingLayer.Show();
            try
            {
                var analysis = await RequestWriteCheckFeedbackAsync(_draft);
                // Blank feedback counts as a failure and nothing is saved or opened.
                if (string.IsNullOrWhiteSpace(analysis))
                {
                    await ShowWriteCheckDialog("Review failed", "No feedback was returned. Try again.");
                    return;
                }

                // The citation style is stored only for citation tasks and is null for every other
                // type.
                WriteCheckResultsStore.Save(
                    _taskTitle,
                    _writeTaskTypeId,
                    string.Equals(_writeTaskTypeId, "citation", StringComparison.OrdinalIgnoreCase) ? _citationStyle : null,
                    analysis);

                ToolHistoryStore.SaveWriteCheckTask(_taskTitle);

                _shell.GoWriteCheckReview(new WriteCheckReviewNav
                {
                    TaskTitle = _taskTitle,
                    AnalysisMarkdown = analysis
                });
            }
            catch (Exception ex)
            {
                // Every exception lands here, including the InvalidOperationException thrown for
                // API error fields, and becomes a friendly message.
                await ShowWriteCheckDialog("Could not review", ApiErrorMessages.FromException(ex));
            }
            finally
            {
                LoadingLayer.Hide();
            }
        };
        form.Children.Add(cta);

        StepHost.Children.Add(ui.WrapFormCard(form));
    }

    // ── Shared Write Check API helpers ──
    private async Task<string> RequestWriteCheckFeedbackAsync(string draft)
    {
        // The Hindi/Marathi tag is taken from the draft first and from the title if the draft
        // gives none. It is sent only when non-blank.
        var langTag = LanguageAutoDetector.DetectHindiMarathiTag(draft)
                      ?? LanguageAutoDetector.DetectHindiMarathiTag(_taskTitle);

        // WriteCheck needs a non-empty keyword — use the draft itself.
        var wordToSend = draft.Trim();
        // The keyword is the trimmed draft cut to 600 characters, so a 1000-character draft sends
        // its first 600. An empty result falls back to the trimmed title, then to "Hi.". The full
        // untrimmed draft still goes in the "draft" parameter.
        if (wordToSend.Length > 600)
            wordToSend = wordToSend.Substring(0, 600);
        if (wordToSend.Length == 0)
            wordToSend = _taskTitle.Trim();
        if (wordToSend.Length == 0)
            wordToSend = "Hi.";

        var parms = new Dictionary<string, string>
        {
            ["stage"] = "START",
            ["topic"] = _taskTitle,
            ["title"] = _taskTitle,
            ["draft"] = draft,
            ["model"] = "Texiq AI",
            ["task_type"] = _writeTaskTypeId,
            ["selected_steps"] = ""
        };
        if (string.Equals(_writeTaskTypeId, "citation", StringComparison.OrdinalIgnoreCase))
            parms["citation_style"] = _citationStyle;
        if (!string.IsNullOrWhiteSpace(langTag))
            parms["language"] = langTag;

        var req = new ApiRequest
        {
            Keyword = wordToSend,
            Tool = "WriteCheck",
            Params = parms
        };

        var response = await AppServices.Api.PostAsync(req);
        // Either a non-blank Error or a non-blank FailReason aborts with an exception, and no
        // response text is used.
        if (!string.IsNullOrWhiteSpace(response.Error) || !string.IsNullOrWhiteSpace(response.FailReason))
            throw new InvalidOperationException(ApiErrorMessages.FromResponse(response));

        // Null response text becomes empty. The text is sanitized, cleaned as markdown and
        // trimmed, so a whitespace-only reply returns "" and the caller treats it as a failed
        // review.
        var text = ChatMarkdownUtils.CleanupStudyLessonMarkdown(
            TalkWithAiResponses.SanitizeAssistantBubbleText(response.ResponseText ?? "")).Trim();

        return text;
    }

    /// <summary>
    /// Shows an error notice instead of a dialog and returns a completed task, so callers can await
    /// it like an async call.
    /// </summary>
    private Task ShowWriteCheckDialog(string title, string content)
    {
        UiNotice.ShowError(this, $"{title}: {UiNotice.FriendlyMessage(content)}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A corner radius of 999 gives the chip fully rounded ends. Its white background sits inside
    /// an accent border, with the label drawn in the accent color.
    /// </summary>
    private static Border WriteCheckMetaChip(string label, Color accent) => new()
    {
        Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
        BorderBrush = new SolidColorBrush(accent),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(10, 4, 10, 4),
        Child = new TextBlock
        {
            Text = label,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(accent)
        }
    };
}
