/*
 * Shows a short wrapped disclaimer line. Its text colour comes from ForegroundBrush when that is
 * set, and otherwise from the app-wide MutedTextBrush resource. The colour is applied when the
 * control loads and again whenever the property changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BellaLio.App.Controls;

public sealed partial class AiDisclaimerTag : UserControl
{
    /// <summary>
    /// The default is null, which selects the muted resource brush; the change callback re-applies
    /// the colour at once.
    /// </summary>
    public static readonly DependencyProperty ForegroundBrushProperty =
        DependencyProperty.Register(
            nameof(ForegroundBrush),
            typeof(Microsoft.UI.Xaml.Media.Brush),
            typeof(AiDisclaimerTag),
            new PropertyMetadata(null, OnForegroundBrushChanged));

    public Microsoft.UI.Xaml.Media.Brush? ForegroundBrush
    {
        get => (Microsoft.UI.Xaml.Media.Brush?)GetValue(ForegroundBrushProperty);
        set => SetValue(ForegroundBrushProperty, value);
    }

    private readonly TextBlock _tagText;

    public AiDisclaimerTag()
    {
        InitializeComponent();
        HorizontalAlignment = HorizontalAlignment.Left;

        _tagText = new TextBlock
        {
            Text = "BellaLio is AI and can make mistakes.",
            FontSize = 11,
            Opacity = 0.85,
            TextWrapping = TextWrapping.Wrap,
        };
        Content = _tagText;

        // A tag whose ForegroundBrush is never set gets no change callback, so applying on Loaded
        // is what gives it the muted colour.
        Loaded += (_, _) => ApplyForeground();
    }

    private static void OnForegroundBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AiDisclaimerTag tag)
        {
            tag.ApplyForeground();
        }
    }

    private void ApplyForeground()
    {
        // If the MutedTextBrush resource is not a Brush, the as-cast yields null and the text is
        // left without an explicit foreground.
        _tagText.Foreground = ForegroundBrush
            ?? Microsoft.UI.Xaml.Application.Current.Resources["MutedTextBrush"] as Microsoft.UI.Xaml.Media.Brush;
    }
}
