/*
 * Builds a career page that collects resume details in text boxes, exports them to a PDF, polishes
 * them with AI and starts a spoken mock interview. All values persist through
 * CareerLaunchSessionStore: every text box is seeded from the store when the page renders, and
 * Collect writes the boxes back. Render rebuilds the whole content panel from scratch, so anything
 * that triggers a rebuild (a template or interview chip, a column-mode change) must collect into
 * the store first or typed text is lost. Button fields are reassigned on each render, and async
 * handlers disable their button while working and restore it in a finally block.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Controls;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

public sealed partial class CareerLaunchPage : Page
{
    /// <summary>
    /// Main window used for the picker window handle, navigation to the interview view and going
    /// home.
    /// </summary>
    private readonly MainWindow _shell;
    /// <summary>
    /// Shared helper that builds labels, form stacks, cards, call-to-action buttons and suggestion
    /// chips for this page.
    /// </summary>
    private readonly ToolStepUi _ui = new("Career Launch", "\uE7C5", "#A8D4FF");
    /// <summary>
    /// Text boxes keyed by the same keys the session store uses. Render clears and refills it, so
    /// it only holds controls that are currently on screen.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = new();
    /// <summary>
    /// These controls are nullable because Render creates them, and each render replaces the
    /// previous instance.
    /// </summary>
    private Button? _interviewBtn;
    private Button? _atsBtn;
    private Button? _pdfBtn;
    /// <summary>
    /// Selected chip values. They are copied into the store by Collect and read back in
    /// OnNavigatedTo.
    /// </summary>
    private string _interviewType = "Mixed";
    private string _pdfTemplate = "Classic";
    /// <summary>
    /// Id of the highlighted navigation tile. It survives rebuilds because it is only changed by
    /// SelectCareerSection.
    /// </summary>
    private string _careerSection = "personal";
    private readonly List<Button> _navButtons = [];
    /// <summary>
    /// Column mode of the last render. Null means nothing has been laid out yet, so the next size
    /// change always rebuilds.
    /// </summary>
    private bool? _lastTwoColumn;
    private TextBlock? _uploadStatus;

    public CareerLaunchPage()
    {
        InitializeComponent();
        // Assumes the app's main window is a MainWindow; the cast throws if it is not.
        _shell = (MainWindow)App.MainWindowInstance;
        HeaderLogo.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
            new Uri("ms-appx:///Assets/Images/ic_obdefen_logo.png"));
        PageHost.SizeChanged += (_, _) =>
        {
            // When the host has no width yet (ActualWidth 0 before layout), 1200 is used so the
            // first pass still gets sensible limits.
            ContentPanel.MaxWidth = PageLayoutMetrics.PageMaxWidth(
                PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200,
                PageLayoutMetrics.PageWidthRole.Studio);
            // Same width calculation as in Render, so the resize handler and Render agree on
            // whether two columns apply.
            var content = PageLayoutMetrics.ContentWidth(
                PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200, false, 320);
            var two = PageLayoutHost.UseTwoColumns(content);
            // The max width updates on every resize, but a full rebuild happens only when the
            // layout flips between one and two columns.
            if (_lastTwoColumn.HasValue && _lastTwoColumn.Value == two)
                return;
            // Render recreates every text box from the store, so the current text must be saved
            // first or edits made since the last collect would vanish.
            CollectIntoStore();
            _lastTwoColumn = two;
            Render();
        };
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A new gradient brush is assigned on each navigation.
        PageHost.Background = new Microsoft.UI.Xaml.Media.LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops =
            {
                new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(255, 254, 243, 199), Offset = 0 },
                new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(255, 255, 251, 235), Offset = 0.45 },
                new Microsoft.UI.Xaml.Media.GradientStop { Color = Microsoft.UI.Colors.White, Offset = 1 },
            },
        };
        // Restores the chip choices saved by the last Collect. A blank stored template falls back
        // to Classic, but the interview type is taken as stored.
        _interviewType = CareerLaunchSessionStore.InterviewType;
        _pdfTemplate = string.IsNullOrWhiteSpace(CareerLaunchSessionStore.PdfTemplate)
            ? "Classic"
            : CareerLaunchSessionStore.PdfTemplate;
        // Clearing the remembered mode makes the next size change rebuild even if the mode matches
        // the one before navigation.
        _lastTwoColumn = null;
        Render();
    }

    private void Render()
    {
        // Tearing down the panel and the field map together keeps _fields from holding text boxes
        // that are no longer shown.
        ContentPanel.Children.Clear();
        _fields.Clear();

        var content = PageLayoutMetrics.ContentWidth(
            PageHost.ActualWidth > 0 ? PageHost.ActualWidth : 1200, false, 320);
        var twoColumn = PageLayoutHost.UseTwoColumns(content);
        // Recorded here so the SizeChanged handler compares against the mode actually rendered.
        _lastTwoColumn = twoColumn;

        ContentPanel.Children.Add(StudioChrome.Title(
            "Career Launch — Your Path to Interview Success", 24, content));
        ContentPanel.Children.Add(BuildCareerNavRow());

        var form = _ui.BeginForm();
        // Field order here is the on-screen order. The keys must match the store's dictionary keys
        // for seeding, LoadSample and SelectCareerSection to find them.
        AddField(form, "fullName", "Full name *");
        AddField(form, "email", "Email");
        AddField(form, "phone", "Phone");
        AddField(form, "targetRole", "Target role / job title *");
        AddField(form, "experience", "Years of experience");
        AddField(form, "education", "Education", multiline: true, height: 72);
        AddField(form, "skills", "Skills", multiline: true, height: 72);
        AddField(form, "workExperience", "Work experience", multiline: true, height: 96);
        AddField(form, "projects", "Projects", multiline: true, height: 72);
        AddField(form, "certifications", "Certifications", multiline: true, height: 64);
        AddField(form, "suggestions", "Suggestions / highlights", multiline: true, height: 64);

        form.Children.Add(_ui.BuildSuggestionChips(
            "Classic (ATS-friendly, default), Modern, or Minimal",
            CareerLaunchPresets.PdfTemplates.ToList(),
            _pdfTemplate,
            t =>
            {
                // Collects before changing the template, then writes the new template to the store
                // directly, because Collect has already saved the old one.
                CollectIntoStore();
                _pdfTemplate = t;
                CareerLaunchSessionStore.PdfTemplate = t;
                Render();
            },
            autoScroll: false));

        var loadSample = new Button
        {
            Content = "Load sample resume",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 0),
            Style = (Style)Application.Current.Resources["ToolSideCardButton"],
        };
        loadSample.Click += (_, _) => LoadSample();
        form.Children.Add(loadSample);

        var polish = new Button
        {
            Content = "Polish resume with AI",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 0),
            Style = (Style)Application.Current.Resources["ToolSideCardButton"],
        };
        // The polished sections go back into the fields and the store; a failed polish leaves both
        // as they were and shows the error.
        polish.Click += async (_, _) =>
        {
            try
            {
                // Collect also persists the current text before the network call, so the store
                // holds the user's own text if the polish fails.
                var polished = await CareerLaunchResumePolish.PolishAsync(Collect());
                ApplyDataToFields(polished);
                CareerLaunchSessionStore.Data = polished.ToDictionary();
            }
            catch (Exception ex)
            {
                await ShowDialog("Could not polish resume", ApiErrorMessages.FromException(ex));
            }
        };
        form.Children.Add(polish);

        var pdfBtn = _ui.CreateCta("Save PDF resume", true);
        pdfBtn.Margin = new Thickness(0, 12, 0, 0);
        // The task is discarded; ExportPdfAsync catches its own exceptions and reports them in a
        // dialog.
        pdfBtn.Click += (_, _) => _ = ExportPdfAsync();
        _pdfBtn = pdfBtn;
        form.Children.Add(pdfBtn);

        var interviewForm = _ui.BeginForm();
        interviewForm.Children.Add(new TextBlock
        {
            Text = "Interview practice",
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
        });
        interviewForm.Children.Add(new TextBlock
        {
            Text = "Describe a time you solved a complex technical challenge.",
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
        });
        interviewForm.Children.Add(_ui.FieldLabel("Interview type"));
        interviewForm.Children.Add(_ui.BuildSuggestionChips(
            "Mock interview style",
            CareerLaunchPresets.InterviewTypes.ToList(),
            _interviewType,
            t =>
            {
                // Collect saves the previous interview type; the new value reaches the store on
                // the next Collect.
                CollectIntoStore();
                _interviewType = t;
                Render();
            },
            autoScroll: false));

        _interviewBtn = _ui.CreateCta("Start mock interview (Talk with AI)", true);
        _interviewBtn.Margin = new Thickness(0, 8, 0, 0);
        // The indexer throws KeyNotFoundException if the targetRole field has not been added
        // above.
        ToolStepUi.BindCtaToInput(_ui, _interviewBtn, _fields["targetRole"]);
        _interviewBtn.Click += (_, _) => _ = StartInterviewAsync();
        interviewForm.Children.Add(_interviewBtn);

        // This button gets no click handler here and starts disabled and dimmed; UploadResumeAsync
        // and ReviewResumeAsync change its state and text.
        _atsBtn = new Button
        {
            Content = "\uE72E  Review uploaded resume (ATS)",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 0),
            Style = (Style)Application.Current.Resources["ToolSideCardButton"],
            IsEnabled = false,
            Opacity = 0.55,
        };
        interviewForm.Children.Add(_atsBtn);
        interviewForm.Children.Add(new TextBlock
        {
            Text = "Coming soon — use the resume builder for now.",
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 107, 114, 128)),
            Margin = new Thickness(0, 2, 0, 0),
        });

        var uploadPanel = new StackPanel { Spacing = 6 };
        uploadPanel.Children.Add(new TextBlock
        {
            Text = "Upload existing resume",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });
        // Kept in a field so UploadResumeAsync can replace the text with the saved file name.
        _uploadStatus = new TextBlock
        {
            Text = "Coming soon — fill in the form and save a PDF for now.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 107, 114, 128)),
        };
        uploadPanel.Children.Add(_uploadStatus);
        var uploadBtn = new Button
        {
            Content = "\uE72E  Upload existing PDF resume",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = (Style)Application.Current.Resources["ToolSideCardButton"],
            IsEnabled = false,
            Opacity = 0.55,
        };
        uploadPanel.Children.Add(uploadBtn);
        uploadPanel.Children.Add(new TextBlock
        {
            Text = "Coming soon",
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 107, 114, 128)),
        });
        interviewForm.Children.Add(new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 248, 251, 255)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 99, 102, 241)),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 8, 0, 0),
            Child = uploadPanel,
            Opacity = 0.85,
        });

        var formCard = _ui.WrapFormCard(form);
        var practiceCard = _ui.WrapFormCard(interviewForm);
        formCard.VerticalAlignment = VerticalAlignment.Top;
        practiceCard.VerticalAlignment = VerticalAlignment.Top;

        // Wide layouts place the form card and the practice card side by side; narrow ones stack
        // the form above the practice card.
        if (twoColumn)
            ContentPanel.Children.Add(PageLayoutHost.BuildTwoColumn(formCard, practiceCard, 1.2, 0.85));
        else
        {
            ContentPanel.Children.Add(formCard);
            ContentPanel.Children.Add(practiceCard);
        }
    }

    /// <summary>
    /// Builds a horizontally scrolling row of five fixed-width tiles. Each tile's Tag carries its
    /// id, which StyleCareerNavTiles compares with _careerSection.
    /// </summary>
    private UIElement BuildCareerNavRow()
    {
        var items = new (string Id, string Glyph, string Title, string Hint, string AccentHex)[]
        {
            ("personal", "\uE77B", "Personal Details", "Name, email, phone", "#2563EB"),
            ("resume", "\uE8A5", "Resume", "Export a PDF CV", "#0EA5E9"),
            ("projects", "\uE8B7", "Projects", "Highlight work", "#F97316"),
            ("certs", "\uE734", "Certifications", "Credentials", "#CA8A04"),
            ("skills", "\uE90F", "Skills", "Core strengths", "#7C3AED"),
        };

        // Render calls this on every rebuild, so the list is emptied to hold only the new tiles
        // and not older, detached ones.
        _navButtons.Clear();
        var row = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 12,
        };

        foreach (var item in items)
        {
            var iconBadge = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(ParseCareerHex(item.AccentHex)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new FontIcon
                {
                    Glyph = item.Glyph,
                    FontFamily = AppIconFont.Family,
                    FontSize = 16,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };

            var stack = new StackPanel
            {
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            stack.Children.Add(iconBadge);
            stack.Children.Add(new TextBlock
            {
                Text = item.Title,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                FontSize = 13,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(StudioChrome.Ink),
            });
            stack.Children.Add(new TextBlock
            {
                Text = item.Hint,
                FontSize = 11,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(StudioChrome.Muted),
            });

            var btn = new Button
            {
                Content = stack,
                Tag = item.Id,
                Width = 168,
                MinWidth = 168,
                MinHeight = 118,
                Padding = new Thickness(12, 14, 12, 12),
                CornerRadius = new CornerRadius(16),
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Top,
            };
            // Each handler gets its own copy of the tile id, so each click selects its own
            // section.
            var captured = item.Id;
            btn.Click += (_, _) => SelectCareerSection(captured);
            _navButtons.Add(btn);
            row.Children.Add(btn);
        }

        // Applied after all tiles exist so the section selected before the rebuild stays
        // highlighted.
        StyleCareerNavTiles();
        // Tiles are fixed at 168 pixels wide, so narrow windows scroll the row sideways rather
        // than wrapping or squeezing it.
        var scroll = new Microsoft.UI.Xaml.Controls.ScrollViewer
        {
            Content = row,
            HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Enabled,
            VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
            ZoomMode = Microsoft.UI.Xaml.Controls.ZoomMode.Disabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        return scroll;
    }

    /// <summary>
    /// Highlights the chosen tile, then scrolls to and focuses the matching field. For example,
    /// "certs" maps to the certifications box, while "personal" and any unknown id fall back to the
    /// full name box.
    /// </summary>
    private void SelectCareerSection(string id)
    {
        _careerSection = id;
        StyleCareerNavTiles();
        var key = id switch
        {
            "resume" => "targetRole",
            "projects" => "projects",
            "certs" => "certifications",
            "skills" => "skills",
            _ => "fullName",
        };
        // The lookup tolerates a missing field, such as when called with no form built yet.
        if (_fields.TryGetValue(key, out var target))
        {
            target.StartBringIntoView();
            target.Focus(FocusState.Programmatic);
        }
    }

    private void StyleCareerNavTiles()
    {
        foreach (var b in _navButtons)
        {
            // The active tile gets a 2-pixel accent-blue border, and every other tile gets a
            // 1-pixel card border.
            var active = string.Equals(b.Tag as string, _careerSection, StringComparison.OrdinalIgnoreCase);
            b.Background = new SolidColorBrush(Microsoft.UI.Colors.White);
            b.BorderBrush = new SolidColorBrush(active ? StudioChrome.AccentBlue : StudioChrome.CardBorder);
            b.BorderThickness = new Thickness(active ? 2 : 1);
        }
    }

    /// <summary>
    /// Adds a label and text box pair and registers the box in _fields under key. Multiline boxes
    /// accept Enter, wrap, and get at least the given height, or 72 when height is 0.
    /// </summary>
    private void AddField(StackPanel form, string key, string label, bool multiline = false, double height = 0)
    {
        form.Children.Add(_ui.FieldLabel(label));
        // The placeholder drops the trailing required marker, so "Full name *" shows as "Full
        // name". A key missing from the store starts empty.
        var tb = new TextBox
        {
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            PlaceholderText = label.TrimEnd('*', ' '),
            Style = (Style)Application.Current.Resources["ToolFormInput"],
            Text = CareerLaunchSessionStore.Data.GetValueOrDefault(key) ?? "",
        };
        FormFieldChrome.ApplyLight(tb);
        if (multiline)
            tb.MinHeight = height > 0 ? height : 72;
        // Assigning by key means a repeated key replaces the earlier box in the map, though both
        // stay on screen.
        _fields[key] = tb;
        form.Children.Add(tb);
    }

    /// <summary>
    /// Saves the form unless no fields exist yet. In that case Collect would read "" for every key
    /// and wipe the stored data.
    /// </summary>
    private void CollectIntoStore()
    {
        if (_fields.Count == 0)
            return;
        Collect();
    }

    /// <summary>
    /// Reads every field trimmed, with "" for any key not on screen, then writes the data,
    /// interview type and template into the session store. Every caller therefore persists the form
    /// as a side effect.
    /// </summary>
    private CareerLaunchData Collect()
    {
        string Get(string k)
        {
            return _fields.TryGetValue(k, out var v) ? v.Text.Trim() : "";
        }

        var data = new CareerLaunchData
        {
            FullName = Get("fullName"),
            Email = Get("email"),
            Phone = Get("phone"),
            TargetRole = Get("targetRole"),
            Experience = Get("experience"),
            Education = Get("education"),
            Skills = Get("skills"),
            WorkExperience = Get("workExperience"),
            Projects = Get("projects"),
            Certifications = Get("certifications"),
            Suggestions = Get("suggestions"),
        };
        CareerLaunchSessionStore.Data = data.ToDictionary();
        CareerLaunchSessionStore.InterviewType = _interviewType;
        CareerLaunchSessionStore.PdfTemplate = _pdfTemplate;
        return data;
    }

    private void LoadSample()
    {
        // The store is updated first so the sample survives the next rebuild. Only keys that have
        // a matching text box are shown immediately.
        var sample = CareerLaunchPresets.SampleResume();
        CareerLaunchSessionStore.Data = sample.ToDictionary();
        foreach (var kv in sample.ToDictionary())
        {
            if (_fields.TryGetValue(kv.Key, out var tb))
                tb.Text = kv.Value;
        }
    }

    /// <summary>
    /// Flags only the two required fields: whitespace-only counts as empty and gets a 1.5-pixel red
    /// border, and a filled field gets a 1-pixel border with the brush cleared.
    /// </summary>
    private void HighlightRequired(CareerLaunchData data)
    {
        void Mark(string key, bool ok)
        {
            if (!_fields.TryGetValue(key, out var tb))
                return;
            tb.BorderBrush = ok
                ? null
                : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 220, 38, 38));
            tb.BorderThickness = ok ? new Thickness(1) : new Thickness(1.5);
        }

        Mark("fullName", !string.IsNullOrWhiteSpace(data.FullName));
        Mark("targetRole", !string.IsNullOrWhiteSpace(data.TargetRole));
    }

    /// <summary>
    /// Order matters: collect and persist, mark required fields, then check PDF readiness and
    /// optional-field rules. Only after both checks pass is the button locked and the file written.
    /// </summary>
    private async Task ExportPdfAsync()
    {
        var data = Collect();
        HighlightRequired(data);
        if (!data.IsReadyForPdf())
        {
            await ShowDialog(
                "Resume",
                "Add your name, target role, and at least one of: education, work, skills, projects, certifications, or summary.");
            return;
        }

        // A non-null message means an optional field failed validation; the message is shown as is
        // and nothing is exported.
        var optionalIssue = data.ValidateOptionalFields();
        if (optionalIssue != null)
        {
            await ShowDialog("Resume", optionalIssue);
            return;
        }

        if (_pdfBtn != null)
        {
            _pdfBtn.IsEnabled = false;
            _pdfBtn.Content = "Saving PDF…";
        }

        try
        {
            CareerLaunchSessionStore.Data = data.ToDictionary();
            var template = CareerLaunchPresets.ParseTemplate(_pdfTemplate);
            // The PDF is written on a thread-pool thread so the UI stays responsive; the returned
            // path is where the file landed.
            var path = await Task.Run(() => ResumePdfExporter.ExportToUserDocuments(data, template));
            // Awaited inside the try, so the button stays disabled until the saved dialog closes.
            await ShowSavedDialog(path);
        }
        catch (Exception ex)
        {
            await ShowDialog("Could not save PDF", ApiErrorMessages.FromException(ex));
        }
        finally
        {
            // Runs on success, validation-free failure and exception alike, so the button is never
            // left disabled with the "Saving PDF…" text.
            if (_pdfBtn != null)
            {
                _pdfBtn.IsEnabled = true;
                _pdfBtn.Content = "Save PDF resume";
            }
        }
    }

    /// <summary>
    /// Writes every field of data into the matching text box, with null becoming "". The store is
    /// not touched; callers update it themselves.
    /// </summary>
    private void ApplyDataToFields(CareerLaunchData data)
    {
        void Set(string key, string? value)
        {
            if (_fields.TryGetValue(key, out var tb))
                tb.Text = value ?? "";
        }

        Set("fullName", data.FullName);
        Set("email", data.Email);
        Set("phone", data.Phone);
        Set("targetRole", data.TargetRole);
        Set("experience", data.Experience);
        Set("education", data.Education);
        Set("skills", data.Skills);
        Set("workExperience", data.WorkExperience);
        Set("projects", data.Projects);
        Set("certifications", data.Certifications);
        Set("suggestions", data.Suggestions);
    }

    /// <summary>
    /// Copies a user-picked PDF into the resume output directory, remembers the copy in the store
    /// and enables the ATS review button. Cancelling the picker returns quietly, and any exception
    /// becomes an error dialog.
    /// </summary>
    private async Task UploadResumeAsync()
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                ViewMode = Windows.Storage.Pickers.PickerViewMode.List,
            };
            picker.FileTypeFilter.Add(".pdf");
            // In a desktop WinUI app the picker must be tied to a window handle before it can be
            // shown.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(_shell);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSingleFileAsync();
            if (file == null)
                return;
            // A picked file with no usable local path cannot be copied with File.Copy, so it is
            // rejected here.
            if (string.IsNullOrWhiteSpace(file.Path) || !File.Exists(file.Path))
            {
                await ShowDialog("Upload failed", "Could not read the selected file path.");
                return;
            }

            var outDir = ResumePdfExporter.ResolveOutputDirectory();
            // Invalid file-name characters act as separators, and empty pieces are dropped. For
            // example, "my:cv?" splits into "my" and "cv" and becomes "my_cv". A name made only of
            // invalid characters becomes empty and falls back to "uploaded_resume".
            var baseName = string.Join("_", Path.GetFileNameWithoutExtension(file.Name).Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "uploaded_resume";
            // The millisecond timestamp makes each copy's name distinct, as in
            // "my_cv_<milliseconds>.pdf".
            var stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var dest = Path.Combine(outDir, $"{baseName}_{stamp}.pdf");
            File.Copy(file.Path, dest, overwrite: true);
            CareerLaunchSessionStore.UploadedResumePath = dest;
            if (_uploadStatus != null)
                _uploadStatus.Text = $"Saved: {Path.GetFileName(dest)}";
            if (_atsBtn != null)
            {
                _atsBtn.IsEnabled = true;
                _atsBtn.Opacity = 1;
            }
            await ShowSavedDialog(dest);
        }
        catch (Exception ex)
        {
            await ShowDialog("Upload failed", ApiErrorMessages.FromException(ex));
        }
    }

    /// <summary>
    /// Sends the uploaded PDF's text to the API for an ATS review and shows the markdown reply. It
    /// requires a stored upload path that still exists on disk.
    /// </summary>
    private async Task ReviewResumeAsync()
    {
        var uploaded = CareerLaunchSessionStore.UploadedResumePath;
        if (string.IsNullOrWhiteSpace(uploaded) || !File.Exists(uploaded))
        {
            await ShowDialog("Review uploaded resume (ATS)", "Coming soon — use the resume builder for now.");
            return;
        }

        if (_atsBtn != null)
        {
            _atsBtn.IsEnabled = false;
            _atsBtn.Content = "Extracting PDF…";
        }

        try
        {
            var path = uploaded;
            // A local copy of the path is captured for the background text extraction.
            var extracted = await Task.Run(() => ResumePdfTextExtractor.Extract(path));
            // Fewer than 40 characters of text is treated as an unreadable PDF, for example a
            // scanned image, and no request is sent.
            if (string.IsNullOrWhiteSpace(extracted) || extracted.Length < 40)
            {
                await ShowDialog(
                    "Review uploaded resume (ATS)",
                    "Could not read text from that PDF. Try a text-based resume (not a scanned image).");
                return;
            }

            if (_atsBtn != null)
                _atsBtn.Content = "Reviewing resume…";

            // Collect is used for the target role and also persists the form. An empty role is
            // sent as the literal "target role".
            var data = Collect();
            var role = string.IsNullOrWhiteSpace(data.TargetRole) ? "target role" : data.TargetRole;
            var resp = await AppServices.Api.PostAsync(new ApiRequest
            {
                Keyword = "/ats Review this uploaded resume for ATS compatibility and suggest concrete improvements.\n" + extracted,
                Tool = "Career Launch",
                Params = new Dictionary<string, string>
                {
                    ["stage"] = "SESSION",
                    ["career_mode"] = "resume_review",
                    ["role"] = role,
                    ["topic"] = role,
                    ["resume_summary"] = extracted,
                },
            });

            // An error is shown only when no response text came back. If both are present, the
            // text wins and the error is ignored.
            if (!string.IsNullOrWhiteSpace(resp.Error) && string.IsNullOrWhiteSpace(resp.ResponseText))
            {
                await ShowDialog("Review uploaded resume (ATS)", resp.Error);
                return;
            }

            var body = resp.ResponseText;
            if (string.IsNullOrWhiteSpace(body))
                body = string.IsNullOrWhiteSpace(resp.Error) ? "No response." : resp.Error;

            await ShowAtsResultDialog(body);
        }
        catch (Exception ex)
        {
            await ShowDialog("Review uploaded resume (ATS)", ApiErrorMessages.FromException(ex));
        }
        finally
        {
            if (_atsBtn != null)
            {
                // The button is re-enabled only if the uploaded file still exists, and its label
                // is reset in every case.
                var hasUpload = !string.IsNullOrWhiteSpace(CareerLaunchSessionStore.UploadedResumePath)
                    && File.Exists(CareerLaunchSessionStore.UploadedResumePath);
                _atsBtn.IsEnabled = hasUpload;
                _atsBtn.Opacity = hasUpload ? 1 : 0.55;
                _atsBtn.Content = "Review uploaded resume (ATS)";
            }
        }
    }

    /// <summary>
    /// Shows the review as markdown with an AI disclaimer inside a scroller capped at 480 pixels
    /// high, in a light-themed dialog.
    /// </summary>
    private async Task ShowAtsResultDialog(string markdown)
    {
        var content = new MarkdownTextPresenter
        {
            Markdown = markdown,
            DisplayMode = MarkdownDisplayMode.Assistant,
            ShowAiDisclaimer = true,
            MaxWidth = 560,
        };
        var scroll = new ScrollViewer
        {
            Content = content,
            MaxHeight = 480,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var dialog = new ContentDialog
        {
            Title = "Review uploaded resume (ATS)",
            Content = scroll,
            RequestedTheme = ElementTheme.Light,
            CloseButtonText = "OK",
            XamlRoot = XamlRoot,
            DefaultButton = ContentDialogButton.Close,
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Starts a spoken mock interview. It checks tool access first, then requires a full name and
    /// target role, then prepares the chat service and navigates to the interview view.
    /// </summary>
    private async Task StartInterviewAsync()
    {
        if (!AppServices.ToolAccess.CanUseTalkWithAi())
        {
            await ShowDialog("Interview", AppServices.ToolAccess.AccessBlockedMessage());
            return;
        }

        // Collecting here persists the form, and highlighting shows which required field is
        // missing.
        var data = Collect();
        HighlightRequired(data);
        if (string.IsNullOrWhiteSpace(data.FullName) || string.IsNullOrWhiteSpace(data.TargetRole))
        {
            UiNotice.ShowError(this, "Add your full name and target role before starting the interview.");
            return;
        }

        if (_interviewBtn != null)
            _interviewBtn.IsEnabled = false;

        try
        {
            // Feedback is cleared and the speech session and talk mode are set before the session
            // starts, so the new session begins with the talk-with-AI state already in place.
            AppServices.Chat.ClearInterviewFeedback();
            UnityTalkSpeechCoordinator.BeginSession();
            AppServices.Chat.TalkWithAiMode = true;
            var summary = data.SummaryForInterview();
            // Only the uploaded file's name, not its full path, is added to the summary sent with
            // the session.
            if (!string.IsNullOrWhiteSpace(CareerLaunchSessionStore.UploadedResumePath))
                summary += "\nUploaded resume file: " + Path.GetFileName(CareerLaunchSessionStore.UploadedResumePath);

            await AppServices.Chat.StartToolSessionAsync("career_launch", new Dictionary<string, string>
            {
                ["topic"] = data.TargetRole,
                ["role"] = data.TargetRole,
                ["resume_summary"] = summary,
                ["interview_type"] = _interviewType,
                ["candidate_name"] = data.FullName?.Trim() ?? "",
                ["model"] = "Syvarel AI",
                ["talk_with_ai"] = "1",
            });
            AppServices.Chat.LandscapeReferenceImages = false;
            _shell.GoToolUnity(new ToolUnityNav
            {
                ToolRouteId = "career_launch",
                UnityMode = "syvarel",
                Model = "Syvarel AI",
            });
        }
        catch (Exception ex)
        {
            await ShowDialog("Interview", ApiErrorMessages.FromException(ex));
        }
        finally
        {
            // Re-enabled after navigation or failure, so a later return to the page finds the
            // button usable.
            if (_interviewBtn != null)
                _interviewBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows where the PDF was saved. Primary opens the file, and secondary opens its folder,
    /// falling back to the path itself when GetDirectoryName returns null. Close does nothing.
    /// </summary>
    private async Task ShowSavedDialog(string path)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = $"PDF saved to:\n{path}",
            TextWrapping = TextWrapping.Wrap,
        });
        var dialog = new ContentDialog
        {
            Title = "Resume saved",
            Content = panel,
            PrimaryButtonText = "Open PDF",
            SecondaryButtonText = "Open folder",
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
            OpenPath(path);
        else if (result == ContentDialogResult.Secondary)
            OpenPath(Path.GetDirectoryName(path) ?? path);
    }

    /// <summary>
    /// Shell execution lets the OS open the file or folder with its default handler. Any failure is
    /// swallowed, so nothing is reported to the user.
    /// </summary>
    private static void OpenPath(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows a simple OK dialog. When aiResponse is true, an AI disclaimer tag is added below the
    /// wrapped text.
    /// </summary>
    private async Task ShowDialog(string title, string content, bool aiResponse = false)
    {
        UIElement body;
        if (aiResponse)
        {
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(new TextBlock { Text = content, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new AiDisclaimerTag());
            body = panel;
        }
        else
        {
            body = new TextBlock { Text = content, TextWrapping = TextWrapping.Wrap };
        }

        var dialog = new ContentDialog
        {
            Title = title,
            Content = body,
            CloseButtonText = "OK",
            XamlRoot = XamlRoot,
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Expects six hex digits after an optional '#', with alpha fixed at 255. For example,
    /// "#2563EB" gives R 0x25 = 37, G 0x63 = 99, B 0xEB = 235. Fewer than six digits throws.
    /// </summary>
    private static Windows.UI.Color ParseCareerHex(string hex)
    {
        hex = hex.TrimStart('#');
        return Windows.UI.Color.FromArgb(
            255,
            Convert.ToByte(hex[..2], 16),
            Convert.ToByte(hex[2..4], 16),
            Convert.ToByte(hex[4..6], 16));
    }

    /// <summary>
    /// Returns the main window to its home view.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => _shell.GoHome();
}
