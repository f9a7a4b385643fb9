namespace BellaLio.App.Models;

/// <summary>
/// One tile of the home grid. Id is the tool's module key (ToolLauncher, ToolAccess, ToolApiNames);
/// Title and Subtitle are display text only.
/// </summary>
public sealed class HomeAppItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    /// <summary>Segoe MDL2 glyph drawn in the tile's icon badge.</summary>
    public string IconGlyph { get; set; } = "";
    /// <summary>Badge colour as "#RRGGBB".</summary>
    public string ColorHex { get; set; } = "";
    /// <summary>
    /// Statically locked (not yet offered); independent of the account's tool access.
    /// </summary>
    public bool Locked { get; set; }
}

/// <summary>A test paper format offered by the test setup step.</summary>
public sealed class TestFormatItem
{
    /// <summary>Short format key sent as test_type (mcq, short, long, ...).</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>An AI mode a tool can launch with (talk with an avatar, or plain chat).</summary>
public sealed class ModelOption
{
    /// <summary>Also the model name sent to the API ("Texiq AI", ...).</summary>
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    /// <summary>Card image path relative to the app package (loaded as ms-appx:///ImagePath).</summary>
    public string ImagePath { get; set; } = "";
    /// <summary>Unity talk mode for the avatar player; null means plain chat.</summary>
    public string? UnityMode { get; set; }
}
