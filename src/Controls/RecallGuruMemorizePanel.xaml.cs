/*
 * Shows a passage to memorize with a countdown bar and a Ready button, or a placeholder once the
 * passage is hidden. The caller drives it by calling Apply on each tick or state change; the
 * button only raises ReadyClicked.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Helpers;

namespace BellaLio.App.Controls;

/// <summary>
/// Passage prep with visual countdown until the learner confirms they are ready.
/// </summary>
public sealed partial class RecallGuruMemorizePanel : UserControl
{
    public event RoutedEventHandler? ReadyClicked;

    public RecallGuruMemorizePanel()
    {
        InitializeComponent();
        // Memorize passages never show the AI disclaimer; Apply sets this again each time.
        PassageBody.ShowAiDisclaimer = false;
        if (Application.Current.Resources.TryGetValue("PrimaryTextBrush", out var brush)
            && brush is Microsoft.UI.Xaml.Media.Brush textBrush)
        {
            PassageBody.TextBrush = textBrush;
        }
    }

    public void Apply(string? passage, int secondsLeft, int totalSeconds, bool hidden)
    {
        Visibility = Visibility.Visible;
        // Clamping total to at least 1 avoids division by zero, and a negative remaining time
        // counts as 0.
        var total = Math.Max(1, totalSeconds);
        var left = Math.Max(0, secondsLeft);
        // For example, 12 seconds left of 30 gives a ratio of 0.4; in the hidden state the ratio
        // is 0.
        var ratio = hidden ? 0d : left / (double)total;

        CountdownPanel.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
        CountdownBar.Value = ratio;
        CountdownText.Text = $"Memorize: {left}s";
        ReadyBtn.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;

        PassageBody.ShowAiDisclaimer = false;

        if (hidden)
        {
            PassageBody.Visibility = Visibility.Collapsed;
            HiddenText.Visibility = Visibility.Visible;
        }
        else
        {
            HiddenText.Visibility = Visibility.Collapsed;
            PassageBody.Visibility = Visibility.Visible;
            // The disclaimer is removed from the passage text before normalising and preprocessing
            // it for Markdown display.
            var paragraphs = RecallGuruLogic.StripAiDisclaimer(passage);
            var md = ChatMarkdownUtils.PreprocessAssistantMarkdown(
                ChatMarkdownUtils.NormalizeDisplayMarkdown(paragraphs));
            // The presenter redraws only when this string differs from what it last drew, so
            // repeated ticks with the same passage do not re-render it.
            PassageBody.Markdown = md;
        }
    }

    public void HidePanel()
    {
        Visibility = Visibility.Collapsed;
    }

    private void ReadyBtn_Click(object sender, RoutedEventArgs e)
    {
        ReadyClicked?.Invoke(this, e);
    }
}
