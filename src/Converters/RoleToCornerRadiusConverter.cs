/*
 * Gives message bubbles 16 px corners with a single 4 px corner. The role "user" gets the small
 * corner at bottom-right, and every other value, including null, gets it at bottom-left. The
 * converter is one-way only.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace BellaLio.App.Converters;

public sealed class RoleToCornerRadiusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is string role && role == "user")
        {
            return new CornerRadius(16, 16, 4, 16);
        }

        return new CornerRadius(16, 16, 16, 4);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
