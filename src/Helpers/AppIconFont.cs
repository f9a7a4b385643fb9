using Microsoft.UI.Xaml.Media;

namespace BellaLio.App.Helpers;

/// <summary>“Segoe MDL2 Assets” is pre-installed on Windows — used to render
/// the icon glyphs in the app grids.</summary>
public static class AppIconFont
{
    /// <summary>Font family name for Segoe MDL2 Assets (Windows 10+, ships with the OS).</summary>
    public const string Mdl2Name = "Segoe MDL2 Assets";

    /// <summary>
    /// Created on first access from the UI thread and reused, so every glyph shares one FontFamily.
    /// </summary>
    private static FontFamily? _family;

    public static FontFamily Family => _family ??= new FontFamily(Mdl2Name);
    public static string FamilyName => Mdl2Name;
}
