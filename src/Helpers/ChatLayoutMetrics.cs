namespace BellaLio.App.Helpers;

/// <summary>Max bubble width for Chat tab.</summary>
public static class ChatLayoutMetrics
{
    /// <summary>
    /// Settable at runtime, so the value here is only the starting width.
    /// </summary>
    public static double BubbleMaxWidth { get; set; } = 880;
}
