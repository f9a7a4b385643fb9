/*
 * Runs the explanation phase of a study lesson by handing its navigation events to the SessionHost
 * control, tagging arrival with StudyLessonPhase.Explanation; on leaving, the host is notified
 * before the base handler runs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class StudyUnityExplanationPage : Page
{
    public StudyUnityExplanationPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        SessionHost.OnPageNavigatedTo(e, StudyLessonPhase.Explanation);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        SessionHost.OnPageNavigatedFrom(e);
        base.OnNavigatedFrom(e);
    }
}
