/*
 * Builds the step forms for several tool flows on this page: a searchable list of past research
 * briefs, the supervisor work and rubric steps, the habit and scheduler wizards, and the goal
 * input step. Most step builders follow one pattern. They seed their inputs from the page's
 * fields, add a card to StepHost, and on click write the trimmed values back to those fields
 * before calling NextStep. The scheduler can also leave the flow for a week view through _shell.
 * The goal step awaits plan generation, saves the result and only then advances, while
 * OpenSavedGoalPlan jumps straight to the GoalPlan step through RenderStep.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using BellaLio.App.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace BellaLio.App.Views;

public sealed partial class ToolFlowPage : Page
{
    /// <summary>
    /// Returns a card with a search box over the research history. Every row it shows gets the form
    /// controls, so clicking a row can fill the form.
    /// </summary>
    private UIElement BuildResearchRecentPanel(TextBox question, TextBox fieldBox, List<Button> depthButtons,
        Windows.UI.Color accent, SolidColorBrush accentBrush, Brush soft, Button launchBtn)
    {
        // Shared by the TextChanged handler and Refresh through the closure. It starts empty, so
        // the first Refresh lists every entry.
        var filter = "";
        var listHost = new StackPanel { Spacing = 10 };
        var search = new TextBox { PlaceholderText = "Search previous syntheses..." };
        search.Style = (Style)Application.Current.Resources["ToolFormInput"];
        FormFieldChrome.ApplyLight(search);
        // Each keystroke rebuilds the whole list from the store.
        search.TextChanged += (_, _) =>
        {
            filter = search.Text;
            Refresh();
        };

        // Calls ResearchHistoryStore.Load on every run instead of keeping a copy, then replaces
        // all rows.
        void Refresh()
        {
            listHost.Children.Clear();
            // An empty filter matches everything. Otherwise Title or Field must contain it,
            // ignoring case, and a null Field counts as no match. For example, the filter "bio"
            // keeps a title "Biology notes" or a field "Microbiology".
            foreach (var row in ResearchHistoryStore.Load().Where(r =>
                         filter.Length == 0
                         || r.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)
                         || (r.Field?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false)))
            {
                listHost.Children.Add(BuildResearchHistoryRow(row, question, fieldBox, depthButtons, accent,
                    accentBrush, soft, launchBtn));
            }

            // This also covers an empty history, not just a filter with no hits.
            if (listHost.Children.Count == 0)
            {
                listHost.Children.Add(new TextBlock { Text = "No matches." });
            }
        }

        // Fills the list once before the card is returned, so it is never blank at first.
        Refresh();

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Recent Research Briefs",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(StudioChrome.Ink)
        });
        panel.Children.Add(search);
        panel.Children.Add(listHost);
        // Overrides the card's default fill with a warm tint.
        var card = StudioChrome.RaisedCard(panel, new Thickness(18, 20, 18, 20));
        StudioChrome.SetCardFill(card, new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 247, 237)));
        return card;
    }

    /// <summary>
    /// One past brief: question, field, depth and time. Clicking it puts the brief back into the
    /// form (question, field and depth selection) and moves focus to the launch button.
    /// </summary>
    private UIElement BuildResearchHistoryRow(ResearchHistoryEntry row, TextBox question, TextBox fieldBox,
        List<Button> depthButtons, Windows.UI.Color accent, SolidColorBrush accentBrush, Brush soft, Button launchBtn)
    {
        // Leaves out blank parts so no separator dangles. A null Field with Depth "Quick" gives
        // "Quick · " followed by the formatted time.
        var meta = string.Join(" · ", new[] { row.Field, row.Depth, ToolHistoryStore.FormatHistoryTime(row.SavedAtMillis) }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(new TextBlock
        {
            Text = row.Title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            Foreground = new SolidColorBrush(StudioChrome.Ink)
        });
        content.Children.Add(new TextBlock
        {
            Text = meta,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(StudioChrome.Muted)
        });

        // Stretched with left-aligned content so rows line up at full width.
        var btn = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(StudioChrome.CardBorder),
            BorderThickness = new Thickness(1)
        };
        btn.Click += (_, _) =>
        {
            // Setting the boxes' text runs their TextChanged handlers, which store the values.
            question.Text = row.Title;
            fieldBox.Text = row.Field ?? "";
            // A depth no card offers leaves the current selection as it is.
            if (depthButtons.Any(b => string.Equals(b.Tag as string, row.Depth, StringComparison.OrdinalIgnoreCase)))
            {
                // Stores the depth from history as saved, which may differ in case from the
                // matching card's Tag.
                _researchDepth = row.Depth;
                foreach (var card in depthButtons)
                    StyleResearchDepthCard(card, string.Equals(card.Tag as string, row.Depth, StringComparison.OrdinalIgnoreCase),
                        accent, accentBrush, soft);
            }
            // Moves focus to launch so the restored brief can be started next.
            launchBtn.Focus(FocusState.Programmatic);
        };
        return btn;
    }

    /// <summary>
    /// First supervisor step. Next needs a non-blank task title, but the pasted work may be empty.
    /// </summary>
    private void BuildSupervisorWorkStep()
    {
        var ui = new ToolStepUi(_config);
        var form = ui.BeginForm();
        form.Children.Add(new TextBlock
        {
            Text = "What task are you going to do?",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        // The label reuses the placeholder text.
        form.Children.Add(ui.FieldLabel("e.g. homework, essay, project report"));
        var title = ui.CreateInput("e.g. homework, essay, project report", false);
        title.Text = _topic;
        form.Children.Add(title);
        form.Children.Add(ui.FieldLabel("Paste your assignment or draft"));
        var work = ui.CreateInput("Paste your assignment or draft", true, 160);
        work.Text = _supervisorWork;
        form.Children.Add(work);

        var next = ui.CreateCta("Next");
        // A title of only spaces trims to nothing and keeps Next disabled.
        void UpdateNext() => next.IsEnabled = title.Text.Trim().Length > 0;

        title.TextChanged += (_, _) => UpdateNext();
        // Sets the starting state from the prefilled _topic, since TextChanged has not fired yet.
        UpdateNext();
        next.Click += (_, _) =>
        {
            _topic = title.Text.Trim();
            _supervisorWork = work.Text.Trim();
            NextStep();
        };
        form.Children.Add(next);

        StepHost.Children.Add(ui.WrapFormCard(form));
        // Info cards go below the form card because they are added after it.
        AddInfoCards(_config.DisplayName);
    }

    /// <summary>
    /// Optional rubric step with two ways forward.
    /// </summary>
    private void BuildSupervisorRubricStep()
    {
        var ui = new ToolStepUi(_config);
        var form = ui.BeginForm();
        form.Children.Add(ui.FieldLabel("Rubric or criteria (optional)"));
        var rubric = ui.CreateInput("Rubric or criteria (optional)", true, 100);
        rubric.Text = _supervisorRubric;
        form.Children.Add(rubric);

        var skip = new Button
        {
            Content = "Skip",
            Style = (Style)Application.Current.Resources["ToolSideCardButton"],
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var go = ui.CreateCta("Next", true);
        skip.Click += (_, _) =>
        {
            // Skip stores an empty rubric even if text was typed or a rubric was saved earlier.
            _supervisorRubric = "";
            NextStep();
        };
        go.Click += (_, _) =>
        {
            _supervisorRubric = rubric.Text.Trim();
            NextStep();
        };

        // Two equal star columns. Skip stays in column 0 by default and go is moved to column 1.
        var row = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(go, 1);
        row.Children.Add(skip);
        row.Children.Add(go);
        form.Children.Add(row);

        StepHost.Children.Add(ui.WrapFormCard(form));
    }

    /// <summary>
    /// Habit wizard step. It has no validation, so empty values are stored and Next always
    /// advances.
    /// </summary>
    private void BuildHabitWizardStep()
    {
        var ui = new ToolStepUi(_config);
        var form = ui.BeginForm();
        form.Children.Add(new TextBlock
        {
            Text = "Daily rhythm",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold
        });
        // The placeholders are only hints: an untouched box yields "", not "07:00".
        var wake = new TextBox { Text = _habitWake, PlaceholderText = "07:00" };
        var sleep = new TextBox { Text = _habitSleep, PlaceholderText = "23:00" };
        var goals = new TextBox { Text = _habitGoals, PlaceholderText = "Top habits to build", AcceptsReturn = true };
        form.Children.Add(new TextBlock { Text = "Usual wake time" });
        form.Children.Add(wake);
        form.Children.Add(new TextBlock { Text = "Usual sleep time" });
        form.Children.Add(sleep);
        form.Children.Add(new TextBlock { Text = "Top habits to build" });
        form.Children.Add(goals);

        var next = new Button { Content = "Next", Style = (Style)Application.Current.Resources["ToolCtaButton"] };
        next.Click += (_, _) =>
        {
            _habitWake = wake.Text.Trim();
            _habitSleep = sleep.Text.Trim();
            _habitGoals = goals.Text.Trim();
            NextStep();
        };
        form.Children.Add(next);
        StepHost.Children.Add(ui.WrapFormCard(form));
    }

    private void BuildSchedulerWizardStep()
    {
        var ui = new ToolStepUi(_config);
        var form = ui.BeginForm();
        form.Children.Add(new TextBlock
        {
            Text = "Build your week",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold
        });
        // Unlike the habit wizard, the first four boxes have no placeholder.
        var wake = new TextBox { Text = _schedWake };
        var sleep = new TextBox { Text = _schedSleep };
        var classes = new TextBox { Text = _schedClasses };
        var study = new TextBox { Text = _schedStudyHours };
        var deadlines = new TextBox { Text = _schedDeadlines, PlaceholderText = "Deadlines or fixed events", AcceptsReturn = true };
        form.Children.Add(new TextBlock { Text = "Usual wake time" });
        form.Children.Add(wake);
        form.Children.Add(new TextBlock { Text = "Usual sleep time" });
        form.Children.Add(sleep);
        form.Children.Add(new TextBlock { Text = "Classes / work hours" });
        form.Children.Add(classes);
        form.Children.Add(new TextBlock { Text = "Study blocks label" });
        form.Children.Add(study);
        form.Children.Add(new TextBlock { Text = "Deadlines or fixed events" });
        form.Children.Add(deadlines);

        // Saves the same fields as Next but leaves the flow for the week grid instead of
        // advancing.
        var nav = new Button { Content = "View week grid" };
        nav.Click += (_, _) =>
        {
            _schedWake = wake.Text.Trim();
            _schedSleep = sleep.Text.Trim();
            _schedClasses = classes.Text.Trim();
            _schedStudyHours = study.Text.Trim();
            _schedDeadlines = deadlines.Text.Trim();
            // The week's blocks are built from the study-hours and classes text.
            _shell.GoSchedulerWeek(new SchedulerWeekNav
            {
                Topic = _topic,
                WakeTime = _schedWake,
                SleepTime = _schedSleep,
                Blocks = SchedulerStore.BuildDefaultWeek(_schedStudyHours, _schedClasses)
            });
        };

        var next = new Button { Content = "Next", Style = (Style)Application.Current.Resources["ToolCtaButton"] };
        next.Click += (_, _) =>
        {
            _schedWake = wake.Text.Trim();
            _schedSleep = sleep.Text.Trim();
            _schedClasses = classes.Text.Trim();
            _schedStudyHours = study.Text.Trim();
            _schedDeadlines = deadlines.Text.Trim();
            NextStep();
        };
        form.Children.Add(nav);
        form.Children.Add(next);
        StepHost.Children.Add(ui.WrapFormCard(form));
    }

    private void BuildGoalInputStep()
    {
        var ui = new ToolStepUi(_config);
        // Before layout, ActualWidth is 0, so 960 stands in to pick a layout on first render.
        var contentW = PageLayoutMetrics.ContentWidth(
            PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 960);
        var useLayout = PageLayoutHost.UseTwoColumns(contentW);

        // Added first so the indicator sits above the hero and form in every layout branch.
        StepHost.Children.Add(ui.BuildStepIndicator(_stepIndex, _config.Steps.Count));
        var form = ui.BeginForm();
        form.Children.Add(ui.FieldLabel("What's your Goal?"));
        var goal = ui.CreateInput("e.g. Crack UPSC in 1 year", true, 88);
        goal.HorizontalAlignment = HorizontalAlignment.Stretch;

        var next = ui.CreateCta("Set Goal and Proceed");
        ToolStepUi.BindCtaToInput(ui, next, goal);
        next.Click += async (_, _) =>
        {
            _goal = goal.Text.Trim();
            // A goal of only spaces does nothing, and no loader is shown.
            if (_goal.Length == 0)
            {
                return;
            }

            // The overlay covers the wait for generation. The finally block hides it on success
            // and on failure.
            LoadingLayer.Visibility = Visibility.Visible;
            try
            {
                // Cleared first so that if generating or saving throws, no earlier entry's id
                // stays paired with the new goal.
                _goalEntryId = null;
                _goalPlan = await BellaLio.App.Helpers.GoalAchieverPlan.GenerateAsync(_goal);
                var savedEntry = GoalAchieverStore.Save(_goal, _goalPlan);
                _goalEntryId = savedEntry.Id;
                // Advances only after the plan was generated and saved.
                NextStep();
            }
            catch (Exception ex)
            {
                // On failure the error is shown and the user stays on this step.
                UiNotice.ShowError(this, ApiErrorMessages.FromException(ex));
            }
            finally
            {
                LoadingLayer.Visibility = Visibility.Collapsed;
            }
        };

        form.Children.Add(goal);
        form.Children.Add(next);
        // The saved-plans panel appears only when at least one plan exists. With it, the layout is
        // two columns when wide, or hero, form and panel stacked when narrow.
        var saved = GoalAchieverStore.Load();
        if (saved.Count > 0)
        {
            var formCard = ui.WrapFormCard(form);
            var savedPanel = GoalAchieverUi.BuildSavedPlansPanel(saved, OpenSavedGoalPlan, contentW);
            if (useLayout)
            {
                ToolStepLayout.AddHeroWithPanel(StepHost, ui, contentW,
                    "Turn your goals into a step-by-step roadmap.",
                    savedPanel, formCard);
            }
            else
            {
                StepHost.Children.Add(ui.BuildHero(
                    "Turn your goals into a step-by-step roadmap.", false));
                StepHost.Children.Add(formCard);
                StepHost.Children.Add(savedPanel);
            }
        }
        else
        {
            // With no saved plans, only the hero and form are shown.
            ToolStepLayout.AddFormOnly(StepHost, ui, "Turn your goals into a step-by-step roadmap.",
                form, contentW);
        }

    }

    /// <summary>
    /// Restores a saved goal and its plan, then jumps to the flow's GoalPlan step.
    /// </summary>
    private void OpenSavedGoalPlan(GoalAchieverGoalEntry entry)
    {
        // These fields are set before the guards below, so they keep the entry even when no jump
        // happens.
        _goal = entry.GoalText;
        _goalPlan = entry.PlanMarkdown;
        _goalEntryId = entry.Id;
        if (_config is null)
        {
            return;
        }

        // IndexOf gives -1 when this flow has no GoalPlan step, and the page then stays where it
        // is.
        var planIndex = _config.Steps.ToList().IndexOf(ToolFlowStepKind.GoalPlan);
        if (planIndex < 0)
        {
            return;
        }

        // Setting the index directly skips any steps in between, unlike NextStep.
        _stepIndex = planIndex;
        RenderStep();
    }
}
