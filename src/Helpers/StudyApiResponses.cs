/*
 * Decides whether a learning API reply is an error message, so callers can keep it from being
 * shown as study content.
 */
namespace BellaLio.App.Helpers;

/// <summary>Detects learning API failure texts that must not render as study content.</summary>
public static class StudyApiResponses
{
    public static bool IsFailureText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;

        var t = text.Trim().ToLowerInvariant();
        if (t.Length == 0)
            return true;

        // Trimmed, lower-cased text is matched by phrase; "please try again" counts only under 120
        // characters, so longer real content containing it passes.
        return t.Contains("could not generate") ||
               t.Contains("unable to generate") ||
               t.Contains("temporarily unavailable") ||
               t.Equals("internal_error") ||
               t.Equals("no response") ||
               t.Equals("no response.") ||
               (t.Contains("please try again") && t.Length < 120);
    }
}
