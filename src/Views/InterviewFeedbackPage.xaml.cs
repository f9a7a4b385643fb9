/*
 * Shows the outcome of an interview session by taking a navigation parameter with the role, the
 * interview type and markdown feedback, rendering that markdown and building percentage tiles from
 * scores parsed out of the same text. OnNavigatedTo styles the page, sets the text and then
 * rebuilds the score grid from scratch. The two buttons pass navigation back to the shared main
 * window.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Helpers;

namespace BellaLio.App.Views;

/// <summary>
/// Payload passed as the navigation parameter; the required members force all three values to be
/// set when it is created.
/// </summary>
public sealed class InterviewFeedbackNav
{
    public required string Role { get; init; }
    public required string InterviewType { get; init; }
    public required string FeedbackMarkdown { get; init; }
}

public sealed partial class InterviewFeedbackPage : Page
{
    private readonly MainWindow _shell;

    public InterviewFeedbackPage()
    {
        InitializeComponent();
        // The cast throws if the app's main window is not a MainWindow.
        _shell = (MainWindow)App.MainWindowInstance!;
        FeedbackMarkdown.DisplayMode = MarkdownDisplayMode.Assistant;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A null or differently typed parameter returns before any styling or content is set.
        if (e.Parameter is not InterviewFeedbackNav nav)
            return;

        PageHost.Background = ToolTheme.PageGradient("Career Launch");
        HomeBtn.Background = ToolTheme.CtaBrush("Career Launch");
        RoleText.Text = $"{nav.Role} · {nav.InterviewType} interview";

        var parsed = InterviewFeedbackParser.Parse(nav.FeedbackMarkdown);
        FeedbackMarkdown.Markdown = nav.FeedbackMarkdown;

        // Columns are cleared along with the children because AddScoreTiles adds four new columns
        // on every visit, and without this they would pile up.
        ScoresGrid.Children.Clear();
        ScoresGrid.ColumnDefinitions.Clear();
        ScoresGrid.RowDefinitions.Clear();
        AddScoreTiles(parsed);
    }

    private void AddScoreTiles(InterviewFeedbackData parsed)
    {
        var scores = new[]
        {
            ("Clarity", parsed.ClarityPercent),
            ("Confidence", parsed.ConfidencePercent),
            ("Technical", parsed.TechnicalPercent),
            ("Communication", parsed.CommunicationPercent)
        };
        // When no score was parsed, the grid is left with no columns or tiles.
        if (scores.All(s => s.Item2 == null))
            return;

        for (var c = 0; c < 4; c++)
            ScoresGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var i = 0; i < scores.Length; i++)
        {
            var (label, value) = scores[i];
            if (value == null)
                continue;

            var tile = new Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 248, 250, 252)),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10)
            };
            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = $"{value}%",
                FontSize = 20,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                TextAlignment = TextAlignment.Center
            });
            stack.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                Opacity = 0.75,
                TextAlignment = TextAlignment.Center
            });
            tile.Child = stack;
            // The column comes from the fixed index i, so a missing score leaves a gap; if only
            // Technical is present, its tile sits in column 2.
            Grid.SetColumn(tile, i);
            ScoresGrid.Children.Add(tile);
        }
    }

    private void Home_Click(object sender, RoutedEventArgs e)
    {
        _shell.GoHome();
    }

    private void Again_Click(object sender, RoutedEventArgs e)
    {
        _shell.GoCareerLaunch();
    }
}
