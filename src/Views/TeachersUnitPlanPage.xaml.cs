/*
 * Runs the worksheet step of the teachers flow, shown as step 1 of 5. On load it rebuilds the page
 * from the shared TeachersSessionStore context and attaches a preview and editor pair. Generate
 * requests a "unit_plan" artifact, shows it, stores and records it, then exports PDF and Excel.
 * Each navigation and export calls Persist first, so the trimmed editor text becomes the saved
 * UnitPlan before anything else reads it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class TeachersUnitPlanPage : Page
{
    private readonly MainWindow _shell;
    private readonly ToolStepUi _ui = new("Teachers", "\uE716", "#FFD4A8");
    private MarkdownTextPresenter? _preview;
    private TextBox? _editor;

    public TeachersUnitPlanPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance;
        BrandHeader.Apply("Unit plan", backAction: () => Back_Click(this, new RoutedEventArgs()));
        // Render runs on every Loaded event, so the editor and preview references are replaced
        // each time the page appears.
        Loaded += (_, _) => Render();
    }

    private void Render()
    {
        PageHost.Background = ToolTheme.PageGradient("Teachers");
        // Clearing first keeps a repeated load from stacking duplicate controls.
        ContentPanel.Children.Clear();
        var ctx = TeachersSessionStore.Current;
        ContentPanel.Children.Add(_ui.BuildHero("Unit plan"));
        ContentPanel.Children.Add(_ui.BuildStepIndicator(1, 5));
        ContentPanel.Children.Add(new TextBlock
        {
            Text = ctx.SummaryLine(),
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
        });
        // The editor is seeded from the saved UnitPlan, so edits survive leaving and returning to
        // this page.
        var pair = TeachersArtifactUi.Attach(ContentPanel, _ui, ctx.UnitPlan);
        _preview = pair.preview;
        _editor = pair.editor;
    }

    private void Persist()
    {
        // If Render has not run yet, _editor is null and the stored plan is set to an empty
        // string.
        TeachersSessionStore.Current.UnitPlan = _editor?.Text.Trim() ?? "";
        TeachersSessionStore.SaveContext();
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        // This blocks a second request while one is pending; finally re-enables the button even
        // when generation or export throws.
        GenerateBtn.IsEnabled = false;
        try
        {
            var ctx = TeachersSessionStore.Current;
            var content = await TeachersApiHelper.GenerateAsync(ctx, "unit_plan");
            TeachersArtifactUi.SetContent(_preview, _editor, content);
            // Persist reads the editor back after SetContent, so the stored plan is the generated
            // text, trimmed.
            Persist();
            TeachersSessionStore.RecordArtifact("unit_plan", content);
            await ExportAndShowAsync("Unit plan - " + TeachersSessionStore.Current.Subject, content);
        }
        catch (Exception ex)
        {
            await ShowDialog("Could not generate", ApiErrorMessages.FromException(ex));
        }
        finally
        {
            GenerateBtn.IsEnabled = true;
        }
    }

    private async void Pdf_Click(object sender, RoutedEventArgs e)
    {
        Persist();
        var ctx = TeachersSessionStore.Current;
        // Persist runs before this check so pasted, unsaved text counts; empty or whitespace-only
        // content stops here with a notice.
        if (string.IsNullOrWhiteSpace(ctx.UnitPlan))
        {
            await ShowDialog("Export PDF & Excel", "Generate or paste content first.");
            return;
        }

        try
        {
            await ExportAndShowAsync("Unit plan - " + ctx.Subject, ctx.UnitPlan);
        }
        catch (Exception ex)
        {
            await ShowDialog("Could not export", ApiErrorMessages.FromException(ex));
        }
    }

    private async Task ExportAndShowAsync(string title, string body)
    {
        var ctx = TeachersSessionStore.Current;
        // Export runs on a thread-pool thread so the UI stays responsive while both files are
        // written.
        var (pdf, excel) = await Task.Run(() =>
            TeachersPdfExporter.ExportPdfAndExcel(title, ctx.SummaryLine(), body));
        await TeachersExportUi.ShowSavedAsync(XamlRoot!, pdf, excel);
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        Persist();
        _shell.GoTeachersLesson();
    }

    private void Back_Click(object sender, RoutedEventArgs e) { Persist(); _shell.GoTeachersHome(); }

    /// <summary>
    /// Picks error or info by keywords in the title: "Could not export" contains "could not" and
    /// shows "Could not export: explanation" as an error, while "Export PDF &amp; Excel" shows
    /// "Export PDF &amp; Excel. explanation" as info. It returns an already completed task, so
    /// awaiting it does not wait for the notice to close.
    /// </summary>
    private Task ShowDialog(string title, string content)
    {
            var explanation = UiNotice.FriendlyMessage(content);
            var normalized = title.ToLowerInvariant();
            if (normalized.Contains("could not") || normalized.Contains("failed") || normalized.Contains("error"))
                UiNotice.ShowError(this, title + ": " + explanation);
            else
                UiNotice.ShowInfo(this, string.IsNullOrWhiteSpace(title) ? explanation : title + ". " + explanation);
            return Task.CompletedTask;
        }
    }
