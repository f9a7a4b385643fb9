/*
 * Decides which tools take the generic topic/model/steps session parameters, maps between route
 * ids and API tool names, and fills missing session values from a stored chat session. Route
 * resolution uses the fixed route-id switch plus the ToolApiNames table, which is keyed by route
 * id with API tool names as values. HydrateTopicFromSession falls back to parsing a "Name: topic"
 * session title when no topic is known. The keyword builders produce "/role ..." start messages
 * for the role-play and StagePro tools. The text checks flag replies that break character or dump
 * lecture material, and both reuse IsGenericGreetingText. All members are stateless.
 */
using System.Text.RegularExpressions;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>
/// Resolves tool_session_* params for tools that include topic/model/steps (e.g. Be My, Stage Pro).
/// </summary>
public static class GenericToolSessionHelper
{
    /// <summary>
    /// Route ids are matched exactly and case-sensitively, so a display name or any unlisted id
    /// yields false.
    /// </summary>
    public static bool UsesGenericToolSessionParams(string toolRouteId)
    {
        return toolRouteId switch
        {
            "be_my" => true,
            "confidence_booster" => true,
            "personality_development" => true,
            "researcher" => true,
            "supervisor" => true,
            "depression_control_buddy" => true,
            "career_launch" => true,
            "stagepro" => true,
            "teachers" => true,
            _ => false
        };
    }

    /// <summary>
    /// Prefers the session's own tool id. Otherwise it searches the table for an entry whose value
    /// equals the display name, ignoring case, and whose key is itself a generic-parameter route,
    /// then returns that key.
    /// </summary>
    public static string? ResolveRouteId(string sessionToolId, string toolDisplayName)
    {
        if (UsesGenericToolSessionParams(sessionToolId))
            return sessionToolId;
        // A blank display name cannot match any table value, so the search is skipped.
        if (string.IsNullOrWhiteSpace(toolDisplayName))
            return null;
        foreach (var kv in AppConstants.ToolApiNames)
        {
            if (string.Equals(kv.Value, toolDisplayName, StringComparison.OrdinalIgnoreCase)
                && UsesGenericToolSessionParams(kv.Key))
                return kv.Key;
        }
        return null;
    }

    /// <summary>
    /// A non-blank display name always wins. The route-id lookup is only a fallback, and a null or
    /// unknown id gives null.
    /// </summary>
    public static string? ResolveApiToolName(string? routeId, string? toolDisplayName)
    {
        if (!string.IsNullOrWhiteSpace(toolDisplayName))
            return toolDisplayName;
        if (routeId != null && AppConstants.ToolApiNames.TryGetValue(routeId, out var api))
            return api;
        return null;
    }

    /// <summary>
    /// Only parameters that are still null are filled, so caller-supplied values, even empty
    /// strings, are kept. The ref parameters let the caller's locals be updated in place.
    /// </summary>
    public static void HydrateTopicFromSession(
        ChatSession? session,
        ref string? toolSessionTopic,
        ref string? toolSessionModel,
        ref string? toolSelectedSteps)
    {
        if (session == null)
            return;

        toolSessionTopic ??= session.ToolSessionTopic;
        toolSessionModel ??= session.ToolSessionModel;
        toolSelectedSteps ??= session.ToolSelectedSteps;

        // Title parsing runs only when neither the caller nor the session supplied a non-blank
        // topic and the session has a title.
        if (!string.IsNullOrWhiteSpace(toolSessionTopic) || string.IsNullOrWhiteSpace(session.Title))
            return;

        var colon = session.Title.IndexOf(':');
        // A value of zero or less rejects both a title with no colon and a title that starts with
        // a colon, which would leave an empty prefix.
        if (colon <= 0)
            return;

        var prefix = session.Title.Substring(0, colon).Trim();
        // The text before the colon must equal a known API tool name, so a title like "Notes:
        // ideas" is ignored. For a title "X : public speaking", where X is a table value, the
        // topic becomes "public speaking".
        var knownApi = AppConstants.ToolApiNames.Values.Any(v =>
            prefix.Equals(v, StringComparison.OrdinalIgnoreCase));
        if (!knownApi)
            return;

        var topic = session.Title[(colon + 1)..].Trim();
        // An empty remainder after the colon leaves the topic unchanged.
        if (topic.Length > 0)
            toolSessionTopic = topic;
    }

