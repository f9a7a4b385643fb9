/*
 * Code-behind for a XAML user control whose constructor only loads its markup through
 * InitializeComponent.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Helpers;

namespace BellaLio.App.Controls.StudyTalk;

public sealed partial class StudyTalkSummaryPanel : UserControl
{
    public StudyTalkSummaryPanel()
    {
        InitializeComponent();
    }
}
