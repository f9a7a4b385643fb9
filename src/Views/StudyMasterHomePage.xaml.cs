/*
 * Builds a course-creation home screen entirely in code. Render clears ContentPanel and rebuilds
 * four parts: a topic card (text box, auto-scrolling suggestion chips, bridge-language picker,
 * generate button), a recent-courses column and a fixed features card. At 980 pixels wide or more
 * these sit in three columns; below that they stack. The page's real state is _topic and
 * _language, which survive every rebuild and refill the new controls, while chip buttons and the
 * bridge hint are kept in fields so StyleTopicChips can restyle them whenever the topic changes.
 * Generating validates the trimmed topic, creates a study session through StudyEntryHelper and
 * opens its syllabus. Recent cards read progress from StudySessionStore, and ResumeSession picks
 * the lesson, model-select or syllabus screen from how far that session got.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using BellaLio.App.Views.Tools;

namespace BellaLio.App.Views;

public sealed partial class StudyMasterHomePage : Page
{
    /// <summary>
    /// Window cast from App.MainWindowInstance in the constructor; every navigation on this page
    /// goes through it.
    /// </summary>
    private readonly MainWindow _shell;
    /// <summary>
    /// Built from _config and used to create the topic text box and the language picker with the
    /// tool's shared styling.
    /// </summary>
    private readonly ToolStepUi _ui;
    private readonly ToolFlowConfig _config = ToolFlows.Configs["study_master"];
    /// <summary>
    /// Layout mode of the last Render: true for three columns, false for stacked, null when nothing
    /// has been decided. SizeChanged compares against it so it rebuilds only when the width crosses
    /// the 980 threshold.
    /// </summary>
    private bool? _lastTwoColumn;
    /// <summary>
    /// Raw topic text as typed or picked, kept across rebuilds. It is trimmed only when compared
    /// with chips or submitted.
    /// </summary>
    private string _topic = "";
    /// <summary>
    /// Bridge language passed to the picker and to session creation. It is normalized again on each
    /// rebuild of the language row.
    /// </summary>
    private string _language = "English";
    /// <summary>
    /// Column that RefreshHistory fills. It is null until the first Render, which makes
    /// RefreshHistory a no-op before then.
    /// </summary>
    private StackPanel? _historyHost;
    private TextBox? _topicBox;
    private TextBlock? _historyBridgeHint;
    /// <summary>
    /// Every chip button created by the current Render, used by StyleTopicChips. It is cleared at
    /// the start of BuildTopicChips so buttons from discarded layouts are not restyled.
    /// </summary>
    private readonly List<Button> _topicChipButtons = new();
    /// <summary>
    /// Timer driving the current chip strip's auto-scroll. It is replaced on each rebuild and set
    /// to null by StopTopicChipScroll.
    /// </summary>
    private DispatcherTimer? _topicChipScrollTimer;

    /// <summary>
    /// Sets up events only; the visible content is built by Render from OnNavigatedTo and
    /// SizeChanged.
    /// </summary>
    public StudyMasterHomePage()
    {
        InitializeComponent();
        _ui = new ToolStepUi(_config);
        _shell = (MainWindow)App.MainWindowInstance;
        Loaded += (_, _) =>
        {
            HeaderLogo.Source = new BitmapImage(new Uri("ms-appx:///Assets/Images/ic_obdefen_logo.png"));
            ProfileBtn.Content = ProfileInitials();
        };
        // Stops the chip timer when the page leaves the visual tree so it stops ticking.
        Unloaded += (_, _) => StopTopicChipScroll();
        PageHost.SizeChanged += (_, _) =>
        {
            // Max width is recomputed on every size change, with 1200 used while the host has no
            // width yet, such as before the first layout pass.
            ContentPanel.MaxWidth = PageLayoutMetrics.PageMaxWidth(
                PageHost.ActualWidth is > 0 ? PageHost.ActualWidth : 1200d,
                PageLayoutMetrics.PageWidthRole.Studio);
            // Rebuilds only when the mode flips. Growing from 1000 to 1100 keeps two columns and
            // returns early. Shrinking from 1000 to 900 switches to stacked and calls Render.
            var twoCol = PageHost.ActualWidth >= 980;
            if (_lastTwoColumn.HasValue && _lastTwoColumn.Value == twoCol)
                return;
            _lastTwoColumn = twoCol;
            Render();
        };
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Page background is set on each navigation, alongside refreshed initials in case the
        // signed-in user changed.
        PageHost.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 232, 240));
        ProfileBtn.Content = ProfileInitials();
        // Layout state is cleared before the forced rebuild; Render then records the mode for the
        // current width.
        _lastTwoColumn = null;
        Render();
    }

    private void Render()
    {
        // The old strip's timer is stopped before its controls are thrown away by the Clear below.
        StopTopicChipScroll();
        ContentPanel.Children.Clear();
        // ErrorBar is declared in XAML, so after clearing it is added back as the first child to
        // keep the error message above the content.
        ContentPanel.Children.Add(ErrorBar);
        var twoCol = PageHost.ActualWidth >= 980;
        // Title width comes from the content width with no sidebar and a 320 minimum, again
        // falling back to 1200 before layout.
        ContentPanel.Children.Add(StudioChrome.Title(
            "Create New Course — AI-Powered Syllabus & Learning Roadmap",
            26,
            PageLayoutMetrics.ContentWidth(
                PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200d,
                sidebarVisible: false,
                minWidth: 320)));

        var cardBody = new StackPanel { Spacing = 18 };
        cardBody.Children.Add(new TextBlock
        {
            Text = "What do you want to study?",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(StudioChrome.Ink)
        });
        var topicBox = _ui.CreateInput("e.g., Photography Fundamentals, Marketing Strategy...");
        _topicBox = topicBox;
        // Text is restored from _topic before the handler is attached, so a rebuild keeps what the
        // user had typed.
        topicBox.Text = _topic;
        topicBox.TextChanged += (_, _) =>
        {
            // Typing keeps _topic in sync and restyles chips, so typing a suggestion's exact name
            // highlights its chip.
            _topic = topicBox.Text;
            StyleTopicChips();
        };
        cardBody.Children.Add(topicBox);
        // Chips are built after _topicBox is assigned so chip clicks can write into this new box.
        cardBody.Children.Add(BuildTopicChips());
        cardBody.Children.Add(BuildLanguageRow());
        cardBody.Children.Add(BuildGenerateButton());

        var studyCard = StudioChrome.RaisedCard(cardBody, new Thickness(24));
        studyCard.VerticalAlignment = VerticalAlignment.Top;

        var historyColumn = new StackPanel { Spacing = 12, VerticalAlignment = VerticalAlignment.Top };
        // Stored so RefreshHistory below, and any later call, knows which column to refill.
        _historyHost = historyColumn;

        var featuresCard = BuildFeaturesCard();
        featuresCard.VerticalAlignment = VerticalAlignment.Top;

        // Recorded here too so the SizeChanged that follows this rebuild sees the same mode and
        // does not render again.
        _lastTwoColumn = twoCol;
        if (twoCol)
        {
            // Star widths 1.2 : 1.1 : 0.9 share the row. With 1232 pixels left after the two
            // 24-pixel gaps, each star unit is 385, giving columns of 462, 423.5 and 346.5.
            var row = new Grid
            {
                ColumnSpacing = 24,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
            Grid.SetColumn(studyCard, 0);
            Grid.SetColumn(historyColumn, 1);
            Grid.SetColumn(featuresCard, 2);
            studyCard.HorizontalAlignment = HorizontalAlignment.Stretch;
            historyColumn.HorizontalAlignment = HorizontalAlignment.Stretch;
            featuresCard.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.Children.Add(studyCard);
            row.Children.Add(historyColumn);
            row.Children.Add(featuresCard);
            ContentPanel.Children.Add(row);
        }
        else
        {
            // Narrow layout stacks the same three parts in the same order: topic card, history,
            // features.
            ContentPanel.Children.Add(studyCard);
            ContentPanel.Children.Add(historyColumn);
            ContentPanel.Children.Add(featuresCard);
        }

        // History is filled last, once _historyHost points at the column just added to the page.
        RefreshHistory();
    }

    /// <summary>
    /// Safe to call repeatedly: with no timer it returns, otherwise it stops the timer and forgets
    /// it.
    /// </summary>
    private void StopTopicChipScroll()
    {
        if (_topicChipScrollTimer is null)
            return;
        _topicChipScrollTimer.Stop();
        _topicChipScrollTimer = null;
    }

    private UIElement BuildTopicChips()
    {
        // Rebuilds drop old chips, so the list is reset before new buttons register themselves.
        _topicChipButtons.Clear();
        var chipRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Each suggestion is added twice, so two buttons share a Tag, and both copies highlight
        // together when that topic is selected.
        const int repeats = 2;
        for (var r = 0; r < repeats; r++)
        {
            foreach (var topic in CopyStrings.StudyMaster.TopicSuggestions)
                chipRow.Children.Add(CreateTopicChipButton(topic));
        }

        var scroller = new ScrollViewer
        {
            Content = chipRow,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,
            MinHeight = 48
        };
        NestedScrollAssist.AttachHorizontalStrip(scroller);

        // At 0.85 pixels every 35 ms the strip moves about 24 pixels per second, roughly 28.6
        // ticks times 0.85.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(35) };
        _topicChipScrollTimer = timer;
        const double step = 0.85;
        // Direction lives in the closure so the strip bounces back and forth between the two ends.
        var direction = 1d;
        timer.Tick += (_, _) =>
        {
            var max = scroller.ScrollableWidth;
            // A scrollable width of 4 pixels or less means the chips practically fit, so the tick
            // does nothing.
            if (max <= 4)
                return;
            var next = scroller.HorizontalOffset + step * direction;
            // The offset is clamped at either end and the direction reversed. With max 300 and
            // offset 299.5, next is 300.35, so it becomes 300 and the strip then moves left.
            if (next >= max)
            {
                next = max;
                direction = -1;
            }
            else if (next <= 0)
            {
                next = 0;
                direction = 1;
            }
            // Animation is disabled so each small step jumps straight to the new offset instead of
            // starting a fresh animated scroll every tick.
            scroller.ChangeView(next, null, null, disableAnimation: true);
        };

        // Hover, press or wheel pauses auto-scroll so the user can read or scroll the strip by
        // hand.
        scroller.PointerEntered += (_, _) => timer.Stop();
        scroller.PointerPressed += (_, _) => timer.Stop();
        scroller.PointerWheelChanged += (_, _) => timer.Stop();
        // Auto-scroll resumes on leaving or losing capture, but only if there is still something
        // to scroll.
        scroller.PointerExited += (_, _) =>
        {
            if (scroller.ScrollableWidth > 4)
                timer.Start();
        };
        scroller.PointerCaptureLost += (_, _) =>
        {
            if (scroller.ScrollableWidth > 4)
                timer.Start();
        };
        // The first start waits for Loaded, once the scroller is in the tree, and has the same
        // scrollable-width check.
        scroller.Loaded += (_, _) =>
        {
            if (scroller.ScrollableWidth > 4)
                timer.Start();
        };
        // Stops the timer when the strip leaves the tree, for example when Render clears the
        // panel.
        scroller.Unloaded += (_, _) => timer.Stop();

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(scroller);
        // Hint is visible only while the current topic is one that CourseTopicSuggestions marks
        // for the bridge-language chip. StyleTopicChips updates it afterward.
        _historyBridgeHint = new TextBlock
        {
            Name = "HistoryBridgeHint",
            Text = "History uses your bridge language for lessons and explanations.",
            FontSize = 12,
            Foreground = new SolidColorBrush(StudioChrome.HomeOrangeDeep),
            TextWrapping = TextWrapping.Wrap,
            Visibility = CourseTopicSuggestions.UsesBridgeLanguageChip(_topic)
                ? Visibility.Visible
                : Visibility.Collapsed
        };
        stack.Children.Add(_historyBridgeHint);
        // Initial styling runs once all chips and the hint exist, marking any chip that matches a
        // restored _topic.
        StyleTopicChips();
        return stack;
    }

    /// <summary>
    /// Creates a chip as Button, then Border, then a StackPanel holding icon, label and an optional
    /// "Bridge" badge. StyleTopicChip relies on exactly this nesting to recolor it.
    /// </summary>
    private Button CreateTopicChipButton(string topic)
    {
        var showBridge = CourseTopicSuggestions.UsesBridgeLanguageChip(topic);
        (string Glyph, global::Windows.UI.Color Color, global::Windows.UI.Color Soft) visual = CourseTopicSuggestions.VisualFor(topic);
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(new FontIcon
        {
            Glyph = visual.Glyph,
            FontFamily = AppIconFont.Family,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = topic,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        });
        // The badge is added only for topics that use the bridge-language chip; its colors are set
        // again by StyleTopicChip.
        if (showBridge)
        {
            panel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(StudioChrome.HomeOrange),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = "Bridge",
                    FontSize = 9,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(StudioChrome.HomeOrange)
                }
            });
        }

        // Border is created without fill or border colors; StyleTopicChip supplies them based on
        // selection.
        var chip = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(12, 8, 12, 8),
            Child = panel
        };
        // Tag carries the topic so StyleTopicChip can tell which suggestion a button stands for.
        // The tile style is applied only if the resource exists, otherwise Style is null.
        var button = new Button
        {
            Content = chip,
            Tag = topic,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            MinHeight = 40,
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            Style = Application.Current.Resources.TryGetValue("HomeAppTileButton", out var tileStyle)
                ? tileStyle as Microsoft.UI.Xaml.Style
                : null
        };
        button.Click += (_, _) => SelectTopic(topic);
        // Registered so later topic changes restyle this button too.
        _topicChipButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Trimmed and case-insensitive, so typing " algebra " would select a chip tagged "Algebra".
    /// </summary>
    private bool IsTopicSelected(string topic) =>
        string.Equals(_topic.Trim(), topic, StringComparison.OrdinalIgnoreCase);

    private void SelectTopic(string topic)
    {
        // _topic is set directly so styling is correct even when no text box exists yet.
        _topic = topic;
        if (_topicBox is not null)
            _topicBox.Text = topic;
        StyleTopicChips();
    }

    /// <summary>
    /// Restyles every chip, including both copies of each suggestion, then updates the bridge hint
    /// to match the current topic.
    /// </summary>
    private void StyleTopicChips()
    {
        foreach (var chip in _topicChipButtons)
            StyleTopicChip(chip);

        if (_historyBridgeHint is not null)
            _historyBridgeHint.Visibility = CourseTopicSuggestions.UsesBridgeLanguageChip(_topic)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// Selected chips get the solid topic color, a 2-pixel border and white icon and label.
    /// Unselected chips get ChipFill's lighter fill, a 1.5-pixel border, a colored icon and ink
    /// text.
    /// </summary>
    private void StyleTopicChip(Button chip)
    {
        var topic = chip.Tag as string ?? "";
        var selected = IsTopicSelected(topic);
        (string Glyph, global::Windows.UI.Color Color, global::Windows.UI.Color Soft) visual = CourseTopicSuggestions.VisualFor(topic);
        var fill = selected
            ? visual.Color
            : CourseTopicSuggestions.ChipFill(visual.Color);

        // The type checks quietly skip any button whose content does not follow the chip layout.
        if (chip.Content is not Border shell)
            return;

        shell.Background = new SolidColorBrush(fill);
        shell.BorderBrush = new SolidColorBrush(visual.Color);
        shell.BorderThickness = new Thickness(selected ? 2 : 1.5);

        if (shell.Child is not StackPanel row)
            return;

        foreach (var child in row.Children)
        {
            if (child is FontIcon icon)
                icon.Foreground = new SolidColorBrush(selected ? Colors.White : visual.Color);
            else if (child is TextBlock label)
                label.Foreground = new SolidColorBrush(selected ? Colors.White : StudioChrome.Ink);
            else if (child is Border badge && badge.Child is TextBlock badgeText)
            {
                // A selected badge turns white with a white border, while its text keeps the topic
                // color so it stays readable on white.
                badge.Background = new SolidColorBrush(selected ? Colors.White : CourseTopicSuggestions.ChipFill(visual.Color));
                badge.BorderBrush = new SolidColorBrush(selected ? Colors.White : visual.Color);
                badgeText.Foreground = new SolidColorBrush(visual.Color);
            }
        }
    }

    /// <summary>
    /// Builds the label with its "Bridge" pill, the icon plus picker row, and a caption. Choosing a
    /// value updates _language, which StartCourseAsync sends.
    /// </summary>
    private UIElement BuildLanguageRow()
    {
        var stack = new StackPanel { Spacing = 8 };

        var labelRow = new Grid { ColumnSpacing = 8 };
        labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        labelRow.Children.Add(new TextBlock
        {
            Text = "Bridge language",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
            VerticalAlignment = VerticalAlignment.Center
        });
        var bridgePill = new Border
        {
            Background = new SolidColorBrush(StudioChrome.HomeOrangeSoft),
            BorderBrush = new SolidColorBrush(StudioChrome.HomeOrange),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 3),
            Child = new TextBlock
            {
                Text = "Bridge",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(StudioChrome.HomeOrange)
            }
        };
        Grid.SetColumn(bridgePill, 1);
        labelRow.Children.Add(bridgePill);
        stack.Children.Add(labelRow);

        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new FontIcon
        {
            Glyph = "\uE774",
            FontFamily = AppIconFont.Family,
            FontSize = 18,
            Foreground = new SolidColorBrush(StudioChrome.HomeOrange),
            VerticalAlignment = VerticalAlignment.Center
        });
        // Normalized before it is handed to the picker as the current value, so the stored name is
        // reshaped on every rebuild.
        _language = AppSupportedLanguages.NormalizeBridgeLanguageName(_language);
        var langBox = _ui.CreatePicker(CopyStrings.StudyLanguages, _language, v => _language = v);
        // Also tracks selection directly; a null selection keeps the previous value rather than
        // blanking it.
        langBox.SelectionChanged += (_, _) => _language = langBox.SelectedItem?.ToString() ?? _language;
        Grid.SetColumn(langBox, 1);
        row.Children.Add(langBox);
        stack.Children.Add(row);
        stack.Children.Add(new TextBlock
        {
            Text = "Lessons and explanations use this language.",
            FontSize = 12,
            Foreground = new SolidColorBrush(StudioChrome.Muted),
            TextWrapping = TextWrapping.Wrap
        });
        return stack;
    }

    /// <summary>
    /// Builds the full-width call-to-action button, styled from the ToolCtaButton resource.
    /// </summary>
    private Button BuildGenerateButton()
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        content.Children.Add(new FontIcon
        {
            Glyph = "\uE8F5",
            FontFamily = AppIconFont.Family,
            FontSize = 16,
            Foreground = new SolidColorBrush(Colors.White),
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = "Generate Syllabus",
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Colors.White),
            VerticalAlignment = VerticalAlignment.Center
        });

        var btn = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 48,
            Padding = new Thickness(16, 14, 16, 14),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(StudioChrome.HomeOrange),
            Foreground = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 10, 0, 0),
        };
        btn.Style = Application.Current.Resources["ToolCtaButton"] as Microsoft.UI.Xaml.Style;
        // Click awaits StartCourseAsync, which catches its own failures and reports them in
        // ErrorBar.
        btn.Click += async (_, _) => await StartCourseAsync();
        return btn;
    }

    /// <summary>
    /// Builds a fixed list of four feature rows, each with a tinted icon tile, a title and a
    /// one-line description.
    /// </summary>
    private Border BuildFeaturesCard()
    {
        var stack = new StackPanel { Spacing = 14, VerticalAlignment = VerticalAlignment.Top };
        stack.Children.Add(new TextBlock
        {
            Text = "Course Features",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
            Margin = new Thickness(0, 0, 0, 2)
        });

        var items = new (string Glyph, string ColorHex, string Title, string Desc)[]
        {
            ("\uE945", "#F97316", "AI Syllabus Generator", "Build a full syllabus from one topic."),
            ("\uE8F1", "#3B82F6", "Adaptive Roadmap", "Lessons adjust as you progress."),
            ("\uE82D", "#22C55E", "Rich Learning Material", "Explanations, examples, and practice."),
            ("\uE716", "#A855F7", "Community Support", "Ask doubts and stay on track.")
        };

        foreach (var (glyph, hex, title, desc) in items)
        {
            // Each row's accent is parsed from its hex string, and a softer variant from
            // SoftAccent fills the icon tile.
            var accent = CourseTopicSuggestions.ColorFromHex(hex);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(CourseTopicSuggestions.SoftAccent(accent)),
                Child = new FontIcon
                {
                    Glyph = glyph,
                    FontFamily = AppIconFont.Family,
                    FontSize = 16,
                    Foreground = new SolidColorBrush(accent),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(StudioChrome.Ink)
            });
            text.Children.Add(new TextBlock
            {
                Text = desc,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(StudioChrome.Muted)
            });
            row.Children.Add(text);
            stack.Children.Add(row);
        }

        var card = StudioChrome.RaisedCard(stack, new Thickness(20, 18, 20, 18));
        card.VerticalAlignment = VerticalAlignment.Top;
        return card;
    }

    /// <summary>
    /// Rebuilds the history column: a heading, then up to eight saved courses or an empty-state
    /// message.
    /// </summary>
    private void RefreshHistory()
    {
        if (_historyHost is null)
            return;
        _historyHost.Children.Clear();
        _historyHost.Children.Add(new TextBlock
        {
            Text = "Recent Courses",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
            Margin = new Thickness(4, 0, 0, 4)
        });
        // Keeps the first eight entries in the order LoadStudyMaster returns them.
        var items = ToolHistoryStore.LoadStudyMaster().AsEnumerable().Take(8).ToList();
        if (items.Count == 0)
        {
            _historyHost.Children.Add(new TextBlock
            {
                Text = "No courses yet. Generate a syllabus to get started.",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(StudioChrome.Muted)
            });
            return;
        }
        foreach (var item in items)
            _historyHost.Children.Add(BuildRecentCourseCard(item));
    }

    /// <summary>
    /// Progress comes from the live session, not the history entry. If the session is gone, both
    /// counts are 0 and the ring shows 0 percent.
    /// </summary>
    private Border BuildRecentCourseCard(StudyMasterHistoryItem item)
    {
        var session = StudySessionStore.Get(item.SessionId);
        var totalPoints = session?.Points.Count ?? 0;
        var doneCount = session?.CompletedPointIndices.Count ?? 0;
        // Rounded percentage: 3 of 8 done is 37.5, and Math.Round's default to-even rule gives 38.
        var pct = totalPoints > 0
            ? (int)Math.Round(100.0 * doneCount / totalPoints)
            : 0;

        (string Glyph, global::Windows.UI.Color Color, global::Windows.UI.Color Soft) visual = CourseTopicSuggestions.VisualFor(item.Topic);

        // Sublabel prefers the lesson count from the session, then the saved preview, then the
        // course language.
        var previewLine = totalPoints > 0
            ? $"{totalPoints} lessons"
            : string.IsNullOrWhiteSpace(item.Preview)
                ? item.Language
                : item.Preview;

        var resumeBtn = new Button
        {
            Content = "Resume Learning",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(14, 8, 14, 8),
            MinHeight = 36,
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(visual.Color),
            BorderThickness = new Thickness(1.5),
            Foreground = new SolidColorBrush(visual.Color),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 10, 0, 0),
        };
        var sessionId = item.SessionId;
        // Only the id is captured, so ResumeSession reloads the session when the button is clicked
        // rather than using stale data.
        resumeBtn.Click += (_, _) => ResumeSession(sessionId);
        // Hover fills the button with the topic color and turns the text white; leaving restores
        // white with colored text.
        resumeBtn.PointerEntered += (_, _) =>
        {
            resumeBtn.Background = new SolidColorBrush(visual.Color);
            resumeBtn.Foreground = new SolidColorBrush(Colors.White);
        };
        resumeBtn.PointerExited += (_, _) =>
        {
            resumeBtn.Background = new SolidColorBrush(Colors.White);
            resumeBtn.Foreground = new SolidColorBrush(visual.Color);
        };

        var topicRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        topicRow.Children.Add(new TextBlock
        {
            Text = previewLine,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(StudioChrome.Muted)
        });
        // Language pill appears only when the history entry has a non-blank language.
        if (!string.IsNullOrWhiteSpace(item.Language))
            topicRow.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 8, 2),
                Background = new SolidColorBrush(visual.Soft),
                Child = new TextBlock
                {
                    Text = item.Language,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(visual.Color)
                }
            });

        var textCol = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        textCol.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.Topic) ? "Untitled course" : item.Topic,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(StudioChrome.Ink)
        });
        textCol.Children.Add(topicRow);

        var iconBox = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(visual.Color),
            Child = new FontIcon
            {
                Glyph = visual.Glyph,
                FontFamily = AppIconFont.Family,
                FontSize = 18,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var mainGrid = new Grid { ColumnSpacing = 12 };
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        mainGrid.Children.Add(iconBox);
        // Ring shows pct with an empty label and sits between the icon tile and the text column.
        var ring = StudioChrome.PercentRing(pct, "", visual.Color);
        ring.Width = 56;
        ring.Height = 56;
        Grid.SetColumn(ring, 1);
        mainGrid.Children.Add(ring);
        Grid.SetColumn(textCol, 2);
        mainGrid.Children.Add(textCol);

        var cardBody = new StackPanel { Spacing = 0 };
        cardBody.Children.Add(mainGrid);
        cardBody.Children.Add(resumeBtn);
        // Card gets 16 pixels of padding and an 8-pixel bottom margin to separate stacked recent
        // courses.
        return StudioChrome.RaisedCard(cardBody,
            new Thickness(16, 16, 16, 16),
            new Thickness(0, 0, 0, 8));
    }

    /// <summary>
    /// Profile button opens settings.
    /// </summary>
    private void Profile_Click(object sender, RoutedEventArgs e) => _shell.GoSettings();

    /// <summary>
    /// Initials come from the part of the email before '@', split on spaces, dots, underscores and
    /// hyphens, taking the first letter of the first two pieces. A local part "first.last_x" gives
    /// "FL". No user or no usable pieces gives "U".
    /// </summary>
    private static string ProfileInitials()
    {
        var email = AppServices.Auth.CurrentUser?.Email ?? "";
        var initials = string.Concat((email.Contains('@') ? email[..email.IndexOf('@')] : email)
            .Split([' ', '.', '_', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(p => char.ToUpperInvariant(p[0])));
        return string.IsNullOrEmpty(initials) ? "U" : initials;
    }

    private void ShowError(string message)
    {
        // Raw text is passed through UiNotice.FriendlyMessage before display.
        ErrorBar.Message = UiNotice.FriendlyMessage(message);
        ErrorBar.IsOpen = true;
    }

    private async Task StartCourseAsync()
    {
        // Clears any earlier error, validates the trimmed topic, creates the session, and opens
        // its syllabus.
        ErrorBar.IsOpen = false;
        var topic = _topic.Trim();
        if (!TopicInputValidator.IsValid(topic, out var topicError))
        {
            // If the validator gives no reason, a fixed message with example subjects is shown
            // instead.
            ShowError(topicError ?? "Please enter a valid study subject or topic name such as 'Data Science', 'World History', or 'Algebra'.");
            return;
        }
        LoadingLayer.Visibility = Visibility.Visible;
        try
        {
            // _language is passed for both language arguments of CreateStudySessionAsync.
            var id = await StudyEntryHelper.CreateStudySessionAsync(
                "study_master",
                "StudyMaster",
                topic,
                _language,
                _language);
            _shell.GoStudySyllabus(id);
        }
        catch (Exception ex)
        {
            // Any failure while creating or navigating is turned into a message by
            // ApiErrorMessages, and the page stays open.
            ShowError(ApiErrorMessages.FromException(ex));
        }
        finally
        {
            // Loading overlay is hidden on both success and failure.
            LoadingLayer.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Reloads the session by id and does nothing if it no longer exists. It then picks the deepest
    /// screen the session allows: lesson, model select, then syllabus.
    /// </summary>
    private void ResumeSession(int sessionId)
    {
        var session = StudySessionStore.Get(sessionId);
        if (session is null)
            return;
        if (session.LearningStarted && StudyEntryHelper.CanSkipModelSelect(session))
        {
            // Clamped to a valid lesson index: ResumePointIndex 12 with 10 points gives 9, and
            // with no points the upper bound is Math.Max(0, -1), so 0.
            var pointIndex = Math.Clamp(session.ResumePointIndex, 0, Math.Max(0, session.Points.Count - 1));
            StudyEntryHelper.NavigateToLesson(
                _shell,
                session,
                pointIndex,
                StudyLessonPhase.Explanation);
            return;
        }
        // Sessions with progress that cannot go straight to a lesson reopen model select. The
        // index is clamped the same way, using 0 when there are no points.
        if (session.CompletedPointIndices.Count > 0 || session.ResumePointIndex > 0)
        {
            var idx = session.Points.Count == 0
                ? 0
                : Math.Clamp(session.ResumePointIndex, 0, session.Points.Count - 1);
            _shell.GoStudyModelSelect(new StudyModelSelectNav
            {
                SessionId = session.Id,
                PointIndex = idx
            });
            return;
        }
        // Sessions with no recorded progress start again from their syllabus.
        _shell.GoStudySyllabus(session.Id);
    }

    /// <summary>
    /// Back button returns to the app's home page.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => _shell.GoHome();
}
