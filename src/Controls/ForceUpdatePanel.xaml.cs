/*
 * Blocking screen for a build below the required version. Bind fills it from a ForceUpdateInfo,
 * and the Update button downloads and applies the new installer through WindowsAutoUpdateService,
 * then exits the app. The _running flag guards both Bind and StartUpdateAsync, so a second click
 * or a rebind cannot disturb an update in progress, and it is cleared only when the update is
 * cancelled or fails. Each attempt gets a fresh CancellationTokenSource, and unloading the panel
 * cancels it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Services;
using BellaLio.App.Helpers;

namespace BellaLio.App.Controls;

public sealed partial class ForceUpdatePanel : UserControl
{
    /// <summary>
    /// Stays empty until Bind runs, and StartUpdateAsync treats an empty value as "no URL
    /// configured".
    /// </summary>
    private string _downloadUrl = "";
    /// <summary>
    /// Forwarded unchanged to ApplyFromDownloadUrlAsync.
    /// </summary>
    private int _minVersionCode;
    private CancellationTokenSource? _cts;
    private bool _running;

    public ForceUpdatePanel()
    {
        InitializeComponent();
        // The returned task is discarded, and StartUpdateAsync reports failures of the update
        // itself on screen through its own catch blocks.
        UpdateBtn.Click += (_, _) => _ = StartUpdateAsync();
        ManualBtn.Click += (_, _) => WindowsAutoUpdateService.OpenDownloadPage(_downloadUrl);
        ExitBtn.Click += (_, _) => Microsoft.UI.Xaml.Application.Current.Exit();
        Unloaded += OnUnloaded;
    }

    public void Bind(AppVersionService.ForceUpdateInfo info)
    {
        // Once an update is running, new info is ignored, so the URL and version code that the
        // download uses cannot change partway through.
        if (_running)
            return;

        MessageText.Text = info.Message;
        _downloadUrl = info.DownloadUrl;
        _minVersionCode = info.MinVersionCode;
        VersionText.Text =
            $"Your version: {AppVersionService.Current} ({AppVersionService.CurrentVersionCode}) · " +
            $"Required: {info.MinVersionName ?? "?"} ({info.MinVersionCode})";

        // A whitespace-only URL counts as missing, which matches the check in StartUpdateAsync.
        bool hasUrl = !string.IsNullOrWhiteSpace(_downloadUrl);
        UpdateBtn.IsEnabled = hasUrl;
        ManualBtn.Visibility = hasUrl ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = hasUrl
            ? "Tap “Update now” to download and install the latest version."
            : "No download URL is configured. Contact support.";

        UpdateProgress.IsIndeterminate = false;
        UpdateProgress.Value = 0;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Signals cancellation to the token of any running attempt, then drops the source so no
        // stale one remains.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task StartUpdateAsync()
    {
        if (_running)
            return;

        if (string.IsNullOrWhiteSpace(_downloadUrl))
        {
            StatusText.Text = "No download URL is configured. Contact support.";
            UpdateProgress.IsIndeterminate = false;
            UpdateProgress.Value = 0;
            return;
        }

        _running = true;
        UpdateBtn.IsEnabled = false;
        ManualBtn.Visibility = Visibility.Collapsed;
        UpdateProgress.IsIndeterminate = true;
        StatusText.Text = "Downloading update…";

        // Any source left from an earlier attempt is cancelled and disposed before this run
        // creates its own.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        var progress = new Progress<WindowsAutoUpdateService.Progress>(p =>
        {
            // The bar is indeterminate at the ends and shows real progress only in between. A
            // fraction of 0.5 shows 50%, while 0 or 0.9995 switch it to indeterminate and leave
            // Value unchanged.
            UpdateProgress.IsIndeterminate = p.Fraction <= 0 || p.Fraction >= 0.999;
            if (p.Fraction > 0 && p.Fraction < 1)
                UpdateProgress.Value = p.Fraction;
            StatusText.Text = p.Status;
        });

        try
        {
            try
            {
                // AppServices.Unity is shut down before installing. Any exception from it,
                // including the case where it was never initialized, is swallowed so the update
                // still goes ahead.
                AppServices.Unity.Shutdown();
            }
            catch
            {
                // ignore if unity was not initialized
            }

            await WindowsAutoUpdateService.ApplyFromDownloadUrlAsync(
                _downloadUrl,
                progress,
                token,
                _minVersionCode);

            StatusText.Text =
                "Installing update… BellaLio will close and reopen. If this screen returns, the download URL still has an older Setup — upload BellaLio-Setup with version " +
                AppVersionService.Current + ".";
            UpdateProgress.IsIndeterminate = true;
            // The short delay lets the installing message render before Exit. It uses
            // CancellationToken.None, so unloading the panel cannot cancel it.
            await Task.Delay(600, CancellationToken.None);
            Microsoft.UI.Xaml.Application.Current.Exit();
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including cancellation from unloading the panel, restores the ready
            // state and clears _running so the user can try again.
            StatusText.Text = "Update cancelled.";
            UpdateBtn.IsEnabled = true;
            ManualBtn.Visibility = Visibility.Visible;
            UpdateProgress.IsIndeterminate = false;
            UpdateProgress.Value = 0;
            _running = false;
        }
        catch (Exception ex)
        {
            // Any other failure shows a friendly message and relabels the manual button so the
            // user can fetch the installer from the download page.
            StatusText.Text = UiNotice.FriendlyMessage(ex.Message);
            UpdateBtn.IsEnabled = true;
            ManualBtn.Visibility = Visibility.Visible;
            ManualBtn.Content = "Open download page";
            UpdateProgress.IsIndeterminate = false;
            UpdateProgress.Value = 0;
            _running = false;
        }
    }
}
