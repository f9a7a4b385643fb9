/*
 * Turns chat messages into a capped plain-text transcript and requests one insights section from
 * the backend API under the "Debate Master" tool. Failures and empty replies are returned as
 * user-facing text instead of being thrown, so callers can display the result directly.
 */
using System.Collections.Generic;
using System.Threading;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class DebateInsightsHelper
{
    /// <summary>
    /// These labels serve as both tab headers and the section value sent to the API.
    /// </summary>
    public static readonly string[] TabLabels = { "Analysis", "Tips", "Feedback" };

    public static string BuildConversationTranscript(IReadOnlyList<ChatMessage> messages, int maxChars = 8000)
    {
        var lines = new List<string>();
        foreach (var msg in messages)
        {
            var text = TalkWithAiResponses.UserVisibleText(msg).Trim();
            if (text.Length == 0)
                continue;
            // Any role other than "user", compared case-insensitively, is labelled Assistant.
            var who = string.Equals(msg.Role, "user", StringComparison.OrdinalIgnoreCase) ? "User" : "Assistant";
            lines.Add($"{who}: {text}");
        }

        var transcript = string.Join("\n", lines);
        // Keeps only the earliest characters, so for 9000 characters with the default limit, the
        // last 1000, which are the newest messages, are dropped, possibly mid-line.
        if (transcript.Length > maxChars)
            transcript = transcript[..maxChars];
        return transcript;
    }

    public static async Task<string> FetchSectionAsync(
        string section,
        string topic,
        string? side,
        string conversation,
        CancellationToken ct = default)
    {
        // The request is skipped only when both topic and transcript are blank.
        if (string.IsNullOrWhiteSpace(topic) && string.IsNullOrWhiteSpace(conversation))
            return "Continue the debate in chat, then open insights again.";

        var parameters = new Dictionary<string, string>
        {
            ["action"] = "debate_dashboard_section",
            ["topic"] = topic ?? "",
            ["section"] = section,
            ["conversation"] = conversation ?? "",
        };
        // Side is omitted entirely when blank rather than sent empty.
        if (!string.IsNullOrWhiteSpace(side))
            parameters["side"] = side;

        try
        {
            var api = await AppServices.Api.PostAsync(new ApiRequest
            {
                Keyword = "",
                Tool = "Debate Master",
                Params = parameters,
            }, ct);
            var text = api.ResponseText.Trim();
            return text.Length > 0
                ? text
                : "No content generated yet. Continue the debate in the chat and try again.";
        }
        catch (Exception ex)
        {
            return $"Could not load content. {ApiErrorMessages.FromException(ex)}";
        }
    }
}
