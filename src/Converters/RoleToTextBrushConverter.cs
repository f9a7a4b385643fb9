/*
 * Maps a message role to a bubble text brush from application resources. An exact "user" uses the
 * user key pair, and any other value uses the assistant pair. ChatChromeTheme.BrushKey chooses
 * between each pair's two keys. ConvertBack throws.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using BellaLio.App.Helpers;

namespace BellaLio.App.Converters;

public sealed class RoleToTextBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is string role && role == "user")
        {
            return Application.Current.Resources[ChatChromeTheme.BrushKey("UserBubbleTextBrush", "TalkUserBubbleTextBrush")];
        }
        return Application.Current.Resources[ChatChromeTheme.BrushKey("AssistantBubbleTextBrush", "TalkAssistantBubbleTextBrush")];
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
