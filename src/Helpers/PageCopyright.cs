using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Controls;

namespace BellaLio.App.Helpers;

/// <summary>
/// Ensures every studio page ends with the copyright footer.
/// </summary>
public static class PageCopyright
{
    public const string FooterName = "AppCopyrightFooterHost";

    /// <summary>Attach footer to the page's root grid.</summary>
    public static void TryAttachToPage(Page? page)
    {
        if (page == null)
            return;
        var typeName = page.GetType().Name;
        // Type names starting with Unity or StudyUnity, and the two force-update types, never get
        // a footer.
        if (typeName.StartsWith("Unity", StringComparison.Ordinal)
            || typeName.StartsWith("StudyUnity", StringComparison.Ordinal)
            || typeName == "ForceUpdatePage"
            || typeName == "ForceUpdatePanel")
            return;
        if (page.Content is not Grid pageHost)
            return;
        EnsureAttached(pageHost);
    }

    public static void EnsureAttached(Grid pageHost)
    {
        if (pageHost == null)
            return;
        if (HasFooter(pageHost))
            return;

        // A grid with no rows first gets a star row, so existing children in row 0 keep filling
        // the space above the footer.
        if (pageHost.RowDefinitions.Count == 0)
            pageHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        pageHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        int footerRow = pageHost.RowDefinitions.Count - 1;

        var footer = new AppCopyrightFooter { Name = FooterName };
        Grid.SetRow(footer, footerRow);

        foreach (var child in pageHost.Children)
        {
            if (child is LoadingOverlay overlay)
            {
                int span = Grid.GetRowSpan(overlay);
                if (span <= 0)
                    span = 1;
                // An overlay spanning at least all but the last two rows counts as full-height.
                // Example: three original rows plus the footer row gives a count of 4 and a
                // threshold of 2, so an overlay spanning 3 is stretched to 4.
                if (span >= Math.Max(1, pageHost.RowDefinitions.Count - 2))
                    Grid.SetRowSpan(overlay, pageHost.RowDefinitions.Count);
            }
        }

        pageHost.Children.Add(footer);
    }

    private static bool HasFooter(DependencyObject? obj)
    {
        if (obj is AppCopyrightFooter)
            return true;
        if (obj is FrameworkElement fe
            && (fe.Name == FooterName || fe.Name == "CopyrightFooter"))
            return true;

        switch (obj)
        {
            case Panel panel:
                foreach (var child in panel.Children)
                {
                    if (child != null && HasFooter(child))
                        return true;
                }

                break;
            case Border border:
                return border.Child != null && HasFooter(border.Child);
            case ContentControl cc when cc.Content is DependencyObject dep:
                return HasFooter(dep);
            case ScrollViewer sv when sv.Content is DependencyObject dep:
                return HasFooter(dep);
            case UserControl uc:
            {
                UIElement? content = uc.Content;
                if (content != null)
                    return HasFooter(content);

                break;
            }
        }

        return false;
    }
}
