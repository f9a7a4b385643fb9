/*
 * Builds a three-column header entirely in code: a back button on the left, a centred
 * logo-and-title row, and an empty 40 px box on the right that balances the button. A back click
 * runs BackAction when one is set. Otherwise it asks the main window to go home or go back,
 * depending on GoHomeOnBack. The Title setter, Apply and the Loaded handler all go through
 * ApplyTitle, which shows the product name for a blank title.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BellaLio.App.Helpers;

namespace BellaLio.App.Controls;

public sealed partial class AppBrandHeader : UserControl
{
    /// <summary>
    /// Never null, because the setter turns null into an empty string; this is what lets ApplyTitle
    /// call Trim safely.
    /// </summary>
    private string _title = "";
    private readonly TextBlock _titleBlock;
    private readonly StackPanel _brandRow;

    public string Title
    {
        get => _title;
        set
        {
            _title = value ?? "";
            ApplyTitle();
        }
    }

    public bool GoHomeOnBack { get; set; }

    /// <summary>
    /// Caps the width of the logo and title row; the title gets what the 32 px logo and 8 px gap
    /// leave, and a longer title ends in an ellipsis.
    /// </summary>
    public double BrandMaxWidth
    {
        get => _brandRow.MaxWidth;
        set
        {
            _brandRow.MaxWidth = value;
            // Subtracting 40 removes the logo's 32 px plus the row's 8 px spacing. For example, a
            // 300 px cap leaves 260 px for the title, and any cap under 40 clamps to 0.
            _titleBlock.MaxWidth = Math.Max(0, value - 40);
        }
    }

    public Action? BackAction { get; set; }

    /// <summary>
    /// A null backAction leaves any earlier BackAction in place rather than clearing it, so a
    /// callback survives later Apply calls that omit it.
    /// </summary>
    public void Apply(string title, bool goHomeOnBack = false, Action? backAction = null)
    {
        GoHomeOnBack = goHomeOnBack;
        if (backAction != null)
            BackAction = backAction;
        Title = title;
    }

    public AppBrandHeader()
    {
        InitializeComponent();

        var logoColor = Windows.UI.Color.FromArgb(255, 15, 23, 42);
        var borderColor = Windows.UI.Color.FromArgb(255, 209, 213, 219);

        // Auto, star, Auto: the two outer cells hold same-sized 40 px elements, so the star column
        // sits centred across the whole header.
        var root = new Grid { MinHeight = 52 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var backButton = new Button
        {
            Width = 40,
            Height = 40,
            MinWidth = 40,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = new SolidColorBrush(borderColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(backButton, "Go back");
        backButton.Content = new FontIcon
        {
            Glyph = "\uE72B",
            FontFamily = AppIconFont.Family,
            FontSize = 16,
            Foreground = new SolidColorBrush(logoColor),
        };
        backButton.Click += OnBackClick;
        // Raises the back button's z-order above its siblings in the grid.
        Canvas.SetZIndex(backButton, 2);
        Grid.SetColumn(backButton, 0);

        _titleBlock = new TextBlock
        {
            Text = "BellaLio",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(logoColor),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        };

        var logo = new Microsoft.UI.Xaml.Controls.Image
        {
            Width = 32,
            Height = 32,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The null check means the bitmap is created only on the first load, not on every later
        // Loaded. ApplyTitle runs again so the text matches the current Title.
        Loaded += (_, _) =>
        {
            if (logo.Source == null)
            {
                logo.Source = new BitmapImage(
                    new Uri("ms-appx:///Assets/Images/ic_obdefen_logo.png"));
            }

            ApplyTitle();
        };

        // The field and the local refer to the same panel. It ignores hit testing, so it never
        // takes pointer input.
        var titleRow = _brandRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
            IsHitTestVisible = false,
        };
        titleRow.Children.Add(logo);
        titleRow.Children.Add(_titleBlock);
        Grid.SetColumn(titleRow, 1);

        // Matches the back button's 40x40 footprint so the two Auto columns come out equal in
        // width.
        var spacer = new Border { Width = 40, Height = 40, IsHitTestVisible = false };
        Grid.SetColumn(spacer, 2);

        root.Children.Add(backButton);
        root.Children.Add(titleRow);
        root.Children.Add(spacer);
        Content = root;
    }

    private void ApplyTitle()
    {
        var display = _title.Trim();
        // A blank or whitespace-only title shows "BellaLio".
        _titleBlock.Text = string.IsNullOrEmpty(display) ? "BellaLio" : display;
    }

    /// <summary>
    /// BackAction wins when set. Otherwise the click navigates through the main window, and it does
    /// nothing if the main window is not a MainWindow.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (BackAction != null)
        {
            BackAction();
            return;
        }

        if (App.MainWindowInstance is not MainWindow window)
            return;

        if (GoHomeOnBack)
            window.GoHome();
        else
            window.GoBack();
    }
}
