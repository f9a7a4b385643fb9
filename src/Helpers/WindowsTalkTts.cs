namespace BellaLio.App.Helpers;

/// <summary>Speaking-rate rules for study lessons read by the Windows voices.</summary>
public static class WindowsTalkTts
{
    /// <summary>
    /// SSML prosody rate for a study lesson in this language: the user's saved speech rate, with
    /// the lesson baselines that <see cref="EdgeTtsVoices.ResolveRatePercent"/> applies, so Windows
    /// and Edge voices read a lesson at the same pace.
    /// </summary>
    public static string StudySsmlProsodyRateFor(string? languageTag) =>
        SpeechPreferences.FormatProsodyRate(EdgeTtsVoices.ResolveRatePercent(studyLesson: true, languageTag));
}
