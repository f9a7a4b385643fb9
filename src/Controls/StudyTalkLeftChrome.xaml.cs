/*
 * Runs the left panel of a study talk screen, which holds an instruction pill, optional lesson
 * reference images, a language button and a syllabus overlay. While the panel is loaded, speech
 * speaking and listening events re-resolve the instruction through TalkInstructionHelper on the UI
 * thread. Image state lives in _imagesEnabled and _lastImageUrls, so turning images off and on
 * again restores the last list without the caller sending it again. The syllabus overlay holds one
 * pending callback, which runs at most once per ShowSyllabusPicker call.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Controls;

public sealed partial class StudyTalkLeftChrome : UserControl
{
    /// <summary>
    /// Pending picker callback, set only between ShowSyllabusPicker and either a pick or a hide.
    /// </summary>
    private System.Action<SyllabusPickerResult>? _syllabusComplete;
    private string? _phaseStatus;
    private bool _phaseBold;
    private const double ImageBoxHeightFraction = 0.72;
    private bool _imagesEnabled = true;
    /// <summary>
    /// Kept even while images are disabled, so ApplyLessonImages can show them again when the
    /// toggle is turned back on.
    /// </summary>
    private IReadOnlyList<string> _lastImageUrls = Array.Empty<string>();

    public StudyTalkLeftChrome()
    {
        this.InitializeComponent();
        // Handlers are attached on load and removed on unload, so the shared speech service does
        // not hold this control through its events while it is off screen.
        Loaded += (_, _) =>
        {
            AppServices.Speech.SpeakingStateChanged += OnSpeechActivityChanged;
            AppServices.Speech.Dictation.ListeningStateChanged += OnSpeechActivityChanged;
            RefreshImageToggle();
            RefreshInstruction();
            ApplyLessonImages();
            UpdateImageLayout();
        };
        Unloaded += (_, _) =>
        {
            AppServices.Speech.SpeakingStateChanged -= OnSpeechActivityChanged;
            AppServices.Speech.Dictation.ListeningStateChanged -= OnSpeechActivityChanged;
        };
    }

    public void SetLanguageLabel(string language)
    {
        var tag = SpeechLanguages.TagForName(language);
        LanguageBtn.Content = SpeechLanguages.ShortCode(tag);
    }

    public void SetLessonImages(IReadOnlyList<string>? urls)
    {
        // Null or empty input becomes the shared empty array, and any other list is copied, so
        // later changes to the caller's list do not change what is shown.
        _lastImageUrls = urls is { Count: > 0 } ? urls.ToList() : Array.Empty<string>();
        ApplyLessonImages();
    }

    private void ApplyLessonImages()
    {
        if (!_imagesEnabled || _lastImageUrls.Count == 0)
        {
            ReferenceImages.Clear();
            ReferenceImages.Visibility = Visibility.Collapsed;
            // NaN returns Height to auto, so the fixed height set by UpdateImageLayout is not kept
            // while the images are collapsed.
            ReferenceImages.Height = double.NaN;
            return;
        }

        ReferenceImages.SetImageUrls(_lastImageUrls.ToList());
        ReferenceImages.Visibility = Visibility.Visible;
        UpdateImageLayout();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateImageLayout();

    private void UpdateImageLayout()
    {
        // Skipped while the images are hidden, and before layout has given the grid a real height.
        if (ReferenceImages.Visibility != Visibility.Visible || RootGrid.ActualHeight <= 1)
            return;

        const double topChrome = 40;
        // Uses 72 until BottomChrome has been measured.
        var bottomChrome = BottomChrome.ActualHeight > 0 ? BottomChrome.ActualHeight : 72;
        var available = Math.Max(0, RootGrid.ActualHeight - topChrome - bottomChrome - 12);
        ReferenceImages.Margin = new Thickness(0, topChrome, 0, 0);
        // For example, an 800 grid with a 72 bottom gives 800-40-72-12 = 676 available, and the
        // height is 676*0.72 ≈ 487. A 300 grid gives 176*0.72 ≈ 127, which is raised to the 180
        // minimum.
        ReferenceImages.Height = Math.Max(180, available * ImageBoxHeightFraction);
        ReferenceImages.VerticalAlignment = VerticalAlignment.Top;
    }

    public void ShowSyllabusPicker(StudySession session, Action<SyllabusPickerResult> onComplete)
    {
        _syllabusComplete = onComplete;
        SyllabusList.Children.Clear();
        StudySyllabusPickerDialog.PopulateList(
            session,
            SyllabusList,
            idx => CompleteSyllabus(new SyllabusPickerResult { TopicIndex = idx }),
            () => CompleteSyllabus(new SyllabusPickerResult { OpenCertification = true }));
        SyllabusOverlay.Visibility = Visibility.Visible;
    }

    public void HideSyllabusPicker()
    {
        SyllabusOverlay.Visibility = Visibility.Collapsed;
        _syllabusComplete = null;
    }

    private void CompleteSyllabus(SyllabusPickerResult result)
    {
        // The field is cleared before the callback runs, so a callback that opens the picker again
        // keeps its new callback.
        var cb = _syllabusComplete;
        SyllabusOverlay.Visibility = Visibility.Collapsed;
        _syllabusComplete = null;
        cb?.Invoke(result);
    }

    private void SyllabusClose_Click(object sender, RoutedEventArgs e) => HideSyllabusPicker();

    public void SetInstruction(string? text, bool bold = false)
    {
        _phaseStatus = text;
        _phaseBold = bold;
        RefreshInstruction();
    }

    /// <summary>
    /// The listening flag is ignored. The two overloads only match the two event signatures, and
    /// both trigger the same refresh.
    /// </summary>
    private void OnSpeechActivityChanged(bool isListening) => QueueRefreshInstruction();

    private void OnSpeechActivityChanged() => QueueRefreshInstruction();

    private void QueueRefreshInstruction()
    {
        // Speech events may arrive off the UI thread, and UI elements may only be changed on the
        // dispatcher thread.
        if (DispatcherQueue.HasThreadAccess)
            RefreshInstruction();
        else
            DispatcherQueue.TryEnqueue(RefreshInstruction);
    }

    private void RefreshInstruction()
    {
        var (text, bold) = TalkInstructionHelper.Resolve(
            chatLoading: false,
            windowsLayout: true,
            _phaseStatus,
            _phaseBold);
        InstructionText.Text = text;
        InstructionText.FontWeight = bold ? FontWeights.Bold : FontWeights.Medium;
        InstructionPill.Visibility = Visibility.Visible;
        UpdateImageLayout();
    }

    private void ImageToggle_Click(object sender, RoutedEventArgs e)
    {
        _imagesEnabled = !_imagesEnabled;
        RefreshImageToggle();
        ApplyLessonImages();
    }

    private void RefreshImageToggle()
    {
        // The as cast gives null when the resource is missing or is not a Style.
        ImageToggleBtn.Style = Application.Current.Resources[
            _imagesEnabled ? "TalkImageToggleActiveButton" : "TalkImageToggleButton"] as Style;
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        SpeechLanguageFlyout.Show(LanguageBtn, SpeechPreferences.LoadLanguageTag(), tag =>
        {
            AppServices.Speech.ApplySpeechLanguage(tag);
            SpeechPreferences.SaveLanguageTag(tag);
            // An unknown tag gives a default option whose Label is null, so the raw tag is shown
            // instead.
            var name = SpeechLanguages.Options.FirstOrDefault(o => string.Equals(o.Tag, tag, StringComparison.OrdinalIgnoreCase)).Label;
            SetLanguageLabel(string.IsNullOrEmpty(name) ? tag : name);
            // The prewarm task is discarded, so the flyout callback returns without waiting for
            // it.
            _ = EdgeTtsSpeech.PrewarmAsync(tag);
        });
    }

    private void Speed_Click(object sender, RoutedEventArgs e)
        => TalkSpeedFlyout.Show(SpeedBtn, null);
}
