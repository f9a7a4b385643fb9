/*
 * Shows the completion screen for the study session whose int id arrives as the navigation
 * parameter, colouring it by the session's tool and deciding whether a certificate panel appears.
 * OnNavigatedTo caches the session and any existing certificate in fields. Cert_Click reuses that
 * certificate or issues a new one, emails it, and then opens the certificate view. The other
 * handlers reuse the cached session or id and navigate through the main window captured at
 * construction.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Helpers;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class StudyCourseCompletedPage : Page
{
    /// <summary>
    /// The cast throws at construction if the app's main window instance is not a MainWindow.
    /// </summary>
    private readonly MainWindow _shell;
    /// <summary>
    /// Set before the store lookup, so Syllabus_Click still has an id even when no session was
    /// found.
    /// </summary>
    private int _sessionId;
    private Models.StudySession? _session;
    /// <summary>
    /// Null means no certificate is known yet, which switches button wording between generating and
    /// emailing.
    /// </summary>
    private Models.CourseCertificate? _certificate;

    public StudyCourseCompletedPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance!;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing or non-int parameter leaves the page with its default texts and colours.
        if (e.Parameter is not int sessionId)
            return;

        _sessionId = sessionId;
        var session = StudySessionStore.Get(sessionId);
        if (session == null)
            return;

        _session = session;
        PageHost.Background = ToolTheme.PageGradient(session.ApiTool);
        SyllabusBtn.Background = ToolTheme.CtaBrush(session.ApiTool);
        CertBtn.Background = ToolTheme.CtaBrush(session.ApiTool);
        CelebrationIcon.Foreground = ToolTheme.CtaBrush(session.ApiTool);
        RecallBtn.Content = "Schedule recall for this course";
        // The recall button always uses the "Recall Guru" brush, whatever the session's own tool
        // is.
        RecallBtn.Background = ToolTheme.CtaBrush("Recall Guru");

        TitleText.Text = session.ToolRouteId switch
        {
            "learn_lang" => "Language course completed!",
            "syllabus_path" => "MyBook syllabus completed!",
            _ => "Course completed!",
        };
        SubtitleText.Text = $"You finished all topics in “{session.Topic}”. Great work!";

        // Any route other than "learn_lang", including "syllabus_path", maps to the "StudyMaster"
        // certificate key.
        var tool = session.ToolRouteId == "learn_lang" ? "LearnLang" : "StudyMaster";

        // A fully completed "syllabus_path" course still hides the panel, because both conditions
        // must hold.
        var showCert = StudySessionStore.IsCourseFullyCompleted(sessionId, session.Points.Count)
                       && session.ToolRouteId != "syllabus_path";
        CertPanel.Visibility = showCert ? Visibility.Visible : Visibility.Collapsed;

        if (showCert)
        {
            if (AppServices.Auth.CurrentUser == null)
            {
                CertHintText.Text = "Sign in to generate your certificate and receive it by email.";
                CertBtn.Content = "Sign in for certificate";
            }
            else
            {
                try
                {
                    // The local cache is checked first, and the service is queried only on a miss.
                    // If that query throws, _certificate is never assigned and keeps its earlier
                    // value.
                    var cached = CertificateStore.GetCached(tool, sessionId);
                    _certificate = cached ?? await AppServices.Certificates.LoadForSessionAsync(tool, sessionId);
                    if (_certificate != null)
                    {
                        CertHintText.Text = "Certificate ready — email it to yourself anytime.";
                        CertBtn.Content = "Email Certificate";
                    }
                    else
                    {
                        CertHintText.Text =
                            "All topics are complete — generate your certificate and we’ll email it to you.";
                        CertBtn.Content = "Generate Certificate";
                    }
                }
                catch
                {
                    CertHintText.Text = "Generate your certificate when online — we’ll email it to you.";
                    CertBtn.Content = "Generate Certificate";
                }
            }
        }
    }

    private async void Cert_Click(object sender, RoutedEventArgs e)
    {
        var session = _session ?? StudySessionStore.Get(_sessionId);
        if (session == null)
            return;

        // Signed-out users are sent to settings instead of generating anything.
        if (AppServices.Auth.CurrentUser == null)
        {
            _shell.GoSettings();
            return;
        }

        var tool = session.ToolRouteId == "learn_lang" ? "LearnLang" : "StudyMaster";
        // Disabled for the awaited calls so repeated clicks cannot issue or send twice. Every path
        // below re-enables it.
        CertBtn.IsEnabled = false;
        CertHintText.Text = _certificate == null
            ? "Generating certificate and sending email…"
            : "Sending certificate to your email…";

        try
        {
            if (_certificate == null)
            {
                var completed = session.CompletedPointIndices.Count;
                _certificate = await AppServices.Certificates.IssueCertificateAsync(
                    tool, sessionId: session.Id, courseTitle: session.Topic, language: session.Language,
                    studentName: AppServices.Auth.CurrentUser?.Email?.Split('@')[0] ?? "Student",
                    totalTopics: session.Points.Count, completedTopics: completed);
            }

            // An issued certificate stays in _certificate even if sending fails, so a retry only
            // resends it.
            var result = await AppServices.CertificateEmail.SendAsync(_certificate);
            if (!result.Success)
            {
                CertHintText.Text = CertificateEmailService.HumanizeError(result.Error);
                CertBtn.Content = "Email Certificate";
                CertBtn.IsEnabled = true;
                return;
            }

            // Prefers the address the email service reports, then the account email, then the
            // literal "your email".
            var emailAddr = !string.IsNullOrWhiteSpace(result.Email)
                ? result.Email
                : AppServices.Auth.CurrentUser?.Email ?? "your email";
            CertHintText.Text = $"Certificate emailed to {emailAddr}. Check your inbox.";
            CertBtn.Content = "Email Certificate Again";
            CertBtn.IsEnabled = true;
            _shell.GoCourseCertificate(_certificate);
        }
        catch (Exception ex)
        {
            CertHintText.Text = ApiErrorMessages.FromException(ex);
            // The label shows whether issuing had already succeeded before the failure.
            CertBtn.Content = _certificate == null ? "Generate Certificate" : "Email Certificate";
            CertBtn.IsEnabled = true;
        }
    }

    private void Recall_Click(object sender, RoutedEventArgs e)
    {
        var session = _session ?? StudySessionStore.Get(_sessionId);
        if (session == null)
            return;
        // The topic is scheduled before navigating, so the recall page opens with it already
        // stored.
        RecallScheduleStore.ScheduleCourseTopic(session.Topic);
        _shell.GoRecallWithTopic(session.Topic);
    }

    /// <summary>
    /// Passes _sessionId even when no session was loaded for it.
    /// </summary>
    private void Syllabus_Click(object sender, RoutedEventArgs e) =>
        _shell.GoStudySyllabus(_sessionId);

    private void Home_Click(object sender, RoutedEventArgs e) => _shell.GoHome();
}
