/*
 * Hosts a coding tool with two views: a generate view that sends a prompt to an AI helper, and a
 * workspace view with problem and language pickers, an editor, Run, and AI assist. Code is stored
 * by the pair of the current problem id and the language, so every handler calls SaveCurrent
 * before changing either one and LoadEditorForCurrent afterwards. The generated project also keeps
 * its code in memory as pending code, which wins over the store when that project is loaded.
 * Picker changes made by code are wrapped in _suppressProblemChange so they skip the save-and-load
 * handler. RefreshIdeChrome keeps the gutter, file tab and status bar in step with the editor
 * text.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using CoderSessionsStore = BellaLio.App.Services.CoderSessionsStore;
using CoderProjectStore = BellaLio.App.Services.CoderProjectStore;

namespace BellaLio.App.Views;

public sealed partial class BellaLioCoderPage : Page
{
    /// <summary>
    /// Every generated project shares this id, so only one generated entry exists at a time and its
    /// stored code is found under this id whatever its title; all comparisons with it ignore case.
    /// </summary>
    private const string GeneratedProjectId = "my_project";

    private readonly MainWindow _shell;
    /// <summary>
    /// Together with _language this is the key for CoderProjectStore; the constructor sets it, so
    /// it is never null afterwards.
    /// </summary>
    private CoderProblem _problem;
    private string _language = "Python";
    private string _lastRunOutput = "";
    /// <summary>
    /// The last successful generate reply, also shown in the AI pane whenever the generated project
    /// is loaded; cleared when generation fails.
    /// </summary>
    private string? _lastGenerateMarkdown;
    /// <summary>
    /// In-memory code for the generated project, preferred over the store by LoadEditorForCurrent.
    /// </summary>
    private string? _pendingIdeCode;
    private bool _showWorkspace;
    /// <summary>
    /// Set while the gutter is being scrolled, so the editor's scroll handler does not start
    /// another sync while one is running.
    /// </summary>
    private bool _syncingScroll;
    /// <summary>
    /// Set while code changes the problem picker's items or selection, so
    /// ProblemPicker_SelectionChanged does not save or load halfway through the update.
    /// </summary>
    private bool _suppressProblemChange;

    public BellaLioCoderPage()
    {
        InitializeComponent();
        BellaLio.App.Helpers.FormFieldChrome.ApplyIdeEditor(EditorBox);
        _shell = (MainWindow)App.MainWindowInstance;
        BrandHeader.Apply("Coder", false, () => Back_Click(this, new RoutedEventArgs()));
        GenerateResult.DisplayMode = MarkdownDisplayMode.Assistant;
        AiResponse.DisplayMode = MarkdownDisplayMode.Assistant;
        AiResponse.Markdown = "Pick Explain, Debug, or Hint — AI gives guidance, not full solutions.";
        // Starting on a generated project means _problem is set before OnNavigatedTo calls
        // RefreshProblemPicker, which reads _problem.Id.
        _problem = CreateGeneratedProject("My project", "Build from your idea in the IDE.");
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        PageHost.Background = ToolTheme.PageGradient("BellaLio Coder");
        RunBtn.Background = ToolTheme.CtaBrush("BellaLio Coder");
        GenerateBtn.Background = ToolTheme.CtaBrush("BellaLio Coder");
        if (OpenIdeBtn != null)
            OpenIdeBtn.Background = ToolTheme.CtaBrush("BellaLio Coder");
        // Each picker gets its own list built from the same presets.
        GenerateLanguagePicker.ItemsSource = CoderLanguagePresets.Languages.ToList();
        GenerateLanguagePicker.SelectedItem = _language;
        LanguagePicker.ItemsSource = CoderLanguagePresets.Languages.ToList();
        LanguagePicker.SelectedItem = _language;
        RefreshProblemPicker(GeneratedProjectId);
        ApplyViewMode();
        RefreshIdeChrome();
    }

    private void ApplyViewMode()
    {
        GenerateView.Visibility = _showWorkspace ? Visibility.Collapsed : Visibility.Visible;
        WorkspaceView.Visibility = _showWorkspace ? Visibility.Visible : Visibility.Collapsed;
        WorkspaceToggleBtn.Content = _showWorkspace ? "Generate" : "Workspace";
        // The label depends on whether the active problem is the generated project or a practice
        // problem.
        if (ProjectSectionLabel != null)
            ProjectSectionLabel.Text = string.Equals(_problem.Id, GeneratedProjectId, StringComparison.OrdinalIgnoreCase)
                ? "YOUR PROJECT"
                : "PRACTICE PROBLEMS";
    }

    private void WorkspaceToggle_Click(object sender, RoutedEventArgs e)
    {
        _showWorkspace = !_showWorkspace;
        ApplyViewMode();
    }

    /// <summary>
    /// The editor code comes from the first available of three sources: pending code, the first
    /// code fence of the last reply, or a heading line with the prompt followed by starter code. An
    /// empty prompt becomes "My project".
    /// </summary>
    private void OpenIde_Click(object sender, RoutedEventArgs e)
    {
        var idea = PromptBox.Text.Trim();
        if (string.IsNullOrEmpty(idea)) idea = "My project";
        _problem = CreateGeneratedProject(TruncateTitle(idea, 48), $"Generated idea: {idea}");
        var code = _pendingIdeCode;
        if (string.IsNullOrWhiteSpace(code))
            code = ExtractFirstCodeFence(_lastGenerateMarkdown)
                   ?? $"# {idea}\n\n{CoderLanguagePresets.StarterCode(_language, null)}";
        RefreshProblemPicker(GeneratedProjectId);
        // Set while the editor and panes are filled directly; the finally block clears it even if
        // a step throws.
        _suppressProblemChange = true;
        try
        {
            ProblemTitleText.Text = _problem.Title + " · " + _problem.Difficulty;
            ProblemDescText.Text = _problem.Description;
            EditorBox.Text = code;
            AiResponse.Markdown = string.IsNullOrWhiteSpace(_lastGenerateMarkdown)
                ? "Pick **Explain**, **Debug**, or **Hint** — AI gives guidance, not full solutions."
                : _lastGenerateMarkdown;
            RunOutputText.Text = "Ready. Save · Run · AI assist (hints only).";
            _lastRunOutput = "";
            // Saves the seeded code under the generated project id straight away, and with it the
            // pending code that switching problems or languages and coming back reloads.
            SaveCurrent();
            RefreshIdeChrome();
        }
        finally
        {
            _suppressProblemChange = false;
        }

        // The view switches to the workspace only after the editor already holds the project's
        // code.
        _showWorkspace = true;
        ApplyViewMode();
    }

    private void GenerateLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared or non-string selection is ignored.
        if (GenerateLanguagePicker.SelectedItem is not string lang) return;
        // The workspace picker is synced first: its handler saves under the old language.
        if (LanguagePicker.SelectedItem as string != lang)
            LanguagePicker.SelectedItem = lang;
        _language = lang;
        RefreshIdeChrome();
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        var prompt = PromptBox.Text.Trim();
        // With an empty prompt the method shows a dialog and returns without changing any state.
        if (string.IsNullOrEmpty(prompt))
        {
            await ShowDialog("Generate", "Describe what you want to build first.");
            return;
        }

        // The button stays disabled during the request so generations cannot overlap; finally
        // turns it back on.
        GenerateBtn.IsEnabled = false;
        GenerateResultHost.Visibility = Visibility.Visible;
        if (OpenIdeBtn != null)
            OpenIdeBtn.Visibility = Visibility.Visible;
        GenerateResult.Markdown = "Generating…";
        try
        {
            var markdown = await CoderAiHelper.AskGenerateAsync(_language, prompt);
            _lastGenerateMarkdown = markdown;
            GenerateResult.Markdown = markdown;
            // Generate replies go into the session log under the fixed title "Generate".
            CoderSessionsStore.Save("Generate", _language, "generate", markdown);
            // Saves under the outgoing problem before _problem changes, as a picker switch does.
            SaveCurrent();
            // The extracted code is held as pending code, which the editor shows for the
            // generated project.
            _pendingIdeCode = ExtractFirstCodeFence(markdown)
                              ?? $"# {prompt}\n\n{CoderLanguagePresets.StarterCode(_language, null)}";
            // Titles are cut to 48 characters by TruncateTitle, while the description keeps the
            // whole prompt.
            _problem = CreateGeneratedProject(TruncateTitle(prompt, 48), $"Generated idea: {prompt}");
            // The picker and the editor follow the new project, so a later Save or Run files the
            // code under it.
            RefreshProblemPicker(GeneratedProjectId);
            LoadEditorForCurrent();
        }
        catch (Exception ex)
        {
            // On failure _problem is left unchanged, and both fields are cleared so OpenIde_Click
            // falls back to starter code and RefreshProblemPicker stops adding a generated entry.
            GenerateResult.Markdown = ApiErrorMessages.FromException(ex);
            _lastGenerateMarkdown = null;
            _pendingIdeCode = null;
        }
        finally
        {
            GenerateBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Editor code for the generated project is the pending code if there is any; otherwise it is
    /// the stored code for the id and language, or else starter code. Run output is reset because
    /// _lastRunOutput is passed to AI assist.
    /// </summary>
    private void LoadEditorForCurrent()
    {
        ProblemTitleText.Text = _problem.Title + " · " + _problem.Difficulty;
        ProblemDescText.Text = _problem.Description;
        string code;
        if (string.Equals(_problem.Id, GeneratedProjectId, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(_pendingIdeCode))
            code = _pendingIdeCode!;
        else
            code = CoderProjectStore.LoadCode(_problem.Id, _language)
                   ?? CoderLanguagePresets.StarterCode(_language, _problem);
        EditorBox.Text = code;
        AiResponse.Markdown = string.Equals(_problem.Id, GeneratedProjectId, StringComparison.OrdinalIgnoreCase) &&
                              !string.IsNullOrWhiteSpace(_lastGenerateMarkdown)
            ? _lastGenerateMarkdown!
            : "Pick **Explain**, **Debug**, or **Hint** — AI gives guidance, not full solutions.";
        RunOutputText.Text = "Ready. Save · Run · AI assist (hints only).";
        _lastRunOutput = "";
        RefreshIdeChrome();
    }

    /// <summary>
    /// Builds the list as an optional generated entry followed by all practice problems, then
    /// selects selectId, else the current id, else the first item, and adopts the selection as
    /// _problem.
    /// </summary>
    private void RefreshProblemPicker(string? selectId = null)
    {
        var items = new List<CoderProblem>();
        if (string.Equals(_problem.Id, GeneratedProjectId, StringComparison.OrdinalIgnoreCase))
            items.Add(_problem);
        else if (!string.IsNullOrWhiteSpace(_pendingIdeCode) || !string.IsNullOrWhiteSpace(_lastGenerateMarkdown))
        {
            var idea = PromptBox.Text.Trim();
            // A fresh object is built when the current problem is a practice one but generated
            // state exists; it shares GeneratedProjectId, so its code still comes from pending
            // code or the store.
            items.Add(CreateGeneratedProject(TruncateTitle(idea.Length > 0 ? idea : "My project", 48), "Your generated idea."));
        }

        items.AddRange(CoderProblems.All);

        _suppressProblemChange = true;
        try
        {
            ProblemPicker.ItemsSource = items;
            ProblemPicker.DisplayMemberPath = "Title";
            var preferred = selectId ?? _problem.Id;
            var toSelect = items.FirstOrDefault(p =>
                               string.Equals(p.Id, preferred, StringComparison.OrdinalIgnoreCase)) ?? items[0];
            ProblemPicker.SelectedItem = toSelect;
            if (ProblemPicker.SelectedItem is CoderProblem selected)
                _problem = selected;
        }
        finally
        {
            _suppressProblemChange = false;
        }
    }

    /// <summary>
    /// Saves the outgoing problem's code, switches, loads the new problem's code, and refreshes the
    /// section label.
    /// </summary>
    private void ProblemPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressProblemChange) return;
        if (ProblemPicker.SelectedItem is not CoderProblem p) return;
        SaveCurrent();
        _problem = p;
        LoadEditorForCurrent();
        ApplyViewMode();
    }

    /// <summary>
    /// The generate picker is synced after _language changes, so its handler finds LanguagePicker
    /// already matching and only refreshes the chrome.
    /// </summary>
    private void LanguagePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguagePicker.SelectedItem is not string lang) return;
        SaveCurrent();
        _language = lang;
        if (GenerateLanguagePicker.SelectedItem as string != lang)
            GenerateLanguagePicker.SelectedItem = lang;
        LoadEditorForCurrent();
    }

    /// <summary>
    /// Returns whatever CoderProjectStore.Save reports, which Save_Click shows as the status text.
    /// </summary>
    private bool SaveCurrent()
    {
        var saved = CoderProjectStore.Save(_problem.Id, _language, EditorBox.Text);
        // Every save (Save, Run, AI assist, a switch of problem or language) keeps the pending code
        // in step with the editor, because LoadEditorForCurrent prefers pending code over the
        // store for the generated project.
        if (string.Equals(_problem.Id, GeneratedProjectId, StringComparison.OrdinalIgnoreCase))
            _pendingIdeCode = EditorBox.Text;
        return saved;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        RunOutputText.Text = SaveCurrent() ? "Saved locally." : "Could not save locally.";
        RefreshIdeChrome();
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // Saves before running so the stored code matches what is executed.
        SaveCurrent();
        RunBtn.IsEnabled = false;
        RunOutputText.Text = "Running…";
        try
        {
            var (ok, output) = await CoderRunService.RunAsync(_language, EditorBox.Text);
            // The output is kept so a later Explain, Debug or Hint request can send it along with
            // the code.
            _lastRunOutput = output;
            RunOutputText.Text = output;
            // A dialog appears only for failures whose output mentions "not supported"; other
            // failures show in the output pane only.
            if (!ok && output.Contains("not supported", StringComparison.OrdinalIgnoreCase))
                await ShowDialog("Run", output);
        }
        catch (Exception ex)
        {
            RunOutputText.Text = ApiErrorMessages.FromException(ex);
        }
        finally
        {
            RunBtn.IsEnabled = true;
            RefreshIdeChrome();
        }
    }

    private async void Ai_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the assist mode passed to the AI helper; a button without a
        // string Tag does nothing.
        if (sender is not Button btn || btn.Tag is not string mode) return;
        SaveCurrent();
        var prev = ExplainBtn;
        // All three assist buttons are disabled together and are re-enabled in finally whatever
        // the outcome.
        DebugBtn.IsEnabled = HintBtn.IsEnabled = prev.IsEnabled = false;
        AiResponse.Markdown = "Thinking…";
        try
        {
            var markdown = await CoderAiHelper.AskAsync(mode, _problem, _language, EditorBox.Text, _lastRunOutput);
            AiResponse.Markdown = markdown;
            CoderSessionsStore.Save(_problem.Title, _language, mode, markdown);
        }
        catch (Exception ex)
        {
            AiResponse.Markdown = ApiErrorMessages.FromException(ex);
        }
        finally
        {
            DebugBtn.IsEnabled = HintBtn.IsEnabled = ExplainBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Needs non-blank code. It starts a chat tool session, then sends a review request with the
    /// code in a fence and the problem description, and only then moves to the chat page; the
    /// awaits keep that order.
    /// </summary>
    private async void Supervisor_Click(object sender, RoutedEventArgs e)
    {
        SaveCurrent();
        var code = EditorBox.Text.Trim();
        if (code.Length == 0)
        {
            await ShowDialog("Supervisor", "Write some code first.");
            return;
        }

        await BellaLio.App.Services.AppServices.Chat.StartToolSessionAsync("supervisor", new Dictionary<string, string>
        {
            ["topic"] = $"Code review: {_problem.Title}",
            ["model"] = "Zensanex AI"
        });
        await BellaLio.App.Services.AppServices.Chat.SendMessageAsync(
            $"Please review my solution for **{_problem.Title}** ({_language}):\n\n```\n{code}\n```\n\nProblem:\n{_problem.Description}");
        _shell.GoChat();
    }

    private void EditorBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshIdeChrome();

    private void EditorScroll_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
    {
        if (_syncingScroll || EditorScroll == null || GutterScroll == null) return;
        _syncingScroll = true;
        try
        {
            // Copies the editor's vertical offset to the line-number gutter without animation so
            // the numbers stay level with the text.
            GutterScroll.ChangeView(null, EditorScroll.VerticalOffset, null, disableAnimation: true);
        }
        finally
        {
            _syncingScroll = false;
        }
    }

    private void RefreshIdeChrome()
    {
        if (FileTabText != null)
            FileTabText.Text = CoderLanguagePresets.FileLabel(_language, _problem.Id);

        var text = EditorBox?.Text ?? "";
        // Lines are counted as newlines plus one, with a floor of one: "a\nb" gives 2 and an empty
        // editor gives 1.
        int lineCount = Math.Max(1, text.Count(c => c == '\n') + 1);
        if (LineNumbersText != null)
        {
            var sb = new System.Text.StringBuilder(lineCount * 5);
            for (int i = 1; i <= lineCount; i++)
            {
                if (i > 1) sb.Append('\n');
                // Numbers are right-aligned to width 3; from 1000 on they are wider and no longer
                // line up.
                sb.Append(i.ToString().PadLeft(3));
            }
            LineNumbersText.Text = sb.ToString();
        }

        if (StatusBarLeft != null)
            StatusBarLeft.Text = $"Ln {lineCount}  ·  {_language}  ·  UTF-8";
    }

    /// <summary>
    /// A blank title becomes "My project", and Difficulty "Project" is what follows the dot in the
    /// editor's title text.
    /// </summary>
    private static CoderProblem CreateGeneratedProject(string title, string description)
    {
        return new CoderProblem
        {
            Id = GeneratedProjectId,
            Title = string.IsNullOrWhiteSpace(title) ? "My project" : title,
            Difficulty = "Project",
            Description = description,
            StarterPython = "# Your project\n\npass\n"
        };
    }

    /// <summary>
    /// Runs of whitespace, including newlines, collapse to single spaces. With max 48, a
    /// 60-character prompt becomes its first 47 characters plus an ellipsis, 48 in all.
    /// </summary>
    private static string TruncateTitle(string text, int max)
    {
        var line = System.Text.RegularExpressions.Regex.Replace(text.Trim(), @"\s+", " ");
        if (line.Length == 0) return "My project";
        if (line.Length <= max) return line;
        return line[..(max - 1)] + "…";
    }

    /// <summary>
    /// Matches an opening fence with an optional language tag, then whitespace up to a newline, and
    /// captures lazily up to the next fence, so only the first block is returned. A missing or
    /// blank block gives null, which sends callers to their fallbacks.
    /// </summary>
    private static string? ExtractFirstCodeFence(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return null;
        var m = System.Text.RegularExpressions.Regex.Match(
            markdown,
            @"```(?:[a-zA-Z0-9_+#-]*)\s*\n([\s\S]*?)```");
        if (!m.Success) return null;
        var code = m.Groups[1].Value.Trim();
        return code.Length > 0 ? code : null;
    }

    private async Task ShowDialog(string title, string content)
    {
        var dlg = new ContentDialog
        {
            Title = title,
            Content = content,
            CloseButtonText = "OK",
            XamlRoot = this.XamlRoot
        };
        await dlg.ShowAsync();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Code is saved on leaving only while the workspace view is showing.
        if (_showWorkspace)
            SaveCurrent();
        _shell.GoHome();
    }
}
