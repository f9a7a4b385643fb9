/*
 * Builds the language-learning setup screen in code. The user picks a target language from
 * featured tiles or a wider picker, then a proficiency level and a bridge language, and a study
 * session is created and opened at its syllabus. Render throws away and rebuilds the whole content
 * panel from the page's selection fields, so choices survive layout switches. Size changes only
 * trigger a queued, coalesced re-render when the width crosses the 980 px two-column threshold.
 * The history column lists up to eight saved courses, with progress read from each stored session,
 * and the header shows profile text taken from the signed-in email.
 */
using Microsoft.UI;
using Windows.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI.Core;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class LearnLangHomePage : Page
{
    private readonly MainWindow _shell;
    /// <summary>
    /// Read once per page instance and handed to _ui, which builds the pickers used below.
    /// </summary>
    private readonly ToolFlowConfig _config = ToolFlows.Configs["learn_lang"];
    private readonly ToolStepUi _ui;
    /// <summary>
    /// Starting selections before any user input. _bridgePickerLabel holds the speech-picker label
    /// form (such as "English (US)") while _bridgeLanguage holds the display name derived from it
    /// through DisplayNameForPicker; the two are updated together.
    /// </summary>
    private string _targetLanguage = "Spanish";
    private string _bridgeLanguage = "English";
    private string _bridgePickerLabel = "English (US)";
    private string _level = "Beginner A1";
    /// <summary>
    /// Null means no layout has been recorded yet, so the first size change after construction or
    /// navigation always schedules a render.
    /// </summary>
    private bool? _lastTwoColumn;
    /// <summary>
    /// Both lists are cleared and refilled on every Render, so they only ever reference the buttons
    /// currently on screen; the Style methods walk them to repaint the selection state.
    /// </summary>
    private readonly List<Button> _langTiles = new();
    private readonly List<Button> _levelChips = new();
    /// <summary>
    /// These hosts are created inside Render and stay null until the first render has run.
    /// </summary>
    private ComboBox? _bridgeBox;
    private ComboBox? _moreLangBox;
    private StackPanel? _historyHost;
    /// <summary>
    /// Set for the duration of Render so a nested call made while building does nothing.
    /// </summary>
    private bool _renderBusy;
    /// <summary>
    /// Incremented by every ScheduleRender call; a queued render only runs if its captured value is
    /// still the latest.
    /// </summary>
    private int _renderVersion;

    public LearnLangHomePage()
    {
        InitializeComponent();
        _ui = new ToolStepUi(_config);
        // A direct cast, so it throws if the app's main window instance is not a MainWindow.
        _shell = (MainWindow)App.MainWindowInstance;

        Loaded += (_, _) =>
        {
            // The logo and header text are set on Loaded as well as on navigation, so the header
            // is filled whichever happens first.
            HeaderLogo.Source = new BitmapImage(new Uri("ms-appx:///Assets/Images/ic_obdefen_logo.png"));
            RefreshHeaderChrome();
        };

        PageHost.SizeChanged += (_, _) =>
        {
            // Falls back to 1200 when ActualWidth is still 0 before the first layout pass.
            ContentPanel.MaxWidth = PageLayoutMetrics.PageMaxWidth(
                PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200,
                PageLayoutMetrics.PageWidthRole.Studio);
            // Uses the same 980 threshold as Render. Only a crossing re-renders: going from 900 to
            // 1000 px schedules a render, but going from 1000 to 1100 px returns early at the next
            // check.
            var twoColumn = PageHost.ActualWidth >= 980;
            if (_lastTwoColumn == twoColumn)
            {
                return;
            }

            _lastTwoColumn = twoColumn;
            ScheduleRender();
        };
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The gradient background is rebuilt on every navigation to this page.
        PageHost.Background = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops =
            {
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 220, 252, 231), Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 224, 242, 254), Offset = 0.55 },
                new GradientStop { Color = Colors.White, Offset = 1 },
            },
        };
        RefreshHeaderChrome();
        // Clearing the recorded layout is followed by a synchronous Render, which stores the
        // current wide or narrow state again, so later size events compare against what is
        // actually displayed.
        _lastTwoColumn = null;
        Render();
    }

    /// <summary>Bridge languages exclude the target. Order: English first, then AppSupportedLanguages catalog order.</summary>
    private static IReadOnlyList<string> BridgePickerLabels(string target)
    {
        // Drops every catalog entry whose display name equals the target, ignoring case, and
        // removes duplicate labels. With target "Spanish", all Spanish entries are excluded from
        // the bridge choices.
        var labels = AppSupportedLanguages.Entries
            .Where(e => !string.Equals(e.DisplayName, target, StringComparison.OrdinalIgnoreCase))
            .Select(e => e.SpeechPickerLabel)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A result of -1 means no "English (US)" label is present and 0 means it is already first;
        // only a later position is moved to the front.
        var englishIdx = labels.FindIndex(l => l.StartsWith("English (US)", StringComparison.OrdinalIgnoreCase));
        if (englishIdx > 0)
        {
            var en = labels[englishIdx];
            labels.RemoveAt(englishIdx);
            labels.Insert(0, en);
        }

        return labels;
    }

    private static string DisplayNameForPicker(string pickerLabel)
    {
        // An unmatched label, or an entry with a blank display name, resolves to "English".
        var spec = AppSupportedLanguages.Entries
            .FirstOrDefault(e => string.Equals(e.SpeechPickerLabel, pickerLabel, StringComparison.OrdinalIgnoreCase));
        return !string.IsNullOrWhiteSpace(spec.DisplayName) ? spec.DisplayName : "English";
    }

    private void ScheduleRender()
    {
        // Each call bumps the version before queuing work. A burst of three size changes queues
        // three callbacks, but only the last one still matches _renderVersion, so one Render runs
        // with the final state.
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

    private void Render()
    {
        // The try/finally below resets the flag even if building a section throws, so later
        // renders are not blocked for good.
        if (_renderBusy)
        {
            return;
        }

        _renderBusy = true;
        try
        {
            ContentPanel.Children.Clear();
        // ErrorBar is re-added right after the clear so it stays as the first child above the
        // rebuilt content.
        ContentPanel.Children.Add(ErrorBar);

        // Normalising here keeps the stored names comparable with the tile tags and the bridge
        // display names that later checks match against.
        _targetLanguage = AppSupportedLanguages.NormalizeBridgeLanguageName(_targetLanguage);
        _bridgeLanguage = AppSupportedLanguages.NormalizeBridgeLanguageName(_bridgeLanguage);

        var wide = PageHost.ActualWidth >= 980;
        // Uses the same 1200 px fallback as the SizeChanged handler, with a 320 px minimum.
        var formWidth = PageLayoutMetrics.ContentWidth(PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200, minWidth: 320);

        var title = StudioChrome.Title("Language Studio — AI-Powered Multilingual Learning Roadmap", 26, formWidth);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.TextAlignment = TextAlignment.Left;
        ContentPanel.Children.Add(title);

        var form = new StackPanel { Spacing = 18 };

        form.Children.Add(SectionLabel("Your AI Learning Plan Setup", 18));

        form.Children.Add(SectionLabel("Choose Language to Learn", 14));
        form.Children.Add(BuildLanguageTiles());
        form.Children.Add(BuildMoreLanguagePicker());

        form.Children.Add(SectionLabel("Proficiency Level Selector", 14));
        form.Children.Add(BuildLevelChips());

        form.Children.Add(BuildBridgeRow());
        form.Children.Add(BuildGenerateButton());

        var formCard = StudioChrome.WhiteCard(form, new Thickness(24));

        var history = new StackPanel { Spacing = 12 };
        _historyHost = history;
        // Records the layout just built, so SizeChanged only re-renders when the threshold is
        // crossed in the other direction.
        _lastTwoColumn = wide;

        if (wide)
        {
            var grid = new Grid { ColumnSpacing = 24, HorizontalAlignment = HorizontalAlignment.Stretch };
            // A 1.15 : 1 star ratio gives the form slightly more room. With 1099 px available, the
            // 24 px spacing leaves 1075 px, split into about 575 px for the form and 500 px for
            // the history.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(formCard, 0);
            Grid.SetColumn(history, 1);
            formCard.HorizontalAlignment = HorizontalAlignment.Stretch;
            history.HorizontalAlignment = HorizontalAlignment.Stretch;
            grid.Children.Add(formCard);
            grid.Children.Add(history);
            ContentPanel.Children.Add(grid);
        }
        else
        {
            ContentPanel.Children.Add(formCard);
            ContentPanel.Children.Add(history);
        }

        // Must run after _historyHost is assigned above, because RefreshHistory returns early
        // while the host is null.
        RefreshHistory();
        }
        finally
        {
            _renderBusy = false;
        }
    }

    private static TextBlock SectionLabel(string text, double size) =>
        new()
        {
            Text = text,
            FontSize = size,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
            TextWrapping = TextWrapping.Wrap,
        };

    /// <summary>
    /// Any name containing Chinese or Mandarin gets the China flag first, so "Chinese (Simplified)"
    /// is handled before the split. Otherwise the text before the first "(" is trimmed and matched,
    /// so "English (US)" becomes "English"; any unlisted language falls back to the US flag.
    /// </summary>
    private static string FlagAsset(string language)
    {
        var lower = language.Contains("Chinese", StringComparison.OrdinalIgnoreCase)
            || language.Contains("Mandarin", StringComparison.OrdinalIgnoreCase);
        if (lower)
        {
            return "ms-appx:///Assets/Images/flags/flag_cn.png";
        }

        var key = language.Split('(')[0].Trim();
        return key switch
        {
            "Spanish" => "ms-appx:///Assets/Images/flags/flag_es.png",
            "French" => "ms-appx:///Assets/Images/flags/flag_fr.png",
            "German" => "ms-appx:///Assets/Images/flags/flag_de.png",
            "Japanese" => "ms-appx:///Assets/Images/flags/flag_jp.png",
            "Italian" => "ms-appx:///Assets/Images/flags/flag_it.png",
            "English" => "ms-appx:///Assets/Images/flags/flag_us.png",
            _ => "ms-appx:///Assets/Images/flags/flag_us.png",
        };
    }

    private static Image FlagImage(string language, double width = 40, double height = 28) =>
        new()
        {
            Source = new BitmapImage(new Uri(FlagAsset(language))),
            Width = width,
            Height = height,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

    /// <summary>
    /// The first value is the tile caption and the second is the language stored as the tile Tag
    /// and passed on selection, so the Mandarin tile only shows as selected when the normalised
    /// target equals "Chinese (Simplified)".
    /// </summary>
    private static readonly (string Label, string Language)[] Featured =
    [
        ("Spanish", "Spanish"),
        ("French", "French"),
        ("German", "German"),
        ("Japanese", "Japanese"),
        ("Mandarin", "Chinese (Simplified)"),
        ("Italian", "Italian"),
    ];

    private UIElement BuildLanguageTiles()
    {
        // Render rebuilds the tiles each time, so the list is emptied before the new buttons are
        // added.
        _langTiles.Clear();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        foreach (var (label, lang) in Featured)
        {
            var inner = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
            var flagBg = new Border
            {
                CornerRadius = new CornerRadius(6),
                Width = 44,
                Height = 30,
                Child = FlagImage(lang, 44, 30),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            inner.Children.Add(flagBg);
            inner.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            });

            var tile = new Button
            {
                Content = inner,
                Tag = lang,
                Width = 112,
                MinWidth = 112,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(8, 14, 8, 12),
                MinHeight = 88,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1.5),
            };
            // The foreach variable is fresh on each iteration, so each tile's handler selects its
            // own language.
            tile.Click += (_, _) => SelectTargetLanguage(lang);
            _langTiles.Add(tile);
            row.Children.Add(tile);
        }

        // Applies the current selection styling right away, before the tiles are shown.
        StyleLanguageTiles();
        var scroll = new ScrollViewer
        {
            Content = row,
            HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Enabled,
            VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
            ZoomMode = Microsoft.UI.Xaml.Controls.ZoomMode.Disabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        return scroll;
    }

    private UIElement BuildMoreLanguagePicker()
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = "More languages",
            FontSize = 12,
            Foreground = new SolidColorBrush(StudioChrome.Muted),
        });

        // Blank values reported by the picker are ignored, so they never clear the target
        // language.
        _moreLangBox = _ui.CreatePicker(CopyStrings.WorldLanguages, _targetLanguage, v =>
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                SelectTargetLanguage(v);
            }
        });
        panel.Children.Add(_moreLangBox);
        return panel;
    }

    private UIElement BuildLevelChips()
    {
        // Emptied for the same reason as the language tiles: each Render creates a new set of
        // chips.
        _levelChips.Clear();
        var chips = new List<UIElement>();

        foreach (var level in CopyStrings.LearnLang.ProficiencyLevels)
        {
            var chip = new Button
            {
                Content = level,
                Tag = level,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(10, 8, 10, 8),
                MinHeight = 40,
                CornerRadius = new CornerRadius(20),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
            };
            // A click only changes _level and repaints the chips; the level is read later when the
            // roadmap is generated.
            chip.Click += (_, _) =>
            {
                _level = level;
                StyleLevelChips();
            };
            // Hover tinting applies only to unselected chips. PointerExited repaints every chip,
            // which restores whatever the hover changed.
            chip.PointerEntered += (_, _) =>
            {
                if (!string.Equals(level, _level, StringComparison.OrdinalIgnoreCase))
                {
                    chip.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 187, 247, 208));
                }
            };
            chip.PointerExited += (_, _) => StyleLevelChips();
            _levelChips.Add(chip);
            chips.Add(chip);
        }

        StyleLevelChips();
        // Lays the level chips out in a grid of five columns.
        return PageLayoutHost.BuildItemGrid(chips, 5);
    }

    private UIElement BuildBridgeRow()
    {
        var panel = new StackPanel { Spacing = 8 };

        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header.Children.Add(new TextBlock
        {
            Text = "Select bridge language",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var pill = new Border
        {
            Background = new SolidColorBrush(StudioChrome.LangGreenSoft),
            BorderBrush = new SolidColorBrush(StudioChrome.LangGreen),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 3),
            Child = new TextBlock
            {
                Text = "Bridge",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(StudioChrome.LangGreenDeep),
            },
        };
        Grid.SetColumn(pill, 1);
        header.Children.Add(pill);
        panel.Children.Add(header);

        // The bridge list is recomputed against the current target. If the saved bridge label is
        // no longer offered, for example because the bridge is now the target, the first English
        // label is chosen, then the first label of any kind, then "English (US)" when the list is
        // empty.
        var bridgeLabels = BridgePickerLabels(_targetLanguage).ToList();
        if (!bridgeLabels.Contains(_bridgePickerLabel, StringComparer.OrdinalIgnoreCase))
        {
            _bridgePickerLabel = bridgeLabels.FirstOrDefault(b =>
                    b.StartsWith("English", StringComparison.OrdinalIgnoreCase))
                ?? bridgeLabels.FirstOrDefault()
                ?? "English (US)";
            // The display name is only recomputed when a fallback replaced the label; otherwise
            // the stored pair is kept as it was.
            _bridgeLanguage = DisplayNameForPicker(_bridgePickerLabel);
        }

        _bridgeBox = _ui.CreatePicker(bridgeLabels, _bridgePickerLabel, v =>
        {
            // Swapping the list in place clears the selection; the picker then reports the label it
            // was built with, which would overwrite the bridge chosen since.
            if (_bridgeBox?.SelectedItem is null)
            {
                return;
            }

            _bridgePickerLabel = v;
            _bridgeLanguage = DisplayNameForPicker(v);
        });
        // Also listens to SelectionChanged directly and writes the same two fields, skipping a
        // null or blank selection.
        _bridgeBox.SelectionChanged += (_, _) =>
        {
            if (_bridgeBox.SelectedItem?.ToString() is { } pick && !string.IsNullOrWhiteSpace(pick))
            {
                _bridgePickerLabel = pick;
                _bridgeLanguage = DisplayNameForPicker(pick);
            }
        };
        panel.Children.Add(_bridgeBox);

        return panel;
    }

    private Button BuildGenerateButton()
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The button content is an icon and a label laid out side by side in white over the green
        // background.
        content.Children.Add(new FontIcon
        {
            Glyph = "\uE8F5",
            FontFamily = AppIconFont.Family,
            FontSize = 16,
            Foreground = new SolidColorBrush(Colors.White),
            VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(new TextBlock
        {
            Text = "Generate Learning Roadmap",
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Colors.White),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 48,
            Padding = new Thickness(16, 14, 16, 14),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(StudioChrome.LangGreen),
            Foreground = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 10, 0, 0),
            Style = Application.Current.Resources["ToolCtaButton"] as Style,
        };
        // The async handler awaits StartCourseAsync, which catches its own exceptions and shows
        // them in ErrorBar.
        button.Click += async (_, _) => await StartCourseAsync();
        return button;
    }

    /// <summary>
    /// Choosing the language that is already the target, after normalisation, only repaints the
    /// tiles. Otherwise the bridge list, the bridge picker, the wider language picker and the tiles
    /// are all brought in line with the new target.
    /// </summary>
    private void SelectTargetLanguage(string language)
    {
        language = AppSupportedLanguages.NormalizeBridgeLanguageName(language);
        if (string.Equals(language, _targetLanguage, StringComparison.OrdinalIgnoreCase))
        {
            StyleLanguageTiles();
            return;
        }

        _targetLanguage = language;
        var bridgeLabels = BridgePickerLabels(_targetLanguage).ToList();
        if (!bridgeLabels.Contains(_bridgePickerLabel, StringComparer.OrdinalIgnoreCase))
        {
            _bridgePickerLabel = bridgeLabels.FirstOrDefault(b =>
                    b.StartsWith("English", StringComparison.OrdinalIgnoreCase))
                ?? bridgeLabels.FirstOrDefault()
                ?? "English (US)";
        }

        // Unlike BuildBridgeRow, the display name is always recomputed here, so it follows the
        // label even when no fallback was needed.
        _bridgeLanguage = DisplayNameForPicker(_bridgePickerLabel);

        if (_bridgeBox != null)
        {
            // The list is swapped first because, as noted in BuildBridgeRow, replacing it clears
            // the selection; the chosen label is then selected again, or the first label if it is
            // missing.
            _bridgeBox.ItemsSource = bridgeLabels;
            _bridgeBox.SelectedItem = bridgeLabels.FirstOrDefault(b =>
                    string.Equals(b, _bridgePickerLabel, StringComparison.OrdinalIgnoreCase))
                ?? bridgeLabels.FirstOrDefault();
        }

        // The wider picker is only reassigned when it shows something other than the new target,
        // so selecting from that picker does not set its own selection a second time.
        if (_moreLangBox != null &&
            !string.Equals(_moreLangBox.SelectedItem?.ToString(), _targetLanguage, StringComparison.OrdinalIgnoreCase))
        {
            _moreLangBox.SelectedItem = _targetLanguage;
        }

        StyleLanguageTiles();
    }

    /// <summary>
    /// Selected tiles get the soft green fill, a green border and a 2.5 px border, and the rest go
    /// back to white with the card border. Text smaller than 18 pt, which includes the 12 pt
    /// caption, is set to the ink colour.
    /// </summary>
    private void StyleLanguageTiles()
    {
        foreach (var tile in _langTiles)
        {
            var tag = tile.Tag as string ?? "";
            var sel = string.Equals(tag, _targetLanguage, StringComparison.OrdinalIgnoreCase);
            tile.Background = new SolidColorBrush(
                sel ? StudioChrome.LangGreenSoft : Colors.White);
            tile.BorderBrush = new SolidColorBrush(
                sel ? StudioChrome.LangGreen : StudioChrome.CardBorder);
            tile.BorderThickness = new Thickness(sel ? 2.5 : 1);

            if (tile.Content is StackPanel panel)
            {
                foreach (var child in panel.Children)
                {
                    if (child is TextBlock tb && tb.FontSize < 18)
                    {
                        tb.Foreground = new SolidColorBrush(StudioChrome.Ink);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The selected chip gets a solid green fill with white text, and the others get a soft green
    /// fill with ink text.
    /// </summary>
    private void StyleLevelChips()
    {
        foreach (var chip in _levelChips)
        {
            var tag = chip.Tag as string ?? "";
            var sel = string.Equals(tag, _level, StringComparison.OrdinalIgnoreCase);
            chip.Background = new SolidColorBrush(sel ? StudioChrome.LangGreen : StudioChrome.LangGreenSoft);
            chip.BorderBrush = new SolidColorBrush(sel ? StudioChrome.LangGreen : Windows.UI.Color.FromArgb(255, 187, 247, 208));
            chip.BorderThickness = new Thickness(sel ? 2 : 1);
            chip.Foreground = new SolidColorBrush(sel ? Colors.White : StudioChrome.Ink);
        }
    }

    /// <summary>
    /// Rebuilt from the stored history every time it is called. At most eight courses are shown,
    /// and an empty store shows a hint line instead of cards.
    /// </summary>
    private void RefreshHistory()
    {
        if (_historyHost == null)
        {
            return;
        }

        _historyHost.Children.Clear();
        _historyHost.Children.Add(new TextBlock
        {
            Text = "Active Language Courses",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
            Margin = new Thickness(4, 0, 0, 4),
        });

        var items = ToolHistoryStore.LoadLearnLang().Take(8).ToList();
        if (items.Count == 0)
        {
            _historyHost.Children.Add(new TextBlock
            {
                Text = "No language courses yet. Generate a roadmap to get started.",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(StudioChrome.Muted),
            });
            return;
        }

        foreach (var item in items)
        {
            _historyHost.Children.Add(BuildCourseCard(item));
        }
    }

    /// <summary>
    /// Progress is the rounded share of completed points. For 3 of 8 points, 37.5 rounds to 38
    /// under Math.Round's default to-even rule. The word figures assume 190 per point: 3 of 8 gives
    /// "570 / 1,520 Words", formatted with the current culture's group separator. A session with no
    /// points, or a missing session, counts as one point for the total, giving "0 / 190 Words".
    /// </summary>
    private Border BuildCourseCard(LearnLangHistoryItem item)
    {
        var session = StudySessionStore.Get(item.SessionId);
        var pointCount = session?.Points.Count ?? 0;
        var completed = session?.CompletedPointIndices.Count ?? 0;
        var progress = pointCount > 0 ? (int)Math.Round(100d * completed / pointCount) : 0;
        var wordsTotal = Math.Max(pointCount, 1) * 190;
        var wordsLearned = completed * 190;
        var wordsLabel = $"{wordsLearned:N0} / {wordsTotal:N0} Words";

        var resume = new Button
        {
            Content = "Resume Lesson",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(14, 8, 14, 8),
            MinHeight = 36,
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(StudioChrome.LangGreen),
            BorderThickness = new Thickness(1.5),
            Foreground = new SolidColorBrush(StudioChrome.LangGreen),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // The id is copied into a local so the button and menu handlers both resume this card's
        // session.
        var sessionId = item.SessionId;
        resume.Click += (_, _) => ResumeSession(sessionId);
        resume.PointerEntered += (_, _) =>
        {
            resume.Background = new SolidColorBrush(StudioChrome.LangGreen);
            resume.Foreground = new SolidColorBrush(Colors.White);
        };
        resume.PointerExited += (_, _) =>
        {
            resume.Background = new SolidColorBrush(Colors.White);
            resume.Foreground = new SolidColorBrush(StudioChrome.LangGreen);
        };

        // The overflow button opens a menu whose one item does the same as the Resume Lesson
        // button.
        var moreBtn = new Button
        {
            Content = new FontIcon
            {
                Glyph = "\uE712",
                FontFamily = AppIconFont.Family,
                FontSize = 14,
                Foreground = new SolidColorBrush(StudioChrome.Muted),
            },
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        var flyout = new MenuFlyout();
        var resumeItem = new MenuFlyoutItem { Text = "Resume Lesson" };
        resumeItem.Click += (_, _) => ResumeSession(sessionId);
        flyout.Items.Add(resumeItem);
        moreBtn.Flyout = flyout;

        // Four columns: flag, title (taking the remaining width), chevron and the overflow button.
        var topRow = new Grid { ColumnSpacing = 10 };
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var flag = new Border
        {
            CornerRadius = new CornerRadius(4),
            Width = 28,
            Height = 20,
            Child = FlagImage(item.TargetLanguage, 28, 20),
            VerticalAlignment = VerticalAlignment.Center,
        };
        topRow.Children.Add(flag);

        var titleText = new TextBlock
        {
            Text = CourseDisplayTitle(item.TargetLanguage),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titleText, 1);
        topRow.Children.Add(titleText);

        var chevron = new FontIcon
        {
            Glyph = "\uE716",
            FontFamily = AppIconFont.Family,
            FontSize = 14,
            Foreground = new SolidColorBrush(StudioChrome.Muted),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(chevron, 2);
        topRow.Children.Add(chevron);

        Grid.SetColumn(moreBtn, 3);
        topRow.Children.Add(moreBtn);

        var percentLabel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        percentLabel.Children.Add(new TextBlock
        {
            Text = $"{progress}% Mastered",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(StudioChrome.Ink),
        });

        var ringRow = new Grid
        {
            ColumnSpacing = 16,
            Margin = new Thickness(0, 14, 0, 0),
        };
        ringRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ringRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ringRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The ring is drawn with an empty caption; the percentage is shown in the text beside it.
        var ring = StudioChrome.PercentRing(progress, "", StudioChrome.LangGreen);
        ring.Width = 72;
        ring.Height = 72;
        ringRow.Children.Add(ring);

        Grid.SetColumn(percentLabel, 1);
        ringRow.Children.Add(percentLabel);

        var wordsText = new TextBlock
        {
            Text = wordsLabel,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(StudioChrome.Muted),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(wordsText, 2);
        ringRow.Children.Add(wordsText);

        var box = new StackPanel { Spacing = 0 };
        box.Children.Add(topRow);
        box.Children.Add(ringRow);
        box.Children.Add(resume);

        return StudioChrome.WhiteCard(box, new Thickness(16), new Thickness(0, 0, 0, 4));
    }

    /// <summary>
    /// Takes the last space-separated word, so "Beginner A1" gives "A1". A blank level has no words
    /// and is returned unchanged.
    /// </summary>
    private static string CefrCode(string level)
    {
        var parts = level.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts[^1] : level;
    }

    private void ShowError(string message)
    {
        // Passes the message through UiNotice.FriendlyMessage before opening the bar.
        ErrorBar.Message = UiNotice.FriendlyMessage(message);
        ErrorBar.IsOpen = true;
    }

    /// <summary>
    /// Validates before any work: an empty target, or a target equal to the bridge display name
    /// ignoring case, stops with a message. The loading layer is shown for the duration of the
    /// await and hidden in finally on both success and failure.
    /// </summary>
    private async Task StartCourseAsync()
    {
        ErrorBar.IsOpen = false;
        var target = _targetLanguage.Trim();
        if (target.Length == 0)
        {
            ShowError("Please choose a language to learn.");
            return;
        }

        if (string.Equals(target, _bridgeLanguage, StringComparison.OrdinalIgnoreCase))
        {
            ShowError("Bridge language must be different from the language you are learning.");
            return;
        }

        LoadingLayer.Visibility = Visibility.Visible;
        try
        {
            // Combines the target with the level code, for example "Spanish (A1)"; the bridge
            // display name is passed for both of the last two arguments.
            var learningTarget = $"{target} ({CefrCode(_level)})";
            var sessionId = await StudyEntryHelper.CreateStudySessionAsync(
                "learn_lang",
                "LearnLang",
                learningTarget,
                _bridgeLanguage,
                _bridgeLanguage);

            // Navigation only happens after the session id has been returned; a failure goes to
            // the catch and the page stays put.
            _shell.GoStudySyllabus(sessionId);
        }
        catch (Exception ex)
        {
            ShowError(ApiErrorMessages.FromException(ex));
        }
        finally
        {
            LoadingLayer.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A missing session does nothing. A session that has started and can skip model selection
    /// opens a lesson directly. One with completed points or a saved position goes to model
    /// selection. Any other session reopens its syllabus.
    /// </summary>
    private void ResumeSession(int sessionId)
    {
        var session = StudySessionStore.Get(sessionId);
        if (session == null)
        {
            return;
        }

        if (session.LearningStarted && StudyEntryHelper.CanSkipModelSelect(session))
        {
            // Math.Max keeps the upper bound at 0 for a session with no points. A saved index of
            // 12 with 10 points is clamped to 9.
            var idx = Math.Clamp(session.ResumePointIndex, 0, Math.Max(0, session.Points.Count - 1));
            StudyEntryHelper.NavigateToLesson(_shell, session, idx, StudyLessonPhase.Explanation);
            return;
        }

        if (session.CompletedPointIndices.Count > 0 || session.ResumePointIndex > 0)
        {
            // The explicit zero-point check is needed because Math.Clamp throws ArgumentException
            // when the maximum (here -1) is below the minimum.
            var idx = session.Points.Count == 0 ? 0 : Math.Clamp(session.ResumePointIndex, 0, session.Points.Count - 1);
            _shell.GoStudyModelSelect(new StudyModelSelectNav
            {
                SessionId = session.Id,
                PointIndex = idx,
            });
            return;
        }

        _shell.GoStudySyllabus(session.Id);
    }

    /// <summary>
    /// A blank target becomes "Language course", and any target mentioning Spanish without a
    /// parenthesised variant is shown as "Spanish (Latin America)"; every other target is shown as
    /// stored.
    /// </summary>
    private static string CourseDisplayTitle(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return "Language course";
        }

        if (target.Contains("Spanish", StringComparison.OrdinalIgnoreCase) &&
            !target.Contains('('))
        {
            return "Spanish (Latin America)";
        }

        return target;
    }

    private void RefreshHeaderChrome()
    {
        var initials = ProfileInitials();
        ProfileInitialsText.Text = initials;
        ProfileNameText.Text = ProfileDisplayName();

        // The streak figure is the count of saved courses, with a minimum of 1; it does not
        // measure days.
        var days = Math.Max(1, ToolHistoryStore.LoadLearnLang().Count);
        StreakText.Text = $"{days} Day Streak";
    }

    /// <summary>
    /// Uses the part of the email before the first "@", splits it on ".", "_" and "-", and
    /// capitalises the first two pieces, so "first.last" becomes "First Last". A blank email gives
    /// "Account", and a local part made only of separators is returned as it is.
    /// </summary>
    private static string ProfileDisplayName()
    {
        var email = AppServices.Auth.CurrentUser?.Email ?? "";
        if (string.IsNullOrWhiteSpace(email))
        {
            return "Account";
        }

        var local = email.Contains('@') ? email[..email.IndexOf('@')] : email;
        var parts = local.Split(['.', '_', '-'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return local;
        }

        return string.Join(" ", parts.Take(2).Select(p =>
            p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..].ToLowerInvariant()));
    }

    private void Profile_Click(object sender, RoutedEventArgs e)
    {
        _shell.GoSettings();
    }

    /// <summary>
    /// Takes the first letter of up to two pieces of the email's local part, splitting on spaces,
    /// ".", "_" and "-", so "first.last" gives "FL". When nothing remains, "U" is shown.
    /// </summary>
    private static string ProfileInitials()
    {
        var email = AppServices.Auth.CurrentUser?.Email ?? "";
        var local = email.Contains('@') ? email[..email.IndexOf('@')] : email;
        var initials = new string(local
            .Split(' ', '.', '_', '-')
            .Where(p => p.Length > 0)
            .Take(2)
            .Select(p => char.ToUpperInvariant(p[0]))
            .ToArray());
        return string.IsNullOrEmpty(initials) ? "U" : initials;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        _shell.GoHome();
    }
}
