/*
 * Builds four kinds of setup steps for the tool flow page. They cover test and exam setup, Be My
 * role choice, mental wellness mood and exercise, and the confidence self-rating before a session.
 * Each builder adds controls to StepHost and stores the user's choices in page fields
 * (_testTypeId, _topic, _beMyPresetId, _wellnessMood, _wellnessExerciseId, the confidence ratings)
 * so later steps can read them. Control leaves a step through NextStep, or through _shell to the
 * chat or career launch screens. The exercise step rebuilds itself with RenderStep after each pick
 * so its highlighting matches the stored id.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Windows.UI;

namespace BellaLio.App.Views;

public sealed partial class ToolFlowPage
{
    // ── Test & Exam Setup ──
    private void BuildTestSetupStep()
    {
        // Each format button only records its id. The Start button reads _testTypeId when clicked,
        // so the last format pressed wins. If no format was pressed, whatever _testTypeId already
        // held is sent.
        foreach (var fmt in AppConstants.TestFormats)
        {
            var btn = new Button { Content = fmt.Name, HorizontalAlignment = HorizontalAlignment.Stretch };
            btn.Click += (_, _) => { _testTypeId = fmt.Id; };
            StepHost.Children.Add(btn);
        }
        var topic = new TextBox { PlaceholderText = "e.g. Photosynthesis, Algebra, World War II" };
        var startBtn = new Button { Content = "Start Exam", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolCtaButton"] };
        startBtn.Click += async (_, _) =>
        {
            // The topic is trimmed first, and a blank topic makes the click do nothing: no chat is
            // created and no navigation happens.
            _topic = topic.Text.Trim();
            if (string.IsNullOrEmpty(_topic))
                return;

            // A new chat for this tool's config id is opened before the message is sent. The page
            // switches to chat only after the send has been awaited.
            AppServices.Chat.NewChat(_config.Id);
            // The visible message joins the type id and topic, so id "X" and topic "Algebra" give
            // "Start X test on Algebra". The dictionary carries the same values as separate fields
            // with stage START.
            await AppServices.Chat.SendMessageAsync("Start " + _testTypeId + " test on " + _topic, null, null, new Dictionary<string, string>
            {
                ["stage"] = "START",
                ["topic"] = _topic,
                ["test_type"] = _testTypeId,
                ["model"] = "Texiq AI"
            });
            _shell.GoChat();
        };
        StepHost.Children.Add(topic);
        StepHost.Children.Add(startBtn);
    }

    // ── Be My Tool (single-step role selection) ──
    private void BuildBeMyPresetsStep()
    {
        var ui = new ToolStepUi(_config);
        var form = ui.BeginForm();
        form.Children.Add(new TextBlock { Text = "Choose a role or type your own", FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });

        // Chip labels come from the role presets. The preselected chip is the label of the current
        // _beMyPresetId, or null when that id matches no preset.
        var roleLabels = BeMyRolePresets.All.Select(p => p.Label).ToList();
        var customTb = new TextBox { PlaceholderText = "e.g. Doctor, Grandma, Friend, Spiderman" };
        customTb.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolFormInput"];
        // Later code reads and writes the control returned by ApplyLight, not customTb directly.
        var custom = customTb.ApplyLight();
        var chipPanel = ui.BuildSuggestionChips("Custom role", roleLabels, BeMyRolePresets.Find(_beMyPresetId)?.Label, label =>
        {
            // A chip click maps its label back to a preset by exact label match and ignores
            // unknown labels. A match sets the preset id and topic and copies the role text into
            // the box, which is what Next reads.
            var found = BeMyRolePresets.All.FirstOrDefault(p => p.Label == label);
            if (found == null) return;
            _beMyPresetId = found.Id;
            _topic = found.RoleText;
            custom.Text = found.RoleText;
        }, false);

        form.Children.Add(chipPanel);
        form.Children.Add(custom);
        var cta = ui.CreateCta("Next", true);
        cta.Click += (_, _) =>
        {
            // Next reads the text box rather than the chip, so edits made after picking a chip
            // take effect. An empty box shows an error and stays on this step.
            var role = custom.Text.Trim();
            if (role.Length == 0)
            {
                UiNotice.ShowError(this, "Select or enter a role to continue.");
                return;
            }
            _topic = role;
            // A typed role counts as a preset when it equals that preset's role text, ignoring
            // case.
            var matched = BeMyRolePresets.All.FirstOrDefault(p =>
                string.Equals(p.RoleText, role, StringComparison.OrdinalIgnoreCase));
            // Comparing with true covers a null match. Only presets flagged for career launch
            // leave the flow; all others go to the next step.
            if (matched?.LinksToCareerLaunch == true)
            {
                _shell.GoCareerLaunch();
                return;
            }
            NextStep();
        };
        form.Children.Add(cta);
        StepHost.Children.Add(ui.WrapFormCard(form));
        // Info cards for this tool are added below the form card.
        AddInfoCards(_config.DisplayName);
    }

    // ── Mental Wellness: Mood ──
    private void BuildWellnessMoodStep()
    {
        var ui = new ToolStepUi(_config);
        var form = ui.BeginForm();
        form.Children.Add(new TextBlock
        {
            Text = "How are you feeling right now?",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });
        form.Children.Add(new TextBlock
        {
            Text = "Rate your mood from 1 (very low) to 5 (great)",
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // The slider runs from 1 to 5 and starts at _wellnessMood. Its callback stores every
        // change at once, so the Next handler has nothing to read.
        form.Children.Add(ui.BuildLabeledSlider("How are you feeling right now?", "1 = very low", "5 = great", 1, 5, _wellnessMood, v => _wellnessMood = v));
        var cta = new Button
        {
            Content = "Next",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolCtaButton"]
        };
        cta.Click += (_, _) =>
        {
            // Nothing is validated here; the mood already holds either its earlier value or the
            // slider's value.
            NextStep();
        };
        form.Children.Add(cta);
        StepHost.Children.Add(ui.WrapFormCard(form));
    }

    // ── Mental Wellness: Exercises ──
    private void BuildWellnessExercisesStep()
    {
        var ui = new ToolStepUi(_config);
        var form = ui.BeginForm();
        form.Children.Add(new TextBlock { Text = "Quick start (optional)", FontSize = 18, FontWeight = FontWeights.SemiBold });
        // Whether an exercise is selected is fixed when its button is built. Only the row whose id
        // equals _wellnessExerciseId gets the accent background, thicker border and white text.
        foreach (var item in WellnessExercisePresets.All)
        {
            var btn = new Button
            {
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolOptionRowButton"],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 8),
                BorderBrush = _wellnessExerciseId == item.Id
                    ? ToolTheme.CtaBrush("Mental Wellness")
                    : new SolidColorBrush(Color.FromArgb(255, 229, 231, 235)),
                BorderThickness = new Thickness(_wellnessExerciseId == item.Id ? 2 : 1),
                Background = _wellnessExerciseId == item.Id
                    ? ToolTheme.CtaBrush("Mental Wellness")
                    : new SolidColorBrush(Color.FromArgb(255, 248, 251, 255))
            };
            btn.Content = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock
                    {
                        Text = item.Title,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = _wellnessExerciseId == item.Id
                            ? new SolidColorBrush(Microsoft.UI.Colors.White)
                            : new SolidColorBrush(ToolTheme.PrimaryText)
                    },
                    new TextBlock
                    {
                        Text = item.Description,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = _wellnessExerciseId == item.Id
                            ? new SolidColorBrush(Color.FromArgb(230, 255, 255, 255))
                            : new SolidColorBrush(ToolTheme.SecondaryText),
                        FontSize = 13
                    }
                }
            };
            btn.Click += (_, _) =>
            {
                // The id is stored first and then the whole step is rebuilt, so the new highlight
                // shows. Picking an exercise is optional and Next does not check it.
                _wellnessExerciseId = item.Id;
                RenderStep();
            };
            form.Children.Add(btn);
        }
        var cta = new Button
        {
            Content = "Next",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolCtaButton"]
        };
        cta.Click += (_, _) =>
        {
            NextStep();
        };
        form.Children.Add(cta);
        StepHost.Children.Add(ui.WrapFormCard(form));
    }

    // ── Confidence Builder: Pre-session assessment ──
    private void BuildConfidenceAssessStep()
    {
        var ui = new ToolStepUi(_config);
        var form = ui.BeginForm();
        form.Children.Add(new TextBlock
        {
            Text = "Before we start — rate yourself",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });

        // Both sliders run from 1 to 10 and write straight into the before-session fields that
        // Next passes on.
        form.Children.Add(ui.BuildLabeledSlider("Confidence (1–10)", "1 = very low", "10 = great", 1, 10, _confidenceBeforeConfidence, v => _confidenceBeforeConfidence = v));
        form.Children.Add(ui.BuildLabeledSlider("Calm (1–10)", "1 = very low", "10 = great", 1, 10, _confidenceBeforeCalm, v => _confidenceBeforeCalm = v));

        var cta = new Button
        {
            Content = "Next",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolCtaButton"]
        };
        cta.Click += (_, _) =>
        {
            // A session is started with the current topic and both ratings, with null as the last
            // argument. Its id is kept in _confidenceSessionId for the steps that follow.
            var session = ConfidenceSessionStore.Start(_topic, _confidenceBeforeConfidence, _confidenceBeforeCalm, null);
            _confidenceSessionId = session.Id;
            NextStep();
        };
        form.Children.Add(cta);
        StepHost.Children.Add(ui.WrapFormCard(form));
    }
}
