/*
 * Builds the MyBook page, where the user picks a class, board and bridge language, then opens a
 * syllabus study session for a subject. The whole page is rebuilt in code by Render, from the
 * fields _standard, _board and _bridgeLanguage and from the current width. Changes to class, board
 * or the one-versus-two-column decision go through ScheduleRender, which queues a single rebuild
 * on the dispatcher. Tapping a subject tile either resumes a stored session with the same topic or
 * parses the bundled syllabus JSON into a new session. The recent list and resume logic send the
 * user to the lesson, the model-select step or the syllabus view, depending on how far the session
 * has progressed.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Models;
using BellaLio.App.Services;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using Windows.UI;

namespace BellaLio.App.Views;

/// <summary>MyBook — textbook-style syllabus paths (Class → Board → Subject cards).</summary>
public sealed partial class MyBookHomePage : Page
{
    private readonly MainWindow _shell;
    /// <summary>
    /// Shared builder for hero, form, picker, tile and info-card elements, bound to the MyBook
    /// tool's label, glyph and accent colour.
    /// </summary>
    private readonly ToolStepUi _ui = new("MyBook", "\uE736", "#B8E8F8");
    private string _standard = "Class 10";
    private string _board = "CBSE";
    private string _bridgeLanguage = "English";
    /// <summary>
    /// The column layout of the last render: null means not yet known, so the next comparison
    /// always counts as a change.
    /// </summary>
    private bool? _lastTwoColumn;

    public MyBookHomePage()
    {
        InitializeComponent();
        // Page navigation goes through the main window shell, so the page expects
        // App.MainWindowInstance to be a MainWindow by the time it is constructed.
        _shell = (MainWindow)App.MainWindowInstance!;
        BrandHeader.Apply("MyBook", goHomeOnBack: true);
        PageHost.SizeChanged += (_, _) =>
        {
            // ActualWidth is 0 before the first layout pass, so 1200 stands in as a default width
            // for the maximum-width and column calculations.
            ContentPanel.MaxWidth = PageLayoutMetrics.PageMaxWidth(
                PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200, PageLayoutMetrics.PageWidthRole.Studio);
            var two = PageLayoutHost.UseTwoColumns(PageLayoutMetrics.ContentWidth(
                PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200));
            // A resize only rebuilds the page when the column decision flips. Width changes that
            // keep the same layout just adjust MaxWidth.
            if (_lastTwoColumn == two) return;
            _lastTwoColumn = two;
            ScheduleRender();
        };
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        PageHost.Background = ToolTheme.PageGradient("MyBook");
        // Clears the remembered layout on each visit. Render stores the layout it actually used,
        // so later resizes compare against this visit's render.
        _lastTwoColumn = null;
        Render();
    }

    /// <summary>
    /// Incremented on every ScheduleRender call. A queued render only runs if its captured value is
    /// still the latest one.
    /// </summary>
    private int _renderVersion;

    private void ScheduleRender()
    {
        // Coalesces bursts of requests. If two changes queue versions 1 and 2 before the
        // dispatcher runs, callback 1 sees 2 and returns, so only callback 2 rebuilds.
        var version = ++_renderVersion;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (version != _renderVersion) return;
            Render();
        });
    }

    /// <summary>
    /// Guards against a nested Render while one is running. A nested call is dropped, not deferred,
    /// and the finally block always clears the flag.
    /// </summary>
    private bool _renderBusy;

    private void Render()
    {
        if (_renderBusy) return;
        _renderBusy = true;
        try
        {
        // Clearing removes every child, including ErrorBar, so it is put back first to stay at the
        // top of each rebuilt page.
        ContentPanel.Children.Clear();
        ContentPanel.Children.Add(ErrorBar);

        _bridgeLanguage = AppSupportedLanguages.NormalizeBridgeLanguageName(_bridgeLanguage);

        var contentWidth = PageLayoutMetrics.ContentWidth(
            PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200);
        var useTwoCol = PageLayoutHost.UseTwoColumns(contentWidth);

        var hero = _ui.BuildHero("Board textbooks — class, board, and subject", alignLeft: useTwoCol);
        var form = _ui.BeginForm();
        form.Children.Add(_ui.FieldLabel("Class"));
        var standardBox = _ui.CreatePicker(SyllabusPathConfig.Standards, _standard);
        standardBox.SelectionChanged += (_, _) =>
        {
            var v = standardBox.SelectedItem?.ToString();
            // Ignoring empty and case-insensitively equal selections keeps a picker that fires for
            // its initial value from triggering another rebuild.
            if (string.IsNullOrWhiteSpace(v) || string.Equals(v, _standard, StringComparison.OrdinalIgnoreCase))
                return;
            _standard = v;
            // A new class needs a full rebuild because the board list and the subject list both
            // depend on _standard.
            ScheduleRender();
        };
        form.Children.Add(standardBox);
        form.Children.Add(_ui.FieldLabel("Board"));
        // The board list is filtered by the current class. _board is passed as the selection but
        // is not reset here when the class changes.
        var boardBox = _ui.CreatePicker(SyllabusPathConfig.BoardsForStandard(_standard), _board);
        boardBox.SelectionChanged += (_, _) =>
        {
            var v = boardBox.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(v) || string.Equals(v, _board, StringComparison.OrdinalIgnoreCase))
                return;
            _board = v;
            ScheduleRender();
        };
        form.Children.Add(boardBox);
        form.Children.Add(_ui.FieldLabel("Bridge language"));
        // Falls back to the first study language, or to English if there is none, when the stored
        // bridge language is not in the offered list.
        if (!CopyStrings.StudyLanguages.Contains(_bridgeLanguage, StringComparer.OrdinalIgnoreCase))
            _bridgeLanguage = CopyStrings.StudyLanguages.FirstOrDefault() ?? "English";
        // A bridge-language change only updates the field and does not rebuild. The field is read
        // when a subject starts.
        var bridgeBox = _ui.CreatePicker(CopyStrings.StudyLanguages, _bridgeLanguage, v => _bridgeLanguage = v);
        bridgeBox.SelectionChanged += (_, _) =>
            _bridgeLanguage = bridgeBox.SelectedItem?.ToString() ?? _bridgeLanguage;
        form.Children.Add(bridgeBox);
        form.Children.Add(new TextBlock
        {
            Text =
                "Lessons and explanations use this language. For language subjects, the subject language stays the focus.",
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            TextWrapping = TextWrapping.Wrap,
        });
        var formCard = _ui.WrapFormCard(form);

        var subjects = SyllabusPathConfig.SubjectsFor(_standard, _board);
        // In two-column mode the subject grid is capped at 3 columns because it sits in the
        // narrower right column. Otherwise the width-based count is used as is.
        var subjectCols = PageLayoutHost.UseTwoColumns(contentWidth)
            ? Math.Min(3, PageLayoutMetrics.SubjectGridColumns(contentWidth))
            : PageLayoutMetrics.SubjectGridColumns(contentWidth);
        var subjectGrid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        for (var c = 0; c < subjectCols; c++)
            subjectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Tiles are laid out row-major. With 7 subjects and 3 columns, subject 6 lands at row 6/3
        // = 2, column 6%3 = 0, and rows are added as needed by the while loop.
        for (var i = 0; i < subjects.Count; i++)
        {
            var subject = subjects[i];
            while (subjectGrid.RowDefinitions.Count <= i / subjectCols)
                subjectGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Captures the loop's own subject variable, so each tile starts the session for its
            // own subject.
            var tile = _ui.CreateSubjectTile(subject, async (_, _) => await StartSubjectAsync(subject));
            Grid.SetColumn(tile, i % subjectCols);
            Grid.SetRow(tile, i / subjectCols);
            subjectGrid.Children.Add(tile);
        }

        var subjectsBlock = new StackPanel { Spacing = 10 };
        subjectsBlock.Children.Add(_ui.SectionTitle("School syllabus (Class 1–12)"));
        subjectsBlock.Children.Add(_ui.SectionTitle("Choose subject"));
        subjectsBlock.Children.Add(subjectGrid);

        var universityBlock = BuildUniversitySection(contentWidth);

        var aboutBlock = new StackPanel { Spacing = 12 };
        aboutBlock.Children.Add(_ui.BuildInfoCardsForWidth(
            contentWidth,
            "MyBook",
            CopyStrings.StudyMaster.Information,
            CopyStrings.StudyMaster.UseCases));

        // Records the layout actually rendered, so the SizeChanged handler only schedules another
        // render when the width crosses the threshold.
        _lastTwoColumn = PageLayoutHost.UseTwoColumns(contentWidth);
        if (_lastTwoColumn == true)
        {
            // Hero and form go left, and the subject, university and about blocks go right, with
            // the right column weighted 1.2 against 0.8.
            ContentPanel.Children.Add(PageLayoutHost.BuildTwoColumn(
                left: PageLayoutHost.VerticalStack(hero, formCard),
                right: PageLayoutHost.VerticalStack(subjectsBlock, universityBlock, aboutBlock),
                leftWeight: 0.8, rightWeight: 1.2));
        }
        else
        {
            ContentPanel.Children.Add(hero);
            ContentPanel.Children.Add(formCard);
            ContentPanel.Children.Add(subjectsBlock);
            ContentPanel.Children.Add(universityBlock);
            ContentPanel.Children.Add(aboutBlock);
        }

        // Runs after the layout is added, so the recent list is always the last child of
        // ContentPanel in both layouts.
        AppendMyBookRecent();
        }
        finally
        {
            _renderBusy = false;
        }
    }

    private FrameworkElement BuildUniversitySection(double contentWidth)
    {
        var panel = new StackPanel { Spacing = 10, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(_ui.SectionTitle("University & College"));
        panel.Children.Add(new TextBlock
        {
            Text = "Custom tracks for your institution — available on request",
            FontSize = 13,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            TextWrapping = TextWrapping.Wrap,
        });
        // University tiles use the same width-based column count, always capped at 3, with the
        // same row-major placement as the subject grid.
        var cols = Math.Min(3, PageLayoutMetrics.SubjectGridColumns(contentWidth));
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        for (var c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < MyBookUniversityPitch.Tracks.Count; i++)
        {
            var track = MyBookUniversityPitch.Tracks[i];
            while (grid.RowDefinitions.Count <= i / cols)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var tile = BuildLockedUniversityTile(track);
            Grid.SetColumn(tile, i % cols);
            Grid.SetRow(tile, i / cols);
            grid.Children.Add(tile);
        }

        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// Builds a non-navigating tile. Clicking it only shows the onboarding tip, and the title sits
    /// in a star column so it wraps beside the auto-sized lock icon.
    /// </summary>
    private Button BuildLockedUniversityTile(MyBookUniversityPitch.Track track)
    {
        var accentBrush = ToolTheme.LightShadeBrush("MyBook");
        var surface = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(120, 100, 116, 139)),
            Background = new SolidColorBrush(Color.FromArgb(24, 148, 163, 184)),
            Opacity = 0.92,
        };
        surface.Click += (_, _) => ShowUniversityPitchDialogAsync(track);

        var content = new StackPanel { Spacing = 6 };
        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock
        {
            Text = track.Title,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        var lockIcon = new FontIcon
        {
            Glyph = "\uE72E",
            FontSize = 14,
            Foreground = accentBrush,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(title, 0);
        Grid.SetColumn(lockIcon, 1);
        titleRow.Children.Add(title);
        titleRow.Children.Add(lockIcon);

        content.Children.Add(titleRow);
        content.Children.Add(new TextBlock
        {
            Text = track.Subtitle,
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new TextBlock
        {
            Text = "Available for your institution",
            FontSize = 11,
            FontStyle = Windows.UI.Text.FontStyle.Italic,
            Foreground = accentBrush,
        });
        surface.Content = content;
        return surface;
    }

    /// <summary>
    /// Shows an informational tip for the track and does not open a session or navigate.
    /// </summary>
    private void ShowUniversityPitchDialogAsync(MyBookUniversityPitch.Track track)
    {
        UiNotice.ShowTip(this, $"{track.Title} — Institution onboarding",
            "BellaLio can onboard your college syllabus — semester plans, unit notes, and practice tests tailored to your institution.\n\nContact your admin or BellaLio pilot team to enable MyBook for your degree program.");
    }

    private void AppendMyBookRecent()
    {
        // Lists at most 8 sessions created by this page, identified by the "syllabus_path" route
        // id, in the order the store returns them.
        var sessions = StudySessionStore.GetAllSessions()
            .Where(s => s.ToolRouteId == "syllabus_path")
            .Take(8)
            .ToList();
        if (sessions.Count == 0)
            return;

        ContentPanel.Children.Add(_ui.BuildRecentSection(
            "Recent subjects",
            sessions.Select(s =>
            {
                // Builds a meta line such as "3/10 topics · X / Y". The progress part is left out
                // when the session has no points, leaving only the language text.
                var progress = s.Points.Count > 0
                    ? $"{s.CompletedPointIndices.Count}/{s.Points.Count} topics"
                    : "";
                // Language subjects show the subject language, plus the bridge language when
                // bridge mode is on. Other subjects show the output language.
                var langMeta = StudySessionLanguages.IsMyBookLanguageSubject(s)
                    ? StudySessionLanguages.UsesMyBookBridgeMode(s)
                        ? $"{StudySessionLanguages.MyBookSubjectLanguage(s)} / {StudySessionLanguages.BridgeLanguage(s)}"
                        : StudySessionLanguages.MyBookSubjectLanguage(s)
                    : StudySessionLanguages.OutputLanguage(s);
                var meta = !string.IsNullOrEmpty(progress)
                    ? $"{progress} · {langMeta}"
                    : langMeta;
                return (s.Topic, meta, ToolHistoryStore.FormatHistoryTime(s.CreatedAtMillis));
            }).ToList(),
            index => ResumeMyBookSession(sessions[index].Id)));
    }

    /// <summary>
    /// Routes a stored session by how far it got: straight to the lesson explanation if learning
    /// started and model selection can be skipped, to model selection if there is any progress, and
    /// otherwise to the syllabus view. A session id not found in the store does nothing.
    /// </summary>
    private void ResumeMyBookSession(int sessionId)
    {
        var session = StudySessionStore.Get(sessionId);
        if (session == null)
            return;
        if (session.LearningStarted && StudyEntryHelper.CanSkipModelSelect(session))
        {
            // Math.Max keeps the upper bound at 0 when there are no points. With 10 points and
            // ResumePointIndex 12, the lesson opens at index 9.
            var pi = Math.Clamp(session.ResumePointIndex, 0, Math.Max(0, session.Points.Count - 1));
            StudyEntryHelper.NavigateToLesson(_shell, session, pi, StudyLessonPhase.Explanation);
            return;
        }

        if (session.CompletedPointIndices.Count > 0 || session.ResumePointIndex > 0)
        {
            // An empty points list would give Clamp an upper bound of -1, so it is handled
            // separately and resolves to 0.
            var pi = session.Points.Count == 0
                ? 0
                : Math.Clamp(session.ResumePointIndex, 0, session.Points.Count - 1);
            _shell.GoStudyModelSelect(new StudyModelSelectNav { SessionId = session.Id, PointIndex = pi });
            return;
        }

        _shell.GoStudySyllabus(session.Id);
    }

    private void ShowError(string message)
    {
        ErrorBar.Message = UiNotice.FriendlyMessage(message);
        ErrorBar.IsOpen = true;
    }

    /// <summary>
    /// Does all its work synchronously and returns a completed task. Any failure is caught and
    /// shown in ErrorBar, and the loading layer is hidden again in every case.
    /// </summary>
    private Task StartSubjectAsync(string subject)
    {
        ErrorBar.IsOpen = false;
        LoadingLayer.Visibility = Visibility.Visible;
        try
        {
            var topic = SyllabusPathConfig.SessionTopic(_standard, _board, subject);
            var bridge = AppSupportedLanguages.NormalizeBridgeLanguageName(_bridgeLanguage);
            // A language subject is taught in its own default language, and the bridge language is
            // kept only when it differs from that. Any other subject uses the bridge language as
            // its output language and stores no bridge.
            var outputLanguage = SyllabusPathConfig.IsLanguageSubject(subject)
                ? SyllabusPathConfig.DefaultOutputLanguage(subject)
                : bridge;
            var bridgeLanguage = SyllabusPathConfig.IsLanguageSubject(subject) &&
                                 !string.Equals(bridge, outputLanguage, StringComparison.OrdinalIgnoreCase)
                ? bridge
                : null;
            // Sessions are matched by topic, which is built from class, board and subject only. A
            // matching session is resumed with its stored languages, whatever bridge language is
            // picked now.
            var existing = StudySessionStore.GetAllSessions().FirstOrDefault(s =>
                s.ToolRouteId == "syllabus_path" && s.Topic == topic);
            if (existing != null)
            {
                ResumeMyBookSession(existing.Id);
                return Task.CompletedTask;
            }

            // A missing syllabus for the chosen class, board and subject becomes an error naming
            // the board's textbook label, which the catch block shows to the user.
            var json = SyllabusPathConfig.SyllabusJsonFor(_standard, _board, subject)
                       ?? throw new InvalidOperationException(
                           $"No {SyllabusPathConfig.TextbookLabel(_board)} chapters for {subject} yet.");
            var points = SyllabusParser.ParsePointsFromJson(json);
            if (points.Count == 0)
                throw new InvalidOperationException("Failed to parse syllabus.");

            // New sessions are tagged with the "syllabus_path" route id that the recent list and
            // duplicate check filter on.
            var session = StudySessionStore.Create(new StudySession
            {
                ToolRouteId = "syllabus_path",
                ApiTool = "SyllabusPath",
                Topic = topic,
                Language = outputLanguage,
                BridgeLanguage = bridgeLanguage,
                SyllabusJson = json,
                Points = points,
            });
            _shell.GoStudySyllabus(session.Id);
        }
        catch (Exception ex) { ShowError(ApiErrorMessages.FromException(ex)); }
        finally { LoadingLayer.Visibility = Visibility.Collapsed; }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns to the app's home page through the shell.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => _shell.GoHome();
}
