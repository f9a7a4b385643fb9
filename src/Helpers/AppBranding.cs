using Microsoft.UI.Windowing;
using BellaLio.App.Interop;

namespace BellaLio.App.Helpers;

/// <summary>
/// ObdeFen logo, display name, copyright notice, window title and window icon.
/// </summary>
public static class AppBranding
{
    /// <summary>Logo path (XAML uses the same URI for Image.Source).</summary>
    public const string LogoImageUri = "ms-appx:///Assets/Images/ic_obdefen_logo.png";

    /// <summary>
    /// Also used as the prefix of WindowTitle.
    /// </summary>
    public const string DisplayName = "BellaLio - By ObdeFen Solutions";
    public const string CompanyLegalName = "ObdeFen Solutions LLP";

    /// <summary>
    /// Year comes from the local clock each time it is read, so it rolls over without a rebuild.
    /// </summary>
    public static string CopyrightNotice =>
        $"© {DateTime.Now.Year} {CompanyLegalName}. All rights reserved.";

    /// <summary>Always shows app name + version so you can confirm which build is running.</summary>
    public static string WindowTitle =>
        $"{DisplayName} · {AppReleaseInfo.VersionName} ({AppReleaseInfo.VersionCode})";

    /// <summary>
    /// Icon handles are kept in statics for the life of the process while the window uses them.
    /// </summary>
    private static nint s_hIconBig = nint.Zero;
    private static nint s_hIconSmall = nint.Zero;

    /// <summary>Sets the taskbar / title-bar icon from Assets/AppIcon.ico (Windows only).</summary>
    public static void ApplyWindowIcon(AppWindow appWindow)
    {
        string? path = ResolveIconPath();
        if (path is null)
            return;

        // SetIcon and LoadImage both get the absolute path, since candidates may contain "..".
        string fullPath = Path.GetFullPath(path);
        try
        {
            appWindow.SetIcon(fullPath);
        }
        catch
        {
            // SetIcon can fail; still apply HWND icons below.
        }

        try
        {
            // No HWND means the window is not realized yet; AppWindow.SetIcon above is the only
            // icon applied.
            nint hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(appWindow.Id);
            if (hwnd == nint.Zero)
                return;

            // System metrics are floored at 16 and 32 pixels so a zero from a failed query never
            // asks LoadImage for a 0-size icon.
            int cxSmall = Math.Max(16, Win32.GetSystemMetrics(Win32.SM_CXSMICON));
            int cySmall = Math.Max(16, Win32.GetSystemMetrics(Win32.SM_CYSMICON));
            int cx = Math.Max(32, Win32.GetSystemMetrics(Win32.SM_CXICON));
            int cy = Math.Max(32, Win32.GetSystemMetrics(Win32.SM_CYICON));

            nint hBig = Win32.LoadImage(nint.Zero, fullPath, Win32.IMAGE_ICON, cx, cy, Win32.LR_LOADFROMFILE | Win32.LR_DEFAULTCOLOR);
            nint hSmall = Win32.LoadImage(nint.Zero, fullPath, Win32.IMAGE_ICON, cxSmall, cySmall, Win32.LR_LOADFROMFILE | Win32.LR_DEFAULTCOLOR);

            // Each size is sent only if it loaded; a failed load leaves that slot as it was.
            if (hBig != nint.Zero)
            {
                Win32.SendMessage(hwnd, Win32.WM_SETICON, Win32.ICON_BIG, hBig);
                s_hIconBig = hBig;
            }

            if (hSmall != nint.Zero)
            {
                Win32.SendMessage(hwnd, Win32.WM_SETICON, Win32.ICON_SMALL, hSmall);
                s_hIconSmall = hSmall;
            }
        }
        catch
        {
            // Window may not be realized yet.
        }
    }

    /// <summary>Resolved .ico path for window icon and taskbar (null if missing).</summary>
    public static string? ResolveIconPath()
    {
        // Files of 1024 bytes or less are skipped, so an empty or stub .ico is not chosen.
        const long minIcoBytes = 1024;
        string baseDir = AppContext.BaseDirectory;
        // Output folder first, then three and four levels up, which reaches the project Assets
        // folder when run from a build directory.
        string[] candidates =
        {
            Path.Combine(baseDir, "Assets", "AppIcon.ico"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Assets", "AppIcon.ico")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "Assets", "AppIcon.ico")),
        };
        foreach (string path in candidates)
        {
            if (!File.Exists(path))
                continue;
            var fi = new FileInfo(path);
            if (fi.Length > minIcoBytes)
                return path;
        }

        return null;
    }
}
