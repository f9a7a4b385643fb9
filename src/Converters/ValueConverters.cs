/*
 * Supplies four one-way XAML binding converters: hex color text to a solid brush, bool to
 * visibility, and a chat role string to either a horizontal alignment or a bubble brush looked up
 * in application resources. Each ConvertBack throws NotSupportedException, so bindings that use
 * these converters must stay one-way.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System;
using Windows.UI;
using BellaLio.App.Helpers;

namespace BellaLio.App.Converters;

/// <summary>Converts "#RRGGBB" hex strings to a WinUI SolidColorBrush.</summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Null, non-string or blank input returns a light gray brush instead of throwing.
        if (value is not string hex || string.IsNullOrWhiteSpace(hex))
            return new SolidColorBrush(Microsoft.UI.Colors.LightGray);

        // TrimStart removes every leading '#', so "##FF8800" is also accepted; anything that is
        // not exactly six characters after trimming falls back to light gray.
        hex = hex.TrimStart('#');
        if (hex.Length != 6)
            return new SolidColorBrush(Microsoft.UI.Colors.LightGray);

        // Each two-character pair is parsed as base 16, e.g. "FF8800" gives r=255, g=136, b=0 with
        // alpha fixed at 255; a non-hex character makes Convert.ToByte throw FormatException.
        var r = System.Convert.ToByte(hex.Substring(0, 2), 16);
        var g = System.Convert.ToByte(hex.Substring(2, 2), 16);
        var b = System.Convert.ToByte(hex.Substring(4, 2), 16);
        return new SolidColorBrush(Color.FromArgb(255, r, g, b));
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>Converts bool → Visibility.Visible / Collapsed for XAML.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives Visible; false, null or any non-bool value collapses the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>Converts role string ("user"/"assistant") to HorizontalAlignment.</summary>
public sealed class RoleToAlignmentConverter : IValueConverter
{
    /// <summary>
    /// The comparison is exact and case-sensitive: only "user" aligns right, while "User", null or
    /// any other role aligns left.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is string role && role == "user"
            ? HorizontalAlignment.Right
            : HorizontalAlignment.Left;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>Converts role string ("user"/"assistant") to Brush for chat bubbles.</summary>
public sealed class RoleToBubbleBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is string role && role == "user")
        {
            // BrushKey chooses between the two resource key names, and the application resource
            // dictionary supplies the brush; any value other than "user" takes the assistant path
            // below.
            var key = ChatChromeTheme.BrushKey("UserBubbleGradientBrush", "TalkUserBubbleGradientBrush");
            return Microsoft.UI.Xaml.Application.Current.Resources[key];
        }
        var assistantKey = ChatChromeTheme.BrushKey("AssistantBubbleFillBrush", "TalkAssistantBubbleFillBrush");
        return Microsoft.UI.Xaml.Application.Current.Resources[assistantKey];
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
