/*
 * Lets the user request AI-generated logic puzzles by category and difficulty, type an answer, and
 * have the API grade it. The whole UI is built in code. Clicks and async work change state fields
 * and then call ScheduleRender, which collapses bursts of requests into one RenderCore pass on the
 * dispatcher. Each pass saves the typed answer and rebuilds the header, options and workspace.
 * Puzzle loads pair a cancellation token source with a generation counter, so a cancelled or
 * superseded load never writes its result. CancelLoads bumps that counter on unload, navigation
 * away and Back. Grading replaces the current puzzle with the graded copy and records a streak
 * entry when the answer is correct.
 */
using Microsoft.UI.Xaml.Media;
using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class LogicBoosterPage : Page
{
    private readonly MainWindow _shell;
    /// <summary>
    /// Used here only to create the answer TextBox on each render.
    /// </summary>
    private readonly ToolStepUi _ui = new("Logic Booster", "\uE82F", "#FFE58D");
    /// <summary>
    /// Null until a load succeeds. IsCorrect is null while ungraded, then true or false after a
    /// grade reply replaces this object with the graded copy.
    /// </summary>
    private LogicPuzzleData? _currentPuzzle;
    /// <summary>
    /// While set, the workspace shows a spinner instead of the puzzle, and both action buttons are
    /// disabled.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set for the duration of a grade request; it disables both buttons and makes the check button
    /// read "Checking…".
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Points at the input in the tree currently shown, or null when no input is rendered. Every
    /// rebuild discards the old box, so CaptureDraftAnswer must read it first.
    /// </summary>
    private TextBox? _answerBox;
    /// <summary>
    /// Compared case-insensitively with the tile ids in BuildOptionsPanel, and sent in the topic
    /// parameter and the puzzle keyword.
    /// </summary>
    private string _category = "Mixed";
    private string _difficulty = "Easy";
    /// <summary>
    /// Reset for each new puzzle; once true, the hint text replaces the Hint button.
    /// </summary>
    private bool _hintRevealed;
    /// <summary>
    /// Keeps typed text across rebuilds, because each render creates a fresh TextBox seeded from
    /// this value.
    /// </summary>
    private string _draftAnswer = "";
    /// <summary>
    /// Switches the check button label to "Retry verification". It is cleared by a successful grade
    /// or a new puzzle.
    /// </summary>
    private bool _gradeFailed;
    /// <summary>
    /// Last layout decision. It is nullable so that Loaded can forget it and the next SizeChanged
    /// always schedules a render.
    /// </summary>
    private bool? _lastTwoColumn;
    /// <summary>
    /// Blocks a nested Render while one is already running.
    /// </summary>
    private bool _renderBusy;
    /// <summary>
    /// Incremented by every ScheduleRender; a queued callback renders only if its captured value is
    /// still current.
    /// </summary>
    private int _renderVersion;
    /// <summary>
    /// Owned by the load in progress; CancelLoads cancels it, disposes it and clears it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _loadCts;
    /// <summary>
    /// Each load captures this value. Any mismatch after an await means the load was superseded or
    /// cancelled, so it must not touch page state.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Holds the single auto-dismiss timer for the latest notice.
    /// </summary>
    private Microsoft.UI.Xaml.DispatcherTimer? _noticeTimer;

    public LogicBoosterPage()
    {
        InitializeComponent();
        // If the main window is of another type, the cast throws during construction.
        _shell = (MainWindow)App.MainWindowInstance!;
        // The header's back action goes through Back_Click, so it also cancels loads and stops
        // speech before going home.
        BrandHeader.Apply("Logic Booster", false, () => Back_Click(this, new RoutedEventArgs()));
        PageHost.SizeChanged += (_, _) =>
        {
            // Falls back to a width of 1100 before the host has been measured (ActualWidth is 0).
            ContentPanel.MaxWidth = PageLayoutMetrics.PageMaxWidth(PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1100, PageLayoutMetrics.PageWidthRole.Studio);
            var two = PageLayoutHost.UseTwoColumns(ContentWidth);
            // Only a change between one and two columns rebuilds the page. For example, resizing
            // from 1200 to 1300 while staying two-column just adjusts MaxWidth.
            if (_lastTwoColumn == two)
            {
                return;
            }

            _lastTwoColumn = two;
            ScheduleRender();
        };
        Loaded += (_, _) =>
        {
            // Forces the layout comparison to miss once, so the page is redrawn on every load,
            // including after returning to it.
            _lastTwoColumn = null;
            SafeStopBackgroundSpeech();
            ScheduleRender();
        };
        // Drops any in-flight puzzle request so its continuation does not update a page that is no
        // longer shown.
        Unloaded += (_, _) => CancelLoads();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        SafeStopBackgroundSpeech();
    }

    protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
    {
        // Cancels before calling base, so a pending load cannot render while the navigation is in
        // progress.
        CancelLoads();
        SafeStopBackgroundSpeech();
        base.OnNavigatingFrom(e);
    }

    /// <summary>
    /// Each service call sits in its own try block, so a throw from one does not skip the others.
    /// All exceptions are swallowed. Dictation.StopAsync is started without being awaited, so this
    /// method returns before dictation has stopped.
    /// </summary>
    private static void SafeStopBackgroundSpeech()
    {
        try
        {
            AppServices.Chat.CancelPendingReplies();
        }
        catch
        {
        }

        try
        {
            AppServices.Speech.StopAssistantPlaybackQuiet();
        }
        catch
        {
        }

        try
        {
            AppServices.Speech.Dictation.StopAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Invalidates the current load: cancelling makes awaited requests throw
    /// OperationCanceledException, and bumping the generation makes any continuation skip its
    /// writes. _loading is cleared so the next render shows no spinner. This method does not render
    /// by itself; callers either render afterwards or are leaving the page.
    /// </summary>
    private void CancelLoads()
    {
        try
        {
            _loadCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _loadCts?.Dispose();
        }
        catch
        {
        }

        // Clearing the reference prevents a second call from cancelling or disposing the same
        // source again.
        _loadCts = null;
        _loadGeneration++;
        _loading = false;
    }

    /// <summary>
    /// Uses the same 1100 fallback as the SizeChanged handler, so both measure the same width
    /// before layout.
    /// </summary>
    private double ContentWidth => PageLayoutMetrics.ContentWidth(PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1100);

    /// <summary>
    /// Coalesces render requests. For example, three calls in a row produce versions 5, 6 and 7.
    /// The callbacks for 5 and 6 then see 7 as current and return, so only one render runs. The
    /// Boolean that TryEnqueue returns is ignored.
    /// </summary>
    private void ScheduleRender()
    {
        var version = ++_renderVersion;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (version != _renderVersion)
            {
                return;
            }

            Render();
        });
    }

    /// <summary>
    /// Keeps a rendering failure from escaping into a dispatcher callback. The error is reported as
    /// a notice, and the finally block always releases the busy flag.
    /// </summary>
    private void Render()
    {
        if (_renderBusy)
        {
            return;
        }

        _renderBusy = true;
        try
        {
            RenderCore();
        }
        catch (Exception ex)
        {
            try
            {
                // RenderCore clears the panel only after every part has been built, so an earlier
                // successful render usually stays visible. The fallback text appears only when
                // nothing is on screen.
                if (ContentPanel.Children.Count == 0)
                {
                    ContentPanel.Children.Add(new TextBlock
                    {
                        Text = "Could not draw this puzzle screen. Tap New puzzle or go Home and try again.",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.SecondaryText),
                        Margin = new Thickness(8),
                    });
                }
            }
            catch
            {
            }

            try
            {
                UiNotice.ShowError(this, ApiErrorMessages.FromException(ex));
            }
            catch
            {
            }
        }
        finally
        {
            _renderBusy = false;
        }
    }

    /// <summary>
    /// Order matters: the draft is saved first, because the builders below replace _answerBox. All
    /// panels are then built before ContentPanel is cleared, so an exception while building leaves
    /// the previous content in place.
    /// </summary>
    private void RenderCore()
    {
        CaptureDraftAnswer();
        PageHost.Background = StudioChrome.PageBackground();
        var pageWidth = ContentWidth;
        var twoCol = PageLayoutHost.UseTwoColumns(pageWidth);
        // Keeping this in step with the actual layout stops the next SizeChanged from scheduling a
        // redundant render.
        _lastTwoColumn = twoCol;

        var header = new Microsoft.UI.Xaml.Controls.Grid
        {
            ColumnSpacing = 12,
            Margin = new Thickness(0, 0, 0, 4),
        };
        header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        {
            Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star),
        });
        header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        // The title fills the star column, and the stats row is placed in the auto-width column 1.
        header.Children.Add(StudioChrome.Title("Logic Booster — Daily Cognitive & Reasoning Puzzles", 22, pageWidth));

        var statsRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top };
        // Both pills read the static streak store on each render, so new counts appear on the next
        // rebuild after RecordAttempt.
        statsRow.Children.Add(StudioChrome.StatPill("\uE81B", $"{LogicBoosterStreakStore.CurrentStreak} Day Streak", Windows.UI.Color.FromArgb(255, 255, 237, 213)));
        statsRow.Children.Add(StudioChrome.StatPill("\uE734", $"{LogicBoosterStreakStore.TotalSolved} solved", Windows.UI.Color.FromArgb(255, 254, 243, 199)));
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(statsRow, 1);
        header.Children.Add(statsRow);

        var optionsPanel = BuildOptionsPanel();
        var workspacePanel = BuildWorkspacePanel();

        // The workspace column gets the larger share (1.35 to 0.65) in two-column mode; otherwise
        // the quests card stacks below it.
        Microsoft.UI.Xaml.UIElement body = !twoCol
            ? PageLayoutHost.VerticalStack(workspacePanel, BuildQuestsPanel())
            : PageLayoutHost.BuildTwoColumn(workspacePanel, BuildQuestsPanel(), 1.35, 0.65);

        ContentPanel.Children.Clear();
        ContentPanel.Children.Add(header);
        ContentPanel.Children.Add(optionsPanel);
        ContentPanel.Children.Add(body);
    }

    /// <summary>
    /// Builds a row of difficulty pills and a grid of category tiles. Each click changes only the
    /// matching field and rerenders, and the rerender moves the highlight.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Border BuildOptionsPanel()
    {
        var stack = new StackPanel { Spacing = 12 };

        var diffRow = new Microsoft.UI.Xaml.Controls.Grid();
        diffRow.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        diffRow.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        diffRow.Children.Add(new TextBlock
        {
            Text = "Category",
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(StudioChrome.Ink),
        });
        var diffPills = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        // C# foreach gives each iteration its own variable, so every pill's click handler captures
        // its own difficulty value.
        foreach (var diff in LogicBoosterPresets.Difficulties)
        {
            var active = string.Equals(_difficulty, diff, StringComparison.OrdinalIgnoreCase);
            var pill = new Button
            {
                Content = diff,
                Padding = new Thickness(14, 6, 14, 6),
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(active
                    ? Microsoft.UI.Colors.White
                    : Windows.UI.Color.FromArgb(255, 241, 245, 249)),
                BorderBrush = new SolidColorBrush(active ? StudioChrome.AccentBlue : StudioChrome.CardBorder),
                BorderThickness = new Thickness(active ? 2 : 1),
                Foreground = new SolidColorBrush(StudioChrome.Ink),
            };
            pill.Click += (_, _) =>
            {
                // Clicking the pill that is already active does nothing, which avoids a pointless
                // rebuild.
                if (string.Equals(_difficulty, diff, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _difficulty = diff;
                ScheduleRender();
            };
            diffPills.Children.Add(pill);
        }

        Microsoft.UI.Xaml.Controls.Grid.SetColumn(diffPills, 1);
        diffRow.Children.Add(diffPills);
        stack.Children.Add(diffRow);

        // Each tuple holds: the id stored in _category and sent to the API, the tile title, an
        // icon glyph and an accent color for ParseHex.
        var categories = new[]
        {
            ("Patterns", "Patterns", "\uE80F", "#F97316"),
            ("Deduction", "Logical Deduction", "\uEA80", "#3B82F6"),
            ("Numbers", "Number Sequences", "\uE8EF", "#22C55E"),
            ("Words", "Word Riddles", "\uE8D2", "#A855F7"),
            ("Mixed", "Mixed Challenge", "\uE9D2", "#EAB308"),
        };
        var catTiles = new List<Microsoft.UI.Xaml.UIElement>();
        foreach (var (id, title, icon, hex) in categories)
        {
            catTiles.Add(StudioChrome.SelectTile(icon, title, "", string.Equals(_category, id, StringComparison.OrdinalIgnoreCase),
                ParseHex(hex), (_, _) =>
                {
                    if (string.Equals(_category, id, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    _category = id;
                    ScheduleRender();
                }, ContentWidth));
        }

        // Lays the five category tiles out with 5 passed as the per-row count.
        stack.Children.Add(PageLayoutHost.BuildItemGrid(catTiles, 5));

        return WrapCard(stack);
    }

    /// <summary>
    /// Progress here is all-or-nothing: any streak above 0 draws the ring at 100, otherwise 0. The
    /// goal count is clamped to 1, so 7 solved puzzles still read "1 of 1 daily goals".
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Border BuildQuestsPanel()
    {
        var panel = new StackPanel { Spacing = 12, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center };
        var progress = LogicBoosterStreakStore.CurrentStreak > 0 ? 1 : 0;
        panel.Children.Add(StudioChrome.PercentRing(progress * 100, "Progress"));
        panel.Children.Add(new TextBlock
        {
            Text = "Daily goals",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(StudioChrome.Ink),
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"{Math.Min(1, LogicBoosterStreakStore.TotalSolved)} of 1 daily goals",
            FontSize = 12,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(StudioChrome.Muted),
        });
        return WrapCard(panel);
    }

    /// <summary>
    /// Expects exactly six hex digits after any leading '#' characters, with alpha fixed at 255.
    /// For example, "#3B82F6" becomes R 0x3B = 59, G 0x82 = 130 and B 0xF6 = 246. Fewer digits make
    /// Substring throw, and non-hex characters make Convert throw.
    /// </summary>
    private static Windows.UI.Color ParseHex(string hex)
    {
        hex = hex.TrimStart('#');
        return Windows.UI.Color.FromArgb(255,
            Convert.ToByte(hex.Substring(0, 2), 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16));
    }

    /// <summary>
    /// Renders one of three states: loading, a puzzle, or an empty prompt. Every branch assigns
    /// _answerBox, so a reference to a box from the discarded tree never survives a rebuild.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Border BuildWorkspacePanel()
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(new TextBlock
        {
            Text = "Puzzle",
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.PrimaryText),
        });

        if (_loading)
        {
            var loadingRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10 };
            loadingRow.Children.Add(new ProgressRing { Width = 22, Height = 22, IsActive = true });
            loadingRow.Children.Add(new TextBlock
            {
                Text = "Creating an AI puzzle…",
                FontSize = 14,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.SecondaryText),
            });
            stack.Children.Add(loadingRow);
            // No input exists while loading; nulling the reference stops CaptureDraftAnswer from
            // reading a box that is no longer shown.
            _answerBox = null;
            stack.Children.Add(BuildActionRow());

            return WrapCard(stack);
        }

        var puzzle = _currentPuzzle;
        // Requires a non-null puzzle with a non-empty Puzzle string. FromLandingStylePuzzle sets
        // Puzzle to "" when no playable text was found.
        if (puzzle is { Puzzle.Length: > 0 })
        {
            stack.Children.Add(new TextBlock
            {
                Text = puzzle.Puzzle,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 15,
                LineHeight = 22,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.PrimaryText),
            });

            // The hint is offered only before grading; once a verdict exists, the result card
            // takes its place.
            if (!string.IsNullOrWhiteSpace(puzzle.Hint) && puzzle.IsCorrect is null)
            {
                if (_hintRevealed)
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = "Hint: " + puzzle.Hint,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 13,
                        Opacity = 0.92,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.SecondaryText),
                    });
                }
                else
                {
                    var hintBtn = new Button
                    {
                        Content = "Hint",
                        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
                        Padding = new Thickness(12, 6, 12, 6),
                    };
                    hintBtn.Click += (_, _) =>
                    {
                        _hintRevealed = true;
                        ScheduleRender();
                    };
                    stack.Children.Add(hintBtn);
                }
            }

            // Binds the verdict only when IsCorrect has a value. A green card marks a correct
            // answer and a red card a wrong one.
            if (puzzle.IsCorrect is { } verdict)
            {
                var result = new Microsoft.UI.Xaml.Controls.Border
                {
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(verdict
                        ? Windows.UI.Color.FromArgb(255, 240, 253, 244)
                        : Windows.UI.Color.FromArgb(255, 254, 242, 242)),
                    BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(verdict
                        ? Windows.UI.Color.FromArgb(255, 134, 239, 172)
                        : Windows.UI.Color.FromArgb(255, 252, 165, 165)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14),
                };
                var resultStack = new StackPanel { Spacing = 6 };
                resultStack.Children.Add(new TextBlock
                {
                    Text = verdict ? "Correct!" : "Not quite",
                    FontSize = 16,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(verdict
                        ? Windows.UI.Color.FromArgb(255, 22, 163, 74)
                        : Windows.UI.Color.FromArgb(255, 220, 38, 38)),
                });

                // When the grade reply carries no answer and the verdict is wrong, the card
                // prompts the user to edit and retry instead.
                var answerLine = puzzle.Answer?.Trim();
                if (!string.IsNullOrWhiteSpace(answerLine))
                {
                    resultStack.Children.Add(new TextBlock
                    {
                        Text = verdict ? "Answer: " + answerLine : "Correct answer: " + answerLine,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 14,
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.PrimaryText),
                    });
                }
                else if (!verdict)
                {
                    resultStack.Children.Add(new TextBlock
                    {
                        Text = "Edit your answer below and check again, or load a new puzzle.",
                        FontSize = 13,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.SecondaryText),
                        TextWrapping = TextWrapping.Wrap,
                    });
                }

                if (!string.IsNullOrWhiteSpace(puzzle.Explanation))
                {
                    resultStack.Children.Add(new TextBlock
                    {
                        Text = puzzle.Explanation,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 13,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.SecondaryText),
                    });
                }

                result.Child = resultStack;
                stack.Children.Add(result);
            }

            // The input stays visible while the puzzle is ungraded or answered wrongly, so the
            // user can retry. It is removed after a correct answer.
            if (puzzle.IsCorrect is not true)
            {
                _answerBox = _ui.CreateInput("Your answer");
                _answerBox.Text = _draftAnswer;
                // Keeps _draftAnswer current as the user types, in addition to the capture done
                // before each render.
                _answerBox.TextChanged += (_, _) => _draftAnswer = _answerBox.Text;
                FormFieldChrome.ApplyLight(_answerBox);
                stack.Children.Add(_answerBox);
            }
            else
            {
                _answerBox = null;
            }

            stack.Children.Add(new AiDisclaimerTag());
        }
        else
        {
            _answerBox = null;
            stack.Children.Add(new TextBlock
            {
                Text = "Pick a category and difficulty, then tap New puzzle to begin.",
                FontSize = 14,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.SecondaryText),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 8),
            });
        }

        stack.Children.Add(BuildActionRow());

        return WrapCard(stack);
    }

    /// <summary>
    /// Two equal star columns hold New puzzle and Check. Both buttons are disabled and dimmed to
    /// 0.55 opacity while a load or a check is running.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Grid BuildActionRow()
    {
        var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });

        var busy = _loading || _checking;
        var newBtn = new Button
        {
            Content = "New puzzle",
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolCtaButton"],
            Background = busy
                ? (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["ToolBtnDisabledFillBrush"]
                : ToolTheme.CtaBrush("Logic Booster"),
            IsEnabled = !busy,
            Opacity = busy ? 0.55 : 1,
        };
        // The returned Task is discarded, so LoadNewPuzzleAsync reports its request failures
        // through notices.
        newBtn.Click += (_, _) => LoadNewPuzzleAsync();
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(newBtn, 0);
        row.Children.Add(newBtn);

        // Checking needs an idle page, a puzzle with text, and a verdict that is not already
        // correct; a wrong verdict still allows a retry.
        var canCheck = !busy && _currentPuzzle is { Puzzle.Length: > 0 } && _currentPuzzle.IsCorrect != true;
        var checkBtn = new Button
        {
            Content = _checking ? "Checking…" : _gradeFailed ? "Retry verification" : _currentPuzzle?.IsCorrect == false ? "Try again" : "Check answer",
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["ToolCtaButton"],
            Background = canCheck
                ? ToolTheme.CtaBrush("Logic Booster")
                : (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["ToolBtnDisabledFillBrush"],
            IsEnabled = canCheck,
            Opacity = canCheck ? 1 : 0.55,
        };
        checkBtn.Click += (_, _) => CheckAnswerAsync();
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(checkBtn, 1);
        row.Children.Add(checkBtn);

        return row;
    }

    private static Microsoft.UI.Xaml.Controls.Border WrapCard(Microsoft.UI.Xaml.UIElement child)
    {
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(20),
            Child = child,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 12),
        };
    }

    /// <summary>
    /// Text is coalesced to "" so the draft is never null.
    /// </summary>
    private void CaptureDraftAnswer()
    {
        if (_answerBox is not null)
        {
            _draftAnswer = _answerBox.Text ?? "";
        }
    }

    /// <summary>
    /// Resets all puzzle state, then starts a tracked load. The spinner is rendered before any
    /// network work. Each await is followed by a generation check, so a newer load or CancelLoads
    /// wins. Only the load that is still current clears _loading and rerenders, in its finally
    /// block.
    /// </summary>
    private async Task LoadNewPuzzleAsync()
    {
        CancelLoads();
        SafeStopBackgroundSpeech();
        _draftAnswer = "";
        _answerBox = null;
        _currentPuzzle = null;
        _hintRevealed = false;
        _gradeFailed = false;

        var cts = new System.Threading.CancellationTokenSource();
        _loadCts = cts;
        // Captured right after CancelLoads has bumped the counter; any later bump marks this load
        // as stale.
        var generation = ++_loadGeneration;

        _loading = true;
        ScheduleRender();
        // Yields back to the dispatcher so the queued spinner render can run before the
        // connectivity check and the request.
        await Task.Yield();

        if (generation != _loadGeneration)
        {
            return;
        }

        // When offline, no request is made; the spinner is cleared here, because the finally block
        // below is never reached.
        if (!NetworkUtils.IsConnected())
        {
            _loading = false;
            ShowNotice("No internet connection. Please turn on Wi‑Fi or mobile data, then try again.");
            ScheduleRender();
            return;
        }

        try
        {
            var fromChat = await FetchChatPuzzleAsync(cts.Token);
            if (generation != _loadGeneration)
            {
                return;
            }

            // A null or blank result leaves _currentPuzzle null, so the empty prompt returns once
            // the finally block rerenders.
            if (fromChat is null || string.IsNullOrWhiteSpace(fromChat.Puzzle))
            {
                ShowNotice("Could not create an AI puzzle. Tap New puzzle to try again.");
                return;
            }

            _currentPuzzle = fromChat;
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (generation != _loadGeneration)
            {
                return;
            }

            ShowNotice("Could not create an AI puzzle. Tap New puzzle to try again.");
        }
        finally
        {
            // A superseded load leaves _loading alone, because the newer load owns it.
            if (generation == _loadGeneration)
            {
                _loading = false;
                ScheduleRender();
            }
        }
    }

    /// <summary>
    /// Grades the typed answer against the current puzzle. A verdict replaces _currentPuzzle; a
    /// failure keeps the prior puzzle and sets _gradeFailed. Unlike loads, this request carries no
    /// generation check and no cancellation token.
    /// </summary>
    private async Task CheckAnswerAsync()
    {
        CaptureDraftAnswer();
        var answer = _draftAnswer.Trim();
        var prior = _currentPuzzle;
        // Nothing is sent when there is no puzzle or the puzzle is already solved.
        if (prior is not { Puzzle.Length: > 0 } || prior.IsCorrect == true)
        {
            ShowNotice("Tap New puzzle first, then enter your answer.");
            return;
        }

        // Returns a message for an answer that fails validation, or null when the answer can be
        // sent.
        var invalid = LogicPuzzleDisplay.InvalidAnswerUserMessage(answer);
        if (invalid is not null)
        {
            ShowNotice(invalid);
            return;
        }

        SafeStopBackgroundSpeech();
        _checking = true;
        ScheduleRender();

        try
        {
            // The trimmed answer travels both in the keyword and in user_answer, together with the
            // puzzle text and mode "grade".
            var reply = await AppServices.Api.PostAsync(new ApiRequest
            {
                Keyword = "/judge " + answer,
                Tool = "Logic Booster",
                Params = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["stage"] = "SESSION",
                    ["topic"] = $"{_category} · {_difficulty}",
                    ["puzzle_text"] = prior.Puzzle,
                    ["user_answer"] = answer,
                    ["puzzle_mode"] = "grade",
                },
            });

            var raw = reply.ResponseText ?? "";
            // A reply counts as failed only when it has an error and no text. A reply with both is
            // still parsed.
            if (!string.IsNullOrWhiteSpace(reply.Error) && string.IsNullOrWhiteSpace(raw))
            {
                _checking = false;
                _gradeFailed = true;
                ShowNotice("Couldn't check your answer. Tap Retry verification to try again.");
                ScheduleRender();
                return;
            }

            var parsed = LogicPuzzleParser.Parse(raw);
            // The graded copy returned here becomes the current puzzle, and its IsCorrect drives
            // the result card and the buttons.
            var verdict = LogicPuzzleDisplay.ApplyGradeResult(parsed, raw, prior, answer);
            _gradeFailed = false;
            _currentPuzzle = verdict;
            if (verdict.IsCorrect == true)
            {
                try
                {
                    // Only correct answers are recorded. A failure in the streak store is ignored,
                    // so the verdict still shows.
                    LogicBoosterStreakStore.RecordAttempt(true);
                }
                catch
                {
                }

                // Clears the draft so a later puzzle starts with an empty box.
                _draftAnswer = "";
            }
        }
        catch
        {
            // The prior puzzle stays in place, so Retry verification resends the same answer.
            _gradeFailed = true;
            ShowNotice("Couldn't verify your answer right now. Tap Retry verification to continue.");
        }

        // Reached after both a success and a caught failure, so the busy state always ends with a
        // rerender.
        _checking = false;
        ScheduleRender();
    }

    /// <summary>
    /// Makes up to two requests. A reply is accepted only if its extracted puzzle is at least 24
    /// characters long after trimming and IsPlayablePuzzle accepts it. For example, a 20-character
    /// result triggers the second request with the longer keyword; if that also fails, null is
    /// returned. The token lets CancelLoads abort either request.
    /// </summary>
    private async Task<LogicPuzzleData?> FetchChatPuzzleAsync(System.Threading.CancellationToken ct)
    {
        // Static local function that receives the page explicitly and reads the current category
        // and difficulty when the request is built. An error reply with no text becomes "", which
        // then fails the length check.
        static async Task<string> TryKeywordAsync(LogicBoosterPage page, string keyword, System.Threading.CancellationToken token)
        {
            var reply = await AppServices.Api.PostAsync(new ApiRequest
            {
                Keyword = keyword,
                Tool = "Logic Booster",
                Params = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["stage"] = "SESSION",
                    ["topic"] = $"{page._category} · {page._difficulty}",
                    ["puzzle_mode"] = "new",
                },
            }, token);
            if (!string.IsNullOrWhiteSpace(reply.Error) && string.IsNullOrWhiteSpace(reply.ResponseText))
            {
                return "";
            }

            return reply.ResponseText ?? "";
        }

        var raw = await TryKeywordAsync(this, "/puzzle " + _difficulty + " " + _category, ct);
        var data = FromLandingStylePuzzle(raw);
        if (data.Puzzle.Trim().Length >= 24 && LogicPuzzleDisplay.IsPlayablePuzzle(data.Puzzle))
        {
            return data;
        }

        var retry = await TryKeywordAsync(this,
            $"/puzzle {_difficulty} {_category} finished with full clues", ct);
        var data2 = FromLandingStylePuzzle(retry);
        if (data2.Puzzle.Trim().Length >= 24 && LogicPuzzleDisplay.IsPlayablePuzzle(data2.Puzzle))
        {
            return data2;
        }

        return null;
    }

    /// <summary>
    /// Picks the puzzle text in order: the parser's Puzzle field, then ExtractUserPuzzle on the raw
    /// reply, then "" when neither is playable. The hint always comes from the parser output, even
    /// when the text was extracted. The answer, explanation and verdict start out null, marking the
    /// puzzle as ungraded.
    /// </summary>
    internal static LogicPuzzleData FromLandingStylePuzzle(string raw)
    {
        var parsed = LogicPuzzleParser.Parse(raw);
        var text = parsed.Puzzle;
        if (string.IsNullOrWhiteSpace(text) || !LogicPuzzleDisplay.IsPlayablePuzzle(text))
        {
            text = LogicPuzzleDisplay.ExtractUserPuzzle(raw);
        }

        if (string.IsNullOrWhiteSpace(text) || !LogicPuzzleDisplay.IsPlayablePuzzle(text))
        {
            text = "";
        }

        return new LogicPuzzleData
        {
            Puzzle = text,
            Hint = LogicPuzzleDisplay.CleanHint(parsed.Hint),
            IsCorrect = null,
            Answer = null,
            Explanation = null,
        };
    }

    /// <summary>
    /// Stops any previous timer before creating a new one, so only the latest notice is dismissed
    /// automatically, 5 seconds after it is shown.
    /// </summary>
    private void ShowNotice(string message)
    {
        UiNotice.ShowError(this, message);
        _noticeTimer?.Stop();
        _noticeTimer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer?.Stop();
            DismissNotice();
        };
        _noticeTimer.Start();
    }

    /// <summary>
    /// Closes only InfoBar controls named "UiNoticeInfoBar" that are direct children of PageHost.
    /// </summary>
    private void DismissNotice()
    {
        foreach (var child in PageHost.Children)
        {
            if (child is InfoBar bar && bar.Name == "UiNoticeInfoBar")
            {
                bar.IsOpen = false;
            }
        }
    }

    /// <summary>
    /// Cancels loads and stops speech before leaving, as navigation away does, then returns to the
    /// shell's home page.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        CancelLoads();
        SafeStopBackgroundSpeech();
        _shell.GoHome();
    }

}
