/*
 * Chooses where a Unity session starts; each factory sets exactly one source.
 */
namespace BellaLio.App.Models;

/// <summary>Where Unity should start: Free Talk, Study Master lesson, or another tool.</summary>
public sealed class UnityTalkNavigation
{
    public string? FreeTalkMode { get; init; }
    public StudyLessonNav? StudyNav { get; init; }
    public ToolUnityNav? ToolNav { get; init; }

    public bool IsStudyMode => StudyNav is not null;
    public bool IsToolMode => ToolNav is not null;

    /// <summary>
    /// Study mode wins over tool mode, which wins over free talk. If the selected source has a null
    /// UnityMode, the next source is used, with "actraa" as the final fallback.
    /// </summary>
    public string UnityMode => StudyNav?.UnityMode
        ?? ToolNav?.UnityMode
        ?? FreeTalkMode
        ?? "actraa";

    /// <summary>
    /// Built from these factories, at most one of the two mode flags is true.
    /// </summary>
    public static UnityTalkNavigation Free(string mode) => new() { FreeTalkMode = mode };
    public static UnityTalkNavigation Study(StudyLessonNav nav) => new() { StudyNav = nav };
    public static UnityTalkNavigation Tool(ToolUnityNav nav) => new() { ToolNav = nav };
}