    public static bool UsesHiDotStartKeyword(string? toolRouteId, string? toolDisplayName)
        => ToolSessionApiHelper.UsesHiDotStart(toolRouteId ?? "", toolDisplayName ?? "");

    /// <summary>
    /// Text is trimmed and lower-cased before matching, and null or blank text is not a greeting.
    /// The "hi " and "hi," prefixes need a separator so a word like "history" does not match, while
    /// a bare "hi" is matched exactly.
    /// </summary>
    public static bool IsGenericGreetingText(string? text)
    {
        var t = text?.Trim().ToLowerInvariant() ?? "";
        if (t.Length == 0)
            return false;
        return t.StartsWith("hi there") || t.StartsWith("hello") || t.StartsWith("hi,")
            || t.StartsWith("hi ") || t == "hi"
            || t.Contains("i'm here and ready to help") || t.Contains("how can i help")
            || t.Contains("what would you like to explore");
    }

    /// <summary>
    /// Any greeting counts as out of character, and so do AI self-descriptions. The role-specific
    /// check adds forms such as "i'm your &lt;role&gt;". The last line flags self-introductions
    /// like "i will be your" whatever follows.
    /// </summary>
    public static bool IsBeMyOutOfCharacterText(string? text, string? roleTopic)
    {
        if (IsGenericGreetingText(text))
            return true;

        var t = text?.Trim().ToLowerInvariant() ?? "";
        if (t.Length == 0)
            return false;

        if (t.Contains("bellalio") || t.Contains("i am an ai") || t.Contains("i'm an ai")
            || t.Contains("as an ai") || t.Contains("language model") || t.Contains("chatbot")
            || t.Contains("here to chat about") || t.Contains("chat about")
            || t.Contains("whether that's") || t.Contains("spiritual sense")
            || t.Contains("what would you like to explore"))
            return true;

        var role = roleTopic?.Trim().ToLowerInvariant() ?? "";
        if (role.Length > 0)
        {
            if (t.Contains("i am your " + role) || t.Contains("i'll be your " + role)
                || t.Contains("i will be your " + role) || t.Contains("i'm your " + role)
                || t.Contains("chat about " + role) || t.Contains("here to chat about " + role))
                return true;
        }

        return t.Contains("i am your ") || t.Contains("i will be your ") || t.Contains("i'll be your ");
    }

    /// <summary>
    /// A blank topic falls back to a placeholder character, so the command never ends bare, unlike
    /// BeMyStartKeyword, which returns "/role" alone.
    /// </summary>
    public static string BeMyStrictStartKeyword(string? topic)
    {
        var r = string.IsNullOrWhiteSpace(topic) ? "the selected character" : topic.Trim();
        return "/role " + r;
    }

    /// <summary>
    /// With a non-blank user message, it appends "Reply to:" and the trimmed message. Otherwise it
    /// returns the strict start keyword for the same resolved role.
    /// </summary>
    public static string BeMyInCharacterRetryKeyword(string? topic, string? userMessage = null)
    {
        var r = string.IsNullOrWhiteSpace(topic) ? "the selected character" : topic.Trim();
        var msg = userMessage?.Trim();
        if (!string.IsNullOrEmpty(msg))
            return "/role " + r + " Reply to: " + msg;
        return BeMyStrictStartKeyword(r);
    }

    public static string BeMyStartKeyword(string? topic)
    {
        if (!string.IsNullOrWhiteSpace(topic))
            return "/role " + topic.Trim();
        return "/role";
    }

