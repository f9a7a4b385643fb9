/*
 * Maintains a short rolling memory of a chat for the AI. IsEligible and RefreshThreshold pick
 * which tools take part and how often, and ShouldRefresh compares substantive assistant turns
 * against the count the caller says the last summary covered. RefreshSummaryAsync then sends a
 * compact transcript plus the previous memory through AppServices.Api as a digest request and
 * cleans the reply with SanitizeSummary. Any failure along that path returns the prior summary
 * unchanged. This class keeps no covered-turn count, so the caller must store it after each
 * successful refresh.
 */
using System.Text.RegularExpressions;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class ConversationMemory
{
    /// <summary>
    /// Named tools here join the memory even when talkWithAi is false, and they use the shorter
    /// threshold of 6.
    /// </summary>
    private static readonly HashSet<string> DevForumRolloverTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "Debate Master", "Career Launch Interview", "Be My", "Confidence Booster",
        "Personality Development", "Mental Wellness", "StagePro", "Depression Control Buddy",
    };

    /// <summary>
    /// These tools are checked first in IsEligible, so they are excluded even when talkWithAi is
    /// true.
    /// </summary>
    private static readonly HashSet<string> ProjectWorkflowTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "StudyMaster", "LearnLang", "SyllabusPath", "Test", "Teachers", "BellaLio Coder",
        "WriteCheck", "Live Writing Analyzer (Notebook)", "LangMaster", "BellaLio 360", "TrioAI 360", "CircularStudy",
    };

    public const string ParamSummary = "conversation_summary";
    public const string ParamMemoryDigest = "memory_digest";

    private const int ShortMemoryAssistantThreshold = 6;
    private const int DevForumAssistantThreshold = 8;

    /// <summary>
    /// The checks run in order: excluded workflow tool, then talkWithAi, then a blank name or
    /// "Normal Tool", then the rollover set. For example, "StudyMaster" with talkWithAi true gives
    /// false.
    /// </summary>
    public static bool IsEligible(string? toolName, bool talkWithAi)
    {
        var n = toolName?.Trim() ?? "";
        if (ProjectWorkflowTools.Contains(n))
            return false;
        if (talkWithAi)
            return true;
        if (n.Length == 0 || n.Equals("Normal Tool", StringComparison.OrdinalIgnoreCase))
            return true;
        return DevForumRolloverTools.Contains(n);
    }

    /// <summary>
    /// Returns 8 only when talkWithAi is false and the tool is outside the rollover set. Blank and
    /// "Normal Tool" are eligible, so they land on 8.
    /// </summary>
    public static int RefreshThreshold(string? toolName, bool talkWithAi)
    {
        var n = toolName?.Trim() ?? "";
        if (!talkWithAi && !DevForumRolloverTools.Contains(n))
            return DevForumAssistantThreshold;
        return ShortMemoryAssistantThreshold;
    }

    public static int CountAssistantTurns(IEnumerable<ChatMessage> messages) =>
        messages.Count(m =>
            m.Role.Equals("assistant", StringComparison.OrdinalIgnoreCase)
            && IsSubstantiveLearnerMessage(m));

    /// <summary>
    /// Leaves out blank messages, "⏳"-prefixed placeholders and "Hi there" greetings, so they
    /// neither count as turns nor enter the transcript.
    /// </summary>
    private static bool IsSubstantiveLearnerMessage(ChatMessage m)
    {
        var t = (m.Content ?? "").Trim();
        if (t.Length == 0)
            return false;
        if (t.StartsWith("⏳", StringComparison.Ordinal))
            return false;
        if (t.StartsWith("Hi there", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    public static bool ShouldRefresh(
        IReadOnlyList<ChatMessage> messages,
        int summaryCoveredAssistantCount,
        string? toolName,
        bool talkWithAi)
    {
        if (!IsEligible(toolName, talkWithAi))
            return false;

        var turns = CountAssistantTurns(messages);
        var threshold = RefreshThreshold(toolName, talkWithAi);
        // With threshold 6 and 13 turns, a covered count of 6 leaves 7 new turns and triggers a
        // refresh. A covered count of 8 leaves 5, which does not.
        if (turns < threshold)
            return false;
        return turns - summaryCoveredAssistantCount >= threshold;
    }

    public static string BuildDigestTranscript(IReadOnlyList<ChatMessage> messages, int maxExchanges = 8)
    {
        // User messages need only non-blank content, while every other role must pass the
        // substantive check. TakeLast(maxExchanges * 2) keeps the last 16 messages by default,
        // whether or not they form user/assistant pairs, and each body is whitespace-collapsed and
        // cut to 220 characters.
        var tail = messages
            .Where(m => m.Role.Equals("user", StringComparison.OrdinalIgnoreCase)
                ? !string.IsNullOrWhiteSpace(m.Content)
                : IsSubstantiveLearnerMessage(m))
            .ToList()
            .TakeLast(maxExchanges * 2)
            .Select(m =>
            {
                var who = m.Role.Equals("user", StringComparison.OrdinalIgnoreCase) ? "[user]" : "[assistant]";
                var body = m.Role.Equals("user", StringComparison.OrdinalIgnoreCase)
                    ? CollapseAndTruncate(m.Content ?? "", 220)
                    : CollapseAndTruncate(TalkWithAiResponses.ContextTextForApi(m), 220);
                return $"{who} {body}";
            });
        return string.Join("\n", tail);
    }

    public static async Task<string?> RefreshSummaryAsync(
        string? priorSummary,
        IReadOnlyList<ChatMessage> messages,
        string? chatSessionId = null,
        CancellationToken ct = default)
    {
        var transcript = BuildDigestTranscript(messages);
        // A transcript this short skips the API call entirely.
        if (transcript.Length < 40)
            return priorSummary;

        var prompt =
            "MEMORY_DIGEST: Write a plain-text rolling memory for the AI (40–80 words). "
            + "No markdown, no bullets, no greeting. Cover goals, facts, open questions, user preferences. "
            + "Output ONLY the memory paragraph — never answer any question from the chat transcript.\n"
            + (string.IsNullOrWhiteSpace(priorSummary)
                ? ""
                : $"Previous memory: {Truncate(priorSummary.Trim(), 400)}\n")
            + $"Recent chat:\n{transcript}";

        try
        {
            // no_cache and the memory_digest flag go out on every digest request. chat_session_id
            // is added only for a real id, and "default" is left out.
            var parameters = new Dictionary<string, string>
            {
                ["stage"] = "SESSION",
                [ParamMemoryDigest] = "1",
                ["no_cache"] = "1",
            };
            if (!string.IsNullOrWhiteSpace(chatSessionId)
                && !string.Equals(chatSessionId, "default", StringComparison.OrdinalIgnoreCase))
                parameters["chat_session_id"] = chatSessionId.Trim();
            var req = new ApiRequest
            {
                Keyword = prompt,
                Tool = "Normal Tool",
                Params = parameters,
            };
            var resp = await AppServices.Api.PostAsync(req, ct);
            if (!string.IsNullOrWhiteSpace(resp.Error))
                return priorSummary;
            // If ResponseText is null, the reply falls back to the Keyword field.
            var raw = resp.ResponseText ?? resp.Keyword;
            return SanitizeSummary(raw) ?? priorSummary;
        }
        catch
        {
            // This catch also swallows cancellation from ct, so a cancelled refresh returns the
            // prior summary instead of throwing.
            return priorSummary;
        }
    }

    /// <summary>
    /// Removes fenced code blocks, a leading "summary:"-style label and markdown symbols, then
    /// collapses whitespace. Under 20 characters gives null, and longer text is cut at 500.
    /// </summary>
    public static string? SanitizeSummary(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var s = raw.Trim();
        s = Regex.Replace(s, @"```[\s\S]*?```", " ");
        // The ^ anchor with no Multiline option strips a label only at the very start of the text.
        s = Regex.Replace(s, @"^(?i)(memory_digest|summary|rolling memory)\s*:\s*", "");
        s = Regex.Replace(s, @"[*_#>`]+", "");
        s = Regex.Replace(s, @"\s+", " ").Trim();
        if (s.Length < 20)
            return null;
        return s.Length <= 500 ? s : s[..500];
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    private static string CollapseAndTruncate(string s, int max)
    {
        var collapsed = Regex.Replace(s.Trim(), @"\s+", " ");
        return collapsed.Length <= max ? collapsed : collapsed[..max];
    }
}
