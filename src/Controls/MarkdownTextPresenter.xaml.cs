/*
 * Renders a Markdown string as selectable rich text, with an optional disclaimer tag underneath,
 * in a StackPanel built in code. Every dependency property routes its change callback to Render,
 * which redraws the body and disclaimer only when at least one input differs from the last drawn
 * set. Until some property changes, Render has not run, so the body stays empty and the disclaimer
 * stays collapsed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Helpers;

namespace BellaLio.App.Controls;

public sealed partial class MarkdownTextPresenter : UserControl
{
    /// <summary>
    /// Each of the four properties registers OnContentChanged, so setting any of them re-runs
    /// Render on that instance.
    /// </summary>
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(MarkdownTextPresenter),
            new PropertyMetadata(string.Empty, OnContentChanged));

    public static readonly DependencyProperty TextBrushProperty =
        DependencyProperty.Register(nameof(TextBrush), typeof(Brush), typeof(MarkdownTextPresenter),
            new PropertyMetadata(null, OnContentChanged));

    public static readonly DependencyProperty DisplayModeProperty =
        DependencyProperty.Register(nameof(DisplayMode), typeof(MarkdownDisplayMode), typeof(MarkdownTextPresenter),
            new PropertyMetadata(MarkdownDisplayMode.Assistant, OnContentChanged));

    public static readonly DependencyProperty ShowAiDisclaimerProperty =
        DependencyProperty.Register(nameof(ShowAiDisclaimer), typeof(bool), typeof(MarkdownTextPresenter),
            new PropertyMetadata(true, OnContentChanged));

    private readonly StackPanel _root;
    private readonly RichTextBlock _body;
    private readonly AiDisclaimerTag _disclaimer;
    /// <summary>
    /// Inputs of the last Render call; together they decide whether a new change notification needs
    /// any work.
    /// </summary>
    private string? _renderedMarkdown;
    private MarkdownDisplayMode _renderedMode;
    private Brush? _renderedBrush;
    private bool _renderedShowDisclaimer;

    public string Markdown
    {
        get => (string)GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    public Brush? TextBrush
    {
        get => (Brush?)GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    public MarkdownDisplayMode DisplayMode
    {
        get => (MarkdownDisplayMode)GetValue(DisplayModeProperty);
        set => SetValue(DisplayModeProperty, value);
    }

    public bool ShowAiDisclaimer
    {
        get => (bool)GetValue(ShowAiDisclaimerProperty);
        set => SetValue(ShowAiDisclaimerProperty, value);
    }

    public MarkdownTextPresenter()
    {
        InitializeComponent();
        _body = new RichTextBlock
        {
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            LineHeight = 22,
        };
        _disclaimer = new AiDisclaimerTag
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 6, 0, 0),
        };
        _root = new StackPanel { Spacing = 0 };
        _root.Children.Add(_body);
        _root.Children.Add(_disclaimer);
        Content = _root;
    }

    private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MarkdownTextPresenter presenter)
            presenter.Render();
    }

    private void Render()
    {
        // Skips redrawing when nothing differs. The brush is compared by reference, so a new brush
        // object with the same colour still causes a redraw.
        if (_renderedMarkdown == Markdown
            && _renderedMode == DisplayMode
            && ReferenceEquals(_renderedBrush, TextBrush)
            && _renderedShowDisclaimer == ShowAiDisclaimer)
        {
            return;
        }

        // These are stored before drawing, so a later call with the same inputs returns early even
        // if drawing fell back to plain text.
        _renderedMarkdown = Markdown;
        _renderedMode = DisplayMode;
        _renderedBrush = TextBrush;
        _renderedShowDisclaimer = ShowAiDisclaimer;

        var studyLesson = DisplayMode == MarkdownDisplayMode.StudyLesson;
        _body.FontSize = studyLesson ? 16.5 : 15;
        // In StudyLesson mode a LineHeight of 0 lets line height follow the larger 16.5 font
        // instead of the fixed 22 used otherwise.
        _body.LineHeight = studyLesson ? 0 : 22;
        _body.CharacterSpacing = 0;
        _body.LineStackingStrategy = LineStackingStrategy.MaxHeight;
        _body.Margin = studyLesson ? new Thickness(4, 2, 8, 6) : new Thickness(0);
        _body.MaxWidth = double.PositiveInfinity;
        _body.HorizontalAlignment = HorizontalAlignment.Stretch;

        try
        {
            MarkdownRenderer.Render(_body, Markdown, DisplayMode, TextBrush);
        }
        catch
        {
            // If the Markdown renderer throws, the raw text is shown as one unformatted run in the
            // same brush, so content is not lost.
            try
            {
                _body.Blocks.Clear();
                var paragraph = new Paragraph();
                paragraph.Inlines.Add(new Run
                {
                    Text = Markdown ?? string.Empty,
                    Foreground = TextBrush,
                });
                _body.Blocks.Add(paragraph);
            }
            catch
            {
                // Last resort: leave the body empty rather than let an exception escape the
                // property-change callback.
                try { _body.Blocks.Clear(); } catch { }
            }
        }

        // The disclaimer appears only with visible content: empty or whitespace-only Markdown
        // hides it even when ShowAiDisclaimer is true.
        var showDisclaimer = ShowAiDisclaimer && !string.IsNullOrWhiteSpace(Markdown);
        _disclaimer.Visibility = showDisclaimer ? Visibility.Visible : Visibility.Collapsed;
        // With a null TextBrush the disclaimer keeps whatever foreground it had before.
        if (showDisclaimer && TextBrush != null)
            _disclaimer.ForegroundBrush = TextBrush;
        _disclaimer.Margin = studyLesson ? new Thickness(4, 14, 0, 0) : new Thickness(0, 6, 0, 0);
        _disclaimer.MaxWidth = studyLesson ? 560d : double.PositiveInfinity;
        _disclaimer.HorizontalAlignment = HorizontalAlignment.Left;
    }
}
