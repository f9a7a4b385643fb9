/*
 * Builds the StagePro setup step: scenario tiles, a topic box with trending chips, panel role
 * chips, a start button and a column of recent performances. The selections live in page fields
 * (_stageProScenario, _stageProRole, _stageProDuration, _topic), not in the controls. Scenario and
 * role clicks write a field and call RenderStep. BuildStageProSetupStep reads those fields each
 * time it builds, and that is how a new selection becomes visible. The start button reads the same
 * fields through BuildStageProContext and opens the live session with Navigation.NavigateToolFlow.
 * Content width decides between a two-column grid and a single stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Helpers;
using BellaLio.App.Interop;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views
{
    public sealed partial class ToolFlowPage
    {
        /// <summary>
        /// Empty fields get defaults before any control is built, because the tiles, the role chips
        /// and the start payload all read these fields directly. The role is passed through
        /// CoerceStageProRole only after the scenario default is set, so it is checked against the
        /// final scenario.
        /// </summary>
        private void BuildStageProSetupStep()
        {
            var helper = new ToolStepUi(_config);

            if (string.IsNullOrEmpty(_stageProScenario))
            {
                _stageProScenario = "Viva";
            }

            if (string.IsNullOrEmpty(_stageProRole))
            {
                _stageProRole = "Examiner";
            }

            _stageProRole = CoerceStageProRole(_stageProScenario, _stageProRole);

            if (string.IsNullOrEmpty(_stageProDuration))
            {
                _stageProDuration = "10 min";
            }

            // Before PageHost has been measured, ActualWidth is 0. In that case 1200 is used as
            // the width, so scaling and the column choice still get a value.
            var inner = PageLayoutMetrics.ContentWidth(
                PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200);
            var wide = PageLayoutHost.UseTwoColumns(inner);
            // Records the column choice made for this build.
            _lastStageProWide = wide;

            var title = StudioChrome.Title("StagePro — AI-Powered Viva, Seminar & GD Simulator", 26, inner);
            title.Foreground = new SolidColorBrush(StudioChrome.StageRedDeep);
            StepHost.Children.Add(title);

            var setupCol = new StackPanel { Spacing = 18, HorizontalAlignment = HorizontalAlignment.Stretch };
            setupCol.Children.Add(SectionLabel("Choose Scenario", inner));
            setupCol.Children.Add(BuildStageProScenarioTiles(inner));
            setupCol.Children.Add(SectionLabel("Topic", inner));

            // The box starts from _topic. Every edit writes the trimmed text back, so "  AI  " is
            // stored as "AI", and _topic is what the start payload later reads.
            var topicBox = helper.CreateInput("Blockchain in Supply Chain", false);
            topicBox.Text = _topic;
            topicBox.TextChanged += (_, _) => _topic = topicBox.Text?.Trim();
            setupCol.Children.Add(topicBox);
            // The trending row gets the box itself so a chip can update both the field and the
            // visible text.
            setupCol.Children.Add(BuildStageProTrending(topicBox, inner));

            setupCol.Children.Add(SectionLabel("AI Panel Role", inner));
            setupCol.Children.Add(BuildStageProRoleChips(inner));

            var subtitle = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            subtitle.Children.Add(new FontIcon
            {
                Glyph = "\uE99A",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = PageLayoutMetrics.Scale(16, inner),
                Foreground = new SolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Center,
            });
            subtitle.Children.Add(new TextBlock
            {
                Text = "Start Live Simulation",
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Center,
            });

            var start = new Button
            {
                Content = subtitle,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = PageLayoutMetrics.Scale(52, inner),
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(StudioChrome.StageRedDeep),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 12, 0, 0),
                Style = Application.Current.Resources["ToolCtaButton"] as Style,
            };
            // Acts only when the ToolCtaButton resource was not found and Style is null. The
            // button then stays enabled and only dims to 0.55 opacity while the topic is blank or
            // whitespace.
            void UpdateStart()
            {
                if (start.Style == null)
                {
                    start.IsEnabled = true;
                    start.Opacity = string.IsNullOrWhiteSpace(_topic) ? 0.55 : 1.0;
                }
            }

            // This handler is subscribed after the one that updates _topic, and event handlers run
            // in subscription order. So UpdateStart already sees the new topic.
            topicBox.TextChanged += (_, _) => UpdateStart();
            // Sets the starting opacity to match the initial topic before the user types anything.
            UpdateStart();

            start.Click += (_, _) =>
            {
                // The context is built at click time, so it carries the scenario, role and topic
                // selected at that moment.
                var ctx = BuildStageProContext();
                // The live page gets its own config. Steps and GenerateOptions are copied into new
                // collections, so adding or removing entries there leaves _config untouched. The
                // option values themselves are still shared.
                var preview = new ToolFlowConfig
                {
                    Title = "StagePro Live Simulator",
                    InputBindingKey = "topic",
                    GenerateStepLabel = string.Empty,
                    EngineScenarioId = "stagepro-live",
                    Steps = new List<ToolFlowStepKind>(_config.Steps),
                    GenerateOptions = new Dictionary<string, object>(_config.GenerateOptions),
                };
                // The page title uses the chip label, e.g. role "Panel" gives "StagePro ·
                // Multi-Member Board".
                Navigation.NavigateToolFlow(preview, $"StagePro · {DisplayRole(_stageProRole)}", ctx);
            };

            setupCol.Children.Add(start);

            var setupCard = StudioChrome.WhiteCard(setupCol, new Thickness(28));
            var recentCard = StudioChrome.RaisedCard(BuildStageProRecentColumn(inner), new Thickness(24));

            // Wide layout splits the width 1.55 : 1 after the 24 px gap. For example, 1000 px
            // leaves 976, which gives about 593 px for setup and 383 px for recent performances.
            if (wide)
            {
                var layout = new Grid
                {
                    ColumnSpacing = 24,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.55, GridUnitType.Star) });
                layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(setupCard, 0);
                Grid.SetColumn(recentCard, 1);
                layout.Children.Add(setupCard);
                layout.Children.Add(recentCard);
                StepHost.Children.Add(layout);
            }
            else
            {
                // Narrow layout puts the recent performances card below the setup card.
                var stacked = new StackPanel { Spacing = 20 };
                stacked.Children.Add(setupCard);
                stacked.Children.Add(recentCard);
                StepHost.Children.Add(stacked);
            }
        }

        /// <summary>The role chip's label for a role id; other roles show as stored.</summary>
        private static string DisplayRole(string role) => role switch
        {
            "Examiner" => "Tough Examiner",
            "Panel" => "Multi-Member Board",
            _ => role,
        };

        /// <summary>
        /// The live session the start button opens: the avatar talk page for the first talk model
        /// this tool offers, and the start payload with topic, scenario, panel role and duration
        /// (the same fields LaunchSessionAsync sends for StagePro).
        /// </summary>
        private (ToolUnityNav Talk, Dictionary<string, string> Payload) BuildStageProContext()
        {
            // Indexing [0] requires ModelsFor to return at least one model; an empty result throws
            // here when Start is clicked.
            var model = ToolFlows.ModelsFor(_config.ModelFilter)[0];
            // A null topic becomes an empty string, so both the talk route and the payload carry a
            // non-null value.
            var topic = _topic ?? "";
            // If the normalizers return null, UnityMode falls back to "actraa" and Model falls
            // back to the raw model id.
            var talk = new ToolUnityNav
            {
                ToolRouteId = _config.Id,
                UnityMode = TalkModeHelper.NormalizeUnityMode(model.UnityMode) ?? "actraa",
                Model = TalkModeHelper.NormalizeTalkModel(model.Id) ?? model.Id,
                Topic = topic,
            };
            // The payload sends the raw model.Id, while talk.Model holds the normalized id.
            // selected_steps is always sent empty.
            var payload = new Dictionary<string, string>
            {
                ["topic"] = topic,
                ["model"] = model.Id,
                ["selected_steps"] = "",
                ["bridge_language"] = _bridgeLanguage,
                ["language"] = _language,
                ["scenario"] = _stageProScenario,
                ["ai_role"] = _stageProRole,
                ["duration"] = _stageProDuration,
            };
            return (talk, payload);
        }

        /// <summary>
        /// Bold section heading whose 15 px size is scaled by the content width like the other
        /// controls.
        /// </summary>
        private static TextBlock SectionLabel(string text, double contentWidth) =>
            new()
            {
                Text = text,
                FontSize = PageLayoutMetrics.Scale(15, contentWidth),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(StudioChrome.Ink),
                Margin = new Thickness(0, 2, 0, 0),
            };

        /// <summary>
        /// The default of 1200 matches the fallback width used when the page has not been measured.
        /// </summary>
        private UIElement BuildStageProScenarioTiles(double contentWidth = 1200)
        {
            var items = new List<UIElement>();
            var density = PageLayoutMetrics.UiDensity(contentWidth);
            // Multiplies each base size by the width-derived density. For example, a density of
            // 0.9 turns the 56 px chip into 50.4 px.
            double ui(double value) => value * density;
            foreach (var (id, label, glyph, hex) in StageProScenarios)
            {
                // The comparison ignores case, so a stored "viva" still highlights the "Viva"
                // tile.
                var selected = string.Equals(_stageProScenario, id, StringComparison.OrdinalIgnoreCase);
                var accent = ParseStageProAccent(hex);
                // Alpha 36 of 255 gives a faint tint of the accent. Unselected chips use it behind
                // an accent-colored glyph; the selected chip uses the solid accent behind a white
                // glyph.
                var iconBg = Windows.UI.Color.FromArgb(36, accent.R, accent.G, accent.B);

                var iconChip = new Border
                {
                    Width = ui(56),
                    Height = ui(56),
                    CornerRadius = new CornerRadius(ui(14)),
                    Background = new SolidColorBrush(selected ? accent : iconBg),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new FontIcon
                    {
                        Glyph = glyph,
                        FontFamily = AppIconFont.Family,
                        FontSize = ui(24),
                        Foreground = new SolidColorBrush(selected ? Colors.White : accent),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };

                var tile = new StackPanel
                {
                    Spacing = ui(8),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Children =
                    {
                        iconChip,
                        new TextBlock
                        {
                            Text = label,
                            FontSize = ui(13),
                            FontWeight = FontWeights.SemiBold,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            Foreground = new SolidColorBrush(StudioChrome.Ink),
                        }
                    }
                };
                var btn = new Button
                {
                    Content = tile,
                    Tag = id,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(ui(12), ui(16), ui(12), ui(14)),
                    MinHeight = ui(118),
                    CornerRadius = new CornerRadius(14),
                    Background = new SolidColorBrush(selected ? StudioChrome.StageRedSoft : Colors.White),
                    BorderBrush = new SolidColorBrush(selected ? accent : StudioChrome.CardBorder),
                    BorderThickness = new Thickness(selected ? 2.5 : 1),
                };
                // Picking a scenario runs the role through CoerceStageProRole again against the
                // new scenario before the redraw. Tile highlights and role chips are then rebuilt
                // from the updated fields.
                btn.Click += (_, _) =>
                {
                    _stageProScenario = id;
                    _stageProRole = CoerceStageProRole(id, _stageProRole);
                    RenderStep();
                };
                items.Add(btn);
            }

            return PageLayoutHost.BuildItemGrid(items, 2);
        }

        /// <summary>
        /// TrimStart removes every leading '#', and exactly six characters must remain. For
        /// example, "#3366CC" yields R 51, G 102, B 204. Other lengths such as "#FFF" return
        /// StageRed. Six characters that are not hex make Convert.ToByte throw a FormatException,
        /// and a null string throws before trimming.
        /// </summary>
        private static Windows.UI.Color ParseStageProAccent(string hex)
        {
            hex = hex.TrimStart('#');
            if (hex.Length != 6)
            {
                return StudioChrome.StageRed;
            }

            return Windows.UI.Color.FromArgb(
                255,
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }

        /// <summary>
        /// Trending topics are only a shortcut into the topic box; the row does not read or compare
        /// the current topic.
        /// </summary>
        private UIElement BuildStageProTrending(TextBox topicBox, double contentWidth = 1200)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            row.Children.Add(new TextBlock
            {
                Text = "Trending:",
                FontSize = PageLayoutMetrics.Scale(12, contentWidth),
                Foreground = new SolidColorBrush(StudioChrome.Muted),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
            });

            // Each chip closes over its own topic string. _topic is set before the box text
            // because assigning identical text raises no TextChanged, so the field must already
            // hold the topic. When the text does change, the box handlers re-trim it and refresh
            // the start button.
            foreach (var topic in StageProTrending)
            {
                var chip = new Button
                {
                    Content = topic,
                    Padding = new Thickness(12, 6, 12, 6),
                    MinHeight = PageLayoutMetrics.Scale(30, contentWidth),
                    CornerRadius = new CornerRadius(16),
                    FontSize = PageLayoutMetrics.Scale(12, contentWidth),
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 243, 244, 246)),
                    BorderThickness = new Thickness(0),
                    Foreground = new SolidColorBrush(StudioChrome.Ink),
                };
                chip.Click += (_, _) =>
                {
                    _topic = topic;
                    topicBox.Text = topic;
                };
                row.Children.Add(chip);
            }

            return row;
        }

        /// <summary>
        /// The chip ids are what gets stored in _stageProRole and sent as ai_role; the labels are
        /// only shown.
        /// </summary>
        private UIElement BuildStageProRoleChips(double contentWidth = 1200)
        {
            (string Id, string Label)[] roles =
            {
                ("Examiner", "Tough Examiner"),
                ("Panel", "Multi-Member Board"),
                ("Audience", "Audience"),
            };

            // The check ignores case, so any scenario id containing "gd" triggers it. The first
            // chip then stores "GD moderator" but still reads "Tough Examiner". DisplayRole has no
            // entry for that id, so the start title shows "GD moderator" as it is.
            if (_stageProScenario.Contains("GD", StringComparison.OrdinalIgnoreCase))
            {
                roles[0] = ("GD moderator", "Tough Examiner");
            }

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
            };
            foreach (var (id, label) in roles)
            {
                // A chip is highlighted when the stored role equals its id, ignoring case. If the
                // stored role matches none of the three ids, no chip is highlighted.
                var selected = string.Equals(_stageProRole, id, StringComparison.OrdinalIgnoreCase);
                var btn = new Button
                {
                    Content = label,
                    Padding = new Thickness(16, 10, 16, 10),
                    CornerRadius = new CornerRadius(20),
                    FontSize = PageLayoutMetrics.Scale(13, contentWidth),
                    FontWeight = FontWeights.SemiBold,
                    Background = new SolidColorBrush(selected ? StudioChrome.StageRedSoft : Colors.White),
                    Foreground = new SolidColorBrush(selected ? StudioChrome.StageRedDeep : StudioChrome.Ink),
                    BorderBrush = new SolidColorBrush(selected ? StudioChrome.StageRed : StudioChrome.CardBorder),
                    BorderThickness = new Thickness(selected ? 2 : 1.5),
                };
                // Unlike a scenario click, a role click stores the id without coercion and then
                // rebuilds the step.
                btn.Click += (_, _) =>
                {
                    _stageProRole = id;
                    RenderStep();
                };
                row.Children.Add(btn);
            }

            return row;
        }

        private StackPanel BuildStageProRecentColumn(double contentWidth = 1200)
        {
            var col = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Stretch };
            col.Children.Add(new TextBlock
            {
                Text = "Recent Performances",
                FontSize = PageLayoutMetrics.Scale(17, contentWidth),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(StudioChrome.Ink),
            });

            // Shows at most six sessions, in the order Load returns them.
            var recent = StageProSessionsStore.Load().Take(6).ToList();
            // With no stored sessions, only a hint is shown and the method returns early, so no
            // cards are built.
            if (recent.Count == 0)
            {
                col.Children.Add(new TextBlock
                {
                    Text = "No rehearsals yet. Start a live simulation to see confidence and pace here.",
                    FontSize = PageLayoutMetrics.Scale(13, contentWidth),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(StudioChrome.Muted),
                });
                return col;
            }

            foreach (var entry in recent)
            {
                // Each remaining entry becomes one card, stacked in the same order.
                col.Children.Add(BuildStageProRecentCard(entry));
            }

            return col;
        }
    }
}
