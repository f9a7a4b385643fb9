/*
 * Builds the WinUI controls for a tool's step screens in code: hero headers, step dots, form
 * inputs, pickers, call-to-action buttons, tip and info cards, chip strips, sliders and
 * recent-item lists. Each instance is tied to one tool display name. The constructors use that
 * name to get an accent brush and a CTA brush from ToolTheme, and most builders paint with those
 * two brushes or with colours mixed from the accent. Builders return new, unparented elements and
 * wire user actions through closures over the delegates the caller passes in. Styles and several
 * brushes are looked up by key in Application.Current.Resources, so those keys must exist before
 * any builder that reads them runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>Shared step UI - hero tile with accent gradient icon circle, pickers, CTA.</summary>
public sealed class ToolStepUi
{
    /// <summary>
    /// Both constructors assign this, so the null-forgiving reads of it later in the class rely on
    /// that. The hero, icon-badge and history-card builders read its IconGlyph and DisplayName.
    /// </summary>
    private readonly ToolFlowConfig? _config;
    /// <summary>
    /// Key passed to the ToolTheme lookups that pick card borders, chip colours and tip tints for
    /// this tool.
    /// </summary>
    private readonly string _displayName;
    /// <summary>
    /// Accent brush. Its Color is also the base that the gradient, tip-card and history-card tints
    /// are mixed from.
    /// </summary>
    private readonly SolidColorBrush _accentSolid;
    /// <summary>
    /// Brush for filled, active elements: the enabled CTA, reached step dots, selected chips and
    /// the progress bar fill.
    /// </summary>
    private readonly SolidColorBrush _ctaSolid;
    /// <summary>
    /// Static, so every instance shares one icon font family for its FontIcons.
    /// </summary>
    private static readonly FontFamily IconFont = AppIconFont.Family;

    /// <summary>
    /// Takes the display name from the config, so the brushes follow the config's name rather than
    /// a separate argument.
    /// </summary>
    public ToolStepUi(ToolFlowConfig config)
    {
        _config = config;
        _displayName = config.DisplayName;
        _accentSolid = ToolTheme.AccentBrush(config.DisplayName);
        _ctaSolid = ToolTheme.CtaBrush(config.DisplayName);
    }

    /// <summary>
    /// For callers with no ToolFlowConfig. It builds a minimal config with an empty step list so
    /// the hero and history-card code can read IconGlyph and DisplayName the same way. ColorHex is
    /// stored in that config, but the brushes below still come from ToolTheme keyed by the display
    /// name.
    /// </summary>
    public ToolStepUi(string displayName, string iconGlyph, string colorHex)
    {
        _displayName = displayName;
        _config = new ToolFlowConfig
        {
            Id = displayName, ApiName = displayName, DisplayName = displayName,
            IconGlyph = iconGlyph, ColorHex = colorHex,
            Steps = Array.Empty<ToolFlowStepKind>()
        };
        _accentSolid = ToolTheme.AccentBrush(displayName);
        _ctaSolid = ToolTheme.CtaBrush(displayName);
    }

    /// <summary>
    /// The default (alignLeft false) hands off to the centred layout. The left layout places a
    /// 64-pixel icon circle in an auto-width column and the title plus optional subtitle in a star
    /// column that takes the remaining width.
    /// </summary>
    public FrameworkElement BuildHero(string? subtitle = null, bool alignLeft = false)
    {
        if (!alignLeft)
            return BuildHeroCentered(subtitle);

        var row = new Grid
        {
            ColumnSpacing = 16,
            Margin = new Thickness(0, 4, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The Ellipse and FontIcon share one Grid cell, so the glyph draws centred on top of the
        // gradient circle.
        var icon = new Grid { Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Top };
        icon.Children.Add(new Ellipse { Width = 64, Height = 64, Fill = GetIconGradientBrush() });
        icon.Children.Add(new FontIcon { Glyph = _config!.IconGlyph, FontFamily = IconFont, FontSize = 30, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });

        var textStack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock
        {
            Text = _config!.DisplayName,
            FontSize = 24,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
        });
        // A null, empty or whitespace-only subtitle adds no second TextBlock, so no blank line
        // takes up space under the title.
        if (!string.IsNullOrWhiteSpace(subtitle))
            textStack.Children.Add(new TextBlock { Text = subtitle, FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(ToolTheme.SecondaryText) });

        Grid.SetColumn(icon, 0);
        Grid.SetColumn(textStack, 1);
        row.Children.Add(icon);
        row.Children.Add(textStack);

        return row;
    }

    /// <summary>
    /// Stacked variant with a larger 78-pixel circle and a 36-point glyph. The title and subtitle
    /// stretch across the width and centre their text.
    /// </summary>
    private FrameworkElement BuildHeroCentered(string? subtitle)
    {
        var stack = new StackPanel { Spacing = 10, Margin = new Thickness(0, 4, 0, 8) };

        var iconHost = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        iconHost.Children.Add(new Ellipse { Width = 78, Height = 78, Fill = GetIconGradientBrush() });
        iconHost.Children.Add(new FontIcon { Glyph = _config!.IconGlyph, FontFamily = IconFont, FontSize = 36, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(iconHost);

        stack.Children.Add(new TextBlock
        {
            Text = _config!.DisplayName,
            FontSize = 24,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
        });
        if (!string.IsNullOrWhiteSpace(subtitle))
            stack.Children.Add(new TextBlock { Text = subtitle, FontSize = 14, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Stretch, Foreground = new SolidColorBrush(ToolTheme.SecondaryText) });

        return stack;
    }

    /// <summary>
    /// currentIndex is zero-based. A flow with zero or one step gets an empty Border, so callers
    /// can add the result without checking the count.
    /// </summary>
    public FrameworkElement BuildStepIndicator(int currentIndex, int totalSteps)
    {
        if (totalSteps <= 1)
            return new Border();

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        };
        // Example with currentIndex 1 and totalSteps 4: dot 1 is the wide 32x10 pill, dots 0 and 1
        // use the CTA brush, dots 2 and 3 are 10x8 accent dots, and the label reads "Step 2 of 4".
        // If the index is past the last dot, no dot is wide and every dot is filled.
        for (int i = 0; i < totalSteps; i++)
        {
            var dot = new Border
            {
                Width = i == currentIndex ? 32 : 10,
                Height = i == currentIndex ? 10 : 8,
                CornerRadius = new CornerRadius(5),
                Background = i <= currentIndex
                    ? _ctaSolid
                    : new SolidColorBrush(Windows.UI.Color.FromArgb(90, _accentSolid.Color.R, _accentSolid.Color.G, _accentSolid.Color.B))
            };
            panel.Children.Add(dot);
        }
        panel.Children.Add(new TextBlock
        {
            Text = $"Step {currentIndex + 1} of {totalSteps}",
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        });
        return panel;
    }

    /// <summary>
    /// Semi-bold 15-point label with a small top margin that separates it from the field above in a
    /// form stack.
    /// </summary>
    public TextBlock FieldLabel(string text) => new()
    {
        Text = text,
        FontSize = 15,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
        Margin = new Thickness(0, 6, 0, 2)
    };

    /// <summary>
    /// Sets the ToolFormInput style first so the wrapping, AcceptsReturn and height values set
    /// afterwards are local values that take precedence over it. A height is applied only when
    /// multiline is true and height is positive. The default of 0 leaves the height to the style
    /// and the layout. The element that FormFieldChrome.ApplyLight returns is what the caller
    /// receives.
    /// </summary>
    public TextBox CreateInput(string placeholder, bool multiline = false, double height = 0)
    {
        var tb = new TextBox { PlaceholderText = placeholder };
        tb.Style = (Style)Application.Current.Resources["ToolFormInput"];
        tb.TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap;
        tb.AcceptsReturn = multiline;
        if (multiline && height > 0)
            tb.Height = height;
        return FormFieldChrome.ApplyLight(tb);
    }

    /// <summary>
    /// Copies items into a List with ToList, so later changes to the caller's sequence do not reach
    /// the ComboBox.
    /// </summary>
    public ComboBox CreatePicker(IEnumerable<string> items, string selected, Action<string>? onChanged = null)
    {
        var cb = new ComboBox
        {
            ItemsSource = items.ToList(),
            SelectedItem = selected,
            MaxDropDownHeight = 420
        };
        cb.Style = (Style)Application.Current.Resources["ToolFormCombo"];
        FormFieldChrome.ApplyLight(cb);
        // The handler is attached after SelectedItem is set, so the initial selection does not
        // invoke onChanged. If the selection is cleared, the callback receives the original
        // selected value, and an empty string if that is also null.
        if (onChanged != null)
            cb.SelectionChanged += (_, _) => onChanged(cb.SelectedItem?.ToString() ?? selected ?? "");
        return cb;
    }

    /// <summary>
    /// The style is applied before ApplyCtaVisualState so the colours set there are local values
    /// that take precedence over it. The IsEnabledChanged hook repaints the button whenever its
    /// enabled state changes later.
    /// </summary>
    public Button CreateCta(string text, bool enabled = true)
    {
        var btn = new Button { Content = text, IsEnabled = enabled, Margin = new Thickness(0, 8, 0, 0) };
        btn.Style = (Style)Application.Current.Resources["ToolCtaButton"];
        ApplyCtaVisualState(btn, enabled);
        btn.IsEnabledChanged += (_, _) => ApplyCtaVisualState(btn, btn.IsEnabled);
        return btn;
    }

    /// <summary>
    /// Paint only; the button's IsEnabled is left unchanged. Enabled uses the tool's CTA brush with
    /// white text. Disabled uses the shared ToolBtnDisabledFillBrush and ToolBtnDisabledTextBrush
    /// resources, so every tool's disabled CTA looks the same.
    /// </summary>
    public void ApplyCtaVisualState(Button btn, bool enabled)
    {
        if (enabled)
        {
            btn.Background = _ctaSolid;
            btn.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        }
        else
        {
            btn.Background = (Brush)Application.Current.Resources["ToolBtnDisabledFillBrush"];
            btn.Foreground = (Brush)Application.Current.Resources["ToolBtnDisabledTextBrush"];
        }
    }

    /// <summary>Enables or disables the CTA and paints it to match.</summary>
    public void ApplyCtaState(Button btn, bool enabled)
    {
        // Painting explicitly after setting IsEnabled also covers buttons that were not built by
        // CreateCta and so have no IsEnabledChanged repaint hook.
        btn.IsEnabled = enabled;
        ApplyCtaVisualState(btn, enabled);
    }

    /// <summary>
    /// Static pass-through that forwards its arguments to ToolButtonFactory.BindCtaEnabled.
    /// </summary>
    public static void BindCtaToInput(ToolStepUi ui, Button cta, params TextBox[] inputs)
        => ToolButtonFactory.BindCtaEnabled(ui, cta, inputs);

    /// <summary>Outlined For / Against pickers - text and glyph turn white when selected.</summary>
    public (Button For, Button Against) BuildDebateSidePicker(string initialSide, Action<string> onSideChanged)
    {
        // The neutral border and white background are shared by both buttons when they are not
        // selected. Each side also has a fixed colour of its own that does not depend on the tool
        // accent.
        var neutralBorder = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 209, 213, 219));
        var neutralBg = new SolidColorBrush(Microsoft.UI.Colors.White);
        var forColor = Windows.UI.Color.FromArgb(255, 22, 163, 74);
        var againstColor = Windows.UI.Color.FromArgb(255, 220, 38, 38);

        // Declared null first so the Apply and SetActive local functions and the click lambdas can
        // capture the variables before they are assigned. Clicks can only happen after both
        // assignments below, which is what the null-forgiving uses in SetActive rely on.
        Button? forBtn = null, againBtn = null;

        // A selected button takes its side colour for both border and background and switches its
        // text to white. An unselected one goes back to the neutral border and background with
        // primary text.
        void Apply(Button b, bool selected, Windows.UI.Color activeColor)
        {
            var active = new SolidColorBrush(activeColor);
            var textBrush = selected
                ? new SolidColorBrush(Microsoft.UI.Colors.White)
                : new SolidColorBrush(ToolTheme.PrimaryText);
            b.BorderBrush = selected ? active : neutralBorder;
            b.Background = selected ? active : neutralBg;
            b.Foreground = textBrush;
            // Reaches into the button's content only when it is a StackPanel. There it swaps each
            // FontIcon's glyph between the selected and unselected forms and recolours the icons
            // and TextBlocks to match. Any other content keeps its colours and only the button's
            // own brushes change.
            if (b.Content is StackPanel sp)
            {
                foreach (var child in sp.Children)
                {
                    if (child is FontIcon fi)
                    {
                        fi.Glyph = selected ? "\uE73E" : "\uECCA";
                        fi.Foreground = textBrush;
                    }
                    else if (child is TextBlock tb)
                        tb.Foreground = textBrush;
                }
            }
        }

        // Restyles both buttons on every click, which keeps the two sides mutually exclusive, and
        // then reports the side. Clicking the side that is already selected repeats the same
        // styling and calls onSideChanged again.
        void SetActive(string? which)
        {
            Apply(forBtn!, which == "For", forColor);
            Apply(againBtn!, which == "Against", againstColor);
            onSideChanged(which!);
        }

        // The initial selection is an exact, case-sensitive match on "For" or "Against". It only
        // sets the starting look and does not call onSideChanged. Any other initialSide starts
        // with neither side selected.
        forBtn = ToolButtonFactory.DebateSide("For", "\uE19F", forColor, initialSide == "For", (_, _) => SetActive("For"));
        againBtn = ToolButtonFactory.DebateSide("Against", "\uE8E0", againstColor, initialSide == "Against", (_, _) => SetActive("Against"));
        forBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        againBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        return (forBtn, againBtn);
    }

    /// <summary>
    /// The card surface comes from the shared AppCardSurfaceBrush resource. The outline comes from
    /// ToolTheme.FormCardBorder for this tool, so the form card is tinted per tool.
    /// </summary>
    public Border WrapFormCard(UIElement content)
    {
        var border = ToolTheme.FormCardBorder(_displayName);
        return new Border
        {
            Background = (Brush)Application.Current.Resources["AppCardSurfaceBrush"],
            BorderBrush = border,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20),
            Child = content
        };
    }

    /// <summary>
    /// Starts a vertical form stack with 14-pixel gaps. Callers add labels and inputs to it and
    /// usually pass it to WrapFormCard.
    /// </summary>
    public StackPanel BeginForm() => new()
    {
        Spacing = 14
    };

    /// <summary>
    /// Background and border are the accent mixed toward white. The background is 88% of the way to
    /// white and the border 42%, so the border is darker than the fill.
    /// </summary>
    public Border BuildTipCard(string title, string body)
    {
        var accent = ToolTheme.AccentColor(_displayName);
        // Worked example for a channel value of 100: background 100 + 155 * 0.88 = 236.4, rounded
        // to 236; border 100 + 155 * 0.42 = 165.1, rounded to 165. The results stay within 0 to
        // 255 because the blend moves each channel toward 255 and never past it.
        var bg = Windows.UI.Color.FromArgb(255,
            (byte)Math.Round(accent.R + (255 - accent.R) * 0.88),
            (byte)Math.Round(accent.G + (255 - accent.G) * 0.88),
            (byte)Math.Round(accent.B + (255 - accent.B) * 0.88));
        var border = Windows.UI.Color.FromArgb(255,
            (byte)Math.Round(accent.R + (255 - accent.R) * 0.42),
            (byte)Math.Round(accent.G + (255 - accent.G) * 0.42),
            (byte)Math.Round(accent.B + (255 - accent.B) * 0.42));

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Round 36-pixel accent badge with a white glyph. A corner radius of half the width gives
        // it a circular shape.
        var badge = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(accent),
            Child = new FontIcon
            {
                Glyph = "\uE946",
                FontFamily = IconFont,
                FontSize = 16,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var textStack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = new SolidColorBrush(accent)
        });
        textStack.Children.Add(new TextBlock
        {
            Text = body,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
        });

        Grid.SetColumn(badge, 0);
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(badge);
        grid.Children.Add(textStack);

        return new Border
        {
            Background = new SolidColorBrush(bg),
            BorderBrush = new SolidColorBrush(border),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 14, 16, 14),
            Child = grid,
            Margin = new Thickness(0, 0, 0, 4)
        };
    }

    /// <summary>Information / use-cases panel with a titled, optionally numbered list.</summary>
    public FrameworkElement BuildNamedInfoCard(
        string title,
        IReadOnlyList<string> items,
        Brush background,
        Brush borderBrush,
        bool numbered = false)
    {
        var stack = new StackPanel { Spacing = 8 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new FontIcon
        {
            Glyph = numbered ? "\uE82F" : "\uE946",
            FontFamily = IconFont,
            FontSize = 16,
            Foreground = borderBrush,
            VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            FontSize = 15,
            Foreground = borderBrush,
            VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(header);

        // Numbered items read "1. first", "2. second" and so on. Unnumbered items get a bullet
        // prefix. An empty list leaves the card with only its header.
        for (int i = 0; i < items.Count; i++)
        {
            var line = numbered ? $"{i + 1}. {items[i]}" : "• " + items[i];
            stack.Children.Add(new TextBlock
            {
                Text = line,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
            });
        }

        return new Border
        {
            Child = stack,
            Background = background,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 14, 16, 14),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// The card sits inside a transparent, borderless Button with zero padding, so the whole card
    /// is one click target and the button chrome does not show. Clicking runs onClick with no
    /// arguments.
    /// </summary>
    public Button BuildCourseHistoryCard(string title, string subtitle, string pillText, string actionLabel, Action onClick)
    {
        var accent = ToolTheme.AccentColor(_displayName);
        // Soft tint used for the icon badge, the pill and the action circle. It is the accent 82%
        // of the way to white, so a channel of 100 becomes 100 + 155 * 0.82 = 227.1, rounded to
        // 227.
        var soft = Windows.UI.Color.FromArgb(255,
            (byte)Math.Round(accent.R + (255 - accent.R) * 0.82),
            (byte)Math.Round(accent.G + (255 - accent.G) * 0.82),
            (byte)Math.Round(accent.B + (255 - accent.B) * 0.82));
        var border = ToolTheme.FormCardBorder(_displayName);

        var btn = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 2)
        };

        var card = new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = border,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 12, 14, 12)
        };

        // Three columns: the icon badge (auto), the text block (takes the remaining width), and
        // the action circle with its label (auto).
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconBadge = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(soft),
            Child = new FontIcon
            {
                Glyph = _config!.IconGlyph,
                FontFamily = IconFont,
                FontSize = 24,
                Foreground = new SolidColorBrush(accent),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var text = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
        });
        // The subtitle and the pill are each optional. A blank value omits the element entirely
        // instead of leaving an empty row.
        if (!string.IsNullOrWhiteSpace(subtitle))
            text.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
            });
        if (!string.IsNullOrWhiteSpace(pillText))
            text.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(soft),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 4, 10, 4),
                Child = new TextBlock
                {
                    Text = pillText,
                    FontSize = 11,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(accent)
                }
            });

        var actionStack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        actionStack.Children.Add(new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Background = new SolidColorBrush(soft),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new FontIcon
            {
                Glyph = "\uE76C",
                FontFamily = IconFont,
                FontSize = 14,
                Foreground = new SolidColorBrush(accent),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        actionStack.Children.Add(new TextBlock
        {
            Text = actionLabel,
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(accent),
            HorizontalAlignment = HorizontalAlignment.Center
        });

        Grid.SetColumn(iconBadge, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(actionStack, 2);
        grid.Children.Add(iconBadge);
        grid.Children.Add(text);
        grid.Children.Add(actionStack);

        card.Child = grid;
        btn.Content = card;
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// ToolFlows.TopicDetails supplies the default Information and Use Cases lists for the tool.
    /// Each explicit array replaces only its own list, so a caller can override one card and keep
    /// the other default. The two cards are placed in the grid's two equal columns, 0 and 1.
    /// </summary>
    public Grid BuildInfoCards(string toolName, string[]? information = null, string[]? useCases = null)
    {
        var (info, uc) = ToolFlows.TopicDetails(toolName);
        var grid = new Grid
        {
            ColumnSpacing = 10,
            Margin = new Thickness(0, 8, 0, 0)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(CreateInfoCard(
            "Information",
            information ?? info,
            ToolTheme.InfoCardBackground(toolName),
            ToolTheme.InfoCardBorder(toolName),
            0));
        grid.Children.Add(CreateInfoCard(
            "Use Cases",
            useCases ?? uc,
            ToolTheme.UseCardBackground(toolName),
            ToolTheme.UseCardBorder(toolName),
            1));
        return grid;
    }

    /// <summary>Stacks Information and Use Cases on one column for responsive layouts.</summary>
    public StackPanel BuildInfoCardsStacked(string toolName, string[]? information = null, string[]? useCases = null)
    {
        // Same content and per-list override rules as BuildInfoCards, but it passes no column
        // index to CreateInfoCard, so the cards stack vertically in one column.
        var (info, uc) = ToolFlows.TopicDetails(toolName);
        var stack = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 0) };
        stack.Children.Add(CreateInfoCard(
            "Information",
            information ?? info,
            ToolTheme.InfoCardBackground(toolName),
            ToolTheme.InfoCardBorder(toolName)));
        stack.Children.Add(CreateInfoCard(
            "Use Cases",
            useCases ?? uc,
            ToolTheme.UseCardBackground(toolName),
            ToolTheme.UseCardBorder(toolName)));
        return stack;
    }

    /// <summary>Picks two-column or stacked info cards based on the host width.</summary>
    public UIElement BuildInfoCardsForWidth(double contentWidth, string toolName, string[]? information = null, string[]? useCases = null)
    {
        // A false result from PageLayoutHost.UseTwoColumns selects the side-by-side grid. A true
        // result selects the stacked layout.
        return !PageLayoutHost.UseTwoColumns(contentWidth)
            ? BuildInfoCards(toolName, information, useCases)
            : BuildInfoCardsStacked(toolName, information, useCases);
    }

    /// <summary>Responsive subject tile. Stretches to fill its column.</summary>
    public Button CreateSubjectTile(string title, RoutedEventHandler click)
    {
        var btn = new Button
        {
            Style = (Style)Application.Current.Resources["ToolSubjectTileButton"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            MinHeight = 96,
            Height = 96,
            Margin = new Thickness(4)
        };
        btn.Click += click;

        var panel = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // Unlike the other icons in this class, this FontIcon does not set IconFont, so it uses
        // the FontIcon's default font family.
        panel.Children.Add(new FontIcon
        {
            Glyph = "\uE736",
            FontSize = 18,
            Foreground = _accentSolid,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        // Long titles wrap to at most two lines and are then cut with an ellipsis, which keeps
        // them inside the fixed tile height.
        panel.Children.Add(new TextBlock
        {
            Text = title,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });

        btn.Content = panel;
        return btn;
    }

    /// <summary>
    /// A null, empty or whitespace-only text returns an empty Border, so callers can add the result
    /// without checking. Otherwise it returns a faded, centred italic line.
    /// </summary>
    public FrameworkElement BuildWatermark(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new Border();
        return new TextBlock
        {
            Text = text,
            Opacity = 0.55,
            FontSize = 13,
            FontStyle = Windows.UI.Text.FontStyle.Italic,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
        };
    }

    /// <summary>
    /// A total of zero or less gives 0% instead of dividing by zero. Example: 3 of 8 gives 0.375,
    /// so the bar's Value is 37.5 out of 100. The caption always ends in "topics completed",
    /// whatever the optional label says.
    /// </summary>
    public FrameworkElement BuildProgressBar(int completed, int total, string? label = null)
    {
        var pct = total > 0 ? (double)completed / total : 0;
        var stack = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        if (!string.IsNullOrWhiteSpace(label))
            stack.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 13,
                Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
            });
        stack.Children.Add(new ProgressBar
        {
            Value = pct * 100,
            Maximum = 100,
            Height = 8,
            Foreground = _ctaSolid,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 0, 0, 0))
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"{completed} of {total} topics completed",
            FontSize = 12,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
        });
        return stack;
    }

    /// <summary>
    /// Selection matching is case-insensitive, so "easy" pre-selects an item named "Easy". The
    /// pills sit in a horizontal ScrollViewer with vertical scrolling disabled.
    /// NestedScrollAssist.AttachHorizontalStrip is applied to that scroller.
    /// </summary>
    public FrameworkElement BuildExclusivePillGroup(IReadOnlyList<string> items, string selected, Action<string> onSelect)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var buttons = new List<ToggleButton>();
        foreach (var item in items)
        {
            bool isSelected = string.Equals(item, selected, StringComparison.OrdinalIgnoreCase);
            // The click callback receives the clicked button. The list it loops over is captured
            // by reference and fills up as this loop runs, so by the time a user can click, it
            // holds every pill in the group.
            var btn = ToolButtonFactory.Pill(item, isSelected, _ctaSolid, clicked =>
            {
                // Unchecks every other pill that is currently checked, which keeps at most one
                // pill checked by this code, and then reports the clicked item's text.
                foreach (var sibling in buttons)
                {
                    if (sibling != clicked && sibling.IsChecked == true)
                        sibling.IsChecked = false;
                }
                onSelect(item);
            }, _displayName);
            buttons.Add(btn);
            panel.Children.Add(btn);
        }

        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,
            Content = panel
        };
        NestedScrollAssist.AttachHorizontalStrip(scroller);
        return scroller;
    }

    /// <summary>
    /// With autoScroll the chips go in one self-scrolling horizontal strip. Otherwise they go in a
    /// three-column grid whose rows are added as needed. The section label is shown in both cases.
    /// </summary>
    public StackPanel BuildSuggestionChips(string sectionLabel, IReadOnlyList<string> items, string? selected, Action<string> onSelect, bool autoScroll = false)
    {
        var stack = new StackPanel { Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        stack.Children.Add(new TextBlock
        {
            Text = sectionLabel,
            FontSize = 13,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText)
        });

        if (autoScroll)
        {
            stack.Children.Add(BuildAutoScrollChipStrip(items, selected, onSelect));
            return stack;
        }

        var grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        for (int i = 0; i < 3; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Index i goes to row i / 3 and column i % 3. Example with seven items: item 5 lands at
        // row 1, column 2, and item 6 at row 2, column 0, which adds a third auto-height row. The
        // last row is left partly empty.
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var btn = CreateSuggestionChip(item, selected, onSelect, true);
            int row = i / 3;
            int col = i % 3;
            // Grid rows are added on demand, so an empty item list produces a grid with no rows
            // and no children.
            while (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(btn, row);
            Grid.SetColumn(btn, col);
            grid.Children.Add(btn);
        }

        stack.Children.Add(grid);
        return stack;
    }

    /// <summary>
    /// Border, background and foreground are chosen once, from whether the item matches selected
    /// case-insensitively when the chip is built. Clicking reports the chip's own text through
    /// onSelect. In the grid layout the chip stretches to fill its cell and the margin adds right
    /// and bottom gaps. In the strip it keeps its natural width.
    /// </summary>
    private ToggleButton CreateSuggestionChip(string item, string? selected, Action<string> onSelect, bool fillWidth = false)
    {
        var isSelected = string.Equals(item, selected, StringComparison.OrdinalIgnoreCase);
        var btn = new ToggleButton
        {
            Content = item,
            IsChecked = isSelected,
            Style = (Style)Application.Current.Resources["ToolPillChip"],
            HorizontalAlignment = fillWidth ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            Margin = fillWidth ? new Thickness(0, 0, 8, 8) : new Thickness(0),
            MinHeight = 44,
            Padding = new Thickness(14, 10, 14, 10),
            BorderThickness = new Thickness(isSelected ? 2 : 1),
            BorderBrush = isSelected ? _ctaSolid : ToolTheme.ChipIdleBorder(_displayName),
            Background = isSelected ? _ctaSolid : ToolTheme.ChipIdleBackground(_displayName),
            Foreground = isSelected
                ? new SolidColorBrush(Microsoft.UI.Colors.White)
                : new SolidColorBrush(ToolTheme.PrimaryText)
        };
        btn.Click += (_, _) => onSelect(item);
        return btn;
    }

    /// <summary>
    /// Chips sit in a hidden-scrollbar horizontal ScrollViewer that a timer slowly pans back and
    /// forth while the pointer is away. The timer, the direction and the scroller are shared
    /// through the closures below.
    /// </summary>
    private ScrollViewer BuildAutoScrollChipStrip(IReadOnlyList<string> items, string? selected, Action<string> onSelect)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        foreach (var item in items)
            inner.Children.Add(CreateSuggestionChip(item, selected, onSelect));

        var scroll = new ScrollViewer
        {
            Content = inner,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,
            Margin = new Thickness(0, 2, 0, 0),
            MinHeight = 52
        };
        NestedScrollAssist.AttachHorizontalStrip(scroll);

        // At 0.9 pixels every 35 ms the strip moves about 25.7 pixels per second. dir holds the
        // current direction, +1 or -1, and keeps it from one tick to the next.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(35) };
        var dir = 1.0;
        timer.Tick += (_, _) =>
        {
            var max = scroll.ScrollableWidth;
            // A scrollable width of 4 pixels or less is treated as already fitting, so the tick
            // does nothing instead of moving back and forth over a tiny range.
            if (max <= 4)
                return;

            // Clamps at each end and reverses direction. Example with ScrollableWidth 100, offset
            // 99.5 and dir +1: next is 100.4, which is clamped to 100 and sets dir to -1. The
            // following tick moves to 99.1.
            var next = scroll.HorizontalOffset + 0.9 * dir;
            if (next >= max)
            {
                next = max;
                dir = -1;
            }
            else if (next <= 0)
            {
                next = 0;
                dir = 1;
            }

            // The last argument, true, disables ChangeView's animation, so each small step lands
            // immediately instead of overlapping the next tick.
            scroll.ChangeView(next, null, null, true);
        };

        // Hover, press or wheel input stops the panning so it does not move against the user's own
        // scrolling. It restarts when the pointer leaves or loses capture.
        scroll.PointerEntered += (_, _) => timer.Stop();
        scroll.PointerPressed += (_, _) => timer.Stop();
        scroll.PointerWheelChanged += (_, _) => timer.Stop();
        scroll.PointerExited += (_, _) => StartAutoScroll();
        scroll.PointerCaptureLost += (_, _) => StartAutoScroll();
        // Panning starts only once the strip is loaded, when ScrollableWidth is known. Unloading
        // stops the timer so it stops ticking for a strip that is no longer in the tree.
        scroll.Loaded += (_, _) => StartAutoScroll();
        scroll.Unloaded += (_, _) => timer.Stop();

        // A local function can be called before its declaration in C#, so the handlers above can
        // use it. Its width check keeps strips that fit from starting the timer.
        void StartAutoScroll()
        {
            if (scroll.ScrollableWidth > 4)
                timer.Start();
        }

        return scroll;
    }

    /// <summary>
    /// The header shows the value as a rounded integer over the truncated maximum. Example: value
    /// 6.6 with maximum 10 reads "7/10". The low and high captions sit under the two ends of the
    /// slider, in two equal columns.
    /// </summary>
    public Border BuildLabeledSlider(string label, string lowCaption, string highCaption, double minimum, double maximum, double value, Action<int> onChanged)
    {
        var valueText = new TextBlock
        {
            Text = $"{(int)Math.Round(value)}/{(int)maximum}",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = _accentSolid,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labelTb = new TextBlock
        {
            Text = label,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 15,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(valueText, 1);
        headerGrid.Children.Add(labelTb);
        headerGrid.Children.Add(valueText);

        // StepFrequency 1 snaps the slider to whole steps. The ValueChanged handler is attached
        // after Value is set, so the initial value does not invoke onChanged.
        var slider = new Slider
        {
            Minimum = minimum,
            Maximum = maximum,
            StepFrequency = 1,
            Value = value,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // Rounds before updating the label and the callback, so both always show the same integer
        // even if a fractional value arrives.
        slider.ValueChanged += (_, e) =>
        {
            var intVal = (int)Math.Round(e.NewValue);
            valueText.Text = $"{intVal}/{(int)maximum}";
            onChanged(intVal);
        };

        var captionGrid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        captionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        captionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var lowTb = new TextBlock
        {
            Text = lowCaption,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        };
        var highTb = new TextBlock
        {
            Text = highCaption,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
            Opacity = 0.75,
            HorizontalAlignment = HorizontalAlignment.Right,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(highTb, 1);
        captionGrid.Children.Add(lowTb);
        captionGrid.Children.Add(highTb);

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(headerGrid);
        stack.Children.Add(slider);
        stack.Children.Add(captionGrid);

        return new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 248, 251, 255)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 209, 213, 219)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = stack
        };
    }

    /// <summary>
    /// Larger than FieldLabel, with more space above, for headings between groups of fields.
    /// </summary>
    public TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 16,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = new SolidColorBrush(ToolTheme.PrimaryText),
        Margin = new Thickness(0, 8, 0, 4)
    };

    /// <summary>
    /// An empty list returns a panel with no title or rows, so callers can add it without checking.
    /// The panel still carries its 12-pixel top margin.
    /// </summary>
    public StackPanel BuildRecentSection(string title, IReadOnlyList<(string Title, string Subtitle, string Pill)> items, Action<int> onItemClick)
    {
        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        if (items.Count == 0)
            return panel;

        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = _accentSolid
        });

        for (var i = 0; i < items.Count; i++)
        {
            // The loop variable i is one variable shared by every iteration of a for loop. Without
            // this copy each click handler would see its final value, items.Count, instead of its
            // own row index.
            var idx = i;
            var (t, sub, pill) = items[i];
            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0)
            };
            var card = new Border
            {
                Background = ToolTheme.ChipIdleBackground(_displayName),
                BorderBrush = ToolTheme.FormCardBorder(_displayName),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12)
            };
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var text = new StackPanel { Spacing = 4 };
            text.Children.Add(new TextBlock
            {
                Text = t,
                FontSize = 15,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
            });

            // The metadata row is built only when there is a subtitle or a pill. The subtitle
            // fills the left column and the pill text is right-aligned in an auto column.
            if (!string.IsNullOrWhiteSpace(sub) || !string.IsNullOrWhiteSpace(pill))
            {
                var meta = new Grid();
                meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                if (!string.IsNullOrWhiteSpace(sub))
                    meta.Children.Add(new TextBlock
                    {
                        Text = sub,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
                        TextWrapping = TextWrapping.Wrap
                    });
                if (!string.IsNullOrWhiteSpace(pill))
                {
                    var pillTb = new TextBlock
                    {
                        Text = pill,
                        FontSize = 11,
                        Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    Grid.SetColumn(pillTb, 1);
                    meta.Children.Add(pillTb);
                }
                text.Children.Add(meta);
            }

            var chevron = new FontIcon { Glyph = "\uE76C", FontSize = 14, Foreground = new SolidColorBrush(ToolTheme.SecondaryText), VerticalAlignment = VerticalAlignment.Center };

            Grid.SetColumn(text, 0);
            Grid.SetRow(text, 0);
            Grid.SetColumn(chevron, 1);
            Grid.SetRow(chevron, 0);
            // The text spans both auto rows only when the metadata row exists. The chevron stays
            // in row 0, so it lines up with the title.
            Grid.SetRowSpan(text, string.IsNullOrWhiteSpace(sub) && string.IsNullOrWhiteSpace(pill) ? 1 : 2);
            row.Children.Add(text);
            row.Children.Add(chevron);
            card.Child = row;
            btn.Content = card;
            btn.Click += (_, _) => onItemClick(idx);
            panel.Children.Add(btn);
        }

        return panel;
    }

    /// <summary>
    /// The title uses the border brush so it matches the outline. A MinHeight of 132 keeps cards
    /// with short lists from shrinking below that height. A grid column is set only when one is
    /// passed, which lets the same card work in both the two-column grid and the stacked layout.
    /// </summary>
    private Border CreateInfoCard(string title, string[] items, Brush bg, Brush border, int? column = null)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            FontSize = 15,
            Foreground = border
        });
        foreach (var item in items)
            panel.Children.Add(new TextBlock
            {
                Text = "• " + item,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
            });

        var host = new Border
        {
            Child = panel,
            Background = bg,
            BorderBrush = border,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 14, 16, 14),
            MinHeight = 132,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        if (column.HasValue)
            Grid.SetColumn(host, column.Value);
        return host;
    }

    /// <summary>Diagonal gradient from a lightened accent colour to the accent colour.</summary>
    private LinearGradientBrush GetIconGradientBrush()
    {
        // Mixes each channel 15% toward white with a truncating cast. Example: a channel of 100
        // becomes 100 + 155 * 0.15 = 123.25, which truncates to 123. The brush then runs from that
        // lighter colour at the top-left to the full accent at the bottom-right.
        var accent = _accentSolid.Color;
        var light = Windows.UI.Color.FromArgb(255,
            (byte)(accent.R + (255 - accent.R) * 0.15),
            (byte)(accent.G + (255 - accent.G) * 0.15),
            (byte)(accent.B + (255 - accent.B) * 0.15));
        return new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops =
            {
                new GradientStop { Color = light, Offset = 0.0 },
                new GradientStop { Color = accent, Offset = 1.0 }
            }
        };
    }

    /// <summary>
    /// Accepts six hex digits with or without a leading '#'. Any other length, such as "#FFF",
    /// gives a gray brush. Example: "#1A2B3C" becomes red 26, green 43, blue 60 at full opacity.
    /// Non-hex characters in a six-character string make Convert.ToByte throw a FormatException.
    /// </summary>
    private static SolidColorBrush HexBrush(string hex)
    {
        hex = hex.TrimStart('#');
        if (hex.Length != 6)
            return new SolidColorBrush(Microsoft.UI.Colors.Gray);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255,
            Convert.ToByte(hex.Substring(0, 2), 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16)));
    }
}
