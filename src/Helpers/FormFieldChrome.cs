/*
 * Builds fixed palettes of solid brushes once from hex strings, then restyles individual WinUI
 * controls by writing those brushes into each control's own Resources under the theme keys its
 * template reads. ApplyLight covers text and combo keys and also attaches key filters: ComboBox
 * arrow keys are swallowed only while the list is closed, and NumberBox arrow keys are always
 * swallowed. ApplyLightTree walks a visual tree and runs ApplyLight on every text-style control it
 * finds. ApplyDark and ApplyIdeEditor only set brushes, and the IDE variant also zeroes border
 * thickness. Brush instances are static and shared by every control they are applied to.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace BellaLio.App.Helpers;

/// <summary>Forces light, dark and code-editor brushes on form fields (WinUI 3 ignores many normal-style brush overrides alone).</summary>
public static class FormFieldChrome
{
    /// <summary>
    /// Light palette, created once when the type initialises; every styled control points at these
    /// same brush objects.
    /// </summary>
    static readonly SolidColorBrush BgLight = Brush("#FFFFFF");
    static readonly SolidColorBrush BgLightHover = Brush("#F8FAFC");
    static readonly SolidColorBrush BgLightDisabled = Brush("#F3F4F6");
    static readonly SolidColorBrush BorderLight = Brush("#D1D5DB");
    static readonly SolidColorBrush BorderLightHover = Brush("#9CA3AF");
    static readonly SolidColorBrush BorderLightFocus = Brush("#007AFF");
    static readonly SolidColorBrush FgLight = Brush("#0F172A");
    static readonly SolidColorBrush FgLightPlaceholder = Brush("#475569");
    static readonly SolidColorBrush FgLightPlaceholderFocus = Brush("#64748B");
    static readonly SolidColorBrush FgLightMuted = Brush("#9CA3AF");

    /// <summary>
    /// Dark palette, used only by ApplyDark.
    /// </summary>
    static readonly SolidColorBrush BgDark = Brush("#374151");
    static readonly SolidColorBrush BgDarkHover = Brush("#4B5563");
    static readonly SolidColorBrush BgDarkDisabled = Brush("#1F2937");
    static readonly SolidColorBrush BorderDark = Brush("#4B5563");
    static readonly SolidColorBrush BorderDarkHover = Brush("#6B7280");
    static readonly SolidColorBrush BorderDarkFocus = Brush("#93C5FD");
    static readonly SolidColorBrush FgDark = Brush("#FFFFFF");
    static readonly SolidColorBrush FgDarkPlaceholder = Brush("#9CA3AF");

    /// <summary>
    /// Editor palette for ApplyIdeEditor.
    /// </summary>
    static readonly SolidColorBrush IdeEditorBg = Brush("#1E1E1E");
    static readonly SolidColorBrush IdeEditorFg = Brush("#D4D4D4");
    static readonly SolidColorBrush IdeEditorPlaceholder = Brush("#858585");
    /// <summary>
    /// Built directly rather than through Brush, because Brush always produces alpha 255 and this
    /// border needs alpha 0.
    /// </summary>
    static readonly SolidColorBrush TransparentBorder = new(Windows.UI.Color.FromArgb(0, 0, 0, 0));

    /// <summary>
    /// Extension method returning the same control so it can be chained. Both TextControl* and
    /// ComboBox* keys are written whatever the control type; keys the control's template never
    /// looks up simply sit unused in its Resources.
    /// </summary>
    public static T ApplyLight<T>(this T box) where T : Control
    {
        SetBrush(box, "TextControlBackground", BgLight);
        SetBrush(box, "TextControlBackgroundPointerOver", BgLightHover);
        SetBrush(box, "TextControlBackgroundFocused", BgLight);
        SetBrush(box, "TextControlBackgroundDisabled", BgLightDisabled);
        SetBrush(box, "TextControlBorderBrush", BorderLight);
        SetBrush(box, "TextControlBorderBrushPointerOver", BorderLightHover);
        SetBrush(box, "TextControlBorderBrushFocused", BorderLightFocus);
        // The disabled border reuses the disabled background colour, so a disabled field shows no
        // visible outline.
        SetBrush(box, "TextControlBorderBrushDisabled", BgLightDisabled);
        SetBrush(box, "TextControlForeground", FgLight);
        SetBrush(box, "TextControlForegroundPointerOver", FgLight);
        SetBrush(box, "TextControlForegroundFocused", FgLight);
        SetBrush(box, "TextControlForegroundDisabled", FgLightMuted);
        SetBrush(box, "TextControlPlaceholderForeground", FgLightPlaceholder);
        SetBrush(box, "TextControlPlaceholderForegroundPointerOver", FgLightPlaceholder);
        SetBrush(box, "TextControlPlaceholderForegroundFocused", FgLightPlaceholderFocus);
        SetBrush(box, "TextControlPlaceholderForegroundDisabled", FgLightMuted);
        SetBrush(box, "ComboBoxBackground", BgLight);
        SetBrush(box, "ComboBoxBackgroundPointerOver", BgLightHover);
        SetBrush(box, "ComboBoxBackgroundPressed", BgLightHover);
        SetBrush(box, "ComboBoxBackgroundDisabled", BgLightDisabled);
        SetBrush(box, "ComboBoxBackgroundFocused", BgLight);
        SetBrush(box, "ComboBoxBorderBrush", BorderLight);
        SetBrush(box, "ComboBoxBorderBrushPointerOver", BorderLightHover);
        SetBrush(box, "ComboBoxBorderBrushFocused", BorderLightFocus);
        SetBrush(box, "ComboBoxForeground", FgLight);
        SetBrush(box, "ComboBoxForegroundFocused", FgLight);
        SetBrush(box, "ComboBoxForegroundDisabled", FgLightMuted);
        SetBrush(box, "ComboBoxPlaceHolderForeground", FgLightPlaceholder);
        SetBrush(box, "ComboBoxPlaceHolderForegroundFocused", FgLightPlaceholderFocus);
        // Key blocking is attached only on the light path; ApplyDark leaves arrow keys untouched.
        if (box is ComboBox combo)
            BlockClosedDropdownArrowKeys(combo);
        else if (box is NumberBox number)
            BlockNumberBoxArrowKeys(number);
        return box;
    }

    /// <summary>
    /// Up / Down (keyboard and gamepad D-pad) are swallowed while the option list is closed.
    /// Opening the list (click or Enter) still allows selecting options.
    /// </summary>
    public static void BlockClosedDropdownArrowKeys(ComboBox box)
    {
        // Removing before adding keeps a single subscription, so calling ApplyLight repeatedly on
        // the same ComboBox does not stack handlers.
        box.PreviewKeyDown -= OnClosedDropdownPreviewKeyDown;
        box.PreviewKeyDown += OnClosedDropdownPreviewKeyDown;
    }

    /// <summary>Blocks up/down (keyboard and gamepad D-pad) from stepping a NumberBox value.</summary>
    public static void BlockNumberBoxArrowKeys(NumberBox box)
    {
        // Same remove-then-add pattern as the ComboBox version, for the same reason.
        box.PreviewKeyDown -= OnNumberBoxPreviewKeyDown;
        box.PreviewKeyDown += OnNumberBoxPreviewKeyDown;
    }

    static void OnClosedDropdownPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // With the list open the keys pass through, so arrow navigation inside the open list keeps
        // working.
        if (sender is not ComboBox combo || combo.IsDropDownOpen)
            return;

        // Marking the key handled in the preview phase stops it before the ComboBox's own key
        // handling, so the selection does not change while the list is closed.
        if (IsClosedDropdownNavigationKey(e.Key))
            e.Handled = true;
    }

    /// <summary>
    /// Unlike the ComboBox handler there is no open-state check, so Up, Down and the D-pad
    /// equivalents never step the value.
    /// </summary>
    static void OnNumberBoxPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (IsClosedDropdownNavigationKey(e.Key))
            e.Handled = true;
    }

    static bool IsClosedDropdownNavigationKey(Windows.System.VirtualKey key)
        => key is Windows.System.VirtualKey.Up
               or Windows.System.VirtualKey.Down
               or Windows.System.VirtualKey.GamepadDPadUp
               or Windows.System.VirtualKey.GamepadDPadDown;

    /// <summary>Apply light chrome to every TextBox / ComboBox / PasswordBox / NumberBox under a tree (e.g. ContentDialog).</summary>
    public static void ApplyLightTree(Microsoft.UI.Xaml.DependencyObject? root)
    {
        // Null ends this branch of the recursion.
        if (root is null) return;
        // A matched control's children are still visited, so text controls nested inside its
        // template are styled as well.
        if (root is TextBox or ComboBox or PasswordBox or NumberBox)
            ApplyLight((Control)root);

        // Only elements already in the visual tree are counted; content that is not yet loaded or
        // templated reports no children and is skipped.
        var n = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
            ApplyLightTree(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i));
    }

    /// <summary>
    /// Plain static method rather than an extension, and it sets no disabled border or disabled
    /// text foreground for TextControl keys.
    /// </summary>
    public static T ApplyDark<T>(T box) where T : Control
    {
        SetBrush(box, "TextControlBackground", BgDark);
        SetBrush(box, "TextControlBackgroundPointerOver", BgDarkHover);
        SetBrush(box, "TextControlBackgroundFocused", BgDark);
        SetBrush(box, "TextControlBackgroundDisabled", BgDarkDisabled);
        SetBrush(box, "TextControlBorderBrush", BorderDark);
        SetBrush(box, "TextControlBorderBrushPointerOver", BorderDarkHover);
        SetBrush(box, "TextControlBorderBrushFocused", BorderDarkFocus);
        SetBrush(box, "TextControlForeground", FgDark);
        SetBrush(box, "TextControlForegroundPointerOver", FgDark);
        SetBrush(box, "TextControlForegroundFocused", FgDark);
        SetBrush(box, "TextControlPlaceholderForeground", FgDarkPlaceholder);
        SetBrush(box, "TextControlPlaceholderForegroundPointerOver", FgDarkPlaceholder);
        SetBrush(box, "TextControlPlaceholderForegroundFocused", FgDarkPlaceholder);
        SetBrush(box, "ComboBoxBackground", BgDark);
        SetBrush(box, "ComboBoxBackgroundPointerOver", BgDarkHover);
        SetBrush(box, "ComboBoxBackgroundPressed", BgDarkHover);
        SetBrush(box, "ComboBoxBackgroundDisabled", BgDarkDisabled);
        SetBrush(box, "ComboBoxBackgroundFocused", BgDark);
        SetBrush(box, "ComboBoxBorderBrush", BorderDark);
        SetBrush(box, "ComboBoxBorderBrushPointerOver", BorderDarkHover);
        SetBrush(box, "ComboBoxBorderBrushFocused", BorderDarkFocus);
        SetBrush(box, "ComboBoxForeground", FgDark);
        SetBrush(box, "ComboBoxForegroundFocused", FgDark);
        // The disabled ComboBox text reuses the placeholder grey.
        SetBrush(box, "ComboBoxForegroundDisabled", FgDarkPlaceholder);
        SetBrush(box, "ComboBoxPlaceHolderForeground", FgDarkPlaceholder);
        SetBrush(box, "ComboBoxPlaceHolderForegroundFocused", FgDarkPlaceholder);
        return box;
    }

    /// <summary>Borderless code editor — keeps edit caret and hides focus outline.</summary>
    public static TextBox ApplyIdeEditor(TextBox box)
    {
        // All four background states share one colour, so hover and focus cause no visible change.
        SetBrush(box, "TextControlBackground", IdeEditorBg);
        SetBrush(box, "TextControlBackgroundPointerOver", IdeEditorBg);
        SetBrush(box, "TextControlBackgroundFocused", IdeEditorBg);
        SetBrush(box, "TextControlBackgroundDisabled", IdeEditorBg);
        SetBrush(box, "TextControlBorderBrush", TransparentBorder);
        SetBrush(box, "TextControlBorderBrushPointerOver", TransparentBorder);
        SetBrush(box, "TextControlBorderBrushFocused", TransparentBorder);
        SetBrush(box, "TextControlForeground", IdeEditorFg);
        SetBrush(box, "TextControlForegroundPointerOver", IdeEditorFg);
        SetBrush(box, "TextControlForegroundFocused", IdeEditorFg);
        SetBrush(box, "TextControlPlaceholderForeground", IdeEditorPlaceholder);
        SetBrush(box, "TextControlPlaceholderForegroundPointerOver", IdeEditorPlaceholder);
        SetBrush(box, "TextControlPlaceholderForegroundFocused", IdeEditorPlaceholder);
        // Thickness is zeroed both through the theme resource keys and through the control's own
        // BorderThickness property below.
        box.Resources["TextControlBorderThemeThickness"] = new Microsoft.UI.Xaml.Thickness(0);
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Microsoft.UI.Xaml.Thickness(0);
        // Background and Foreground are also set directly on the control, in addition to the
        // resource entries.
        box.Background = IdeEditorBg;
        box.Foreground = IdeEditorFg;
        box.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
        return box;
    }

    static void SetBrush(Microsoft.UI.Xaml.FrameworkElement box, string key, Microsoft.UI.Xaml.Media.Brush brush)
    {
        // The indexer setter replaces an existing entry with the same key or adds a new one, so
        // reapplying a palette overwrites the earlier brushes.
        box.Resources[key] = brush;
    }

    static SolidColorBrush Brush(string hex)
    {
        // Expects six hex digits after an optional leading '#', and alpha is fixed at 255. For
        // example, "#007AFF" becomes "007AFF", giving r = 0x00 = 0, g = 0x7A = 122 and b = 0xFF =
        // 255. A string shorter than six digits makes Substring throw while the static fields are
        // initialised.
        var h = hex.TrimStart('#');
        var r = Convert.ToByte(h.Substring(0, 2), 16);
        var g = Convert.ToByte(h.Substring(2, 2), 16);
        var b = Convert.ToByte(h.Substring(4, 2), 16);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));
    }
}
