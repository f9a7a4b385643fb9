/*
 * Five model filter choices; None is last, so it equals 4, not 0.
 */
namespace BellaLio.App.Models;

public enum ModelFilterKind
{
    All,
    VisionOnly,
    TrioTalkVisionAssist,
    TalkWithAiOnly,
    None
}
