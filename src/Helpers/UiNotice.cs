/*
 * Turns raw error text into user-facing wording and shows it on screen. FriendlyMessage maps known
 * error fragments to fixed sentences; the Show methods then pick a surface: a TeachingTip on an
 * element, an InfoBar inserted into the hosting page, or, when neither is reachable, a
 * ContentDialog. The tip and bar are created on first use and looked up again by name, and pages
 * are found by walking visual parents or by falling back to the main window's frame content.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BellaLio.App.Helpers;

public static class UiNotice
{
    /// <summary>
    /// Checks run in order on a lower-cased copy and the first match wins, so text containing both
    /// internal_error and a JSON path gets the server-side wording. Text matching nothing is
    /// returned trimmed but otherwise unchanged.
    /// </summary>
    public static string FriendlyMessage(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "Something went wrong. Please try again.";
        var trimmed = raw.Trim();
        var lower = trimmed.ToLowerInvariant();
        if (lower.Contains("update_required") || lower.Contains("force_update") || lower.Contains("min_version")
            || lower.Contains("http_426") || lower.Contains(" status code 426") || lower.Contains("(426)"))
            return "Please update BellaLio to the latest version to continue.";
        if (lower.Contains("internal_error"))
            return "Something went wrong on our side. Please try again in a moment.";
        if (lower.Contains("deserialization") || lower.Contains("null names"))
            return "We couldn't load this content. Please try again.";
        if (lower.Contains("invalid without a matching open")
            || lower.Contains("path: $.questions")
            || lower.Contains("jsonreader")
            || lower.Contains("' is an invalid start of")
            || (lower.Contains("json") && lower.Contains("path:")))
            return "Couldn't generate this exam cleanly. Please try again.";
        if (lower.Contains("couldn't grade") || lower.Contains("failed to grade") || lower.Contains("grading json"))
            return "Couldn't grade this exam cleanly. Please try submitting again.";
        if (lower.Contains("value does not fall within the expected range"))
            return "Unable to open this feature right now. Please try again.";
        if (lower.Contains("could not generate"))
            return "Generation failed. Please check your input and try again.";
        // Only long text that looks like an exception dump is replaced; a short message mentioning
        // an exception passes through.
        if (trimmed.Length > 220 && (lower.Contains("exception") || lower.Contains("stack") || lower.Contains("at ")))
            return "Something went wrong. Please try again.";
        return trimmed;
    }

    public static void ShowTip(FrameworkElement anchor, string title, string message)
    {
        var m = FriendlyMessage(message);
        // An anchor that is not in a live visual tree has no XamlRoot, so the message goes to the
        // banner or dialog path instead.
        if (anchor?.XamlRoot == null)
        {
            ShowSafeDialog(null, title, m);
            return;
        }

        // The tip is shared per page, so a second call replaces the title and text of one already
        // open.
        var tip = GetOrCreateTip(anchor);
        tip.Title = title;
        tip.Subtitle = m;
        tip.Target = anchor;
        tip.PreferredPlacement = TeachingTipPlacementMode.Top;
        tip.IsLightDismissEnabled = true;
        tip.IsOpen = true;
    }

    public static void ShowError(FrameworkElement? host, string message) =>
        ShowBanner(host, FriendlyMessage(message), InfoBarSeverity.Error, "Notice");

    public static void ShowInfo(FrameworkElement? host, string message) =>
        ShowBanner(host, FriendlyMessage(message), InfoBarSeverity.Informational, "Info");

    public static void ShowBlocked(FrameworkElement? anchor, string message)
    {
        var m = FriendlyMessage(message);
        if (anchor?.XamlRoot != null)
        {
            ShowTip(anchor, "Unable to open", m);
            return;
        }

        // The anchor is still passed so ShowSafeDialog can search for its page.
        ShowSafeDialog(anchor, "Unable to open", m);
    }

    /// <summary>
    /// No host goes to the dialog path, a host with no reachable page gets a tip, otherwise the
    /// page's shared InfoBar shows the message with the caller's severity.
    /// </summary>
    static void ShowBanner(FrameworkElement? host, string m, InfoBarSeverity severity, string title)
    {
        if (host == null)
        {
            ShowSafeDialog(null, title, m);
            return;
        }

        var page = FindPage(host);
        if (page == null)
        {
            ShowTip(host, title, m);
            return;
        }

        var bar = GetOrCreateInfoBar(page);
        bar.Title = title;
        bar.Message = m;
        bar.Severity = severity;
        bar.IsOpen = true;
        bar.IsClosable = true;
    }

    static InfoBar GetOrCreateInfoBar(Page page)
    {
        // Reuses a bar made by an earlier call, found by the name given below.
        if (page.FindName("UiNoticeInfoBar") is InfoBar existing)
            return existing;

        var bar = new InfoBar
        {
            Name = "UiNoticeInfoBar",
            IsOpen = false,
            IsClosable = true,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(16, 12, 16, 0),
            MaxWidth = 640,
        };

        if (page.Content is Panel panel)
        {
            // In a Grid the bar spans every row and column and gets a high z-index so it overlays
            // the content instead of taking one cell; Math.Max keeps the span at 1 for grids with
            // no definitions.
            if (panel is Grid grid)
            {
                Grid.SetRowSpan(bar, Math.Max(1, grid.RowDefinitions.Count));
                Grid.SetColumnSpan(bar, Math.Max(1, grid.ColumnDefinitions.Count));
                Canvas.SetZIndex(bar, 1000);
            }
            panel.Children.Add(bar);
            return bar;
        }

        // Content that is not a Panel is moved into a new Grid that becomes page.Content, with the
        // bar layered above it.
        var rootGrid = new Grid();
        var hostContent = page.Content;
        page.Content = rootGrid;
        if (hostContent != null)
            rootGrid.Children.Add(hostContent);
        rootGrid.Children.Add(bar);
        Canvas.SetZIndex(bar, 1000);
        return bar;
    }

    static TeachingTip GetOrCreateTip(FrameworkElement host)
    {
        var page = FindPage(host);
        if (page?.FindName("UiNoticeTeachingTip") is TeachingTip existing)
            return existing;

        if (page?.Content is Panel panel)
        {
            // Any TeachingTip already in the panel is reused, including one not created here; only
            // the first is taken.
            foreach (var child in panel.Children.OfType<TeachingTip>())
                return child;

            var tip = new TeachingTip
            {
                Name = "UiNoticeTeachingTip",
                IsLightDismissEnabled = true,
                PreferredPlacement = TeachingTipPlacementMode.Top,
            };

            if (panel is Grid panelGrid)
            {
                Grid.SetRowSpan(tip, Math.Max(1, panelGrid.RowDefinitions.Count));
                Grid.SetColumnSpan(tip, Math.Max(1, panelGrid.ColumnDefinitions.Count));
            }

            panel.Children.Add(tip);
            return tip;
        }

        // Without a page panel the tip is not added to any tree; it only carries the host's
        // XamlRoot.
        return new TeachingTip
        {
            IsLightDismissEnabled = true,
            PreferredPlacement = TeachingTipPlacementMode.Top,
            XamlRoot = host.XamlRoot,
        };
    }

    static Page? FindPage(DependencyObject? element)
    {
        for (var cur = element; cur != null; cur = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(cur))
        {
            if (cur is Page p) return p;
        }

        // No Page among the ancestors: use the page currently shown in the main window's root
        // frame.
        if (App.MainWindowInstance is MainWindow mw && mw.RootFrame?.Content is Page shellPage)
            return shellPage;

        return null;
    }

    static void ShowSafeDialog(FrameworkElement? anchor, string title, string message)
    {
        var page = anchor != null ? FindPage(anchor) : null;
        page ??= (App.MainWindowInstance as MainWindow)?.RootFrame?.Content as Page;

        // A dialog is the last resort; a page found from the anchor or the shell frame gets the
        // InfoBar instead, always with Informational severity, even for messages sent through
        // ShowError.
        if (page != null)
        {
            var bar = GetOrCreateInfoBar(page);
            bar.Title = title;
            bar.Message = message;
            bar.Severity = InfoBarSeverity.Informational;
            bar.IsOpen = true;
            bar.IsClosable = true;
            return;
        }

        var dialogRoot = anchor?.XamlRoot
            ?? (App.MainWindowInstance?.Content as FrameworkElement)?.XamlRoot;
        // With no XamlRoot from the anchor or the main window, nothing is shown.
        if (dialogRoot == null) return;

        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = dialogRoot,
        };
        // The returned task is not awaited, so this method returns before the dialog closes.
        ContentDialogGate.ShowAsync(dialog);
    }
}
