namespace BellaLio.App.Helpers;

/// <summary>
/// Text-to-speech could not produce audio. The message is meant for the user as it is (for
/// example "No internet connection…"), so callers show it without rewording.
/// </summary>
public sealed class SpeechTtsException : Exception
{
    public SpeechTtsException(string message)
        : base(message)
    {
    }
}
