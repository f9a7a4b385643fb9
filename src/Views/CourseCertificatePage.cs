/*
 * Shows a course certificate in a page built entirely in code and lets the user save it as a PDF.
 * The constructor creates the controls and layout once and wires both buttons. OnNavigatedTo fills
 * the text fields and tool colors from the CourseCertificateNav parameter. The _certificate field
 * carries that data to Pdf_Click, which hands it to CertificatePdfExporter and reports the saved
 * path or the error in a dialog.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed class CourseCertificatePage : Page
{
    /// <summary>
    /// The cast throws InvalidCastException if App.MainWindowInstance is not a MainWindow, so page
    /// construction depends on the shell type.
    /// </summary>
    private readonly MainWindow _shell;
    /// <summary>
    /// Root grid whose Background is replaced on every navigation to match the certificate's tool
    /// type.
    /// </summary>
    private readonly Grid _pageHost;
    /// <summary>
    /// These text blocks are kept as fields because the layout is built once in the constructor and
    /// only their Text and Visibility change in OnNavigatedTo.
    /// </summary>
    private readonly TextBlock _studentNameText;
    private readonly TextBlock _courseTitleText;
    private readonly TextBlock _languageText;
    private readonly TextBlock _topicsText;
    private readonly TextBlock _dateText;
    private readonly TextBlock _certIdText;
    private readonly Button _pdfBtn;

    /// <summary>
    /// Starts as a default instance and is replaced only when navigation carries a
    /// CourseCertificateNav, so Pdf_Click exports this default if no certificate arrived.
    /// </summary>
    private CourseCertificate _certificate = new();

    public CourseCertificatePage()
    {
        _pageHost = new Grid { Padding = new Thickness(24) };
        _studentNameText = new TextBlock
        {
            FontSize = 20,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center
        };
        _courseTitleText = new TextBlock
        {
            FontSize = 16,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        _languageText = new TextBlock { Opacity = 0.8, TextAlignment = TextAlignment.Center };
        _topicsText = new TextBlock { Opacity = 0.8, TextAlignment = TextAlignment.Center };
        _dateText = new TextBlock
        {
            Opacity = 0.7,
            TextAlignment = TextAlignment.Center,
            FontSize = 12
        };
        _certIdText = new TextBlock
        {
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 22, 163, 74)),
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };

        // The "as" cast yields null when the resource is not a Style, which leaves the button on
        // its default style.
        _pdfBtn = new Button
        {
            Content = "Save PDF",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = Application.Current.Resources["ToolCtaButton"] as Style
        };
        _pdfBtn.Click += Pdf_Click;

        var back = new Button { Content = "Back", HorizontalAlignment = HorizontalAlignment.Stretch };
        back.Click += Back_Click;

        // Card lines appear in this fixed order; the "Certificate ID" caption is static and only
        // the value below it changes.
        var card = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                _studentNameText,
                _courseTitleText,
                _languageText,
                _topicsText,
                _dateText,
                new TextBlock
                {
                    Text = "Certificate ID",
                    Opacity = 0.7,
                    TextAlignment = TextAlignment.Center,
                    FontSize = 12,
                    Margin = new Thickness(0, 12, 0, 0)
                },
                _certIdText
            }
        };

        // MaxWidth of 560 caps the content column on wide windows while it stays centered.
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 16,
            MaxWidth = 560,
            Children =
            {
                new FontIcon
                {
                    // The same ARGB color is repeated for the icon, the border and the ID text.
                    Glyph = "\uE73E",
                    FontSize = 56,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 22, 163, 74)),
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new TextBlock
                {
                    Text = "Certificate of Completion",
                    FontSize = 26,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    TextAlignment = TextAlignment.Center
                },
                new TextBlock
                {
                    Text = "You earned this — share it with teachers or add it to your portfolio.",
                    TextAlignment = TextAlignment.Center,
                    Opacity = 0.75,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4)
                },
                new Border
                {
                    BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 22, 163, 74)),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(20),
                    Child = card
                },
                _pdfBtn,
                back
            }
        };

        _pageHost.Children.Add(stack);
        Content = _pageHost;
        _shell = (MainWindow)App.MainWindowInstance;
    }

    /// <summary>
    /// Any other parameter type returns early and leaves _certificate and all text unchanged, which
    /// is empty on a first visit.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is not CourseCertificateNav nav)
            return;

        _certificate = nav.Certificate;
        // The tool type is matched case-insensitively, so "learnlang" selects the LearnLang theme
        // and any other value, such as "Quiz", falls back to StudyMaster.
        _pageHost.Background = ToolTheme.PageGradient(
            _certificate.ToolType.Equals("LearnLang", StringComparison.OrdinalIgnoreCase)
                ? "LearnLang"
                : "StudyMaster");
        _pdfBtn.Background = ToolTheme.CtaBrush(
            _certificate.ToolType.Equals("LearnLang", StringComparison.OrdinalIgnoreCase)
                ? "LearnLang"
                : "StudyMaster");

        // A null, empty or whitespace-only name is shown as "Student".
        _studentNameText.Text = string.IsNullOrWhiteSpace(_certificate.StudentName)
            ? "Student"
            : _certificate.StudentName;
        _courseTitleText.Text = _certificate.CourseTitle;
        _languageText.Text = string.IsNullOrWhiteSpace(_certificate.Language)
            ? ""
            : $"Language: {_certificate.Language}";
        // The language line is collapsed when blank so that no empty row takes up the panel's
        // spacing.
        _languageText.Visibility = string.IsNullOrWhiteSpace(_certificate.Language)
            ? Visibility.Collapsed
            : Visibility.Visible;
        _topicsText.Text = $"All {_certificate.TotalTopics} topics completed";
        // IssuedAtMillis is milliseconds since the Unix epoch in UTC, so 0 converts to midnight of
        // January 1, 1970 UTC and then shifts into the local time zone.
        var issued = DateTimeOffset.FromUnixTimeMilliseconds(_certificate.IssuedAtMillis).LocalDateTime;
        // The format gives the full month name, the day without a leading zero and a four-digit
        // year, using the current culture.
        _dateText.Text = $"Issued on {issued:MMMM d, yyyy}";
        _certIdText.Text = _certificate.CertificateId;
    }

    /// <summary>
    /// The export runs synchronously on the click, and any exception it throws is caught and shown
    /// through ApiErrorMessages instead of escaping the handler.
    /// </summary>
    private void Pdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = CertificatePdfExporter.ExportToUserDocuments(_certificate);
            // A WinUI ContentDialog needs the page's XamlRoot to know where to appear.
            var dlg = new ContentDialog
            {
                Title = "Certificate saved",
                Content = $"Saved to:\n{path}",
                CloseButtonText = "OK",
                XamlRoot = XamlRoot
            };
            // The returned task is not awaited, so the handler returns while the dialog is still
            // open.
            ContentDialogGate.ShowAsync(dlg);
        }
        catch (Exception ex)
        {
            var dlg = new ContentDialog
            {
                Title = "Could not save PDF",
                Content = ApiErrorMessages.FromException(ex),
                CloseButtonText = "OK",
                XamlRoot = XamlRoot
            };
            ContentDialogGate.ShowAsync(dlg);
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _shell.GoBack();
}
