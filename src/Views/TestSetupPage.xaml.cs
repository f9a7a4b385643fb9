/*
 * Builds the exam setup page, where the user picks one of eight test formats, sets a topic, bridge
 * language, duration and question count, and then starts an exam or reruns a recent one. Render
 * throws away and rebuilds the whole content panel from the private fields. Format tile clicks and
 * width changes across 980 pixels trigger it, while text, picker and number edits only write into
 * fields. StartTest checks the trimmed topic, clamps the question count, records a session and a
 * history entry under a millisecond timestamp id, and then asks the shell to open the exam. Recent
 * test rows copy their saved settings into the fields before calling StartTest.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Color = Windows.UI.Color;

namespace BellaLio.App.Views;

public sealed partial class TestSetupPage : Page
{
    /// <summary>
    /// Shell window used to navigate home and to the exam screen.
    /// </summary>
    private readonly MainWindow _shell;
    private readonly ToolStepUi _ui = new("Test", "\uE70F", "#9AB8F8");
    /// <summary>
    /// Null means no layout mode is recorded yet, so the next size change always renders.
    /// </summary>
    private bool? _lastWide;
    /// <summary>
    /// These fields hold the form state because every Render discards the controls. Values typed or
    /// picked survive a rebuild only through them.
    /// </summary>
    private string _testTypeId = "mcq";
    private string _topic = "";
    private string _bridgeLanguage = "English";
    private int _durationMinutes = 30;
    private int _questionCount = 10;
    /// <summary>
    /// Teal accent shared by the Bridge badge, the Start button and the score rings; the soft tint
    /// fills the badge and the recent-tests card.
    /// </summary>
    private static readonly Color TestTeal = Color.FromArgb(255, 20, 184, 166);
    private static readonly Color TestTealSoft = Color.FromArgb(255, 204, 251, 241);

    public TestSetupPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance!;
        BrandHeader.Apply("Exam Studio", backAction: () => Back_Click(this, new RoutedEventArgs()));
        PageHost.SizeChanged += (_, _) =>
        {
            ContentPanel.MaxWidth = PageLayoutMetrics.PageMaxWidth(
                PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200, PageLayoutMetrics.PageWidthRole.Studio);
            var wide = PageHost.ActualWidth >= 980;
            // Rebuilds only when the width crosses the 980 threshold. For example, 1000 to 1100
            // does nothing, while 1000 to 900 re-renders in the stacked layout.
            if (_lastWide == wide)
            {
                return;
            }

            _lastWide = wide;
            Render();
        };
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        PageHost.Background = StudioChrome.PageBackground();
        _lastWide = null;
        // Rendering on every navigation makes the recent-tests list show tests saved since the
        // last visit.
        Render();
    }

    /// <summary>
    /// Clears and rebuilds all content. It records the current mode in _lastWide so the SizeChanged
    /// handler skips a second rebuild for the same mode.
    /// </summary>
    private void Render()
    {
        ContentPanel.Children.Clear();
        var wide = PageHost.ActualWidth >= 980;
        _lastWide = wide;

        var left = new StackPanel { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Stretch };
        left.Children.Add(StudioChrome.Title("Exam Studio — AI-Powered Test Generator", 26,
            PageLayoutMetrics.ContentWidth(PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 960)));
        left.Children.Add(BuildFormatGrid(wide));
        left.Children.Add(BuildConfigDock());

        var right = BuildRecentTestsPanel();

        // Wide mode puts the form and the recent tests side by side. Narrow mode stacks the recent
        // tests below the form.
        if (wide)
        {
            ContentPanel.Children.Add(StudioChrome.TwoColumn(left, right, 3, 1));
        }
        else
        {
            ContentPanel.Children.Add(left);
            ContentPanel.Children.Add(right);
        }

        // Empty spacer that leaves room below the last card.
        ContentPanel.Children.Add(new Border { Height = 16 });
    }

    /// <summary>
    /// Builds the eight format tiles and marks the one whose id matches _testTypeId as selected.
    /// With 4 columns when wide and 2 otherwise, they fill 2 or 4 rows.
    /// </summary>
    private UIElement BuildFormatGrid(bool wide)
    {
        var contentWidth = PageLayoutMetrics.ContentWidth(
            PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 960);
        var grid = new List<UIElement>();

        (string Id, string Title, string Glyph, string Subtitle)[] formats =
        [
            ("mcq", "MCQ", "\uE9D5", "Multiple choice — one correct option."),
            ("short", "Short Answer", "\uE70F", "Brief written answers for key ideas."),
            ("long", "Long Essay", "\uE8A5", "Detailed answers with explanations."),
            ("mixed", "Mixed Paper", "\uE9D2", "Mix of MCQ, short, and long questions."),
            ("tf", "True/False", "\uE73E", "Mark each statement true or false."),
            ("fill", "Fill in the Blanks", "\uE8A1", "Complete sentences with missing words."),
            ("match", "Matching", "\uE8F1", "Match items from two columns."),
            ("case", "Case Study", "\uE721", "Read a case and answer related questions.")
        ];

        for (var i = 0; i < formats.Length; i++)
        {
            // The deconstructed id is a fresh local on each pass, so each tile's click handler
            // captures its own format id.
            var (id, title, glyph, subtitle) = formats[i];
            // Accent colours cycle through the palette by index. With a six-colour palette, for
            // example, the seventh tile reuses the first colour.
            var accent = HomeAppTileFactory.HubPalette[i % HomeAppTileFactory.HubPalette.Length];
            grid.Add(HomeAppTileFactory.CreateChoiceTile(title, subtitle, glyph, accent, id == _testTypeId,
                PageLayoutMetrics.Scale(156, contentWidth), (_, _) =>
                {
                    _testTypeId = id;
                    // A full re-render is what moves the selection highlight to the clicked tile.
                    Render();
                }, contentWidth));
        }

        return PageLayoutHost.BuildItemGrid(grid, wide ? 4 : 2);
    }

    /// <summary>
    /// Creates fresh input controls seeded from the fields. A topic typed before clicking a format
    /// tile is therefore still shown after the rebuild.
    /// </summary>
    private UIElement BuildConfigDock()
    {
        var body = new StackPanel { Spacing = 14 };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = "Configuration",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
            VerticalAlignment = VerticalAlignment.Center
        });
        var bridge = new Border
        {
            Background = new SolidColorBrush(TestTealSoft),
            BorderBrush = new SolidColorBrush(TestTeal),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 3),
            Child = new TextBlock
            {
                Text = "Bridge",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(TestTeal)
            }
        };
        Grid.SetColumn(bridge, 1);
        header.Children.Add(bridge);
        body.Children.Add(header);

        var topicBox = new TextBox
        {
            PlaceholderText = "Test configuration topic...",
            Text = _topic,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolFormInput"]
        };
        FormFieldChrome.ApplyLight(topicBox);
        // Writing on each keystroke keeps the text in _topic, which a rebuild or StartTest reads.
        topicBox.TextChanged += (_, _) => _topic = topicBox.Text;

        // Normalized before the picker is built so the initial selection matches one of the listed
        // names.
        _bridgeLanguage = AppSupportedLanguages.NormalizeBridgeLanguageName(_bridgeLanguage);
        var bridgeBox = _ui.CreatePicker(CopyStrings.StudyLanguages, _bridgeLanguage, v => _bridgeLanguage = v);
        bridgeBox.SelectionChanged += (_, _) =>
            _bridgeLanguage = bridgeBox.SelectedItem?.ToString() ?? _bridgeLanguage;

        var durationBox = new NumberBox
        {
            Value = _durationMinutes,
            Minimum = 5,
            Maximum = 180,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        FormFieldChrome.ApplyLight(durationBox);
        durationBox.ValueChanged += (_, _) =>
        {
            // A cleared box gives NaN, which the cast turns into 0, so the value is kept to 5–180.
            _durationMinutes = Math.Clamp((int)durationBox.Value, 5, 180);
        };

        var questionsBox = new NumberBox
        {
            Value = _questionCount,
            Minimum = 5,
            Maximum = 50,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        FormFieldChrome.ApplyLight(questionsBox);
        // Stored without clamping; the 5–50 range is enforced only when the test starts.
        questionsBox.ValueChanged += (_, _) => _questionCount = (int)questionsBox.Value;

        var startBtn = new Button
        {
            Content = "Start Exam",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Height = 40,
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(TestTeal),
            Foreground = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold
        };
        startBtn.Click += (_, _) => StartTest();

        // Four equal columns. Row 0 holds the topic across columns 0–1, the bridge language in
        // column 2 and the duration in column 3. Row 1 holds the question count in column 0 and
        // the Start button across columns 1–3.
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        for (var i = 0; i < 4; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var topicCol = ConfigField("Topic", topicBox);
        Grid.SetColumnSpan(topicCol, 2);
        grid.Children.Add(topicCol);

        var bridgeCol = ConfigField("Bridge language", bridgeBox);
        Grid.SetColumn(bridgeCol, 2);
        grid.Children.Add(bridgeCol);

        var durationCol = ConfigField("Exam time (minutes)", durationBox);
        Grid.SetColumn(durationCol, 3);
        grid.Children.Add(durationCol);

        var questionsCol = ConfigField("Number of questions", questionsBox);
        Grid.SetRow(questionsCol, 1);
        grid.Children.Add(questionsCol);

        // The blank label is hidden by ConfigField but still takes up the label row, so the button
        // lines up with the fields beside it.
        var actionCol = ConfigField(" ", startBtn);
        Grid.SetRow(actionCol, 1);
        Grid.SetColumn(actionCol, 1);
        Grid.SetColumnSpan(actionCol, 3);
        grid.Children.Add(actionCol);

        body.Children.Add(grid);
        body.Children.Add(new TextBlock
        {
            Text = "Each question is worth 1 point — total score equals the number of questions (5–50).",
            FontSize = 12,
            Foreground = new SolidColorBrush(StudioChrome.Muted),
            TextWrapping = TextWrapping.Wrap
        });
        body.Children.Add(new TextBlock
        {
            Text = "Questions and feedback use this language.",
            FontSize = 12,
            Foreground = new SolidColorBrush(StudioChrome.Muted),
            TextWrapping = TextWrapping.Wrap
        });

        var dock = StudioChrome.WhiteCard(body, new Thickness(20, 16, 20, 16));
        StudioChrome.SetCardFill(dock,
            new SolidColorBrush(Color.FromArgb(255, 241, 245, 249)));
        return dock;
    }

    /// <summary>
    /// Wraps a field under a small label. It sets the field's height to 40 and its row to 40 so
    /// every field in the dock lines up. The label is transparent when blank or whitespace.
    /// </summary>
    private static Grid ConfigField(string label, FrameworkElement field)
    {
        field.HorizontalAlignment = HorizontalAlignment.Stretch;
        field.Height = 40;
        var grid = new Grid { RowSpacing = 6 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
        grid.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
            Opacity = string.IsNullOrWhiteSpace(label) ? 0 : 1
        });
        Grid.SetRow(field, 1);
        grid.Children.Add(field);
        return grid;
    }

    /// <summary>
    /// Reloads test history and stored results on each render and shows at most the first six
    /// history entries in the order LoadTests returns. An empty history shows a placeholder line.
    /// </summary>
    private UIElement BuildRecentTestsPanel()
    {
        var history = ToolHistoryStore.LoadTests();
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(new TextBlock
        {
            Text = "Recent Tests",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(StudioChrome.Ink)
        });
        if (history.Count == 0)
        {
            body.Children.Add(new TextBlock
            {
                Text = "No recent tests yet.",
                FontSize = 13,
                Foreground = new SolidColorBrush(StudioChrome.Muted),
                TextWrapping = TextWrapping.Wrap
            });
        }

        var results = TestResultsStore.Load();
        foreach (var item in history.Take(6))
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel { Spacing = 2 };
            info.Children.Add(new TextBlock
            {
                Text = item.Topic,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(StudioChrome.Ink)
            });
            info.Children.Add(new TextBlock
            {
                Text = ToolHistoryStore.FormatHistoryTime(item.SavedAt),
                FontSize = 11,
                Foreground = new SolidColorBrush(StudioChrome.Muted)
            });

            // The graded result is saved under "test_{id}"; a test without one shows its marks
            // instead of a score.
            var result = results.FirstOrDefault(r => r.Key == $"test_{item.Id}");
            // Percentage is rounded score over max score. For example, 7 of 10 gives 70. Math.Max
            // makes a zero max score divide by 1 instead of 0.
            FrameworkElement ringGrid = result != null
                ? StudioChrome.PercentRing((int)Math.Round(result.Score / Math.Max(1.0, result.MaxScore) * 100), "Score", TestTeal)
                : new TextBlock
                {
                    Text = $"{item.TotalMarks} marks",
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(StudioChrome.Muted)
                };
            Grid.SetColumn(ringGrid, 1);

            row.Children.Add(info);
            row.Children.Add(ringGrid);

            var rowBtn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4),
                Content = row
            };
            // Settings are copied into locals for the click handler; item itself is still captured
            // for its TotalMarks.
            var t = item.Topic;
            var typeId = item.TestTypeId;
            var dur = item.DurationMinutes;
            rowBtn.Click += (_, _) =>
            {
                _topic = t;
                _testTypeId = typeId;
                _durationMinutes = dur;
                // Reuses the saved total when it lies in 5–50; otherwise derives a count from the
                // duration and format.
                _questionCount = item.TotalMarks is >= 5 and <= 50
                    ? item.TotalMarks
                    : DefaultQuestionCount(dur, typeId);
                StartTest();
            };
            body.Children.Add(rowBtn);
        }

        var card = StudioChrome.WhiteCard(body, new Thickness(18, 20, 18, 20));
        StudioChrome.SetCardFill(card, new SolidColorBrush(TestTealSoft));
        return card;
    }

    /// <summary>
    /// Validation comes first, so an invalid topic creates no session or history entry. The session
    /// is created before the history entry and before navigation, under the same timestamp id that
    /// the recent-tests panel later uses to find the "test_{id}" result.
    /// </summary>
    private void StartTest()
    {
        var topic = _topic.Trim();
        if (!TopicInputValidator.IsValid(topic, out var validationError))
        {
            // Shows the validator's own message when it gives one, otherwise a generic prompt.
            UiNotice.ShowError(this, validationError ??
                "Please enter a valid study subject or topic name such as 'Data Science', 'World History', or 'Algebra'.");
            return;
        }

        // The count is clamped again because a cleared questions box can set it outside the 5–50
        // range.
        var marks = Math.Clamp(_questionCount, 5, 50);
        // Question count equals total marks because each question is worth one point, as the
        // form's note says.
        var questions = marks;
        var testId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        TestSessionStore.Create(testId, topic, _durationMinutes, questions, _testTypeId,
            null, null, _bridgeLanguage, marks);
        ToolHistoryStore.SaveTest(topic, _durationMinutes, questions, _testTypeId, testId);
        _shell.GoTestExam(testId);
    }

    /// <summary>
    /// Integer division of the duration, clamped. For case studies, 30 minutes gives 6 and 90 gives
    /// 18, capped to 12, while 20 gives 4, raised to 6. For other formats, 30 gives 10, 120 gives
    /// 40, capped to 20, and 10 gives 3, raised to 5.
    /// </summary>
    private static int DefaultQuestionCount(int durationMinutes, string testTypeId)
    {
        if (string.Equals(testTypeId, "case", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Clamp(durationMinutes / 5, 6, 12);
        }

        return Math.Clamp(durationMinutes / 3, 5, 20);
    }

    /// <summary>
    /// Also serves as the header's back action, which passes a new RoutedEventArgs because it has
    /// no real event.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => _shell.GoHome();
}
