namespace BellaLio.App.Helpers;

/// <summary>
/// Layout sizing for large displays (e.g. 34" ultrawide) without stretching text or forcing two columns.
/// </summary>
public static class PageLayoutMetrics
{
    public const double HorizontalPadding = 32;

    public const double BottomPadding = 32;
    public const double MinContentWidth = 320;
    public const double TwoColumnMinWidth = 800;

    /// <summary>Hard cap for large content cards.</summary>
    public const double AbsolutePageMaxWidth = 2200;

    /// <summary>Wide home / study chrome.</summary>
    public const double StudioShellMaxWidth = 2200;

    /// <summary>Wide settings shell to better match home/testing background span.</summary>
    public const double SettingsShellMaxWidth = 2200;

    /// <summary>Ideal readable width for single-column forms (cap; grows on very wide windows).</summary>
    public const double SettingsFormMaxWidth = 1100;

    public static bool UseTwoColumns(double viewportWidth, bool sidebarVisible = false, double sidebarWidth = 320)
    {
        double contentWidth = ContentWidth(viewportWidth, sidebarVisible, sidebarWidth);
        return PageLayoutHost.UseTwoColumns(contentWidth);
    }

    /// <summary>Available width inside the shell (viewport minus padding and optional sidebar).</summary>
    public static double ContentWidth(double viewportWidth, bool sidebarVisible = false, double sidebarWidth = 320,
        double minWidth = MinContentWidth)
    {
        // Example: a 1200 wide viewport with the sidebar shown gives 1200 - 64 - 320 = 816, just
        // enough for two columns; never below minWidth (320 unless given).
        double width = viewportWidth - (HorizontalPadding * 2);
        if (sidebarVisible)
            width -= sidebarWidth;
        return Math.Max(width, minWidth);
    }

    public static double PageMaxWidth(double viewportWidth, PageWidthRole role = PageWidthRole.Studio)
    {
        // Settings currently uses the same limits as Studio, not SettingsShellMaxWidth.
        var (min, abs, ratio) = role switch
        {
            PageWidthRole.Settings => (720.0, StudioShellMaxWidth, 0.92),
            PageWidthRole.Reading => (560.0, 1600.0, 0.88),
            PageWidthRole.Studio => (720.0, StudioShellMaxWidth, 0.92),
            _ => (720.0, StudioShellMaxWidth, 0.92)
        };

        // A width that has not been measured yet (0 or less) falls back to the role's maximum.
        if (viewportWidth <= 0)
            return abs;

        // Example for Studio: 1000 × 0.92 = 920; 500 gives 720 (minimum); 3000 gives 2200 (cap).
        return Math.Clamp(viewportWidth * ratio, min, abs);
    }

    /// <summary>Main single-column content column width inside a shell.</summary>
    public static double SettingsFormWidth(double contentWidth)
    {
        // Example: 1000 × 0.72 = 720; narrow shells get 480 at least, and very wide ones stop at
        // 1100.
        return Math.Clamp(contentWidth * 0.72, 480, SettingsFormMaxWidth);
    }

    public static double ChatBubbleMaxWidth(double contentWidth)
    {
        return Math.Clamp(contentWidth * 0.78, 240, 1400);
    }

    /// <summary>
    /// Range 1.0–1.25 only.
    /// </summary>
    public static double UiDensity(double contentWidth)
    {
        if (contentWidth < 1400) return 1.0;
        if (contentWidth < 1800) return 1.15;
        return 1.25;
    }

    public static double Scale(double baseValue, double contentWidth)
    {
        // Rounded to whole pixels. Example: base 14 at 1500 width gives 14 × 1.15 = 16.1, which
        // becomes 16.
        return Math.Round(baseValue * UiDensity(contentWidth));
    }

    public static int HomeAppColumns(double contentWidth)
    {
        if (contentWidth < 480) return 3;
        if (contentWidth < 640) return 4;
        if (contentWidth < 860) return 5;
        if (contentWidth < 1080) return 6;
        if (contentWidth < 1320) return 7;
        if (contentWidth < 1600) return 8;
        // The count jumps from 8 to 10, skipping 9.
        if (contentWidth < 1900) return 10;
        return 12;
    }

    public static int SubjectGridColumns(double contentWidth)
    {
        if (contentWidth < 560) return 2;
        if (contentWidth < 820) return 3;
        // SettingsFormMaxWidth (1100) is reused here as a width threshold.
        if (contentWidth < SettingsFormMaxWidth) return 4;
        if (contentWidth < 1400) return 5;
        if (contentWidth < 1800) return 6;
        if (contentWidth < 2100) return 7;
        return 8;
    }

    public enum PageWidthRole
    {
        Studio,
        Settings,
        Reading
    }
}
