using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>Avoids off-topic routing and edge errors when topic is a placeholder/random string.</summary>
public static class TopicInputValidator
{
    /// <summary>
    /// Anchored at both ends, so only a topic that is one of these runs is rejected; a topic that
    /// merely begins with one, such as "Testing techniques", passes.
    /// </summary>
    private static readonly Regex PlaceholderPattern = new(
        @"^(?:asdf+|qwer+|zxcv+|hjkl+|1234+|abcd+|xyz+|test+|aaa+|bbb+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public const string FriendlyError =
        "Please enter a valid study subject or topic name such as 'Data Science', 'World History', or 'Algebra'.";

    public static bool IsValid(string? topic, out string? error)
    {
        error = null;
        var t = (topic ?? "").Trim();
        // Shorter than three characters after trimming is always rejected, including null and
        // empty input.
        if (t.Length < 3)
        {
            error = FriendlyError;
            return false;
        }

        // Needs at least three letters, so "A1!" or "123" fail here before the later checks.
        if (t.Count(char.IsLetter) < 3)
        {
            error = FriendlyError;
            return false;
        }

        if (t.Equals("null", StringComparison.OrdinalIgnoreCase)
            || t.Equals("undefined", StringComparison.OrdinalIgnoreCase)
            || PlaceholderPattern.IsMatch(t)
            || t.All(c => !char.IsLetter(c)))
        {
            error = FriendlyError;
            return false;
        }

        return true;
    }
}
