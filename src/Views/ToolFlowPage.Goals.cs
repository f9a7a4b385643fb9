/*
 * Builds the goal tool's plan-review step and its follow-up-question step inside StepHost. The
 * plan step takes the plan from _goalPlan or else from the stored goal entry, saves a new entry
 * when no id is held, and renders the plan with checklist toggles that persist through
 * ToggleGoalStep. Regenerate swaps in a new plan, upserts the entry and re-renders the step. The
 * questions step adds Submit first; LoadGoalQuestionsAsync then fetches questions and gives
 * _goalAnswers one slot per question. It builds an input for each answer type; every input fills
 * its slot and rechecks Submit through ValidateGoalAnswers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Copy;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class ToolFlowPage : Page
{
    /// <summary>History ids recorded beside the tool's own id.</summary>
    private static class Activity
    {
        /// <summary>The goal tracker's record of a finished plan, tied to the stored goal id.</summary>
        public const string TrackerToolId = "goal_tracker";
    }

    /// <summary>Set once the submitted goal run has been handed to the history.</summary>
    private bool _tracked;

    /// <summary>
    /// Renders the saved plan for the current goal with Regenerate and Next actions, or shows an
    /// error and stops if no plan can be found.
    /// </summary>
    private void BuildGoalPlanStep()
    {
        var ui = new ToolStepUi(_config);
        // ActualWidth is 0 before the host has been laid out, so 1200 stands in for the width
        // until a real measurement exists.
        var pageWidth = PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200;
        var maxW = PageLayoutMetrics.PageMaxWidth(pageWidth, PageLayoutMetrics.PageWidthRole.Studio);
        StepHost.MaxWidth = maxW;
        StepHost.HorizontalAlignment = HorizontalAlignment.Center;
        StepHost.Children.Add(ui.BuildStepIndicator(_stepIndex, _config.Steps.Count));

        var goal = _goal;
        var plan = _goalPlan;
        // When the in-memory plan is blank but an entry id is known, the plan is reloaded from the
        // store.
        if (string.IsNullOrWhiteSpace(plan) && !string.IsNullOrWhiteSpace(_goalEntryId))
            plan = GoalAchieverStore.Find(_goalEntryId)?.PlanMarkdown ?? "";
        // A null result becomes an empty string, so the blank check below covers both null and
        // whitespace.
        plan = plan?.Trim() ?? "";
        _goalPlan = plan;
        if (string.IsNullOrWhiteSpace(plan))
        {
            // Returning here leaves only the step indicator on screen and saves nothing.
            UiNotice.ShowError(this, "No saved plan found. Go back and set a goal.");
            return;
        }

        // A new entry is saved only when no id is held yet, so a rebuild with the id already set
        // reuses the existing entry.
        _goalEntryId ??= GoalAchieverStore.Save(goal, plan).Id;

        StepHost.Children.Add(new TextBlock
        {
            Text = CopyStrings.GoalAchiever.GoalLabel(goal),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold
        });
        StepHost.Children.Add(new TextBlock
        {
            Text = "Plan saved on this device.",
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            Margin = new Thickness(0, 0, 0, 4)
        });

        // Looked up after the save above, so a just-created entry is found and passed to the plan
        // body with the plan text.
        var entry = GoalAchieverStore.Find(_goalEntryId);
        var scrollViewer = new ScrollViewer
        {
            MaxHeight = 560,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var cardHost = new Border
        {
            Background = new SolidColorBrush(Colors.White),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x28, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = scrollViewer
        };
        // BubbleMaxWidth is shared static state. It is changed only while the plan body is built,
        // so the body sizes to this page's width.
        var prevMax = ChatLayoutMetrics.BubbleMaxWidth;
        ChatLayoutMetrics.BubbleMaxWidth = PageLayoutMetrics.ChatBubbleMaxWidth(maxW);
        try
        {
            // The callback receives the goal id, step index, new done state and flag list, and
            // forwards them unchanged to ToggleGoalStep.
            scrollViewer.Content = GoalAchieverUi.BuildPlanBody(
                plan,
                entry,
                (goalId, idx, done, flags) => ToggleGoalStep(goalId, idx, done, flags));
        }
        finally
        {
            // Restored in finally so a throwing build cannot leave other views with this page's
            // width.
            ChatLayoutMetrics.BubbleMaxWidth = prevMax;
        }
        StepHost.Children.Add(cardHost);

        var actions = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 4, 0, 0) };
        // Two equal star columns split the row evenly between Regenerate and Next.
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var regen = new Button { Content = "Regenerate", Style = (Style)Application.Current.Resources["ToolCtaButton"] };
        regen.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x3B, 0x82, 0xF6));
        regen.Click += async (_, _) =>
        {
            // A null prompt means the user dismissed the dialog, so nothing is generated.
            var prompt = await GoalAchieverUi.PromptRegenerateSuggestionAsync(this);
            if (prompt is null) return;
            LoadingLayer.Visibility = Visibility.Visible;
            try
            {
                // If generation throws, _goalPlan and the entry id keep their previous values and
                // the old plan stays on screen.
                var newPlan = await GoalAchieverPlan.GenerateAsync(_goal, prompt);
                _goalPlan = newPlan;
                // Upsert is given the current id, and the id it returns is kept for later toggles
                // and history saves.
                _goalEntryId = GoalAchieverStore.Upsert(_goalEntryId, _goal, _goalPlan).Id;
                // Rebuilds the whole step so the card shows the new plan.
                RenderStep();
            }
            catch (Exception ex)
            {
                UiNotice.ShowError(this, ApiErrorMessages.FromException(ex));
            }
            finally
            {
                // The overlay is hidden on success and on failure alike.
                LoadingLayer.Visibility = Visibility.Collapsed;
            }
        };
        var next = ui.CreateCta("Next");
        next.Click += (_, _) => NextStep();
        Grid.SetColumn(regen, 0);
        Grid.SetColumn(next, 1);
        actions.Children.Add(regen);
        actions.Children.Add(next);
        StepHost.Children.Add(actions);
    }

    /// <summary>
    /// Records one checklist item's state in the caller's flag list, padding it with false so the
    /// index exists. For example, with 2 flags and index 4, three falses are added to reach 5
    /// entries, then flags[4] is set. The whole list is then persisted.
    /// </summary>
    private void ToggleGoalStep(string goalId, int index, bool done, List<bool> flags)
    {
        while (flags.Count <= index) flags.Add(false);
        flags[index] = done;
        GoalAchieverStore.UpdateChecklist(goalId, flags);
    }

    /// <summary>
    /// Lays out the goal header, an instruction line, an empty question host and Submit, then
    /// starts loading questions into the host.
    /// </summary>
    private void BuildGoalQuestionsStep()
    {
        var ui = new ToolStepUi(_config);
        StepHost.Children.Add(ui.BuildStepIndicator(_stepIndex, _config.Steps.Count));
        StepHost.Children.Add(new TextBlock
        {
            Text = CopyStrings.GoalAchiever.GoalLabel(_goal),
            FontWeight = FontWeights.SemiBold,
            FontSize = 16
        });
        StepHost.Children.Add(new TextBlock
        {
            Text = "Answer these plan-based questions to refine your roadmap.",
            TextWrapping = TextWrapping.WrapWholeWords,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            Margin = new Thickness(0, 0, 0, 4)
        });

        var host = new StackPanel { Spacing = 10 };
        StepHost.Children.Add(host);
        // Submit is placed before any questions exist; its enabled state is set by
        // ValidateGoalAnswers once they load.
        var submit = ui.CreateCta("Submit", false);
        StepHost.Children.Add(submit);
        // Not awaited, so the step renders at once; load errors are caught and shown inside
        // LoadGoalQuestionsAsync.
        _ = LoadGoalQuestionsAsync(host, submit);
    }

    /// <summary>
    /// Fetches questions for the goal and plan, builds one card per question, and wires Submit to
    /// advance and record the run.
    /// </summary>
    private async Task LoadGoalQuestionsAsync(StackPanel host, Button submit)
    {
        LoadingLayer.Visibility = Visibility.Visible;
        try
        {
            var questions = await GoalAchieverQuestions.GenerateAsync(_goal, _goalPlan);
            // One empty slot per question keeps every index write in range and keeps validation
            // failing until each slot is filled.
            _goalAnswers.Clear();
            _goalAnswers.AddRange(Enumerable.Repeat("", questions.Count));

            for (var i = 0; i < questions.Count; i++)
            {
                // A per-iteration copy so each handler writes to its own question's slot.
                var index = i;
                var q = questions[i];
                var card = new Border
                {
                    Background = new SolidColorBrush(Colors.White),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1E, 0, 0, 0))
                };
                var panel = new StackPanel { Spacing = 8 };
                panel.Children.Add(new TextBlock
                {
                    Text = $"{index + 1}. {q.Question}",
                    TextWrapping = TextWrapping.WrapWholeWords,
                    FontWeight = FontWeights.Medium
                });

                // Yes/No answers are stored as the literal strings "Yes" and "No".
                if (q.AnswerType == "YES_NO")
                {
                    var yesNo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                    var yes = new Button { Content = "Yes" };
                    var no = new Button { Content = "No" };
                    yes.Click += (_, _) =>
                    {
                        _goalAnswers[index] = "Yes";
                        MarkAnswer(yes, no, true);
                        ValidateGoalAnswers(questions.Count, submit);
                    };
                    no.Click += (_, _) =>
                    {
                        _goalAnswers[index] = "No";
                        MarkAnswer(no, yes, true);
                        ValidateGoalAnswers(questions.Count, submit);
                    };
                    yesNo.Children.Add(yes);
                    yesNo.Children.Add(no);
                    panel.Children.Add(yesNo);
                }
                else if (q.AnswerType is "SCALE_1_TO_5" or "SCALE" or "RATING")
                {
                    var scale = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                    // Tracks this question's chosen button so the previous choice's background can
                    // be cleared on a new pick.
                    Button? selectedScale = null;
                    for (var v = 1; v <= 5; v++)
                    {
                        // The stored answer is the digit text, "1" through "5".
                        var value = v.ToString();
                        var btn = new Button { Content = value, MinWidth = 40 };
                        btn.Click += (_, _) =>
                        {
                            _goalAnswers[index] = value;
                            if (selectedScale is not null)
                                selectedScale.ClearValue(Button.BackgroundProperty);
                            btn.Background = ToolTheme.CtaBrush(_config.Id);
                            selectedScale = btn;
                            ValidateGoalAnswers(questions.Count, submit);
                        };
                        scale.Children.Add(btn);
                    }
                    panel.Children.Add(scale);
                }
                else if (q.AnswerType == "MCQ")
                {
                    // When the question provides no options, three generic labels are offered
                    // instead.
                    var options = q.Options.Count > 0 ? q.Options.ToList() : new List<string> { "Option 1", "Option 2", "Option 3" };
                    var optionsCol = new StackPanel { Spacing = 6 };
                    foreach (var opt in options)
                    {
                        var optBtn = new Button { Content = opt, HorizontalAlignment = HorizontalAlignment.Stretch };
                        optBtn.Click += (_, _) =>
                        {
                            _goalAnswers[index] = opt;
                            // Each other button in this question's column is reset while the
                            // clicked one is highlighted.
                            foreach (var other in optionsCol.Children.OfType<Button>())
                            {
                                if (!ReferenceEquals(other, optBtn))
                                    MarkAnswer(optBtn, other, false);
                            }
                            ValidateGoalAnswers(questions.Count, submit);
                        };
                        optionsCol.Children.Add(optBtn);
                    }
                    panel.Children.Add(optionsCol);
                }
                else
                {
                    // For number types only the hint and header change; the answer is stored as
                    // trimmed text like any other.
                    var isNumber = q.AnswerType is "NUMBER" or "NUMERIC";
                    var input = new TextBox
                    {
                        PlaceholderText = isNumber ? "e.g. 6" : "Type your answer",
                        Header = isNumber ? "Enter number" : "Your answer"
                    };
                    input.TextChanged += (_, _) =>
                    {
                        // Trimming means whitespace-only input stays unanswered for validation.
                        _goalAnswers[index] = input.Text.Trim();
                        ValidateGoalAnswers(questions.Count, submit);
                    };
                    panel.Children.Add(input);
                }

                card.Child = panel;
                host.Children.Add(card);
            }

            // With zero questions both counts are 0 and All on an empty list is true, so Submit
            // starts enabled and no hint is shown.
            ValidateGoalAnswers(questions.Count, submit);
            if (!submit.IsEnabled)
            {
                host.Children.Insert(0, new TextBlock
                {
                    Text = "Answer every question below to enable Submit.",
                    TextWrapping = TextWrapping.WrapWholeWords,
                    FontSize = 13,
                    Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }
            // Goal, plan, id, checklist and answers are read before NextStep runs, so both saves
            // use the values as submitted.
            submit.Click += async (_, _) =>
            {
                var goalId = _goalEntryId;
                var goal = _goal;
                var plan = _goalPlan;
                var checklist = !string.IsNullOrWhiteSpace(goalId)
                    ? GoalAchieverStore.Find(goalId)?.ChecklistJson
                    : null;
                var answers = _goalAnswers.ToList();
                NextStep();
                // The tracker record needs a stored goal id to link to, so it is skipped when none
                // exists.
                if (!string.IsNullOrWhiteSpace(goalId))
                    await ToolHistoryService.SaveCompletedAsync(Activity.TrackerToolId, goal, plan, goalId, checklist);
                _tracked = true;
                // Answers are joined with " | " in question order, e.g. "Yes | 3 | six months".
                await ToolHistoryService.SaveCompletedAsync(_config.Id, goal, plan, goalId, checklist, string.Join(" | ", answers), null);
            };
        }
        catch (Exception ex)
        {
            // If question generation fails, no cards or Submit handler are added, and Submit keeps
            // whatever state it was created with.
            UiNotice.ShowError(this, ApiErrorMessages.FromException(ex));
        }
        finally
        {
            LoadingLayer.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Highlights the chosen button (green for Yes/No, the tool's call-to-action brush otherwise)
    /// and returns the other to its style defaults.
    /// </summary>
    private static void MarkAnswer(Button selected, Button other, bool yesNo)
    {
        selected.Background = yesNo ? new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x16, 0xA3, 0x4A)) : ToolTheme.CtaBrush("Goal Achiever");
        selected.Foreground = new SolidColorBrush(Colors.White);
        other.ClearValue(Button.BackgroundProperty);
        other.ClearValue(Button.ForegroundProperty);
    }

    /// <summary>
    /// Submit is enabled only when there is one slot per question and none is null, empty or
    /// whitespace.
    /// </summary>
    private void ValidateGoalAnswers(int total, Button submit)
    {
        submit.IsEnabled = _goalAnswers.Count == total && _goalAnswers.All(a => !string.IsNullOrWhiteSpace(a));
    }
}
