/*
 * Builds and shows a pop-up above an anchor with three settings: speech rate, chat auto-scroll and
 * lesson scroll speed. Each control starts from the value stored in `SpeechPreferences`. Its
 * change handler rounds the value, updates its label and saves it at once. No state survives
 * `Show`, so every call builds a fresh flyout.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using BellaLio.App.Helpers;

namespace BellaLio.App.Controls;

/// <summary>Speech rate, chat auto-scroll, and lesson word-follow speed.</summary>
public static class TalkSpeedFlyout
{
    /// <summary>
    /// `onChatAutoScrollEnabled` runs only when the toggle is switched on, never when it is
    /// switched off.
    /// </summary>
    public static void Show(FrameworkElement anchor, Action? onChatAutoScrollEnabled = null)
    {
        // Percentage offset from normal speech, from -40 to +10.
        var speechSlider = new Slider
        {
            Minimum = -40,
            Maximum = 10,
            Value = SpeechPreferences.LoadTtsRatePercent(),
            StepFrequency = 5,
            TickFrequency = 10,
            Width = 220,
            Margin = new Thickness(0, 4, 0, 8),
        };
        var speechLabel = new TextBlock
        {
            Text = SpeechLabel((int)speechSlider.Value),
            FontSize = 12,
            Opacity = 0.85,
        };
        speechSlider.ValueChanged += (_, _) =>
        {
            // Snaps to the nearest multiple of 5, e.g. 13 → 13/5 = 2.6 → 3 → 15. Writing the
            // snapped value back raises `ValueChanged` again, but that pass gives the same number.
            var rate = (int)Math.Round(speechSlider.Value / 5) * 5;
            speechSlider.Value = rate;
            speechLabel.Text = SpeechLabel(rate);
            SpeechPreferences.SaveTtsRatePercent(rate);
        };

        var chatAutoScroll = new ToggleSwitch
        {
            Header = "Chat auto-scroll",
            IsOn = SpeechPreferences.LoadChatAutoScrollEnabled(),
            OnContent = "On",
            OffContent = "Off",
            Margin = new Thickness(0, 4, 0, 0),
        };
        chatAutoScroll.Toggled += (_, _) =>
        {
            var on = chatAutoScroll.IsOn;
            SpeechPreferences.SaveChatAutoScrollEnabled(on);
            // Switching on lets the caller react immediately; switching off is only saved.
            if (on)
                onChatAutoScrollEnabled?.Invoke();
        };

        // Lesson word-follow speed in words per second, from 0.7 to 2.4.
        var scrollSlider = new Slider
        {
            Minimum = 0.7,
            Maximum = 2.4,
            Value = SpeechPreferences.LoadScrollWordsPerSec(),
            StepFrequency = 0.1,
            Width = 220,
            Margin = new Thickness(0, 4, 0, 0),
        };
        var scrollLabel = new TextBlock
        {
            Text = ScrollLabel(scrollSlider.Value),
            FontSize = 12,
            Opacity = 0.85,
        };
        scrollSlider.ValueChanged += (_, _) =>
        {
            // Rounds to one decimal, e.g. 1.26 → 1.3, so the label and the saved value match.
            var wps = Math.Round(scrollSlider.Value, 1);
            scrollSlider.Value = wps;
            scrollLabel.Text = ScrollLabel(wps);
            SpeechPreferences.SaveScrollWordsPerSec(wps);
        };

        var panel = new StackPanel
        {
            Spacing = 4,
            Padding = new Thickness(14, 12, 14, 12),
            Width = 260,
            Children =
            {
                new TextBlock { Text = "Speech rate", FontWeight = FontWeights.SemiBold },
                speechLabel,
                speechSlider,
                new TextBlock
                {
                    Text = "Chat box",
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 8, 0, 0),
                },
                new TextBlock
                {
                    Text = "Off by default — turn on to follow new messages.",
                    FontSize = 11,
                    Opacity = 0.75,
                    TextWrapping = TextWrapping.Wrap,
                },
                chatAutoScroll,
                new TextBlock
                {
                    Text = "Lesson scroll",
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 8, 0, 0),
                },
                scrollLabel,
                scrollSlider,
            },
        };

        var flyout = new Flyout { Content = panel, Placement = FlyoutPlacementMode.Top };
        flyout.ShowAt(anchor);
    }

    private static string SpeechLabel(int rate)
    {
        // Zero reads as "normal"; any other rate is worded by `FormatProsodyRate`.
        if (rate == 0)
            return "Speech: normal";
        return $"Speech: {SpeechPreferences.FormatProsodyRate(rate)}";
    }

    /// <summary>
    /// The `0.0` format always shows one decimal, e.g. 1 → "1.0".
    /// </summary>
    private static string ScrollLabel(double wps) => $"Scroll: {wps:0.0} words/sec";
}
