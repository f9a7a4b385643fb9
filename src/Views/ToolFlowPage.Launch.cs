/*
 * Builds the pieces of the tool-flow page that sit between choosing options and chatting: StagePro
 * recent-session cards, static tables of StagePro scenarios, trending topics and personality focus
 * areas, step navigation, and session launch. LaunchSessionAsync turns the page's per-tool fields
 * into an extra-parameter dictionary keyed by the config id, starts the session through
 * AppServices.Chat, then opens either the chat view or the Unity talk view. NextStep and
 * Back_Click move _stepIndex and redraw through RenderStep. Most members read _config with a
 * null-forgiving operator, so it must be set before any of them run.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using System.Linq;
using WinRT;

namespace BellaLio.App.Views
{
    public sealed partial class ToolFlowPage : Page
    {
        private Border BuildStageProRecentCard(StageProSessionEntry item)
        {
            // Derives a confidence score from the message count: 52 + 6n, clamped to 48–96, so 3
            // messages give 70 and 8 messages give 100, which is capped at 96.
            int confidence = Math.Clamp(52 + item.MessageCount * 6, 48, 96);
            // The pace figure is 90 plus |11n| mod 70, so it stays within 90–159; for example, 3
            // messages give 90 + 33 = 123 WPM and 7 messages give 90 + 7 = 97.
            int wpm = 90 + Math.Abs(item.MessageCount * 11) % 70;

            var ringsRow = new Grid
            {
                ColumnSpacing = 16,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            ringsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ringsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var confidenceRing = StudioChrome.PercentRing(confidence, "Confidence", StudioChrome.StageRed);
            // The pace ring's percentage is wpm / 1.8, truncated and clamped to 40–100, so 123 WPM
            // fills 68% of the ring.
            var paceRing = StudioChrome.PercentRing(Math.Clamp((int)(wpm / 1.8), 40, 100), "Pace", StudioChrome.StagePace);
            // Replaces the ring's first label with the WPM figure only if the returned ring holds
            // a StackPanel whose first child is a TextBlock; with any other layout the ring keeps
            // its own text.
            var paceStack = paceRing.Children.OfType<StackPanel>().FirstOrDefault();
            if (paceStack != null && paceStack.Children.Count > 0 && paceStack.Children[0] is TextBlock wpmTb)
            {
                wpmTb.Text = $"{wpm} WPM";
            }

            // The confidence ring stays in the default column 0 and the pace ring takes the second
            // star column.
            Grid.SetColumn(paceRing, 1);
            ringsRow.Children.Add(confidenceRing);
            ringsRow.Children.Add(paceRing);

            var review = new Button
            {
                Content = "Review Feedback",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                BorderBrush = new SolidColorBrush(StudioChrome.CardBorder),
                BorderThickness = new Thickness(1.5),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12
            };
            review.Click += (_, _) =>
            {
                // Passes the stored session's fields to the summary view; a blank preview is sent
                // as a null Overall.
                _shell.GoStageProSummary(new StageProSummaryNav
                {
                    Scenario = item.Scenario,
                    Topic = item.Topic,
                    AiRole = item.AiRole,
                    Duration = item.Duration,
                    MessageCount = item.MessageCount,
                    Overall = string.IsNullOrWhiteSpace(item.Preview) ? null : item.Preview
                });
            };

            var inner = new StackPanel { Spacing = 4 };
            // Uses the scenario as the card title when the topic is blank.
            inner.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(item.Topic) ? item.Scenario : item.Topic,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(StudioChrome.Ink)
            });
            inner.Children.Add(ringsRow);
            inner.Children.Add(review);

            return StudioChrome.WhiteCard(inner, new Thickness(16), new Thickness(0, 0, 0, 4));
        }

        /// <summary>
        /// Each entry holds the scenario key, its display title, an icon glyph and an accent colour
        /// as a hex string.
        /// </summary>
        private static readonly (string Scenario, string Title, string Glyph, string ColorHex)[] StageProScenarios =
        {
            ("Viva", "College Viva", "\uE82D", "#E11D48"),
            ("Seminar", "Tech Seminar", "\uE7C3", "#2563EB"),
            ("GD", "Group Discussion", "\uE716", "#16A34A"),
            ("Stage performance", "Stage Performance", "\uE720", "#9333EA")
        };

        private static readonly string[] StageProTrending =
        {
            "Blockchain in Supply Chain", "AI Ethics", "Understanding", "Software skills"
        };

        // Focus areas: name, short blurb and glyph.
        private static readonly (string Name, string Description, string Glyph)[] PersonalityFocusAreas =
        {
            ("Self-Assessment",
             "Strengths, habits, and growth goals",
             "\uE77B"),
            ("Communication",
             "How you speak, listen, and express yourself",
             "\uE720"),
            ("Confidence",
             "Presence and self-belief",
             "\uE734"),
            ("Emotional Intelligence",
             "Awareness, empathy, and tough moments",
             "\uE95E"),
            ("Critical Thinking",
             "Clearer thinking through guided discussion",
             "\uEA80"),
            ("Leadership & Professional",
             "Mature presence for work and teams",
             "\uE716"),
            ("Daily coaching check-in",
             "Check-in, grow, then set next intent",
             "\uE8F5"),
            ("Progress Review",
             "Review progress and pick the next focus",
             "\uE9D2")
        };

        /// <summary>
        /// The match is a case-insensitive substring test, so any scenario containing "GD" gets the
        /// moderator list; the first role in each list is the default that CoerceStageProRole falls
        /// back to.
        /// </summary>
        private static string[] RolesForStagePro(string scenario)
        {
            if (scenario.Contains("GD", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { "GD moderator", "Panel", "Audience" };
            }

            return new[] { "Examiner", "Panel", "Audience" };
        }

        /// <summary>
        /// A role matching an allowed one case-insensitively is returned with the caller's casing,
        /// so "panel" stays "panel"; a blank role, or "GD moderator" under "Viva", becomes the
        /// first allowed role, "Examiner".
        /// </summary>
        private static string CoerceStageProRole(string scenario, string? role)
        {
            var allowed = RolesForStagePro(scenario);
            if (string.IsNullOrWhiteSpace(role) || !allowed.Any(r =>
                    string.Equals(r, role, StringComparison.OrdinalIgnoreCase)))
            {
                return allowed[0];
            }

            return role;
        }

        /// <summary>
        /// For direct-chat configs, starts the session with the topic and a fixed model and skips
        /// the remaining steps; the jump to chat is queued on the shell's dispatcher after the
        /// start task completes, whether it succeeded or not.
        /// </summary>
        private void OnTopicNext(string topic)
        {
            _topic = topic;
            if (_config?.DirectTexiqChat == true)
            {
                _ = AppServices.Chat.StartToolSessionAsync(_config.Id, new Dictionary<string, string>
                {
                    ["topic"] = topic,
                    ["model"] = "Texiq AI"
                }).ContinueWith(_ => _shell.DispatcherQueue.TryEnqueue(_shell.GoChat));
                return;
            }

            NextStep();
        }

        private async Task LaunchSessionAsync(string model, string? unityMode)
        {
            // A null result means a plain text chat; any other value sends the user to the Unity
            // talk view after the session starts.
            var talkUnity = TalkModeHelper.NormalizeUnityMode(unityMode);
            // Recall Guru has its own session start and never receives the extra fields built
            // below.
            if (_config!.Id == "recall_guru")
            {
                await AppServices.Chat.RecallGuru.StartSessionAsync(AppServices.Chat, model, talkUnity != null);
                _shell.DispatcherQueue.TryEnqueue(() =>
                {
                    if (talkUnity != null)
                    {
                        GoToolUnity(model, talkUnity);
                    }
                    else
                    {
                        _shell.GoChat();
                    }
                });
                return;
            }

            // These three keys are sent for every tool, with selected_steps always empty; the
            // optional keys below are added only when their fields are non-empty.
            var extra = new Dictionary<string, string>
            {
                ["topic"] = _topic,
                ["model"] = model,
                ["selected_steps"] = ""
            };
            if (!string.IsNullOrEmpty(_side))
            {
                extra["side"] = _side;
            }

            if (!string.IsNullOrEmpty(_bridgeLanguage))
            {
                extra["bridge_language"] = _bridgeLanguage;
            }

            if (!string.IsNullOrEmpty(_language))
            {
                extra["language"] = _language;
            }

            if (_config.Id == "stagepro")
            {
                // StagePro sends its chosen scenario, AI role and duration alongside the topic.
                extra["scenario"] = _stageProScenario;
                extra["ai_role"] = _stageProRole;
                extra["duration"] = _stageProDuration;
            }

            if (_config.Id == "depression_control_buddy")
            {
                extra["mood"] = _wellnessMood.ToString();
                extra["wellness_exercise"] = _wellnessExerciseId;
                // The mood is recorded in the store before the session starts, so it is kept even
                // if the start fails.
                WellnessMoodStore.Record(_wellnessMood, _wellnessExerciseId);

                // Use the exercise preset's prompt as the starting topic.
                var wEx = WellnessExercisePresets.Find(_wellnessExerciseId);
                if (!string.IsNullOrWhiteSpace(wEx?.Prompt))
                {
                    // Setting _topic as well as the dictionary entry means a later GoToolUnity
                    // call carries the preset prompt as its topic.
                    _topic = wEx.Prompt!;
                    extra["topic"] = wEx.Prompt!;
                }
            }

            if (_config.Id == "confidence_booster")
            {
                extra["ladder_mode"] = "1";
                // Ladder mode is always on, and the before-session ratings are sent as their
                // string forms.
                extra["before_confidence"] = _confidenceBeforeConfidence.ToString();
                extra["before_calm"] = _confidenceBeforeCalm.ToString();
            }

            if (_config.Id == "confidence_booster" &&
                !string.IsNullOrEmpty(_confidenceSessionId))
            {
                extra["confidence_session_id"] = _confidenceSessionId;
            }

            if (_config.Id == "personality_development")
            {
                extra["focus_area"] = _personalityFocus;
                // Falls back to the focus name as the topic and flattens the five skill levels
                // into one comma-separated string.
                extra["topic"] = string.IsNullOrWhiteSpace(_topic) ? _personalityFocus : _topic;
                extra["levels"] = $"Communication={_pdCommunication}, Confidence={_pdConfidence}, Vocabulary/Expression={_pdVocabulary}, Emotional control={_pdEmotional}, Leadership={_pdLeadership}";
                // Only focus names containing "Progress", such as "Progress Review" from the focus
                // table, start at the review stage; every other focus starts at START.
                extra["stage"] = _personalityFocus.Contains("Progress", StringComparison.OrdinalIgnoreCase) ? "PROGRESS_REVIEW" : "START";
            }

            if (_config.Id == "researcher")
            {
                extra["research_question"] = _researchQuestion;
                extra["research_field"] = _researchField;
                extra["research_depth"] = _researchDepth;
            }

            if (_config.Id == "supervisor")
            {
                extra["draft"] = _supervisorWork;
                extra["rubric"] = _supervisorRubric;
            }

            if (_config.Id == "habit_craft")
            {
                extra["wake_time"] = _habitWake;
                extra["sleep_time"] = _habitSleep;
                extra["habit_goals"] = _habitGoals;
            }

            if (_config.Id == "scheduler")
            {
                extra["wake_time"] = _schedWake;
                extra["sleep_time"] = _schedSleep;
                extra["classes"] = _schedClasses;
                extra["study_hours"] = _schedStudyHours;
                extra["deadlines"] = _schedDeadlines;
            }

            if (talkUnity != null)
            {
                // Speech coordination begins before the session is started so the talk view opens
                // on a running session.
                UnityTalkSpeechCoordinator.BeginSession();
            }

            // The talk-mode flag is set before StartToolSessionAsync, so the session is created
            // under the chosen mode.
            AppServices.Chat.TalkWithAiMode = talkUnity != null;
            await AppServices.Chat.StartToolSessionAsync(_config.Id, extra);
            if (talkUnity != null)
            {
                // Unlike the Recall Guru path, this one normalizes the model name before opening
                // the talk view.
                GoToolUnity(TalkModeHelper.NormalizeTalkModel(model), talkUnity);
            }
            else
            {
                _shell.GoChat();
            }
        }

        private void GoToolUnity(string model, string unityMode)
        {
            // The Unity mode is normalized again here and falls back to "actraa" when
            // normalization yields null.
            _shell.GoToolUnity(new ToolUnityNav
            {
                ToolRouteId = _config!.Id,
                UnityMode = TalkModeHelper.NormalizeUnityMode(unityMode) ?? "actraa",
                Model = model,
                Topic = _topic
            });
        }

        private void NextStep()
        {
            // Past the last step the flow is over and goes back to its first step.
            _stepIndex = _stepIndex + 1 < _config!.Steps.Count ? _stepIndex + 1 : 0;
            RenderStep();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Back from the first step leaves the flow and returns home instead of wrapping
            // around.
            if (_stepIndex > 0)
            {
                _stepIndex--;
                RenderStep();
            }
            else
            {
                _shell.GoHome();
            }
        }

        private void AddInfoCards(string toolName)
        {
            AddInfoCards(toolName, null, null);
        }

        private void AddInfoCards(string toolName, string[]? info, string[]? use)
        {
            var ui = new ToolStepUi(_config!);
            // Before layout, ActualWidth is 0, so a width of 960 stands in for the missing page
            // width.
            var width = PageLayoutMetrics.ContentWidth(
                PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 960);
            // A new ToolStepUi is built on every call; the one-argument overload passes null for
            // both info and use.
            StepHost.Children.Add(ui.BuildInfoCardsForWidth(width, toolName, info, use));
        }
    }
}
