/*
 * Builds the settings page in code. It has an account section with three text blocks, links to the
 * legal pages, an about line with the app name and version, and Sign out and Back buttons, all in
 * a centred, scrollable column. The constructor creates the controls once, and OnNavigatedTo fills
 * the account text each time the page is shown, so it reflects the current user and plan. Back
 * asks the main window to go back, and Sign out only calls the auth service.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

/// <summary>
/// Profile / settings screen: the signed-in account and its plan, the legal pages, the app version
/// and sign-out. Built in code; the root Grid takes the page copyright footer.
/// </summary>
public sealed class SettingsPage : Page
{
    private readonly MainWindow _shell;
    private readonly TextBlock _emailText;
    private readonly TextBlock _planText;
    private readonly TextBlock _accessText;

    public SettingsPage()
    {
        // The window is read once at construction and is used later by the Back button.
        _shell = (MainWindow)App.MainWindowInstance!;

        _emailText = new TextBlock { FontSize = 16, TextWrapping = TextWrapping.Wrap };
        _planText = new TextBlock { Opacity = 0.85 };
        _accessText = new TextBlock { Opacity = 0.85, TextWrapping = TextWrapping.Wrap };

        var signOutBtn = new Button
        {
            Content = "Sign out",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = Application.Current.Resources["ToolCtaButton"] as Style
        };
        // AuthStateChanged takes the window back to the sign-in page.
        signOutBtn.Click += (_, _) => AppServices.Auth.SignOut();

        var backBtn = new Button { Content = "Back", HorizontalAlignment = HorizontalAlignment.Stretch };
        backBtn.Click += (_, _) => _shell.GoBack();

        var panel = new StackPanel
        {
            Spacing = 12,
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "Settings", FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.Bold },
                SectionTitle("Account"),
                _emailText,
                _planText,
                _accessText,
                SectionTitle("Legal"),
                Link("Privacy Policy", WebLinks.PrivacyPolicy),
                Link("Terms of Service", WebLinks.TermsOfService),
                Link("Cookies", WebLinks.Cookies),
                Link("Contact support", WebLinks.Contact),
                SectionTitle("About"),
                new TextBlock
                {
                    Text = $"{AppBranding.DisplayName} · {AppVersionService.Current} ({AppVersionService.CurrentVersionCode})",
                    Opacity = 0.85,
                    TextWrapping = TextWrapping.Wrap
                },
                signOutBtn,
                backBtn
            }
        };

        Content = new Grid
        {
            Padding = new Thickness(24),
            Background = Application.Current.Resources["HomeBgTopBrush"] as Microsoft.UI.Xaml.Media.Brush,
            Children =
            {
                new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            }
        };
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // These values are filled here rather than in the constructor so they are current each
        // time the page is shown. When no user is signed in, the email is empty.
        _emailText.Text = AppServices.Auth.CurrentUser?.Email ?? "";
        _planText.Text = AppServices.ToolAccess.EnrolledPlanDisplay();
        // The pending-approval note is shown only while approval is pending; otherwise it is
        // collapsed, so it takes no space in the stack.
        _accessText.Text = AppServices.ToolAccess.IsPendingApproval ? ToolAccessStore.PendingApprovalMessage : "";
        _accessText.Visibility = AppServices.ToolAccess.IsPendingApproval ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The top margin of 8 separates each section title from the content above it.
    /// </summary>
    private static TextBlock SectionTitle(string text) =>
        new() { Text = text, FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// new Uri throws on a relative or malformed string, so every WebLinks value passed here must
    /// be an absolute address.
    /// </summary>
    private static HyperlinkButton Link(string text, string url) =>
        new() { Content = text, NavigateUri = new Uri(url), Padding = new Thickness(0) };
}
