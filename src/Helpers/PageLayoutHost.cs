/*
 * Builds WinUI layouts that switch between a stacked column and a two-column Grid based on content
 * width, using the 800 threshold from PageLayoutMetrics. Flow is the width-aware entry point: it
 * returns a StackPanel when there is no secondary element or the width is below the threshold, and
 * otherwise calls BuildTwoColumn. BuildItemGrid lays out cards in a fixed number of equal columns.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BellaLio.App.Helpers;

/// <summary>
/// Shared two-column wrapper for large screens with full-width fallback on small screens.
/// </summary>
public static class PageLayoutHost
{
    public const double TwoColumnMinWidth = PageLayoutMetrics.TwoColumnMinWidth;
    public const double ColumnSpacing = 24;

    /// <summary>
    /// The comparison is inclusive, so a width of exactly 800 already gives two columns.
    /// </summary>
    public static bool UseTwoColumns(double contentWidth) =>
        contentWidth >= TwoColumnMinWidth;

    public static Grid BuildTwoColumn(UIElement left, UIElement right, double leftWeight = 1.1, double rightWeight = 0.9)
    {
        var grid = new Grid
        {
            ColumnSpacing = ColumnSpacing,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Star weights split the width left after spacing. With the defaults, a width of 1000
        // leaves 976, shared as 536.8 and 439.2.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftWeight, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rightWeight, GridUnitType.Star) });
        PlaceColumn(left, 0);
        PlaceColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    private static void PlaceColumn(UIElement element, int column)
    {
        // Grid.SetColumn takes a FrameworkElement, so any other UIElement keeps the default column
        // 0.
        if (element is FrameworkElement fe)
        {
            Grid.SetColumn(fe, column);
            fe.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Top alignment keeps the shorter column from stretching to the taller one's height.
            fe.VerticalAlignment = VerticalAlignment.Top;
        }
    }

    /// <summary>
    /// Returns either a stacked layout or BuildTwoColumn depending on content width.
    /// </summary>
    public static UIElement Flow(
        double contentWidth,
        UIElement primary,
        UIElement? secondary,
        double leftWeight = 1.1,
        double rightWeight = 0.9)
    {
        if (secondary == null || !UseTwoColumns(contentWidth))
        {
            var stack = new StackPanel
            {
                Spacing = 14,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            stack.Children.Add(primary);
            // In the stacked fallback the secondary element goes below the primary one.
            if (secondary != null)
                stack.Children.Add(secondary);
            return stack;
        }

        return BuildTwoColumn(primary, secondary, leftWeight, rightWeight);
    }

    public static StackPanel VerticalStack(params UIElement[] items)
    {
        var stack = new StackPanel
        {
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        foreach (var item in items)
            stack.Children.Add(item);
        return stack;
    }

    /// <summary>Evenly spaced grid of cards; columns adapt to available width.</summary>
    public static Grid BuildItemGrid(IReadOnlyList<UIElement> items, int columns)
    {
        var grid = new Grid
        {
            ColumnSpacing = 10,
            RowSpacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        for (int c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < items.Count; i++)
        {
            // Items are placed row by row, with rows added as needed. Columns must be positive
            // whenever items exist, because i / columns divides by it. Example: 7 items in 3
            // columns fill rows 0 to 2, and item 6 lands at row 2, column 0.
            while (grid.RowDefinitions.Count <= i / columns)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            if (items[i] is FrameworkElement fe)
            {
                Grid.SetColumn(fe, i % columns);
                Grid.SetRow(fe, i / columns);
                fe.HorizontalAlignment = HorizontalAlignment.Stretch;
                fe.VerticalAlignment = VerticalAlignment.Stretch;
            }

            grid.Children.Add(items[i]);
        }

        return grid;
    }
}
