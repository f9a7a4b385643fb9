using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Helpers;

namespace BellaLio.App.Controls;

public sealed partial class AppCopyrightFooter : UserControl
{
    public AppCopyrightFooter()
    {
        InitializeComponent();
        // Set once at construction; the notice is not refreshed later.
        NoticeText.Text = AppBranding.CopyrightNotice;
    }
}
