/*
 * Builds the WinUI element trees for a test session. It covers three views: the full question
 * list, a one-question-at-a-time light exam with a numbered palette, and the scored result view.
 * Question rendering runs through RenderQuestionList or CreateLightQuestionCard into RenderInputs,
 * which picks a matching, option or free-text input for each question. Every input writes into the
 * caller's shared answers dictionary under the question id, storing an int option index, a string
 * or a Dictionary<string, int>. BuildUserResponsesJson reads those same three shapes back when
 * serializing. The paper is normalized before each read, and the render methods show nothing until
 * EnsurePaperAsync or other code has set session.Paper.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using BellaLio.App.Controls;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Windows.UI;

namespace BellaLio.App.Helpers;

/// <summary>Dynamic test exam / result UI.</summary>
public static class TestExamUiBuilder
{
    /// <summary>
    /// Brushes for the dark overlay theme. They are static readonly, so one instance of each is
    /// shared by every element this class builds.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DarkPrimaryText =
        new(Microsoft.UI.Colors.White);
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DarkSecondaryText =
        new(Color.FromArgb(255, 209, 213, 219));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DarkCardSurface =
        new(Color.FromArgb(255, 31, 41, 55));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DarkScenarioSurface =
        new(Color.FromArgb(255, 55, 65, 81));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DarkCorrectSurface =
        new(Color.FromArgb(255, 34, 197, 94));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DarkWrongSurface =
        new(Color.FromArgb(255, 244, 63, 94));
    /// <summary>
    /// Alpha 40 makes this a translucent wash rather than a solid fill; it sits behind the Correct
    /// pill in dark result cards, and the next brush does the same for Incorrect.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DarkCorrectAnswerWash =
        new(Color.FromArgb(40, 34, 197, 94));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DarkWrongAnswerWash =
        new(Color.FromArgb(40, 244, 63, 94));

    /// <summary>
    /// Renders every question of the paper into host. Clearing first means a repeat call replaces
    /// the content instead of appending to it. darkOverlay chooses the dark brushes and the dark
    /// radio and input styles over the light application resources.
    /// </summary>
    public static void RenderQuestions(Panel host, TestSession session, IDictionary<string, object?> answers, bool darkOverlay = false)
    {
        host.Children.Clear();
        if (session.Paper is null)
            return;

        // Normalization runs before the questions are read; the same call precedes every read of
        // the paper in this class.
        TestQuestionPrompt.NormalizePaper(session.Paper);

        var primary = darkOverlay ? TestExamUiBuilder.DarkPrimaryText : (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryTextBrush"];
        var radioStyle = darkOverlay
            ? (Style)Microsoft.UI.Xaml.Application.Current.Resources["TalkExamRadioDark"]
            : (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolExamRadio"];
        var inputStyle = darkOverlay
            ? (Style)Microsoft.UI.Xaml.Application.Current.Resources["TalkFormInputDark"]
            : (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolFormInput"];

        // numbering is passed by ref so that recursion into case-study sub-questions keeps
        // counting. For example, Q1, then a wrapper holding two sub-questions, then another
        // question gives Q1, Q2, Q3, Q4.
        var numbering = 1;
        RenderQuestionList(session.Paper.Questions, host, primary, radioStyle, inputStyle, answers, ref numbering, darkOverlay);
    }

    /// <summary>Light exam: case scenario (if any), question, then AI disclaimer tag.</summary>
    public static void RenderSingleLightQuestion(
        Panel host,
        TestSession session,
        int zeroBasedLeafIndex,
        IDictionary<string, object?> answers)
    {
        // Renders one leaf question for the light exam. The leaf index counts positions in the
        // flattened leaf list. That is the same list LeafQuestionCount and LeafQuestionId use, so
        // palette positions and rendered questions line up.
        host.Children.Clear();
        if (session.Paper is null)
            return;

        TestQuestionPrompt.NormalizePaper(session.Paper);
        var leaves = TestResultAnswerHelper.FlattenLeafQuestions(session.Paper.Questions);
        // An index outside the leaf list leaves host empty rather than throwing.
        if (zeroBasedLeafIndex < 0 || zeroBasedLeafIndex >= leaves.Count)
            return;

        var q = leaves[zeroBasedLeafIndex];
        var primary = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryTextBrush"];
        var radioStyle = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolExamRadio"];
        var inputStyle = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolFormInput"];

        // The scenario comes from the case-study wrapper above this leaf, if there is one. It is
        // shown above the question card in its light, non-emphasized form.
        var scenario = TestResultAnswerHelper.CaseScenarioForLeaf(session.Paper.Questions, q);
        if (!string.IsNullOrWhiteSpace(scenario))
            host.Children.Add(CreateLightCaseScenarioCard(scenario, primary, emphasize: false));

        // The displayed number is the zero-based leaf index plus one, so index 0 shows as Q1.
        host.Children.Add(CreateLightQuestionCard(
            q,
            zeroBasedLeafIndex + 1,
            answers,
            primary,
            radioStyle,
            inputStyle));

        host.Children.Add(new AiDisclaimerTag
        {
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0)
        });
    }

    /// <summary>
    /// Counts the leaf questions after normalization. It returns 0 when the session or its paper is
    /// null, which yields an empty palette.
    /// </summary>
    public static int LeafQuestionCount(TestSession? session)
    {
        if (session?.Paper is null)
            return 0;
        TestQuestionPrompt.NormalizePaper(session.Paper);
        return TestResultAnswerHelper.FlattenLeafQuestions(session.Paper.Questions).Count;
    }

    /// <summary>Leaf question id for progress tracking (null if out of range).</summary>
    public static string? LeafQuestionId(TestSession? session, int index)
    {
        // Returns null both for a missing paper and for an index outside the flattened leaf list.
        // Callers can therefore treat null as "no such question".
        if (session?.Paper is null)
            return null;
        TestQuestionPrompt.NormalizePaper(session.Paper);
        var leaves = TestResultAnswerHelper.FlattenLeafQuestions(session.Paper.Questions);
        if (index < 0 || index >= leaves.Count)
            return null;
        return leaves[index].Id;
    }

    /// <summary>
    /// emphasize selects the dark-overlay surface and border and a lighter heading colour.
    /// Otherwise the card uses the light palette. RenderQuestionList passes darkOverlay here.
    /// </summary>
    private static Border CreateLightCaseScenarioCard(string scenario, Microsoft.UI.Xaml.Media.Brush primaryText, bool emphasize)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Case Study",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = emphasize
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 147, 197, 253))
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 37, 99, 235))
        });
        panel.Children.Add(new TextBlock
        {
            Text = scenario,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            LineHeight = 22,
            Foreground = primaryText
        });

        // The scenario card uses a 12-unit bottom margin, the same as question cards, so spacing
        // stays even in the stack.
        return CreateCard(
            panel,
            emphasize ? TestExamUiBuilder.DarkCardSurface : new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 239, 246, 255)),
            emphasize ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 55, 65, 81)) : new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 147, 197, 253)),
            12);
    }

    /// <summary>Question number row, click to jump (answered = green).</summary>
    public static FrameworkElement BuildQuestionPalette(
        TestSession? session,
        int currentIndex,
        IDictionary<string, object?> answers,
        Action<int> onJump)
    {
        // The palette has one button per leaf question below a "Question n of total" label. With
        // no paper, total is 0, so the label reads "Question 1 of 0" for currentIndex 0 and no
        // buttons are created.
        var total = LeafQuestionCount(session);
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(BuildQuestionProgressLabel(currentIndex + 1, total));

        // Single horizontal row — scrolls sideways when there are many questions.
        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
            Content = row
        };

        // Each pass calls LeafQuestionId, which normalizes and flattens the paper again for every
        // button.
        for (var i = 0; i < total; i++)
        {
            // This copy is needed because a C# for-loop variable is shared across iterations.
            // Without it, every Click handler would see the final value of i.
            var idx = i;
            var qid = LeafQuestionId(session, idx);
            // A question counts as answered when its stored value's ToString, once trimmed, is
            // non-empty. An int index 0 becomes "0" and counts. A matching dictionary's ToString
            // is its type name, so it counts even after every selection is cleared.
            var answered = !string.IsNullOrWhiteSpace(qid) && answers.TryGetValue(qid!, out var a)
                           && a?.ToString()?.Trim().Length > 0;
            // Colour precedence: the current question wins over answered, and answered wins over
            // the default surface.
            var btn = new Button
            {
                Content = (idx + 1).ToString(),
                MinWidth = 36,
                Padding = new Microsoft.UI.Xaml.Thickness(8, 4, 8, 4),
                Background = idx == currentIndex
                    ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 37, 99, 235))
                    : answered
                        ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 187, 247, 208))
                        : new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 241, 245, 249)),
                Foreground = idx == currentIndex
                    ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)
                    : new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 30, 41, 59))
            };
            // onJump receives the zero-based leaf index, which matches RenderSingleLightQuestion's
            // parameter.
            btn.Click += (_, _) => onJump(idx);
            row.Children.Add(btn);
        }

        stack.Children.Add(scroll);
        return stack;
    }

    /// <summary>
    /// Three runs are used so that only the number takes the accent colour and semibold weight.
    /// oneBasedIndex is displayed exactly as passed, with no range check against total.
    /// </summary>
    public static TextBlock BuildQuestionProgressLabel(int oneBasedIndex, int total)
    {
        var tb = new TextBlock
        {
            FontSize = 14,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 4),
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SecondaryTextBrush"]
        };
        tb.Inlines.Add(new Run { Text = "Question " });
        tb.Inlines.Add(new Run
        {
            Text = oneBasedIndex.ToString(),
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 37, 99, 235)),
            FontWeight = FontWeights.SemiBold
        });
        tb.Inlines.Add(new Run { Text = $" of {total}" });
        return tb;
    }

    /// <summary>
    /// Light question card: a header followed by inputs built with lightExamCard true. That gives
    /// lettered MCQ option cards and the ToolFormCombo style for matching.
    /// </summary>
    private static Border CreateLightQuestionCard(
        TestQuestionResponse q,
        int number,
        IDictionary<string, object?> answers,
        Microsoft.UI.Xaml.Media.Brush primaryText,
        Style radioStyle,
        Style inputStyle)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(CreateQuestionHeader(number, q, primaryText));
        RenderInputs(panel, q, answers, primaryText, radioStyle, inputStyle, true);

        return CreateCard(
            panel,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 191, 219, 254)),
            12);
    }

    /// <summary>
    /// Walks the question tree depth-first. Case-study wrappers take no number; they add a scenario
    /// card when their text is non-blank and then recurse into SubQuestions. A null list, including
    /// a wrapper with null SubQuestions, adds nothing.
    /// </summary>
    private static void RenderQuestionList(
        IEnumerable<TestQuestionResponse>? questions,
        Panel host,
        Microsoft.UI.Xaml.Media.Brush primaryText,
        Style radioStyle,
        Style inputStyle,
        IDictionary<string, object?> answers,
        ref int numbering,
        bool darkOverlay)
    {
        if (questions is null)
            return;

        foreach (var q in questions)
        {
            if (TestResultAnswerHelper.IsCaseStudyWrapper(q))
            {
                var scenario = TestResultAnswerHelper.CaseScenarioText(q);
                if (!string.IsNullOrWhiteSpace(scenario))
                {
                    host.Children.Add(CreateLightCaseScenarioCard(scenario, primaryText, darkOverlay));
                }

                RenderQuestionList(q.SubQuestions, host, primaryText, radioStyle, inputStyle, answers, ref numbering, darkOverlay);
                continue;
            }

            // The dark overlay builds its card inline with dark surfaces and passes false, so
            // options render as a plain radio list instead of the lettered option cards.
            if (darkOverlay)
            {
                var panel = new StackPanel { Spacing = 10 };
                panel.Children.Add(CreateQuestionHeader(numbering, q, primaryText));
                RenderInputs(panel, q, answers, primaryText, radioStyle, inputStyle, false);
                host.Children.Add(CreateCard(panel, TestExamUiBuilder.DarkScenarioSurface, new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 75, 85, 99)), 10));
            }
            else
            {
                host.Children.Add(CreateLightQuestionCard(q, numbering, answers, primaryText, radioStyle, inputStyle));
            }

            // Only real questions advance the counter; wrappers skipped by continue above leave it
            // unchanged.
            numbering++;
        }
    }

    /// <summary>
    /// Picks the input by precedence. A wrapper or CASE_STUDY type gets none. MATCHING with both
    /// sides non-empty gets combo boxes. Any options give radio buttons. Everything else gets a
    /// multi-line text box. A MATCHING question with an empty side therefore falls through to
    /// options or text.
    /// </summary>
    private static void RenderInputs(
        StackPanel panel,
        TestQuestionResponse q,
        IDictionary<string, object?> answers,
        Microsoft.UI.Xaml.Media.Brush primaryText,
        Style radioStyle,
        Style inputStyle,
        bool lightExamCard)
    {
        if (TestResultAnswerHelper.IsCaseStudyWrapper(q) ||
            string.Equals(q.Type, "CASE_STUDY", StringComparison.OrdinalIgnoreCase))
            return;

        // Type is null-safe here, trimmed and upper-cased invariantly, so " matching " also
        // qualifies.
        if ((q.Type ?? "").Trim().ToUpperInvariant() == "MATCHING" &&
            q.MatchingLeft is { Count: > 0 } &&
            q.MatchingRight is { Count: > 0 })
        {
            panel.Children.Add(CreateMatchingInput(q, answers, primaryText, lightExamCard));
            return;
        }

        if (q.Options is { Count: > 0 })
        {
            panel.Children.Add(lightExamCard
                ? CreateMcqInput(q, answers, radioStyle)
                : CreateRadioListInput(q, answers, radioStyle));
            return;
        }

        // Free-text answer box. Tag carries the question id, as the other input panels do.
        var text = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 100,
            PlaceholderText = "Your answer",
            Tag = q.Id,
            Style = inputStyle
        };

        // Prefill happens only when the stored value is a string. An int or dictionary left by
        // another input type leaves the box empty.
        if (answers.TryGetValue(q.Id, out var ans) && ans is string s)
            text.Text = s;

        // Every keystroke replaces the stored value with the whole text, so text questions always
        // hold a string.
        text.TextChanged += (_, _) => answers[q.Id] = text.Text;
        panel.Children.Add(text);
    }

    /// <summary>
    /// Plain radio list used in the dark overlay. GroupName is the question id, so options within
    /// one question exclude each other while separate questions stay independent. The stored answer
    /// is the zero-based option index as an int.
    /// </summary>
    private static StackPanel CreateRadioListInput(
        TestQuestionResponse q,
        IDictionary<string, object?> answers,
        Style radioStyle)
    {
        var panel = new StackPanel { Spacing = 4, Tag = q.Id };

        for (var i = 0; i < q.Options!.Count; i++)
        {
            var optionIndex = i;
            var radioContent = q.Options[i];
            var rb = new RadioButton { Content = radioContent, GroupName = q.Id, Tag = optionIndex, Style = radioStyle };

            // IsChecked is set before the Checked handler is attached below, so restoring a saved
            // choice does not write back into answers.
            if (answers.TryGetValue(q.Id, out var sel) && sel is int idx && idx == optionIndex)
                rb.IsChecked = true;

            rb.Checked += (_, _) => answers[q.Id] = optionIndex;
            panel.Children.Add(rb);
        }

        return panel;
    }

    /// <summary>
    /// Each option becomes a bordered card holding a radio whose text is a letter prefix plus the
    /// option. Selection restyles every card so that only the chosen one is highlighted.
    /// </summary>
    private static StackPanel CreateMcqInput(TestQuestionResponse q, IDictionary<string, object?> answers, Style radioStyle)
    {
        var panel = new StackPanel { Spacing = 8, Tag = q.Id };
        var optionLabels = new[] { "A", "B", "C", "D", "E", "F" };

        int? selectedOpt = null;
        // selectedOpt stays null when no int is stored. Comparing an index with null is false, so
        // no card starts highlighted.
        if (answers.TryGetValue(q.Id, out var cur) && cur is int n) selectedOpt = n;

        for (var i = 0; i < q.Options!.Count; i++)
        {
            var optionIndex = i;
            // Options past the sixth fall back to a 1-based number; for example, index 6 shows as
            // "7." instead of a letter.
            var optionLabel = optionIndex < optionLabels.Length ? optionLabels[optionIndex] : $"{optionIndex + 1}";
            var optionText = q.Options[optionIndex];
            var displayText = $"{optionLabel}.  {optionText}";
            var isSelected = (optionIndex == selectedOpt);

            var optionCard = new Border
            {
                Background = isSelected
                    ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 219, 234, 254))
                    : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                BorderBrush = isSelected
                    ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 37, 99, 235))
                    : new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 209, 213, 219)),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(isSelected ? 2 : 1.5),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
                Padding = new Microsoft.UI.Xaml.Thickness(4, 2, 12, 2)
            };

            // IsChecked is set in the initializer, before the Checked subscription, so restoring
            // state does not re-store the answer.
            var rb = new RadioButton
            {
                Content = displayText,
                GroupName = q.Id,
                Tag = optionIndex,
                Style = radioStyle,
                Margin = new Microsoft.UI.Xaml.Thickness(4, 2, 0, 2),
                IsChecked = isSelected
            };
            // The handler stores the index and then restyles every option card. Each card is
            // matched by comparing border.Child with this radio, so only the newly checked card
            // keeps the selected border and background. The radio group unchecks the others on its
            // own.
            rb.Checked += (_, _) =>
            {
                answers[q.Id] = optionIndex;
                // This relies on the panel holding only Border cards that each wrap exactly one
                // RadioButton, as built below.
                foreach (var child in panel.Children)
                {
                    if (child is Border border)
                    {
                        var isCurrentlyChecked = (border.Child == rb);
                        border.BorderBrush = isCurrentlyChecked
                            ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 37, 99, 235))
                            : new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 209, 213, 219));
                        border.BorderThickness = new Microsoft.UI.Xaml.Thickness(isCurrentlyChecked ? 2 : 1.5);
                        border.Background = isCurrentlyChecked
                            ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 219, 234, 254))
                            : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
                    }
                }
            };

            optionCard.Child = rb;
            panel.Children.Add(optionCard);
        }

        return panel;
    }

    /// <summary>
    /// Builds one row per left-hand item, each with a combo box listing every right-hand item. The
    /// answer is a dictionary from the left index, as a string, to the chosen right index. For
    /// example, matching left item 0 to right item 2 stores {"0": 2}.
    /// </summary>
    private static StackPanel CreateMatchingInput(
        TestQuestionResponse q,
        IDictionary<string, object?> answers,
        Microsoft.UI.Xaml.Media.Brush primaryText,
        bool lightExamCombo)
    {
        var lefts = q.MatchingLeft!;
        var rights = q.MatchingRight!;

        // The existing dictionary is reused when present, so combo changes edit the same instance
        // that answers holds. A new dictionary is stored only once a match is chosen.
        Dictionary<string, int>? dict;
        if (answers.TryGetValue(q.Id, out var existing) && existing is Dictionary<string, int> ex)
            dict = ex;
        else
        {
            // Keys are decimal strings of left positions, so ordinal comparison is enough.
            dict = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        var panel = new StackPanel { Spacing = 10, Tag = q.Id };

        // The light exam style is applied only if the resource exists. TryGetValue avoids a lookup
        // failure when it is absent.
        Style? toolFormComboStyle = null;
        if (lightExamCombo &&
            Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ToolFormCombo", out var fc) &&
            fc is Microsoft.UI.Xaml.Style toolCombo)
            toolFormComboStyle = toolCombo;

        for (var i = 0; i < lefts.Count; i++)
        {
            // The key is the left item's position, so "0", "1" and so on line up with the
            // dictionary that BuildUserResponsesJson sends.
            var key = i.ToString();
            var row = new StackPanel { Spacing = 4 };
            row.Children.Add(new TextBlock
            {
                Text = lefts[i],
                Foreground = primaryText,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });

            var combo = new ComboBox
            {
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                PlaceholderText = "Select match",
                ItemsSource = rights,
                Tag = key
            };

            if (toolFormComboStyle is not null)
                combo.Style = toolFormComboStyle;

            FormFieldChrome.BlockClosedDropdownArrowKeys(combo);

            // A stored index is restored only if it falls inside the current right-hand list;
            // otherwise the placeholder shows. This runs before SelectionChanged is subscribed, so
            // restoring triggers no write.
            if (dict.TryGetValue(key, out var prev) && prev >= 0 && prev < rights.Count)
                combo.SelectedIndex = prev;

            // A cleared selection, with SelectedIndex -1, removes the key instead of storing -1.
            // The dictionary is then written back on every change.
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedIndex >= 0)
                    dict[key] = combo.SelectedIndex;
                else
                    dict.Remove(key);

                answers[q.Id] = dict;
            };

            row.Children.Add(combo);
            panel.Children.Add(row);
        }

        return panel;
    }

    /// <summary>
    /// The header text is the prompt from EffectivePrompt. A matching question with no prompt gets
    /// a generic instruction, and any other blank prompt shows "(Question text missing)". The
    /// result is prefixed with "Q{number}. " in semibold.
    /// </summary>
    private static TextBlock CreateQuestionHeader(int number, TestQuestionResponse q, Microsoft.UI.Xaml.Media.Brush primaryText)
    {
        var stem = TestQuestionPrompt.EffectivePrompt(q);
        if (string.IsNullOrWhiteSpace(stem) &&
            string.Equals(q.Type, "MATCHING", StringComparison.OrdinalIgnoreCase) &&
            q.MatchingLeft is { Count: > 0 })
            stem = "Match each item on the left with the correct description on the right.";

        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 8),
            Foreground = primaryText,
            FontSize = 15,
            LineHeight = 22
        };
        tb.Inlines.Add(new Run { Text = $"Q{number}. ", FontWeight = FontWeights.SemiBold });
        tb.Inlines.Add(new Run { Text = string.IsNullOrWhiteSpace(stem) ? "(Question text missing)" : stem });
        return tb;
    }

    /// <summary>Ensures session has a paper (generates and stores one if missing).</summary>
    public static async Task<TestSession> EnsurePaperAsync(TestSession session, CancellationToken ct = default)
    {
        // A paper that is already present is only normalized, and the same session instance is
        // returned without any network call.
        if (session.Paper is not null)
        {
            TestQuestionPrompt.NormalizePaper(session.Paper);
            return session;
        }

        // Generation is awaited before any state changes, so an exception or cancellation from the
        // API leaves this method having written nothing to the session or the store.
        var (paperJson, paper) = await AppServices.TestApi.GeneratePaperAsync(
            session.Topic,
            session.DurationMinutes,
            session.TestTypeId,
            session.TotalMarks,
            session.OutputLanguage,
            session.MaxQuestions,
            ct);

        TestQuestionPrompt.NormalizePaper(paper);
        // The paper is persisted under the session id before the in-memory session is updated. The
        // returned object is the same session passed in, now mutated.
        TestSessionStore.SetPaper(session.Id, paperJson, paper);
        session.Paper = paper;
        session.PaperJson = paperJson;
        return session;
    }

    /// <summary>
    /// Requires session.Paper to be non-null; the null-forgiving dereference throws otherwise. Each
    /// flattened question becomes one DTO. The stored value's runtime type decides which field is
    /// filled: int for the option index, string for text, Dictionary&lt;string, int&gt; for
    /// matching. A missing value or any other type leaves all three null.
    /// </summary>
    public static string BuildUserResponsesJson(TestSession session, IDictionary<string, object?> answers)
    {
        var list = TestResultAnswerHelper.FlattenAllQuestions(session.Paper!.Questions).Select(q =>
        {
            answers.TryGetValue(q.Id, out var v);
            int? mcq = null;
            string? text = null;
            bool? tf = null;
            Dictionary<string, int>? matches = null;

            if (v is int i)
                mcq = i;
            else if (v is string s)
                text = s;
            else if (v is Dictionary<string, int> md)
                matches = md;

            // True/false is derived from the option index: index 0 maps to true and any other
            // index to false. The index itself is still sent as McqSelectedOptionIndex.
            if (string.Equals(q.Type, "TRUE_FALSE", StringComparison.OrdinalIgnoreCase) && mcq.HasValue)
                tf = mcq.Value == 0;

            return new TestUserAnswerDto
            {
                Id = q.Id,
                Type = q.Type ?? "",
                McqSelectedOptionIndex = mcq,
                TextAnswer = text,
                TrueFalseSelected = tf,
                MatchingRightIndexByLeft = matches
            };
        });

        // Select is lazy, so answers is read while serialization enumerates the sequence, not when
        // the query is built.
        return JsonSerializer.Serialize(list);
    }

    /// <summary>
    /// Renders the score header, one card per question result and a disclaimer. Without a result,
    /// only a "No results." line is shown. Cards follow the order of QuestionResults, and their
    /// numbers are positions in that list, not in the paper.
    /// </summary>
    public static void RenderResult(Panel host, TestSession session, bool darkOverlay = false)
    {
        host.Children.Clear();
        if (session.Result is null)
        {
            host.Children.Add(new TextBlock
            {
                Text = "No results.",
                Foreground = darkOverlay
                    ? TestExamUiBuilder.DarkPrimaryText
                    : (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryTextBrush"]
            });
            return;
        }

        if (session.Paper is not null)
            TestQuestionPrompt.NormalizePaper(session.Paper);

        var map = TestResultAnswerHelper.BuildQuestionMap(session.Paper);
        var primaryText = darkOverlay ? TestExamUiBuilder.DarkPrimaryText : (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryTextBrush"];
        var secondaryText = darkOverlay ? TestExamUiBuilder.DarkSecondaryText : (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SecondaryTextBrush"];
        var card = darkOverlay ? TestExamUiBuilder.DarkCardSurface : (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AppCardSurfaceBrush"];
        var border = darkOverlay ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 55, 65, 81)) : (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AppCardBorderBrush"];

        var result = session.Result!;

        host.Children.Add(CreateResultHeaderCard(session.Topic, result, primaryText, secondaryText, card, border));

        var index = 0;
        foreach (var r in result.QuestionResults)
        {
            index++;
            // A result whose id is not in the paper map gets a null paperQ. Its card then shows no
            // stem and no case scenario.
            map.TryGetValue(r.Id, out var paperQ);
            string? caseScenario = null;
            if (paperQ is not null && session.Paper?.Questions is not null)
                caseScenario = TestResultAnswerHelper.CaseScenarioForLeaf(session.Paper.Questions, paperQ);
            host.Children.Add(CreateResultQuestionCard(r, paperQ, index, primaryText, secondaryText, card, border, darkOverlay, caseScenario));
        }

        host.Children.Add(new AiDisclaimerTag
        {
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 0),
            ForegroundBrush = secondaryText
        });
    }

    /// <summary>
    /// Header card with an optional topic, the score and an optional markdown summary. The "0.#"
    /// format drops a zero fraction, so 8.0 shows as "8" and 7.5 as "7.5".
    /// </summary>
    private static Border CreateResultHeaderCard(
        string? topic,
        TestResultResponse result,
        Microsoft.UI.Xaml.Media.Brush primaryText,
        Microsoft.UI.Xaml.Media.Brush secondaryText,
        Microsoft.UI.Xaml.Media.Brush cardSurface,
        Microsoft.UI.Xaml.Media.Brush cardBorder)
    {
        var panel = new StackPanel { Spacing = 8 };

        if (!string.IsNullOrWhiteSpace(topic))
        {
            panel.Children.Add(new TextBlock
            {
                Text = topic,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = primaryText
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = $"Score: {result.TotalScore:0.#} / {result.MaxScore:0.#}",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = primaryText
        });

        if (!string.IsNullOrWhiteSpace(result.Summary))
        {
            // The summary is passed as markdown, so formatting in the result text is rendered
            // rather than shown literally.
            panel.Children.Add(new MarkdownTextPresenter
            {
                DisplayMode = MarkdownDisplayMode.Assistant,
                Markdown = result.Summary,
                TextBrush = secondaryText
            });
        }

        return CreateCard(panel, cardSurface, cardBorder, 12);
    }

    /// <summary>
    /// A question counts as correct only when IsCorrect is true; null is shown as Incorrect. The
    /// pill text colour comes from the dark status brushes in both themes. Only the translucent
    /// background differs: alpha 40 in dark, 24 in light.
    /// </summary>
    private static FrameworkElement CreateResultQuestionCard(
        TestQuestionResultResponse r,
        TestQuestionResponse? paperQuestion,
        int questionNumber,
        Microsoft.UI.Xaml.Media.Brush primaryText,
        Microsoft.UI.Xaml.Media.Brush secondaryText,
        Microsoft.UI.Xaml.Media.Brush cardSurface,
        Microsoft.UI.Xaml.Media.Brush cardBorder,
        bool darkOverlay,
        string? caseScenario = null)
    {
        var stem = paperQuestion is not null ? TestQuestionPrompt.EffectivePrompt(paperQuestion) : string.Empty;
        var isCorrect = r.IsCorrect == true;
        var statusText = isCorrect ? "Correct" : "Incorrect";
        var statusForeground = isCorrect
            ? TestExamUiBuilder.DarkCorrectSurface
            : TestExamUiBuilder.DarkWrongSurface;
        var statusBackground = darkOverlay
            ? (isCorrect ? TestExamUiBuilder.DarkCorrectAnswerWash : TestExamUiBuilder.DarkWrongAnswerWash)
            : new Microsoft.UI.Xaml.Media.SolidColorBrush(isCorrect
                ? Color.FromArgb(24, 34, 197, 94)
                : Color.FromArgb(24, 244, 63, 94));

        // The star column lets the "Question n" label take the free width, while the auto column
        // sizes to the status pill placed in column 1.
        var header = new Grid { Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 4) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header.Children.Add(new TextBlock
        {
            Text = $"Question {questionNumber}",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = darkOverlay ? TestExamUiBuilder.DarkSecondaryText : secondaryText,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
        });

        // A corner radius of 999 exceeds half the pill's height, which gives fully rounded ends
        // whatever the text length.
        var pill = new Border
        {
            Background = statusBackground,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(999),
            Padding = new Microsoft.UI.Xaml.Thickness(10, 4, 10, 4),
            Child = new TextBlock
            {
                Text = statusText,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = statusForeground
            }
        };

        Grid.SetColumn(pill, 1);
        header.Children.Add(pill);

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(header);

        if (!string.IsNullOrWhiteSpace(caseScenario))
        {
            content.Children.Add(new TextBlock
            {
                Text = "Case",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = secondaryText
            });
            content.Children.Add(new TextBlock
            {
                Text = caseScenario,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 18,
                Foreground = secondaryText,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 4)
            });
        }

        if (!string.IsNullOrWhiteSpace(stem))
        {
            content.Children.Add(new TextBlock
            {
                Text = stem,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                LineHeight = 20,
                Foreground = primaryText
            });
        }

        content.Children.Add(new TextBlock
        {
            Text = $"Marks: {r.Score:0.#} / {r.MaxScore:0.#}",
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            Foreground = secondaryText
        });

        // In the dark overlay, the answer details are always visible inside the card. In light
        // mode they become the body of an expander, with the summary content as its header.
        var answersContent = CreateAnswerSection(r, paperQuestion, primaryText, secondaryText, darkOverlay);

        if (darkOverlay)
        {
            if (answersContent is not null)
                content.Children.Add(answersContent);

            return CreateCard(content, cardSurface, cardBorder, 10);
        }

        if (answersContent is null)
            return CreateCard(content, cardSurface, cardBorder, 10);

        return CreateCollapsibleCard(content, answersContent, cardSurface, cardBorder);
    }

    /// <summary>
    /// Answer details in a fixed order: your answer, correct answer, optional feedback, then
    /// explanation. A blank answer, correct answer or explanation shows "Not recorded"; blank
    /// feedback is left out. In the dark overlay, the list is wrapped in a padded, rounded panel.
    /// </summary>
    private static StackPanel CreateAnswerSection(
        TestQuestionResultResponse r,
        TestQuestionResponse? paperQuestion,
        Microsoft.UI.Xaml.Media.Brush primaryText,
        Microsoft.UI.Xaml.Media.Brush secondaryText,
        bool darkOverlay)
    {
        var panel = new StackPanel { Spacing = 8 };

        if (!string.IsNullOrWhiteSpace(r.UserAnswer))
        {
            panel.Children.Add(CreateLabeledValue("Your answer", r.UserAnswer, secondaryText));
        }
        else
        {
            panel.Children.Add(CreateLabeledValue("Your answer", "Not recorded", secondaryText));
        }

        // The correct-answer text is built from the result and, when available, the matching paper
        // question.
        var correct = TestResultAnswerHelper.DisplayCorrectAnswer(r, paperQuestion);
        panel.Children.Add(CreateLabeledValue("Correct answer", string.IsNullOrWhiteSpace(correct) ? "Not recorded" : correct!, secondaryText));

        if (!string.IsNullOrWhiteSpace(r.Feedback))
        {
            panel.Children.Add(CreateLabeledValue("Feedback", r.Feedback!, secondaryText));
        }

        if (!string.IsNullOrWhiteSpace(r.Explanation))
        {
            panel.Children.Add(CreateLabeledValue("Explanation", r.Explanation!, secondaryText));
        }
        else
        {
            panel.Children.Add(CreateLabeledValue("Explanation", "Not recorded", secondaryText));
        }

        if (!darkOverlay)
            return panel;

        var wrapper = new StackPanel { Spacing = 8, Padding = new Microsoft.UI.Xaml.Thickness(12) };
        wrapper.Background = TestExamUiBuilder.DarkScenarioSurface;
        wrapper.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8);
        wrapper.Children.Add(panel);

        return wrapper;
    }

    /// <summary>
    /// Wraps a summary and its details in an expander that starts open, inside a bordered shell.
    /// The shell matches CreateCard's look but has 12 padding and a fixed 10-unit bottom margin.
    /// </summary>
    private static FrameworkElement CreateCollapsibleCard(
        StackPanel summary,
        StackPanel details,
        Microsoft.UI.Xaml.Media.Brush cardSurface,
        Microsoft.UI.Xaml.Media.Brush cardBorder)
    {
        var expander = new Expander
        {
            Header = summary,
            Content = details,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            IsExpanded = true
        };

        var shell = new Border
        {
            Background = cardSurface,
            BorderBrush = cardBorder,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            Padding = new Microsoft.UI.Xaml.Thickness(12),
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 10),
            Child = expander
        };

        return shell;
    }

    /// <summary>
    /// A semibold "label: " run followed by the plain value. Callers here pass the secondary brush
    /// as primaryText.
    /// </summary>
    private static TextBlock CreateLabeledValue(string label, string value, Microsoft.UI.Xaml.Media.Brush primaryText)
    {
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 18,
            Foreground = primaryText
        };

        tb.Inlines.Add(new Run { Text = label + ": ", FontWeight = FontWeights.SemiBold });
        tb.Inlines.Add(new Run { Text = value });

        return tb;
    }

    /// <summary>
    /// Shared card chrome for the other builders. Only the background, the border brush and the
    /// bottom margin vary; the margin defaults to 4 when omitted.
    /// </summary>
    private static Border CreateCard(StackPanel content, Microsoft.UI.Xaml.Media.Brush background, Microsoft.UI.Xaml.Media.Brush border, double bottomSpacing = 4)
    {
        return new Border
        {
            Background = background,
            BorderBrush = border,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            Padding = new Microsoft.UI.Xaml.Thickness(14),
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, bottomSpacing),
            Child = content
        };
    }
}
