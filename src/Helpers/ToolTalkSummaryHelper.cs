/*
 * Builds a Markdown recap of a chat session. User and assistant messages are filtered and trimmed,
 * then counted. The earliest five user lines and the latest three assistant lines are listed in
 * shortened form, and the text ends with next-step tips chosen by tool display name.
 * SupportsSummary only reports whether a route id is one of four listed ids and plays no part in
 * BuildSummary.
 */
using System.Text;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class ToolTalkSummaryHelper
{
    public static bool SupportsSummary(string? toolRouteId) =>
        toolRouteId is "be_my" or "confidence_booster" or "personality_development" or "supervisor";

    public static string BuildSummary(
        IReadOnlyList<ChatMessage> messages,
        string toolDisplayName,
        string? topic)
    {
        // Roles are matched ignoring case. Blank contents are dropped after trimming, so they, and
        // any other roles, are left out of the message count.
        var userLines = messages
            .Where(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))
            .Select(m => m.Content?.Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList()!;

        var assistantLines = messages
            .Where(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase))
            .Select(m => m.Content?.Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList()!;

        var title = string.IsNullOrWhiteSpace(topic) ? toolDisplayName : $"{toolDisplayName} · {topic}";
        var sb = new StringBuilder();

        sb.AppendLine($"## Session summary — {title}");
        sb.AppendLine();
        // For example, 4 non-blank user and 3 non-blank assistant messages give "7 messages".
        sb.AppendLine($"You exchanged **{userLines.Count + assistantLines.Count} messages** in this practice session.");
        sb.AppendLine();

        if (userLines.Count > 0)
        {
            sb.AppendLine("### What you covered");
            // Take(5) keeps the earliest user messages in their original order.
            foreach (var line in userLines.Take(5))
                sb.AppendLine($"- {Truncate(line!, 130)}");
            sb.AppendLine();
        }

        if (assistantLines.Count > 0)
        {
            sb.AppendLine("### Key guidance");
            // TakeLast(3) keeps the most recent replies.
            foreach (var line in assistantLines.TakeLast(3))
                sb.AppendLine($"- {Truncate(line!, 150)}");
            sb.AppendLine();
        }

        sb.AppendLine("### Try next");
        foreach (var next in SuggestedNext(toolDisplayName))
            sb.AppendLine($"- {next}");

        return sb.ToString();
    }

    /// <summary>
    /// Matches display names exactly and case-sensitively, unlike the route ids in SupportsSummary.
    /// Any other name, or a different casing, gets the single generic tip.
    /// </summary>
    private static IEnumerable<string> SuggestedNext(string toolDisplayName) => toolDisplayName switch
    {
        "Confidence Booster" => new[]
        {
            "Repeat the drill tomorrow to build a streak.",
            "Try a harder scenario to stretch your comfort zone."
        },
        "Personality Development" => new[]
        {
            "Run the daily 30-min routine tomorrow.",
            "Pick one focus area and practice a deep drill in Be My, StagePro, or Career Launch."
        },
        "Supervisor" => new[]
        {
            "Apply the feedback and resubmit your work for another review.",
            "Track your revisions against the rubric before the deadline."
        },
        "Be My" => new[]
        {
            "Revisit with a follow-up question or a tougher situation.",
            "Practise a full mock interview in Career Launch when you feel ready."
        },
        _ => new[] { "Come back for another session to keep improving." }
    };

    /// <summary>
    /// Example: a 200-character line with max 130 becomes its first 130 characters plus "…", 131 in
    /// all.
    /// </summary>
    private static string Truncate(string text, int max) =>
        text.Length <= max ? text : text[..max] + "…";
}
