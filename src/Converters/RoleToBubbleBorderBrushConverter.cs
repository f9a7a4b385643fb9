/*
 * Maps a message role to a bubble border brush taken from application resources. Only the exact,
 * case-sensitive string "user" gets the user key pair; anything else, including null or "User",
 * gets the assistant pair. Each pair is passed to ChatChromeTheme.BrushKey, and the key it returns
 * is looked up.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using BellaLio.App.Helpers;

namespace BellaLio.App.Converters;

public sealed class RoleToBubbleBorderBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is string role && role == "user")
        {
            return Application.Current.Resources[ChatChromeTheme.BrushKey("UserBubbleBorderBrush", "TalkUserBubbleBorderBrush")];
        }
        return Application.Current.Resources[ChatChromeTheme.BrushKey("AssistantBubbleBorderBrush", "TalkAssistantBubbleBorderBrush")];
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
