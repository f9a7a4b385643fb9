/*
 * Shows one finished Write&Check review. The constructor takes the shell window and sets the
 * markdown view to the assistant style. Each navigation that carries a WriteCheckReviewNav fills
 * in the task title and the analysis text and applies the tool's gradient and button brush. Home
 * and Back pass navigation to the shell.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Helpers;

namespace BellaLio.App.Views;

/// <summary>Navigation payload for the Write&amp;Check review page.</summary>
public sealed class WriteCheckReviewNav
{
    public required string TaskTitle { get; init; }
    public required string AnalysisMarkdown { get; init; }
}

/// <summary>Shows the review of one Write&amp;Check draft.</summary>
public sealed partial class WriteCheckReviewPage : Page
{
    private readonly MainWindow _shell;

    public WriteCheckReviewPage()
    {
        InitializeComponent();
        // App.MainWindowInstance must already be set to a MainWindow, because a window of any
        // other type makes this cast throw.
        _shell = (MainWindow)App.MainWindowInstance!;
        AnalysisMarkdown.DisplayMode = MarkdownDisplayMode.Assistant;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Without a review parameter, the page keeps what it showed before.
        if (e.Parameter is not WriteCheckReviewNav nav)
            return;

        PageHost.Background = ToolTheme.PageGradient("Write&Check");
        HomeBtn.Background = ToolTheme.CtaBrush("Write&Check");
        TaskText.Text = nav.TaskTitle;
        AnalysisMarkdown.Markdown = nav.AnalysisMarkdown;
    }

    private void Home_Click(object sender, RoutedEventArgs e) => _shell.GoHome();

    private void Back_Click(object sender, RoutedEventArgs e) => _shell.GoBack();
}
