/*
 * Builds the compact plain-text prompt sent to the chat API, plus two small text helpers. Build
 * drops the last message, since the latest user text arrives separately. It keeps a few recent
 * user and assistant turns, or none when this turn carries an attachment, and writes them as
 * "U:"/"A:" lines with whitespace collapsed and each line capped. The latest user text is then
 * appended uncapped. IsIndianCasualPhrase flags short casual questions after stripping
 * punctuation, and TrimRedundantGreeting strips greeting sentences from the start of a reply
 * unless greetings are allowed.
 */
using System.Text;
using System.Text.RegularExpressions;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class ChatApiPromptBuilder
{
    private static readonly Regex MultiWhitespaceRegex = new("\\s+", RegexOptions.Compiled);
    private static readonly Regex IndianCasualPhraseRegex = new(
        "\\b(jevan|jeva).*\\b(zale|zala|zal)\\b|" +
        "\\b(kasa|kase|kashi).*\\b(ahes|aahes|ahe)\\b|" +
        "\\b(kaise|kaisa|kaisi).*\\b(ho|hai)\\b|" +
        "\\b(khana).*\\b(khaya|khaye)\\b|" +
        "\\b(kya).*\\b(haal|hal|chal)\\b|" +
        "\\b(kitni|kitna|kiti).*\\b(der|vel)\\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Per-role history quotas: guided mode keeps 1 user and 1 assistant turn, Talk With AI mode
    /// keeps 3 of each.
    /// </summary>
    private const int GuidedUserHistoryMessages = 1;
    private const int GuidedAssistantHistoryMessages = 1;
    private const int TalkUserHistoryMessages = 3;
    private const int TalkAssistantHistoryMessages = 3;
    /// <summary>
    /// This cap applies to every history line, assistant lines included, but not to the latest user
    /// text.
    /// </summary>
    private const int GuidedUserCharLimit = 320;
    private const int TalkUserCharLimit = 600;

    public static string Build(IReadOnlyList<ChatMessage> messagesIncludingLatestUser,
        string latestUserText,
        bool talkWithAiMode,
        bool hasAttachment = false)
    {
        // The last entry is left out because latestUserText is appended at the end of the prompt.
        var priorMessages = messagesIncludingLatestUser.Count > 0
            ? messagesIncludingLatestUser.Take(messagesIncludingLatestUser.Count - 1).ToList()
            : new List<ChatMessage>();
        // Never send old image/file paths as context; resend only for current attachment turns.
        var turns = hasAttachment
            ? []
            : SelectHistoryForModel(
                priorMessages.Where(HasUsableContent).ToList(),
                talkWithAiMode ? TalkUserHistoryMessages : GuidedUserHistoryMessages,
                talkWithAiMode ? TalkAssistantHistoryMessages : GuidedAssistantHistoryMessages);

        var userCharLimit = talkWithAiMode ? TalkUserCharLimit : GuidedUserCharLimit;
        var sb = new StringBuilder();
        if (hasAttachment) {
            sb.AppendLine("[media]");
        }

        foreach (var m in turns) {
            // Any role other than "user" (case-insensitive) is labelled "A:".
            var prefix = m.Role.Equals("user", StringComparison.OrdinalIgnoreCase) ? "U:" : "A:";
            var content = NormalizeForModel(ContentForModel(m));
            // Whitespace is collapsed before truncating, so the cap counts collapsed characters. A
            // turn that ends up empty, such as an attachment-only user turn, writes no line.
            content = TruncateForModel(content, userCharLimit);
            if (content.Length > 0) {
                sb.AppendLine($"{prefix} {content}");
            }
        }

        sb.Append($"U: {NormalizeForModel(latestUserText.Trim())}");
        return sb.ToString().Trim();
    }

    public static string EnrichUserTextForApi(string userText, bool talkWithAiMode)
    {
        return userText.Trim();
    }

    public static bool IsIndianCasualPhrase(string? text)
    {
        var normalized = NormalizeForDetection(text);
        // The 96-character bound applies after normalization. It limits matches to short messages,
        // because the ".*" in each alternative would otherwise match these words anywhere in a
        // long text.
        if (normalized.Length == 0 || normalized.Length > 96) {
            return false;
        }

        // Example: "Kaise ho?" normalizes to "kaise ho" and matches the kaise…ho alternative.
        return IndianCasualPhraseRegex.IsMatch(normalized);
    }

    private static bool HasUsableContent(ChatMessage message)
    {
        // A user turn counts even when it holds only an attachment path.
        if (message.Role.Equals("user", StringComparison.OrdinalIgnoreCase)) {
            return !string.IsNullOrWhiteSpace(message.Content)
                || !string.IsNullOrWhiteSpace(message.LocalImagePath)
                || !string.IsNullOrWhiteSpace(message.LocalFilePath);
        }

        var text = message.Content.Trim();
        if (text.Length == 0) {
            return false;
        }

        // Assistant text that begins with ⏳ is never used as history.
        if (text.StartsWith("⏳", StringComparison.Ordinal)) {
            return false;
        }

        return true;
    }

    private static List<ChatMessage> SelectHistoryForModel(
        IReadOnlyList<ChatMessage> messages,
        int maxUserHistory,
        int maxAssistantHistory)
    {
        if (messages.Count == 0) {
            return [];
        }

        var picked = new LinkedList<ChatMessage>();
        var userCount = 0;
        var assistantCount = 0;

        // Walks from newest to oldest, giving each role its own quota. AddFirst restores
        // chronological order. Example with quotas 1/1 and U1 A1 U2 A2: picks A2, then U2, stops,
        // and returns [U2, A2].
        for (var i = messages.Count - 1; i >= 0; i--) {
            // Stops early only once both quotas are full. Otherwise the scan continues to the
            // oldest message.
            if (userCount >= maxUserHistory && assistantCount >= maxAssistantHistory) {
                break;
            }

            var message = messages[i];
            if (message.Role.Equals("user", StringComparison.OrdinalIgnoreCase)) {
                if (userCount >= maxUserHistory) {
                    continue;
                }

                userCount++;
            }
            else {
                if (assistantCount >= maxAssistantHistory) {
                    continue;
                }

                assistantCount++;
            }

            picked.AddFirst(message);
        }

        return picked.ToList();
    }

    private static string ContentForModel(ChatMessage message)
    {
        if (message.Role.Equals("user", StringComparison.OrdinalIgnoreCase)) {
            return message.Content;
        }

        // Assistant turns take their text from TalkWithAiResponses.ContextTextForApi rather than
        // from the raw Content.
        return TalkWithAiResponses.ContextTextForApi(message);
    }

    private static string NormalizeForDetection(string? text)
    {
        var normalized = (text ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.Length == 0) {
            return string.Empty;
        }

        // Every character that is not a letter, digit or whitespace becomes a space, so "Kya
        // haal?!" becomes "kya haal". Non-Latin letters are kept.
        var withoutPunctuation = Regex.Replace(normalized, @"[^\p{L}\p{N}\s]", " ");
        return MultiWhitespaceRegex.Replace(withoutPunctuation, " ").Trim();
    }

    private static string TruncateForModel(string text, int maxChars)
    {
        var trimmed = text.Trim();
        if (trimmed.Length <= maxChars) {
            return trimmed;
        }

        // Output is at most maxChars + 1 characters. For example, 700 characters with a limit of
        // 600 become the first 600 characters, trailing spaces trimmed, plus "…".
        return trimmed[..maxChars].TrimEnd() + "…";
    }

    private static string NormalizeForModel(string text)
    {
        // Runs of whitespace, newlines included, become single spaces, so each turn fits on one
        // prompt line.
        return MultiWhitespaceRegex.Replace(text.Trim(), " ");
    }

    /// <summary>
    /// Strips "Hello..." / greeting boilerplate from follow-up replies.
    /// </summary>
    public static string TrimRedundantGreeting(string? text, bool allowGreeting)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0 || allowGreeting) {
            return trimmed;
        }

        // Multiline makes ^ match at every line start, and Replace removes all matches. A greeting
        // word, up to 80 further characters on the same line and a closing . ! or ? are removed,
        // e.g. "Hi there! Here is…" becomes "Here is…".
        var stripped = Regex.Replace(
            trimmed,
            @"^(?i)\s*(hello|hi|hey|namaskar|namaste|नमस्कार|नमस्ते|good\s+(morning|afternoon|evening))\b[^\n.!?]{0,80}[.!?]\s*",
            "",
            RegexOptions.Multiline);
        if (stripped.Trim().Length > 0) {
            return stripped.Trim();
        }

        // This is reached only when the first pass removed everything. Only the first line is then
        // dropped: "Hi!\nGood morning." returns "Good morning.".
        var lines = trimmed.Split('\n').ToList();
        if (lines.Count > 0 && Regex.IsMatch(lines[0].Trim(), @"^(?i)(hello|hi|hey|namaskar|namaste|नमस्कार|नमस्ते|good\s+(morning|afternoon|evening))\b.*$")) {
            lines.RemoveAt(0);
            var rest = string.Join('\n', lines).Trim();
            if (rest.Length > 0) {
                return rest;
            }
        }

        // Falls back to the untouched text, so non-empty input never comes back empty.
        return trimmed;
    }
}
