using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>
/// Home grid tiles and their category layout, plus the shared choice tile used by the setup
/// screens (test formats, focus areas).
/// </summary>
public static class HomeAppTileFactory
{
    /// <summary>
    /// Accent colours ("#RRGGBB") that pickers cycle through by index.
    /// </summary>
    public static readonly string[] HubPalette =
    [
        "#059669", "#0284C7", "#7C3AED", "#DC2626", "#D97706", "#0D9488", "#DB2777", "#2563EB",
    ];

    /// <summary>
    /// Home sections in display order, each with the HomeApps ids it shows. Ids not listed here
    /// land in HomePage's trailing "More" section.
    /// </summary>
    public static readonly (string Title, string[] Ids)[] WebsiteCategories =
    [
        ("Core Learning Paths",
            ["study_master", "syllabus_path", "learn_lang", "recall_guru", "researcher", "teachers"]),
        ("Exams & Skill Assessments",
            ["test", "write_check", "logic_booster", "debate_master", "supervisor", "stagepro"]),
        ("Code & career",
            ["bellalio_coder", "codehub_projects", "codehub_learning", "career_launch", "workshop"]),
        ("Focus & wellness",
            ["be_my", "confidence_booster", "personality_development", "depression_control_buddy",
             "goal_achiever", "habit_craft", "scheduler"]),
    ];

    /// <summary>
    /// One home tile. The button's Tag is the app id, which the click handler reads; the locked
    /// overlay only dims the tile, so clicks still reach the handler.
    /// </summary>
    public static Button Create(
        HomeAppItem app,
        double tileHeight,
        RoutedEventHandler onClick,
        bool showLockedOverlay = false,
        double contentWidth = 1200)
    {
        double S(double value) => PageLayoutMetrics.Scale(value, contentWidth);
        var accent = CourseTopicSuggestions.ColorFromHex(app.ColorHex);

        var badge = new Border
        {
            Width = S(52),
            Height = S(52),
            CornerRadius = new CornerRadius(S(14)),
            Background = new SolidColorBrush(CourseTopicSuggestions.SoftAccent(accent)),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new FontIcon
            {
                Glyph = app.IconGlyph,
                FontFamily = AppIconFont.Family,
                FontSize = S(24),
                Foreground = new SolidColorBrush(accent),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        var text = new StackPanel { Spacing = S(6) };
        text.Children.Add(new TextBlock
        {
            Text = app.Title,
            FontSize = S(17),
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
        });
        text.Children.Add(new TextBlock
        {
            Text = app.Subtitle,
            FontSize = S(13),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 3,
            Foreground = new SolidColorBrush(StudioChrome.Muted),
        });

        var body = new Grid { RowSpacing = S(14) };
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(text, 1);
        body.Children.Add(badge);
        body.Children.Add(text);

        if (showLockedOverlay)
        {
            // Spans both rows and sits above the content, leaving the tile readable underneath.
            var overlay = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(170, 255, 255, 255)),
                CornerRadius = new CornerRadius(12),
                // Keeps the badge clear of the rounded top-right corner, which would clip it.
                Padding = new Thickness(S(8), S(6), S(8), S(6)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Children =
                    {
                        new FontIcon
                        {
                            Glyph = "\uE72E",
                            FontFamily = AppIconFont.Family,
                            FontSize = S(14),
                            Foreground = new SolidColorBrush(StudioChrome.Muted),
                        },
                        new TextBlock
                        {
                            Text = "Locked",
                            FontSize = S(12),
                            FontWeight = FontWeights.SemiBold,
                            Foreground = new SolidColorBrush(StudioChrome.Muted),
                        },
                    },
                },
            };
            Grid.SetRowSpan(overlay, 2);
            body.Children.Add(overlay);
        }

        var btn = new Button
        {
            Tag = app.Id,
            Content = body,
            Height = tileHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(S(20), S(20), S(20), S(18)),
            CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(StudioChrome.CardBorder),
            BorderThickness = new Thickness(1),
        };
        btn.Click += onClick;
        return btn;
    }

    /// <summary>
    /// Selectable tile (glyph, title, subtitle) drawn by StudioChrome.SelectTile in the given
    /// accent, with the tile held to the given height.
    /// </summary>
    public static FrameworkElement CreateChoiceTile(
        string title,
        string subtitle,
        string glyph,
        string accentHex,
        bool selected,
        double height,
        RoutedEventHandler onClick,
        double contentWidth = 1200)
    {
        var tile = StudioChrome.SelectTile(glyph, title, subtitle, selected,
            CourseTopicSuggestions.ColorFromHex(accentHex), onClick, contentWidth);
        tile.MinHeight = height;
        return tile;
    }
}
