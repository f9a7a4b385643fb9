/*
 * Passes every ContentDialog shown through this helper behind a one-slot semaphore, so they open
 * one after another. Failures that report a dialog already open, or a dialog not properly started,
 * come back as ContentDialogResult.None instead of an exception.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Controls;

namespace BellaLio.App.Helpers;

public static class ContentDialogGate
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);

        // ConfigureAwait(true) resumes on the captured context, so the dialog is shown from the
        // caller's UI thread.
        await Gate.WaitAsync().ConfigureAwait(true);
        try
        {
            return await dialog.ShowAsync();
        }
        catch (COMException ex) when (IsSingleDialogOrWinUiDeadlock(ex))
        {
            return ContentDialogResult.None;
        }
        catch (Exception ex) when (ex.Message.Contains("single ContentDialog", StringComparison.OrdinalIgnoreCase) ||
                                   ex.Message.Contains("not properly started", StringComparison.OrdinalIgnoreCase))
        {
            return ContentDialogResult.None;
        }
        finally
        {
            // The slot is released even when ShowAsync throws, so later dialogs are not blocked
            // for good.
            Gate.Release();
        }
    }

    /// <summary>
    /// A COMException matches either by its HRESULT or by the same message text the general catch
    /// checks.
    /// </summary>
    private static bool IsSingleDialogOrWinUiDeadlock(COMException ex) =>
        ex.HResult == unchecked((int)0x8000000E)
        || ex.Message.Contains("single ContentDialog", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("not properly started", StringComparison.OrdinalIgnoreCase);
}
