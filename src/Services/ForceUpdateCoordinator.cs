/*
 * Shows the force-update screen at most once at a time. _running is an atomic flag, so calls made
 * while one is pending are dropped. HandleAsync queues ShowForceUpdate on the main window's
 * dispatcher and opens the download page if that throws. The flag is reset when there is no main
 * window, when enqueuing throws, or after the queued work ends.
 */
using Microsoft.UI.Dispatching;

namespace BellaLio.App.Services;

/// <summary>Shows the in-app update screen on the main window.</summary>
public static class ForceUpdateCoordinator
{
    private static int _running;

    public static void Handle(AppVersionService.ForceUpdateInfo info)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1)
            return;

        // HandleAsync only queues work and returns a completed task.
        _ = HandleAsync(info);
    }

    public static Task HandleAsync(AppVersionService.ForceUpdateInfo info)
    {
        try
        {
            if (App.MainWindowInstance is not MainWindow window)
            {
                Interlocked.Exchange(ref _running, 0);
                return Task.CompletedTask;
            }

            window.DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    window.ShowForceUpdate(info);
                }
                catch (Exception)
                {
                    try
                    {
                        WindowsAutoUpdateService.OpenDownloadPage(info.DownloadUrl);
                    }
                    catch
                    {
                        // ignore
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _running, 0);
                }
            });
        }
        catch (Exception)
        {
            Interlocked.Exchange(ref _running, 0);
        }

        return Task.CompletedTask;
    }
}
