/*
 * Shows a research brief passed in on navigation as a stack of cards. OnNavigatedTo normalizes the
 * depth and adds a depth badge. It then hands the markdown to ResearcherResponseParser to split
 * and filter it into titled sections, and renders each section through MarkdownTextPresenter. Only
 * when the depth is not a survey does AddDeepDiveChips append a scrolling row of chips built by
 * MakeChip. Each chip carries its outgoing message in its Tag, and clicking it navigates back
 * through the shell, then sends that text through the chat service.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

/// <summary>
/// Navigation parameter for this page; a Depth left at its default or set blank is treated as
/// "Survey".
/// </summary>
public sealed class ResearchBriefNav
{
    public required string Title { get; init; }
    public required string Markdown { get; init; }
    public string Depth { get; init; } = "Survey";
}

public sealed partial class ResearchBriefPage : Page
{
    private readonly MainWindow _shell;
    private string _markdown = "";
    private string _depth = "Survey";

    public ResearchBriefPage()
    {
        InitializeComponent();
        // The cast assumes the app's main window is a MainWindow; the shell serves the Back button
        // and every chip click.
        _shell = (MainWindow)App.MainWindowInstance!;
        BrandHeader.Apply("Research brief");
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter, including null, leaves the page as it was.
        if (e.Parameter is not ResearchBriefNav nav) return;
        _markdown = nav.Markdown ?? "";
        // A blank or whitespace depth falls back to "Survey"; otherwise it is trimmed, so "  Deep
        // " becomes "Deep". AddDeepDiveChips later reads _markdown, so both fields must be set
        // before it runs.
        _depth = string.IsNullOrWhiteSpace(nav.Depth) ? "Survey" : nav.Depth.Trim();

        var survey = ResearcherResponseParser.IsSurveyDepth(_depth);

        PageHost.Background = ToolTheme.PageGradient("Researcher");
        // Cleared so that navigating here again replaces the badge and cards instead of appending
        // to them.
        SectionsPanel.Children.Clear();

        // A CornerRadius of 999 exceeds half the badge height, so the ends render fully rounded;
        // survey and deep-dive badges differ only in background tint and label.
        var badge = new Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(255, survey ? (byte)219 : (byte)191, survey ? (byte)234 : (byte)219, 254)),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(12, 6, 12, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 4),
            Child = new TextBlock
            {
                Text = survey ? "Survey · wide skim" : "Deep dive",
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 30, 64, 175))
            }
        };
        SectionsPanel.Children.Add(badge);

        var sections = ResearcherResponseParser.Parse(_markdown);
        // Only the sections FilterForDepth keeps for the current depth become cards, in the order
        // it returns them.
        var shown = ResearcherResponseParser.FilterForDepth(sections, _depth);

        foreach (var s in shown)
        {
            var card = new Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(30, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14)
            };
            var inner = new StackPanel { Spacing = 6 };
            inner.Children.Add(new TextBlock
            {
                Text = s.Title,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
            // A null Body renders as empty text rather than failing.
            inner.Children.Add(new MarkdownTextPresenter
            {
                Markdown = s.Body ?? "",
                DisplayMode = MarkdownDisplayMode.Assistant,
                TextBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["PrimaryTextBrush"],
                ShowAiDisclaimer = false
            });
            card.Child = inner;
            SectionsPanel.Children.Add(card);
        }

        if (!survey)
            AddDeepDiveChips();
    }

    private void AddDeepDiveChips()
    {
        // Angles come from the full markdown, not from the filtered sections, with 4 passed as the
        // limit.
        var angles = ResearcherResponseParser.ExtractAngles(_markdown, 4);
        SectionsPanel.Children.Add(new TextBlock
        {
            Text = "Dig into an angle",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 4)
        });

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The two fixed chips come first, followed by one "/deepdive" chip per extracted angle.
        chips.Children.Add(MakeChip("Find sources", "/sources"));
        chips.Children.Add(MakeChip("Refine the brief", "Refine the brief: go deeper on the weakest claim and sharpen next steps."));
        foreach (var angle in angles)
            chips.Children.Add(MakeChip(angle, $"/deepdive {angle}"));

        // Horizontal-only scrolling keeps the chip row on a single line when it is wider than the
        // page.
        SectionsPanel.Children.Add(new ScrollViewer
        {
            Content = chips,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled
        });
    }

    private Button MakeChip(string label, string sendText)
    {
        var btn = new Button
        {
            Content = label,
            Tag = sendText,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(999)
        };
        // The handler reads the text back from Tag rather than from sendText, and an empty or
        // non-string Tag makes the click do nothing. It navigates back first and only then awaits
        // the send.
        btn.Click += async (_, _) =>
        {
            if (btn.Tag is not string text || text.Length == 0) return;
            _shell.GoBack();
            await AppServices.Chat.SendMessageAsync(text);
        };
        return btn;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _shell.GoBack();
}
