/*
 * Checks whether text looks like it is in a named language by comparing primary language subtags
 * of the selected tag and the tag inferred from the text.
 */
namespace BellaLio.App.Helpers;

/// <summary>
/// Checks whether text appears to be written in the selected language.
/// </summary>
internal static class TextLanguageAlignment
{
    public static bool MatchesSelectedLanguage(string text, string languageName)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var selectedTag = SpeechLanguages.TagForName(languageName);
        // English selections accept any non-blank text without inference.
        if (selectedTag.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            return true;

        var inferred = SpeechTextLanguage.InferFromText(text);
        // Text whose language can't be inferred counts as a mismatch.
        if (string.IsNullOrWhiteSpace(inferred))
            return false;

        // Region parts are ignored, so "mr-IN" and "mr" compare equal.
        var selectedLang = selectedTag.Split('-')[0];
        var inferredLang = inferred.Split('-')[0];
        if (string.Equals(selectedLang, inferredLang, StringComparison.OrdinalIgnoreCase))
            return true;

        // Hindi/Marathi share Devanagari — treat as compatible
        if ((selectedLang == "hi" || selectedLang == "mr")
            && (inferredLang == "hi" || inferredLang == "mr"))
            return true;

        return false;
    }
}
