/*
 * Shows a stored study session's syllabus as chapter cards of topic rows, each row marked as
 * selected or completed, plus a certification card for the study_master and learn_lang routes.
 * Navigation passes a session id. The page loads that session, clamps its resume index, starts a
 * background title refresh for learn_lang and then renders. Render clears and rebuilds all content
 * every time it runs. It is rerun when the selection changes, when that refresh finishes, or when
 * a resize flips between one and two columns. Topic rows and the continue button lead either
 * straight to a lesson's explanation phase or to model selection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Controls;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class StudySyllabusPage : Page
{
    /// <summary>
    /// The main window, taken once from App.MainWindowInstance; every navigation away from this
    /// page goes through it.
    /// </summary>
    private readonly MainWindow _shell;
    private StudySession? _session;
    /// <summary>
    /// Index into the syllabus points in display order, matching the running topicIndex that Render
    /// hands to each row; it is clamped to zero when it would reach Points.Count.
    /// </summary>
    private int _selectedPointIndex;
    /// <summary>
    /// Null means no layout has been recorded yet, so the next size check cannot match and forces a
    /// render; Render stores the mode it actually used.
    /// </summary>
    private bool? _lastTwoColumn;

    public StudySyllabusPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance!;
        // The header's back button reuses Back_Click, so both back paths route by the session's
        // tool.
        HeaderTitle.BackAction = () => Back_Click(this, new RoutedEventArgs());
        // Render runs again only when the column decision flips, not on every size change, because
        // each render rebuilds the whole page.
        PageHost.SizeChanged += (_, _) =>
        {
            var twoColumn = PageLayoutHost.UseTwoColumns(ContentWidth);
            if (_lastTwoColumn == twoColumn)
                return;

            _lastTwoColumn = twoColumn;
            Render();
        };
    }

    /// <summary>
    /// Before layout, ActualWidth is 0, so an assumed width of 1200 decides the column mode for the
    /// first render.
    /// </summary>
    private double ContentWidth =>
        PageLayoutMetrics.ContentWidth(PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200);

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // With no valid id or no stored session, _session stays null, so Render, Continue_Click
        // and BuildCertificationCard's callers do nothing and only the message shows.
        if (e.Parameter is not int id)
        {
            ContentPanel.Children.Add(new TextBlock { Text = "Invalid session." });

            return;
        }

        _session = StudySessionStore.Get(id);

        if (_session is null)
        {
            ContentPanel.Children.Add(new TextBlock { Text = "Session not found." });

            return;
        }

        _selectedPointIndex = _session.ResumePointIndex;

        // A resume index past the end resets to the first topic; for example, index 5 with 5
        // points becomes 0.
        if (_selectedPointIndex >= _session.Points.Count)
            _selectedPointIndex = 0;

        // Clearing the recorded mode keeps a value from an earlier visit from suppressing a
        // size-driven render; Render below sets it again.
        _lastTwoColumn = null;

        // Fire-and-forget: the page renders now with the current titles, and the task renders
        // again only if it replaces them.
        _ = EnsureLearnLangSyllabusAsync();
        Render();
    }

    /// <summary>
    /// Acts only for learn_lang sessions where the helper says bridge-language titles apply and
    /// they are not already present. Any exception is swallowed, so the page keeps the titles it
    /// has.
    /// </summary>
    private async Task EnsureLearnLangSyllabusAsync()
    {
        if (_session is null || _session.ToolRouteId != "learn_lang")
            return;

        if (!LearnLangSyllabusHelper.ShouldUseBridgeLanguageTitles(_session))
            return;

        if (LearnLangSyllabusHelper.TitlesAppearInBridgeLanguage(_session))
            return;

        try
        {
            await LearnLangSyllabusHelper.EnsureBridgeLanguageSyllabusAsync(_session);

            // The replaced syllabus can have fewer points, so the selection is clamped again
            // before rendering.
            if (_selectedPointIndex >= _session.Points.Count)
                _selectedPointIndex = 0;

            Render();
        }
        catch
        {
        }
    }

    private void Render()
    {
        if (_session is null)
            return;

        ContentPanel.Children.Clear();
        PageHost.Background = ToolTheme.PageGradient(_session.ApiTool);

        HeaderTitle.Title = _session.ToolRouteId switch
        {
            "learn_lang" => "Learning Plan",
            "syllabus_path" => "Syllabus",
            _ => "Syllabus"
        };

        var flow = ToolFlows.Get(_session.ToolRouteId);
        // Routes without a registered flow still get a hero and progress bar, built from the
        // session's ApiTool with a fixed glyph and colour.
        var ui = flow != null ? new ToolStepUi(flow) : new ToolStepUi(_session.ApiTool, "\uE82D", "#A7F3D0");
        // syllabus_path picks the bridge-language line only in MyBook bridge mode. Any route not
        // listed falls back to the StudyMaster line with the session's own Language.
        var subtitle = _session.ToolRouteId switch
        {
            "learn_lang" => CopyStrings.LearnLang.PlanLine(_session.Topic, StudySessionLanguages.BridgeLanguage(_session)),
            "syllabus_path" when StudySessionLanguages.UsesMyBookBridgeMode(_session) =>
                CopyStrings.MyBook.TopicLineWithBridge(_session.Topic, StudySessionLanguages.OutputLanguage(_session), StudySessionLanguages.BridgeLanguage(_session)),
            "syllabus_path" => CopyStrings.MyBook.TopicLine(_session.Topic, StudySessionLanguages.OutputLanguage(_session)),
            _ => CopyStrings.StudyMaster.TopicLine(_session.Topic, _session.Language)
        };
        var twoColumn = PageLayoutHost.UseTwoColumns(ContentWidth);
        var hero = ui.BuildHero(subtitle, twoColumn);
        var progress = ui.BuildProgressBar(_session.CompletedPointIndices.Count, _session.Points.Count, "Your progress");
        // topicIndex counts rows in display order and is used as the point index for completion,
        // selection and navigation, so the grouping's row order is what ties a row to a point.
        var groups = SyllabusParser.GroupByChapter(_session.Points);
        var topicIndex = 0;
        var accent = ToolTheme.CtaBrush(_session.ApiTool);
        var syllabusItems = new List<UIElement>();

        foreach (var (chapter, topics) in groups)
        {
            var chapterCard = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(30, 0, 0, 0))
            };

            var chapterStack = new StackPanel { Spacing = 8 };
            chapterStack.Children.Add(new TextBlock
            {
                Text = chapter.TrimStart('#').Trim(),
                FontWeight = global::Microsoft.UI.Text.FontWeights.Bold,
                FontSize = 15,
                Foreground = (Brush)Application.Current.Resources["SyllabusChapterBrush"]
            });

            // Lines equal to the chapter heading are skipped so the heading is not repeated as a
            // row.
            foreach (var topic in topics.Where(s => s != chapter))
            {
                // Copied per row because the click handler runs later, when topicIndex has already
                // moved past this row.
                var idx = topicIndex;
                var completed = _session.CompletedPointIndices.Contains(idx);
                var selected = idx == _selectedPointIndex;
                chapterStack.Children.Add(ToolButtonFactory.SyllabusRow(
                    topic.TrimStart('-', '*', ' '),
                    selected,
                    completed,
                    accent,
                    (_, _) =>
                    {
                        _selectedPointIndex = idx;

                        // Once learning has started and model selection can be skipped, a click
                        // opens that topic's explanation directly. Otherwise it only moves the
                        // selection and re-renders, which updates the highlight and the continue
                        // label.
                        if (_session.LearningStarted && StudyEntryHelper.CanSkipModelSelect(_session))
                        {
                            StudyEntryHelper.NavigateToLesson(_shell, _session, idx, StudyLessonPhase.Explanation);

                            return;
                        }

                        Render();
                    }));
                topicIndex++;
            }

            // A chapter whose lines are all its heading, or that has no lines (All is true for an
            // empty sequence), becomes one row itself and takes the next index; for example, a
            // group of just "# Intro" yields the row "Intro".
            if (topics.All(s => s == chapter))
            {
                var idx = topicIndex;
                var completed = _session.CompletedPointIndices.Contains(idx);
                var selected = idx == _selectedPointIndex;
                chapterStack.Children.Add(ToolButtonFactory.SyllabusRow(
                    chapter.TrimStart('#').Trim(),
                    selected,
                    completed,
                    accent,
                    (_, _) =>
                    {
                        _selectedPointIndex = idx;

                        if (_session.LearningStarted && StudyEntryHelper.CanSkipModelSelect(_session))
                        {
                            StudyEntryHelper.NavigateToLesson(_shell, _session, idx, StudyLessonPhase.Explanation);

                            return;
                        }

                        Render();
                    }));
                topicIndex++;
            }

            chapterCard.Child = chapterStack;
            syllabusItems.Add(chapterCard);
        }

        if (_session.ToolRouteId is "study_master" or "learn_lang")
            syllabusItems.Add(BuildCertificationCard(_session));

        // Recorded after building so the size handler compares against the layout that was
        // actually drawn.
        _lastTwoColumn = PageLayoutHost.UseTwoColumns(ContentWidth);

        if (_lastTwoColumn == true)
        {
            // Two columns of cards when there are four or more items, else one; for example, three
            // chapters plus the certification card make 4, giving 2 columns.
            var itemCount = syllabusItems.Count >= 4 ? 2 : 1;
            var syllabusGrid = PageLayoutHost.BuildItemGrid(syllabusItems, itemCount);
            // The hero and progress column takes 0.72 of the width against 1.28 for the syllabus
            // grid.
            ContentPanel.Children.Add(
                PageLayoutHost.BuildTwoColumn(
                    PageLayoutHost.VerticalStack(hero, progress),
                    syllabusGrid,
                    leftWeight: 0.72,
                    rightWeight: 1.28));
        }
        else
        {
            ContentPanel.Children.Add(hero);
            ContentPanel.Children.Add(progress);

            foreach (var item in syllabusItems)
                ContentPanel.Children.Add(item);
        }

        // Once a resume point exists, the label shows the selected topic counted from 1 (index 2
        // reads "Continue from topic 3"). At resume index 0 it reads "Start Learning" whichever
        // row is selected.
        ContinueBtn.Content = _session.ResumePointIndex > 0
            ? $"Continue from topic {_selectedPointIndex + 1}"
            : "Start Learning";
        ContinueBtn.Background = accent;
        ContinueBtn.Style = (Style)Application.Current.Resources["ToolCtaButton"];
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
            return;

        // The started flag is persisted before leaving, and it is what lets row clicks jump
        // straight to lessons on later visits.
        _session.LearningStarted = true;
        StudySessionStore.Update(_session);

        if (StudyEntryHelper.CanSkipModelSelect(_session))
        {
            StudyEntryHelper.NavigateToLesson(_shell, _session, _selectedPointIndex, StudyLessonPhase.Explanation);

            return;
        }

        // When model selection cannot be skipped, that page receives the session and the chosen
        // point so it can continue from there.
        _shell.GoStudyModelSelect(new StudyModelSelectNav
        {
            SessionId = _session.Id,
            PointIndex = _selectedPointIndex
        });
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            _shell.GoHome();

            return;
        }

        // Back returns to the home of the session's tool; an unrecognised route goes to the
        // general home.
        if (_session.ToolRouteId == "syllabus_path")
            _shell.GoMyBookHome();
        else if (_session.ToolRouteId == "learn_lang")
            _shell.GoLearnLangHome();
        else if (_session.ToolRouteId == "study_master")
            _shell.GoStudyMasterHome();
        else
            _shell.GoHome();
    }

    private void Home_Click(object sender, RoutedEventArgs e) => _shell.GoHome();

    /// <summary>
    /// Three states: earned if a cached certificate exists, else ready if the store reports the
    /// course fully completed, else locked; earned takes priority. The store decides completion,
    /// not the done/total counts shown in the text.
    /// </summary>
    private UIElement BuildCertificationCard(StudySession session)
    {
        var courseType = session.ToolRouteId == "learn_lang" ? "LearnLang" : "StudyMaster";
        var total = session.Points.Count;
        var done = session.CompletedPointIndices.Count;
        var unlocked = StudySessionStore.IsCourseFullyCompleted(session.Id, total);
        var cert = CertificateStore.GetCached(courseType, session.Id);
        var earned = cert != null;

        var card = new Border
        {
            Background = new SolidColorBrush(earned
                ? global::Windows.UI.Color.FromArgb(255, 220, 252, 231)
                : unlocked
                    ? global::Windows.UI.Color.FromArgb(255, 255, 251, 235)
                    : global::Windows.UI.Color.FromArgb(255, 248, 250, 252)),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            BorderThickness = new Thickness(earned || unlocked ? 2 : 1),
            BorderBrush = new SolidColorBrush(earned
                ? global::Windows.UI.Color.FromArgb(255, 22, 163, 74)
                : unlocked
                    ? global::Windows.UI.Color.FromArgb(255, 217, 119, 6)
                    : global::Windows.UI.Color.FromArgb(255, 148, 163, 184))
        };

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = earned ? "🏆 Certification — Earned" : unlocked ? "🏆 Certification — Ready" : "🏆 Certification — Locked",
            FontWeight = global::Microsoft.UI.Text.FontWeights.Bold,
            FontSize = 15,
            Foreground = earned
                ? new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 22, 101, 52))
                : unlocked
                    ? new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 146, 64, 14))
                    : new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 15, 23, 42))
        });
        stack.Children.Add(new TextBlock
        {
            Text = earned
                ? $"Certificate earned. ID: {cert!.CertificateId} — email it anytime."
                : unlocked
                    ? "All topics complete — generate your certificate and we’ll email it to you."
                    : $"Complete all {total} topics ({done}/{total} done). Finish every topic through Test (green) to unlock.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 51, 65, 85))
        });

        // Only earned or ready cards get a button; both labels open the completed page for this
        // session.
        if (earned || unlocked)
        {
            var btn = new Button
            {
                Content = earned ? "Email certificate" : "Generate certificate",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = ToolTheme.CtaBrush(session.ApiTool),
                Style = (Style)Application.Current.Resources["ToolCtaButton"]
            };
            btn.Click += (_, _) => _shell.GoStudyCompleted(session.Id);
            stack.Children.Add(btn);
        }

        card.Child = stack;

        return card;
    }
}
