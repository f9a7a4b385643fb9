/*
 * Shows a blocking update screen, built in code and placed inside LayoutRoot, and fills it from a
 * ForceUpdateInfo that arrives through navigation or a direct Bind call. Bind sets the message,
 * the version line and the download URL, and it enables the update controls only when a URL is
 * present. Tapping "Update now" runs StartUpdateAsync. That method shuts down AppServices.Unity
 * and applies the package through WindowsAutoUpdateService, while a Progress callback drives the
 * bar and the status text, and then it exits the app. The _running flag blocks re-entry and
 * rebinding while an update is in flight, and _cts lets unloading the page cancel the download.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Helpers;
using BellaLio.App.Services;
using Microsoft.UI.Xaml.Navigation;

namespace BellaLio.App.Views;

public sealed partial class ForceUpdatePage : Page
{
    private readonly TextBlock MessageText;
    private readonly TextBlock VersionText;
    private readonly TextBlock StatusText;
    private readonly ProgressBar UpdateProgress;
    private readonly Button UpdateBtn;
    private readonly Button ManualBtn;
    /// <summary>
    /// Each update run gets a new source. OnUnloaded cancels and disposes it so a download does not
    /// outlive the page.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set when a download starts and cleared only if it fails or is cancelled. On success it stays
    /// set, because the app exits.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Stays empty until Bind sets it. An empty or whitespace URL keeps the update button disabled
    /// and the manual link hidden.
    /// </summary>
    private string _downloadUrl = "";

    public ForceUpdatePage()
    {
        // Must run first so that LayoutRoot exists before the card is added at the end of the
        // constructor.
        InitializeComponent();
        // The "as" cast yields null rather than throwing if the resource is not a Brush.
        Background = Application.Current.Resources["HomeBgTopBrush"] as Microsoft.UI.Xaml.Media.Brush;

        MessageText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 14,
            Foreground = Application.Current.Resources["SecondaryTextBrush"] as Microsoft.UI.Xaml.Media.Brush
        };
        VersionText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 12,
            Foreground = Application.Current.Resources["SecondaryTextBrush"] as Microsoft.UI.Xaml.Media.Brush
        };
        StatusText = new TextBlock
        {
            Text = "Tap “Update now” to download and install the latest version.",
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 13,
            Foreground = Application.Current.Resources["PrimaryTextBrush"] as Microsoft.UI.Xaml.Media.Brush
        };
        // The 0 to 1 range matches the Fraction values that the progress callback in
        // StartUpdateAsync writes into Value.
        UpdateProgress = new ProgressBar { Height = 8, Minimum = 0, Maximum = 1, IsIndeterminate = false, Value = 0 };
        UpdateBtn = new Button
        {
            Content = "Update now",
            Height = 48,
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        UpdateBtn.Click += Update_Click;
        // Starts collapsed. Bind shows it only when a download URL exists, and StartUpdateAsync
        // shows it again after a failure as a browser fallback.
        ManualBtn = new Button
        {
            Content = "Open download page",
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Foreground = Application.Current.Resources["SecondaryTextBrush"] as Microsoft.UI.Xaml.Media.Brush,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            FontSize = 13,
            Padding = new Thickness(8, 4, 8, 4)
        };
        ManualBtn.Click += Manual_Click;
        var exitBtn = new Button
        {
            Content = "Exit BellaLio",
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Application.Current.Resources["SecondaryTextBrush"] as Microsoft.UI.Xaml.Media.Brush,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            FontSize = 13,
            Padding = new Thickness(8, 4, 8, 4)
        };
        exitBtn.Click += Exit_Click;

        var stack = new StackPanel { Spacing = 16 };
        var logo = new Image { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Center };
        // The style and logo are applied on Loaded. The null check stops a repeated load from
        // recreating the bitmap.
        Loaded += (_, _) =>
        {
            if (Application.Current.Resources["ToolCtaButton"] is Style ctaStyle)
                UpdateBtn.Style = ctaStyle;
            if (logo.Source == null)
                logo.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                    new Uri("ms-appx:///Assets/Images/ic_obdefen_logo.png"));
        };
        stack.Children.Add(logo);
        stack.Children.Add(new TextBlock
        {
            Text = "Update required",
            FontSize = 26,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Application.Current.Resources["PrimaryTextBrush"] as Microsoft.UI.Xaml.Media.Brush
        });
        stack.Children.Add(MessageText);
        stack.Children.Add(VersionText);
        stack.Children.Add(StatusText);
        stack.Children.Add(UpdateProgress);
        stack.Children.Add(UpdateBtn);
        stack.Children.Add(ManualBtn);
        stack.Children.Add(exitBtn);

        var card = new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(28),
            MaxWidth = 480,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 229, 238, 248)),
            BorderThickness = new Thickness(1),
            Child = stack
        };

        LayoutRoot.Children.Add(card);

        // Unloading cancels any download still running.
        Unloaded += OnUnloaded;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter type is ignored. The button then stays enabled with an empty URL,
        // and StartUpdateAsync reports the missing URL when tapped.
        if (e.Parameter is AppVersionService.ForceUpdateInfo info)
            Bind(info);
    }

    public void Bind(AppVersionService.ForceUpdateInfo info)
    {
        // Ignored while an update runs, so a late navigation cannot swap the URL or re-enable
        // buttons mid-download.
        if (_running) return;
        MessageText.Text = info.Message;
        _downloadUrl = info.DownloadUrl;
        // The current-version part is fixed text, and a null MinVersionName shows as "?". For
        // example, "1.1.0" with code 30 gives "Required: 1.1.0 (30)".
        VersionText.Text = $"Your version: 1.0.23 (23) · " +
                           $"Required: {info.MinVersionName ?? "?"} ({info.MinVersionCode})";
        var hasUrl = !string.IsNullOrWhiteSpace(_downloadUrl);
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
        // Cancel comes before Dispose so the awaited download observes cancellation. Nulling the
        // field prevents a second dispose on a later run or unload.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// The task is discarded. StartUpdateAsync handles failures inside its own try block instead of
    /// letting them reach this handler.
    /// </summary>
    private void Update_Click(object sender, RoutedEventArgs e) => _ = StartUpdateAsync();

    private void Manual_Click(object sender, RoutedEventArgs e)
        => WindowsAutoUpdateService.OpenDownloadPage(_downloadUrl);

    private void Exit_Click(object sender, RoutedEventArgs e)
        => Application.Current.Exit();

    private async Task StartUpdateAsync()
    {
        // Second guard against double taps. Disabling the button happens only further down, after
        // this check passes.
        if (_running) return;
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

        // Any leftover source is cancelled and replaced, so each run has a fresh token.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // Progress<T> captures the UI synchronization context here on the UI thread, so the
        // callback can update controls directly.
        var progress = new Progress<WindowsAutoUpdateService.Progress>(p =>
        {
            // Fractions at or below 0, or at or above 0.999, show an indeterminate bar. For
            // example, 0.45 sets Value to 0.45 with a determinate bar, while 0 or 1.0 only spins
            // and leaves Value unchanged.
            UpdateProgress.IsIndeterminate = p.Fraction <= 0 || p.Fraction >= 0.999;
            if (p.Fraction > 0 && p.Fraction < 1) UpdateProgress.Value = p.Fraction;
            StatusText.Text = p.Status;
        });

        try
        {
            // Unity shutdown errors are swallowed so they cannot stop the update from proceeding.
            try { AppServices.Unity.Shutdown(); } catch { }

            await WindowsAutoUpdateService.ApplyFromDownloadUrlAsync(_downloadUrl, progress, token, 0);
            StatusText.Text =
                "Installing update… BellaLio will close and reopen. " +
                "If this screen returns, the download URL still has an older Setup — upload BellaLio-Setup with version 1.0.23.";
            UpdateProgress.IsIndeterminate = true;
            // A short pause lets the installing message render before the app exits.
            await Task.Delay(600);
            Application.Current.Exit();
        }
        catch (OperationCanceledException)
        {
            // Cancellation, such as the page unloading, restores the buttons and clears _running
            // so the user can retry.
            StatusText.Text = "Update cancelled.";
            UpdateBtn.IsEnabled = true;
            ManualBtn.Visibility = Visibility.Visible;
            UpdateProgress.IsIndeterminate = false;
            UpdateProgress.Value = 0;
            _running = false;
        }
        catch (Exception ex)
        {
            // Other failures show a friendly message, re-enable retry and offer the download page
            // as a fallback.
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
