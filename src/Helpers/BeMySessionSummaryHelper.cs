/*
 * Turns a chat transcript into a Markdown debrief, either by asking the API for one or by building
 * one locally from the messages. FetchSummaryAsync sends the last 20 messages with the session
 * topic and falls back to BuildLocalSummary when the reply text is blank. BuildLocalSummary uses
 * Truncate to keep each bullet to a fixed length.
 */
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class BeMySessionSummaryHelper
{
    public static string BuildLocalSummary(IReadOnlyList<ChatMessage> messages, string role)
    {
        // Role matching ignores case, and blank or null contents are dropped before counting. Up
        // to 6 user and 4 assistant texts are kept, but only the first 4 and 3 are printed below.
        var userMsgs = messages
            .Where(c => string.Equals(c.Role, "user", StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Content?.Trim())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Take(6)
            .ToList();
        var assistantNotes = messages
            .Where(c => string.Equals(c.Role, "assistant", StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Content?.Trim())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Take(4)
            .ToList();

        // With no usable text on either side, a single line is returned instead of empty headed
        // sections.
        if (userMsgs.Count == 0 && assistantNotes.Count == 0)
            return $"No conversation yet with **{role}**.";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## Session with {role}");
        sb.AppendLine();
        sb.AppendLine("### What you explored");
        foreach (var t in userMsgs.Take(4))
            sb.AppendLine($"- {Truncate(t, 120)}");
        sb.AppendLine();
        sb.AppendLine("### Highlights from the role");
        foreach (var t in assistantNotes.Take(3))
            sb.AppendLine($"- {Truncate(t, 140)}");
        sb.AppendLine();
        sb.AppendLine("### Try next");
        sb.AppendLine("- Revisit with a follow-up question or a harder scenario.");
        // The extra tip appears only when the role text equals "HR interviewer", ignoring case.
        if (string.Equals(role, "HR interviewer", StringComparison.OrdinalIgnoreCase))
            sb.AppendLine("- Practice a full mock interview in **Career Launch**.");
        return sb.ToString();
    }

    public static async Task<string> FetchSummaryAsync(ChatService chat, CancellationToken ct = default)
    {
        var topic = chat.ToolSessionTopic ?? "your role";
        // Only the 20 newest messages go into the request, each as a "role: content" line.
        var tail = string.Join("\n", chat.Messages.TakeLast(20).Select(c => $"{c.Role}: {c.Content}"));
        var apiTask = AppServices.Api.PostAsync(new ApiRequest
        {
            Keyword = $"/debrief as {topic}\n{tail}",
            Tool = "Be My",
            Params = new Dictionary<string, string>
            {
                ["stage"] = "SESSION_COMPLETE",
                ["topic"] = topic,
            },
        }, ct);
        // PostAsync is not wrapped in a try block, so its exceptions and cancellations reach the
        // caller instead of falling back to the local summary.
        var apiResult = await apiTask;
        var apiText = apiResult.ResponseText?.Trim();
        // The local fallback reads every message, not just the 20 that were sent, and uses the
        // topic as the role heading.
        return string.IsNullOrWhiteSpace(apiText)
            ? BuildLocalSummary(chat.Messages, topic)
            : apiText;
    }

    /// <summary>
    /// For example, a 150-character text with a limit of 120 becomes its first 120 characters plus
    /// "…"; texts at or under the limit are returned as they are.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";
}
