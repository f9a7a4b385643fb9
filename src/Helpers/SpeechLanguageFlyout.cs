/*
 * Shows a drop-down menu of speech languages under an anchor element. There is one item per picker
 * option, and a check mark on the item whose tag matches the current tag, ignoring case. Clicking
 * an item passes its tag to the callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace BellaLio.App.Helpers;

public static class SpeechLanguageFlyout
{
    public static void Show(FrameworkElement anchor, string currentLanguageTag, Action<string> onLanguageSelected)
    {
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };

        foreach (var (tag, label) in SpeechLanguages.PickerOptions)
        {
            var item = new MenuFlyoutItem
            {
                Text = label,
                Tag = tag
            };

            if (string.Equals(tag, currentLanguageTag, StringComparison.OrdinalIgnoreCase))
                item.Icon = new FontIcon { Glyph = "\uE73E" }; // CheckMark

            // Each lambda captures its own loop tag, so every item reports its own language.
            item.Click += (_, _) => onLanguageSelected(tag);
            flyout.Items.Add(item);
        }

        flyout.ShowAt(anchor);
    }
}
