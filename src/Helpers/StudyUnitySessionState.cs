namespace BellaLio.App.Helpers;

/// <summary>
/// Hand-over between study avatar pages: when set, the page being left keeps the avatar player
/// running and the page coming in reuses it instead of starting it again.
/// </summary>
public static class StudyUnitySessionState
{
    private static volatile bool skipUnityShutdown;

    /// <summary>True while a study page hands the running player on to the next study page.</summary>
    public static bool SkipUnityShutdown
    {
        get => skipUnityShutdown;
        set => skipUnityShutdown = value;
    }

    /// <summary>Ends any hand-over, so the next page leave shuts the session down as usual.</summary>
    public static void Clear() => skipUnityShutdown = false;
}
