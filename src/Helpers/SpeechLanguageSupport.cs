/*
 * Checks a language tag against the Windows speech recognizer's installed topic languages. When
 * the tag is missing, it throws SpeechSetupRequiredException carrying a user-facing message, the
 * language-settings URI and install steps. Display names come from SpeechLanguages, with the auto
 * tag shown as "Auto detect" instead of its picker label.
 */
using System;
using System.Linq;
using Windows.Media.SpeechRecognition;

namespace BellaLio.App.Helpers;

public static class SpeechLanguageSupport
{
    public const string LanguageSettingsUri = "ms-settings:regionlanguage";
    public const string SpeechPrivacyUri = "ms-settings:privacy-speech";
    public const string MicrophonePrivacyUri = "ms-settings:privacy-microphone";

    public static bool IsTopicLanguageSupported(string languageTag)
    {
        if (string.IsNullOrWhiteSpace(languageTag))
            return false;

        string tag = languageTag.Trim();
        // Comparison is case-insensitive on the trimmed tag, so " en-us " matches an installed
        // "en-US"; blank input returns false before the recognizer is queried.
        return SpeechRecognizer.SupportedTopicLanguages
            .Any(lang => string.Equals(lang.LanguageTag, tag, StringComparison.OrdinalIgnoreCase));
    }

    public static string DisplayName(string languageTag)
    {
        if (SpeechLanguages.IsAuto(languageTag))
            return "Auto detect";

        return SpeechLanguages.PickerLabel(languageTag);
    }

    public static void EnsureTopicLanguageSupported(string languageTag)
    {
        if (IsTopicLanguageSupported(languageTag))
            return;

        string name = DisplayName(languageTag);
        throw new SpeechSetupRequiredException(
            $"{name} speech recognition isn't installed on this PC.",
            LanguageSettingsUri,
            "Install speech recognition for your language:\n\n" +
            "Settings → Time & language → Language & region → your language → Options → download Speech and Enhanced speech recognition.\n\n" +
            "Restart BellaLio after installing.");
    }
}
