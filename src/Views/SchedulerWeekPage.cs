/*
 * Builds its whole visual tree in code in the constructor and fills it in OnNavigatedTo from a
 * SchedulerWeekNav. Navigation wraps the plan in a SavedSchedulerPlan to get the busiest-day hour
 * total. It shows that total, reveals a warning above SchedulerStore.MaxHoursWarning, and lists
 * the blocks grouped by day as small cards. The same navigation object is kept in _nav, which
 * Save_Click hands to SchedulerStore.Save before sending the shell home. The page never edits the
 * plan, so what is saved is exactly what was passed in.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

/// <summary>
/// Navigation parameter carrying one week plan; all four members must be set when it is created.
/// </summary>
public sealed class SchedulerWeekNav
{
    public required string Topic { get; init; }
    public required string WakeTime { get; init; }
    public required string SleepTime { get; init; }
    public required List<SchedulerBlock> Blocks { get; init; }
}

/// <summary>Weekly planning screen — topic blocks grouped by day with a long-day warning.</summary>
public sealed class SchedulerWeekPage : Page
{
    private readonly MainWindow _shell;
    private readonly Grid _pageHost;
    private readonly StackPanel _weekPanel;
    private readonly TextBlock _titleText;
    private readonly TextBlock _hoursText;
    private readonly TextBlock _warningText;
    private readonly Button _saveBtn;
    private SchedulerWeekNav? _nav;

    public SchedulerWeekPage()
    {
        _pageHost = new Grid
        {
            Padding = new Thickness(24)
        };

        _titleText = new TextBlock
        {
            FontSize = 22,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold
        };
        _hoursText = new TextBlock { Opacity = 0.85 };
        _warningText = new TextBlock
        {
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(0xFF, 0xB4, 0x53, 0x09)),
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        _weekPanel = new StackPanel { Spacing = 8 };

        // Style comes from the app resource "ToolCtaButton"; the as-cast leaves Style null if that
        // resource is not a Style.
        _saveBtn = new Button
        {
            Content = "Save week plan",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = Application.Current.Resources["ToolCtaButton"] as Style
        };
        _saveBtn.Click += Save_Click;

        var backBtn = new Button
        {
            Content = "Back",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        backBtn.Click += Back_Click;

        // Capped at 720 wide and centered; the order of Children is the top-to-bottom order on
        // screen.
        var panel = new StackPanel
        {
            Spacing = 12,
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                _titleText,
                _hoursText,
                _warningText,
                _weekPanel,
                _saveBtn,
                backBtn
            }
        };

        // Wrapped in a vertically scrolling viewer so a long week of blocks is not clipped.
        _pageHost.Children.Add(new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = _pageHost;

        // Assumes the app's main window is a MainWindow; the shell is used only for GoHome and
        // GoBack.
        _shell = (MainWindow)App.MainWindowInstance!;
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter leaves the page and _nav unchanged, so Save keeps the plan last
        // shown, or does nothing if there was none.
        if (e.Parameter is not SchedulerWeekNav nav) return;
        _nav = nav;

        _pageHost.Background = ToolTheme.PageGradient("Scheduler");
        // The page gradient and the save button color both come from the "Scheduler" theme entry.
        _saveBtn.Background = ToolTheme.CtaBrush("Scheduler");

        _titleText.Text = Copy.CopyStrings.Scheduler.WeekTitle(nav.Topic);
        // Built only to read TotalHoursPerDay; it holds the same Blocks list instance as nav, not
        // a copy.
        var saved = new SavedSchedulerPlan
        {
            Topic = nav.Topic,
            WakeTime = nav.WakeTime,
            SleepTime = nav.SleepTime,
            Blocks = nav.Blocks
        };
        // The "0.#" format shows at most one decimal, so a total of 9.5 prints as "~9.5h" and 10
        // as "~10h".
        _hoursText.Text = $"Wake {nav.WakeTime} · Sleep {nav.SleepTime} · ~{saved.TotalHoursPerDay:0.#}h busiest day";

        // Only a total strictly greater than MaxHoursWarning reveals the warning; a total exactly
        // equal to it shows none.
        if (saved.TotalHoursPerDay > SchedulerStore.MaxHoursWarning)
        {
            _warningText.Visibility = Visibility.Visible;
            _warningText.Text =
                "This plan packs more than 14 hours on your busiest day — consider lighter blocks.";
        }

        // Cleared so that a repeat navigation replaces the day list instead of appending to it.
        _weekPanel.Children.Clear();
        // Days keep the week's own order, the order in which they first appear in the blocks;
        // blocks within a day keep their list order.
        foreach (var group in nav.Blocks.GroupBy(b => b.Day))
        {
            _weekPanel.Children.Add(new TextBlock
            {
                Text = group.Key,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 0)
            });
            foreach (var b in group)
            {
                // Each block becomes one card that reads start–end, then label, for example
                // "09:00–10:30 · Reading".
                _weekPanel.Children.Add(new Border
                {
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                    BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                        Windows.UI.Color.FromArgb(30, 0, 0, 0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10),
                    Child = new TextBlock
                    {
                        Text = $"{b.StartTime}–{b.EndTime} · {b.Label}"
                    }
                });
            }
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to save until a valid plan has arrived through OnNavigatedTo.
        if (_nav == null) return;

        // Saves the fields exactly as they were received, then sends the shell home rather than
        // back.
        SchedulerStore.Save(_nav.Topic, _nav.WakeTime, _nav.SleepTime, _nav.Blocks);
        _shell.GoHome();
    }

    /// <summary>
    /// Leaves without saving; only Save_Click writes to SchedulerStore.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => _shell.GoBack();
}
