/*
 * Home page of the Teachers tool. It shows a hero, a two-by-two grid of hub cards, a class setup
 * form inside an expander, and up to five recent artifacts. The form is rebuilt from
 * TeachersSessionStore.Current on every navigation. Any route onward first writes the form values
 * back to the store via PersistContext. It then refuses to leave while the stored subject is
 * blank, opening the setup expander and showing an error instead. With a subject set, the unit
 * plan route and the hub cards navigate through the main window to the matching planning page.
 */
namespace BellaLio.App.Views;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Services;
using Windows.UI;

public sealed partial class TeachersHomePage : Page
{
    private readonly MainWindow _shell;
    /// <summary>
    /// Shared builder for the hero, labels, inputs, pickers, chips, CTA and recent list that Render
    /// assembles.
    /// </summary>
    private readonly ToolStepUi _ui = new("Teachers", "\uE716", "#FFD4A8");

    /// <summary>
    /// These stay null until the first Render; PersistContext then falls back to the stored values
    /// for any control that does not exist yet.
    /// </summary>
    private TextBox? _subjectBox;
    private ComboBox? _classPicker;
    private ComboBox? _boardPicker;
    private TextBox? _unitTopicBox;

    public TeachersHomePage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance!;
        BrandHeader.Apply("Teachers", true);
        // Recomputes the content width cap on each resize, using 1200 as the width while the host
        // has not been laid out (ActualWidth 0).
        PageHost.SizeChanged += (_, _) =>
        {
            ContentPanel.MaxWidth = PageLayoutMetrics.PageMaxWidth(
                PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200,
                PageLayoutMetrics.PageWidthRole.Studio);
        };
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        PageHost.Background = ToolTheme.PageGradient("Teachers");
        // Render runs on every arrival, so the form reflects whatever the store holds after other
        // pages changed it.
        Render();
    }

    private void Render()
    {
        // Clearing drops the previous controls; the field references are replaced below, so later
        // reads see only the current form.
        ContentPanel.Children.Clear();
        var ctx = TeachersSessionStore.Current;

        ContentPanel.Children.Add(_ui.BuildHero(
            "Plan units, lessons, worksheets, and assessments — export PDFs"));

        ContentPanel.Children.Add(BuildTeachersHubGrid());

        var form = _ui.BeginForm();
        form.Children.Add(_ui.FieldLabel("Subject"));
        _subjectBox = _ui.CreateInput("e.g. Mathematics, Data Structures");
        _subjectBox.Text = ctx.Subject;
        form.Children.Add(_subjectBox);

        // Picking a chip only changes the text box; the store is updated later, when
        // PersistContext runs on a navigation attempt.
        form.Children.Add(_ui.BuildSuggestionChips(
            "Quick picks",
            TeachersPresets.SubjectChips.ToList(),
            ctx.Subject,
            s =>
            {
                if (_subjectBox is not null)
                {
                    _subjectBox.Text = s;
                }
            }));

        form.Children.Add(_ui.FieldLabel("Class / year"));
        _classPicker = _ui.CreatePicker(TeachersPresets.ClassYears, ctx.ClassYear);
        form.Children.Add(_classPicker);

        form.Children.Add(_ui.FieldLabel("Board / institution"));
        _boardPicker = _ui.CreatePicker(TeachersPresets.Boards, ctx.Board);
        form.Children.Add(_boardPicker);

        form.Children.Add(_ui.FieldLabel("Unit or topic focus (optional)"));
        _unitTopicBox = _ui.CreateInput("e.g. Quadratic equations, Unit 3");
        _unitTopicBox.Text = ctx.UnitTopic;
        form.Children.Add(_unitTopicBox);

        var cta = _ui.CreateCta("Continue — unit plan");
        ToolStepUi.BindCtaToInput(_ui, cta, _subjectBox);
        cta.Click += (_, _) => StartFlow();
        form.Children.Add(cta);

        // The expander starts open only when no subject is saved, so a first-time user sees the
        // form while returning users see it collapsed.
        var setupExpander = new Expander
        {
            Header = "Class setup",
            IsExpanded = string.IsNullOrWhiteSpace(ctx.Subject),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0),
            Content = _ui.WrapFormCard(form),
        };
        ContentPanel.Children.Add(setupExpander);

        // Only the first five entries are listed, so a callback index from 0 to 4 points at the
        // same entry in the full artifacts list.
        var artifacts = TeachersSessionStore.LoadArtifacts();
        if (artifacts.Count > 0)
        {
            ContentPanel.Children.Add(_ui.BuildRecentSection(
                "Recent artifacts",
                artifacts.Take(5)
                    .Select(a =>
                    {
                        return (a.Subject, a.ArtifactType, StudentDashboardRepository.FormatDate(a.SavedAtMillis));
                    })
                    .ToList(),
                (int index) =>
                {
                    // Opens the artifact's own page on the saved session, the way its hub card does.
                    GoIfReady(artifacts[index].ArtifactType switch
                    {
                        "lesson_plan" => _shell.GoTeachersLesson,
                        "worksheet" => _shell.GoTeachersWorksheet,
                        "test_paper" => _shell.GoTeachersTestPaper,
                        _ => _shell.GoTeachersUnitPlan,
                    });
                }));
        }
    }

    private FrameworkElement BuildTeachersHubGrid()
    {
        var accent = ToolTheme.AccentColor("Teachers");
        // Each channel is blended 82% toward white for the icon circle. For example, a channel of
        // 100 gives 100 + 155 × 0.82 = 227.1, rounded to 227.
        var pastel = Color.FromArgb(255,
            (byte)Math.Round(accent.R + (255 - accent.R) * 0.82),
            (byte)Math.Round(accent.G + (255 - accent.G) * 0.82),
            (byte)Math.Round(accent.B + (255 - accent.B) * 0.82));
        // The border uses the same blend at 45%, giving a stronger tint: a channel of 100 becomes
        // 100 + 155 × 0.45 = 169.75, rounded to 170.
        var borderBrush = new SolidColorBrush(Color.FromArgb(255,
            (byte)Math.Round(accent.R + (255 - accent.R) * 0.45),
            (byte)Math.Round(accent.G + (255 - accent.G) * 0.45),
            (byte)Math.Round(accent.B + (255 - accent.B) * 0.45)));

        // The Unit plan card calls StartFlow directly. The other three go through GoIfReady, which
        // also lands in StartFlow when the subject is blank.
        var hubCards = new (string Title, string Desc, string Glyph, Action OnClick)[]
        {
            ("Unit plan", "Create and manage unit plans aligned with your curriculum.", "\uE8A5", () => StartFlow()),
            ("Lesson plan", "Design engaging lesson plans for effective teaching.", "\uE82D", () => GoIfReady(() => _shell.GoTeachersLesson())),
            ("Worksheet", "Create worksheets and activities to reinforce learning.", "\uE8A5", () => GoIfReady(() => _shell.GoTeachersWorksheet())),
            ("Test paper", "Build and manage test papers and assessments.", "\uE9D5", () => GoIfReady(() => _shell.GoTeachersTestPaper())),
        };

        var grid = new Microsoft.UI.Xaml.Controls.Grid
        {
            ColumnSpacing = 12,
            RowSpacing = 12,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 4),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Cards are placed row-major in two columns: index 0 goes to row 0, column 0, and index 3
        // goes to row 1, column 1 (3 / 2 = 1, 3 % 2 = 1).
        for (var i = 0; i < hubCards.Length; i++)
        {
            var (title, desc, glyph, onClick) = hubCards[i];
            var card = BuildHubCard(title, desc, glyph, accent, pastel, borderBrush, onClick);
            Microsoft.UI.Xaml.Controls.Grid.SetRow(card, i / 2);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(card, i % 2);
            grid.Children.Add(card);
        }

        return grid;
    }

    /// <summary>
    /// Each card is a Button whose own padding, border and background are removed, so the white
    /// rounded surface supplies all the visuals while the button handles clicks.
    /// </summary>
    private Button BuildHubCard(
        string title,
        string desc,
        string glyph,
        Color accent,
        Color pastel,
        Microsoft.UI.Xaml.Media.Brush borderBrush,
        Action onClick)
    {
        var circle = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            Background = new SolidColorBrush(pastel),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new FontIcon
            {
                Glyph = glyph,
                FontFamily = AppIconFont.Family,
                FontSize = 20,
                Foreground = new SolidColorBrush(accent),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        var stack = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
        });
        stack.Children.Add(new TextBlock
        {
            Text = desc,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            MaxLines = 3,
        });

        var content = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        content.Children.Add(circle);
        content.Children.Add(stack);

        var surface = new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = borderBrush,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Microsoft.UI.Xaml.Thickness(16, 18, 16, 16),
            Child = content,
        };

        var btn = new Button
        {
            Content = surface,
            Padding = new Microsoft.UI.Xaml.Thickness(0),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            MinHeight = 120,
        };
        // The click ignores its arguments and runs the card's action, so each card's behaviour is
        // set entirely by the tuple in BuildTeachersHubGrid.
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Persisting first makes text typed but not yet saved count toward the subject check.
    /// </summary>
    private void GoIfReady(Action nav)
    {
        PersistContext();
        if (string.IsNullOrWhiteSpace(TeachersSessionStore.Current.Subject))
        {
            StartFlow();
            return;
        }

        nav();
    }

    /// <summary>
    /// Any control that is missing, or any picker with no selection, keeps the value already in the
    /// store instead of overwriting it with null.
    /// </summary>
    private void PersistContext()
    {
        TeachersSessionStore.ApplySetup(
            _subjectBox?.Text ?? TeachersSessionStore.Current.Subject,
            _classPicker?.SelectedItem?.ToString() ?? TeachersSessionStore.Current.ClassYear,
            _boardPicker?.SelectedItem?.ToString() ?? TeachersSessionStore.Current.Board,
            _unitTopicBox?.Text ?? TeachersSessionStore.Current.UnitTopic);
    }

    /// <summary>
    /// Route to the unit plan page; it is also the fallback for every other route when the subject
    /// is blank.
    /// </summary>
    private void StartFlow()
    {
        PersistContext();
        if (string.IsNullOrWhiteSpace(TeachersSessionStore.Current.Subject))
        {
            // The first Expander found is opened; Render adds only the setup expander to
            // ContentPanel, so this reveals the form next to the error.
            foreach (UIElement child in ContentPanel.Children)
            {
                if (child is Expander expander)
                {
                    expander.IsExpanded = true;
                    break;
                }
            }

            UiNotice.ShowError(this, "Select or enter a subject to continue.");
            return;
        }

        _shell.GoTeachersUnitPlan();
    }

    /// <summary>
    /// Back leaves the Teachers tool for the app's home page rather than popping navigation
    /// history.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => _shell.GoHome();
}
