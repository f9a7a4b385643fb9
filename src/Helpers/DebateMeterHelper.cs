/*
 * Scores one user debate argument from 0 to 100 and gives it a short label. It returns null when
 * the text is too short, when all rounds are used, or when the history is not at the expected
 * point. Compute starts from a base score and adds points for length and for reasoning or example
 * wording. It then compares the text with the points that ExtractClaimedPoints pulls from the
 * latest assistant message, testing each point with ClaimCovered, which uses Tokenize and
 * KeyPhrases. The share of points covered raises or lowers the score before PerformanceLabel picks
 * the label.
 */
using System.Text.RegularExpressions;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class DebateMeterHelper
{
    /// <summary>
    /// CoveredPoints and TotalPoints stay 0 when the last assistant message yields no points.
    /// </summary>
    public sealed record MeterResult(int Score, string Label, int CoveredPoints = 0, int TotalPoints = 0);

    /// <summary>
    /// Matches a line that starts with a dash, asterisk, bullet, or a number followed by '.' or
    /// ')', then whitespace; group 1 holds the rest of the line.
    /// </summary>
    private static readonly Regex AssistantPoint = new(
        @"^\s*(?:[-*]|\d+[\.)]|•)\s+(.+)$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly Regex StatementMarker = new(
        @"\b(?:for example|for instance|e\.g\.|such as|like when|consider|imagine|उदाहरण|जैसे)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Checked ordinally, which works because Tokenize lowercases its tokens first.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "that", "this", "with", "from", "have", "were", "when", "your", "their"
    };

    public static MeterResult? Compute(IReadOnlyList<ChatMessage> messages, string userText, bool talkWithAiMode = false)
    {
        var trimmed = userText.Trim();
        if (trimmed.Length == 0)
            return null;

        var words = trimmed.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
        var minWords = talkWithAiMode ? 5 : 12;
        if (words.Length < minWords)
            return null;

        var debateArgs = messages.Count(m =>
            string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase) && m.DebateScore.HasValue);
        // Once five user messages carry a score, every round is used and no further score is
        // produced.
        if (debateArgs >= DebateRoundTracker.MaxRounds)
            return null;

        var totalUserArgs = messages.Count(m =>
            string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase));
        var userArgNumber = totalUserArgs + 1;
        // After any round is scored, the history must already hold at least one more user message
        // than scored ones: 1 scored with 1 user message gives 2 < 3 and returns null, while 2
        // user messages passes.
        if (debateArgs > 0 && userArgNumber < debateArgs + 2)
            return null;

        // Base 38; the additions and deductions below keep the total between 20 and 74.
        var score = 38;
        var normalized = trimmed.ToLowerInvariant();

        if (words.Length >= (talkWithAiMode ? 12 : 20))
            score += 8;

        var hasLogicMarker = normalized.Contains("because") || normalized.Contains("therefore")
            || normalized.Contains("hence") || normalized.Contains("since") || normalized.Contains("evidence")
            || normalized.Contains("क्योंकि") || normalized.Contains("इसलिए") || normalized.Contains("सबूत");

        var hasStatementMarker = StatementMarker.IsMatch(normalized);
        // Only the strongest marker counts, so a reasoning word gives 10 even when an example
        // phrase is also present.
        if (hasLogicMarker)
            score += 10;
        else if (hasStatementMarker)
            score += 6;
        else if (talkWithAiMode && words.Length >= 8)
            score += 4;

        var lastAssistant = messages
            .LastOrDefault(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase));
        var claimed = ExtractClaimedPoints(lastAssistant is null ? "" : TalkWithAiResponses.UserVisibleText(lastAssistant));

        var covered = 0;
        if (claimed.Count > 0)
        {
            // The user's text goes in as ClaimCovered's first argument and each extracted point as
            // the second.
            covered = claimed.Count(c => ClaimCovered(trimmed, c));
            var coverage = (double)covered / claimed.Count;
            if (coverage >= 0.85)
                score += 18;
            else if (coverage >= 0.5)
                score += 8;
            else if (covered >= 1)
                score += 2;
            else
                score -= 8;

            // This uses integer division: with 4 points, 4/3 = 1, so covering one point (coverage
            // 0.25, +2) also loses 10, e.g. 38+8+10+2-10 = 48.
            if (claimed.Count >= 2 && covered <= claimed.Count / 3)
                score -= 10;
        }

        var finalScore = Math.Clamp(score, 0, 100);
        var label = PerformanceLabel(finalScore, covered, claimed.Count);

        return new MeterResult(finalScore, label, covered, claimed.Count);
    }

    private static string PerformanceLabel(int score, int covered, int total)
    {
        // With two or more points, no coverage or partial coverage replaces the score band; one
        // point or none falls through to the bands.
        if (total >= 2)
        {
            if (covered <= 0)
                return "Missed the points";
            if (covered < total)
                return $"Covered {covered}/{total}";
        }

        return score switch
        {
            >= 72 => "Strong",
            >= 45 => "Good",
            _ => "Needs work"
        };
    }

    public static IReadOnlyList<string> ExtractClaimedPoints(string assistantText)
    {
        if (string.IsNullOrWhiteSpace(assistantText))
            return Array.Empty<string>();

        var points = new List<string>();
        foreach (Match match in AssistantPoint.Matches(assistantText))
        {
            var point = match.Groups[1].Value.Trim();
            // Removes a leading '**...**' bold wrapper and keeps its inner text.
            point = Regex.Replace(point, @"^\*\*(.+?)\*\*", "$1").Trim();
            if (point.Length < 12)
                continue;
            if (point.Length > 160)
                point = point[..160];
            points.Add(point);
            if (points.Count >= 8)
                break;
        }

        // This fallback runs only when no list line qualifies: each example marker starts a span
        // that ends at the next sentence end or newline, or after 140 characters if none follows.
        if (points.Count == 0 && StatementMarker.IsMatch(assistantText))
        {
            foreach (Match match in StatementMarker.Matches(assistantText))
            {
                var sentStart = match.Index;
                var sentEnd = assistantText.IndexOfAny(new[] { '.', '!', '?', '\n' }, sentStart);
                if (sentEnd < 0)
                    sentEnd = Math.Min(assistantText.Length, sentStart + 140);
                var sentence = assistantText[sentStart..sentEnd].Trim();
                if (sentence.Length >= 16)
                    points.Add(sentence);
                if (points.Count >= 3)
                    break;
            }
        }

        return points;
    }

    private static bool ClaimCovered(string claim, string userText)
    {
        var claimTokens = Tokenize(claim);
        // The second argument is reduced to at most 12 distinct tokens of 4 or more characters
        // that are not stop words, while the first argument keeps its full token set.
        var userTokens = Tokenize(userText)
            .Where(t => t.Length >= 4 && !StopWords.Contains(t))
            .Take(12)
            .ToList();

        if (userTokens.Count == 0)
            return false;

        var overlap = userTokens.Count(claimTokens.Contains);
        // This needs at least max(2, half rounded up) of those tokens to appear in the first set,
        // e.g. 7 tokens need 4.
        if (overlap >= Math.Max(2, (userTokens.Count + 1) / 2))
            return true;

        // Failing the overlap test, a match still counts if any two-word phrase from the second
        // argument appears in the first.
        foreach (var phrase in KeyPhrases(userText))
        {
            if (claim.Contains(phrase, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static HashSet<string> Tokenize(string text)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Tokens are runs of three or more letters, digits or apostrophes, taken after
        // lowercasing.
        foreach (Match m in Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}']{3,}"))
            set.Add(m.Value);
        return set;
    }

    private static IEnumerable<string> KeyPhrases(string text)
    {
        var words = Regex.Matches(text, @"[\p{L}\p{N}']+")
            .Select(m => m.Value)
            .Where(w => w.Length >= 4)
            .ToList();
        // Pairs are formed from consecutive kept words, so shorter words between them in the text
        // are skipped; 'four word' is 9 characters and is dropped, while 'climate change' is kept.
        for (var i = 0; i + 1 < words.Count; i++)
        {
            var phrase = $"{words[i]} {words[i + 1]}";
            if (phrase.Length >= 10)
                yield return phrase;
        }
    }
}
