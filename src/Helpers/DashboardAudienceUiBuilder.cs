/*
 * Builds the Teacher and Parent dashboard tabs as WinUI element trees from a
 * StudentDashboardSnapshot and an already generated markdown report. BuildAudienceTab picks a
 * persona of colors, labels and glyphs from the audience string, then stacks a hero banner, an
 * audience-specific visual summary and a report card. The report markdown is split into sections
 * at "## " headings, and each section renders as a collapsible block whose open state comes only
 * from the caller's index set. No state is kept between calls: buttons only invoke the supplied
 * callbacks, so the caller must build the tab again to show any change.
 */
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using BellaLio.App.Controls;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>Dashboard UI for Teacher and Parent tabs.</summary>
public static class DashboardAudienceUiBuilder
{
    /// <summary>
    /// Entry point. Returns a fresh tree on every call, with no event state carried over.
    /// expandedSections holds zero-based indices into the sections parsed from reportMarkdown, so
    /// those indices stay meaningful only while the same markdown is passed back in.
    /// </summary>
    public static StackPanel BuildAudienceTab(
        string audience,
        StudentDashboardSnapshot data,
        string reportMarkdown,
        bool loading,
        HashSet<int> expandedSections,
        Action<int> onToggleSection,
        Action onExpandAllToggle,
        Action onRegenerate)
    {
        // Only the exact, case-sensitive string "parent" selects the parent persona; any other
        // value, including null, gets the teacher persona.
        var persona = GetPersona(audience);
        var root = new StackPanel { Spacing = 14 };

        root.Children.Add(BuildHero(persona, data));
        // Uses the same "parent" test as GetPersona, so the visuals and the persona always agree.
        root.Children.Add(audience == "parent"
            ? BuildParentVisuals(data, persona.Primary)
            : BuildTeacherVisuals(data, persona.Primary));

        // A blank report skips parsing. A report that is not blank always yields at least one
        // section, because ParseReportSections falls back to a single "Summary" section.
        var sections = string.IsNullOrWhiteSpace(reportMarkdown)
            ? new List<ReportSection>()
            : ParseReportSections(reportMarkdown);

        // The raw audience string is passed along so that section titles with no keyword match
        // fall back to that audience's default glyph.
        root.Children.Add(BuildReportCard(
            persona,
            reportMarkdown,
            sections,
            loading,
            expandedSections,
            onToggleSection,
            onExpandAllToggle,
            onRegenerate,
            audience));

        return root;
    }

    /// <summary>
    /// Creates a new gradient brush on each call, so no brush instance is shared between trees
    /// built at different times.
    /// </summary>
    private static AudiencePersona GetPersona(string audience)
    {
        if (audience == "parent")
            return new AudiencePersona
            {
                Label = "Parent view",
                Tagline = "A friendly snapshot you can share at home",
                Primary = ParseColor("#EA580C"),
                Tint = ParseColor("#FFF7ED"),
                HeroIcon = "\uEB51",
                ReportTitle = "AI home report",
                HeroGradient = new LinearGradientBrush
                {
                    StartPoint = new Windows.Foundation.Point(0, 0),
                    EndPoint = new Windows.Foundation.Point(1, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = ParseColor("#FFF7ED"), Offset = 0 },
                        new GradientStop { Color = ParseColor("#FFEDD5"), Offset = 1 },
                    },
                },
            };

