/*
 * Builds the WinUI controls of a student dashboard in code. Each public static method returns a
 * new element tree, either from a StudentDashboardSnapshot or from plain values, and wires clicks
 * back to delegates the caller supplies. Nothing is kept between calls except read-only colors and
 * the tool navigation table, so a section is refreshed by calling its builder again and swapping
 * in the result. BuildExpandableToolPanel and BuildTabPills report clicks outward and expect to be
 * rebuilt with the new state. Shared helpers tie the pieces together: BuildDashboardCard frames a
 * body, EmptyHint fills sections that have nothing to show, Hex turns '#RRGGBB' strings into
 * opaque colors, and ScorePercentColor picks a color by percentage band.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Microsoft.Web.WebView2.Core;

namespace BellaLio.App.Helpers;

/// <summary>
/// Every builder creates fresh controls on each call, so no control or handler is shared between
/// two returned trees.
/// </summary>
public static class DashboardUiBuilder
{
    /// <summary>
    /// Default accent used by tabs, the exam count, activity icons, bar charts and the 'View →'
    /// link, parsed once through Hex when the type initializes.
    /// </summary>
    public static readonly Windows.UI.Color Accent = Hex("#5B9BD5");
    /// <summary>
    /// Top stop of ScreenGradient; ScreenBottom is the matching bottom stop.
    /// </summary>
    public static readonly Windows.UI.Color ScreenTop = Hex("#E8F4FC");
    public static readonly Windows.UI.Color ScreenBottom = Hex("#F7FAFD");
    /// <summary>
    /// Neutral outline for unselected tabs, plain cards, list cards and collapsed tool panels.
    /// </summary>
    public static readonly Windows.UI.Color CardBorder = Hex("#E5E7EB");

    /// <summary>
    /// Returns a new vertical brush running from ScreenTop at offset 0 to ScreenBottom at offset 1.
    /// The start and end points are relative to the painted element's bounds, so the fade stretches
    /// over whatever height the brush fills.
    /// </summary>
    public static LinearGradientBrush ScreenGradient() =>
        new()
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(0, 1),
            GradientStops =
            {
                new GradientStop { Color = ScreenTop, Offset = 0 },
                new GradientStop { Color = ScreenBottom, Offset = 1 }
            }
        };

    /// <summary>
    /// Builds one pill button per tab. icons is read at the same index as tabs, so it needs at
    /// least tabs.Length entries or the loop throws IndexOutOfRangeException. Only the pill at
    /// selectedIndex is filled, and an out-of-range selectedIndex leaves every pill unselected. A
    /// click only reports the position through onSelect and does not move the highlight, so the
    /// caller rebuilds the row to show the new selection.
    /// </summary>
    public static StackPanel BuildTabPills(string[] tabs, string[] icons, int selectedIndex, Action<int> onSelect)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        for (var i = 0; i < tabs.Length; i++)
        {
            // Copies the counter because a for-loop variable is one variable shared by all
            // iterations; a lambda capturing i directly would report tabs.Length for every click.
            var index = i;
            var selected = index == selectedIndex;
            // Positions 2 and 3 get their own accent and every other position uses Accent. The
            // accent fills the selected pill and tints the icon of unselected ones.
            var tabAccent = index switch
            {
                2 => Hex("#EA580C"),
                3 => Hex("#2563EB"),
                _ => Accent
            };
            // A selected pill gets its accent on both border and fill, with white icon and text.
            // An unselected pill gets a CardBorder outline on white, an accent icon and
            // primary-colored text.
            var btn = new Button
            {
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(18),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(selected ? tabAccent : CardBorder),
                Background = selected ? new SolidColorBrush(tabAccent) : new SolidColorBrush(Colors.White)
            };
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(new FontIcon
            {
                Glyph = icons[i],
                FontSize = 14,
                Foreground = new SolidColorBrush(selected ? Colors.White : tabAccent)
            });
            content.Children.Add(new TextBlock
            {
                Text = tabs[i],
                FontSize = 13,
                FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = new SolidColorBrush(selected ? Colors.White : ToolTheme.PrimaryText)
            });
            btn.Content = content;
            // The handler goes on a button created in this call, so rebuilding the row never
            // stacks handlers on an old button.
            btn.Click += (_, _) => onSelect(index);
            row.Children.Add(btn);
        }

        return row;
    }

    /// <summary>
    /// Builds a horizontally scrolling strip of six stat tiles from the snapshot. A course counts
    /// as active while CompletedTopics is below TotalTopics, counted over Courses and BoardSyllabus
    /// only. For example, courses at 3/10 and 10/10 plus one board book at 0/5 give '2 active'.
    /// </summary>
    public static ScrollViewer BuildQuickStatScroller(StudentDashboardSnapshot data)
    {
        var activeCourses = data.Courses.Count(c => c.CompletedTopics < c.TotalTopics)
            + data.BoardSyllabus.Count(c => c.CompletedTopics < c.TotalTopics);
        // Each tuple holds the label, the shown value and the tint. With no average, the tile
        // shows '—' while the tint is computed as if the score were 0, so it takes the lowest
        // ScorePercentColor band.
        var stats = new (string Label, string Value, Windows.UI.Color Accent)[]
        {
            ("Exams", data.TotalExamsTaken.ToString(), Accent),
            ("Avg score", data.AverageExamPercent is null ? "—" : $"{data.AverageExamPercent}%", ScorePercentColor(data.AverageExamPercent ?? 0)),
            ("Courses", $"{activeCourses} active", Hex(ToolTheme.LightShade("Study Master"))),
            ("Recall", $"{data.RecallAttempts.Count} tries", Hex(ToolTheme.LightShade("Recall Guru"))),
            ("Debate", $"{data.DebateSessions.Count} sessions", Hex(ToolTheme.LightShade("Debate Master"))),
            ("Certificates", data.Certificates.Count.ToString(), Hex("#16A34A"))
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        foreach (var stat in stats)
        {
            // The tile background fades from white to the tint at alpha 46 of 255 (about 18%), and
            // the border uses alpha 89 (about 35%), giving each tile a light wash of its own
            // color.
            row.Children.Add(new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new Windows.Foundation.Point(0, 0),
                    EndPoint = new Windows.Foundation.Point(0, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = Colors.White, Offset = 0 },
                        new GradientStop { Color = Windows.UI.Color.FromArgb(46, stat.Accent.R, stat.Accent.G, stat.Accent.B), Offset = 1 }
                    }
                },
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(89, stat.Accent.R, stat.Accent.G, stat.Accent.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16, 12, 16, 12),
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = stat.Value,
                            FontSize = 20,
                            FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
                        },
                        new TextBlock
                        {
                            Text = stat.Label,
                            FontSize = 11,
                            Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
                        }
                    }
                }
            });
        }

        // Vertical scrolling is disabled in both the bar and the mode, so the strip only scrolls
        // sideways and stays a single row of tiles.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,
            Content = row
        };
        NestedScrollAssist.AttachHorizontalStrip(scroll);
        return scroll;
    }

    /// <summary>
    /// Wraps any body in the standard white card: a title, an optional subtitle, then the body.
    /// These are stacked 8 px apart inside a rounded border padded 16 px.
    /// </summary>
    public static Border BuildDashboardCard(string title, string subtitle, UIElement body)
    {
        var header = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
        });
        // A null, empty or whitespace-only subtitle adds no second line, so no blank gap appears
        // under the title.
        if (!string.IsNullOrWhiteSpace(subtitle))
            header.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 12,
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
            });
        var inner = new StackPanel { Spacing = 8 };
        inner.Children.Add(header);
        inner.Children.Add(body);
        return new Border
        {
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(CardBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(16),
            Child = inner
        };
    }

    /// <summary>
    /// Builds three equal-width stat cards for lessons completed, active courses and average exam
    /// score. Unlike the quick-stat strip, both totals here also include LanguageCourses.
    /// </summary>
    public static Grid BuildOverviewStatsGrid(StudentDashboardSnapshot data)
    {
        // Lessons is the sum of CompletedTopics over all three course lists; for example, 4 + 6 +
        // 2 completed topics shows '12'.
        var lessons = data.Courses.Sum(c => c.CompletedTopics) + data.BoardSyllabus.Sum(c => c.CompletedTopics) + data.LanguageCourses.Sum(c => c.CompletedTopics);
        // Active means CompletedTopics < TotalTopics, so a course with zero total topics, or with
        // completed at or above total, is never counted.
        var activeCourses = data.Courses.Count(c => c.CompletedTopics < c.TotalTopics) + data.BoardSyllabus.Count(c => c.CompletedTopics < c.TotalTopics) + data.LanguageCourses.Count(c => c.CompletedTopics < c.TotalTopics);
        var avgScore = data.AverageExamPercent is null ? "—" : $"{data.AverageExamPercent}%";

        // Three star columns split the width equally, with 10 px gaps between them.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var stats = new (string Value, string Label, Windows.UI.Color Color)[]
        {
            ($"{lessons}", "Lessons", Accent),
            ($"{activeCourses}", "Courses", Hex("#059669")),
            (avgScore, "Avg score", ScorePercentColor(data.AverageExamPercent ?? 0))
        };

        // stats[i] goes to column i, so the array order is the left-to-right order on screen.
        for (var i = 0; i < stats.Length; i++)
        {
            var (value, label, color) = stats[i];
            // The border takes the stat color at alpha 89, while the value text uses the same
            // color at full strength.
            var card = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(89, color.R, color.G, color.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16, 14, 16, 14),
                Child = new StackPanel
                {
                    Spacing = 2,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = value,
                            FontSize = 22,
                            FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush(color),
                            HorizontalAlignment = HorizontalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = label,
                            FontSize = 12,
                            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
                            HorizontalAlignment = HorizontalAlignment.Center
                        }
                    }
                }
            };
            Grid.SetColumn(card, i);
            grid.Children.Add(card);
        }

        return grid;
    }

    /// <summary>
    /// Merges recent items from five sources into one newest-first list, capped at maxRows. Tests,
    /// debates, recall attempts and Talk chats are taken in the order the snapshot stores them: the
    /// first 4, 2, 2 and 2. Courses are first sorted by LastActivityMillis and the newest 3 kept,
    /// so at most 13 candidates reach the final sort.
    /// </summary>
    public static UIElement BuildRecentActivityList(StudentDashboardSnapshot data, int maxRows = 6)
    {
        // Time carries each source's millisecond timestamp. It is the only sort key and is also
        // formatted for the date column.
        var items = new List<(string Icon, string Title, string Subtitle, long Time)>();

        foreach (var test in data.TestResults.Take(4))
            items.Add(("\uE70F", test.Topic, $"Test · {test.Percent}%", test.CompletedAtMillis));
        foreach (var course in data.Courses.OrderByDescending(c => c.LastActivityMillis).Take(3))
            items.Add(("\uE82D", course.Title, $"Courses · {course.CompletedTopics}/{course.TotalTopics} topics", course.LastActivityMillis));
        // A debate with a blank or whitespace Topic falls back to its Title.
        foreach (var debate in data.DebateSessions.Take(2))
            items.Add(("\uE7C1", string.IsNullOrWhiteSpace(debate.Topic) ? debate.Title : debate.Topic, "Debate", debate.LastActivityMillis));
        foreach (var recall in data.RecallAttempts.Take(2))
            items.Add(("\uE82F", recall.Title, $"Recall · {recall.Accuracy}%", recall.CompletedAtMillis));
        foreach (var chat in data.ChatActivity.TalkWithAiSessions.Take(2))
            items.Add(("\uE720", chat.Title, $"Talk · {chat.MessageCount} messages", chat.LastActivityMillis));

        // OrderByDescending is a stable sort, so equal times keep insertion order: tests, then
        // courses, debates, recall and chats. With the default maxRows of 6 and 13 candidates,
        // only the 6 latest survive.
        var sorted = items.OrderByDescending(i => i.Time).Take(maxRows).ToList();
        // No candidates, or a maxRows of zero or below (Take then yields nothing), shows the hint
        // instead of an empty panel.
        if (sorted.Count == 0)
            return EmptyHint("Start with Courses, Test, or Talk with AI — activity will appear here.");

        var panel = new StackPanel { Spacing = 8 };
        foreach (var (icon, title, subtitle, time) in sorted)
        {
            // Each row has three columns: a fixed-size icon box, a star text column that absorbs
            // the spare width, and an auto-width date column.
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconBox = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Hex("#E0F2FE")),
                Child = new FontIcon
                {
                    Glyph = icon,
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Accent),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            row.Children.Add(iconBox);

            // Title and subtitle are each clipped to one line with an ellipsis, so long names
            // shrink inside the star column instead of crowding the date.
            var textStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            });
            textStack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 11,
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            });
            Grid.SetColumn(textStack, 1);
            row.Children.Add(textStack);

            // The date is StudentDashboardRepository.FormatDate applied to the same timestamp used
            // for ordering.
            var timeText = new TextBlock
            {
                Text = StudentDashboardRepository.FormatDate(time),
                FontSize = 11,
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(timeText, 2);
            row.Children.Add(timeText);

            panel.Children.Add(row);
        }

        return panel;
    }

    /// <summary>
    /// Builds a 2×2 grid of four fixed shortcut tiles. A click passes the tile's tool id, such as
    /// 'study_master', to onToolId; the id is the string in the actions table, not the label shown.
    /// </summary>
    public static UIElement BuildQuickActionsGrid(Action<string> onToolId)
    {
        var actions = new[]
        {
            ("study_master", "Courses", "\uE82D", "#059669"),
            ("test", "Test", "\uE70F", "#2563EB"),
            ("debate_master", "Debate", "\uE7C1", "#DC2626"),
            ("recall_guru", "Recall Guru", "\uE82F", "#D97706")
        };

        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var i = 0; i < actions.Length; i++)
        {
            // Deconstructing inside the loop body gives each iteration its own id, so each handler
            // reports its own tile.
            var (id, label, icon, colorHex) = actions[i];
            var color = Hex(colorHex);
            // The button is transparent, with no border or padding, so the inner Border tile draws
            // everything visible while the button only supplies the click.
            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0)
            };
            // The tile outline uses the action color at alpha 100, and the icon square below uses
            // alpha 40, giving a stronger outline around a faint icon wash.
            var tile = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(100, color.R, color.G, color.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12)
            };
            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            inner.Children.Add(new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, color.R, color.G, color.B)),
                Child = new FontIcon
                {
                    Glyph = icon,
                    FontSize = 16,
                    Foreground = new SolidColorBrush(color),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            inner.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
            });
            tile.Child = inner;
            btn.Content = tile;
            btn.Click += (_, _) => onToolId(id);
            // Position i lands in column i % 2 and row i / 2: 0→(col 0,row 0), 1→(1,0), 2→(0,1),
            // 3→(1,1), filling both predeclared auto rows.
            Grid.SetColumn(btn, i % 2);
            Grid.SetRow(btn, i / 2);
            grid.Children.Add(btn);
        }

        return grid;
    }

    /// <summary>
    /// Builds a two-column grid with one tile per ToolNavDefinitions entry, in table order. Each
    /// tile shows that tool's count from ToolCounts, or 0 when the id has no entry. A click reports
    /// the definition id, such as 'courses', to onToolClick.
    /// </summary>
    public static UIElement BuildToolNavGrid(StudentDashboardSnapshot data, Action<string> onToolClick)
    {
        var counts = ToolCounts(data);
        // No entry is filtered out, so all ten definitions render, tools with a zero count
        // included.
        var visible = ToolNavDefinitions
            .Select(def => (def, count: counts.TryGetValue(def.id, out var n) ? n : 0))
            .ToList();

        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var i = 0; i < visible.Count; i++)
        {
            // Rows are added on demand: tile i needs row i / 2, so a row is added whenever i
            // reaches an even index, and ten tiles end with five auto-height rows.
            while (grid.RowDefinitions.Count <= i / 2)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var (def, count) = visible[i];
            // The tint is looked up by tool name; ToolName translates some ids into ToolTheme
            // names and passes the rest through unchanged.
            var color = Hex(ToolTheme.LightShade(ToolName(def.id)));
            // def is a fresh local in each iteration, so the closure reports this tile's own id.
            var tile = BuildToolNavTile(def.title, def.subtitle, def.icon, count, color, () => onToolClick(def.id));
            Grid.SetColumn(tile, i % 2);
            Grid.SetRow(tile, i / 2);
            grid.Children.Add(tile);
        }

        return grid;
    }

    /// <summary>
    /// Draws one horizontal bar split into colored segments, one per source with a nonzero count,
    /// plus a matching legend line for each. Segment widths are star weights of count / total,
    /// raised to at least 0.08 so tiny shares stay visible.
    /// </summary>
    public static UIElement BuildDistributionChart(StudentDashboardSnapshot data)
    {
        var items = new (string Label, int Count, string ToolKey)[]
        {
            ("Tests", data.TestResults.Count, "Test"),
            ("Courses", data.Courses.Count, "Study Master"),
            ("MyBook", data.BoardSyllabus.Count, "MyBook"),
            ("Languages", data.LanguageCourses.Count, "Learn Lang"),
            ("Debate", data.DebateSessions.Count, "Debate Master"),
            ("Recall", data.RecallAttempts.Count, "Recall Guru"),
            ("Writing", data.WriteCheckUsages.Count, "WriteCheck"),
            ("Goals", data.GoalAchieverGoals.Count, "Goal Achiever"),
            ("Interviews", data.InterviewSessions.Count, "Career Launch"),
            ("Coder", data.CoderSessions.Count, "BellaLio Coder")
        };

        // total sums all ten sources. When it is zero every source is empty and only the hint is
        // returned, which also keeps the division below from ever seeing a zero total.
        var total = items.Sum(i => i.Count);
        if (total == 0)
            return EmptyHint("Start using learning tools to see activity here.");

        var barOuter = new Border { Height = 14, CornerRadius = new CornerRadius(7), Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry() };
        // Segments are the columns of this grid, added in the order of items.
        var barGrid = new Grid();
        barOuter.Child = barGrid;

        // col advances only for nonzero entries, so segments fill consecutive columns with no
        // empty ones in between.
        var col = 0;
        foreach (var (_, count, toolKey) in items.Where(i => i.Count > 0))
        {
            // Example: 90 tests and 2 recall attempts give a total of 92. Tests weigh 90/92 ≈
            // 0.978, and recall weighs 2/92 ≈ 0.022, raised to 0.08. Because star weights are
            // relative, recall then takes about 0.08 / 1.058 ≈ 7.6% of the bar instead of 2%.
            var pct = Math.Max(0.08, (double)count / total);
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pct, GridUnitType.Star) });
            // Each segment and its legend dot use the same ToolKey brush, so bar and legend colors
            // match.
            var brush = ToolTheme.LightShadeBrush(toolKey);
            var segment = new Border { Background = brush };
            Grid.SetColumn(segment, col++);
            barGrid.Children.Add(segment);
        }

        var legend = new StackPanel { Spacing = 6, Margin = new Thickness(0, 10, 0, 0) };
        // The legend applies the same nonzero filter in the same order, so its lines follow the
        // bar's segments from left to right.
        foreach (var item in items.Where(i => i.Count > 0))
        {
            var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            chip.Children.Add(new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                Background = ToolTheme.LightShadeBrush(item.ToolKey),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The legend shows the raw count, not the share of the bar.
            chip.Children.Add(new TextBlock
            {
                Text = $"{item.Label} · {item.Count}",
                FontSize = 12,
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
            });
            legend.Children.Add(chip);
        }

        var root = new StackPanel();
        root.Children.Add(barOuter);
        root.Children.Add(legend);
        return root;
    }

    /// <summary>
    /// Builds three equal columns of ring gauges: average exam score, exam count, and average
    /// completion over Courses, LanguageCourses and BoardSyllabus.
    /// </summary>
    public static Grid BuildDonutRow(StudentDashboardSnapshot data)
    {
        // AverageCompletion returns null when all three lists are empty, and the ring then shows
        // '—'. For example, completions of 40 and 85 average 62.5, which rounds to 62.
        var avgCompletion = AverageCompletion(data.Courses.Concat(data.LanguageCourses).Concat(data.BoardSyllabus).Select(c => c.CompletionPercent));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        AppendDonut(grid, 0, "Avg score", data.AverageExamPercent, ScorePercentColor(data.AverageExamPercent ?? 0));
        // The empty suffix switches AppendDonut to count mode: the number is shown without '%' and
        // the ring is scaled against 100.
        AppendDonut(grid, 1, "Exams", data.TotalExamsTaken, Accent, "");
        AppendDonut(grid, 2, "Courses", avgCompletion, ScorePercentColor(avgCompletion ?? 0));
        return grid;
    }

    /// <summary>
    /// Draws one labeled horizontal bar per item, scaled so the largest value spans 220 px; every
    /// value is printed with a '%' sign.
    /// </summary>
    public static UIElement BuildBarChart(IEnumerable<(string Label, int Value)> items, SolidColorBrush? barColor = null)
    {
        var list = items.ToList();
        if (list.Count == 0)
            return EmptyHint("No data yet.");

        barColor ??= new SolidColorBrush(Accent);
        // max is at least 1, so a list of only zero or negative values still divides without
        // error.
        var max = Math.Max(1, list.Max(i => i.Value));
        var panel = new StackPanel { Spacing = 8 };
        foreach (var (label, value) in list)
        {
            var row = new Grid { ColumnSpacing = 10 };
            // The label gets a fixed 120 px column and is ellipsized, the bar column takes the
            // remaining width, and the value column sizes to its text.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
            });

            // The track is a faint black pill (alpha 30) behind the left-aligned bar.
            var barOuter = new Grid { Height = 10, Background = new SolidColorBrush(Windows.UI.Color.FromArgb(30, 0, 0, 0)), CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center };
            // The bar is 220 × value / max px wide with an 8 px floor. For example, values 80 and
            // 40 give max 80 and widths 220 and 110, while a 0 still shows an 8 px stub.
            barOuter.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = Math.Max(8, 220.0 * value / max),
                Height = 10,
                Background = barColor,
                CornerRadius = new CornerRadius(5)
            });
            Grid.SetColumn(barOuter, 1);
            row.Children.Add(barOuter);

            var valueText = new TextBlock
            {
                Text = $"{value}%",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(valueText, 2);
            row.Children.Add(valueText);
            panel.Children.Add(row);
        }

        return panel;
    }

    /// <summary>
    /// Stacks a title over one horizontal row of chips. bg and fg are '#RRGGBB' strings parsed by
    /// Hex; fg colors the title and each chip's outline and text. Chips do not wrap, so a long list
    /// runs past the row's width, and an empty list still shows the title.
    /// </summary>
    public static UIElement BuildInsightChips(string title, IReadOnlyList<string> items, string bg, string fg)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Hex(fg))
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var item in items)
        {
            row.Children.Add(new Border
            {
                Background = new SolidColorBrush(Hex(bg)),
                BorderBrush = new SolidColorBrush(Hex(fg)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 6, 12, 6),
                Child = new TextBlock
                {
                    Text = item,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Hex(fg))
                }
            });
        }

        stack.Children.Add(row);
        return stack;
    }

    /// <summary>
    /// Builds a collapsible tool card. The header button calls onToggle with null when this panel
    /// is expanded and with id when it is collapsed, and the card itself does not change. The
    /// caller therefore stores the open id and rebuilds each panel with the matching expanded flag.
    /// renderContent runs only when expanded, receiving the empty content panel to fill.
    /// </summary>
    public static Border BuildExpandableToolPanel(
        string id,
        string title,
        string iconGlyph,
        string toolName,
        string badge,
        bool expanded,
        Action<string> onToggle,
        Action<StackPanel> renderContent)
    {
        // bg is the tool's ToolTheme brush for the icon circle. md is the same shade as a Color,
        // reused at lower alphas for the content wash and the expanded border.
        var bg = ToolTheme.LightShadeBrush(toolName);
        var md = Hex(ToolTheme.LightShade(toolName));

        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconCircle = new Grid { Width = 40, Height = 40 };
        iconCircle.Children.Add(new Ellipse { Width = 40, Height = 40, Fill = bg });
        iconCircle.Children.Add(new FontIcon
        {
            Glyph = iconGlyph,
            FontSize = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(iconCircle, 0);
        header.Children.Add(iconCircle);

        var titleStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold });
        titleStack.Children.Add(new TextBlock
        {
            Text = badge,
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
        });
        Grid.SetColumn(titleStack, 1);
        header.Children.Add(titleStack);

        // The chevron glyph is chosen from expanded, so it reflects the state this card was built
        // with.
        var chevron = new FontIcon
        {
            Glyph = expanded ? "\uE70E" : "\uE70D",
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(chevron, 2);
        header.Children.Add(chevron);

        var panel = new StackPanel();
        var headerBtn = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Content = header
        };
        // The handler captures expanded at build time, which is why a rebuild is needed after each
        // toggle for the next click to report the opposite value.
        headerBtn.Click += (_, _) => onToggle(expanded ? null : id);
        panel.Children.Add(headerBtn);

        // A collapsed panel never calls renderContent, so content for closed tools is never built.
        if (expanded)
        {
            var content = new StackPanel { Spacing = 8, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(14) };
            // The content wash is the tool shade at alpha 20 of 255, under 8% opacity.
            content.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(20, md.R, md.G, md.B));
            renderContent(content);
            panel.Children.Add(content);
        }

        // An expanded card gets a tool-colored border at alpha 160 with a 3 px left edge; a
        // collapsed card keeps the neutral 1 px outline.
        return new Border
        {
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = expanded
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(160, md.R, md.G, md.B))
                : new SolidColorBrush(CardBorder),
            BorderThickness = new Thickness(expanded ? 3 : 1, 1, 1, 1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14),
            Child = panel
        };
    }

    /// <summary>
    /// Wrapping secondary-color text that several builders return when they have nothing to show.
    /// </summary>
    public static TextBlock EmptyHint(string text) =>
        new()
        {
            Text = text,
            FontSize = 13,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            TextWrapping = TextWrapping.Wrap
        };

    /// <summary>
    /// Builds a block of at most eight clickable weak-topic chips, each labeled 'Label (Percent%)',
    /// and silently drops items past the eighth. With no items it returns an empty Border rather
    /// than null, so callers can add the result without a check.
    /// </summary>
    public static UIElement BuildWeakTopicChips(IReadOnlyList<WeakTopicRef> items, Action<WeakTopicRef> onClick)
    {
        if (items.Count == 0)
            return new Border();

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = "Needs attention — tap to revise",
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Hex("#991B1B"))
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var item in items.Take(8))
        {
            var label = $"{item.Label} ({item.Percent}%)";
            var btn = new Button
            {
                Padding = new Thickness(12, 6, 12, 6),
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Hex("#991B1B")),
                Background = new SolidColorBrush(Hex("#FEE2E2")),
                Content = new TextBlock
                {
                    Text = label,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Hex("#991B1B")),
                    TextWrapping = TextWrapping.Wrap
                }
            };
            // item is the foreach variable, which C# scopes to each iteration, so each chip passes
            // its own WeakTopicRef to onClick.
            btn.Click += (_, _) => onClick(item);
            row.Children.Add(btn);
        }

        stack.Children.Add(row);
        return stack;
    }

    /// <summary>
    /// Non-interactive two-line card. subtle lowers the title from semibold at size 14 to normal
    /// weight at size 13.
    /// </summary>
    public static Border BuildListCard(string title, string subtitle, bool subtle = false)
    {
        return new Border
        {
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(CardBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        Text = title,
                        FontWeight = subtle ? FontWeights.Normal : FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = subtle ? 13 : 14
                    },
                    new TextBlock
                    {
                        Text = subtitle,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };
    }

    /// <summary>
    /// Looks like BuildListCard, but the whole card is a button that calls onClick. Both branches
    /// return a Border, so callers get the same type either way.
    /// </summary>
    public static Border BuildClickableListCard(string title, string subtitle, Action onClick, string? trailingGlyph = null)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 10, 12, 10),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(CardBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Content = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        Text = title,
                        FontWeight = FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 14
                    },
                    new TextBlock
                    {
                        Text = subtitle,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };
        button.Click += (_, _) => onClick();
        // Without a trailing glyph, the button sits alone inside the Border.
        if (trailingGlyph is null)
            return new Border { Child = button };

        // The glyph shares the button's grid cell, laid over it on the right with a 12 px margin
        // that matches the button's right padding.
        var grid = new Grid();
        grid.Children.Add(button);
        // IsHitTestVisible false lets clicks on the glyph fall through to the button underneath,
        // so the whole card stays clickable.
        grid.Children.Add(new FontIcon
        {
            Glyph = trailingGlyph,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            IsHitTestVisible = false
        });
        return new Border { Child = grid };
    }

    /// <summary>
    /// Composes a course entry in three parts. First comes a clickable card that calls onResume,
    /// then a progress bar if the course has topics, then an email-certificate button if a
    /// certificate exists and onCertificate is given. Example subtitle: '3/10 topics (30%) · '
    /// followed by the formatted date, with ' · Certificate earned' appended when HasCertificate is
    /// set.
    /// </summary>
    public static UIElement BuildCourseProgressCard(CourseProgressSummary course, Action onResume, Action? onCertificate = null)
    {
        var subtitle = $"{course.CompletedTopics}/{course.TotalTopics} topics ({course.CompletionPercent}%) · {StudentDashboardRepository.FormatDate(course.LastActivityMillis)}";
        if (course.HasCertificate)
            subtitle += " · Certificate earned";
        var shell = new StackPanel { Spacing = 8 };
        shell.Children.Add(BuildClickableListCard(course.Title, subtitle, onResume, "\uE72C"));
        // A course with zero TotalTopics gets no bar.
        if (course.TotalTopics > 0)
        {
            // The bar comes from a ToolStepUi built on the 'study_master' entry of
            // ToolFlows.Configs.
            var studyMasterUi = new ToolStepUi(ToolFlows.Configs["study_master"]);
            shell.Children.Add(studyMasterUi.BuildProgressBar(course.CompletedTopics, course.TotalTopics));
        }

        // Both conditions must hold; HasCertificate without a handler shows only the subtitle
        // note.
        if (course.HasCertificate && onCertificate is not null)
        {
            // The style is the app-wide resource 'ToolSideCardButton', and the cast requires that
            // resource to be a Style.
            var certButton = new Button
            {
                Content = "Email certificate",
                HorizontalAlignment = HorizontalAlignment.Left,
                Style = (Style)Application.Current.Resources["ToolSideCardButton"]
            };
            certButton.Click += (_, _) => onCertificate();
            shell.Children.Add(certButton);
        }

        return shell;
    }

    /// <summary>
    /// Tile used by BuildToolNavGrid: an icon circle filled with the tool color, the count beside
    /// it, then title, subtitle and a 'View →' line. The background is a white-to-tint gradient
    /// ending at alpha 56, and the border uses the tint at alpha 102, about 40%.
    /// </summary>
    private static Button BuildToolNavTile(string title, string subtitle, string icon, int count, Windows.UI.Color color, Action onClick)
    {
        var circle = new Grid { Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Left };
        circle.Children.Add(new Ellipse { Width = 32, Height = 32, Fill = new SolidColorBrush(color) });
        circle.Children.Add(new FontIcon
        {
            Glyph = icon,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        var topRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        topRow.Children.Add(circle);
        topRow.Children.Add(new TextBlock
        {
            Text = count.ToString(),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(topRow);
        stack.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 10,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
        });
        stack.Children.Add(new TextBlock
        {
            Text = "View →",
            FontSize = 11,
            Foreground = new SolidColorBrush(Accent),
            FontWeight = FontWeights.SemiBold
        });

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(102, color.R, color.G, color.B)),
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0),
                EndPoint = new Windows.Foundation.Point(0, 1),
                GradientStops =
                {
                    new GradientStop { Color = Colors.White, Offset = 0 },
                    new GradientStop { Color = Windows.UI.Color.FromArgb(56, color.R, color.G, color.B), Offset = 1 }
                }
            },
            Content = stack
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Adds one ring gauge with its caption to the given column. With the default '%' suffix the
    /// ring runs from 0 to 100 and shows the value as given. With an empty suffix it is a count
    /// gauge: the value is capped at 100 and the maximum raised to at least 100, so 40 exams fill
    /// 40% of the ring.
    /// </summary>
    private static void AppendDonut(Grid grid, int column, string label, int? valueText, Windows.UI.Color arcColor, string suffix = "%")
    {
        // A null value draws as 0 on the ring, while the center text shows '—'.
        var value = valueText ?? 0;
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 6 };

        // The number is centered on top of the 72 px ring in the same grid cell.
        var donutGrid = new Grid { Width = 72, Height = 72 };
        donutGrid.Children.Add(new ProgressRing
        {
            Width = 72,
            Height = 72,
            Value = suffix == "" ? Math.Min(100, value) : value,
            Maximum = suffix == "" ? Math.Max(100, value) : 100,
            IsIndeterminate = false,
            Foreground = new SolidColorBrush(arcColor)
        });
        donutGrid.Children.Add(new TextBlock
        {
            Text = valueText is null ? "—" : $"{valueText}{suffix}",
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        panel.Children.Add(donutGrid);
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);
    }

    /// <summary>
    /// Per-tool counts keyed by the ToolNavDefinitions ids. 'aichats' adds Talk and typed Chat
    /// sessions together. Confidence and wellness read SessionCount through a null-conditional, so
    /// a missing record counts as 0.
    /// </summary>
    private static Dictionary<string, int> ToolCounts(StudentDashboardSnapshot data) =>
        new()
        {
            ["aichats"] = data.ChatActivity.TalkWithAiSessions.Count + data.ChatActivity.ChatWithAiSessions.Count,
            ["test"] = data.TestResults.Count,
            ["courses"] = data.Courses.Count,
            ["mybook"] = data.BoardSyllabus.Count,
            ["learnlang"] = data.LanguageCourses.Count,
            ["debate"] = data.DebateSessions.Count,
            ["recall"] = data.RecallAttempts.Count,
            ["writecheck"] = data.WriteCheckUsages.Count,
            ["confidence"] = data.ConfidenceBooster?.SessionCount ?? 0,
            ["wellness"] = data.MentalWellness?.SessionCount ?? 0
        };

    /// <summary>
    /// Tool tiles in display order. Each entry holds the id, the title, the icon glyph and the
    /// subtitle. The id is the key into ToolCounts and ToolName and the value passed to
    /// onToolClick.
    /// </summary>
    private static readonly (string id, string title, string icon, string subtitle)[] ToolNavDefinitions =
    [
        ("aichats", "AI Chats", "\uE8F2", "Talk + typed chat"),
        ("test", "Test", "\uE70F", "Practice exams"),
        ("courses", "Courses", "\uE82D", "Subject learning"),
        ("mybook", "MyBook", "\uE80F", "Class & board textbooks"),
        ("learnlang", "Language Courses", "\uE774", "Language courses"),
        ("debate", "Debate", "\uE7C1", "Argument skills"),
        ("recall", "Recall Guru", "\uE82F", "Memory practice"),
        ("writecheck", "Write&Check", "\uE70F", "Writing tasks"),
        ("confidence", "Confidence", "\uEB0F", "Self-confidence"),
        ("wellness", "Wellness", "\uE77B", "Mental wellness")
    ];

    /// <summary>
    /// Maps a ToolNavDefinitions id to the name ToolTheme.LightShade is called with. Ids without a
    /// case, such as 'test' or 'debate', are returned unchanged.
    /// </summary>
    private static string ToolName(string id) => id switch
    {
        "courses" => "Study Master",
        "mybook" => "MyBook",
        "learnlang" => "Learn Lang",
        "writecheck" => "WriteCheck",
        "aichats" => "Chat",
        _ => id
    };

    /// <summary>
    /// An empty sequence returns null instead of letting Average throw. Otherwise the mean is
    /// rounded with Math.Round's default midpoint-to-even rule, so 62.5 becomes 62 but 63.5 becomes
    /// 64.
    /// </summary>
    private static int? AverageCompletion(IEnumerable<int> percents)
    {
        var list = percents.ToList();
        return list.Count == 0 ? null : (int)Math.Round(list.Average());
    }

    /// <summary>
    /// Three bands: 75 and above, 50 to 74, and below 50. For example, 75 takes the first color, 74
    /// the second and 49 the third. Callers pass 0 for a missing average, so it always lands in the
    /// lowest band.
    /// </summary>
    private static Windows.UI.Color ScorePercentColor(int percent) =>
        percent >= 75 ? Hex("#16A34A") : percent >= 50 ? Hex("#CA8A04") : Hex("#DC2626");

    /// <summary>
    /// Parses '#RRGGBB' into a fully opaque color, with alpha always 255. TrimStart removes any
    /// number of leading '#' characters, then only the first six characters are read, so anything
    /// after them is ignored. Fewer than six characters throws ArgumentOutOfRangeException, and
    /// non-hex digits throw FormatException.
    /// </summary>
    private static Windows.UI.Color Hex(string value)
    {
        var hex = value.TrimStart('#');
        return Windows.UI.Color.FromArgb(
            255,
            Convert.ToByte(hex[..2], 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16));
    }
}
