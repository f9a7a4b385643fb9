namespace BellaLio.App.Models;

/// <summary>
/// A rectangle in the embedded avatar window's client pixels, cut out of its window region so app
/// controls drawn there stay visible and clickable.
/// </summary>
public readonly record struct UnityClipRect(int X, int Y, int Width, int Height);
