/*
 * Shows a dialog that lists the file names of a saved PDF and Excel export, then opens whichever
 * file the user picks with the shell's default handler.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BellaLio.App.Helpers;

public static class TeachersExportUi
{
    public static async Task ShowSavedAsync(XamlRoot xamlRoot, string pdfPath, string excelPath)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "Files saved to Documents\\BellaLio\\Teachers:",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = "PDF: " + Path.GetFileName(pdfPath),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Excel: " + Path.GetFileName(excelPath),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        });

        var dlg = new ContentDialog
        {
            Title = "PDF & Excel saved",
            Content = panel,
            PrimaryButtonText = "Open PDF",
            SecondaryButtonText = "Open Excel",
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };

        // Primary opens the PDF and Secondary opens the Excel file; closing with OK, or any other
        // result, opens nothing.
        var result = await ContentDialogGate.ShowAsync(dlg);
        if (result == ContentDialogResult.Primary)
            OpenPath(pdfPath);
        else if (result == ContentDialogResult.Secondary)
            OpenPath(excelPath);
    }

    public static void OpenPath(string path)
    {
        // Any launch failure is swallowed, so the dialog flow ends normally and the saved files
        // stay on disk.
        try
        {
            // UseShellExecute has the OS open the file with the application registered for its
            // extension instead of running the path as a program.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch
        {
            /* viewer failed; user still has saved files */
        }
    }
}
