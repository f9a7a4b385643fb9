/*
 * Builds the buttons that tool screens create in code. Each one takes a named style from the
 * application resources and brushes chosen from selected or completed flags. Most builders set
 * their look once when they are created and attach the caller's click handler, so showing a new
 * selection means building a new button. Pill instead restyles itself through its Checked and
 * Unchecked events. BindCtaEnabled keeps a call-to-action button's enabled state in step with a
 * set of text boxes.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using Color = Windows.UI.Color;

namespace BellaLio.App.Helpers;

public static class ToolButtonFactory
{
    /// <summary>
    /// The background is set as a local value, so it overrides any Background setter in the
    /// ToolCtaButton style.
    /// </summary>
    public static Button Cta(string text, SolidColorBrush background)
    {
        return new Button
        {
            Content = text,
            Background = background,
            Style = (Style)Application.Current.Resources["ToolCtaButton"]
        };
    }

    /// <summary>
    /// The button is enabled only when every given box holds non-whitespace text, and this is
    /// checked again after each TextChanged. With no inputs, All returns true, so the button stays
    /// enabled. For example, boxes holding "abc" and "  " give false and a disabled button. The
    /// handlers are lambdas that are never removed.
    /// </summary>
    public static void BindCtaEnabled(ToolStepUi ui, Button cta, params TextBox[] inputs)
    {
        void Update()
        {
            var hasMainInput = inputs.All(b => !string.IsNullOrWhiteSpace(b.Text));
            cta.IsEnabled = hasMainInput;
            // The same flag goes to ui.ApplyCtaVisualState, so the visual state stays in step with
            // IsEnabled.
            ui.ApplyCtaVisualState(cta, hasMainInput);
        }

        foreach (var input in inputs)
            input.TextChanged += (_, _) => Update();
        // This first call sets the state before any typing happens. Without it, the button keeps
        // its default enabled state until the first edit.
        Update();
    }

    /// <summary>
    /// Selected fills both border and background with the accent colour and uses white for the icon
    /// and label. Unselected uses a white background and a fixed border colour. A corner radius of
    /// 28 is half of MinHeight 56, so the ends are fully rounded at the minimum height.
    /// </summary>
    public static Button DebateSide(
        string label,
        string iconGlyph,
        Color accent,
        bool selected,
        RoutedEventHandler click)
    {
        var accentBrush = new SolidColorBrush(accent);
        var borderDefault = new SolidColorBrush(Color.FromArgb(255, 209, 213, 219));
        // The icon and label share one foreground brush, so they always switch together.
        var fg = selected
            ? new SolidColorBrush(Colors.White)
            : new SolidColorBrush(ToolTheme.PrimaryText);
        var btn = new Button
        {
            Style = (Style)Application.Current.Resources["ToolSideCardButton"],
            BorderBrush = selected ? accentBrush : borderDefault,
            Background = selected ? accentBrush : new SolidColorBrush(Colors.White),
            MinHeight = 56,
            CornerRadius = new CornerRadius(28),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new FontIcon
                    {
                        Glyph = selected ? "\uE73E" : "\uECCA",
                        FontSize = 18,
                        FontFamily = AppIconFont.Family,
                        Foreground = fg,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = label,
                        FontWeight = FontWeights.SemiBold,
                        FontSize = 15,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = fg
                    }
                }
            }
        };
        // The handler is attached once and never removed. The button shows the selection state it
        // was built with.
        btn.Click += click;
        return btn;
    }

    /// <summary>
    /// Builds an option row with a round indicator on the left and the name above the description
    /// on the right. The indicator is 22 by 22 with radius 11, which makes a circle. It is filled
    /// with the accent and holds an icon only when selected; otherwise it has no child and a
    /// transparent fill.
    /// </summary>
    public static Button TestFormatOption(
        string name,
        string description,
        bool selected,
        SolidColorBrush accent,
        RoutedEventHandler click)
    {
        var indicatorBorderIdle = new SolidColorBrush(Color.FromArgb(255, 209, 213, 219));
        var indicator = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1.5),
            BorderBrush = selected ? accent : indicatorBorderIdle,
            Background = selected ? accent : new SolidColorBrush(Colors.Transparent),
            VerticalAlignment = VerticalAlignment.Center,
            Child = selected
                ? new FontIcon
                {
                    Glyph = "\uE73E",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
                : null
        };

        var textBlock = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock
                {
                    Text = name,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 15,
                    Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
                },
                new TextBlock
                {
                    Text = description,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
                }
            }
        };

        // The Auto column fits the 22-wide indicator, and the star column takes the remaining
        // width. This bounds the description's width so its Wrap setting can break lines.
        var inner = new Grid { ColumnSpacing = 12 };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.Children.Add(indicator);
        Grid.SetColumn(indicator, 0);
        inner.Children.Add(textBlock);
        Grid.SetColumn(textBlock, 1);

        // The bottom margin of 10 spaces rows stacked one under another. The selected state also
        // thickens the border from 1 to 2.
        var btn = new Button
        {
            Style = (Style)Application.Current.Resources["ToolOptionRowButton"],
            Margin = new Thickness(0, 0, 0, 10),
            MinHeight = 64,
            Padding = new Thickness(14, 12, 14, 12),
            Background = selected
                ? new SolidColorBrush(Color.FromArgb(255, 239, 246, 255))
                : new SolidColorBrush(Color.FromArgb(255, 248, 251, 255)),
            BorderBrush = selected ? accent : new SolidColorBrush(Color.FromArgb(255, 209, 213, 219)),
            BorderThickness = selected ? new Thickness(2) : new Thickness(1),
            Content = inner
        };
        btn.Click += click;
        return btn;
    }

    /// <summary>
    /// Builds a syllabus row with three looks. The precedence differs by property, which matters
    /// when a row is both selected and completed.
    /// </summary>
    public static Button SyllabusRow(
        string text,
        bool selected,
        bool completed,
        SolidColorBrush accent,
        RoutedEventHandler click)
    {
        // For the glyph, completed wins over selected.
        var mark = completed ? "\uE73E"
            : selected ? "\uE715"
                : "\uE7C3";
        // For the mark brush and the background, selected wins over completed. So a row that is
        // both selected and completed shows the completed glyph in white on the accent background.
        // A completed row that is not selected uses a partly transparent fill with alpha 28.
        var markBrush = selected
            ? new SolidColorBrush(Colors.White)
            : completed
                ? new SolidColorBrush(Color.FromArgb(255, 22, 163, 74))
                : new SolidColorBrush(ToolTheme.SecondaryText);
        var btn = new Button
        {
            Style = (Style)Application.Current.Resources["ToolSyllabusRowButton"],
            Background = selected
                ? accent
                : completed
                    ? new SolidColorBrush(Color.FromArgb(28, 34, 197, 94))
                    : new SolidColorBrush(Color.FromArgb(12, 0, 0, 0)),
            BorderBrush = selected ? accent : new SolidColorBrush(Color.FromArgb(28, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new FontIcon { Glyph = mark, FontSize = 14, Foreground = markBrush },
                    new TextBlock
                    {
                        Text = text,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = selected
                            ? new SolidColorBrush(Colors.White)
                            : new SolidColorBrush(ToolTheme.PrimaryText)
                    }
                }
            }
        };
        btn.Click += click;
        return btn;
    }

    /// <summary>
    /// Idle colours come from ToolTheme when toolDisplayName is not blank; otherwise fixed colours
    /// are used. The pill is declared as null first so that ApplyState can capture it before it is
    /// assigned, and the null guard covers that gap.
    /// </summary>
    public static ToggleButton Pill(
        string text,
        bool selected,
        SolidColorBrush accent,
        Action<ToggleButton> onSelect,
        string? toolDisplayName = null)
    {
        ToggleButton? pill = null;
        var idleBg = !string.IsNullOrWhiteSpace(toolDisplayName)
            ? ToolTheme.ChipIdleBackground(toolDisplayName)
            : new SolidColorBrush(Color.FromArgb(255, 240, 247, 255));
        var idleBorder = !string.IsNullOrWhiteSpace(toolDisplayName)
            ? ToolTheme.ChipIdleBorder(toolDisplayName)
            : new SolidColorBrush(Color.FromArgb(255, 126, 179, 232));

        void ApplyState(bool sel)
        {
            if (pill == null) return;
            if (sel)
            {
                pill.Background = accent;
                pill.Foreground = new SolidColorBrush(Colors.White);
                pill.BorderBrush = accent;
            }
            else
            {
                pill.Background = idleBg;
                pill.Foreground = new SolidColorBrush(ToolTheme.PrimaryText);
                pill.BorderBrush = idleBorder;
            }
        }

        pill = new ToggleButton
        {
            Content = text,
            IsChecked = selected,
            Style = (Style)Application.Current.Resources["ToolPillChip"]
        };

        // IsChecked is set in the initializer before any handlers are attached, so no Checked
        // event gets handled for it. This explicit call applies the starting look.
        ApplyState(selected);
        // onSelect runs only when the pill becomes checked. Unchecking a pill only restyles it and
        // does not call back.
        pill.Checked += (_, _) =>
        {
            ApplyState(true);
            onSelect(pill);
        };
        pill.Unchecked += (_, _) => ApplyState(false);

        return pill;
    }
}
