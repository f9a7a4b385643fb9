/*
 * Chooses the talk-mode hint or status text from loading, speech and layout state, checking them
 * in a fixed priority order.
 */
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class TalkInstructionHelper
{
    /// <summary>
    /// The first match wins, in this order: loading, the caller's phase status (only while no
    /// dictation, synthesis or speech is active), listening, speaking, synthesizing, then a layout
    /// hint. IsStatusStyle copies phaseBold for a phase status.
    /// </summary>
    public static (string Text, bool IsStatusStyle) Resolve(
        bool chatLoading = false,
        bool windowsLayout = true,
        string? phaseStatus = null,
        bool phaseBold = false)
    {
        if (chatLoading)
            return ("Thinking…", true);

        if (!string.IsNullOrWhiteSpace(phaseStatus) &&
            !AppServices.Speech.Dictation.IsListening &&
            !AppServices.Speech.IsSynthesizing &&
            !AppServices.Speech.IsSpeaking)
            return (phaseStatus.Trim(), phaseBold);

        if (AppServices.Speech.Dictation.IsListening)
            return ("Listening…", false);

        if (AppServices.Speech.IsSpeaking)
            return ("Click the avatar to pause or resume.\nClick the mic for a new message.", false);

        if (AppServices.Speech.IsSynthesizing)
            return ("Loading…", true);

        if (!windowsLayout)
            return ("Tap the mic to start a new conversation.\nTap the face to pause or resume.", false);

        return ("Press Right Ctrl to toggle mic.\nClick the avatar to pause or resume.", false);
    }
}
