/*
 * Builds the individual steps of a multi-step tool page: a debate setup form, a syllabus fetched
 * from the API and shown as chapter cards, a model chooser that launches on its own when only one
 * model is offered, and a writing-task form with recent history. Each builder adds controls to
 * StepHost and keeps the user's choices in page fields such as _topic, _side, _taskTitle,
 * _writeTaskTypeId and _citationStyle. It then calls NextStep to advance or RenderStep to redraw.
 * Because state lives in those fields, handlers copy typed text back into them before a redraw so
 * the rebuilt controls can be filled in again.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Helpers;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class ToolFlowPage
{
    /// <summary>Step a back move should return to; -1 means none is marked.</summary>
    private int BackStepIndex { get; set; } = -1;

    /// <summary>
    /// Builds the debate setup step: a form with a topic box and a pro/con picker on one side, and
    /// two info cards beside it. Continue is enabled only while the topic has non-blank text and a
    /// side is chosen.
    /// </summary>
    private void BuildDebateStep()
    {
        var ui = new ToolStepUi(_config);
        var form = ui.BeginForm();
        form.Children.Add(new TextBlock
        {
            Text = "Set Up Your Debate",
            FontSize = 20,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
        });
        form.Children.Add(new TextBlock
        {
            Text = "Enter your topic and choose your position to get started.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            Margin = new Thickness(0, 0, 0, 4)
        });

        form.Children.Add(ui.FieldLabel("Topic *"));
        var topic = ui.CreateInput("Enter your debate topic...", multiline: true, height: 110);
        // Restores the topic typed before a redraw, since choosing a side calls RenderStep and
        // rebuilds this whole form.
        if (!string.IsNullOrWhiteSpace(_topic))
        {
            topic.Text = _topic;
        }
        form.Children.Add(topic);

        form.Children.Add(ui.FieldLabel("Your Position *"));
        var sidePicker = new Grid { ColumnSpacing = 12 };
        sidePicker.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        sidePicker.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var next = ui.CreateCta("Continue", false);
        next.HorizontalAlignment = HorizontalAlignment.Center;
        next.MinWidth = 160;

        // The callback toggles the side: with _side "pro", clicking pro again sets it back to
        // null, while clicking con switches it to "con". RenderStep then redraws the picker with
        // the new selection.
        var (proButton, conButton) = ui.BuildDebateSidePicker(_side, side =>
        {
            _side = _side == side ? null : side;
            RefreshNextState();
            RenderStep();
        });

        // Local function, so the side callback above can call it even though it is declared later
        // in the method; it enables the button only when both inputs are filled.
        void RefreshNextState() => ui.ApplyCtaState(next, !string.IsNullOrWhiteSpace(topic.Text) && !string.IsNullOrWhiteSpace(_side));

        // Copies every edit into _topic so the text survives the RenderStep that a side click
        // triggers.
        topic.TextChanged += (_, _) =>
        {
            _topic = topic.Text;
            RefreshNextState();
        };
        Grid.SetColumn(proButton, 0);
        Grid.SetColumn(conButton, 1);
        sidePicker.Children.Add(proButton);
        sidePicker.Children.Add(conButton);
        form.Children.Add(sidePicker);

        next.Click += (_, _) =>
        {
            // Checks again on click rather than trusting the button state: a topic of only spaces
            // trims to length 0 and the click does nothing.
            _topic = topic.Text.Trim();
            if (_topic.Length == 0 || string.IsNullOrWhiteSpace(_side))
            {
                return;
            }

            // Clears any marked back target before moving forward, so a later back move starts
            // with no step marked.
            BackStepIndex = -1;
            NextStep();
        };
        form.Children.Add(next);
        // Sets the initial button state, which matters when a restored topic and side are both
        // already present.
        RefreshNextState();

        // ActualWidth is 0 before the page has been laid out, so 960 stands in as the width until
        // a real measurement exists.
        var hostWidth = PageLayoutMetrics.ContentWidth(PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 960);
        var aside = ToolFlows.TopicDetails(_config.DisplayName);
        var cards = new StackPanel { Spacing = 12 };
        cards.Children.Add(ui.BuildNamedInfoCard(
            "About Debate Master",
            aside.Features,
            ToolTheme.InfoCardBackground(_config.DisplayName),
            ToolTheme.InfoCardBorder(_config.DisplayName),
            false));
        cards.Children.Add(ui.BuildNamedInfoCard(
            "How to Use",
            Copy.CopyStrings.Debate.HowToUse,
            ToolTheme.UseCardBackground(_config.DisplayName),
            ToolTheme.UseCardBorder(_config.DisplayName),
            true));

        ToolStepLayout.AddHeroInfoForm(
            StepHost,
            ui,
            hostWidth,
            "Create and run structured debates with AI.",
            cards,
            form);
    }

    /// <summary>
    /// Shows the loading layer, asks the API for a syllabus on _topic and fills _points, then
    /// renders the syllabus step. In learn-language mode it sends the "learn_lang" type and passes
    /// _bridgeLanguage in both language slots; otherwise it sends "study" with _language and a null
    /// second language.
    /// </summary>
    private async Task LoadSyllabusAsync(bool learnLang)
    {
        LoadingLayer.Visibility = Visibility.Visible;
        StepHost.Children.Clear();
        try
        {
            var type = learnLang ? "learn_lang" : "study";
            var res = await AppServices.Api.FetchStudySyllabusAsync(
                _config.ApiName,
                _topic!,
                type,
                learnLang ? _bridgeLanguage : _language,
                learnLang ? _bridgeLanguage : null!,
                default);
            // Falls back to the Keyword field when the response has no SyllabusJson, and to an
            // empty string when both are null.
            var json = res.SyllabusJson ?? res.Keyword;
            _points = SyllabusParser.ParsePointsFromJson(json ?? "");
            // If parsing yields no points but text came back, each non-empty line becomes its own
            // point, with the same text as chapter and sub-point. For example, "- Basics\n* Verbs"
            // gives the points "Basics" and "Verbs".
            if (_points.Count == 0 && !string.IsNullOrWhiteSpace(json))
            {
                foreach (var line in json.Split('\n', System.StringSplitOptions.RemoveEmptyEntries))
                {
                    var clean = line.Trim().TrimStart('-', '*', ' ');
                    if (clean.Length > 0)
                    {
                        _points.Add(new Models.StudyMasterPoint { Chapter = clean, SubPoint = clean });
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // On failure the loader is hidden and the error shown, and the method returns without
            // rendering, so StepHost stays empty after the Clear above.
            LoadingLayer.Visibility = Visibility.Collapsed;
            UiNotice.ShowError(this, ApiErrorMessages.FromException(ex));
            return;
        }

        LoadingLayer.Visibility = Visibility.Collapsed;
        RenderSyllabusStep(learnLang);
    }

    /// <summary>
    /// Redraws StepHost with a title, the topic, a chapter count and one card per chapter group,
    /// followed by a button that advances the flow.
    /// </summary>
    private void RenderSyllabusStep(bool learnLang)
    {
        StepHost.Children.Clear();
        var ctaBrush = ToolTheme.CtaBrush(_config.DisplayName);
        StepHost.Children.Add(new TextBlock
        {
            Text = learnLang ? "📚 Learning Plan" : "📚 Syllabus",
            FontSize = 22,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
        });
        if (!string.IsNullOrWhiteSpace(_topic))
        {
            StepHost.Children.Add(new TextBlock
            {
                Text = "Topic: " + _topic,
                FontSize = 16,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = ctaBrush
            });
        }

        var grouped = SyllabusParser.GroupByChapter(_points);
        StepHost.Children.Add(new TextBlock
        {
            Text = $"{grouped.Count} chapters",
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            Margin = new Thickness(0, 0, 0, 8)
        });

        foreach (var (chapter, subPoints) in grouped)
        {
            var card = new Border
            {
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SyllabusCardBgBrush"],
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 10),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(30, 0, 0, 0)),
                BorderThickness = new Thickness(1)
            };
            var stack = new StackPanel { Spacing = 8 };
            stack.Children.Add(new TextBlock
            {
                Text = chapter.TrimStart('#').Trim(),
                FontSize = 16,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SyllabusChapterBrush"]
            });
            // Skips entries whose text equals the chapter, so a heading is not repeated as a
            // bullet; leading list markers are trimmed from the rest, so "- Nouns" becomes "•
            // Nouns".
            foreach (var sub in subPoints.Where(s => s != chapter))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "• " + sub.TrimStart('-', '*', ' '),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
                    Margin = new Thickness(8, 0, 0, 0)
                });
            }
            card.Child = stack;
            StepHost.Children.Add(card);
        }

        var start = new Button { Content = "Start Learning", Style = (Style)Application.Current.Resources["ToolCtaButton"] };
        start.Click += (_, _) => NextStep();
        StepHost.Children.Add(start);
    }

    /// <summary>
    /// With exactly one model, shows a launching spinner and starts that model without asking. With
    /// any other count, it lists one card per model, each starting its own session.
    /// </summary>
    private void BuildModelStep()
    {
        var models = ToolFlows.ModelsFor(_config.ModelFilter);
        if (models.Count == 1)
        {
            // Guards against starting a second automatic launch when the step is rebuilt while one
            // is already under way.
            if (_autoLaunchingModel)
            {
                return;
            }

            _autoLaunchingModel = true;
            // Captures the current generation so the async launch can tell whether the page has
            // moved on since it was scheduled.
            var launchGeneration = _autoLaunchGeneration;
            var single = models[0];
            ShowLaunchingUi();
            // Runs without awaiting; AutoLaunchSingleModelAsync catches its own exceptions, so
            // none escape unobserved.
            _ = AutoLaunchSingleModelAsync(single, launchGeneration);
            return;
        }

        StepHost.Children.Add(new TextBlock { Text = Copy.CopyStrings.Tool.ChooseMode(_config.DisplayName) });
        var ctaBrush = ToolTheme.CtaBrush(_config.DisplayName);
        foreach (var model in models)
        {
            StepHost.Children.Add(ToolModelCards.CreateButton(
                model,
                async (_, _) => await LaunchSessionAsync(model.Id, model.UnityMode),
                ctaBrush));
        }
    }

    /// <summary>
    /// Replaces the step content with a centred progress ring and a "starting" message in the
    /// tool's accent colour.
    /// </summary>
    private void ShowLaunchingUi()
    {
        StepHost.Children.Clear();
        var stack = new StackPanel
        {
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 60, 0, 0)
        };
        stack.Children.Add(new ProgressRing
        {
            IsActive = true,
            Width = 44,
            Height = 44,
            Foreground = ToolTheme.CtaBrush(_config.DisplayName)
        });
        stack.Children.Add(new TextBlock
        {
            Text = Copy.CopyStrings.Tool.Starting(_config.DisplayName),
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
        });
        StepHost.Children.Add(stack);
    }

    private async Task AutoLaunchSingleModelAsync(Models.ModelOption model, int launchGeneration)
    {
        try
        {
            // Yields first so BuildModelStep returns and the launching UI can show before the
            // launch begins.
            await Task.Yield();
            // If _autoLaunchGeneration has changed since the launch was scheduled, this launch is
            // stale and is dropped.
            if (launchGeneration != _autoLaunchGeneration)
            {
                return;
            }

            await LaunchSessionAsync(model.Id, model.UnityMode);
        }
        catch (System.Exception ex)
        {
            // Resets the flag so a later build can try an automatic launch again. It then replaces
            // the spinner with a single manual card, so the user can retry the same model.
            _autoLaunchingModel = false;
            UiNotice.ShowError(this, ApiErrorMessages.FromException(ex));
            var ctaBrush = ToolTheme.CtaBrush(_config.DisplayName);
            StepHost.Children.Clear();
            StepHost.Children.Add(new TextBlock { Text = Copy.CopyStrings.Tool.ChooseMode(_config.DisplayName) });
            StepHost.Children.Add(ToolModelCards.CreateButton(
                model,
                async (_, _) => await LaunchSessionAsync(model.Id, model.UnityMode),
                ctaBrush));
        }
    }

    /// <summary>
    /// Builds the writing-task step: a hero line, a form with task-type chips, an optional
    /// citation-style picker and a task box, then up to six recent tasks and the info cards.
    /// </summary>
    private void BuildWriteCheckTaskStep()
    {
        var ui = new ToolStepUi(_config);
        var hostWidth = PageLayoutMetrics.ContentWidth(PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 960);

        StepHost.Children.Add(ui.BuildHero(
            "Paste a draft. Get clear, structured feedback — score, strengths, and fixes.",
            false));

        var form = ui.BeginForm();
        form.Children.Add(new TextBlock
        {
            Text = "What do you want to write today?",
            FontSize = 18,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.PrimaryText)
        });

        form.Children.Add(new TextBlock
        {
            Text = "Task type",
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.SecondaryText)
        });

        var selectedTypeLabel = WriteCheckTaskTypes.LabelFor(_writeTaskTypeId);
        var typeChips = ui.BuildSuggestionChips(
            "",
            WriteCheckTaskTypes.TaskTypes.Select(t => t.Label).ToList(),
            selectedTypeLabel,
            label =>
            {
                // Ignores labels that match no task type, or that match the type already selected,
                // so re-clicking the current chip causes no redraw.
                var match = WriteCheckTaskTypes.TaskTypes.FirstOrDefault(t => t.Label == label);
                if (match is null || match.Id == _writeTaskTypeId)
                {
                    return;
                }

                _writeTaskTypeId = match.Id;
                // Saves the text from the form's first direct TextBox child before RenderStep
                // rebuilds the form. Without this, switching type would lose the typed task.
                _taskTitle = form.Children.OfType<TextBox>().FirstOrDefault()?.Text ?? _taskTitle;
                RenderStep();
            },
            autoScroll: false);

        form.Children.Add(typeChips);

        ComboBox? citationCombo = null;
        // The citation-style picker appears only for the "citation" task type, compared without
        // regard to case.
        if (string.Equals(_writeTaskTypeId, "citation", System.StringComparison.OrdinalIgnoreCase))
        {
            form.Children.Add(new TextBlock
            {
                Text = "Citation style",
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.SecondaryText)
            });
            citationCombo = new ComboBox
            {
                ItemsSource = WriteCheckTaskTypes.CitationStyles,
                SelectedItem = _citationStyle,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Style = (Style)Application.Current.Resources["ToolFormCombo"]
            };
            FormFieldChrome.ApplyLight(citationCombo);
            form.Children.Add(citationCombo);
        }

        var taskInput = new TextBox
        {
            PlaceholderText = "e.g. compare two poems, write an essay, lesson plan",
            Style = (Style)Application.Current.Resources["ToolFormInput"],
            Text = _taskTitle ?? "",
            MinHeight = 52
        };
        form.Children.Add(taskInput);

        // Starts enabled when the box is prefilled from an earlier visit.
        var next = ui.CreateCta("Next", !string.IsNullOrWhiteSpace(taskInput.Text));
        ToolStepUi.BindCtaToInput(ui, next, taskInput);
        next.Click += (_, _) =>
        {
            // A task of only whitespace trims to empty, and the click then does nothing.
            _taskTitle = taskInput.Text.Trim();
            if (_taskTitle.Length == 0)
            {
                return;
            }

            // Updates the style only when the picker exists and holds a string selection;
            // otherwise the earlier _citationStyle is kept.
            if (citationCombo?.SelectedItem is string style)
            {
                _citationStyle = style;
            }

            // Records the task in history before advancing, so it appears in the recent list the
            // next time this step is built.
            ToolHistoryStore.SaveWriteCheckTask(_taskTitle);
            NextStep();
        };
        form.Children.Add(next);

        StepHost.Children.Add(ui.WrapFormCard(form));

        // Shows at most the first six stored tasks, in the order the store returns them; the panel
        // is omitted when there are none.
        var recentTasks = ToolHistoryStore.LoadWriteCheckTasks().Take(6).ToList();
        if (recentTasks.Count > 0)
        {
            var recentPanel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            recentPanel.Children.Add(new TextBlock
            {
                Text = "Recent tasks",
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.PrimaryText)
            });

            foreach (var item in recentTasks)
            {
                var row = new Border
                {
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
                    BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 12, 14, 12)
                };

                var content = new StackPanel { Spacing = 2 };
                content.Children.Add(new TextBlock
                {
                    Text = item.Task,
                    FontSize = 13,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.PrimaryText)
                });
                content.Children.Add(new TextBlock
                {
                    Text = ToolHistoryStore.FormatHistoryTime(item.SavedAt),
                    FontSize = 11,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.SecondaryText)
                });
                row.Child = content;
                // Pressing a recent row copies its text into both _taskTitle and the task box, but
                // does not advance the flow.
                row.PointerPressed += (_, _) =>
                {
                    _taskTitle = item.Task;
                    taskInput.Text = item.Task;
                };
                recentPanel.Children.Add(row);
            }

            StepHost.Children.Add(recentPanel);
        }

        // The info cards are laid out for the measured content width computed at the top of the
        // method.
        StepHost.Children.Add(ui.BuildInfoCardsForWidth(
            hostWidth,
            _config.DisplayName,
            Copy.CopyStrings.WriteCheck.Information,
            Copy.CopyStrings.WriteCheck.UseCases));
    }
}
