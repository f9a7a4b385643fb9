/*
 * Derives debate progress from a message history: how many user arguments were sent, how many were
 * scored, their mean score, whether the five-round limit is reached, and a round caption. Every
 * method counts the list again on each call.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class DebateRoundTracker
{
    public const int MaxRounds = 5;

    /// <summary>
    /// Ignores blank user messages and those starting with 'Start ' (case-insensitive).
    /// </summary>
    public static int UserArgumentCount(IReadOnlyList<ChatMessage> messages)
        => messages.Count(m =>
            string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(m.Content)
            && !m.Content.StartsWith("Start ", StringComparison.OrdinalIgnoreCase));

    public static int ScoredRounds(IReadOnlyList<ChatMessage> messages)
        => messages.Count(m =>
            string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)
            && m.DebateScore.HasValue);

    public static double AverageScore(IReadOnlyList<ChatMessage> messages)
    {
        var scores = messages
            .Where(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase) && m.DebateScore.HasValue)
            .Select(m => m.DebateScore!.Value)
            .ToList();
        // Returns 0 instead of failing when no message is scored.
        return scores.Count == 0 ? 0 : scores.Average();
    }

    public static bool IsComplete(IReadOnlyList<ChatMessage> messages)
        => ScoredRounds(messages) >= MaxRounds;

    public static string RoundLabel(IReadOnlyList<ChatMessage> messages)
    {
        // The clamp keeps a finished debate with 5 or more scored rounds reading 'Round 5 of 5'.
        var round = Math.Clamp(ScoredRounds(messages) + 1, 1, MaxRounds);
        return $"Round {round} of {MaxRounds}";
    }
}
