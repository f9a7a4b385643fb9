/*
 * Drives the test-paper step of the teachers flow, mirroring the lesson-plan step but reading and
 * writing the context's TestPaper. The page is rebuilt from the shared session context on load,
 * and each action first copies the trimmed editor text back and saves it. Generate fetches,
 * stores, records and exports the paper. Done saves and ends the flow on the home page.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class TeachersTestPaperPage
{
    private readonly MainWindow _shell;
    private readonly ToolStepUi _ui = new("Teachers", "\uE716", "#FFD4A8");
    private MarkdownTextPresenter? _preview;
    private TextBox? _editor;

    public TeachersTestPaperPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance;
        // Routing the header back action through Back_Click saves edits before leaving.
        BrandHeader.Apply("Test paper", false, () => Back_Click(this, new RoutedEventArgs()));
        Loaded += (_, _) => Render();
    }

    private void Render()
    {
        PageHost.Background = ToolTheme.PageGradient("Teachers");
        ContentPanel.Children.Clear();
        var ctx = TeachersSessionStore.Current;
        ContentPanel.Children.Add(_ui.BuildHero("Test paper"));
        // Step 4 of 5: Back returns to the worksheet and Done leaves the flow.
        ContentPanel.Children.Add(_ui.BuildStepIndicator(4, 5));
        ContentPanel.Children.Add(new TextBlock { Text = ctx.SummaryLine(), Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.SecondaryText) });
        (_preview, _editor) = TeachersArtifactUi.Attach(ContentPanel, _ui, ctx.TestPaper);
    }

    private void Persist()
    {
        // A null editor, before Render has run, stores an empty string.
        TeachersSessionStore.Current.TestPaper = _editor?.Text.Trim() ?? "";
        TeachersSessionStore.SaveContext();
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole generate-and-export sequence; finally re-enables it after success
        // or failure.
        GenerateBtn.IsEnabled = false;
        try
        {
            var text = await TeachersApiHelper.GenerateAsync(TeachersSessionStore.Current, "test_paper");
            TeachersArtifactUi.SetContent(_preview!, _editor!, text);
            // Saved before recording and exporting so all three hold the same text.
            Persist();
            TeachersSessionStore.RecordArtifact("test_paper", text);
            await ExportAndShowAsync($"Test paper - {TeachersSessionStore.Current.Subject}", text);
        }
        catch (Exception ex) { await ShowDialog("Could not generate", ApiErrorMessages.FromException(ex)); }
        finally { GenerateBtn.IsEnabled = true; }
    }

    private async void Pdf_Click(object sender, RoutedEventArgs e)
    {
        // Persist runs before the check so unsaved edits count as content.
        Persist();
        var ctx = TeachersSessionStore.Current;
        if (string.IsNullOrWhiteSpace(ctx.TestPaper))
        {
            await ShowDialog("Export PDF & Excel", "Generate or paste content first.");
            return;
        }

        try
        {
            await ExportAndShowAsync($"Test paper - {ctx.Subject}", ctx.TestPaper);
        }
        catch (Exception ex)
        {
            await ShowDialog("Could not export", ApiErrorMessages.FromException(ex));
        }
    }

    private async Task ExportAndShowAsync(string title, string body)
    {
        var ctx = TeachersSessionStore.Current;
        // Task.Run moves PDF and Excel writing off the UI thread.
        var (pdfPath, xlsPath) = await Task.Run(() =>
            TeachersPdfExporter.ExportPdfAndExcel(title, ctx.SummaryLine(), body));
        await TeachersExportUi.ShowSavedAsync(XamlRoot, pdfPath, xlsPath);
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        // Saving before GoHome keeps the last edits, since this page is left right after.
        Persist();
        _shell.GoHome();
        // The notice goes on the page the user lands on, not on this one that is being left.
        UiNotice.ShowInfo(_shell.RootFrame.Content as FrameworkElement, "Session complete. Your teaching pack is saved locally. PDF and Excel files are in Documents\\BellaLio\\Teachers.");
    }

    /// <summary>
    /// Back saves first, then returns to the worksheet step.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) { Persist(); _shell.GoTeachersWorksheet(); }

    /// <summary>
    /// Error or info notice picked from keywords in the title, for example "Could not generate"
    /// gives an error; the completed task lets callers await it.
    /// </summary>
    private Task ShowDialog(string title, string content)
    {
        var message = UiNotice.FriendlyMessage(content);
        var lower = title.ToLowerInvariant();
        if (lower.Contains("could not") || lower.Contains("failed") || lower.Contains("error"))
            UiNotice.ShowError(this, $"{title}: {message}");
        else
            UiNotice.ShowInfo(this, string.IsNullOrWhiteSpace(title) ? message : $"{title}. {message}");
        return Task.CompletedTask;
    }
}
