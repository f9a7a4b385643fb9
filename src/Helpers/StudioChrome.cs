/*
 * Builds the studio's WinUI visuals in code: a shared palette, the page background, white cards on
 * a tinted shadow layer, selectable icon tiles, stat pills, a percent ring and star-sized column
 * grids. Cards are two nested Borders, and SetCardFill depends on that nesting to recolor the
 * inner one later. Title and SelectTile scale their sizes from a content width through
 * PageLayoutMetrics, with 1200 as the default width. The column helpers pass each child through
 * PlaceColumn, which sets its column index and stretches it across that column.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace BellaLio.App.Helpers;

/// <summary>Shared UI primitives for the learning studio chrome.</summary>
public static class StudioChrome
{
    /// <summary>
    /// Opaque palette shared by the builders below; most accents come in a base, Soft and Deep
    /// shade.
    /// </summary>
    public static readonly Color Ink = Color.FromArgb(255, 15, 23, 42);
    public static readonly Color Muted = Color.FromArgb(255, 71, 85, 105);
    public static readonly Color CardBorder = Color.FromArgb(255, 226, 232, 240);
    public static readonly Color AccentBlue = Color.FromArgb(255, 37, 99, 235);
    public static readonly Color HomeOrange = Color.FromArgb(255, 249, 115, 22);
    public static readonly Color HomeOrangeSoft = Color.FromArgb(255, 255, 247, 237);
    public static readonly Color HomeOrangeDeep = Color.FromArgb(255, 234, 88, 12);
    public static readonly Color LangGreen = Color.FromArgb(255, 34, 197, 94);
    public static readonly Color LangGreenSoft = Color.FromArgb(255, 236, 253, 245);
    public static readonly Color LangGreenDeep = Color.FromArgb(255, 22, 163, 74);
    public static readonly Color StageRed = Color.FromArgb(255, 225, 29, 72);
    public static readonly Color StageRedSoft = Color.FromArgb(255, 253, 242, 248);
    public static readonly Color StageRedDeep = Color.FromArgb(255, 136, 19, 55);
    public static readonly Color StagePace = Color.FromArgb(255, 56, 189, 248);

    /// <summary>
    /// Uses the app-level "HomePageGradientBrush" resource when it exists and is a Brush; a missing
    /// key or a non-brush value falls back to plain white.
    /// </summary>
    public static Brush PageBackground()
    {
        if (Application.Current.Resources.TryGetValue("HomePageGradientBrush", out var res) &&
            res is Brush brush)
            return brush;
        return new SolidColorBrush(Colors.White);
    }

    /// <summary>
    /// Standard card; like RaisedCard it returns the outer shadow host, so callers must pass that
    /// host to SetCardFill.
    /// </summary>
    public static Border WhiteCard(UIElement child, Thickness? padding = null, Thickness? margin = null) =>
        BuildStudioShadowCard(child, padding, margin, raised: false);

    /// <summary>White card with deeper shadow (active stage / primary CTA rows).</summary>
    public static Border RaisedCard(UIElement child, Thickness? padding = null, Thickness? margin = null) =>
        BuildStudioShadowCard(child, padding, margin, raised: true);

    /// <summary>
    /// The inner white Border holds the content with 22 padding by default; the outer Border is a
    /// translucent shadow layer whose bottom padding (4, or 6 when raised) leaves a darker strip
    /// under the card, and its radius of 18 rounds the outside of the radius-16 card. Raised cards
    /// also get a darker 1.5 px border and a stronger shadow alpha (48 instead of 28).
    /// </summary>
    private static Border BuildStudioShadowCard(
        UIElement child,
        Thickness? padding,
        Thickness? margin,
        bool raised)
    {
        var inner = new Border
        {
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(raised
                ? Color.FromArgb(255, 203, 213, 225)
                : Color.FromArgb(255, 241, 245, 249)),
            BorderThickness = new Thickness(raised ? 1.5 : 1),
            CornerRadius = new CornerRadius(16),
            Padding = padding ?? new Thickness(22),
            Child = child,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // Slate-900 shadow host.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(
                (byte)(raised ? 48 : 28), 15, 23, 42)),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(0, 0, 0, raised ? 6 : 4),
            Margin = margin ?? new Thickness(0, 0, 0, 2),
            Child = inner,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Works only on hosts whose Child is a Border, as from WhiteCard or RaisedCard; any other
    /// element is silently left unchanged.
    /// </summary>
    public static void SetCardFill(Border shadowHost, Brush fill)
    {
        if (shadowHost.Child is Border inner)
            inner.Background = fill;
    }

    /// <summary>
    /// Both the font size and the bottom margin go through PageLayoutMetrics.Scale with the same
    /// contentWidth, so the title and its spacing grow or shrink together.
    /// </summary>
    public static TextBlock Title(string text, double size = 26, double contentWidth = 1200) =>
        new()
        {
            Text = text,
            FontSize = PageLayoutMetrics.Scale(size, contentWidth),
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Ink),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, PageLayoutMetrics.Scale(12, contentWidth))
        };

    /// <summary>Body text in ink; bold gives the semibold weight used for card titles.</summary>
    public static TextBlock Body(string text, double size = 14, bool bold = false) =>
        new()
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = new SolidColorBrush(Ink),
            TextWrapping = TextWrapping.Wrap
        };

    public static FrameworkElement SelectTile(string glyph, string title, string subtitle, bool selected,
        Color iconBg, RoutedEventHandler click, double contentWidth = 1200)
    {
        // Every pixel size in the tile goes through S, which multiplies by the density and rounds
        // to a whole pixel; with a density of 0.9, S(48) gives Math.Round(43.2) = 43.
        var density = PageLayoutMetrics.UiDensity(contentWidth);
        double S(double value) => Math.Round(value * density);

        var icon = new Border
        {
            Width = S(48),
            Height = S(48),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(iconBg),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new FontIcon
            {
                Glyph = glyph,
                FontFamily = AppIconFont.Family,
                FontSize = S(20),
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        var stack = new StackPanel
        {
            Spacing = S(6),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        stack.Children.Add(icon);
        // MaxLines 2 with a MinHeight of S(36) reserves room for two lines, so one-line titles
        // line up with two-line titles in neighbouring tiles.
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.Bold,
            FontSize = S(13),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
            MaxLines = 2,
            MinHeight = S(36),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Foreground = new SolidColorBrush(Ink)
        });
        // Blank or whitespace subtitles add no line, and the button height below drops from S(148)
        // to S(112) to match.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            stack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = S(11),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 3,
                Foreground = new SolidColorBrush(Muted)
            });
        }

        // A selected tile gets a 2 px accent border instead of a 1 px grey one; the click handler
        // is attached to this button, so the whole tile is the hit area.
        var btn = new Button
        {
            Padding = new Thickness(S(8), S(14), S(8), S(12)),
            Height = string.IsNullOrWhiteSpace(subtitle) ? S(112) : S(148),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(selected ? AccentBlue : CardBorder),
            BorderThickness = new Thickness(selected ? 2 : 1),
            CornerRadius = new CornerRadius(16),
            Content = stack
        };
        btn.Click += click;
        // The 3 px padded outer Border shows a translucent blue halo around a selected button and
        // stays transparent otherwise, so both states take the same space.
        var tile = new Border
        {
            Padding = new Thickness(3),
            CornerRadius = new CornerRadius(18),
            Background = selected
                ? new SolidColorBrush(Color.FromArgb(48, 37, 99, 235))
                : new SolidColorBrush(Colors.Transparent),
            Child = btn,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        return tile;
    }

    /// <summary>
    /// Fixed-size horizontal icon and label on a fully rounded background; unlike SelectTile,
    /// nothing here scales with content width.
    /// </summary>
    public static Border StatPill(string glyph, string text, Color fill)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        stack.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontFamily = AppIconFont.Family,
            FontSize = 14,
            Foreground = new SolidColorBrush(Ink),
            VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = new SolidColorBrush(Ink),
            VerticalAlignment = VerticalAlignment.Center
        });
        return new Border
        {
            Background = new SolidColorBrush(fill),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(12, 6, 14, 6),
            Child = stack
        };
    }

    /// <summary>
    /// Values outside 0..100 are clamped first, so both the label and the arc stay in range; the
    /// accent defaults to HomeOrange.
    /// </summary>
    public static Grid PercentRing(int percent, string caption, Color? accent = null)
    {
        percent = Math.Clamp(percent, 0, 100);
        var color = accent ?? HomeOrange;
        var grid = new Grid { Width = 72, Height = 72 };
        grid.Children.Add(new Ellipse
        {
            Stroke = new SolidColorBrush(Color.FromArgb(255, 226, 232, 240)),
            StrokeThickness = 7
        });
        // Dash lengths are in units of StrokeThickness: the ring's centreline diameter is 72 - 7 =
        // 65, so a full circle is π·65/7 ≈ 29.2 units. At 50% the dash is ≈ 14.6 units (≈ 102 px,
        // half the circle), and the gap of 100 units (700 px) is longer than the whole ring, so
        // only one dash shows. The -90° rotation about the centre starts the arc at the top
        // instead of the right.
        var arc = new Ellipse
        {
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 7,
            StrokeDashArray = new DoubleCollection { percent / 100.0 * Math.PI * (72 - 7) / 7, 100 },
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = new RotateTransform { Angle = -90 }
        };
        grid.Children.Add(arc);
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        stack.Children.Add(new TextBlock
        {
            Text = $"{percent}%",
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Ink),
            TextWrapping = TextWrapping.NoWrap
        });
        // Without a caption only the percentage is shown, centred by itself in the ring.
        if (!string.IsNullOrWhiteSpace(caption))
        {
            stack.Children.Add(new TextBlock
            {
                Text = caption,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Muted)
            });
        }
        grid.Children.Add(stack);
        return grid;
    }

    /// <summary>
    /// Star widths share the width left after the 22 px spacing; with the 3:1 default the left
    /// column gets three quarters and the right one quarter.
    /// </summary>
    public static Grid TwoColumn(UIElement left, UIElement right, double leftStar = 3, double rightStar = 1)
    {
        var grid = new Grid
        {
            ColumnSpacing = 22,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftStar, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rightStar, GridUnitType.Star) });
        PlaceColumn(left, 0);
        PlaceColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Fixed ratios 1.28 : 1.12 : 0.92 (total 3.32) give the columns about 38.6%, 33.7% and 27.7%
    /// of the width left after spacing.
    /// </summary>
    public static Grid ThreeColumn(UIElement left, UIElement mid, UIElement right)
    {
        var grid = new Grid
        {
            ColumnSpacing = 22,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.28, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.12, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.92, GridUnitType.Star) });
        PlaceColumn(left, 0);
        PlaceColumn(mid, 1);
        PlaceColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(mid);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// A UIElement that is not a FrameworkElement is still added by the caller but stays in column
    /// 0, the Grid default, with its alignment left unchanged.
    /// </summary>
    private static void PlaceColumn(UIElement element, int col)
    {
        if (element is not FrameworkElement fe)
            return;
        Grid.SetColumn(fe, col);
        fe.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Top alignment keeps columns at their own content height instead of stretching to the
        // tallest one.
        fe.VerticalAlignment = VerticalAlignment.Top;
    }
}
