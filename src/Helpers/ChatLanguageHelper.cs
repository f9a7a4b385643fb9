/*
 * Decides whether chat text should be treated as an Indian language by checking, in order, for
 * Devanagari characters, a Hindi/Marathi tag from the auto-detector, and a casual-phrase match;
 * text that is empty after trimming gives false.
 */
using System.Text.RegularExpressions;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class ChatLanguageHelper
{
    private static readonly Regex DevanagariRegex = new(@"[\u0900-\u097F]", RegexOptions.Compiled);

    /// <summary>Devanagari script, Hindi/English hint words, or phrase-level detect.</summary>
    public static bool LooksLikeIndianLanguage(string text)
    {
        var t = text.Trim();
        if (t.Length == 0)
        {
            return false;
        }

        if (DevanagariRegex.IsMatch(t))
        {
            return true;
        }

        if (LanguageAutoDetector.DetectHindiMarathiTag(t) is not null)
        {
            return true;
        }

        return ChatApiPromptBuilder.IsIndianCasualPhrase(t);
    }
}
