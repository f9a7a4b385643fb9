/*
 * Binding converter that ignores its input and always returns the shared chat-bubble maximum
 * width. It works one way only, and ConvertBack throws.
 */
using Microsoft.UI.Xaml.Data;
using BellaLio.App.Helpers;

namespace BellaLio.App.Converters;

public sealed class BubbleMaxWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        ChatLayoutMetrics.BubbleMaxWidth;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
