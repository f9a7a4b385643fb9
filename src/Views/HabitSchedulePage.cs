/*
 * Displays a habit schedule passed in through navigation as a HabitScheduleNav and lets the user
 * save it or go back. OnNavigatedTo keeps the payload, applies the Habit Craft theme and lists
 * each entry as "time · label". Save_Click writes the kept topic and entries to HabitScheduleStore
 * and returns home through the main window shell.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using BellaLio.App.Services;
using Microsoft.UI.Xaml.Navigation;

namespace BellaLio.App.Views;

public sealed class HabitScheduleNav
{
    /// <summary>
    /// Both properties are required and init-only, so a payload cannot be created without a topic
    /// and entries.
    /// </summary>
    public required string Topic { get; init; }
    public required IReadOnlyList<HabitEntry> Entries { get; init; }
}

public sealed class HabitSchedulePage : Page
{
    private readonly MainWindow _shell;
    private readonly Grid _pageHost = new() { Padding = new Thickness(24) };
    private readonly TextBlock _titleText = new() { FontSize = 22, FontWeight = FontWeights.Bold };
    private readonly ListView _entriesList = new() { SelectionMode = ListViewSelectionMode.None };
    private readonly Button _saveBtn = new()
    {
        Content = "Save schedule",
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Style = Application.Current.Resources["ToolCtaButton"] as Style
    };
    private HabitScheduleNav? _nav;

    public HabitSchedulePage()
    {
        // The cast throws if the main window instance is not a MainWindow.
        _shell = (MainWindow)App.MainWindowInstance;
        _saveBtn.Click += Save_Click;
        var back = new Button
        {
            Content = "Back to chat",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        back.Click += Back_Click;
        var stack = new StackPanel
        {
            Spacing = 12,
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        stack.Children.Add(_titleText);
        stack.Children.Add(_entriesList);
        stack.Children.Add(_saveBtn);
        stack.Children.Add(back);
        _pageHost.Children.Add(stack);
        Content = _pageHost;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter leaves _nav as it was, so Save does nothing until a valid payload
        // arrives.
        if (e.Parameter is not HabitScheduleNav nav) return;
        _nav = nav;
        _pageHost.Background = ToolTheme.PageGradient("Habit Craft");
        _saveBtn.Background = ToolTheme.CtaBrush("Habit Craft");
        _titleText.Text = CopyStrings.HabitCraft.ScheduleTitle(nav.Topic);
        // Builds a list of display strings. For example, Time "07:30" with Label "Stretch" shows
        // as "07:30 · Stretch".
        _entriesList.ItemsSource = nav.Entries
            .Select(h => $"{h.Time} · {h.Label}")
            .ToList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Without a payload there is nothing to save, so the click is ignored.
        if (_nav == null) return;
        HabitScheduleStore.Save(_nav.Topic, _nav.Entries);
        _shell.GoHome();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
        => _shell.GoBack();
}
