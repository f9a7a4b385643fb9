namespace BellaLio.App.Helpers;

/// <summary>In-memory session for Career Launch (resume form, interview prefs).</summary>
public static class CareerLaunchSessionStore
{
    /// <summary>
    /// Static, so values last only for the app process and are shared by every page.
    /// </summary>
    public static Dictionary<string, string> Data { get; set; } = new();

    /// <summary>
    /// Defaults must stay among the names listed in CareerLaunchPresets.
    /// </summary>
    public static string InterviewType { get; set; } = "Mixed";

    public static string PdfTemplate { get; set; } = "Classic";

    /// <summary>Last uploaded resume file.</summary>
    public static string? UploadedResumePath { get; set; }
}
