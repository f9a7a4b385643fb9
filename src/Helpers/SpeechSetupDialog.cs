/*
 * Shows a speech or microphone setup alert and can send the user to the matching Windows Settings
 * page. An exception is first classified by SpeechSetupRequiredException.TryWrap into a message, a
 * settings URI and detail text. ShowMessageAsync then runs on the dispatcher. It picks the body
 * and title from the URI, then tries an in-place overlay in the nearest Panel. If there is no
 * panel, it falls back to a ContentDialog on a resolved XamlRoot. Either path launches the URI
 * only when the user picks "Open Settings".
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BellaLio.App.Helpers;

/// <summary>
/// In-app alert when speech/mic setup is required.
/// Shown as an overlay in the nearest host panel, falling back to a content dialog.
/// </summary>
public static class SpeechSetupDialog
{
    /// <summary>
    /// Exceptions that TryWrap recognizes use their own settings URI and detail text. Any other
    /// exception goes to the microphone privacy page, and since no detail text is passed,
    /// ResolveDetailMessage makes the body the fixed microphone instructions.
    /// </summary>
    public static Task ShowAsync(Exception ex, FrameworkElement? placementHost = null, XamlRoot? xamlRoot = null)
    {
        if (SpeechSetupRequiredException.TryWrap(ex, out var setup))
        {
            return ShowAsync(setup!, placementHost, xamlRoot);
        }

        return ShowMessageAsync(
            string.IsNullOrWhiteSpace(ex.Message)
                ? "Microphone could not start. Check Windows Privacy settings for Microphone and Speech."
                : ex.Message,
            "ms-settings:privacy-microphone",
            placementHost,
            xamlRoot);
    }

    /// <summary>
    /// Forwards the exception's own message, URI and detail text unchanged, so a null SettingsUri
    /// gives a dialog with only an OK button.
    /// </summary>
    public static Task ShowAsync(SpeechSetupRequiredException setup, FrameworkElement? placementHost = null, XamlRoot? xamlRoot = null)
    {
        return ShowMessageAsync(setup.Message, setup.SettingsUri, placementHost, xamlRoot, setup.DetailMessage);
    }

    public static Task ShowMessageAsync(
        string message,
        string? settingsUri = null,
        FrameworkElement? placementHost = null,
        XamlRoot? xamlRoot = null,
        string? detailMessage = null)
    {
        // Everything inside this lambda is wrapped in try/catch, so a failure while building or
        // showing the UI is logged here instead of rethrown.
        return DispatcherHelper.RunAsync(async () =>
        {
            try
            {
                // The body is resolved once and shared by both the overlay and the dialog path, so
                // both show the same text.
                var bodyText = ResolveDetailMessage(message, settingsUri, detailMessage);
                // An overlay in a host panel takes priority; the ContentDialog is only the
                // fallback when no panel is found.
                var root = FindHostPanel(placementHost);
                if (root != null)
                {
                    await ShowInPanelAsync(FriendlyTitle(settingsUri), bodyText, settingsUri, root);
                    return;
                }

                // XamlRoot fallback order is the explicit argument, then the host element's root,
                // then the main window content's root; if all are null the alert is dropped
                // silently.
                var xr = xamlRoot ?? placementHost?.XamlRoot ?? App.MainWindowInstance?.Content?.XamlRoot;
                if (xr == null)
                {
                    return;
                }

                var dialog = new ContentDialog
                {
                    Title = FriendlyTitle(settingsUri),
                    Content = bodyText,
                    CloseButtonText = "OK",
                    XamlRoot = xr
                };
                // Without a non-blank URI the dialog keeps only the OK close button, so a Primary
                // result can only come from this branch.
                if (!string.IsNullOrWhiteSpace(settingsUri))
                {
                    dialog.PrimaryButtonText = "Open Settings";
                    dialog.DefaultButton = ContentDialogButton.Primary;
                }

                var result = await ContentDialogGate.ShowAsync(dialog);
                if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(settingsUri))
                {
                    _ = Windows.System.Launcher.LaunchUriAsync(new Uri(settingsUri));
                }
            }
            catch (Exception dialogEx)
            {
                // Swallows every failure after logging it, so callers awaiting the returned task
                // are not faulted by UI errors caught here.
                DebugLog.Info("Speech setup dialog skipped: " + dialogEx.Message);
            }
        });
    }

    /// <summary>
    /// Returns the element itself if it is a Panel, then a ContentControl's Panel content, then the
    /// nearest Panel ancestor. For example, a Button inside a StackPanel inside a Grid yields the
    /// StackPanel.
    /// </summary>
    private static Panel? FindHostPanel(FrameworkElement? element)
    {
        if (element == null)
        {
            return null;
        }

        if (element is Panel panel)
        {
            return panel;
        }

        if (element is ContentControl contentControl && contentControl.Content is Panel contentPanel)
        {
            return contentPanel;
        }

        // The walk starts at the parent because the element itself was already checked above.
        DependencyObject? node = element.Parent;
        while (node != null)
        {
            if (node is Panel hostPanel)
            {
                return hostPanel;
            }

            // The walk stops at the first ancestor that is not a FrameworkElement, returning null,
            // since only FrameworkElement exposes Parent here.
            node = node is FrameworkElement fe ? fe.Parent : null;
        }

        return null;
    }

    /// <summary>
    /// Builds a modal-looking overlay from a full-size translucent backdrop and a centered card,
    /// then waits until one of its buttons is clicked.
    /// </summary>
    private static async Task ShowInPanelAsync(string title, string message, string? settingsUri, Panel panel)
    {
        // The task completes with true for "Open Settings" and false for "OK". TrySetResult
        // ignores later clicks, so a double click cannot throw.
        var tcs = new TaskCompletionSource<bool>();

        var backdrop = new Grid
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(168, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        var card = new Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 229, 231, 235)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            MaxWidth = 340,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12)
        };

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 16,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 17, 24, 39))
        });
        body.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 18,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 55, 65, 81))
        });

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };

        if (!string.IsNullOrWhiteSpace(settingsUri))
        {
            var openSettings = new Button { Content = "Open Settings" };
            openSettings.Click += (_, _) => tcs.TrySetResult(true);
            actions.Children.Add(openSettings);
        }

        var ok = new Button { Content = "OK" };
        ok.Click += (_, _) => tcs.TrySetResult(false);
        actions.Children.Add(ok);

        body.Children.Add(actions);
        card.Child = body;
        backdrop.Children.Add(card);
        // The overlay is appended as the panel's last child, and the high ZIndex keeps it drawn
        // above siblings with lower ZIndex values.
        panel.Children.Add(backdrop);
        Canvas.SetZIndex(backdrop, 5000);

        // There is no other completion path, so the overlay stays until a button is clicked, and
        // the caller's task stays pending until then.
        var openSettingsRequested = await tcs.Task;
        // The overlay is removed before the URI launch, so the panel is restored even if the user
        // chose Settings.
        panel.Children.Remove(backdrop);

        if (openSettingsRequested && !string.IsNullOrWhiteSpace(settingsUri))
        {
            _ = Windows.System.Launcher.LaunchUriAsync(new Uri(settingsUri));
        }
    }

    /// <summary>
    /// Detail text wins when present. Otherwise the three known settings URIs map to fixed
    /// instructions, and any other URI, including null, falls back to the plain message.
    /// </summary>
    private static string ResolveDetailMessage(string message, string? settingsUri, string? detailMessage)
    {
        if (!string.IsNullOrWhiteSpace(detailMessage))
        {
            return detailMessage!;
        }

        return settingsUri switch
        {
            "ms-settings:privacy-microphone" => "BellaLio is a desktop app — it may not appear in the app list. Turn these ON in Windows Settings:\n\nPrivacy & security → Microphone:\n• Microphone access\n• Let apps access your microphone\n• Let desktop apps access your microphone\n\nPrivacy & security → Speech:\n• Online speech recognition\n\nRestart BellaLio, tap the mic again, and choose Allow if Windows asks.",
            "ms-settings:privacy-speech" => "Turn on Settings → Privacy → Speech → Online speech recognition.\n\nThen restart BellaLio and try the mic again.",
            "ms-settings:regionlanguage" => "Install speech recognition for your language:\n\nSettings → Time & language → Language & region → your language → Options → download Speech and Enhanced speech recognition.\n\nRestart BellaLio after installing.",
            _ => message
        };
    }

    /// <summary>
    /// The title keys only on the URI; a null or unknown URI gives the generic "Microphone
    /// unavailable" title.
    /// </summary>
    private static string FriendlyTitle(string? settingsUri)
    {
        return settingsUri switch
        {
            "ms-settings:privacy-microphone" => "Microphone access needed",
            "ms-settings:privacy-speech" => "Speech recognition needed",
            "ms-settings:regionlanguage" => "Speech language needed",
            _ => "Microphone unavailable"
        };
    }
}

/// <summary>
/// User-facing speech setup error carrying a Windows Settings URI and optional detail text.
/// </summary>
public sealed class SpeechSetupRequiredException : Exception
{
    public const uint HResultPrivacyStatementDeclined = 0x80045509;
    private readonly string? _settingsUri;
    private readonly string? _detailMessage;

    public string? SettingsUri => _settingsUri;
    public string? DetailMessage => _detailMessage;

    public SpeechSetupRequiredException(string message, string? settingsUri, string? detailMessage = null)
        : base(message)
    {
        _settingsUri = settingsUri;
        _detailMessage = detailMessage;
    }

    /// <summary>
    /// Checks run in order and the first match wins. A message containing both "privacy statement"
    /// and "microphone" therefore maps to the speech page. An UnauthorizedAccessException whose
    /// message says "access is denied" takes the message branch, not the type branch.
    /// </summary>
    public static bool TryWrap(Exception ex, out SpeechSetupRequiredException? wrapped)
    {
        wrapped = null;
        if (ex is SpeechSetupRequiredException already)
        {
            wrapped = already;
            return true;
        }

        // The unchecked cast is needed because the uint constant exceeds int.MaxValue, while
        // Exception.HResult is an int.
        if (ex.HResult == unchecked((int)HResultPrivacyStatementDeclined) ||
            ex.Message.Contains("privacy policy", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("privacy statement", StringComparison.OrdinalIgnoreCase))
        {
            wrapped = new SpeechSetupRequiredException(
                "Turn on online speech recognition in Windows Settings (Privacy → Speech). Enable “Online speech recognition”, then try the mic again.",
                "ms-settings:privacy-speech",
                "Turn on Settings → Privacy → Speech → Online speech recognition.\n\nThen restart BellaLio and try the mic again.");
            return true;
        }

        // Message matching is case-insensitive substring search, so any wording containing these
        // phrases is treated as a microphone permission problem.
        if (ex.Message.Contains("microphone", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("audio capture", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("access is denied", StringComparison.OrdinalIgnoreCase))
        {
            wrapped = new SpeechSetupRequiredException(
                "Allow microphone access for BellaLio in Windows Settings (Privacy → Microphone), then try the mic again.",
                "ms-settings:privacy-microphone",
                "BellaLio is a desktop app — it may not appear in the app list. Turn these ON in Windows Settings:\n\nPrivacy & security → Microphone:\n• Microphone access\n• Let apps access your microphone\n• Let desktop apps access your microphone\n\nPrivacy & security → Speech:\n• Online speech recognition\n\nRestart BellaLio, tap the mic again, and choose Allow if Windows asks.");
            return true;
        }

        // Reached only when the message matched none of the phrases above, so this fallback uses
        // its own shorter message.
        if (ex is UnauthorizedAccessException)
        {
            wrapped = new SpeechSetupRequiredException(
                "BellaLio cannot use the microphone. Check Windows Privacy settings for Microphone and Speech.",
                "ms-settings:privacy-microphone",
                "BellaLio is a desktop app — it may not appear in the app list. Turn these ON in Windows Settings:\n\nPrivacy & security → Microphone:\n• Microphone access\n• Let apps access your microphone\n• Let desktop apps access your microphone\n\nPrivacy & security → Speech:\n• Online speech recognition\n\nRestart BellaLio, tap the mic again, and choose Allow if Windows asks.");
            return true;
        }

        return false;
    }
}
