/*
 * Runs a tool as a step-by-step wizard, rebuilding one panel for whichever step of the tool's
 * configured sequence is current. OnNavigatedTo takes a string tool id. Some ids hand off at once
 * to dedicated shell pages, auto-chat tools open a chat session and switch to chat, and the rest
 * restart at step zero. RenderStep clears StepHost, styles the header and background by tool id,
 * then dispatches on the step kind to a builder. Builders store answers in the private fields and
 * move on through NextStep or an onNext callback. A size-change handler re-renders only the
 * StagePro setup step, and only when its one-or-two-column choice flips.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Controls;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Windows.UI;

namespace BellaLio.App.Views;

public sealed partial class ToolFlowPage : Page
{
    private readonly MainWindow _shell;
    /// <summary>
    /// Set in OnNavigatedTo from ToolFlows.Get and can still be null for an unknown id, which is
    /// why RenderStep and the size handler test it before use.
    /// </summary>
    private ToolFlowConfig _config = null!;
    /// <summary>
    /// Read through ElementAtOrDefault, so an index past the end of Steps yields the enum's default
    /// value instead of throwing.
    /// </summary>
    private int _stepIndex;
    private bool _autoLaunchingModel;
    /// <summary>
    /// Incremented, with _autoLaunchingModel cleared, each time OnNavigatedTo starts a step flow.
    /// </summary>
    private int _autoLaunchGeneration;
    private string _goalEntryId;
    private string _confidenceSessionId;

    /// <summary>
    /// Answers gathered by the step builders persist across the steps of one flow. OnNavigatedTo
    /// does not reset them, so these defaults apply only to a newly constructed page.
    /// </summary>
    private string _topic = "";
    private string _side = "";
    private string _language = "English";
    private string _bridgeLanguage = "English";
    private List<StudyMasterPoint> _points = new();
    private string _taskTitle = "";
    private string _writeTaskTypeId = "essay";
    private string _citationStyle = "APA";
    private string _draft = "";
    private string _goal = "";
    private string _goalPlan = "";
    private readonly List<string> _goalAnswers = new();
    private string _beMyPresetId = "";
    private int _wellnessMood = 3;
    private string _wellnessExerciseId = "chat";
    private int _confidenceBeforeConfidence = 5;
    private int _confidenceBeforeCalm = 5;
    private string _personalityFocus = "Self-Assessment";
    private int _pdCommunication = 5;
    private int _pdConfidence = 5;
    private int _pdVocabulary = 5;
    private int _pdEmotional = 5;
    private int _pdLeadership = 5;
    private string _testTypeId = "mcq";
    private string _stageProScenario = "";
    private string _stageProRole = "";
    private string _stageProDuration = "";
    private string _researchQuestion = "";
    private string _researchField = "";
    private string _researchDepth = "Survey";
    private string _supervisorWork = "";
    private string _supervisorRubric = "";
    private string _habitWake = "07:00";
    private string _habitSleep = "23:00";
    private string _habitGoals = "";
    private string _schedWake = "07:00";
    private string _schedSleep = "23:00";
    private string _schedClasses = "Classes";
    private string _schedDeadlines = "";
    private string _schedStudyHours = "Study";
    /// <summary>
    /// Null until the first size change on the StagePro setup step, so that first change always
    /// differs from the computed bool and triggers one re-render.
    /// </summary>
    private bool? _lastStageProWide;

    public ToolFlowPage()
    {
        InitializeComponent();
        // A direct cast, so an App.MainWindowInstance that is not a MainWindow throws
        // InvalidCastException here.
        _shell = (MainWindow)App.MainWindowInstance;
        StepTitle.BackAction = () => Back_Click(this, new RoutedEventArgs());
        PageHost.SizeChanged += (_, _) =>
        {
            // ActualWidth is 0 before the first layout pass, so 1200 stands in until a real width
            // is known.
            var width = PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200;
            StepHost.MaxWidth = Helpers.PageLayoutMetrics.PageMaxWidth(width, Helpers.PageLayoutMetrics.PageWidthRole.Studio);
            // Only StagePro's setup step has a width-dependent layout; every other tool stops
            // after MaxWidth is updated.
            if (_config?.Id != "stagepro") return;
            if (_config.Steps.ElementAtOrDefault(_stepIndex) != ToolFlowStepKind.StageProSetup) return;
            var pro = Helpers.PageLayoutHost.UseTwoColumns(Helpers.PageLayoutMetrics.ContentWidth(width));
            // Re-rendering clears and rebuilds StepHost, so it happens only when the column choice
            // changes. For example, widening past the two-column threshold turns pro from false to
            // true and re-renders once; further resizing within the same band returns here.
            if (_lastStageProWide == pro) return;
            _lastStageProWide = pro;
            RenderStep();
        };
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A null or non-string parameter becomes an empty id, which misses every redirect case
        // below.
        var id = e.Parameter as string ?? "";
        // These ids have their own shell pages, so the page forwards the request and returns
        // without loading a config.
        switch (id)
        {
            case "study_master":
                _shell.GoStudyMasterHome();
                return;
            case "learn_lang":
                _shell.GoLearnLangHome();
                return;
            case "syllabus_path":
                _shell.GoMyBookHome();
                return;
            case "test":
                _shell.GoTestSetup();
                return;
            case "logic_booster":
                _shell.GoLogicBooster();
                return;
            case "teachers":
                _shell.GoTeachersHome();
                return;
        }
        _config = ToolFlows.Get(id);
        if (_config == null)
        {
            // Replacing Content discards the whole page tree, StepHost included, so this message
            // is all that shows.
            Content = new TextBlock { Text = "Unknown tool.", Margin = new Thickness(24) };
            return;
        }
        if (_config.AutoChat)
        {
            // The task is not awaited so navigation completes; the chat page opens only after the
            // session call finishes.
            _ = RunAutoChatAsync();
            return;
        }
        // Restarts the flow at its first step each time the page is navigated to.
        _stepIndex = 0;
        _autoLaunchingModel = false;
        _autoLaunchGeneration++;
        RenderStep();
    }

    private async Task RunAutoChatAsync()
    {
        // Starts the session with an empty topic and step list and a fixed model name, then
        // switches to chat only after the await completes.
        await AppServices.Chat.StartToolSessionAsync(_config.Id, new Dictionary<string, string>
        {
            ["topic"] = "",
            ["model"] = "Texiq AI",
            ["selected_steps"] = ""
        });
        _shell.GoChat();
    }

    private void RenderStep()
    {
        // Cleared before the null check, so a missing config leaves the host empty rather than
        // showing a previous step.
        StepHost.Children.Clear();
        if (_config == null) return;
        var step = _config.Steps.ElementAtOrDefault(_stepIndex);
        // Two ids get fixed titles; all others use the configured display name.
        StepTitle.Title = _config.Id == "researcher" ? "Research Studio"
            : _config.Id == "stagepro" ? "StagePro"
            : _config.DisplayName;

        var stagePro = _config.Id == "stagepro";
        StageProHeaderBar.Visibility = stagePro ? Visibility.Visible : Visibility.Collapsed;
        if (stagePro)
        {
            // The streak is the number of stored sessions, floored at 1, so zero sessions shows "1
            // Day Streak" and four sessions shows "4 Day Streak".
            var sessions = StageProSessionsStore.Load().Count;
            StageProStreakText.Text = $"{Math.Max(1, sessions)} Day Streak";
            var email = AppServices.Auth.CurrentUser?.Email ?? "";
            // Uses the part of the email before '@', splits it on space, dot, underscore and
            // hyphen, and takes the first letter of up to two pieces. For example, "ab.cd@host"
            // gives "AC". RemoveEmptyEntries keeps p[0] from indexing an empty string.
            var initials = string.Concat((email.Contains('@') ? email[..email.IndexOf('@')] : email)
                .Split(new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Take(2)
                .Select(p => char.ToUpperInvariant(p[0])));
            StageProProfileText.Text = string.IsNullOrEmpty(initials) ? "U" : initials;
            // A diagonal gradient from the top-left to the bottom-right corner, passing through
            // three colour stops.
            PageHost.Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0),
                EndPoint = new Windows.Foundation.Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(255, 252, 231, 243), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(255, 224, 242, 254), Offset = 0.55 },
                    new GradientStop { Color = Microsoft.UI.Colors.White, Offset = 1 }
                }
            };
        }
        else
        {
            // Two ids get one flat colour; every other non-StagePro tool gets a gradient chosen
            // from its display name.
            PageHost.Background = _config.Id is "personality_development" or "researcher"
                ? new SolidColorBrush(Color.FromArgb(255, 226, 232, 240))
                : ToolTheme.PageGradient(_config.DisplayName);
        }

        // Repeats the constructor's sizing so MaxWidth is correct even when no size change has
        // fired since navigation.
        var width = PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200;
        StepHost.MaxWidth = Helpers.PageLayoutMetrics.PageMaxWidth(width, Helpers.PageLayoutMetrics.PageWidthRole.Studio);
        StepHost.Margin = _config.Id is "researcher" or "stagepro" or "personality_development"
            ? new Thickness(36, 24, 36, 40)
            : (Thickness)Application.Current.Resources["ToolPageContentMargin"];
        // This instance is used only for the watermark; each builder creates its own ToolStepUi.
        var ui = new ToolStepUi(_config);

        switch (step)
        {
            case ToolFlowStepKind.Topic:
                BuildTopicStep(_config.TopicLabel ?? "Enter a topic", _config.TopicPlaceholder ?? "Type your topic here", OnTopicNext);
                break;
            case ToolFlowStepKind.TopicStudy:
                BuildStudyTopicStep();
                break;
            case ToolFlowStepKind.TopicLang:
                BuildLangTopicStep();
                break;
            case ToolFlowStepKind.Debate:
                BuildDebateStep();
                break;
            case ToolFlowStepKind.Syllabus:
            case ToolFlowStepKind.SyllabusLang:
                // The flag selects the language variant. Nothing is added to StepHost
                // synchronously for these two step kinds.
                _ = LoadSyllabusAsync(step == ToolFlowStepKind.SyllabusLang);
                break;
            case ToolFlowStepKind.Model:
                BuildModelStep();
                break;
            case ToolFlowStepKind.WriteTask:
                BuildWriteCheckTaskStep();
                break;
            case ToolFlowStepKind.WriteNotes:
                BuildWriteNotesStep();
                break;
            case ToolFlowStepKind.TestSetup:
                BuildTestSetupStep();
                break;
            case ToolFlowStepKind.GoalInput:
                BuildGoalInputStep();
                break;
            case ToolFlowStepKind.GoalPlan:
                BuildGoalPlanStep();
                break;
            case ToolFlowStepKind.GoalQuestions:
                BuildGoalQuestionsStep();
                break;
            case ToolFlowStepKind.BeMyPresets:
                BuildBeMyPresetsStep();
                break;
            case ToolFlowStepKind.WellnessMood:
                BuildWellnessMoodStep();
                break;
            case ToolFlowStepKind.WellnessExercises:
                BuildWellnessExercisesStep();
                break;
            case ToolFlowStepKind.ConfidenceAssess:
                BuildConfidenceAssessStep();
                break;
            case ToolFlowStepKind.PersonalityFocus:
                BuildPersonalityFocusStep();
                break;
            case ToolFlowStepKind.PersonalityAssess:
                BuildPersonalityAssessStep();
                break;
            case ToolFlowStepKind.ResearchSetup:
                BuildResearchSetupStep();
                break;
            case ToolFlowStepKind.SupervisorWork:
                BuildSupervisorWorkStep();
                break;
            case ToolFlowStepKind.SupervisorRubric:
                BuildSupervisorRubricStep();
                break;
            case ToolFlowStepKind.HabitWizard:
                BuildHabitWizardStep();
                break;
            case ToolFlowStepKind.SchedulerWizard:
                BuildSchedulerWizardStep();
                break;
            case ToolFlowStepKind.StageProSetup:
                BuildStageProSetupStep();
                break;
            default:
                StepHost.Children.Add(new TextBlock { Text = "Step not implemented yet." });
                break;
        }

        // Appended after whatever the builder added synchronously, so it ends up below the step
        // content.
        if (!string.IsNullOrWhiteSpace(_config.Watermark))
            StepHost.Children.Add(ui.BuildWatermark(_config.Watermark));
        // Runs last so it reaches every control the builders have already placed in StepHost.
        FormFieldChrome.ApplyLightTree(StepHost);
    }

    private void BuildTopicStep(string label, string placeholder, Action<string> onNext)
    {
        var ui = new ToolStepUi(_config);
        var form = ui.BeginForm();
        form.Children.Add(ui.FieldLabel(label));
        var input = ui.CreateInput(placeholder);
        var next = ui.CreateCta("Next");
        ToolStepUi.BindCtaToInput(ui, next, input);
        next.Click += (_, _) =>
        {
            // Whitespace-only input is ignored, and the text is trimmed before it reaches the
            // callback.
            if (!string.IsNullOrWhiteSpace(input.Text)) onNext(input.Text.Trim());
        };
        form.Children.Add(input);
        form.Children.Add(next);
        // Falls back to 960 here, unlike the 1200 used for MaxWidth, when the host has not been
        // measured yet.
        var contentW = Helpers.PageLayoutMetrics.ContentWidth(PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 960);
        var info = ui.BuildInfoCardsForWidth(contentW, _config.DisplayName, null, null);
        ToolStepLayout.AddHeroFormInfo(StepHost, ui, contentW, null, form, info);
    }

    private void BuildStudyTopicStep()
    {
        var input = new TextBox { PlaceholderText = "e.g. Photosynthesis, Algebra, World War II" };
        var lang = new ComboBox { ItemsSource = CopyStrings.StudyLanguages, SelectedItem = _language };
        FormFieldChrome.ApplyLight(lang);
        // A cleared selection falls back to English rather than storing null.
        lang.SelectionChanged += (_, _) => _language = lang.SelectedItem?.ToString() ?? "English";
        var next = new Button { Content = "Generate Syllabus", Style = (Style)Application.Current.Resources["ToolCtaButton"] };
        next.Click += (_, _) =>
        {
            _topic = input.Text.Trim();
            // _topic is overwritten even when the box is empty, but the flow advances only on
            // non-empty text.
            if (_topic.Length > 0) NextStep();
        };
        StepHost.Children.Add(new TextBlock { Text = "What do you want to study?" });
        StepHost.Children.Add(input);
        StepHost.Children.Add(new TextBlock { Text = "In which language?" });
        StepHost.Children.Add(lang);
        StepHost.Children.Add(next);
        AddInfoCards("Courses", CopyStrings.StudyMaster.Information, CopyStrings.StudyMaster.UseCases);
    }

    private void BuildLangTopicStep()
    {
        // Prefers Spanish as the starting target. Otherwise it takes the first non-English
        // language, and the literal "Spanish" is used if neither exists.
        var targetLang = CopyStrings.WorldLanguages.Contains("Spanish", StringComparer.OrdinalIgnoreCase)
            ? "Spanish"
            : CopyStrings.WorldLanguages.FirstOrDefault(l => !string.Equals(l, "English", StringComparison.OrdinalIgnoreCase)) ?? "Spanish";
        var target = new ComboBox { ItemsSource = CopyStrings.WorldLanguages, SelectedItem = targetLang };
        FormFieldChrome.ApplyLight(target);
        // Bridge choices exclude the target, and English is moved to the front. For example,
        // [Arabic, English, French] with target French becomes [Arabic, English], then [English,
        // Arabic]. An index of 0 or -1 leaves the list unchanged.
        var bridgeChoices = CopyStrings.WorldLanguages.Where(l => !string.Equals(l, targetLang, StringComparison.OrdinalIgnoreCase)).ToList();
        var englishBridgeIndex = bridgeChoices.FindIndex(l => string.Equals(l, "English", StringComparison.OrdinalIgnoreCase));
        if (englishBridgeIndex > 0)
        {
            var english = bridgeChoices[englishBridgeIndex];
            bridgeChoices.RemoveAt(englishBridgeIndex);
            bridgeChoices.Insert(0, english);
        }

        var bridge = new ComboBox
        {
            ItemsSource = bridgeChoices,
            SelectedItem = bridgeChoices.Contains("English", StringComparer.OrdinalIgnoreCase) ? "English" : bridgeChoices.FirstOrDefault()
        };
        FormFieldChrome.ApplyLight(bridge);

        // Rebuilds the bridge list whenever the target changes and keeps the current bridge if it
        // is still offered. For example, with bridge French and the target switched to French,
        // French is removed and the selection falls to the first entry.
        target.SelectionChanged += (_, _) =>
        {
            var nextTarget = target.SelectedItem?.ToString() ?? targetLang;
            var nextBridge = CopyStrings.WorldLanguages.Where(l => !string.Equals(l, nextTarget, StringComparison.OrdinalIgnoreCase)).ToList();
            var englishIndex = nextBridge.FindIndex(l => string.Equals(l, "English", StringComparison.OrdinalIgnoreCase));
            if (englishIndex > 0)
            {
                var english = nextBridge[englishIndex];
                nextBridge.RemoveAt(englishIndex);
                nextBridge.Insert(0, english);
            }

            var current = bridge.SelectedItem?.ToString();
            bridge.ItemsSource = nextBridge;
            bridge.SelectedItem = nextBridge.Contains(current ?? "", StringComparer.OrdinalIgnoreCase) ? current : nextBridge.FirstOrDefault();
        };

        var next = new Button { Content = "Generate Learning Roadmap", Style = (Style)Application.Current.Resources["ToolCtaButton"] };
        next.Click += (_, _) =>
        {
            // For this tool _topic holds the name of the language to learn, and both values fall
            // back when no item is selected.
            _topic = target.SelectedItem?.ToString() ?? targetLang;
            _bridgeLanguage = bridge.SelectedItem?.ToString() ?? "English";
            NextStep();
        };
        StepHost.Children.Add(new TextBlock { Text = "Choose Language to Learn", FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
        StepHost.Children.Add(target);
        StepHost.Children.Add(new TextBlock { Text = "Select bridge language" });
        StepHost.Children.Add(bridge);
        StepHost.Children.Add(next);
    }
}
