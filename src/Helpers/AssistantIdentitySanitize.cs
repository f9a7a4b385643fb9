/*
 * Rewrites assistant reply text so that self-identification as ChatGPT, an OpenAI model, Gemini,
 * Claude, Bard or Copilot becomes a fixed BellaLio introduction. Four compiled, case-insensitive
 * patterns are applied in sequence, each to the previous pattern's output.
 */
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Defence in depth: never show OpenAI/Gemini/etc. identity in BellaLio chat, even if the model ignores prompts.
/// </summary>
public static class AssistantIdentitySanitize
{
    private const string BellaLioIntro = "I am BellaLio, the AI assistant in this app.";

    private static readonly Regex ExplicitChatGptClaim = new(
        @"\b(?:Answer:\s*)?(?:Yes,?\s+)?I(?:'m| am)\s+ChatGPT\b[^.!?\n]*\.?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex OpenAiDeveloperClaim = new(
        @"\bI(?:'m| am)\s+(?:an?\s+)?(?:AI\s+)?(?:large\s+)?(?:language\s+)?model\s+developed\s+by\s+OpenAI\b[^.!?\n]*\.?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex AsChatGpt = new(
        @"\bAs\s+ChatGPT\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex OtherVendorClaim = new(
        @"\bI(?:'m| am)\s+(?:Google'?s\s+)?(?:Gemini|Claude|Bard|Copilot)\b[^.!?\n]*\.?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Rewrite(string? text)
    {
        // Null or whitespace input is returned as is, so null stays null.
        if (string.IsNullOrWhiteSpace(text)) return text!;
        var t = ExplicitChatGptClaim.Replace(text, BellaLioIntro);
        t = OpenAiDeveloperClaim.Replace(t, BellaLioIntro);
        // Only this phrase is swapped in place, and the rest of the sentence is kept.
        t = AsChatGpt.Replace(t, "As BellaLio");
        t = OtherVendorClaim.Replace(t, BellaLioIntro);
        return t;
    }
}