    /// <summary>
    /// Blank arguments default to Viva, a placeholder topic, Examiner and 10 min. With all
    /// arguments null, the result begins "/role Examiner — StagePro Viva on "the selected topic"
    /// (~10 min)."
    /// </summary>
    public static string StageProStartKeyword(string? scenario, string? topic, string? aiRole, string? duration)
    {
        var sc = string.IsNullOrWhiteSpace(scenario) ? "Viva" : scenario.Trim();
        var tp = string.IsNullOrWhiteSpace(topic) ? "the selected topic" : topic.Trim();
        var role = string.IsNullOrWhiteSpace(aiRole) ? "Examiner" : aiRole.Trim();
        var dur = string.IsNullOrWhiteSpace(duration) ? "10 min" : duration.Trim();
        return $"/role {role} — StagePro {sc} on \"{tp}\" (~{dur}). Stay in character. Ask the student to begin speaking. No outlines, no Prompt: labels, no topic dump.";
    }

    /// <summary>
    /// Uses the same defaults as StageProStartKeyword but gives a terser instruction that lists
    /// phrases the reply must avoid. Those phrases are among the ones IsStageProLectureDump flags.
    /// </summary>
    public static string StageProStrictStartKeyword(string? scenario, string? topic, string? aiRole, string? duration)
    {
        var sc = string.IsNullOrWhiteSpace(scenario) ? "Viva" : scenario.Trim();
        var tp = string.IsNullOrWhiteSpace(topic) ? "the selected topic" : topic.Trim();
        var role = string.IsNullOrWhiteSpace(aiRole) ? "Examiner" : aiRole.Trim();
        var dur = string.IsNullOrWhiteSpace(duration) ? "10 min" : duration.Trim();
        return $"/role {role} STRICT StagePro {sc} \"{tp}\" ({dur}). One short in-character greeting, then ask them to start speaking now. Forbidden words/patterns: Prompt:, ## Main Points, ## Conclusion, outlines, Final Thoughts, we must not, that is okay.";
    }

    /// <summary>
    /// Greetings count as a failed start, while any other text shorter than 40 trimmed characters
    /// is accepted.
    /// </summary>
    public static bool IsStageProLectureDump(string? text)
    {
        if (IsGenericGreetingText(text))
            return true;

        var raw = text?.Trim() ?? "";
        if (raw.Length < 40)
            return false;

        var t = raw.ToLowerInvariant();
        if (t.Contains("final thoughts") || t.Contains("|---") || t.Contains("| ---"))
            return true;
        if (t.Contains("prompt:") || t.Contains("- prompt"))
            return true;
        if (t.Contains("## main points") || t.Contains("## conclusion") || t.Contains("## q&a")
            || t.Contains("## qa") || t.Contains("# main points"))
            return true;
        if (t.Contains("we must not") || t.Contains("that is okay") || t.Contains("so we can say")
            || t.Contains("must not give them"))
            return true;

        // Text is treated as a Markdown table when a single line contains at least two cells
        // between pipes and the text holds six or more pipes overall.
        if (Regex.IsMatch(raw, @"\|.+\|.+\|", RegexOptions.Multiline)
            && raw.Count(ch => ch == '|') >= 6)
            return true;

        // Counts lines that start, case-insensitively, with an optional bullet followed by
        // "prompt:". Two or more such lines mark an outline.
        var promptLines = Regex.Matches(raw, @"(?im)^\s*[-*]?\s*prompt\s*:").Count;
        if (promptLines >= 2)
            return true;

        // Any question mark or invitation phrase counts as asking the student to speak.
        var invitesSpeaking = t.Contains("your turn") || t.Contains("please begin") || t.Contains("please start")
            || t.Contains("go ahead") || t.Contains("tell me") || t.Contains("introduce yourself")
            || t.Contains("open with") || t.Contains("what would you") || t.Contains("?")
            || t.Contains("when you're ready") || t.Contains("start speaking");

        // Replies over 500 characters are rejected if they contain a prompt line or a heading, or
        // if they never invite speaking. For example, a 600-character answer with no question mark
        // and none of the listed phrases is flagged.
        if (raw.Length > 500 && (promptLines > 0 || t.Contains("## ") || !invitesSpeaking))
            return true;

        return false;
    }
}
