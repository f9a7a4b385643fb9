/*
 * Builds the model-picker card buttons. Labels picks the title and caption: three known model ids
 * get fixed wording, and any other model uses its own Title and Subtitle. CreateButton lays out a
 * three-column grid with the model image, the title over a wrapping caption, and an
 * accent-coloured chevron. It wraps that grid in a button styled by the application resource
 * "TalkModeCardButton" and attaches the caller's click handler.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class ToolModelCards
{
    /// <summary>
    /// The switch matches ids exactly and is case-sensitive. An id with different casing falls
    /// through to the model's own Title and Subtitle.
    /// </summary>
    public static (string Title, string Caption) Labels(ModelOption model) => model.Id switch
    {
        "Visioniix AI" => ("Talk with AI", "Landscape mode"),
        "Actraa AI" => ("Talk with AI", "Potrait mode"),
        "Texiq AI" => ("Chat with AI", "Text-based AI · Accept any type of input"),
        _ => (model.Title, model.Subtitle)
    };

    public static Button CreateButton(ModelOption model, RoutedEventHandler click, SolidColorBrush? accentBrush = null)
    {
        var (title, caption) = Labels(model);
        // Without an accent brush, a new PrimaryBlue brush is created on each call.
        var accent = accentBrush ?? new SolidColorBrush(ToolTheme.PrimaryBlue);

        var image = new Image
        {
            Source = new BitmapImage(new Uri($"ms-appx:///{model.ImagePath}")),
            Width = 72,
            Height = 72,
            Margin = new Thickness(0, 0, 12, 0)
        };

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = new SolidColorBrush(ToolTheme.PrimaryText)
        });
        textStack.Children.Add(new TextBlock
        {
            Text = caption,
            Foreground = new SolidColorBrush(ToolTheme.SecondaryText),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        });

        var chevron = new FontIcon
        {
            Glyph = "\uE76C",
            FontSize = 14,
            Foreground = accent,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };

        // The middle column is star-sized, so the text takes all remaining width and the caption
        // wraps there. This keeps the chevron pinned to the right edge.
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(image);
        Grid.SetColumn(image, 0);
        content.Children.Add(textStack);
        Grid.SetColumn(textStack, 1);
        content.Children.Add(chevron);
        Grid.SetColumn(chevron, 2);

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 6, 0, 6),
            Style = (Style)Application.Current.Resources["TalkModeCardButton"],
            Content = content
        };
        button.Click += click;
        return button;
    }
}
