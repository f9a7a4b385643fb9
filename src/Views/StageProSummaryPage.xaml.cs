/*
 * Shows the end-of-practice summary for one StageProSummaryNav passed as the navigation parameter.
 * OnNavigatedTo paints the background and fills the session and stats lines. It then decides
 * whether any practice happened and rebuilds the rubric star rows, strength bullets and
 * improvement bullets with the two static builders. Missing values fall back to defaults: null
 * ratings become 0 stars, a null tip comes from a summary built over no messages, and no strengths
 * yield a single prompt bullet. The two buttons hand navigation back to the main window cached in
 * the constructor.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using Windows.Foundation;
using Windows.UI;

namespace BellaLio.App.Views;

/// <summary>
/// Carries everything the summary page displays. The four required strings must be set when the
/// object is created, while every other member may be left null or zero to mean not provided.
/// </summary>
public sealed class StageProSummaryNav
{
    public required string Scenario { get; init; }
    public required string Topic { get; init; }
    public required string AiRole { get; init; }
    public required string Duration { get; init; }
    public int MessageCount { get; init; }
    public string? Overall { get; init; }
    public IReadOnlyList<string>? Strengths { get; init; }
    public IReadOnlyList<string>? Improvements { get; init; }
    public string? Tip { get; init; }
    /// <summary>
    /// Ratings are meant as 0–5 stars; null is shown as zero stars, and out-of-range values are
    /// clamped when the row is built.
    /// </summary>
    public int? ClarityStars { get; init; }
    public int? ConfidenceStars { get; init; }
    public int? ContentStars { get; init; }
}

public sealed partial class StageProSummaryPage : Page
{
    private readonly MainWindow _shell;

    public StageProSummaryPage()
    {
        InitializeComponent();
        // The shell is read once here and used by both button handlers.
        _shell = (MainWindow)App.MainWindowInstance!;
        BrandHeader.Apply("Practice complete", goHomeOnBack: true);
    }
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter, including null, leaves the page with only its markup defaults.
        if (e.Parameter is not StageProSummaryNav nav)
            return;

        PageHost.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop { Color = Color.FromArgb(255, 255, 184, 217), Offset = 0 },
                new GradientStop { Color = Color.FromArgb(255, 255, 228, 241), Offset = 0.45 },
                new GradientStop { Color = Microsoft.UI.Colors.White, Offset = 1 },
            },
        };
        HomeBtn.Background = new SolidColorBrush(Color.FromArgb(255, 219, 39, 119));

        SessionText.Text = $"{nav.Scenario} · {nav.Topic}";
        // Counts as no activity only when there are no student answers, every rating is null or 0
        // and there are no strengths; a saved round reopened for review carries only its count.
        var noActivity = nav.MessageCount == 0
            && nav.ClarityStars is null or 0
            && nav.ConfidenceStars is null or 0
            && nav.ContentStars is null or 0
            && (nav.Strengths is null || nav.Strengths.Count == 0);
        // The count picks singular or plural, so 1 gives "1 student answer" and 3 gives "3 student
        // answers".
        StatsText.Text = noActivity
            ? $"{nav.AiRole} · {nav.Duration} · 0 student answers"
            : $"{nav.AiRole} · {nav.Duration} · {nav.MessageCount} student answer{(nav.MessageCount == 1 ? "" : "s")}";

        // Only the no-activity case overrides the title and subtitle; otherwise the values from
        // the markup stay.
        if (noActivity)
        {
            TitleText.Text = "No practice recorded";
            SubtitleText.Text = "Nothing to score yet";
        }

        OverallText.Text = nav.Overall ?? "";
        // With no tip supplied, a summary is built from an empty message list with the same
        // scenario, topic and role, and only its Tip is kept.
        TipText.Text = nav.Tip ?? StageProFeedbackHelper.BuildSummary(Array.Empty<ChatMessage>(), nav.Scenario,
            nav.Topic, nav.AiRole).Tip;

        // ---- Rubric star rows (5 stars each) ----
        StarsPanel.Children.Clear();
        // The panel is cleared first so a repeated navigation to the same page instance does not
        // stack extra rows.
        StarsPanel.Children.Add(BuildStarRow("Clarity", nav.ClarityStars ?? 0));
        StarsPanel.Children.Add(BuildStarRow("Confidence", nav.ConfidenceStars ?? 0));
        StarsPanel.Children.Add(BuildStarRow("Content", nav.ContentStars ?? 0));

        StrengthsPanel.Children.Clear();
        if (nav.Strengths is { Count: > 0 })
        {
            foreach (var s in nav.Strengths)
                StrengthsPanel.Children.Add(BuildBullet(s));
        }
        else
        {
            StrengthsPanel.Children.Add(BuildBullet("None yet — speak or type at least one answer next time."));
        }

        ImprovementsPanel.Children.Clear();
        // A null list shows no improvement bullets at all, unlike strengths, which get a
        // placeholder bullet.
        foreach (var i in nav.Improvements ?? Array.Empty<string>())
        {
            ImprovementsPanel.Children.Add(BuildBullet(i));
        }
    }

    /// <summary>Horizontal stars for one rubric line (0–5 stars).</summary>
    private static FrameworkElement BuildStarRow(string label, int starsOutOfFive)
    {
        // Clamping keeps the star count within the five drawn icons: 7 becomes 5 and -2 becomes 0.
        starsOutOfFive = Math.Clamp(starsOutOfFive, 0, 5);
        var grid = new Grid { ColumnSpacing = 8 };
        // A fixed 110-pixel label column keeps the stars of all three rows aligned, and the star
        // column takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
        });

        var stars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Star i uses the first glyph while i is at most the rating and the second otherwise, so a
        // rating of 3 draws three of the first, then two of the second.
        for (int i = 1; i <= 5; i++)
        {
            stars.Children.Add(new FontIcon
            {
                Glyph = i <= starsOutOfFive ? "\uE735" : "\uE734",
                FontSize = 16,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 219, 39, 119)),
                FontFamily = AppIconFont.Family,
            });
        }
        Grid.SetColumn(stars, 1);
        grid.Children.Add(stars);
        return grid;
    }

    /// <summary>
    /// Each bullet is a wrapping text block prefixed with a bullet character, so long feedback
    /// lines flow onto further lines.
    /// </summary>
    private static FrameworkElement BuildBullet(string text) => new TextBlock
    {
        Text = "• " + text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 13,
        Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
    };

    private void Home_Click(object sender, RoutedEventArgs e) => _shell.GoHome();

    /// <summary>
    /// Starts a new round by asking the shell to open the tool keyed "stagepro".
    /// </summary>
    private void Again_Click(object sender, RoutedEventArgs e) => _shell.GoTool("stagepro");
}
