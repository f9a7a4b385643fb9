/*
 * Routes a tool id to its page on the MainWindow shell after access checks from
 * AppServices.ToolAccess. Every refusal or error is reported as a blocked notice instead of being
 * thrown. TryLaunch wraps TryLaunchInner, which checks pending approval first, then a per-tool or
 * general access rule, and then picks a shell navigation method. The two CodeHub ids start a
 * background fetch of a URL and hand that URL to the system's URI launcher.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using BellaLio.App.Services;
using BellaLio.App.Views;
using Windows.System;

namespace BellaLio.App.Helpers;

public static class ToolLauncher
{
    /// <summary>
    /// Opens a tool page. CodeHub handoff runs in the background.
    /// </summary>
    public static bool TryLaunch(MainWindow shell, string toolId, FrameworkElement? anchor = null)
    {
        // Any exception from the checks or the navigation becomes a blocked notice showing its
        // message, and the method returns false.
        try
        {
            return TryLaunchInner(shell, toolId, anchor);
        }
        catch (Exception ex)
        {
            ShowBlockedOnUi(shell, ex.Message, anchor);
            return false;
        }
    }

    /// <summary>
    /// Shows a blocked message at the anchor, or on the window content through the dispatcher queue
    /// when no anchor is given.
    /// </summary>
    private static void ShowBlockedOnUi(MainWindow shell, string message, FrameworkElement? anchor)
    {
        // With an anchor, the notice is shown at once on the calling thread. Without one, it is
        // queued to the window's dispatcher, and it is dropped if the window content is not a
        // FrameworkElement.
        if (anchor is not null)
        {
            UiNotice.ShowBlocked(anchor, message);
            return;
        }

        shell.DispatcherQueue.TryEnqueue(() =>
        {
            var root = shell.Content as FrameworkElement;
            if (root is null) return;
            UiNotice.ShowBlocked(root, message);
        });
    }

    private static bool TryLaunchInner(MainWindow shell, string toolId, FrameworkElement? anchor)
    {
        // This runs before any id-specific rule, so a pending account is refused even for chat or
        // the dashboard.
        if (AppServices.ToolAccess.IsPendingApproval)
        {
            ShowBlockedOnUi(shell, "Your account is pending approval. You will get access soon.", anchor);
            return false;
        }

        // Talk With AI has its own access check. That path only reports the result and navigates
        // nowhere.
        if (toolId == "talk_with_ai")
            return TryLaunchTalk(shell, anchor);

        if (toolId == "chat_with_ai")
        {
            if (!AppServices.ToolAccess.CanUseChatWithAi())
            {
                ShowBlockedOnUi(shell, AppServices.ToolAccess.AccessBlockedMessage(), anchor);
                return false;
            }

            // A fresh chat is started before the chat page is shown.
            AppServices.Chat.NewChat(null);
            shell.GoChat();
            return true;
        }

        // Both ids are checked under the single access key "dashboard".
        if (toolId is "dashboard" or "student_dashboard")
        {
            if (!AppServices.ToolAccess.CanUse("dashboard"))
            {
                ShowBlockedOnUi(shell, AppServices.ToolAccess.AccessBlockedMessage(), anchor);
                return false;
            }

            shell.GoStudentDashboard();
            return true;
        }

        // Every remaining id, including ones the switch below does not name, must pass
        // CanUse(toolId).
        if (!AppServices.ToolAccess.CanUse(toolId))
        {
            ShowBlockedOnUi(shell, AppServices.ToolAccess.AccessBlockedMessage(), anchor);
            return false;
        }

        switch (toolId)
        {
            case "study_master":
                shell.GoStudyMasterHome();
                return true;
            case "syllabus_path":
                shell.GoMyBookHome();
                return true;
            case "learn_lang":
                shell.GoLearnLangHome();
                return true;
            case "test":
                shell.GoTestSetup();
                return true;
            case "logic_booster":
                shell.GoLogicBooster();
                return true;
            case "teachers":
                shell.GoTeachersHome();
                return true;
            case "career_launch":
                shell.NavigateTo(typeof(CareerLaunchPage), null);
                return true;
            case "bellalio_coder":
                shell.NavigateTo(typeof(BellaLioCoderPage), null);
                return true;
            case "codehub_projects":
                // This is fire-and-forget. The true result means the fetch started, not that
                // anything opened, and a failure shows up later as a notice.
                _ = OpenCodeHubHandoffAsync(shell, "internship", anchor);
                return true;
            case "codehub_learning":
                _ = OpenCodeHubHandoffAsync(shell, "courses", anchor);
                return true;
            default:
                // Any other allowed id goes to the generic tool page.
                shell.GoTool(toolId);
                return true;
        }
    }

    /// <summary>Talk With AI — checks access for the tool.</summary>
    public static bool TryLaunchTalk(MainWindow shell, FrameworkElement? anchor = null)
    {
        try
        {
            if (!AppServices.ToolAccess.CanUseTalkWithAi())
            {
                ShowBlockedOnUi(shell, AppServices.ToolAccess.AccessBlockedMessage(), anchor);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            ShowBlockedOnUi(shell, ex.Message, anchor);
            return false;
        }
    }

    private static async Task OpenCodeHubHandoffAsync(MainWindow shell, string mode, FrameworkElement? anchor)
    {
        try
        {
            // When ok is false, the second value is shown as the notice text.
            var (ok, url) = await CodeHubHandoff.FetchUrlAsync(mode, default);
            if (!ok)
            {
                ShowBlockedOnUi(shell, url, anchor);
                return;
            }
            // A malformed URL makes the Uri constructor throw, which the catch below reports. The
            // launch itself is not awaited, so its outcome is never checked.
            _ = Launcher.LaunchUriAsync(new Uri(url));
        }
        catch (Exception ex)
        {
            ShowBlockedOnUi(shell, ex.Message, anchor);
        }
    }
}
