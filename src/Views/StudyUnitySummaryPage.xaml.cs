/*
 * Page for the summary phase of a study lesson: it hands each arrival to SessionHost tagged with
 * the Summary phase and reports each departure before the base handler runs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Models;

namespace BellaLio.App.Views;

public sealed partial class StudyUnitySummaryPage : Page
{
    public StudyUnitySummaryPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        SessionHost.OnPageNavigatedTo(e, StudyLessonPhase.Summary);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        SessionHost.OnPageNavigatedFrom(e);
        base.OnNavigatedFrom(e);
    }
}
