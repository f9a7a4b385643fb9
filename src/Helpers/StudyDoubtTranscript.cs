/*
 * Filters a doubt thread before formatting it. Blank messages, the assistant's prompt inviting
 * doubts, and a trailing user message identical to the question being sent are all left out. Each
 * remaining message is capped at 320 characters.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>
/// Builds a readable Q&amp;A keyword payload for <c>/doubt</c> — prior exchanges plus the new question.
/// Format: <c>U: ...</c> / <c>A: ...</c> lines, ending with <c>U: /doubt question</c>.
/// </summary>
public static class StudyDoubtTranscript
{
    private const int MaxSpeakCharsPerMessage = 320;

    /// <summary>
    /// A blank question becomes a generic clarification request. When no usable history remains,
    /// the result is a single "/doubt" line with no U: prefix.
    /// </summary>
    public static string BuildKeyword(IReadOnlyList<StudyDoubtMessage> thread, string currentQuestion)
    {
        var q = currentQuestion.Trim();
        if (q.Length == 0)
        {
            q = "Clarify this learning point.";
        }

        var prior = CollectPriorSpeakExchanges(thread, q);
        if (prior.Count == 0)
        {
            return "/doubt " + q;
        }

        var sb = new System.Text.StringBuilder();
        foreach (var (isUser, text) in prior)
        {
            var line = TrimForKeyword(text);
            if (line.Length == 0)
            {
                continue;
            }

            sb.AppendLine(isUser ? $"U: {line}" : $"A: {line}");
        }

        sb.Append($"U: /doubt {q}");
        return sb.ToString().Trim();
    }

    static List<(bool IsUser, string Text)> CollectPriorSpeakExchanges(
        IReadOnlyList<StudyDoubtMessage> thread,
        string currentQuestion)
    {
        var list = new List<(bool IsUser, string Text)>();
        if (thread.Count == 0)
        {
            return list;
        }

        // If the thread already ends with this same question from the user, that message is
        // skipped, so the question appears only once, in the final line.
        var end = thread.Count - 1;
        if (end >= 0 && thread[end].IsUser && string.Equals(thread[end].Text.Trim(), currentQuestion, StringComparison.Ordinal))
        {
            end--;
        }

        for (var i = 0; i <= end; i++)
        {
            var m = thread[i];
            if (!m.IsUser && IsTypingPlaceholder(m.Text))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(m.Text))
            {
                continue;
            }

            list.Add((m.IsUser, m.Text.Trim()));
        }

        return list;
    }

    /// <summary>
    /// Assistant messages containing "any doubt", in any casing, are treated as the prompt that
    /// invites questions and are dropped.
    /// </summary>
    static bool IsTypingPlaceholder(string text)
    {
        var t = text.Trim();
        return t.Contains("any doubt", StringComparison.OrdinalIgnoreCase)
               || t.Contains("Do you have any doubt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Text over 320 characters keeps its first 319, trims trailing whitespace and adds an
    /// ellipsis. A 500-character message therefore becomes at most 320 characters.
    /// </summary>
    static string TrimForKeyword(string text)
    {
        var s = text.Trim();
        if (s.Length <= MaxSpeakCharsPerMessage)
        {
            return s;
        }

        return s[..(MaxSpeakCharsPerMessage - 1)].TrimEnd() + "…";
    }
}
