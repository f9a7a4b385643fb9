/*
 * Scores a student's StagePro practice transcript on clarity, confidence and content (1–5 stars
 * each) and produces an overall note, a tip, strengths and improvements. BuildSummary always
 * computes local scores from word counts, turn counts, topic mentions and hesitation patterns, and
 * AnalyzeAsync keeps that result as its fallback. If the student gave real answers, AnalyzeAsync
 * also sends a trimmed transcript to the API and parses the labelled text reply.
 * MergeWithHeuristic then caps the reply's stars when the local scores are weak. A session with no
 * meaningful student turns gets a fixed zero-star summary that no reply can raise.
 */
using System.Text;
using System.Text.RegularExpressions;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class StageProFeedbackHelper
{
    public static async Task<StageProFeedbackSummary?> AnalyzeAsync(
        IReadOnlyList<ChatMessage> messages,
        string scenario,
        string topic,
        string aiRole,
        string? duration = null,
        CancellationToken ct = default)
    {
        // The local summary is built first so every exit path, including errors, has a result to
        // return.
        var heuristic = BuildSummary(messages, scenario, topic, aiRole);
        // Without a meaningful answer there is nothing to send, so the zero-star summary is
        // returned without an API call.
        if (CountMeaningfulUserTurns(messages) == 0)
            return heuristic;

        var transcript = BuildTranscript(messages);
        // A transcript under 40 characters is too thin to be worth a remote request.
        if (transcript.Length < 40)
            return heuristic;

        try
        {
            // The topic parameter falls back to the scenario when blank, and the duration defaults
            // to "10 min".
            var response = await AppServices.Api.PostAsync(new ApiRequest
            {
                Keyword = BuildPrompt(scenario, topic, aiRole, transcript),
                Tool = "StagePro",
                Params = new Dictionary<string, string>
                {
                    ["stage"] = "STAGE_COMPLETE",
                    ["topic"] = string.IsNullOrWhiteSpace(topic) ? scenario : topic,
                    ["scenario"] = scenario,
                    ["ai_role"] = aiRole,
                    ["duration"] = duration ?? "10 min"
                }
            }, ct);

            // An error reported in the response is treated like a failed call, and the local
            // summary is kept.
            if (!string.IsNullOrWhiteSpace(response.Error))
                return heuristic;

            var ai = ParseSummary(response.ResponseText ?? "");
            // An unparseable reply gives null from ParseSummary, which MergeWithHeuristic turns
            // back into the local summary.
            return MergeWithHeuristic(ai, heuristic);
        }
        catch
        {
            // Any exception, including one raised by cancellation through ct, ends in the local
            // summary rather than propagating.
            return heuristic;
        }
    }

    public static StageProFeedbackSummary? BuildSummary(
        IReadOnlyList<ChatMessage> messages,
        string scenario,
        string topic,
        string aiRole)
    {
        // Returns zero stars when no user message passes IsMeaningfulStudentContent.
        if (CountMeaningfulUserTurns(messages) == 0)
            return NoAnswerSummary(scenario, topic, aiRole);

        // From here on, filler answers such as "ok" still count as turns; only empty texts are
        // dropped.
        var userTexts = messages
            .Where(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))
            .Select(m => NormalizeText(m.Content))
            .Where(t => t.Length > 0)
            .ToList();

        var turns = userTexts.Count;
        if (turns == 0)
            return NoAnswerSummary(scenario, topic, aiRole);

        var lengths = userTexts.Select(WordCount).Where(n => n > 0).ToList();
        var avgWords = lengths.Count > 0 ? lengths.Average() : 0;
        var maxWords = lengths.Count > 0 ? lengths.Max() : 0;
        // A turn under 10 words counts as short. A turn containing '?' counts as hedging.
        var shortTurns = lengths.Count(n => n < 10);
        var hedgeTurns = userTexts.Count(t => t.Contains('?'));
        var brief = topic?.Trim() ?? "";
        var briefHits = CountBriefMentions(userTexts, brief);
        var hesitations = userTexts.Count(IsHesitationTurn);

        // Example: 4 turns, 15 average words, no hesitations gives 1+1+1+1 (avg ≥ 12)+0 (avg <
        // 22)+1 = 5 clarity stars.
        var clarity = 1;
        if (turns >= 2) clarity++;
        if (turns >= 4) clarity++;
        if (avgWords >= 12) clarity++;
        if (avgWords >= 22 && shortTurns <= Math.Max(1, turns / 3)) clarity++;
        if (hesitations == 0 && turns >= 2) clarity++;
        clarity = Math.Clamp(clarity, 1, 5);

        // Confidence can rise by at most 3 from its base of 1, so the local score peaks at 4.
        // Three or more turns containing '?' take one star away.
        var confidence = 1;
        if (turns >= 2) confidence++;
        if (turns >= 4) confidence++;
        if (hedgeTurns >= Math.Min(3, turns) && turns >= 3) confidence--;
        if (maxWords >= 28) confidence++;
        confidence = Math.Clamp(confidence, 1, 5);

        // Content rewards topic mentions. Without a brief hit, the score stops at 3.
        var content = 1;
        if (turns >= 2) content++;
        if (briefHits >= 1) content++;
        if (avgWords >= 18) content++;
        if (maxWords >= 35 && briefHits >= 1) content++;
        content = Math.Clamp(content, 1, 5);

        var overall = BuildOverallNote(scenario, topic, aiRole, turns, avgWords, maxWords, briefHits);
        var strengths = BuildStrengths(scenario, brief, turns, avgWords, maxWords, briefHits);
        var improvements = BuildImprovements(scenario, brief, turns, avgWords, shortTurns, hedgeTurns, briefHits);
        var tip = BuildTip(scenario);

        return new StageProFeedbackSummary
        {
            Overall = overall,
            Tip = tip,
            Strengths = strengths,
            Improvements = improvements,
            ClarityStars = clarity,
            ConfidenceStars = confidence,
            ContentStars = content
        };
    }

    /// <summary>
    /// Reads the first run of up to three digits, so "45 min" gives 45 and "1234" gives 123. The
    /// result is clamped to 1–180, so "0" gives 1. Blank text or text with no digits gives
    /// fallbackMinutes.
    /// </summary>
    public static int ParseDurationMinutes(string? durationText, int fallbackMinutes = 10)
    {
        if (string.IsNullOrWhiteSpace(durationText))
            return fallbackMinutes;

        var m = Regex.Match(durationText, @"(\d{1,3})");
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out var minutes))
            return fallbackMinutes;

        return Math.Clamp(minutes, 1, 180);
    }

    private static string BuildTranscript(IReadOnlyList<ChatMessage> messages)
    {
        var sb = new StringBuilder();
        foreach (var m in messages)
        {
            // The role match is case-sensitive. Only exact "user" and "assistant" are renamed,
            // other roles are upper-cased, and a null role becomes OTHER.
            var role = m.Role switch
            {
                "user" => "STUDENT",
                "assistant" => "PANEL",
                _ => m.Role?.ToUpperInvariant() ?? "OTHER"
            };
            // Normalizing collapses newlines to spaces, so each message takes exactly one
            // transcript line, and empty messages are skipped.
            var text = NormalizeText(m.Content);
            if (text.Length == 0)
                continue;
            // Each message is cut to 600 characters, and the whole transcript to 8000, to bound
            // the request size.
            if (text.Length > 600)
                text = text[..600] + "…";
            sb.AppendLine($"{role}: {text}");
        }

        var transcript = sb.ToString().Trim();
        return transcript.Length > 8000 ? transcript[..8000] + "\n…" : transcript;
    }

    private static string BuildPrompt(string scenario, string topic, string aiRole, string transcript) =>
        $"/stage_feedback StagePro {scenario} on \"{topic}\" (AI role: {aiRole}).\n\nTRANSCRIPT:\n{transcript}";

    /// <summary>
    /// Expects a plain-text reply with lines such as "CLARITY: 4", "OVERALL: …" and a "STRENGTHS"
    /// header followed by bullet lines. Labels are matched case-insensitively at line starts, and
    /// Windows line endings are folded to '\n' first.
    /// </summary>
    private static StageProFeedbackSummary? ParseSummary(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var normalized = text.Replace("\r\n", "\n").Trim();
        var overall = ExtractSection(normalized, "OVERALL");
        var tip = ExtractSection(normalized, "TIP");
        var clarity = ParseStar(normalized, "CLARITY");
        var confidence = ParseStar(normalized, "CONFIDENCE");
        var content = ParseStar(normalized, "CONTENT");
        var strengths = ParseBullets(normalized, "STRENGTHS", "IMPROVE");
        var improvements = ParseBullets(normalized, "IMPROVE", "TIP");

        // The reply is rejected only when every main part is missing. Content stars and the tip
        // alone are not enough to keep it.
        if (string.IsNullOrWhiteSpace(overall) &&
            strengths.Count == 0 &&
            improvements.Count == 0 &&
            !clarity.HasValue &&
            !confidence.HasValue)
            return null;

        // Missing pieces get generic text or 3 stars, and bullets are cut to four.
        return new StageProFeedbackSummary
        {
            Overall = string.IsNullOrWhiteSpace(overall) ? "Feedback generated from your StagePro session." : overall.Trim(),
            Tip = string.IsNullOrWhiteSpace(tip)
                ? "Rehearse one stronger opening and one deeper follow-up answer before the next run."
                : tip.Trim(),
            Strengths = strengths.Count > 0 ? strengths.Take(4).ToList() : ["You completed a StagePro practice round."],
            Improvements = improvements.Count > 0 ? improvements.Take(4).ToList() : ["Add more structured detail in your next answers."],
            ClarityStars = clarity ?? 3,
            ConfidenceStars = confidence ?? 3,
            ContentStars = content ?? 3
        };
    }

    /// <summary>
    /// The reply's text wins whenever it is present. Its stars are trusted fully only when local
    /// clarity or content reached 3.
    /// </summary>
    private static StageProFeedbackSummary MergeWithHeuristic(StageProFeedbackSummary? ai, StageProFeedbackSummary heuristic)
    {
        if (ai == null)
            return heuristic;

        // Heuristic trust pass: no real turns → keep zero (never accept model inflation).
        if (heuristic.ClarityStars == 0 && heuristic.ConfidenceStars == 0 && heuristic.ContentStars == 0)
            return heuristic;

        // ParseSummary defaults missing stars to 3, so these values are always set.
        var clarity = ai.ClarityStars;
        var confidence = ai.ConfidenceStars;
        var content = ai.ContentStars;

        // Example: local clarity 2 and content 2 make the local score weak, so a reply clarity of
        // 5 becomes min(5, 2+1) = 3.
        var strongHeuristic = heuristic.ContentStars >= 3 || heuristic.ClarityStars >= 3;
        if (!strongHeuristic)
        {
            if (heuristic.ClarityStars <= 2)
                clarity = Math.Min(clarity, heuristic.ClarityStars + 1);
            if (heuristic.ConfidenceStars <= 2)
                confidence = Math.Min(confidence, heuristic.ConfidenceStars + 1);
            if (heuristic.ContentStars <= 2)
                content = Math.Min(content, Math.Max(1, heuristic.ContentStars + 1));
        }

        return new StageProFeedbackSummary
        {
            Overall = string.IsNullOrWhiteSpace(ai.Overall) ? heuristic.Overall : ai.Overall,
            Tip = string.IsNullOrWhiteSpace(ai.Tip) ? heuristic.Tip : ai.Tip,
            Strengths = ai.Strengths.Count > 0 ? ai.Strengths : heuristic.Strengths,
            Improvements = ai.Improvements.Count > 0 ? ai.Improvements : heuristic.Improvements,
            ClarityStars = Math.Clamp(clarity, 1, 5),
            ConfidenceStars = Math.Clamp(confidence, 1, 5),
            ContentStars = Math.Clamp(content, 1, 5)
        };
    }

    /// <summary>
    /// Captures everything after "LABEL:" up to the next line that starts with a known label and
    /// colon, or to the end of text. Singleline lets the capture span several lines, and the lazy
    /// match stops at the first such boundary.
    /// </summary>
    private static string? ExtractSection(string text, string label)
    {
        var pattern = $@"^{Regex.Escape(label)}\s*:\s*(.+?)(?=\n(?:OVERALL|CLARITY|CONFIDENCE|CONTENT|STRENGTHS|IMPROVE|TIP)\s*:|\z)";
        var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    private static int? ParseStar(string text, string label)
    {
        // Takes only a single digit 1–5 right after the colon, so "CLARITY: 4/5" gives 4, while
        // "CLARITY: 45" or "CLARITY: 0" gives null.
        var m = Regex.Match(text, $@"^{Regex.Escape(label)}\s*:\s*([1-5])\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }

    private static List<string> ParseBullets(string text, string sectionLabel, string stopLabel)
    {
        // The section header may omit its colon but must end its line. The body runs until a line
        // beginning with stopLabel and a colon, or to the end of text.
        var pattern = $@"^{Regex.Escape(sectionLabel)}\s*:?\s*\n(?<body>.*?)(?=^\s*{Regex.Escape(stopLabel)}\s*:|\z)";
        var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
        if (!m.Success)
            return [];

        // Strips a leading "-", "*" or "•" marker and drops lines of two characters or fewer. It
        // also drops lines that are themselves labels, and keeps at most five.
        return
        [
            ..m.Groups["body"].Value
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => Regex.Replace(line, @"^[-*•]\s*", "").Trim())
                .Where(line => line.Length > 2)
                .Where(line => !Regex.IsMatch(line, @"^(OVERALL|CLARITY|CONFIDENCE|CONTENT|STRENGTHS|IMPROVE|TIP)\s*:", RegexOptions.IgnoreCase))
                .Take(5)
        ];
    }

    /// <summary>
    /// This is the only builder that produces zero stars. MergeWithHeuristic relies on that
    /// all-zero pattern to refuse inflated scores from the reply.
    /// </summary>
    private static StageProFeedbackSummary NoAnswerSummary(string scenario, string topic, string aiRole)
    {
        var run = string.IsNullOrWhiteSpace(topic) ? scenario : $"{scenario} on {topic}";
        var role = string.IsNullOrWhiteSpace(aiRole) ? "panel" : aiRole.Trim().ToLowerInvariant();
        return new StageProFeedbackSummary
        {
            Overall =
                $"No student speech was recorded in this {run} round. Scores stay at zero because there was nothing to judge. Start again, speak (or type) your answers to the {role}, then leave for feedback.",
            Tip =
                "Next run: when the AI cues you, speak your opening out loud (or type it), then continue for a few turns before exiting.",
            Strengths = Array.Empty<string>(),
            Improvements =
            [
                "You need at least one spoken or typed answer before StagePro can score clarity, confidence, or content.",
                "Stay for several turns so follow-ups can be judged — leaving with zero answers produces no real feedback."
            ],
            ClarityStars = 0,
            ConfidenceStars = 0,
            ContentStars = 0
        };
    }

    /// <summary>
    /// Only messages whose role is "user", in any case, are checked, after whitespace is
    /// normalized.
    /// </summary>
    public static int CountMeaningfulUserTurns(IReadOnlyList<ChatMessage> messages) =>
        messages
            .Where(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))
            .Count(m => IsMeaningfulStudentContent(NormalizeText(m.Content)));

    /// <summary>
    /// Rejects blanks and anything shorter than two characters, so "7" fails. It also rejects text
    /// without a letter, so "42" fails, and a fixed set of filler words matched after lower-casing.
    /// </summary>
    private static bool IsMeaningfulStudentContent(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var t = text.Trim();
        if (t.Length < 2)
            return false;

        // Must contain at least one letter or digit
        if (!t.Any(char.IsLetterOrDigit))
            return false;

        // Filler / non-answers
        var lower = t.ToLowerInvariant();
        // These fillers are compared against the whole trimmed text, so "ok thanks" still counts
        // as an answer.
        if (lower is "." or ".." or "..." or "ok" or "okay" or "k" or "no" or "yes" or "idk" or "hmm")
            return false;

        // At least one word and at least one letter
        var words = WordCount(t);
        return words >= 1 && t.Any(char.IsLetter);
    }

    /// <summary>
    /// Checks run in priority order, so the first matching condition picks the note. For example,
    /// an off-topic short run reports the topic problem before brevity.
    /// </summary>
    private static string BuildOverallNote(string scenario, string topic, string aiRole, int turns, double avgWords, int maxWords, int briefHits)
    {
        var run = string.IsNullOrWhiteSpace(topic) ? scenario : $"{scenario} on {topic}";
        if (turns <= 1)
            return $"This {run} round ended very early, so feedback is limited. Complete a fuller run with the {aiRole.ToLowerInvariant()} so we can judge depth, clarity, and follow-up handling.";
        if (briefHits == 0 && !string.IsNullOrWhiteSpace(topic))
            return $"You stayed in the {run} practice, but your answers rarely tied back to {topic}. Next round, name the topic early and keep each reply anchored to it.";
        if (avgWords < 10)
            return $"You engaged in the {run} practice, but many answers were too brief to show real reasoning. Aim for clearer structure: point, reason, and a short example.";
        if (avgWords < 20)
            return $"You handled the {run} practice with decent control. The next gain is fuller replies when the {aiRole.ToLowerInvariant()} probes — define, justify, then give one concrete example.";
        if (maxWords >= 35)
            return $"You showed a solid {run} performance. Your stronger answers had enough detail to sound closer to a real exam, seminar, or discussion response.";
        return $"This {run} session was generally steady. You responded to prompts and showed working knowledge, but depth, delivery, and follow-through can still improve under pressure.";
    }

    /// <summary>
    /// Adds up to four evidence-based points, then one of two fallbacks when none applied, and
    /// returns at most three.
    /// </summary>
    private static IReadOnlyList<string> BuildStrengths(string scenario, string topic, int turns, double avgWords, int maxWords, int briefHits)
    {
        var points = new List<string>();
        if (turns >= 3)
            points.Add($"You stayed in the exchange for {turns} student turns instead of stopping after the opener.");
        if (avgWords >= 14)
            points.Add("Several answers had enough substance to move beyond one-line replies.");
        if (maxWords >= 28)
            points.Add("At least one response showed strong expansion when you were pressed.");
        if (briefHits >= 2 && !string.IsNullOrWhiteSpace(topic))
            points.Add($"You referenced {topic} more than once, which keeps the performance on brief.");
        // Scenario names are matched exactly, so any other value, including differently cased
        // ones, uses the generic line.
        if (turns >= 2 && points.Count == 0)
            points.Add(scenario switch
            {
                "Viva" => "You stayed in exam-answer mode rather than casual chat.",
                "Seminar" => "You stayed in presentation mode rather than fully casual chat.",
                "GD" => "You engaged the discussion format instead of delivering a memorized monologue.",
                _ => "You kept the practice flowing instead of freezing after the first prompt."
            });

        if (points.Count == 0)
            points.Add("You gave at least one real answer — keep building length and structure next time.");

        return points.Take(3).ToList();
    }

    /// <summary>
    /// The scenario-specific point is appended last, so it is dropped whenever three earlier points
    /// already qualify.
    /// </summary>
    private static IReadOnlyList<string> BuildImprovements(string scenario, string topic, int turns, double avgWords, int shortTurns, int hedgeTurns, int briefHits)
    {
        var points = new List<string>();
        if (turns < 3)
            points.Add("Stay longer so follow-up pressure is tested, not only your opening answer.");
        // Integer division makes the short-turn threshold 1 for up to three turns. For example, 2
        // of 5 turns under 10 words triggers it.
        if (avgWords < 12 || shortTurns >= Math.Max(1, turns / 2))
            points.Add("Expand short answers into 2–4 linked points so your reasoning is visible.");
        if (hedgeTurns >= 1)
            points.Add("Cut filler openings and start with a clear claim or definition.");
        if (briefHits == 0 && !string.IsNullOrWhiteSpace(topic))
            points.Add($"Mention {topic} explicitly and keep each answer tied to that brief.");

        points.Add(scenario switch
        {
            "Viva" => "For technical probes: define → reason → example/application.",
            "Seminar" => "Use a clearer arc: main claim, supporting point, short close.",
            "GD" => "State a view, justify it, then link it back to the group topic.",
            _ => "Improve pace and cleaner closing lines so the performance feels finished."
        });

        return points.Distinct().Take(3).ToList();
    }

    private static string BuildTip(string scenario) => scenario switch
    {
        "Viva" => "Review technical depth: define, explain, and justify each answer in that order.",
        "Seminar" => "Tighten your narrative arc and anticipate audience questions before they are asked.",
        "GD" => "Make one clear point, then back it with a reason or example.",
        _ => "Focus on pace, energy, and sharper delivery so the performance feels stage-ready."
    };

    /// <summary>
    /// Splits the topic on anything outside a–z and 0–9 and keeps words of four or more characters.
    /// A turn counts when it contains at least two of those words, or the only one. For example,
    /// "AI ethics" yields just "ethics", while "machine learning basics" needs two of its three
    /// words.
    /// </summary>
    private static int CountBriefMentions(IReadOnlyList<string> userTexts, string topic)
    {
        if (string.IsNullOrWhiteSpace(topic) || userTexts.Count == 0)
            return 0;

        var tokens = Regex.Split(topic.ToLowerInvariant(), @"[^a-z0-9]+")
            .Where(t => t.Length >= 4)
            .Distinct()
            .ToList();
        if (tokens.Count == 0)
            return 0;

        return userTexts.Count(text =>
        {
            var lower = text.ToLowerInvariant();
            return tokens.Count(t => lower.Contains(t, StringComparison.Ordinal)) >= Math.Min(2, tokens.Count);
        });
    }

    /// <summary>
    /// Any turn of three words or fewer counts as hesitation, as does a longer one opening with "um
    /// " or "uh ". Filler words are matched against the whole text.
    /// </summary>
    private static bool IsHesitationTurn(string text)
    {
        var lower = text.ToLowerInvariant();
        return lower is "ok" or "no" or "okay" or "yes" or "hmm" or "idk" or "i don't know"
               || lower.StartsWith("um ", StringComparison.Ordinal)
               || lower.StartsWith("uh ", StringComparison.Ordinal)
               || WordCount(text) <= 3;
    }

    /// <summary>
    /// Trims the text and collapses every whitespace run to one space. Null becomes an empty
    /// string.
    /// </summary>
    private static string NormalizeText(string? text) =>
        Regex.Replace((text ?? "").Trim(), @"\s+", " ");

    /// <summary>
    /// Counts whitespace-separated pieces, so punctuation attached to a word does not add to the
    /// count.
    /// </summary>
    private static int WordCount(string text) =>
        Regex.Split(text.Trim(), @"\s+").Count(w => w.Length > 0);
}
