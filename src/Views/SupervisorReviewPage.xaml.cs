/*
 * Shows supervisor feedback for one task. The task title goes first, then the feedback markdown
 * split by SupervisorFeedbackParser into sections, each rendered as a tinted card with a bold
 * title and a markdown body. Content is built only when the navigation parameter is a
 * SupervisorReviewNav; Back returns through the main window.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using Windows.UI;

namespace BellaLio.App.Views;

/// <summary>Navigation payload for Supervisor review.</summary>
public sealed class SupervisorReviewNav
{
    public required string TaskTitle { get; init; }
    public required string FeedbackMarkdown { get; init; }
}

public sealed partial class SupervisorReviewPage : Page
{
    private readonly MainWindow _shell;

    public SupervisorReviewPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance!;
        BrandHeader.Apply("Supervisor review", false);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Without a SupervisorReviewNav payload the method returns before touching the background
        // or the panel, so the page keeps whatever it showed before.
        if (e.Parameter is not SupervisorReviewNav args)
        {
            return;
        }

        PageHost.Background = ToolTheme.PageGradient("Supervisor");

        // Cleared first so that returning to this page rebuilds the title and cards rather than
        // appending a second copy.
        FeedbackPanel.Children.Clear();
        FeedbackPanel.Children.Add(new TextBlock
        {
            Text = args.TaskTitle,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        foreach (var section in SupervisorFeedbackParser.Parse(args.FeedbackMarkdown))
        {
            // Sections flagged positive get a pale green fill and all others a pale red one; the
            // border thickness is set but no border brush is.
            var card = new Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    section.IsPositive
                        ? Windows.UI.Color.FromArgb(255, 220, 252, 231)
                        : Windows.UI.Color.FromArgb(255, 254, 242, 242)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
            };
            var stack = new StackPanel { Spacing = 6 };
            stack.Children.Add(new TextBlock
            {
                Text = section.Title,
                FontWeight = FontWeights.SemiBold,
            });
            // The body goes through MarkdownTextPresenter in Assistant mode, so section text keeps
            // its markdown formatting while the title stays plain.
            stack.Children.Add(new MarkdownTextPresenter
            {
                Markdown = section.Body,
                DisplayMode = MarkdownDisplayMode.Assistant,
            });
            card.Child = stack;
            FeedbackPanel.Children.Add(card);
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _shell.GoBack();
}
