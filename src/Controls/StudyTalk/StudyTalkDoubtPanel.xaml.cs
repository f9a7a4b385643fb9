/*
 * Code-behind for the doubt-clearing panel; it only loads the control's XAML-defined content.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Controls.StudyTalk;

public sealed partial class StudyTalkDoubtPanel : UserControl
{
    /// <summary>
    /// InitializeComponent must run before any named element of the panel is used.
    /// </summary>
    public StudyTalkDoubtPanel() => InitializeComponent();
}
