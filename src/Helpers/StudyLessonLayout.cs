/*
 * Builds the shared WinUI pieces of a study lesson view: a phase title with a breadcrumb line, a
 * white rounded card around the lesson content, and a centered loading spinner. Each call creates
 * new elements and brushes, and text colours come from ToolTheme.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Windows.UI;

namespace BellaLio.App.Helpers;

/// <summary>Shared Udemy-style header and card frame for Study lesson phases.</summary>
public static class StudyLessonLayout
{
    /// <summary>
    /// The Explanation phase is titled "Lab". Phase values not listed here fall back to "Lesson".
    /// </summary>
    public static string PhaseHeading(StudyLessonPhase phase) => phase switch
    {
        StudyLessonPhase.Explanation => "Lab",
        StudyLessonPhase.Practice => "Practice",
        StudyLessonPhase.Doubt => "Doubt Clearing",
        StudyLessonPhase.Summary => "Summary",
        _ => "Lesson",
    };

    public static void BuildHeader(StackPanel host, string toolName, StudyLessonPhase phase, string breadcrumb)
    {
        // The host is cleared first, so calling this again replaces the header instead of
        // appending a second one.
        host.Children.Clear();
        host.Children.Add(new TextBlock
        {
            Text = PhaseHeading(phase),
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
            CharacterSpacing = 20,
        });
        // The breadcrumb wraps, and its 14-pixel bottom margin separates the header from the
        // content below it.
        host.Children.Add(new TextBlock
        {
            Text = breadcrumb,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            Margin = new Thickness(0, 2, 0, 14),
            LineHeight = 22,
        });
    }

    /// <summary>
    /// MinHeight 280 keeps the card at least that tall even when its content, such as LoadingState,
    /// is small. The border colour is opaque with RGB 229, 231, 235.
    /// </summary>
    public static Border WrapLessonCard(UIElement content) => new()
    {
        Background = new SolidColorBrush(Colors.White),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16),
        BorderBrush = new SolidColorBrush(Color.FromArgb(255, 229, 231, 235)),
        BorderThickness = new Thickness(1),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        MinHeight = 280,
        Child = content,
    };

    /// <summary>
    /// The ring is created already active and keeps spinning until the caller removes or replaces
    /// this element.
    /// </summary>
    public static FrameworkElement LoadingState() => new StackPanel
    {
        Spacing = 10,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new ProgressRing { Width = 36, Height = 36, IsActive = true },
            new TextBlock
            {
                Text = "Loading…",
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
                FontSize = 13,
            },
        },
    };
}
