/*
 * Drives the lesson-plan step of the teachers flow: on load it rebuilds the page from the shared
 * TeachersSessionStore context, with an editable preview seeded from the stored lesson plan. Every
 * exit path and action calls Persist first, which copies the trimmed editor text back into the
 * context and saves it. Generate fetches text from the API, stores it, records it as an artifact
 * and exports it to PDF and Excel. Demo starts a talk-with-AI chat session from the saved plan
 * before navigating to the Unity view.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class TeachersLessonPage
{
    /// <summary>
    /// Cast once from the app's main window; all navigation to the other teachers steps goes
    /// through it.
    /// </summary>
    private readonly MainWindow _shell;
    private readonly ToolStepUi _ui = new("Teachers", "\uE716", "#FFD4A8");
    private MarkdownTextPresenter? _preview;
    private TextBox? _editor;

    public TeachersLessonPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance;
        // The header back action goes through Back_Click, so leaving by the header also saves the
        // editor text.
        BrandHeader.Apply("Lesson plan", false, () => Back_Click(this, new RoutedEventArgs()));
        Loaded += (_, _) => Render();
    }

    private void Render()
    {
        PageHost.Background = ToolTheme.PageGradient("Teachers");
        // Clearing first keeps a repeated Loaded event from stacking a second copy of the
        // controls.
        ContentPanel.Children.Clear();
        // Attach appends the preview and editor below the summary line, seeded with LessonPlan;
        // the returned pair is kept for Persist and Generate.
        var ctx = TeachersSessionStore.Current;
        ContentPanel.Children.Add(_ui.BuildHero("Lesson plan"));
        // Step 2 of 5: Back goes to the unit plan and Next to the worksheet.
        ContentPanel.Children.Add(_ui.BuildStepIndicator(2, 5));
        ContentPanel.Children.Add(new TextBlock { Text = ctx.SummaryLine(), Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToolTheme.SecondaryText) });
        (_preview, _editor) = TeachersArtifactUi.Attach(ContentPanel, _ui, ctx.LessonPlan);
    }

    private void Persist()
    {
        // If Render has not run yet, _editor is null and the stored plan is set to an empty
        // string.
        TeachersSessionStore.Current.LessonPlan = _editor?.Text.Trim() ?? "";
        TeachersSessionStore.SaveContext();
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled across the await so overlapping requests cannot start; finally
        // re-enables it even when generation or export throws.
        GenerateBtn.IsEnabled = false;
        try
        {
            var text = await TeachersApiHelper.GenerateAsync(TeachersSessionStore.Current, "lesson_plan");
            TeachersArtifactUi.SetContent(_preview!, _editor!, text);
            // Saving before recording and exporting means the store, the artifact record and the
            // files all hold the same text.
            Persist();
            TeachersSessionStore.RecordArtifact("lesson_plan", text);
            await ExportAndShowAsync($"Lesson plan - {TeachersSessionStore.Current.Subject}", text);
        }
        catch (Exception ex) { await ShowDialog("Could not generate", ApiErrorMessages.FromException(ex)); }
        finally { GenerateBtn.IsEnabled = true; }
    }

    private async void Demo_Click(object sender, RoutedEventArgs e)
    {
        // Persisting first makes the emptiness check see edits that have not been saved yet.
        Persist();
        var ctx = TeachersSessionStore.Current;
        if (string.IsNullOrWhiteSpace(ctx.LessonPlan))
        {
            await ShowDialog("Demo lesson", "Generate a lesson plan first.");
            return;
        }

        if (!AppServices.ToolAccess.CanUseTalkWithAi())
        {
            await ShowDialog("Demo lesson", AppServices.ToolAccess.AccessBlockedMessage());
            return;
        }

        try
        {
            UnityTalkSpeechCoordinator.BeginSession();
            // The mode is switched on before the session starts; the catch turns it off again so a
            // failed start does not leave chat in talk mode.
            AppServices.Chat.TalkWithAiMode = true;
            // Starts from the context's parameters for demo_lesson, then sets the model, the talk
            // flag and the START stage.
            var p = TeachersApiHelper.BuildParams(ctx, "demo_lesson");
            p["model"] = "Talretec AI";
            p["talk_with_ai"] = "1";
            p["stage"] = "START";
            await AppServices.Chat.StartToolSessionAsync("teachers", p);
            // Navigation happens only after the session has started without throwing.
            _shell.GoToolUnity(new ToolUnityNav
            {
                ToolRouteId = "teachers",
                UnityMode = "actraa",
                Model = "Talretec AI",
            });
        }
        catch (Exception ex)
        {
            AppServices.Chat.TalkWithAiMode = false;
            await ShowDialog("Could not start demo", ApiErrorMessages.FromException(ex));
        }
    }

    private async void Pdf_Click(object sender, RoutedEventArgs e)
    {
        Persist();
        var ctx = TeachersSessionStore.Current;
        if (string.IsNullOrWhiteSpace(ctx.LessonPlan))
        {
            await ShowDialog("Export PDF & Excel", "Generate or paste content first.");
            return;
        }

        try
        {
            await ExportAndShowAsync($"Lesson plan - {ctx.Subject}", ctx.LessonPlan);
        }
        catch (Exception ex)
        {
            await ShowDialog("Could not export", ApiErrorMessages.FromException(ex));
        }
    }

    private async Task ExportAndShowAsync(string title, string body)
    {
        var ctx = TeachersSessionStore.Current;
        // Task.Run keeps file writing off the UI thread; the saved paths come back for the notice.
        var (pdfPath, xlsPath) = await Task.Run(() =>
            TeachersPdfExporter.ExportPdfAndExcel(title, ctx.SummaryLine(), body));
        await TeachersExportUi.ShowSavedAsync(XamlRoot, pdfPath, xlsPath);
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        Persist();
        _shell.GoTeachersWorksheet();
    }

    private void Back_Click(object sender, RoutedEventArgs e) { Persist(); _shell.GoTeachersUnitPlan(); }

    /// <summary>
    /// Shows a notice, not a dialog: a title containing "could not", "failed" or "error" gives an
    /// error such as "Could not export: msg", otherwise an info such as "Demo lesson. Generate a
    /// lesson plan first."
    /// </summary>
    private Task ShowDialog(string title, string content)
    {
        var message = UiNotice.FriendlyMessage(content);
        var lower = title.ToLowerInvariant();
        if (lower.Contains("could not") || lower.Contains("failed") || lower.Contains("error"))
            UiNotice.ShowError(this, $"{title}: {message}");
        else
            UiNotice.ShowInfo(this, string.IsNullOrWhiteSpace(title) ? message : $"{title}. {message}");
        // Returns a finished task so callers can await it like a real dialog.
        return Task.CompletedTask;
    }
}