        return new AudiencePersona
        {
            Label = "Teacher view",
            Tagline = "Classroom-ready insights from learning activity",
            Primary = ParseColor("#2563EB"),
            Tint = ParseColor("#EFF6FF"),
            HeroIcon = "\uE716",
            ReportTitle = "AI classroom report",
            HeroGradient = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0),
                EndPoint = new Windows.Foundation.Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = ParseColor("#EFF6FF"), Offset = 0 },
                    new GradientStop { Color = ParseColor("#DBEAFE"), Offset = 1 },
                },
            },
        };
    }

    /// <summary>
    /// Three stacked parts: an icon and title header, an engagement pill whose label, hint and dot
    /// color come from GetEngagementLevel, and a row of stat pills that scrolls sideways.
    /// </summary>
    private static Border BuildHero(AudiencePersona persona, StudentDashboardSnapshot data)
    {
        var level = GetEngagementLevel(data);
        var panel = new StackPanel { Spacing = 12 };

        var headerRow = new Grid { ColumnSpacing = 12 };
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var iconWrap = new Grid { Width = 48, Height = 48 };
        // Alpha 38 out of 255 gives the circle behind the glyph about 15% of the persona color.
        iconWrap.Children.Add(new Ellipse
        {
            Width = 48,
            Height = 48,
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(38, persona.Primary.R, persona.Primary.G, persona.Primary.B)),
        });
        iconWrap.Children.Add(new FontIcon
        {
            Glyph = persona.HeroIcon,
            FontSize = 22,
            Foreground = new SolidColorBrush(persona.Primary),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var titleStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock
        {
            Text = persona.Label,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = persona.Tagline,
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            TextWrapping = TextWrapping.Wrap,
        });

        Grid.SetColumn(iconWrap, 0);
        Grid.SetColumn(titleStack, 1);
        headerRow.Children.Add(iconWrap);
        headerRow.Children.Add(titleStack);
        panel.Children.Add(headerRow);

        // Alpha 184 is about 72% opaque white, so the hero gradient still shows faintly through
        // the pill.
        var badgeBg = Windows.UI.Color.FromArgb(184, 255, 255, 255);
        var moodPill = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            Background = new SolidColorBrush(badgeBg),
            CornerRadius = new CornerRadius(14),
        };
        var moodRow = new Grid { ColumnSpacing = 10 };
        moodRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        moodRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The dot gets no Grid.SetColumn call, so it stays in the default column 0, which is the
        // auto-width column.
        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = new SolidColorBrush(level.Color),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var moodLabel = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        moodLabel.Children.Add(new TextBlock
        {
            Text = level.Label,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
        });
        moodLabel.Children.Add(new TextBlock
        {
            Text = level.Hint,
            FontSize = 11,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
        });
        Grid.SetColumn(moodLabel, 1);
        moodRow.Children.Add(dot);
        moodRow.Children.Add(moodLabel);
        moodPill.Child = moodRow;
        panel.Children.Add(moodPill);

        var statsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        statsRow.Children.Add(BuildHeroStat("Exams", data.TotalExamsTaken.ToString(), persona.Primary));
        // A null average shows "—". GetPercentColor then returns its lowest band's color, because
        // null matches neither threshold.
        statsRow.Children.Add(BuildHeroStat("Avg", data.AverageExamPercent is { } avg ? $"{avg}%" : "—", GetPercentColor(data.AverageExamPercent)));
        // Sums three collections. For example, 2 courses, 1 language course and 3 syllabus items
        // display as "6".
        statsRow.Children.Add(BuildHeroStat("Courses", (data.Courses.Count + data.LanguageCourses.Count + data.BoardSyllabus.Count).ToString(), ParseColor("#059669")));
        statsRow.Children.Add(BuildHeroStat("Talk AI", data.ChatActivity.TalkWithAiSessions.Count.ToString(), ParseColor("#7C3AED")));
        statsRow.Children.Add(BuildHeroStat("Chat AI", data.ChatActivity.ChatWithAiSessions.Count.ToString(), ParseColor("#2563EB")));

        // The stats row is wrapped in a horizontal-only scroller, so five pills can overflow a
        // narrow width without wrapping or clipping.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = statsRow,
        };
        panel.Children.Add(scroll);

        // Alpha 64 makes the border about 25% of the persona color.
        return new Border
        {
            Background = persona.HeroGradient,
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(64, persona.Primary.R, persona.Primary.G, persona.Primary.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16),
            Child = panel,
        };
    }

    /// <summary>
    /// A single white stat pill with the value above the label. MinWidth 72 keeps short values such
    /// as "0" from making tiny pills.
    /// </summary>
    private static Border BuildHeroStat(string label, string value, Windows.UI.Color accent)
    {
        var pill = new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(76, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10),
            MinWidth = 72,
        };
        var inner = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
        inner.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        inner.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        pill.Child = inner;
        return pill;
    }

    /// <summary>
    /// The first two rows appear only when their lists are non-empty and have no empty hint. The
    /// tools, talk and chat rows always appear and show a hint when they have nothing to list.
    /// </summary>
    private static Border BuildParentVisuals(StudentDashboardSnapshot data, Windows.UI.Color accent)
    {
        var stack = new StackPanel { Spacing = 14 };

        if (data.StrongestSubjects.Count > 0)
            stack.Children.Add(BuildTopicRow("Celebrate", "\uE734", ParseColor("#16A34A"), data.StrongestSubjects));

        if (data.NeedsAttentionSubjects.Count > 0)
            stack.Children.Add(BuildTopicRow("Support at home", "\uE80F", ParseColor("#DC2626"), data.NeedsAttentionSubjects));

        // Reuses the activity-count labels, such as "Tests (2)", as chips for the parent "Tools in
        // use" row.
        var toolTopics = BuildTeacherActivityTopics(data);
        stack.Children.Add(BuildTopicRow("Tools in use", "\uE82D", accent, toolTopics, "No tools used yet — encourage trying Courses or Test practice."));

        // Pools topic hints from every talk session, removes duplicates ignoring case (the first
        // spelling seen is kept), then keeps the first 6 in list order.
        var talkTopics = data.ChatActivity.TalkWithAiSessions
            .SelectMany(s => s.TopicHints)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToList();
        stack.Children.Add(BuildTopicRow("Talk with AI topics", "\uE720", ParseColor("#7C3AED"), talkTopics, "Voice chats will show topics here."));

        var chatTopics = data.ChatActivity.ChatWithAiSessions
            .SelectMany(s => s.TopicHints)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToList();
        stack.Children.Add(BuildTopicRow("Chat with AI topics", "\uE8F2", ParseColor("#2563EB"), chatTopics, "Typed Chat with AI questions will appear here."));

        // Wraps the stack in the shared dashboard card; the title and subtitle are fixed
        // parent-facing text.
        return DashboardUiBuilder.BuildDashboardCard("At a glance for home", "Tap highlights from your child's activity", stack);
    }

    /// <summary>
    /// Teacher version: a two-column summary, optional test-score bars, and topic rows that always
    /// render with empty hints, except interviews, which are omitted when there are none.
    /// </summary>
    private static Border BuildTeacherVisuals(StudentDashboardSnapshot data, Windows.UI.Color accent)
    {
        var stack = new StackPanel { Spacing = 14 };
        var summaryGrid = new Grid { ColumnSpacing = 10 };
        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // This stat has no Grid.SetColumn call, so it stays in column 0, and the exams stat is
        // moved to column 1.
        summaryGrid.Children.Add(BuildSummaryStat("Exam average", data.AverageExamPercent is { } avg ? $"{avg}%" : "—", GetPercentColor(data.AverageExamPercent)));
        var examsStat = BuildSummaryStat("Topic exams", data.TotalExamsTaken.ToString(), accent);
        Grid.SetColumn(examsStat, 1);
        summaryGrid.Children.Add(examsStat);
        stack.Children.Add(summaryGrid);

        if (data.TestResults.Count > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Recent test scores",
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            });
            // Takes the first 5 results in the order the list holds them and cuts each topic to 20
            // characters so the bar labels stay short; a 25-character topic keeps only its first
            // 20.
            var bars = data.TestResults.Take(5)
                .Select(t => (t.Topic.Length > 20 ? t.Topic[..20] : t.Topic, t.Percent))
                .ToList();
            stack.Children.Add(DashboardUiBuilder.BuildBarChart(bars, ToolTheme.LightShadeBrush("Test")));
        }

        stack.Children.Add(BuildTopicRow("Intervention focus", "\uE7BA", ParseColor("#DC2626"), data.NeedsAttentionSubjects, "No weak areas flagged yet — keep monitoring as more exams are completed."));
        stack.Children.Add(BuildTopicRow("Strengths to leverage", "\uE734", ParseColor("#16A34A"), data.StrongestSubjects, "Complete more topic tests to identify standout subjects."));

        // Unlike the parent view, only the first 3 sessions are read and at most 5 distinct topics
        // are kept.
        var talkTopics = data.ChatActivity.TalkWithAiSessions.Take(3)
            .SelectMany(s => s.TopicHints)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();
        stack.Children.Add(BuildTopicRow("Talk with AI — student asked", "\uE720", ParseColor("#7C3AED"), talkTopics, "No voice AI conversations logged yet."));

        var chatTopics = data.ChatActivity.ChatWithAiSessions.Take(3)
            .SelectMany(s => s.TopicHints)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();
        stack.Children.Add(BuildTopicRow("Chat with AI — student asked", "\uE8F2", ParseColor("#2563EB"), chatTopics, "No typed AI chat questions logged yet."));

        // Up to 5 certificate course titles become chips, in list order.
        var certTitles = data.Certificates.Take(5).Select(c => c.CourseTitle).ToList();
        stack.Children.Add(BuildTopicRow("Certificates earned", "\uE7C0", ParseColor("#CA8A04"), certTitles, "No certificates yet — complete a full course track."));

        if (data.InterviewSessions.Count > 0)
        {
            // Each chip reads as "Role (InterviewType)", and at most 4 sessions are shown.
            stack.Children.Add(BuildTopicRow("Career Launch interviews", "\uE7C5", accent,
                data.InterviewSessions.Take(4).Select(i => i.Role + " (" + i.InterviewType + ")").ToList()));
        }

        return DashboardUiBuilder.BuildDashboardCard("Classroom pulse", "Data-driven signals before you read the full report", stack);
    }

    /// <summary>
    /// Tinted tile with a large value above a small label. Alpha 26 is about 10% for the fill and
    /// 71 is about 28% for the border.
    /// </summary>
    private static Border BuildSummaryStat(string label, string value, Windows.UI.Color accent)
    {
        var inner = new StackPanel { Spacing = 4 };
        inner.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
        });
        inner.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
        });
        return new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, accent.R, accent.G, accent.B)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(71, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12),
            Child = inner,
        };
    }

    /// <summary>
    /// Builds a header with a glyph circle and a title, followed by a horizontally scrolling chip
    /// strip with one chip per topic, in order. Duplicates are not removed here; callers do that.
    /// </summary>
    private static UIElement BuildTopicRow(string title, string icon, Windows.UI.Color accent, IReadOnlyList<string> topics, string? emptyHint = null)
    {
        var row = new StackPanel { Spacing = 8 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var iconWrap = new Grid { Width = 28, Height = 28 };
        iconWrap.Children.Add(new Ellipse
        {
            Width = 28,
            Height = 28,
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(31, accent.R, accent.G, accent.B)),
        });
        iconWrap.Children.Add(new FontIcon
        {
            Glyph = icon,
            FontSize = 14,
            Foreground = new SolidColorBrush(accent),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Children.Add(iconWrap);
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(header);

        // An empty list returns just the header, plus the hint when one is given. A null or
        // whitespace hint leaves the header on its own.
        if (topics.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(emptyHint))
                row.Children.Add(new TextBlock
                {
                    Text = emptyHint,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
                    TextWrapping = TextWrapping.Wrap,
                });
            return row;
        }

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var t in topics)
        {
            chips.Children.Add(new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, accent.R, accent.G, accent.B)),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 6, 12, 6),
                Child = new TextBlock
                {
                    Text = t,
                    FontSize = 12,
                    FontWeight = FontWeights.Medium,
                    Foreground = new SolidColorBrush(accent),
                },
            });
        }

        var chipScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = chips,
        };
        row.Children.Add(chipScroll);
        return row;
    }

    /// <summary>
    /// Toolbar first, then exactly one body: a loading state, an empty state, or the section list.
    /// The loading state replaces the body only when no markdown exists yet, so a refresh with an
    /// existing report keeps showing the old text while the button is disabled.
    /// </summary>
    private static Border BuildReportCard(
        AudiencePersona persona,
        string markdown,
        IReadOnlyList<ReportSection> sections,
        bool loading,
        HashSet<int> expandedSections,
        Action<int> onToggleSection,
        Action onExpandAllToggle,
        Action onRegenerate,
        string audience)
    {
        var stack = new StackPanel { Spacing = 12 };

        var toolbar = new Grid { ColumnSpacing = 8 };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Disabled while loading, so onRegenerate cannot be fired again until the caller rebuilds
        // with loading false.
        var refreshBtn = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(115, persona.Primary.R, persona.Primary.G, persona.Primary.B)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            IsEnabled = !loading,
        };
        var refreshContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        refreshContent.Children.Add(new FontIcon { Glyph = "\uE72C", FontSize = 14, Foreground = new SolidColorBrush(persona.Primary) });
        refreshContent.Children.Add(new TextBlock
        {
            Text = loading ? "Updating…" : "Refresh report",
            FontSize = 13,
            Foreground = new SolidColorBrush(persona.Primary),
        });
        refreshBtn.Content = refreshContent;
        refreshBtn.Click += (_, _) => onRegenerate();
        toolbar.Children.Add(refreshBtn);

        // The expand-all button and the section chips appear only with two or more sections; a
        // single section is toggled through its own header.
        if (sections.Count > 1)
        {
            // Compares only counts. For example, 3 indices in the set against 3 sections shows
            // "Collapse all". The action itself is decided by the caller's onExpandAllToggle.
            var allExpanded = expandedSections.Count == sections.Count;
            var expandAllBtn = new Button
            {
                Content = allExpanded ? "Collapse all" : "Expand all",
                FontSize = 12,
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(12),
                BorderBrush = new SolidColorBrush(DashboardUiBuilder.CardBorder),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            };
            expandAllBtn.Click += (_, _) => onExpandAllToggle();
            Grid.SetColumn(expandAllBtn, 1);
            toolbar.Children.Add(expandAllBtn);
        }

        stack.Children.Add(toolbar);

        if (loading && string.IsNullOrWhiteSpace(markdown))
            stack.Children.Add(BuildLoadingState(persona.Primary));
        else if (string.IsNullOrWhiteSpace(markdown))
            stack.Children.Add(BuildEmptyReportState(persona));
        else if (sections.Count == 0)
        {
            stack.Children.Add(new MarkdownTextPresenter
            {
                DisplayMode = MarkdownDisplayMode.Assistant,
                Markdown = markdown,
            });
        }
        else
        {
            // Chips act as a quick index. Each one toggles the same index as its section header,
            // and its filled or outlined style mirrors whether that index is in expandedSections.
            if (sections.Count > 1)
            {
                var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                for (var i = 0; i < sections.Count; i++)
                {
                    // Copies the loop counter because a C# for-loop variable is shared across
                    // iterations; without the copy, every chip's lambda would see sections.Count
                    // when clicked.
                    var idx = i;
                    var active = expandedSections.Contains(idx);
                    // An active chip gets a fully opaque border (255); an inactive one gets alpha
                    // 89, about 35%. Titles longer than 28 characters are cut to their first 28.
                    var chip = new Button
                    {
                        Padding = new Thickness(12, 7, 12, 7),
                        CornerRadius = new CornerRadius(20),
                        BorderThickness = new Thickness(1),
                        BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(active ? 255 : 89), persona.Primary.R, persona.Primary.G, persona.Primary.B)),
                        Background = new SolidColorBrush(active ? persona.Primary : persona.Tint),
                        Content = new TextBlock
                        {
                            Text = sections[i].Title.Length > 28 ? sections[i].Title[..28] : sections[i].Title,
                            FontSize = 11,
                            FontWeight = FontWeights.Medium,
                            Foreground = new SolidColorBrush(active ? Microsoft.UI.Colors.White : persona.Primary),
                        },
                    };
                    chip.Click += (_, _) => onToggleSection(idx);
                    chips.Children.Add(chip);
                }

                stack.Children.Add(new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = chips,
                });
            }

            // Sections render in parse order, so position i here matches index i in
            // expandedSections and in the chip strip above.
            for (var i = 0; i < sections.Count; i++)
            {
                var idx = i;
                var section = sections[idx];
                var iconGlyph = GetSectionIcon(section.Title, audience);
                var accent = persona.Primary;
                stack.Children.Add(BuildExpandableSection(
                    section,
                    iconGlyph,
                    accent,
                    expandedSections.Contains(idx),
                    () => onToggleSection(idx)));
            }
        }

        return DashboardUiBuilder.BuildDashboardCard(persona.ReportTitle, "Tap a section to expand · Regenerate after new learning", stack);
    }

    /// <summary>
    /// The whole header is one stretched button that calls onToggle. The markdown body is always
    /// created and only collapsed, so an expanded section differs only in visibility, chevron glyph
    /// and tint.
    /// </summary>
    private static UIElement BuildExpandableSection(
        ReportSection section,
        string icon,
        Windows.UI.Color accent,
        bool expanded,
        Action onToggle)
    {
        var header = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
        };

        var headerGrid = new Grid { ColumnSpacing = 10 };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconWrap = new Grid { Width = 34, Height = 34 };
        iconWrap.Children.Add(new Ellipse
        {
            Width = 34,
            Height = 34,
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(31, accent.R, accent.G, accent.B)),
        });
        iconWrap.Children.Add(new FontIcon
        {
            Glyph = icon,
            FontSize = 16,
            Foreground = new SolidColorBrush(accent),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var titleBlock = new TextBlock
        {
            Text = section.Title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The chevron glyph is picked from the expanded flag at build time and does not change
        // until the tree is rebuilt.
        var chevron = new FontIcon
        {
            Glyph = expanded ? "\uE70E" : "\uE70D",
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            VerticalAlignment = VerticalAlignment.Center,
        };

        Grid.SetColumn(iconWrap, 0);
        Grid.SetColumn(titleBlock, 1);
        Grid.SetColumn(chevron, 2);
        headerGrid.Children.Add(iconWrap);
        headerGrid.Children.Add(titleBlock);
        headerGrid.Children.Add(chevron);
        header.Content = headerGrid;
        header.Click += (_, _) => onToggle();

        // Collapsed rather than left out, so layout skips the body, yet the same element structure
        // is built either way.
        var body = new MarkdownTextPresenter
        {
            DisplayMode = MarkdownDisplayMode.Assistant,
            Markdown = section.Body,
            Visibility = expanded ? Visibility.Visible : Visibility.Collapsed,
            Margin = new Thickness(12, 0, 12, 14),
        };

        var panel = new StackPanel();
        panel.Children.Add(header);
        panel.Children.Add(body);

        // An expanded section gets a 6% accent fill (alpha 15) and a 35% accent border (alpha 89);
        // a collapsed one uses white with the shared card border.
        return new Border
        {
            Background = expanded
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(15, accent.R, accent.G, accent.B))
                : new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = expanded
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(89, accent.R, accent.G, accent.B))
                : new SolidColorBrush(DashboardUiBuilder.CardBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = panel,
        };
    }

    /// <summary>
    /// Centered spinner, two lines of text and an indeterminate bar, all tinted with the persona
    /// accent. Shown only while loading with no markdown.
    /// </summary>
    private static UIElement BuildLoadingState(Windows.UI.Color accent)
    {
        var stack = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(0, 8, 0, 8) };
        stack.Children.Add(new ProgressRing
        {
            Width = 36,
            Height = 36,
            IsActive = true,
            Foreground = new SolidColorBrush(accent),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Preparing your personalized report…",
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "This uses recent tests, courses, and tool activity",
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Foreground = new SolidColorBrush(accent),
            Margin = new Thickness(0, 4, 0, 0),
        });
        return stack;
    }

    /// <summary>
    /// Shown when the report is blank and not loading. It reuses the persona hero glyph at 50%
    /// alpha (128) as a placeholder.
    /// </summary>
    private static UIElement BuildEmptyReportState(AudiencePersona persona)
    {
        var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(0, 12, 0, 12) };
        stack.Children.Add(new FontIcon
        {
            Glyph = persona.HeroIcon,
            FontSize = 36,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(128, persona.Primary.R, persona.Primary.G, persona.Primary.B)),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Your report will appear here",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
            TextAlignment = TextAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Use Courses, Test, or Talk with AI — then tap Refresh report.",
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 320,
        });
        return stack;
    }

    /// <summary>
    /// Adds one "Label (count)" entry per non-empty collection in a fixed order. For example, 2
    /// test results and 1 course give ["Tests (2)", "Courses (1)"]; with no activity the list is
    /// empty.
    /// </summary>
    private static List<string> BuildTeacherActivityTopics(StudentDashboardSnapshot data)
    {
        var list = new List<string>();
        if (data.TestResults.Count > 0) list.Add($"Tests ({data.TestResults.Count})");
        if (data.Courses.Count > 0) list.Add($"Courses ({data.Courses.Count})");
        if (data.BoardSyllabus.Count > 0) list.Add($"MyBook ({data.BoardSyllabus.Count})");
        if (data.LanguageCourses.Count > 0) list.Add($"Languages ({data.LanguageCourses.Count})");
        if (data.RecallAttempts.Count > 0) list.Add($"Recall ({data.RecallAttempts.Count})");
        if (data.WriteCheckUsages.Count > 0) list.Add($"Writing ({data.WriteCheckUsages.Count})");
        if (data.GoalAchieverGoals.Count > 0) list.Add($"Goals ({data.GoalAchieverGoals.Count})");
        if (data.InterviewSessions.Count > 0) list.Add($"Interviews ({data.InterviewSessions.Count})");
        if (data.Certificates.Count > 0) list.Add($"Certificates ({data.Certificates.Count})");
        if (data.TeachersArtifacts.Count > 0) list.Add($"Teachers ({data.TeachersArtifacts.Count})");
        if (data.CoderSessions.Count > 0) list.Add($"Coder ({data.CoderSessions.Count})");
        return list;
    }

    /// <summary>
    /// Splits markdown into titled sections at "## " headings. Example: "Intro\n## A\nx\n## B\n"
    /// gives one section, A with body "x": "Intro" comes before any heading and is dropped, and B
    /// is dropped for having an empty body.
    /// </summary>
    public static List<ReportSection> ParseReportSections(string markdown)
    {
        var sections = new List<ReportSection>();
        string? currentTitle = null;
        var currentBody = new StringBuilder();

        // Splitting only on '\n' leaves any '\r' at line ends. Heading detection trims it away,
        // but body lines keep it.
        foreach (var rawLine in markdown.Split('\n'))
        {
            var line = rawLine.Trim();
            // Lines are trimmed first, so indented headings still count. "### " does not match
            // because its third character is '#', so deeper headings stay inside the body.
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                CommitSection(ref currentTitle, ref currentBody, sections);
                // Flushes the previous section before starting the new one. A heading line reduced
                // to "##" has no trailing space after trimming and is treated as an ordinary line.
                currentTitle = line[3..].Trim();
            }
            else if (currentTitle != null)
            {
                // Appends the untrimmed line so that indentation inside the body, such as nested
                // lists or code blocks, survives for the markdown presenter.
                currentBody.AppendLine(rawLine);
            }
        }

        // Flushes the last section, which has no following heading to trigger the commit.
        CommitSection(ref currentTitle, ref currentBody, sections);

        // If headings were absent or every section had an empty body, the whole trimmed markdown
        // becomes a single "Summary" section, so non-blank input never yields an empty list.
        if (sections.Count == 0 && !string.IsNullOrWhiteSpace(markdown))
            sections.Add(new ReportSection { Title = "Summary", Body = markdown.Trim() });

        return sections;
    }

    /// <summary>
    /// An immutable title and body pair that defaults to empty strings. Body is already trimmed by
    /// CommitSection.
    /// </summary>
    public sealed class ReportSection
    {
        public string Title { get; init; } = "";
        public string Body { get; init; } = "";
    }

    /// <summary>
    /// Adds up activity counts across nine sources into one score. Interviews, certificates, goals,
    /// teacher artifacts and coder sessions are not counted here.
    /// </summary>
    private static (string Label, string Hint, Windows.UI.Color Color) GetEngagementLevel(StudentDashboardSnapshot data)
    {
        var score = data.TotalExamsTaken
                    + data.Courses.Count
                    + data.BoardSyllabus.Count
                    + data.LanguageCourses.Count
                    + data.DebateSessions.Count
                    + data.RecallAttempts.Count
                    + data.WriteCheckUsages.Count
                    + data.ChatActivity.TalkWithAiSessions.Count
                    + data.ChatActivity.ChatWithAiSessions.Count;

        // Bands: 12 or more, then 4 to 11, then below 4. For example, 3 exams plus 1 course scores
        // 4, giving "Building momentum".
        if (score >= 12)
            return ("Active learner", "Strong engagement across learning tools", ParseColor("#16A34A"));
        if (score >= 4)
            return ("Building momentum", "Steady progress — insights improving", ParseColor("#CA8A04"));
        return ("Getting started", "More activity unlocks richer reports", ParseColor("#6B7280"));
    }

    /// <summary>
    /// Keyword checks run in a fixed order and the first match wins. "Strengths and next steps"
    /// gets the strength glyph, and "Test progress for home" gets the support glyph because "home"
    /// is checked before "test".
    /// </summary>
    private static string GetSectionIcon(string title, string audience)
    {
        var lower = title.ToLowerInvariant();
        if (lower.Contains("strength") || lower.Contains("competenc")) return "\uE734";
        if (lower.Contains("support") || lower.Contains("home") || lower.Contains("encourag") || lower.Contains("next step")) return "\uE80F";
        if (lower.Contains("gap") || lower.Contains("attention") || lower.Contains("intervention") || lower.Contains("weak")) return "\uE7BA";
        if (lower.Contains("exam") || lower.Contains("test") || lower.Contains("performance") || lower.Contains("progress") || lower.Contains("academic")) return "\uE70F";
        if (lower.Contains("tool") || lower.Contains("usage")) return "\uE82D";
        // A title containing "tool" or "usage" is caught by the earlier check, so "Talk with AI
        // usage" never reaches this line.
        if (lower.Contains("talk with ai") || lower.Contains("chat with ai") || lower.Contains("conversation")) return "\uE8F2";
        if (lower.Contains("recommend")) return "\uE946";
        return audience == "parent" ? "\uEB51" : "\uE716";
    }

    /// <summary>
    /// 75 and above uses the first color, 50 to 74 the second, and everything else, including null,
    /// the third.
    /// </summary>
    private static Windows.UI.Color GetPercentColor(int? percent) =>
        percent is >= 75 ? ParseColor("#16A34A")
        : percent is >= 50 ? ParseColor("#CA8A04")
        : ParseColor("#DC2626");

    /// <summary>
    /// Expects "#RRGGBB" or "RRGGBB" and always sets alpha to 255. For example, "#16A34A" gives
    /// R=0x16=22, G=0xA3=163, B=0x4A=74. Fewer than six hex digits throw, and characters past the
    /// sixth are ignored.
    /// </summary>
    private static Windows.UI.Color ParseColor(string hex)
    {
        hex = hex.TrimStart('#');
        return Windows.UI.Color.FromArgb(
            255,
            Convert.ToByte(hex[..2], 16),
            Convert.ToByte(hex[2..4], 16),
            Convert.ToByte(hex[4..6], 16));
    }

    /// <summary>
    /// Per-audience styling bundle. Primary tints accents, buttons and active chips; Tint fills
    /// inactive chips; HeroIcon is also the fallback section glyph and the empty-state glyph.
    /// </summary>
    private sealed class AudiencePersona
    {
        public required string Label { get; init; }
        public required string Tagline { get; init; }
        public required Windows.UI.Color Primary { get; init; }
        public required Windows.UI.Color Tint { get; init; }
        public required string HeroIcon { get; init; }
        public required string ReportTitle { get; init; }
        public required LinearGradientBrush HeroGradient { get; init; }
    }

    /// <summary>
    /// Called on each new heading and once more at the end. It turns the buffered body into a
    /// section and resets the buffer for the next one.
    /// </summary>
    private static void CommitSection(ref string? currentTitle, ref StringBuilder currentBody, List<ReportSection> sections)
    {
        // No title yet means no heading has been seen, so any text buffered before the first
        // heading is never saved.
        if (currentTitle == null) return;
        var body = currentBody.ToString().Trim();
        // A heading followed only by blank lines, or by nothing, adds no section, so the section
        // count can be lower than the number of headings.
        if (body.Length > 0)
            sections.Add(new ReportSection { Title = currentTitle, Body = body });
        // Clearing reuses the same builder, so the next section starts empty instead of gathering
        // earlier body text.
        currentBody.Clear();
    }
}
