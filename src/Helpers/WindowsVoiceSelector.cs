using Windows.Media.SpeechSynthesis;

namespace BellaLio.App.Helpers;

/// <summary>
/// Finds an installed Windows voice for a language. Where the system has no speech synthesizer
/// the voice list is empty, so every query answers "no voice".
/// </summary>
public static class WindowsVoiceSelector
{
    private static IReadOnlyList<VoiceInformation> InstalledVoices()
    {
        try
        {
            return SpeechSynthesizer.AllVoices ?? Array.Empty<VoiceInformation>();
        }
        catch (Exception ex)
        {
            DebugLog.Info("Windows voices unavailable: " + ex.Message);
            return Array.Empty<VoiceInformation>();
        }
    }

    public static bool HasAnyVoice() => InstalledVoices().Count > 0;

    public static bool HasVoiceForLanguage(string languageTag) => FindVoice(languageTag) != null;

    /// <summary>
    /// The tag to ask Windows for: the installed voice's own tag when one matches the language
    /// (exact tag first, then same primary language), else the tag as given. "auto" and blank
    /// become "en-US".
    /// </summary>
    public static string ResolveVoiceLanguageTag(string languageTag)
    {
        var tag = SpeechLanguages.ResolveSttTag(languageTag);
        return FindVoice(tag)?.Language ?? tag;
    }

    /// <summary>Sets the synthesizer's voice for the language; appliedTag is that voice's language.</summary>
    public static bool TryApplyTo(SpeechSynthesizer synth, string languageTag, out string appliedTag)
    {
        appliedTag = "";
        var voice = FindVoice(languageTag);
        if (voice == null)
            return false;
        try
        {
            synth.Voice = voice;
        }
        catch (Exception ex)
        {
            DebugLog.Info("Windows voice not applied: " + ex.Message);
            return false;
        }

        appliedTag = voice.Language;
        return true;
    }

    private static VoiceInformation? FindVoice(string? languageTag)
    {
        var tag = string.IsNullOrWhiteSpace(languageTag) ? SpeechLanguages.DefaultTag : languageTag.Trim();
        var voices = InstalledVoices();
        var exact = voices.FirstOrDefault(v => string.Equals(v.Language, tag, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
            return exact;
        var primary = tag.Split('-')[0];
        return voices.FirstOrDefault(v =>
            (v.Language ?? "").Split('-')[0].Equals(primary, StringComparison.OrdinalIgnoreCase));
    }
}
