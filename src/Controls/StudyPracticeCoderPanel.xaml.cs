/*
 * Hosts a study lesson's coding practice task: Bind takes a session, a lesson point and the
 * practice markdown, picks a language, fills the editor and resets the output and assistant
 * panels. Editing updates the file label and line count in the status bar. Changing language saves
 * the current code before loading code for the new language under the same store key. Run and the
 * assistant buttons also save first, then await a service and show its result. The latest run
 * output is kept and sent along with assistant requests.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App;
using BellaLio.App.Services;
using Windows.UI;

namespace BellaLio.App.Controls
{
    public sealed partial class StudyPracticeCoderPanel : UserControl
    {
        private StudySession? _session;
        private StudyMasterPoint? _point;
        private string _language = "Python";
        /// <summary>
        /// Output of the most recent run; Bind clears it, and it is passed to the assistant so a
        /// debug request can see the error text.
        /// </summary>
        private string _lastRunOutput = "";
        private string _taskDescription = "";
        /// <summary>
        /// Key for saved code, used until Bind replaces it with one built from the session and
        /// lesson point.
        /// </summary>
        private string _storeKey = "study_practice";

        public StudyPracticeCoderPanel()
        {
            InitializeComponent();
            FormFieldChrome.ApplyIdeEditor(EditorBox);
            FormFieldChrome.ApplyDark(LanguagePicker);
            LanguagePicker.ItemsSource = CoderLanguagePresets.Languages.ToList();
            TaskMarkdown.DisplayMode = MarkdownDisplayMode.StudyLesson;
            TaskMarkdown.ShowAiDisclaimer = false;
            AiResponse.DisplayMode = MarkdownDisplayMode.Assistant;
            AiResponse.ShowAiDisclaimer = true;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded rather than in the constructor because the parent scroll viewer is
            // looked up from this control's place in the tree.
            NestedScrollAssist.AttachEditorWheelToParent(EditorBox);
            var parent = NestedScrollAssist.FindParentVerticalScrollViewer(this);
            if (parent != null)
                NestedScrollAssist.RefreshInteractiveScrollHooks(parent);
        }

        public void Bind(StudySession session, StudyMasterPoint point, string practiceMarkdown)
        {
            _session = session;
            _point = point;
            // This inferred language is only a default; a recognised tag on the task's first code
            // fence overrides it below.
            _language = StudyCodingTopicDetect.InferLanguage(session, point);
            _taskDescription = practiceMarkdown?.Trim() ?? "";
            // One key per session, chapter and sub-point. For example, Id 7, chapter "Loops" and
            // sub-point "For each" give "study_7_Loops_For_each".
            _storeKey = $"study_{session.Id}_{point.Chapter}_{point.SubPoint}".Replace(' ', '_');

            TaskTitle.Text = point.Chapter + " → " + point.SubPoint;
            TaskMarkdown.Markdown = string.IsNullOrWhiteSpace(_taskDescription)
                ? "_Complete the practice task in the editor below._"
                : _taskDescription;

            var fence = StudyCodingTopicDetect.ExtractFirstCodeFence(_taskDescription);
            if (fence is { } f)
            {
                var lang = StudyCodingTopicDetect.LanguageFromFenceTag(f.Language);
                if (!string.IsNullOrWhiteSpace(lang))
                    _language = lang;
            }

            // The handler is detached so that setting the selection from code does not run
            // Language_SelectionChanged.
            LanguagePicker.SelectionChanged -= Language_SelectionChanged;
            if (!CoderLanguagePresets.Languages.Contains(_language, StringComparer.Ordinal))
                LanguagePicker.ItemsSource = CoderLanguagePresets.Languages.ToList();
            LanguagePicker.SelectedItem = _language;
            LanguagePicker.SelectionChanged += Language_SelectionChanged;

            // Code is chosen in this order: non-blank saved code for this key and language, then
            // the body of the task's first code fence, then the preset starter for the language.
            var starter = fence?.CodeInner;
            var saved = CoderProjectStore.LoadCode(_storeKey, _language);
            var code = string.IsNullOrWhiteSpace(saved)
                ? (starter ?? CoderLanguagePresets.StarterCode(_language, null))
                : saved;
            EditorBox.Text = CoderLanguagePresets.EnsurePracticeCommandComments(code, _language);

            var textBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0xF1, 0xF5, 0xF9));
            var replyBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0xE2, 0xE8, 0xF0));
            TaskTitle.Foreground = textBrush;
            TaskMarkdown.TextBrush = textBrush;
            AiResponse.TextBrush = replyBrush;
            AiResponse.Markdown = "Use **Explain**, **Debug**, or **Hint** while you practice.";
            RunOutput.Text = "";
            RunOutputPanel.Visibility = Visibility.Collapsed;
            _lastRunOutput = "";
            RunBtn.IsEnabled = true;
            RunBtn.Content = "Run";
            RefreshIdeChrome();
            // Removing the handler before adding it keeps repeated Bind calls to a single
            // subscription.
            EditorBox.TextChanged -= EditorBox_TextChanged;
            EditorBox.TextChanged += EditorBox_TextChanged;
        }

        private void EditorBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshIdeChrome();

        private void RefreshIdeChrome()
        {
            var file = CoderLanguagePresets.FileLabel(_language, "practice");
            FileTabLabel.Text = file;
            WindowTitle.Text = file;
            // Lines are counted as newlines plus one, so empty text shows 1 and "a\nb\n" shows 3.
            var lines = string.IsNullOrEmpty(EditorBox.Text)
                ? 1
                : EditorBox.Text.Count(c => c == '\n') + 1;
            StatusLeft.Text = $"Ln {lines}  ·  {_language}  ·  UTF-8";
        }

        /// <summary>
        /// Tab inserts four spaces in place of any selected text and leaves the caret after them.
        /// Marking the key handled stops further routing of the key.
        /// </summary>
        private void EditorBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Tab) return;
            const string indent = "    ";
            var start = EditorBox.SelectionStart;
            EditorBox.SelectedText = indent;
            EditorBox.SelectionStart = start + indent.Length;
            EditorBox.SelectionLength = 0;
            e.Handled = true;
        }

        /// <summary>
        /// Returns the body of the first fenced block in the markdown, or null when it has none.
        /// </summary>
        private static string? ExtractFirstCodeBlock(string? markdown)
        {
            var fence = StudyCodingTopicDetect.ExtractFirstCodeFence(markdown);
            return fence?.CodeInner;
        }

        /// <summary>
        /// Does nothing before Bind. Save failures are swallowed so that language switches, runs
        /// and assistant requests go ahead anyway.
        /// </summary>
        private void Persist()
        {
            if (_session == null) return;
            try
            {
                CoderProjectStore.Save(_storeKey, _language, EditorBox.Text);
            }
            catch { }
        }

        /// <summary>
        /// Picking the current language again only refreshes the status bar.
        /// </summary>
        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LanguagePicker.SelectedItem is not string lang) return;
            if (string.Equals(lang, _language, StringComparison.Ordinal))
            {
                RefreshIdeChrome();
                return;
            }

            // The old code is saved under the previous language before _language changes, so each
            // language keeps its own draft for this key.
            Persist();
            _language = lang;
            var saved = CoderProjectStore.LoadCode(_storeKey, _language);
            // Without a saved draft, the current text is kept unless it is blank or still a
            // generic starter, which is then replaced by the new language's preset.
            if (!string.IsNullOrWhiteSpace(saved))
                EditorBox.Text = saved;
            else if (string.IsNullOrWhiteSpace(EditorBox.Text) || LooksLikeWrongLangStarter(EditorBox.Text))
                EditorBox.Text = CoderLanguagePresets.StarterCode(_language, null);

            RunOutput.Text = "";
            RunOutputPanel.Visibility = Visibility.Collapsed;
            RefreshIdeChrome();
        }

        /// <summary>
        /// Checks both the hash and double-slash starter comments, ignoring leading whitespace.
        /// </summary>
        private static bool LooksLikeWrongLangStarter(string text)
        {
            var t = text.TrimStart();
            return t.StartsWith("# Write your solution", StringComparison.Ordinal)
                   || t.StartsWith("// Write your solution", StringComparison.Ordinal);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Before Bind no store call is made, and the message reads as saved.
            RunOutput.Text = _session == null || CoderProjectStore.Save(_storeKey, _language, EditorBox.Text)
                ? "Saved locally."
                : "Could not save locally.";
            RunOutputPanel.Visibility = Visibility.Visible;
        }

        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            Persist();
            // Run stays disabled while the run is awaited, and finally turns it back on even if
            // RunAsync throws.
            RunBtn.IsEnabled = false;
            RunOutput.Text = "Running…";
            RunOutputPanel.Visibility = Visibility.Visible;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread so the controls below can be
                // updated. The default token means the run cannot be cancelled from here.
                var (success, output) = await CoderRunService.RunAsync(_language, EditorBox.Text, default).ConfigureAwait(true);
                _lastRunOutput = output;
                RunOutput.Text = output;
                // A failed run with no output shows the language's command hint instead of an
                // empty panel.
                if (!success && string.IsNullOrWhiteSpace(output))
                    RunOutput.Text = CoderLanguagePresets.PracticeCommandsHint(_language);
            }
            catch (Exception ex)
            {
                RunOutput.Text = ex.Message;
            }
            finally
            {
                RunBtn.IsEnabled = true;
            }
        }

        private async void Ai_Click(object sender, RoutedEventArgs e)
        {
            // Each assistant button passes its mode ("explain", "debug" or "hint") through its
            // Tag; clicks before Bind are ignored.
            if (sender is not Button btn || btn.Tag is not string mode) return;
            if (_point == null) return;

            Persist();
            AiResponse.Markdown = "Thinking…";
            try
            {
                // If no session is set, the topic is null and concatenates as empty, leaving " — "
                // plus the sub-point.
                var title = _session?.Topic + " — " + _point.SubPoint;
                var text = await CoderAiHelper.AskForLessonAsync(
                    mode,
                    title,
                    _taskDescription,
                    _language,
                    EditorBox.Text,
                    _lastRunOutput).ConfigureAwait(true);
                AiResponse.Markdown = text;
                // Each answer is also stored under the same title together with the language and
                // mode.
                CoderSessionsStore.Save(title, _language, mode, text);
            }
            catch (Exception ex)
            {
                AiResponse.Markdown = ex.Message;
            }
        }
    }
}
