/*
 * Builds the WinUI elements for saved goal plans and a single plan's detail view, plus the small
 * text helpers they use. The saved-plans panel turns up to eight entries into cards. Each card
 * shows the goal text, a one-line preview taken from the plan markdown, a clamped progress bar and
 * a formatted timestamp, and it calls the supplied open callback on a left-button press. The plan
 * body splits the markdown into "## " sections and renders each as a card. When the entry has
 * checklist items, an interactive checklist card comes first, and any markdown section whose
 * heading mentions "checklist" is left out. A dialog collects an optional refinement note before
 * regeneration.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Controls;
using BellaLio.App.Services;
using Color = Windows.UI.Color;

namespace BellaLio.App.Helpers;

public static class GoalAchieverUi
{
    private static readonly FontFamily AppFont = AppIconFont.Family;

    /// <summary>
    /// Lowercase prefixes checked against the lowercased line. "hi " keeps its trailing space so
    /// that words merely beginning with "hi" are not skipped.
    /// </summary>
    private static readonly string[] BadPrefixes =
    [
        "hey there", "hello", "hi ", "welcome", "goal plan", "here is", "here's",
    ];

    /// <summary>One-line preview for saved plan cards (skips generic headings/checklist noise).</summary>
    public static string ExtractPlanPreview(string planMarkdown, int maxLen = 110)
    {
        if (string.IsNullOrWhiteSpace(planMarkdown))
            return "";

        // Lines are scanned in order and the first one that passes every filter wins. Blank lines
        // are dropped by the split options.
        foreach (var raw in planMarkdown.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var line = raw.Trim();
            // Lines under 8 characters are rejected before heading handling, so a heading line
            // such as "# Plan" never qualifies.
            if (line.Length < 8)
                continue;

            if (line.StartsWith('#'))
            {
                // Removes the leading hashes and spaces, so "## Week 1 Focus" becomes "Week 1
                // Focus".
                var heading = System.Text.RegularExpressions.Regex.Replace(line, @"^#+\s*", "").Trim();
                var isGeneric = heading.Equals("Goal Plan", StringComparison.OrdinalIgnoreCase)
                                || heading.Contains("checklist", StringComparison.OrdinalIgnoreCase);
                // A generic or very short heading moves on to the next line rather than falling
                // through to the body-line rules.
                if (!isGeneric && heading.Length > 4)
                    return Truncate(heading, maxLen);
                continue;
            }

            var lower = line.ToLowerInvariant();
            // Ordinal comparison on the lowercased line makes this prefix check case-insensitive.
            if (BadPrefixes.Any(bad => lower.StartsWith(bad, StringComparison.Ordinal)))
                continue;
            if (lower.StartsWith("output", StringComparison.Ordinal)
                || lower.StartsWith("return ", StringComparison.Ordinal))
                continue;

            // Strips one bullet marker, then one number marker. "- 1. Walk 20 minutes daily"
            // becomes "1. Walk 20 minutes daily" and then "Walk 20 minutes daily"; a result under
            // 12 characters is rejected.
            var stripped = System.Text.RegularExpressions.Regex.Replace(line, @"^[-*]\s*", "");
            stripped = System.Text.RegularExpressions.Regex.Replace(stripped, @"^\d+[\).]\s*", "").Trim();
            if (stripped.Length < 12)
                continue;

            return Truncate(stripped, maxLen);
        }

        // When no line qualifies, the empty string tells BuildSavedPlanCard to show no preview.
        return "";
    }

    public static string FormatSavedAt(long millis)
    {
        try
        {
            // Zero or negative times fall back to the epoch start. Times beyond the largest
            // DateTimeOffset are replaced with the current time, and any remaining failure yields
            // a dash.
            var safe = millis > 0 ? millis : 0;
            if (safe > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
                safe = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            var dt = DateTimeOffset.FromUnixTimeMilliseconds(safe).ToLocalTime();
            // Day, abbreviated month, year and a 12-hour time with its AM/PM designator, formatted
            // with the current culture.
            return dt.ToString("dd MMM yyyy, hh:mm tt");
        }
        catch
        {
            return "—";
        }
    }

    public static UIElement BuildSavedPlansPanel(
        IReadOnlyList<GoalAchieverGoalEntry> items,
        Action<GoalAchieverGoalEntry> onOpen,
        double contentWidth)
    {
        var panel = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };

        panel.Children.Add(new TextBlock
        {
            Text = "Saved Plans",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
        });

        // Widths of 640 or more use two columns, so a width of 639 stacks the cards in a single
        // column.
        var columns = contentWidth >= 640 ? 2 : 1;
        // Only the first eight entries get cards, kept in the order given.
        var cards = items
            .Take(8)
            .Select(entry => BuildSavedPlanCard(entry, onOpen))
            .ToList();

        if (columns > 1)
            panel.Children.Add(PageLayoutHost.BuildItemGrid(cards, columns));
        else
            panel.Children.Add(BuildStackedCards(cards));

        return panel;
    }

    /// <summary>Single full-width column of cards.</summary>
    private static UIElement BuildStackedCards(IReadOnlyList<UIElement> cards)
    {
        var stack = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };

        foreach (var card in cards)
            stack.Children.Add(card);

        return stack;
    }

    public static Border BuildSavedPlanCard(
        GoalAchieverGoalEntry entry,
        Action<GoalAchieverGoalEntry> onOpen)
    {
        var accent = ToolTheme.AccentBrush("Goal Achiever");
        var card = new Border
        {
            Background = new SolidColorBrush(Colors.White),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };

        var grid = new Grid();
        // The star column lets the text take the remaining width, and the auto column holds the
        // chevron.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel { Spacing = 6 };
        info.Children.Add(new TextBlock
        {
            Text = entry.GoalText,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
        });

        var preview = ExtractPlanPreview(entry.PlanMarkdown);
        if (preview.Length > 0)
        {
            info.Children.Add(new TextBlock
            {
                Text = preview,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            });
        }

        // Out-of-range stored values such as 130 or -5 show as 100 and 0 in both the bar and the
        // label.
        var pct = Math.Clamp(entry.CompletionPercent, 0, 100);
        info.Children.Add(new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = pct,
            Height = 6,
            Foreground = accent,
            Background = new SolidColorBrush(Color.FromArgb(255, 229, 231, 235)),
        });

        info.Children.Add(new TextBlock
        {
            Text = $"{FormatSavedAt(entry.UpdatedAtMillis > 0 ? entry.UpdatedAtMillis : entry.CreatedAtMillis)} · {pct}% done",
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
        });

        var chevron = new FontIcon
        {
            Glyph = "\uE76C",
            FontFamily = AppFont,
            FontSize = 14,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            VerticalAlignment = VerticalAlignment.Center,
        };

        Grid.SetColumn(info, 0);
        Grid.SetColumn(chevron, 1);
        grid.Children.Add(info);
        grid.Children.Add(chevron);

        card.Child = grid;
        // Hover swaps the background to a light tint and restores white on exit, creating a new
        // brush each time.
        card.PointerEntered += (_, _) =>
        {
            card.Background = new SolidColorBrush(Color.FromArgb(255, 248, 250, 252));
        };
        card.PointerExited += (_, _) =>
        {
            card.Background = new SolidColorBrush(Colors.White);
        };
        card.PointerPressed += (_, e) =>
        {
            // Only left-button presses open the entry; right and middle presses are ignored.
            if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
                return;
            onOpen(entry);
        };

        return card;
    }

    /// <summary>
    /// Groups lines under the nearest preceding "## " heading, and text before the first one goes
    /// under "Plan Overview". Lines starting with "# " are dropped, while "### " and deeper
    /// headings stay in the body. Sections whose bodies are blank are left out, so markdown made
    /// only of headings returns an empty list. Untrimmed raw lines are kept so indentation inside
    /// bodies survives.
    /// </summary>
    public static IReadOnlyList<(string heading, string body)> SplitPlanSections(string markdown)
    {
        // Normalising CRLF first keeps stray carriage returns out of the body lines.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var sections = new List<(string heading, string body)>();
        var heading = "Plan Overview";
        var buffer = new List<string>();

        // Trims the joined buffer and records it only if non-empty. It runs before each heading
        // change and once after the loop, so the last section is not lost.
        void Flush()
        {
            var body = string.Join('\n', buffer).Trim();
            if (body.Length > 0)
                sections.Add((heading, body));
        }

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                Flush();
                heading = line[3..].Trim();
                if (heading.Length == 0)
                    heading = "Section";
                buffer.Clear();
            }
            else if (!line.StartsWith("# ", StringComparison.Ordinal))
            {
                buffer.Add(raw);
            }
        }

        Flush();
        return sections;
    }

    public static UIElement BuildPlanBody(
        string planMarkdown,
        GoalAchieverGoalEntry? entry,
        Action<string, int, bool, List<bool>> onChecklistToggle)
    {
        var stack = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };

        // The checklist card appears only for an entry with at least one checklist item.
        if (entry is not null && entry.ChecklistItems is { Count: > 0 })
        {
            // Copies the stored flags and pads them with false to the checklist length, so 5 items
            // with 3 flags gain two unchecked entries. This one list instance is passed to every
            // toggle callback.
            var flags = new List<bool>(entry.CompletedFlags);
            while (flags.Count < entry.ChecklistItems.Count)
                flags.Add(false);

            // Computed once at build time, so the header count does not change here when boxes are
            // toggled.
            var completedN = flags.Count(x => x);
            var actionCard = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(255, 240, 253, 244)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, 22, 163, 74)),
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            };

            var actionStack = new StackPanel { Spacing = 4 };
            actionStack.Children.Add(new TextBlock
            {
                Text = $"Progress Checklist · {completedN}/{entry.ChecklistItems.Count}",
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
            });

            for (var i = 0; i < entry.ChecklistItems.Count; i++)
            {
                var checkBox = new CheckBox
                {
                    Content = entry.ChecklistItems[i],
                    IsChecked = i < flags.Count && flags[i],
                    Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
                };
                // The for-loop variable is shared across iterations, so each handler captures its
                // own copy of the index.
                var idx = i;
                // Hands the entry id, item index, new state and shared flags list to the caller.
                // This method does not write the new state into the list itself.
                checkBox.Checked += (_, __) => onChecklistToggle(entry.Id, idx, true, flags);
                checkBox.Unchecked += (_, __) => onChecklistToggle(entry.Id, idx, false, flags);
                actionStack.Children.Add(checkBox);
            }

            actionCard.Child = actionStack;
            stack.Children.Add(actionCard);
        }

        var sections = SplitPlanSections(planMarkdown);
        // With no non-empty sections, the whole markdown is rendered in one presenter without
        // setting ShowAiDisclaimer.
        if (sections.Count == 0)
        {
            stack.Children.Add(new MarkdownTextPresenter { Markdown = planMarkdown });
            return stack;
        }

        foreach (var (heading, body) in sections)
        {
            // Avoids showing the checklist twice when the interactive checklist card is already
            // present.
            if (heading.Contains("checklist", StringComparison.OrdinalIgnoreCase)
                && entry?.ChecklistItems is { Count: > 0 })
            {
                continue;
            }

            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(255, 248, 250, 252)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(30, 0, 0, 0)),
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            };

            var inner = new StackPanel { Spacing = 8, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
            inner.Children.Add(new TextBlock
            {
                Text = heading,
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
            });
            // The disclaimer is switched off on each per-section presenter.
            inner.Children.Add(new MarkdownTextPresenter { Markdown = body, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, ShowAiDisclaimer = false });

            card.Child = inner;
            stack.Children.Add(card);
        }

        return stack;
    }

    /// <summary>
    /// Returns the trimmed note only when Regenerate is chosen and the text is not blank; Cancel or
    /// empty input gives null. WinUI 3 needs the page's XamlRoot to host the ContentDialog, which
    /// is shown through ContentDialogGate.
    /// </summary>
    public static async Task<string?> PromptRegenerateSuggestionAsync(Page page)
    {
        var editor = new TextBox
        {
            PlaceholderText = "e.g. Make it more realistic for working professionals",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 80,
            Style = (Style)Application.Current.Resources["ToolFormInput"],
        };

        var dialog = new ContentDialog
        {
            Title = "Refine your plan",
            Content = editor,
            PrimaryButtonText = "Regenerate",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = page.XamlRoot,
            RequestedTheme = ElementTheme.Light,
        };

        var result = await ContentDialogGate.ShowAsync(dialog);
        return result == ContentDialogResult.Primary && editor.Text.Trim().Length > 0
            ? editor.Text.Trim()
            : null;
    }

    private static string Truncate(string text, int maxLength)
    {
        if (text.Length <= maxLength)
            return text;
        // Cuts at maxLength, trims trailing spaces and appends an ellipsis, so the result can be
        // one character over the limit: with a limit of 10, "Walk every morning" becomes "Walk
        // every…".
        return text[..maxLength].TrimEnd() + "…";
    }
}
