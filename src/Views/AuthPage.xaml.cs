/*
 * Runs the sign-in screen, which switches one form between sign-in, sign-up and a new-device code
 * step. Three flags hold the page state: _isSignUp picks the mode, _awaitingDeviceOtp overrides
 * that mode while a code is pending, and _modeAnimBusy stops mode toggles from overlapping.
 * RefreshMode reads these flags to set every label and field visibility, so each change to them is
 * followed by a call to it. Primary_Click checks the input and calls the auth service. A
 * DeviceOtpRequiredException from that call moves the page into the code step, and the next click
 * sends the code back with the stored token. All errors and notices share the one ErrorBar.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class AuthPage : Page
{
    /// <summary>
    /// True while the form shows sign-up; when a device code is pending, the code-step layout takes
    /// precedence over this flag.
    /// </summary>
    private bool _isSignUp;
    /// <summary>
    /// Stays set across a whole fade-out and fade-in pair, so a second toggle click is dropped
    /// instead of flipping the mode mid-animation.
    /// </summary>
    private bool _modeAnimBusy;
    private bool _awaitingDeviceOtp;
    /// <summary>
    /// Token and email copied from the DeviceOtpRequiredException; Primary_Click sends both back
    /// with the typed code, and CancelOtp_Click clears them.
    /// </summary>
    private string? _deviceOtpToken;
    private string? _deviceOtpEmail;

    public AuthPage()
    {
        InitializeComponent();
        // Runs before Loaded so the first frame already shows sign-in mode, because _isSignUp
        // starts false.
        RefreshMode();
        Loaded += AuthPage_Loaded;
    }

    private void AuthPage_Loaded(object sender, RoutedEventArgs e)
    {
        EntranceStoryboard.Begin();
        FormFieldChrome.ApplyLight(EmailBox);
        FormFieldChrome.ApplyLight(FullNameBox);
        FormFieldChrome.ApplyLight(MobileBox);
        FormFieldChrome.ApplyLight(RoleCombo);
        FormFieldChrome.ApplyLight(DeviceOtpBox);
        CopyrightFooter.Text = AppBranding.CopyrightNotice;

        // A sign-out message takes precedence over a revoke message. The revoke message is cleared
        // whenever one exists, even when the sign-out message is the one shown.
        var signOutMsg = AppServices.Auth.ConsumePendingSignOutMessage();
        var revokeMsg = AppServices.ToolAccess.PendingRevokeMessage;
        if (!string.IsNullOrWhiteSpace(revokeMsg))
            AppServices.ToolAccess.ClearPendingRevokeMessage();
        var message = !string.IsNullOrWhiteSpace(signOutMsg) ? signOutMsg : revokeMsg;
        if (string.IsNullOrWhiteSpace(message)) return;
        ErrorBar.Severity = InfoBarSeverity.Informational;
        ErrorBar.Message = message;
        ErrorBar.IsOpen = true;
    }

    private void RefreshMode()
    {
        // Each text has three cases and the code step is checked first: with _awaitingDeviceOtp
        // and _isSignUp both true, the title is still "Verify new device".
        TitleText.Text = _awaitingDeviceOtp
            ? "Verify new device"
            : (_isSignUp ? "Create account" : "Welcome back");
        SubtitleText.Text = _awaitingDeviceOtp
            ? "Enter the code we emailed to finish signing in here."
            : (_isSignUp
                ? "Create your BellaLio account. We’ll email a verification link."
                : "Sign in to continue");
        PrimaryBtn.Content = _awaitingDeviceOtp
            ? "Verify & sign in here"
            : (_isSignUp ? "Create account" : "Sign in");
        PasswordBox.PlaceholderText = _isSignUp ? "Password (min 8 characters)" : "Password";
        // Fields used only for sign-up show only when sign-up is selected and no code is pending.
        var signUpUi = _isSignUp && !_awaitingDeviceOtp;
        FullNameBox.Visibility = signUpUi ? Visibility.Visible : Visibility.Collapsed;
        ConfirmPasswordBox.Visibility = signUpUi ? Visibility.Visible : Visibility.Collapsed;
        MobileBox.Visibility = signUpUi ? Visibility.Visible : Visibility.Collapsed;
        RoleCombo.Visibility = signUpUi ? Visibility.Visible : Visibility.Collapsed;
        ForgotPasswordBtn.Visibility = _isSignUp || _awaitingDeviceOtp ? Visibility.Collapsed : Visibility.Visible;
        SignUpConsentPanel.Visibility = signUpUi ? Visibility.Visible : Visibility.Collapsed;
        // Leaving sign-up wipes the fields used only for sign-up, consent included, so switching
        // back starts blank; the email and password boxes are kept.
        if (!_isSignUp)
        {
            LegalConsentCheck.IsChecked = false;
            ConfirmPasswordBox.Password = "";
            FullNameBox.Text = "";
            MobileBox.Text = "";
            RoleCombo.SelectedIndex = -1;
        }

        // During the code step the password is hidden, the email is locked and the mode toggle is
        // hidden, so the mode cannot change while a code is pending.
        PasswordBox.Visibility = _awaitingDeviceOtp ? Visibility.Collapsed : Visibility.Visible;
        EmailBox.IsEnabled = !_awaitingDeviceOtp;
        DeviceOtpPanel.Visibility = _awaitingDeviceOtp ? Visibility.Visible : Visibility.Collapsed;
        ToggleModeBtn.Visibility = _awaitingDeviceOtp ? Visibility.Collapsed : Visibility.Visible;
        ToggleModeBtn.Content = _isSignUp ? "Already have an account? Sign in" : "Don't have an account? Sign up";
        ContactSupportBtn.Content = "Contact support";
    }

    private void ShowDeviceOtp(DeviceOtpRequiredException otp)
    {
        _awaitingDeviceOtp = true;
        _deviceOtpToken = otp.OtpToken;
        _deviceOtpEmail = otp.Email;
        DeviceOtpBox.Text = "";
        // Falls back to generic wording when no device name came with the challenge, e.g. "active
        // on another device".
        var other = string.IsNullOrWhiteSpace(otp.OtherDeviceName) ? "another device" : otp.OtherDeviceName;
        DeviceOtpHintText.Text =
            $"This account is active on {other}. We emailed a 6-digit code to {otp.Email}. " +
            "Enter it to sign in here and sign out the other device.";
        ErrorBar.Severity = InfoBarSeverity.Informational;
        ErrorBar.Message = "Check your email for the login code.";
        ErrorBar.IsOpen = true;
        RefreshMode();
    }

    private void CancelOtp_Click(object sender, RoutedEventArgs e)
    {
        // Drops the pending token so a later Verify click cannot reuse it. The mode flag is
        // untouched, so the page returns to whichever mode was active.
        _awaitingDeviceOtp = false;
        _deviceOtpToken = null;
        _deviceOtpEmail = null;
        DeviceOtpBox.Text = "";
        ErrorBar.IsOpen = false;
        RefreshMode();
    }

    private async void ToggleMode_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a fade is running or a code is pending.
        if (_modeAnimBusy || _awaitingDeviceOtp) return;
        _modeAnimBusy = true;
        ErrorBar.IsOpen = false;
        try
        {
            await PlayStoryboardAsync(ModeFadeOutStoryboard);
            // The flip and the refresh happen between the two fades, while the content is faded
            // out.
            _isSignUp = !_isSignUp;
            RefreshMode();
            await PlayStoryboardAsync(ModeFadeInStoryboard);
        }
        finally
        {
            // Restores full opacity even if an await throws, so the form is not left invisible.
            ModeContentPanel.Opacity = 1;
            _modeAnimBusy = false;
        }
    }

    private static Task PlayStoryboardAsync(Storyboard storyboard)
    {
        // Turns the storyboard's Completed event into a task. The handler unsubscribes itself, so
        // repeated plays of the same storyboard don't stack handlers.
        var tcs = new TaskCompletionSource();
        // Stopping first resets any run already in progress before Begin starts a new one.
        storyboard.Stop();
        void OnCompleted(object? s, object e)
        {
            storyboard.Completed -= OnCompleted;
            tcs.TrySetResult();
        }

        storyboard.Completed += OnCompleted;
        storyboard.Begin();
        return tcs.Task;
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        ErrorBar.IsOpen = false;
        // Disabled for the whole async call to block double submits; the finally block re-enables
        // it on every path, including the early returns.
        PrimaryBtn.IsEnabled = false;
        try
        {
            if (_awaitingDeviceOtp)
            {
                var otpCode = DeviceOtpBox.Text.Trim();
                // Rejects codes shorter than 4 characters before calling the service.
                if (otpCode.Length < 4)
                    throw new InvalidOperationException("Enter the 6-digit code from your email.");
                if (string.IsNullOrWhiteSpace(_deviceOtpToken))
                    throw new InvalidOperationException("Request a new login code first.");
                // Uses the email from the challenge and falls back to the email box only when none
                // was given.
                await AppServices.Auth.VerifyDeviceOtpAsync(
                    _deviceOtpToken,
                    otpCode,
                    _deviceOtpEmail ?? EmailBox.Text.Trim());
                _awaitingDeviceOtp = false;
                (App.MainWindowInstance as MainWindow)?.GoHome();
                return;
            }

            var email = EmailBox.Text.Trim();
            var password = PasswordBox.Password;
            if (string.IsNullOrWhiteSpace(email))
                throw new InvalidOperationException("Please enter your email");
            if (!email.Contains('@') || !email.Contains('.'))
                throw new InvalidOperationException("Please enter a valid email address");
            if (string.IsNullOrEmpty(password))
                throw new InvalidOperationException("Please enter your password");

            if (_isSignUp)
            {
                var fullName = FullNameBox.Text.Trim();
                var confirm = ConfirmPasswordBox.Password;
                var mobile = MobileBox.Text.Trim();
                // The role is the Tag string of the selected ComboBoxItem; it is null when nothing
                // is selected, and no check requires it.
                var role = (RoleCombo.SelectedItem as ComboBoxItem)?.Tag as string;
                if (string.IsNullOrWhiteSpace(fullName))
                    throw new InvalidOperationException("Please enter your full name");
                // The 8 to 72 length bounds apply only on sign-up, while sign-in sends any
                // non-empty password. The checks run in order, and the first one that fails sets
                // the message.
                if (password.Length < 8)
                    throw new InvalidOperationException("Password must be at least 8 characters");
                if (password.Length > 72)
                    throw new InvalidOperationException("Password must be 72 characters or less");
                if (password != confirm)
                    throw new InvalidOperationException("Password and confirm password do not match");
                if (string.IsNullOrWhiteSpace(mobile))
                    throw new InvalidOperationException("Mobile number is required for your account.");
                if (LegalConsentCheck.IsChecked != true)
                    throw new InvalidOperationException("Please accept the Privacy Policy and Terms of Service to create an account.");
                await AppServices.Auth.SignUpAsync(email, password, fullName, mobile, role, "direct", true, true);
                ErrorBar.Severity = InfoBarSeverity.Success;
                ErrorBar.Message = "Account created. Check your email to verify, then sign in.";
                ErrorBar.IsOpen = true;
                // After sign-up the page returns to sign-in mode with the email kept, ready for a
                // sign-in once the account is verified.
                _isSignUp = false;
                PasswordBox.Password = "";
                ConfirmPasswordBox.Password = "";
                FullNameBox.Text = "";
                MobileBox.Text = "";
                RoleCombo.SelectedIndex = -1;
                LegalConsentCheck.IsChecked = false;
                RefreshMode();
                return;
            }

            await AppServices.Auth.SignInAsync(email, password);
            (App.MainWindowInstance as MainWindow)?.GoHome();
        }
        catch (DeviceOtpRequiredException otp)
        {
            // A device challenge is caught ahead of the general handler and is not shown as an
            // error; it switches the page into the code step.
            ShowDeviceOtp(otp);
        }
        catch (ForceUpdateRequiredException forceUpdate)
        {
            // A required update is passed to ForceUpdateCoordinator instead of being shown in the
            // error bar.
            ForceUpdateCoordinator.Handle(forceUpdate.Info);
        }
        catch (Exception ex)
        {
            ErrorBar.Severity = InfoBarSeverity.Error;
            // GetBaseException unwraps inner exceptions, so the innermost message is the one
            // mapped to user-facing text.
            ErrorBar.Message = AuthErrorMessages.ForUser(ex.GetBaseException().Message);
            ErrorBar.IsOpen = true;
        }
        finally
        {
            PrimaryBtn.IsEnabled = true;
        }
    }

    private async void ContactSupport_Click(object sender, RoutedEventArgs e)
    {
        // Opens the support page in the default handler; the launch result is not checked.
        await Windows.System.Launcher.LaunchUriAsync(
            new Uri("https://edu.contoso.example/contact.html"));
    }

    private async void OpenPrivacyPolicy_Click(Microsoft.UI.Xaml.Documents.Hyperlink sender,
        Microsoft.UI.Xaml.Documents.HyperlinkClickEventArgs args)
    {
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://contoso.example/pages/info.html#privacy"));
    }

    private async void OpenTermsOfService_Click(Microsoft.UI.Xaml.Documents.Hyperlink sender,
        Microsoft.UI.Xaml.Documents.HyperlinkClickEventArgs args)
    {
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://contoso.example/pages/info.html#terms"));
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Sends whatever is in the email box, without the format checks used for sign-in.
            // Failures are mapped from the top-level exception message, not the innermost one.
            await AppServices.Auth.SendPasswordResetAsync(EmailBox.Text.Trim());
            ErrorBar.Severity = InfoBarSeverity.Success;
            ErrorBar.Message = "Password reset email sent. Check your inbox and follow the link to set a new password.";
            ErrorBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            ErrorBar.Severity = InfoBarSeverity.Error;
            ErrorBar.Message = AuthErrorMessages.ForUser(ex.Message);
            ErrorBar.IsOpen = true;
        }
    }
}
