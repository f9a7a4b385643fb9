using Microsoft.UI.Xaml.Media;

namespace BellaLio.App.Helpers;

/// <summary>
/// Surface tokens when the main window is in Talk With AI (dark chat) mode vs light sidebar/splash mode.
/// </summary>
public static class ChatChromeTheme
{
    public enum Mode
    {
        /// <summary>White/light content area (home splash, list pages, Artifacts, Search, etc.).</summary>
        Light,

        /// <summary>Talk With AI chat shell (top bar, sidebar, content, input strip).</summary>
        TalkDark
    }

    /// <summary>
    /// Shared process-wide state; starts in Light.
    /// </summary>
    private static Mode _mode = Mode.Light;
    public static event EventHandler? Changed;

    public static Mode Current
    {
        get => _mode;
        set
        {
            // Setting the same mode does not raise Changed, so handlers run only on real
            // transitions.
            if (_mode == value) {
                return;
            }

            _mode = value;
            // Static event with a null sender; subscribers hold no instance and must unsubscribe
            // themselves.
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    public static bool IsTalkDark => _mode == Mode.TalkDark;

    /// <summary>
    /// Picks which resource key to look up for the current mode; the brush itself is not resolved
    /// here.
    /// </summary>
    public static string BrushKey(string lightKey, string talkKey) =>
        IsTalkDark ? talkKey : lightKey;
}
