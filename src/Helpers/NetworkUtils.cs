/*
 * Checks whether the device has internet access through the Windows connectivity API and shows
 * modal dialogs for offline and speech errors. ShowNoInternetMessageIfOffline calls IsConnected
 * and starts the offline dialog without awaiting it, and TtsUnavailableMessage also picks its text
 * by calling IsConnected. Both dialog methods need the main window's XamlRoot, hand the dialog to
 * ContentDialogGate, and log any failure instead of throwing.
 */
using Microsoft.UI.Xaml.Controls;

namespace BellaLio.App.Helpers;

public static class NetworkUtils
{
    public const string NoInternetMessage = "No internet connection. Please turn on Wi‑Fi or mobile data, then try again.";

    public static bool IsConnected()
    {
        try
        {
            var profile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            if (profile == null)
                return false;
            var level = profile.GetNetworkConnectivityLevel();
            // Only full internet access counts, so local-only or constrained levels return false.
            return level == Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess;
        }
        catch
        {
            // A failing query is treated as connected, so no offline message is raised.
            return true;
        }
    }

    public static bool ShowNoInternetMessageIfOffline()
    {
        if (IsConnected())
            return false;
        // The task is discarded, so the dialog opens in the background while the caller gets true
        // at once and can stop its action.
        _ = ShowNoInternetMessageAsync();
        return true;
    }

    public static async Task ShowNoInternetMessageAsync()
    {
        try
        {
            var xaml = App.MainWindowInstance?.Content?.XamlRoot;
            // Without a window or window content there is nowhere to host the dialog, so nothing
            // is shown.
            if (xaml == null)
                return;
            var dialog = new ContentDialog
            {
                Title = "No internet",
                Content = NoInternetMessage,
                CloseButtonText = "OK",
                XamlRoot = xaml
            };
            await ContentDialogGate.ShowAsync(dialog);
        }
        catch (Exception ex)
        {
            DebugLog.Info("No-internet dialog skipped: " + ex.Message);
        }
    }

    public static string TtsUnavailableMessage()
    {
        if (!IsConnected())
            return NoInternetMessage;
        return "Unable to connect. Check your internet and try again.";
    }

    public static async Task ShowTtsErrorMessageAsync(string message)
    {
        try
        {
            var xaml = App.MainWindowInstance?.Content?.XamlRoot;
            if (xaml == null)
                return;
            var dialog = new ContentDialog
            {
                Title = "Speech unavailable",
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = xaml
            };
            await ContentDialogGate.ShowAsync(dialog);
        }
        catch (Exception ex)
        {
            DebugLog.Info("TTS error dialog skipped: " + ex.Message);
        }
    }
}
