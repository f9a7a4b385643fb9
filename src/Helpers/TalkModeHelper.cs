/*
 * Maps stored talk mode and model identifiers to the current constants.
 */
using System;

namespace BellaLio.App.Helpers;

public static class TalkModeHelper
{
    public const string TalkUnityMode = "syvarel";
    public const string TalkModelId = "Syvarel AI";
    public const string LegacyLandscapeModelId = "Talretec AI";

    /// <summary>
    /// Any non-blank mode becomes the single current mode, and null or whitespace becomes null.
    /// </summary>
    public static string? NormalizeUnityMode(string? mode) =>
        string.IsNullOrWhiteSpace(mode) ? null : TalkUnityMode;

    public static string? NormalizeTalkModel(string? modelId)
    {
        // Matches ignoring case, and every other value, null included, passes through unchanged.
        if (string.Equals(modelId, LegacyLandscapeModelId, StringComparison.OrdinalIgnoreCase))
            return TalkModelId;
        return modelId;
    }
}
