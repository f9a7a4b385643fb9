/*
 * Holds three fixed help texts that walk the user through Windows microphone, speech and language
 * settings, each ending by telling them to restart the app.
 */
namespace BellaLio.App.Helpers;

public static class SpeechSetupHelp
{
    /// <summary>
    /// Laid out with \n breaks and bullet characters, so whatever shows it must keep newlines.
    /// </summary>
    public const string MicrophoneBody = "BellaLio is a desktop app — it may not appear in the app list. Turn these ON in Windows Settings:\n\nPrivacy & security → Microphone:\n• Microphone access\n• Let apps access your microphone\n• Let desktop apps access your microphone\n\nPrivacy & security → Speech:\n• Online speech recognition\n\nRestart BellaLio, tap the mic again, and choose Allow if Windows asks.";

    public const string SpeechBody = "Turn on Settings → Privacy → Speech → Online speech recognition.\n\nThen restart BellaLio and try the mic again.";

    /// <summary>
    /// Aimed at a missing speech language pack rather than a permission.
    /// </summary>
    public const string LanguageBody = "Install speech recognition for your language:\n\nSettings → Time & language → Language & region → your language → Options → download Speech and Enhanced speech recognition.\n\nRestart BellaLio after installing.";
}
