/*
 * Builds the WinUI controls for two kinds of tool-flow steps: a personality-coaching path (pick a
 * focus, rate yourself, then continue) and a research studio (question, field, bridge language and
 * depth, then launch). Each Build method appends a freshly made tree to StepHost. Choices are
 * written straight into the page's shared fields (_personalityFocus, _pdCommunication and the
 * other rating fields, _researchQuestion, _researchField, _bridgeLanguage, _researchDepth,
 * _topic). Selection changes call RenderStep to rebuild the current step, so highlighted states
 * come from those fields at build time rather than being toggled in place. Moving forward always
 * sets _topic first and then calls NextStep.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Microsoft.UI;
using UiColor = Windows.UI.Color;

namespace BellaLio.App.Views;

public sealed partial class ToolFlowPage : Page
{
    private void BuildPersonalityFocusStep()
    {
        // Same 980 threshold as the research studio; here it only picks how many handoff chips
        // share a row.
        var wide = PageHost.ActualWidth >= 980;
        // Before the first layout pass ActualWidth is 0, so 960 is used as the width to size
        // content from.
        var cw = PageLayoutMetrics.ContentWidth(PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 960);
        var panel = new StackPanel { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(StudioChrome.Title("Choose a focus — then start coaching", 26, cw));

        var cards = new List<UIElement>();
        for (var i = 0; i < PersonalityFocusAreas.Length; i++)
        {
            var (title, desc, emoji) = PersonalityFocusAreas[i];
            // The palette index wraps with modulo; with a four-entry palette, tile index 4 would
            // reuse entry 0's colour.
            var color = HomeAppTileFactory.HubPalette[i % HomeAppTileFactory.HubPalette.Length];
            cards.Add(HomeAppTileFactory.CreateChoiceTile(
                title, desc, emoji, color,
                string.Equals(_personalityFocus, title, StringComparison.OrdinalIgnoreCase),
                PageLayoutMetrics.Scale(156, cw),
                (_, _) =>
                {
                    // Sets both the focus and the session topic, then rebuilds the step so the
                    // newly chosen tile renders as selected.
                    _personalityFocus = title;
                    _topic = title;
                    RenderStep();
                },
                cw));
        }

        panel.Children.Add(PageLayoutHost.BuildItemGrid(cards, 4));

        var continueBtn = new Button
        {
            Content = "Continue",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 48,
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(UiColor.FromArgb(255, 124, 58, 237)),
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
        };
        continueBtn.Click += (_, _) =>
        {
            // Re-copies the focus into _topic so the topic matches the focus even if _topic was
            // changed elsewhere after a tile was picked.
            _topic = _personalityFocus;
            NextStep();
        };
        panel.Children.Add(StudioChrome.WhiteCard(continueBtn, new Thickness(20, 16, 20, 16)));

        var handoffs = new StackPanel { Spacing = 8 };
        handoffs.Children.Add(new TextBlock
        {
            Text = "Want a deeper BellaLio talk scene?",
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
        });
        // Each chip opens another tool by its id rather than advancing this flow, so leaving the
        // focus unchosen doesn't block these.
        var handoffChips = new List<UIElement>();
        AddPersonalityHandoffChip(handoffChips, "be_my", "Be My");
        AddPersonalityHandoffChip(handoffChips, "confidence_booster", "Confidence Booster");
        AddPersonalityHandoffChip(handoffChips, "stagepro", "StagePro");
        AddPersonalityHandoffChip(handoffChips, "career_launch", "Career Launch");
        AddPersonalityHandoffChip(handoffChips, "debate_master", "Debate");
        // Wide hosts pass 5 to the grid builder, one per chip; narrow ones pass 2.
        handoffs.Children.Add(PageLayoutHost.BuildItemGrid(handoffChips, wide ? 5 : 2));
        panel.Children.Add(handoffs);

        StepHost.Children.Add(panel);
    }

    private void AddPersonalityHandoffChip(List<UIElement> host, string toolId, string label)
    {
        var btn = new Button
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = new SolidColorBrush(StudioChrome.CardBorder),
            BorderThickness = new Thickness(1),
            FontSize = 12,
        };
        // The launcher's result is not checked, so a tool id it can't open does nothing visible
        // here.
        btn.Click += (_, _) => ToolLauncher.TryLaunch(_shell, toolId);
        host.Add(btn);
    }

    /// <summary>
    /// Shows five 0–100 self-rating sliders seeded from the stored scores and then a button that
    /// moves on with the focus as topic.
    /// </summary>
    private void BuildPersonalityAssessStep()
    {
        var ui = new ToolStepUi(_config);
        var form = ui.BeginForm();
        form.Children.Add(new TextBlock
        {
            Text = "Quick self-check before coaching",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
        });
        form.Children.Add(new TextBlock
        {
            Text = _personalityFocus + " · then start a coaching conversation",
            FontSize = 14,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            Margin = new Thickness(0, 0, 0, 8),
        });

        // Local helper that closes over form, so each call appends one slider-plus-readout row to
        // it; the setter callback writes the value back to the matching field.
        void SlideRow(string label, int value, Action<int> set)
        {
            var slider = new Slider
            {
                Minimum = 0,
                Maximum = 100,
                Value = value,
                Header = label,
            };
            // The readout starts from the slider's own value so it shows what the slider displays
            // on first render.
            var readout = new TextBlock { Text = ((int)slider.Value).ToString(), Width = 36 };
            slider.ValueChanged += (_, e) =>
            {
                // The cast truncates, so a slider value of 72.9 becomes 72 both in the readout and
                // in the stored score.
                var v = (int)e.NewValue;
                readout.Text = v.ToString();
                set(v);
            };
            var row = new Grid();
            // The star column lets the slider take the remaining width while the auto column sizes
            // to the 36-wide readout.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(slider);
            Grid.SetColumn(readout, 1);
            row.Children.Add(readout);
            form.Children.Add(row);
        }

        SlideRow("Communication", _pdCommunication, v => _pdCommunication = v);
        SlideRow("Confidence", _pdConfidence, v => _pdConfidence = v);
        SlideRow("Vocabulary / Expression", _pdVocabulary, v => _pdVocabulary = v);
        SlideRow("Emotional control", _pdEmotional, v => _pdEmotional = v);
        SlideRow("Leadership", _pdLeadership, v => _pdLeadership = v);

        var startCoaching = new Button
        {
            Content = "Start coaching",
        };
        // Styled from the app-wide "ToolCtaButton" resource, so the look of this button is set
        // outside this file.
        startCoaching.Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["ToolCtaButton"];
        startCoaching.Click += (_, _) =>
        {
            // Scores are already stored by the slider callbacks; only the topic needs setting
            // before moving on.
            _topic = _personalityFocus;
            NextStep();
        };
        form.Children.Add(startCoaching);

        StepHost.Children.Add(ui.WrapFormCard(form));
    }

    private void BuildResearchSetupStep()
    {
        // Setup and studio steps render the same screen.
        BuildResearchStudioStep();
    }

    private void BuildResearchStudioStep()
    {
        var ui = new ToolStepUi(_config);
        var accent = ToolTheme.AccentColor("Researcher");
        var accentBrush = new SolidColorBrush(accent);
        // The same light fill is rebuilt in CreateResearchDepthChoiceCard; both should stay in
        // step.
        var soft = new SolidColorBrush(UiColor.FromArgb(255, 255, 216, 168));

        var briefStack = new StackPanel { Spacing = 14 };
        briefStack.Children.Add(new TextBlock
        {
            Text = "Start Your Research",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
        });

        briefStack.Children.Add(new TextBlock
        {
            Text = "Ask your research question...",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
        });

        var question = ui.CreateInput(
            "How has transformer architecture evolved for NLP tasks since BERT?",
            multiline: true,
            height: 88);
        // The text is seeded from the field before the handler is attached; each edit then writes
        // the raw, untrimmed text back.
        question.Text = _researchQuestion;
        question.TextChanged += (_, _) => _researchQuestion = question.Text;
        briefStack.Children.Add(question);

        var fieldBox = ui.CreateInput("e.g. AI, climate policy, market analysis");
        fieldBox.Header = "Field / domain";
        fieldBox.Text = _researchField;
        // Unlike the question, the field is trimmed on every change, so "  AI " is stored as "AI".
        fieldBox.TextChanged += (_, _) => _researchField = fieldBox.Text?.Trim() ?? "";
        briefStack.Children.Add(fieldBox);

        var chipRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var label in CopyStrings.Researcher.TopicChips)
        {
            // Only the middle of the returned tuple, the accent colour, is used to paint the chip.
            var (_, accent2, _) = CourseTopicSuggestions.VisualFor(label);
            var chip = new Button
            {
                Content = label,
                Padding = new Thickness(12, 6, 12, 6),
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(CourseTopicSuggestions.ChipFill(accent2)),
                BorderBrush = new SolidColorBrush(accent2),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                Foreground = new SolidColorBrush(StudioChrome.Ink),
            };
            // Setting the box's text raises its TextChanged handler, so a chip click also updates
            // _researchQuestion.
            chip.Click += (_, _) => question.Text = label;
            chipRow.Children.Add(chip);
        }
        // The chips sit in a horizontally scrolling row, so any number of them fits without
        // wrapping.
        briefStack.Children.Add(new ScrollViewer
        {
            Content = chipRow,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,
        });

        // The stored name is passed through the normalizer before being used as the picker's
        // selection, and the normalized name is kept.
        _bridgeLanguage = AppSupportedLanguages.NormalizeBridgeLanguageName(_bridgeLanguage);
        var langRow = new Grid { ColumnSpacing = 8 };
        langRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        langRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var bridgeCombo = ui.CreatePicker(CopyStrings.StudyLanguages, _bridgeLanguage, v => _bridgeLanguage = v);
        bridgeCombo.Header = "Bridge language";
        langRow.Children.Add(bridgeCombo);

        var bridgeBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 8),
            Background = soft,
            BorderBrush = accentBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 3),
            Child = new TextBlock
            {
                Text = "Bridge",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = accentBrush,
            },
        };
        // The badge sits in the auto column beside the star-width picker and is bottom-aligned
        // with an 8-pixel margin so it lines up with the picker's box rather than its header.
        Grid.SetColumn(bridgeBadge, 1);
        langRow.Children.Add(bridgeBadge);
        briefStack.Children.Add(langRow);

        briefStack.Children.Add(new TextBlock
        {
            Text = "The brief is written in this language.",
            FontSize = 12,
            Foreground = new SolidColorBrush(StudioChrome.Muted),
        });

        briefStack.Children.Add(new TextBlock
        {
            Text = "How deep should we go?",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
            Margin = new Thickness(0, 6, 0, 0),
        });

        var depthGrid = new Grid { ColumnSpacing = 12 };
        depthGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        depthGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The Depth value is what is stored in _researchDepth and compared ignoring case; Title is
        // only displayed.
        var depthDefs = new (string Depth, string Title, string Desc, string Dur, string Icon, bool Recommended)[]
        {
            ("Survey", "Survey", "Rapid overview, key findings, and summary.", "~5–10 mins", "\uE8A5", false),
            ("Deep dive", "Deep dive", "End-to-end synthesis, critical evaluation, future directions.", "~2–4 hours", "\uE9F5", true),
        };

        var depthButtons = new List<Button>();
        for (var i = 0; i < depthDefs.Length; i++)
        {
            var def = depthDefs[i];
            var card = CreateResearchDepthChoiceCard(def.Depth, def.Title, def.Desc, def.Dur, def.Icon, def.Recommended);
            // Card i goes to column i; the grid has exactly two columns, so a third entry would
            // need a third column definition.
            Grid.SetColumn(card, i);
            depthButtons.Add(card);
            depthGrid.Children.Add(card);
        }
        briefStack.Children.Add(depthGrid);

        var launchBtn = new Button
        {
            Content = ResearchLaunchLabel(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 48,
            CornerRadius = new CornerRadius(12),
            Background = accentBrush,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 4, 0, 0),
        };
        launchBtn.Click += (_, _) => LaunchResearchTrace();
        briefStack.Children.Add(launchBtn);

        var briefCard = StudioChrome.RaisedCard(briefStack, new Thickness(22, 20, 22, 20));
        // Passes the live controls, not their current values, along with the accent brushes.
        var recentPanel = BuildResearchRecentPanel(
            question, fieldBox, depthButtons, accent, accentBrush, soft, launchBtn);

        // The title is sized for a fixed 1200 width rather than the measured content width used on
        // the focus step.
        StepHost.Children.Add(StudioChrome.Title("Research Studio — AI-Powered Deep Synthesis & Literature Review", 26, 1200));

        // At 980 or wider the brief and recent panels sit side by side at a 2:1 ratio; below that
        // they stack.
        if (PageHost.ActualWidth >= 980)
            StepHost.Children.Add(StudioChrome.TwoColumn(briefCard, recentPanel, 2, 1));
        else
        {
            StepHost.Children.Add(briefCard);
            StepHost.Children.Add(recentPanel);
        }
    }

    private string ResearchLaunchLabel()
    {
        // Returns a fixed label whatever the chosen depth.
        return "Continue";
    }

    /// <summary>
    /// Moves on to the model step with the question as the session topic; the field and depth
    /// travel with the launch. A blank question keeps the learner on the studio.
    /// </summary>
    private void LaunchResearchTrace()
    {
        // Trims only for this check and the topic; _researchQuestion itself keeps its surrounding
        // whitespace, and a whitespace-only question counts as blank.
        var question = _researchQuestion.Trim();
        if (question.Length == 0)
        {
            UiNotice.ShowError(this, "Enter a research question to continue.");
            return;
        }

        _topic = question;
        NextStep();
    }

    private Microsoft.UI.Xaml.Controls.Button CreateResearchDepthChoiceCard(
        string depth, string title, string desc, string dur, string icon, bool recommended)
    {
        var accent = ToolTheme.AccentColor("Researcher");
        var accentBrush = new SolidColorBrush(accent);
        var soft = new SolidColorBrush(UiColor.FromArgb(255, 255, 216, 168));
        // Tag carries the depth key on the button itself.
        var btn = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(StudioChrome.CardBorder),
            Tag = depth,
        };

        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var icoBorder = new Border
        {
            Width = 46,
            Height = 46,
            CornerRadius = new CornerRadius(23),
            Background = soft,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new FontIcon
            {
                Glyph = icon,
                FontSize = 22,
                Foreground = accentBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        var txt = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        txt.Children.Add(StudioChrome.Body(title, 14, true));
        txt.Children.Add(new TextBlock
        {
            Text = desc,
            FontSize = 11,
            Foreground = new SolidColorBrush(StudioChrome.Muted),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 240,
        });
        txt.Children.Add(new TextBlock
        {
            Text = dur,
            FontSize = 11,
            Foreground = new SolidColorBrush(StudioChrome.Muted),
        });

        // Recommended cards get 26 instead of 14 top padding to leave room for the badge laid over
        // the top of the same grid row.
        var stack = new StackPanel
        {
            Spacing = 10,
            Padding = new Thickness(14, recommended ? 26 : 14, 14, 14),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        stack.Children.Add(icoBorder);
        stack.Children.Add(txt);
        content.Children.Add(stack);

        if (recommended)
        {
            // The badge shares row 0 with the content stack and is top-aligned with a -1 top
            // margin, so it overlaps the card's upper edge inside the extra padding.
            var badge = new Border
            {
                Background = new SolidColorBrush(UiColor.FromArgb(255, 22, 163, 74)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -1, 0, 0),
                Child = new TextBlock
                {
                    Text = "RECOMMENDED",
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                },
            };
            Grid.SetRow(badge, 0);
            content.Children.Add(badge);
        }

        btn.Content = content;
        btn.Click += (_, _) =>
        {
            // Stores the choice and rebuilds the whole step; the new selection's styling is
            // applied when the cards are recreated.
            _researchDepth = depth;
            RenderStep();
        };
        // Selected state is decided once here by a case-insensitive match of the stored depth
        // against this card's key.
        StyleResearchDepthCard(btn, string.Equals(_researchDepth, depth, StringComparison.OrdinalIgnoreCase), accent, accentBrush, soft);
        return btn;
    }

    private static void StyleResearchDepthCard(
        Microsoft.UI.Xaml.Controls.Button btn, bool on, UiColor accent, SolidColorBrush accentBrush, Brush soft)
    {
        // The selected card gets the accent border at thickness 2, others the card-border colour
        // at 1.
        btn.BorderBrush = on ? accentBrush : new SolidColorBrush(StudioChrome.CardBorder);
        btn.BorderThickness = new Thickness(on ? 2 : 1);
        // Stops unless the content is a Grid with at least one child.
        if (btn.Content is not Grid grid || grid.Children.Count == 0)
            return;
        var first = grid.Children[0];
        Border? iconBorder = first as Border;
        // The icon Border is looked for either as the grid's first child or as the first child of
        // a nested Grid in that slot; any other first child leaves iconBorder null.
        if (grid.Children.Count > 0 && first is Grid inner && inner.Children.Count > 0)
            iconBorder = inner.Children[0] as Border;
        if (iconBorder == null)
            return;
        // Selected icons take the solid accent fill with a white glyph; unselected ones take the
        // soft fill with an accent-coloured glyph.
        iconBorder.Background = on ? accentBrush : soft;
        if (iconBorder.Child is FontIcon fi)
            fi.Foreground = new SolidColorBrush(on ? Microsoft.UI.Colors.White : accent);
    }
}
