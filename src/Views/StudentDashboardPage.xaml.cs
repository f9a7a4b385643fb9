/*
 * Renders a student's learning dashboard behind a PIN gate. When the page loads it asks the lock
 * service for status, and an overlay then leads the user through one of three paths: creating a
 * PIN confirmed by an emailed code, unlocking with an existing PIN, or resetting the PIN with a
 * code sent by the Forgot button. The current step lives in _gateStep, and every change of step is
 * followed by ApplyGateUi, which derives the overlay's text, field visibility and button state
 * from that step plus the _gateBusy flag. Once the gate reaches Open, the snapshot is loaded once,
 * and RenderTab rebuilds the content panel from scratch for the selected tab whenever a field it
 * reads changes. The Parents and Teachers tabs fetch an audience report through the repository and
 * cache it per audience, with any error text stored in the same field, until Regenerate or Refresh
 * clears it.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class StudentDashboardPage : Page
{
    /// <summary>
    /// The order of these labels is the tab index used everywhere else: RenderTab maps 0 to
    /// Overview, 1 to Tools, 2 to the parent report and 3 to the teacher report, and TabIcons is
    /// paired with them by position.
    /// </summary>
    private static readonly string[] Tabs = ["Overview", "Tools", "Parents", "Teachers"];
    private static readonly string[] TabIcons = ["\uE9D2", "\uE82D", "\uEB51", "\uE80F"];

    private static readonly Regex EmailPattern =
        new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Setup means no PIN is enabled yet and SetupCode follows a code being sent for a new PIN.
    /// Unlock means a PIN exists and ResetCode follows the Forgot button. Open hides the overlay,
    /// and Error keeps the dashboard hidden and offers a retry.
    /// </summary>
    private enum DashboardGateStep
    {
        Loading,
        Setup,
        SetupCode,
        Unlock,
        ResetCode,
        Open,
        Error
    }

    private readonly MainWindow _shell;
    /// <summary>
    /// The repository supplies both the synchronous snapshot and the async audience reports. The
    /// lock service is the shared instance from AppServices.
    /// </summary>
    private readonly StudentDashboardRepository _repository = new();
    private readonly StudentDashboardLockService _dashboardLock = AppServices.DashboardLock;
    /// <summary>
    /// Null until LoadAsync runs. While it is null, RenderTab shows a placeholder, and
    /// EnsureAudienceReportAsync and RenderAudience do nothing.
    /// </summary>
    private StudentDashboardSnapshot? _snapshot;
    private int _selectedTab;
    /// <summary>
    /// A null report means it has not been fetched yet. After a failed fetch the field holds the
    /// error message instead, which counts as cached, so no automatic refetch happens until
    /// Regenerate or Refresh sets it back to null.
    /// </summary>
    private string? _parentReport;
    private string? _teacherReport;
    /// <summary>
    /// When true, a fetch for that audience is in flight. RenderAudience checks this flag so it
    /// does not start a second fetch while rendering the spinner.
    /// </summary>
    private bool _parentReportLoading;
    private bool _teacherReportLoading;
    /// <summary>
    /// Indices of the report sections shown expanded, kept separately per audience. Each newly
    /// fetched report resets the set to its first two sections, and RenderAudience's toggles edit
    /// the set in place.
    /// </summary>
    private HashSet<int> _parentExpandedSections = new();
    private HashSet<int> _teacherExpandedSections = new();
    /// <summary>
    /// Id of the one expanded panel on the Tools tab, compared case-insensitively with panel ids.
    /// It starts as "test", so the Test panel is open on the first visit.
    /// </summary>
    private string _expandedToolId = "test";

    private DashboardGateStep _gateStep = DashboardGateStep.Loading;
    private string _maskedEmail = "";
    /// <summary>
    /// Holds the PIN typed in Setup across the round trip to the email, because the SetupCode step
    /// shows only the code box. For a new setup this is the value passed to SetPinAsync.
    /// ClearGateSecrets wipes it.
    /// </summary>
    private string _pendingPin = "";
    /// <summary>
    /// Set around every lock-service call. Handlers return early while it is true, and ApplyGateUi
    /// disables the inputs and relabels the buttons, so a second submission cannot start during an
    /// await.
    /// </summary>
    private bool _gateBusy;
    /// <summary>
    /// Set before the first load awaits, so EnsureDashboardLoadedAsync runs LoadAsync at most once
    /// per page instance. Refresh calls LoadAsync directly and bypasses this flag.
    /// </summary>
    private bool _dashboardLoaded;

    public StudentDashboardPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance;
        // The header's back arrow goes through the same handler as the page's own back click, with
        // a fresh event-args object standing in for the XAML event.
        BrandHeader.Apply("Student Dashboard", backAction: () => Back_Click(this, new RoutedEventArgs()));
        // The gate check starts on Loaded, once the overlay controls exist. The task is discarded,
        // so the event handler itself returns without waiting.
        Loaded += (_, _) => _ = StartGateAsync();
        PageHost.SizeChanged += (_, _) =>
        {
            // Before the first layout pass ActualWidth is 0, so 1200 is used as the width to size
            // against. Each later resize recomputes the cap for the Studio width role.
            ContentPanel.MaxWidth = PageLayoutMetrics.PageMaxWidth(
                PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200,
                PageLayoutMetrics.PageWidthRole.Studio);
        };
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The background and the tab bar are rebuilt on every navigation to the page. The bar
        // takes its highlight from the current _selectedTab.
        PageHost.Background = DashboardUiBuilder.ScreenGradient();
        BuildTabBar();
    }

    private async Task StartGateAsync()
    {
        await LoadGateStatusAsync();
        if (_gateStep == DashboardGateStep.Open)
            await EnsureDashboardLoadedAsync();
    }

    /// <summary>
    /// Runs on first load and again from "Try again" in the Error step. It can only end in Setup,
    /// Unlock or Error.
    /// </summary>
    private async Task LoadGateStatusAsync()
    {
        // Busy plus Loading shows only the spinner while the status call is pending, because
        // Loading is not one of the form steps.
        _gateBusy = true;
        _gateStep = DashboardGateStep.Loading;
        ApplyGateUi();

        var result = await _dashboardLock.StatusAsync();
        _gateBusy = false;

        if (result.Success)
        {
            // The masked address is kept for the subtitles of the later code steps. Secrets are
            // cleared so that no PIN typed in an earlier attempt carries into the new step.
            _maskedEmail = result.MaskedEmail;
            ClearGateSecrets();
            // Enabled means a PIN already exists, so the user must unlock. Otherwise the flow
            // starts at PIN creation.
            _gateStep = result.Enabled ? DashboardGateStep.Unlock : DashboardGateStep.Setup;
            ApplyGateUi();
            return;
        }

        // On failure the overlay stays up. The gate becomes Open only after a successful unlock or
        // a successful PIN set in LockPrimary_Click.
        _gateStep = DashboardGateStep.Error;
        ApplyGateUi(StudentDashboardLockService.HumanizeError(result.Error));
    }

    private async Task EnsureDashboardLoadedAsync()
    {
        if (_dashboardLoaded)
            return;
        _dashboardLoaded = true;
        await LoadAsync();
    }

    /// <summary>
    /// Empties every field that can hold a PIN or code, plus the pending setup PIN. It runs on each
    /// successful step change and on Cancel.
    /// </summary>
    private void ClearGateSecrets()
    {
        _pendingPin = "";
        LockPinBox.Password = "";
        LockConfirmPinBox.Password = "";
        LockCodeBox.Text = "";
    }

    /// <summary>
    /// Drops every non-digit and keeps the first six digits: "12-34 5678" becomes "123456", and
    /// null or empty input gives "". char.IsDigit also accepts other Unicode decimal digits.
    /// Callers then compare Length with 6, so input that is too short reaches their validation
    /// messages rather than being padded.
    /// </summary>
    private static string DigitsOnly(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        return new string(value.Where(char.IsDigit).Take(6).ToArray());
    }

    /// <summary>
    /// Recomputes the whole overlay from _gateStep and _gateBusy on every call. The optional error
    /// is shown under the form. Calling without it clears any earlier message, so each call
    /// replaces the user's feedback rather than adding to it.
    /// </summary>
    private void ApplyGateUi(string? error = null)
    {
        var unlocked = _gateStep == DashboardGateStep.Open;
        // Open collapses the overlay and returns early; the overlay's other controls are left as
        // they were.
        LockGateOverlay.Visibility = unlocked ? Visibility.Collapsed : Visibility.Visible;
        if (unlocked)
            return;

        LockTitle.Text = _gateStep switch
        {
            DashboardGateStep.Setup or DashboardGateStep.SetupCode => "Protect Student Dashboard",
            DashboardGateStep.ResetCode => "Reset parent PIN",
            DashboardGateStep.Loading => "Checking dashboard lock…",
            DashboardGateStep.Error => "Dashboard lock unavailable",
            _ => "Parent / Teacher Access"
        };

        LockSubtitle.Text = _gateStep switch
        {
            DashboardGateStep.Setup =>
                "Create a 6-digit PIN and verify a parent or teacher email. Students should not know this PIN.",
            DashboardGateStep.SetupCode => $"Enter the verification code sent to {_maskedEmail}.",
            DashboardGateStep.Unlock => "Enter the parent/teacher PIN to view scores, reports and activity.",
            DashboardGateStep.ResetCode => $"Enter the code sent to {_maskedEmail}, then choose a new 6-digit PIN.",
            DashboardGateStep.Error => "For privacy, the dashboard stays locked when the secure lock service cannot be reached.",
            _ => "Please wait."
        };

        // Only the four input steps show the form. Loading and Error show a spinner or a message
        // instead.
        var showForm = _gateStep is DashboardGateStep.Setup or DashboardGateStep.SetupCode
            or DashboardGateStep.Unlock or DashboardGateStep.ResetCode;

        // The spinner appears only when no form is visible, which is in Loading. The form steps
        // show busy through disabled fields and a relabelled primary button instead.
        LockBusyRing.Visibility = (_gateStep == DashboardGateStep.Loading || _gateBusy) && !showForm
            ? Visibility.Visible
            : Visibility.Collapsed;
        LockBusyRing.IsActive = LockBusyRing.Visibility == Visibility.Visible;

        LockFormPanel.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
        // Field matrix: Setup shows email, PIN and confirm. SetupCode shows only the code, since
        // the PIN is already in _pendingPin. Unlock shows only the PIN, and ResetCode shows new
        // PIN, confirm and code.
        LockEmailBox.Visibility = _gateStep == DashboardGateStep.Setup ? Visibility.Visible : Visibility.Collapsed;
        LockPinBox.Visibility = _gateStep is DashboardGateStep.Setup or DashboardGateStep.Unlock or DashboardGateStep.ResetCode
            ? Visibility.Visible
            : Visibility.Collapsed;
        LockConfirmPinBox.Visibility = _gateStep is DashboardGateStep.Setup or DashboardGateStep.ResetCode
            ? Visibility.Visible
            : Visibility.Collapsed;
        LockCodeBox.Visibility = _gateStep is DashboardGateStep.SetupCode or DashboardGateStep.ResetCode
            ? Visibility.Visible
            : Visibility.Collapsed;

        LockPinBox.PlaceholderText = _gateStep == DashboardGateStep.ResetCode ? "New 6-digit PIN"
            : _gateStep == DashboardGateStep.Setup ? "Create 6-digit PIN"
            : "6-digit PIN";
        LockConfirmPinBox.PlaceholderText = _gateStep == DashboardGateStep.ResetCode ? "Confirm new PIN" : "Confirm PIN";

        LockEmailBox.IsEnabled = !_gateBusy;
        LockPinBox.IsEnabled = !_gateBusy;
        LockConfirmPinBox.IsEnabled = !_gateBusy;
        LockCodeBox.IsEnabled = !_gateBusy;

        // In Error, the primary button becomes "Try again", which LockPrimary_Click turns into a
        // fresh status check. Cancel and Forgot are hidden there.
        if (_gateStep == DashboardGateStep.Error)
        {
            LockPrimaryBtn.Visibility = Visibility.Visible;
            LockPrimaryBtn.Content = "Try again";
            LockPrimaryBtn.IsEnabled = true;
            LockSecondaryBtn.Visibility = Visibility.Collapsed;
            LockForgotBtn.Visibility = Visibility.Collapsed;
        }
        else if (_gateStep == DashboardGateStep.Setup)
        {
            LockPrimaryBtn.Visibility = Visibility.Visible;
            LockPrimaryBtn.Content = _gateBusy ? "Sending…" : "Send verification code";
            LockPrimaryBtn.IsEnabled = !_gateBusy;
            LockSecondaryBtn.Visibility = Visibility.Collapsed;
            LockForgotBtn.Visibility = Visibility.Collapsed;
        }
        else if (_gateStep == DashboardGateStep.Unlock)
        {
            LockPrimaryBtn.Visibility = Visibility.Visible;
            LockPrimaryBtn.Content = _gateBusy ? "Unlocking…" : "Unlock dashboard";
            LockPrimaryBtn.IsEnabled = !_gateBusy;
            LockSecondaryBtn.Visibility = Visibility.Collapsed;
            LockForgotBtn.Visibility = Visibility.Visible;
            LockForgotBtn.IsEnabled = !_gateBusy;
        }
        else if (_gateStep is DashboardGateStep.SetupCode or DashboardGateStep.ResetCode)
        {
            LockPrimaryBtn.Visibility = Visibility.Visible;
            LockPrimaryBtn.Content = _gateBusy ? "Verifying…" : "Verify and continue";
            LockPrimaryBtn.IsEnabled = !_gateBusy;
            LockSecondaryBtn.Visibility = Visibility.Visible;
            LockSecondaryBtn.Content = "Cancel";
            LockSecondaryBtn.IsEnabled = !_gateBusy;
            LockForgotBtn.Visibility = Visibility.Collapsed;
        }
        else
        {
            LockPrimaryBtn.Visibility = Visibility.Collapsed;
            LockSecondaryBtn.Visibility = Visibility.Collapsed;
            LockForgotBtn.Visibility = Visibility.Collapsed;
        }

        if (string.IsNullOrEmpty(error))
        {
            LockErrorText.Visibility = Visibility.Collapsed;
            LockErrorText.Text = "";
        }
        else
        {
            LockErrorText.Visibility = Visibility.Visible;
            LockErrorText.Text = error;
        }
    }

    /// <summary>
    /// Handles the primary button for every step by branching on _gateStep. Each branch validates
    /// locally before calling the service, and writes the normalized digits back into the boxes so
    /// the user sees exactly what will be sent.
    /// </summary>
    private async void LockPrimary_Click(object sender, RoutedEventArgs e)
    {
        if (_gateBusy)
            return;

        if (_gateStep == DashboardGateStep.Error)
        {
            await LoadGateStatusAsync();
            return;
        }

        if (_gateStep == DashboardGateStep.Setup)
        {
            // Setup branch: validate email and PIN, send a code to the email, then move to
            // SetupCode.
            var email = (LockEmailBox.Text ?? "").Trim();
            var pin = DigitsOnly(LockPinBox.Password);
            var confirm = DigitsOnly(LockConfirmPinBox.Password);
            // Writing back shows the trimmed value, for example "12a3456" becomes "123456".
            LockPinBox.Password = pin;
            LockConfirmPinBox.Password = confirm;

            string? validation = null;
            // Checks run in this order and only the first failure is shown: a bad email hides any
            // PIN problem.
            if (!EmailPattern.IsMatch(email))
                validation = "Enter a valid parent or teacher email.";
            else if (pin.Length != 6)
                validation = "PIN must contain exactly 6 digits.";
            else if (pin != confirm)
                validation = "PINs do not match.";

            if (validation is not null)
            {
                ApplyGateUi(validation);
                return;
            }

            _gateBusy = true;
            ApplyGateUi();
            var result = await _dashboardLock.SendCodeAsync(email);
            _gateBusy = false;
            if (result.Success)
            {
                _maskedEmail = result.MaskedEmail;
                // The confirmed PIN is remembered here because the next step hides the PIN boxes.
                _pendingPin = pin;
                LockCodeBox.Text = "";
                _gateStep = DashboardGateStep.SetupCode;
                ApplyGateUi();
                return;
            }

            // On a send failure the step stays Setup, and the typed email and PINs are kept so the
            // user can retry.
            ApplyGateUi(StudentDashboardLockService.HumanizeError(result.Error));
            return;
        }

        if (_gateStep == DashboardGateStep.Unlock)
        {
            // Unlock branch: one PIN check against the service, then the dashboard loads.
            var pin = DigitsOnly(LockPinBox.Password);
            LockPinBox.Password = pin;
            if (pin.Length != 6)
            {
                ApplyGateUi("Enter the 6-digit PIN.");
                return;
            }

            _gateBusy = true;
            ApplyGateUi();
            var unlock = await _dashboardLock.UnlockAsync(pin);
            _gateBusy = false;
            if (unlock.Success)
            {
                ClearGateSecrets();
                _gateStep = DashboardGateStep.Open;
                ApplyGateUi();
                await EnsureDashboardLoadedAsync();
                return;
            }

            // A wrong PIN empties the PIN box but keeps the Unlock step, and the humanized service
            // error is shown.
            LockPinBox.Password = "";
            ApplyGateUi(StudentDashboardLockService.HumanizeError(unlock.Error));
            return;
        }

        // Shared branch for confirming a new PIN (SetupCode) and resetting a forgotten one
        // (ResetCode). Both need a 6-digit code.
        if (_gateStep is DashboardGateStep.SetupCode or DashboardGateStep.ResetCode)
        {
            var code = DigitsOnly(LockCodeBox.Text);
            LockCodeBox.Text = code;
            var pin = DigitsOnly(LockPinBox.Password);
            var confirm = DigitsOnly(LockConfirmPinBox.Password);
            LockPinBox.Password = pin;
            LockConfirmPinBox.Password = confirm;

            string? validation = null;
            // ResetCode validates the freshly typed new PIN. SetupCode validates _pendingPin
            // instead, since its PIN boxes are hidden, which also catches a pending PIN that has
            // been cleared.
            if (code.Length != 6)
                validation = "Enter the 6-digit verification code.";
            else if (_gateStep == DashboardGateStep.ResetCode && pin.Length != 6)
                validation = "PIN must contain exactly 6 digits.";
            else if (_gateStep == DashboardGateStep.ResetCode && pin != confirm)
                validation = "PINs do not match.";
            else if (_gateStep == DashboardGateStep.SetupCode && _pendingPin.Length != 6)
                validation = "PIN must contain exactly 6 digits.";

            if (validation is not null)
            {
                ApplyGateUi(validation);
                return;
            }

            // Busy stays set across both service calls, so the form stays disabled between
            // verifying the code and setting the PIN.
            _gateBusy = true;
            ApplyGateUi();

            // A successful verification returns the RecoveryToken that authorizes the following
            // SetPinAsync call.
            var verify = await _dashboardLock.VerifyCodeAsync(code);
            if (!verify.Success)
            {
                _gateBusy = false;
                // A rejected code clears only the code box. PIN entries and the step are kept.
                LockCodeBox.Text = "";
                ApplyGateUi(StudentDashboardLockService.HumanizeError(verify.Error));
                return;
            }

            // A new setup uses the PIN typed before the email was sent. A reset uses the new PIN
            // typed on this step.
            var newPin = _gateStep == DashboardGateStep.SetupCode ? _pendingPin : pin;
            var setPin = await _dashboardLock.SetPinAsync(verify.RecoveryToken, newPin);
            _gateBusy = false;

            if (setPin.Success)
            {
                ClearGateSecrets();
                _gateStep = DashboardGateStep.Open;
                ApplyGateUi();
                await EnsureDashboardLoadedAsync();
                return;
            }

            // If setting the PIN fails, the step does not change and the error is shown. The user
            // can submit again.
            ApplyGateUi(StudentDashboardLockService.HumanizeError(setPin.Error));
        }
    }

    /// <summary>
    /// Cancel from SetupCode returns to Setup, and from any other step to Unlock; the button is
    /// only shown on SetupCode and ResetCode. Clearing secrets also drops _pendingPin, so setup
    /// starts again with the PIN retyped.
    /// </summary>
    private void LockSecondary_Click(object sender, RoutedEventArgs e)
    {
        if (_gateBusy)
            return;

        ClearGateSecrets();
        _gateStep = _gateStep == DashboardGateStep.SetupCode ? DashboardGateStep.Setup : DashboardGateStep.Unlock;
        ApplyGateUi();
    }

    private async void LockForgot_Click(object sender, RoutedEventArgs e)
    {
        if (_gateBusy)
            return;

        _gateBusy = true;
        ApplyGateUi();
        // No email address is passed here, unlike in Setup.
        var result = await _dashboardLock.SendCodeAsync(null);
        _gateBusy = false;
        if (result.Success)
        {
            // A reply without a masked address keeps the one from the earlier status call, so the
            // ResetCode subtitle still names a recipient.
            if (!string.IsNullOrWhiteSpace(result.MaskedEmail))
                _maskedEmail = result.MaskedEmail;
            ClearGateSecrets();
            _gateStep = DashboardGateStep.ResetCode;
            ApplyGateUi();
            return;
        }

        ApplyGateUi(StudentDashboardLockService.HumanizeError(result.Error));
    }

    /// <summary>
    /// Replaces the pill row with a new one each time. The selection callback rebuilds the bar
    /// itself so the highlight follows the new index, then re-renders the content.
    /// </summary>
    private void BuildTabBar()
    {
        TabBar.Children.Clear();
        TabBar.Children.Add(DashboardUiBuilder.BuildTabPills(Tabs, TabIcons, _selectedTab, index =>
        {
            _selectedTab = index;
            BuildTabBar();
            RenderTab();
            // Selecting Parents or Teachers starts that report's fetch without awaiting it.
            // Results arrive through EnsureAudienceReportAsync's own re-render.
            if (_selectedTab is 2 or 3)
                _ = EnsureAudienceReportAsync(_selectedTab == 2 ? "parent" : "teacher");
        }));
    }

    /// <summary>
    /// Reads the snapshot synchronously, renders, starts the sync upload, then fills the report for
    /// an audience tab if one is selected. clearAi drops both cached reports so they are fetched
    /// again.
    /// </summary>
    private async Task LoadAsync(bool clearAi = false)
    {
        LoadingLayer.Visibility = Visibility.Visible;
        if (clearAi)
        {
            _parentReport = null;
            _teacherReport = null;
        }
        // The snapshot may be null. RenderTab then shows the placeholder, and both the upload and
        // the report fetch are skipped.
        _snapshot = _repository.LoadSnapshot();
        LoadingLayer.Visibility = Visibility.Collapsed;
        RenderTab();
        if (_snapshot is not null)
        {
            try
            {
                // The returned task is not awaited, so rendering never waits on the upload. The
                // catch sees only exceptions thrown before the call returns. clearAi is passed
                // along to the sync.
                AppServices.DashboardSync.UploadIfNeededAsync(_snapshot, clearAi);
            }
            catch
            {
                // Sync should never block the dashboard UI.
            }
        }
        // Awaited here, unlike the tab-bar path, so LoadAsync completes only after the visible
        // report has settled.
        if (_selectedTab is 2 or 3)
            await EnsureAudienceReportAsync(_selectedTab == 2 ? "parent" : "teacher");
    }

    /// <summary>
    /// Returns at once with no snapshot or with a cached report for that audience. Any audience
    /// other than "parent" reads and writes the teacher fields.
    /// </summary>
    private async Task EnsureAudienceReportAsync(string audience)
    {
        if (_snapshot is null)
            return;
        if (audience == "parent" && _parentReport is not null)
            return;
        if (audience == "teacher" && _teacherReport is not null)
            return;

        // The loading flag is set before the re-render so the spinner shows. It also stops
        // RenderAudience, which starts a fetch whenever the report is blank and not loading, from
        // starting another one during that render.
        if (audience == "parent")
            _parentReportLoading = true;
        else
            _teacherReportLoading = true;
        RenderTab();

        try
        {
            var report = await _repository.FetchAudienceReportAsync(audience, _snapshot);
            if (audience == "parent")
                _parentReport = report;
            else
                _teacherReport = report;

            // A fresh report opens its first two sections: five sections give {0, 1}, one section
            // gives {0}, and none leaves the set empty.
            var sections = DashboardAudienceUiBuilder.ParseReportSections(report);
            var expanded = audience == "parent" ? _parentExpandedSections : _teacherExpandedSections;
            expanded.Clear();
            foreach (var index in Enumerable.Range(0, Math.Min(2, sections.Count)))
                expanded.Add(index);
        }
        catch (Exception ex)
        {
            // The error message is stored as the report, so RenderAudience shows it like report
            // text. Because it is non-null, it stays until Regenerate or Refresh clears it.
            if (audience == "parent")
                _parentReport = ApiErrorMessages.FromException(ex);
            else
                _teacherReport = ApiErrorMessages.FromException(ex);
        }
        finally
        {
            // Runs on success and failure alike, so the spinner always clears and the final state
            // is rendered.
            if (audience == "parent")
                _parentReportLoading = false;
            else
                _teacherReportLoading = false;
            RenderTab();
        }
    }

    /// <summary>
    /// Clears and rebuilds the content for the selected tab. Every toggle, tab change and report
    /// update calls this, so no rendered element keeps state of its own. A tab index outside 0–3
    /// leaves the panel empty.
    /// </summary>
    private void RenderTab()
    {
        ContentPanel.Children.Clear();
        if (_snapshot is null)
        {
            ContentPanel.Children.Add(new TextBlock
            {
                Text = "Loading dashboard…",
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
            });
            return;
        }

        switch (_selectedTab)
        {
            case 0:
                RenderOverview(_snapshot);
                break;
            case 1:
                RenderTools(_snapshot);
                break;
            case 2:
                RenderAudience("parent");
                break;
            case 3:
                RenderAudience("teacher");
                break;
        }
    }

    /// <summary>
    /// Builds, in order: stats grid, recent activity (six items), quick actions, then weak topics
    /// and due reviews where present, and the export card last.
    /// </summary>
    private void RenderOverview(StudentDashboardSnapshot data)
    {
        ContentPanel.Children.Add(DashboardUiBuilder.BuildOverviewStatsGrid(data));
        ContentPanel.Children.Add(
            DashboardUiBuilder.BuildDashboardCard(
                "Recent activity",
                "Latest tests, courses, debates, and Talk sessions",
                DashboardUiBuilder.BuildRecentActivityList(data, 6)));
        ContentPanel.Children.Add(
            DashboardUiBuilder.BuildDashboardCard(
                "Quick actions",
                "Jump back into learning",
                DashboardUiBuilder.BuildQuickActionsGrid(toolId =>
                {
                    // These four ids launch their tool directly. Any other id switches to the
                    // Tools tab with that panel expanded, which works only if the id matches one
                    // passed to AddToolPanel in RenderTools.
                    if (toolId is "study_master" or "test" or "debate_master" or "recall_guru")
                    {
                        ToolLauncher.TryLaunch(_shell, toolId);
                        return;
                    }
                    _expandedToolId = toolId;
                    _selectedTab = 1;
                    BuildTabBar();
                    RenderTab();
                })));

        // The weak-topics card appears only when the snapshot lists at least one weak topic.
        if (data.WeakTopics.Count > 0)
        {
            ContentPanel.Children.Add(
                DashboardUiBuilder.BuildDashboardCard(
                    "Revise weak topics",
                    "Jump back into Courses where you scored below 60%",
                    DashboardUiBuilder.BuildWeakTopicChips(data.WeakTopics, weak =>
                        WeakTopicNavigationHelper.NavigateToWeakTopic(_shell, weak))));
        }

        // At most four due reviews are shown, each wrapped in a borderless button that opens
        // Recall on its topic. The "Get started" hint appears only when there are no due reviews,
        // no exams and no courses.
        if (data.DueRecallReviews.Count > 0)
        {
            var list = new StackPanel { Spacing = 8 };
            foreach (var review in data.DueRecallReviews.Take(4))
            {
                var topic = review.Topic;
                var card = DashboardUiBuilder.BuildListCard(
                    topic,
                    $"{review.SourceLabel ?? "Recall"} · last {review.LastAccuracy}%",
                    subtle: false);
                var button = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(0),
                    Background = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Content = card
                };
                button.Click += (_, _) => _shell.GoRecallWithTopic(topic);
                list.Children.Add(button);
            }
            ContentPanel.Children.Add(
                DashboardUiBuilder.BuildDashboardCard("Due recall reviews", "Topics scheduled for spaced review", list));
        }
        else if (data.TotalExamsTaken == 0 && data.Courses.Count == 0)
        {
            ContentPanel.Children.Add(
                DashboardUiBuilder.BuildDashboardCard(
                    "Get started",
                    null,
                    DashboardUiBuilder.EmptyHint("Start with Courses, MyBook, or the Test app — your progress will appear here.")));
        }

        // The usage export card is added on every Overview render, whatever the data.
        ContentPanel.Children.Add(BuildExportUsageCard(data));
    }

    /// <summary>
    /// Adds one expandable panel per tool in a fixed order. Each badge text is computed from the
    /// snapshot now, while a panel's body is built only through its render callback.
    /// </summary>
    private void RenderTools(StudentDashboardSnapshot data)
    {
        var panels = new StackPanel { Spacing = 10 };

        // The badge counts Talk and Chat sessions together, the same sum RenderChatActivity uses
        // for its empty check.
        AddToolPanel(panels, "aichats", "AI Chats", "\uE8F2", "Chat", $"{data.ChatActivity.TalkWithAiSessions.Count + data.ChatActivity.ChatWithAiSessions.Count} conversations", data,
            (panel, _) => RenderChatActivity(panel, data));
        AddToolPanel(panels, "test", "Test", "\uE70F", "Test", $"{data.TestResults.Count} exams", data,
            (panel, _) => RenderTestTool(panel, data));
        AddToolPanel(panels, "courses", "Courses", "\uE82D", "Study Master", $"{data.Courses.Count} courses", data,
            (panel, _) => RenderCourseTool(panel, data.Courses, "No courses started yet.", certToolType: "StudyMaster"));
        AddToolPanel(panels, "mybook", "MyBook", "\uE80F", "MyBook", $"{data.BoardSyllabus.Count} subjects", data,
            (panel, _) => RenderMyBookTool(panel, data));
        AddToolPanel(panels, "learnlang", "Language Courses", "\uE774", "Learn Lang", $"{data.LanguageCourses.Count} courses", data,
            (panel, _) => RenderCourseTool(panel, data.LanguageCourses, "No language courses started yet.", certToolType: "LearnLang"));
        AddToolPanel(panels, "debate", "Debate Master", "\uE7C1", "Debate Master", $"{data.DebateSessions.Count} sessions", data,
            (panel, _) => RenderDebateTool(panel, data));
        AddToolPanel(panels, "recall", "Recall Guru", "\uE82F", "Recall Guru", $"{data.RecallAttempts.Count} attempts", data,
            (panel, _) => RenderRecallTool(panel, data));
        AddToolPanel(panels, "writecheck", "Write&Check", "\uE70F", "WriteCheck", $"{data.WriteCheckUsages.Count} tasks", data,
            (panel, _) => RenderWriteCheckTool(panel, data));
        // The null-conditional comparison is lifted: a null summary yields null, and null > 0 is
        // false, so the badge reads "Not used yet". The SessionCount in the interpolation is
        // therefore evaluated only when the summary exists.
        AddToolPanel(panels, "confidence", "Confidence Booster", "\uEB0F", "Confidence Booster",
            data.ConfidenceBooster?.SessionCount > 0 ? $"{data.ConfidenceBooster.SessionCount} sessions" : "Not used yet",
            data, (panel, _) => RenderWellnessTool(panel, "Confidence Booster", data.ConfidenceBooster));
        AddToolPanel(panels, "wellness", "Mental Wellness", "\uE77B", "Mental Wellness",
            data.MentalWellness?.SessionCount > 0 ? $"{data.MentalWellness.SessionCount} sessions" : "Not used yet",
            data, (panel, _) => RenderWellnessTool(panel, "Mental Wellness", data.MentalWellness, data.MoodTrend));
        AddToolPanel(panels, "goal_achiever", "Goal Achiever", "\uE734", "Goal Achiever",
            data.GoalAchieverGoals.Count > 0 ? $"{data.GoalAchieverGoals.Count} goals" : "Not used yet",
            data, (panel, _) => RenderGoalAchieverTool(panel, data));
        AddToolPanel(panels, "researcher", "Researcher", "\uE721", "Researcher",
            data.ResearchSessions.Count > 0 ? $"{data.ResearchSessions.Count} sessions" : "Not used yet",
            data, (panel, _) => RenderResearcherTool(panel, data));
        AddToolPanel(panels, "supervisor", "Supervisor", "\uE7C3", "Supervisor",
            data.SupervisorSubmissions.Count > 0 ? $"{data.SupervisorSubmissions.Count} reviews" : "Not used yet",
            data, (panel, _) => RenderSupervisorTool(panel, data));
        AddToolPanel(panels, "habit", "Habit Craft", "\uE823", "Habit Craft",
            data.HabitSchedules.Count > 0 ? $"{data.HabitSchedules.Count} schedules" : "Not used yet",
            data, (panel, _) => RenderHabitTool(panel, data));
        AddToolPanel(panels, "scheduler", "Scheduler", "\uE787", "Scheduler",
            data.SchedulerPlans.Count > 0 ? $"{data.SchedulerPlans.Count} plans" : "Not used yet",
            data, (panel, _) => RenderSchedulerTool(panel, data));
        AddToolPanel(panels, "logic", "Logic Booster", "\uE82F", "Logic Booster",
            data.LogicBoosterSolved > 0 ? $"{data.LogicBoosterSolved} solved" : "Not used yet",
            data, (panel, _) => RenderLogicTool(panel, data));
        AddToolPanel(panels, "teachers", "Teachers", "\uE716", "Teachers",
            data.TeachersArtifacts.Count > 0 ? $"{data.TeachersArtifacts.Count} artifacts" : "Not used yet",
            data, (panel, _) => RenderTeachersTool(panel, data));
        // These renderers already match the (panel, snapshot) signature, so they are passed as
        // method groups rather than lambdas.
        AddToolPanel(panels, "career_launch", "Career Launch", "\uE7C5", "Career Launch",
            data.InterviewSessions.Count > 0 ? $"{data.InterviewSessions.Count} interviews" : "Not used yet",
            data, RenderCareerLaunchTool);
        AddToolPanel(panels, "stagepro", "StagePro", "\uE720", "StagePro",
            data.StageProSessions.Count > 0 ? $"{data.StageProSessions.Count} sessions" : "Not used yet",
            data, RenderStageProTool);
        AddToolPanel(panels, "bellalio_coder", "BellaLio Coder", "\uE943", "BellaLio Coder",
            data.CoderSessions.Count > 0 ? $"{data.CoderSessions.Count} AI sessions" : "Not used yet",
            data, RenderCoderTool);
        AddToolPanel(panels, "certificates", "Certificates", "\uE7C0", "Certificates",
            data.Certificates.Count > 0 ? $"{data.Certificates.Count} earned" : "None yet",
            data, RenderCertificatesTool);

        ContentPanel.Children.Add(panels);
    }

    /// <summary>
    /// Adds a single panel to the host. It opens only when its id equals _expandedToolId.
    /// </summary>
    private void AddToolPanel(
        StackPanel host,
        string id,
        string title,
        string icon,
        string toolName,
        string badge,
        StudentDashboardSnapshot data,
        Action<StackPanel, StudentDashboardSnapshot> render)
    {
        // Case-insensitive, so "Test" and "test" refer to the same panel.
        var expanded = string.Equals(_expandedToolId, id, StringComparison.OrdinalIgnoreCase);
        host.Children.Add(
            DashboardUiBuilder.BuildExpandableToolPanel(
                id,
                title,
                icon,
                toolName,
                badge,
                expanded,
                onToggle: nextId =>
                {
                    // The builder supplies the id to expand next. Storing it and re-rendering the
                    // whole tab keeps at most one panel expanded.
                    _expandedToolId = nextId;
                    RenderTab();
                },
                renderContent: body => render(body, data)));
    }

    /// <summary>
    /// Lists up to eight Talk sessions followed by up to eight Chat sessions. The hint appears only
    /// when both lists are empty.
    /// </summary>
    private static void RenderChatActivity(StackPanel panel, StudentDashboardSnapshot data)
    {
        var chat = data.ChatActivity;
        if (chat.TalkWithAiSessions.Count + chat.ChatWithAiSessions.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No AI chat activity yet."));
            return;
        }

        foreach (var session in chat.TalkWithAiSessions.Take(8))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    $"Talk · {session.Title}",
                    $"{session.MessageCount} messages · {StudentDashboardRepository.FormatDate(session.LastActivityMillis)}"));
        }

        foreach (var session in chat.ChatWithAiSessions.Take(8))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    $"Chat · {session.Title}",
                    $"{session.MessageCount} messages · {StudentDashboardRepository.FormatDate(session.LastActivityMillis)}"));
        }
    }

    /// <summary>
    /// The chart takes the first ten results and the list the first twelve, both in the snapshot's
    /// order.
    /// </summary>
    private static void RenderTestTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.TestResults.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No practice exams yet."));
            return;
        }

        panel.Children.Add(
            DashboardUiBuilder.BuildBarChart(
                data.TestResults.Take(10).Select(t => (t.Topic, t.Percent)),
                ToolTheme.LightShadeBrush("Test")));
        foreach (var test in data.TestResults.Take(12))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    test.Topic,
                    $"{test.Score:0.#}/{test.MaxScore:0.#} ({test.Percent}%) · {StudentDashboardRepository.FormatDate(test.CompletedAtMillis)}"));
        }
    }

    /// <summary>
    /// School syllabus subjects reuse the course renderer with the StudyMaster certificate type. A
    /// fixed card for university tracks is appended below.
    /// </summary>
    private void RenderMyBookTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        RenderCourseTool(
            panel,
            data.BoardSyllabus,
            "No school syllabus subjects started yet.",
            certToolType: "StudyMaster");
        panel.Children.Add(
            DashboardUiBuilder.BuildDashboardCard(
                "University & College",
                null,
                DashboardUiBuilder.EmptyHint(
                    "University tracks — coming with institution onboarding. School Class 1–12 progress appears above.")));
    }

    /// <summary>
    /// Adds one progress card per course, with no limit on the count. A certificate action is
    /// offered only for courses with HasCertificate.
    /// </summary>
    private void RenderCourseTool(
        StackPanel panel,
        IReadOnlyList<CourseProgressSummary> courses,
        string emptyHint,
        string certToolType)
    {
        if (courses.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint(emptyHint));
            return;
        }

        foreach (var course in courses)
        {
            panel.Children.Add(DashboardUiBuilder.BuildCourseProgressCard(
                course,
                onResume: () => WeakTopicNavigationHelper.ResumeCourse(_shell, course.SessionId),
                onCertificate: course.HasCertificate
                    ? () =>
                    {
                        // The certificate comes from CertificateStore's cache by tool type and
                        // session. If nothing is cached, the click does nothing.
                        var cert = CertificateStore.GetCached(certToolType, course.SessionId);
                        if (cert is not null)
                            _ = EmailCertificateAsync(cert);
                    }
                    : null));
            // Each course with topic marks gets a chart of at most its first eight marks under its
            // card.
            if (course.TopicMarks.Count > 0)
            {
                panel.Children.Add(
                    DashboardUiBuilder.BuildBarChart(
                        course.TopicMarks.Take(8).Select(m => (m.Label, m.Percent)),
                        ToolTheme.LightShadeBrush("Study Master")));
            }
        }
    }

    private static void RenderDebateTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.DebateSessions.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No debate sessions yet."));
            return;
        }

        // Charts up to six sessions by average score, labelled by topic, or by title when the
        // topic is blank.
        panel.Children.Add(
            DashboardUiBuilder.BuildBarChart(
                data.DebateSessions.Take(6).Select(d => (string.IsNullOrWhiteSpace(d.Topic) ? d.Title : d.Topic, d.AverageScore)),
                ToolTheme.LightShadeBrush("Debate Master")));
    }

    /// <summary>
    /// Due reviews (up to eight) are listed first. The empty hint appears only when there are
    /// neither attempts nor due reviews. The chart covers eight attempts and the list ten.
    /// </summary>
    private static void RenderRecallTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.DueRecallReviews.Count > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Due recall reviews",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
            foreach (var review in data.DueRecallReviews.Take(8))
            {
                panel.Children.Add(
                    DashboardUiBuilder.BuildListCard(
                        review.Topic,
                        $"Due · last accuracy {review.LastAccuracy}%"));
            }
        }

        if (data.RecallAttempts.Count == 0 && data.DueRecallReviews.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No recall attempts yet."));
            return;
        }

        panel.Children.Add(
            DashboardUiBuilder.BuildBarChart(
                data.RecallAttempts.Take(8).Select(r => (r.Title, r.Accuracy)),
                ToolTheme.LightShadeBrush("Recall Guru")));
        foreach (var attempt in data.RecallAttempts.Take(10))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    attempt.Title,
                    $"Accuracy {attempt.Accuracy}% · {StudentDashboardRepository.FormatDate(attempt.CompletedAtMillis)}"));
        }
    }

    private static void RenderWriteCheckTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.WriteCheckUsages.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No writing tasks yet."));
            return;
        }

        foreach (var usage in data.WriteCheckUsages.Take(12))
        {
            // The score is shown only when ScorePercent has a value. A missing task type is shown
            // as "Writing".
            var detail = usage.ScorePercent is { } score
                ? $"{usage.TaskType ?? "Writing"} · {score}% · {StudentDashboardRepository.FormatDate(usage.LastUsedMillis)}"
                : $"{usage.TaskType ?? "Writing"} · {StudentDashboardRepository.FormatDate(usage.LastUsedMillis)}";
            panel.Children.Add(DashboardUiBuilder.BuildListCard(usage.Task, detail));
        }
    }

    /// <summary>
    /// Shared by both wellness tools. Only the Mental Wellness panel passes a mood trend.
    /// </summary>
    private static void RenderWellnessTool(
        StackPanel panel,
        string title,
        WellnessToolSummary? summary,
        IReadOnlyList<MoodTrendPoint>? moodTrend = null)
    {
        // A null summary or a session count of zero or less shows the empty hint.
        if (summary is null || summary.SessionCount <= 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint($"No {title} sessions yet."));
            return;
        }

        // With an average mood, the line shows it out of 5. Otherwise it falls back to the message
        // count.
        var detail = summary.AverageMood is { } avg
            ? $"{summary.SessionCount} sessions · avg mood {avg}/5"
            : $"{summary.SessionCount} sessions · {summary.MessageCount} messages";
        panel.Children.Add(DashboardUiBuilder.BuildListCard(title, detail));
        if (moodTrend is not null && moodTrend.Count > 0)
        {
            // Moods are scaled by 20 to fit the percent chart, so mood 4 becomes 80 and mood 5
            // becomes 100. Bars are labelled by position, #1 to #10.
            panel.Children.Add(
                DashboardUiBuilder.BuildBarChart(
                    moodTrend.Take(10).Select((m, i) => ($"#{i + 1}", m.Mood * 20)),
                    ToolTheme.LightShadeBrush("Mental Wellness")));
        }
    }

    /// <summary>
    /// Lists up to ten goals. The completion percent is shown only for goals with at least one
    /// checklist step.
    /// </summary>
    private static void RenderGoalAchieverTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.GoalAchieverGoals.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No saved goals yet."));
            return;
        }
        foreach (var goal in data.GoalAchieverGoals.Take(10))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    goal.GoalText,
                    goal.ChecklistTotal > 0
                        ? $"{goal.CompletionPercent}% steps done · {StudentDashboardRepository.FormatDate(goal.UpdatedAtMillis)}"
                        : StudentDashboardRepository.FormatDate(goal.UpdatedAtMillis)));
        }
    }

    /// <summary>
    /// Lists up to ten sessions with depth, field and save date.
    /// </summary>
    private static void RenderResearcherTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.ResearchSessions.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No research sessions yet."));
            return;
        }
        foreach (var session in data.ResearchSessions.Take(10))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    session.Question,
                    $"{session.Depth} · {session.Field} · {StudentDashboardRepository.FormatDate(session.SavedAtMillis)}"));
        }
    }

    /// <summary>
    /// Lists up to ten reviews by task title and save date.
    /// </summary>
    private static void RenderSupervisorTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.SupervisorSubmissions.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No supervisor reviews yet."));
            return;
        }
        foreach (var sub in data.SupervisorSubmissions.Take(10))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    sub.TaskTitle,
                    StudentDashboardRepository.FormatDate(sub.SavedAtMillis)));
        }
    }

    /// <summary>
    /// Lists up to ten schedules with their entry count.
    /// </summary>
    private static void RenderHabitTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.HabitSchedules.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No saved habit schedules yet."));
            return;
        }
        foreach (var schedule in data.HabitSchedules.Take(10))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    schedule.Topic,
                    $"{schedule.Entries.Count} blocks · {StudentDashboardRepository.FormatDate(schedule.SavedAtMillis)}"));
        }
    }

    /// <summary>
    /// Lists up to ten plans with their block count.
    /// </summary>
    private static void RenderSchedulerTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.SchedulerPlans.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No week plans saved yet."));
            return;
        }
        foreach (var plan in data.SchedulerPlans.Take(10))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    plan.Topic,
                    $"{plan.Blocks.Count} blocks · {StudentDashboardRepository.FormatDate(plan.SavedAtMillis)}"));
        }
    }

    /// <summary>
    /// Always renders a single summary card, even when the streak and solved counts are zero.
    /// </summary>
    private static void RenderLogicTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        panel.Children.Add(
            DashboardUiBuilder.BuildListCard(
                "Logic Booster",
                $"Streak {data.LogicBoosterStreak} · {data.LogicBoosterSolved} puzzles solved"));
    }

    private static void RenderTeachersTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.TeachersArtifacts.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No teaching artifacts saved yet."));
            return;
        }
        foreach (var artifact in data.TeachersArtifacts.Take(10))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    artifact.Subject,
                    $"{artifact.ArtifactType} · {StudentDashboardRepository.FormatDate(artifact.SavedAtMillis)}"));
        }
    }

    /// <summary>
    /// Lists up to ten interviews, then always appends the placement export button.
    /// </summary>
    private static void RenderCareerLaunchTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.InterviewSessions.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No mock interviews completed yet."));
            return;
        }
        foreach (var session in data.InterviewSessions.Take(10))
        {
            // Null scores are dropped. With clarity 80, confidence null, technical 70 and
            // communication 60, the line reads "80% · 70% · 60%". With none set, only the type and
            // date are shown.
            var scores = new[]
                {
                    session.ClarityPercent,
                    session.ConfidencePercent,
                    session.TechnicalPercent,
                    session.CommunicationPercent,
                }
                .Where(p => p is not null)
                .Select(p => $"{p}%");
            var scoreLine = scores.Any() ? $"{session.InterviewType} · {string.Join(" · ", scores)} · {StudentDashboardRepository.FormatDate(session.CompletedAtMillis)}"
                : $"{session.InterviewType} · {StudentDashboardRepository.FormatDate(session.CompletedAtMillis)}";
            panel.Children.Add(DashboardUiBuilder.BuildListCard(session.Role, scoreLine));
        }

        var export = new Button
        {
            Content = "Export placement CSV",
            HorizontalAlignment = HorizontalAlignment.Left,
            Style = (Style)Application.Current.Resources["ToolSideCardButton"],
            Margin = new Thickness(0, 8, 0, 0),
        };
        export.Click += async (_, _) =>
        {
            // The export runs synchronously and returns the saved path. The confirmation dialog
            // appears only when the main window's content has a XamlRoot.
            var path = InterviewSessionsStore.ExportPlacementCsv();
            if (App.MainWindowInstance?.Content is FrameworkElement { XamlRoot: not null } root)
            {
                var dialog = new ContentDialog
                {
                    Title = "Placement export",
                    Content = $"CSV saved to:\n{path}",
                    CloseButtonText = "OK",
                    XamlRoot = root.XamlRoot,
                };
                await dialog.ShowAsync();
            }
        };
        panel.Children.Add(export);
    }

    private static void RenderStageProTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.StageProSessions.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No StagePro practice sessions yet."));
            return;
        }
        foreach (var session in data.StageProSessions.Take(10))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    $"{session.Scenario} · {session.Topic}",
                    $"{session.AiRole} · {session.MessageCount} messages · {StudentDashboardRepository.FormatDate(session.CompletedAtMillis)}"));
        }
    }

    private static void RenderCoderTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.CoderSessions.Count == 0)
        {
            panel.Children.Add(DashboardUiBuilder.EmptyHint("No coding AI sessions yet."));
            return;
        }
        foreach (var session in data.CoderSessions.Take(10))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildListCard(
                    session.ProblemTitle,
                    $"{session.Mode} · {session.Language} · {StudentDashboardRepository.FormatDate(session.SavedAtMillis)}"));
        }
    }

    /// <summary>
    /// Up to twelve certificates are shown. Clicking one emails it through EmailCertificateAsync.
    /// </summary>
    private void RenderCertificatesTool(StackPanel panel, StudentDashboardSnapshot data)
    {
        if (data.Certificates.Count == 0)
        {
            panel.Children.Add(
                DashboardUiBuilder.EmptyHint(
                    "Complete a Courses or Language Courses track to earn a certificate."));
            return;
        }
        foreach (var cert in data.Certificates.Take(12))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildClickableListCard(
                    cert.CourseTitle,
                    $"{cert.ToolType} · {cert.TotalTopics} topics · {StudentDashboardRepository.FormatDate(cert.IssuedAtMillis)}",
                    onClick: () => _ = EmailCertificateAsync(cert),
                    trailingGlyph: "\uE7C0"));
        }
    }

    /// <summary>
    /// Builds a list of the first six certificates with their issue dates. Each item emails its
    /// certificate on click.
    /// </summary>
    private StackPanel BuildCertificatesPanel(StudentDashboardSnapshot data)
    {
        var panel = new StackPanel { Spacing = 8 };
        foreach (var cert in data.Certificates.Take(6))
        {
            panel.Children.Add(
                DashboardUiBuilder.BuildClickableListCard(
                    cert.CourseTitle,
                    $"{cert.ToolType} · issued {StudentDashboardRepository.FormatDate(cert.IssuedAtMillis)}",
                    onClick: () => _ = EmailCertificateAsync(cert),
                    trailingGlyph: "\uE7C0"));
        }
        return panel;
    }

    /// <summary>
    /// Sends the certificate and reports the outcome in a dialog attached to this page's XamlRoot.
    /// </summary>
    private async Task EmailCertificateAsync(CourseCertificate cert)
    {
        try
        {
            // The recipient shown is the address from the result, then the signed-in user's email,
            // and finally the words "your email".
            var result = await AppServices.CertificateEmail.SendAsync(cert);
            var dialog = new ContentDialog
            {
                Title = result.Success ? "Certificate emailed" : "Could not email certificate",
                Content = result.Success
                    ? $"Sent to {(!string.IsNullOrWhiteSpace(result.Email) ? result.Email : (AppServices.Auth.CurrentUser?.Email ?? "your email"))}."
                    : CertificateEmailService.HumanizeError(result.Error),
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            // Exceptions from sending are turned into the same style of dialog, with the message
            // from ApiErrorMessages.
            var dialog = new ContentDialog
            {
                Title = "Could not email certificate",
                Content = ApiErrorMessages.FromException(ex),
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            await dialog.ShowAsync();
        }
    }

    /// <summary>
    /// The export closes over the snapshot that was current at render time. Since every load
    /// re-renders, that is the snapshot on screen.
    /// </summary>
    private static UIElement BuildExportUsageCard(StudentDashboardSnapshot data)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(
            DashboardUiBuilder.EmptyHint(
                "Export a CSV of your local learning activity for NAAC reviews, pilots, or personal records."));

        var export = new Button
        {
            Content = "Export usage report (CSV)",
            HorizontalAlignment = HorizontalAlignment.Left,
            Style = (Style)Application.Current.Resources["ToolSideCardButton"],
        };
        export.Click += async (_, _) =>
        {
            // The CSV is written synchronously. The dialog appears only when the main window
            // content has a XamlRoot.
            var path = DashboardUsageExport.Export(data);
            if (App.MainWindowInstance?.Content is FrameworkElement { XamlRoot: not null } root)
            {
                var dialog = new ContentDialog
                {
                    Title = "Usage report exported",
                    Content = $"CSV saved to:\n{path}",
                    CloseButtonText = "OK",
                    XamlRoot = root.XamlRoot,
                };
                await dialog.ShowAsync();
            }
        };
        stack.Children.Add(export);

        return DashboardUiBuilder.BuildDashboardCard("Usage report", "Local data export only", stack);
    }

    /// <summary>
    /// Renders the report tab for one audience. It starts a fetch when there is no report text and
    /// none is loading.
    /// </summary>
    private void RenderAudience(string audience)
    {
        if (_snapshot is null)
            return;

        var isParent = audience == "parent";
        var report = isParent ? _parentReport : _teacherReport;
        var loading = isParent ? _parentReportLoading : _teacherReportLoading;
        // The lambdas below capture this set instance and the current report text. That stays
        // correct because every change re-renders and recaptures them.
        var expanded = isParent ? _parentExpandedSections : _teacherExpandedSections;

        if (string.IsNullOrWhiteSpace(report) && !loading)
            _ = EnsureAudienceReportAsync(audience);

        ContentPanel.Children.Add(
            DashboardAudienceUiBuilder.BuildAudienceTab(
                audience,
                _snapshot,
                report,
                loading,
                expanded,
                onToggleSection: index =>
                {
                    // Flips one section open or closed, then re-renders.
                    if (expanded.Contains(index))
                        expanded.Remove(index);
                    else
                        expanded.Add(index);
                    RenderTab();
                },
                onExpandAllToggle: () =>
                {
                    // Expand-all collapses every section when all are open, and otherwise opens
                    // all. With four sections and {0, 1} open, one click gives {0, 1, 2, 3} and
                    // the next empties the set.
                    var sections = string.IsNullOrWhiteSpace(report)
                        ? new List<DashboardAudienceUiBuilder.ReportSection>()
                        : DashboardAudienceUiBuilder.ParseReportSections(report);
                    if (expanded.Count == sections.Count)
                        expanded.Clear();
                    else
                    {
                        expanded.Clear();
                        for (var i = 0; i < sections.Count; i++)
                            expanded.Add(i);
                    }
                    RenderTab();
                },
                onRegenerate: async () =>
                {
                    // Dropping the cached report, including an error stored as the report, makes
                    // EnsureAudienceReportAsync fetch again.
                    if (isParent)
                        _parentReport = null;
                    else
                        _teacherReport = null;
                    await EnsureAudienceReportAsync(audience);
                }));
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Tab index 2 or higher means an audience tab, so both cached reports are discarded and
        // refetched. On Overview and Tools the reports are kept.
        await LoadAsync(clearAi: _selectedTab >= 2);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Leaves the dashboard for the shell's home view.
        _shell.GoHome();
    }
}
