/*
 * Filters and interprets text from a language model for a children's logic-puzzle feature. It
 * decides whether puzzle, hint, answer and explanation strings are usable, trims scratch work and
 * echoed instructions, and reads grading verdicts. ExtractUserPuzzle and ScrubMetaFromPuzzle shape
 * puzzle text using IsMetaLine, the marker arrays and the cut regexes, then check the result with
 * IsPlayablePuzzle, LooksLikeMetaTalk and LooksLikeIncompleteDraft. ApplyGradeResult prefers
 * parsed fields and falls back to the raw reply through ExtractAnswerFromGrade,
 * ExtractExplanationFromGrade and ParseCorrectFlag, then checks the child's answer with
 * AnswersMatch. The only shared state is the static marker arrays and compiled regexes, which no
 * method writes, so the calls can be made in any order.
 */
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Cleans wrapper/meta text from AI logic-puzzle / sequence responses so kids see
/// a plain clue + question (+ answer when the puzzle includes one).
/// </summary>
public static class LogicPuzzleDisplay
{
    // Meta-commentary phrases (checked with Contains on lower-cased text)
    private static readonly string[] MetaStartMarkers =
    [
        "we need to provide",
        "puzzle only",
        "not the answer",
        "don't include the answer",
        "do not include the answer",
        "let's produce",
        "lets produce",
        "output format",
        "finish the example",
        "that would be the puzzle",
        "provide the puzzle only",
        "so we can",
        "the final output",
        "exactly one puzzle",
        "hint: <",
        "puzzle: <",
        "do not write the answer",
        // Model scratchpad leaking into Q&A, drafting, grading, and puzzle text
        "thinking aloud",
        "chain of thought",
        "let me think",
        "let's think",
        "lets think",
        "step by step",
        "step-by-step",
        "working through",
        "reasoning:",
        "my reasoning",
        "internal monologue",
        "as an ai",
        "i'll create",
        "i will create",
        "let me craft",
        "let me create",
        "here's how i",
        "here is how i",
        "provide clues",
        "provide 12 clues",
        "what do you notice next",
        "what do you notice",
        "then ask:",
        "then ask ",
        "write the clues",
        "give the clues",
        "create a logic grid",
        "set up a logic",
        "now invent",
        "draft the puzzle",
        "we need to grade",
        "grade their answer",
        "their answer is",
        "that is not a valid answer",
        "not a valid answer",
        "let's solve puzzle",
        "lets solve puzzle",
        "let's solve",
        "lets solve",
        "we need to determine",
        "we need to continue solving",
        "the user wants the continuation",
        "solve puzzle quickly",
        "we must output",
        "we must produce",
        "remainder to complete",
        "wait we already",
        "wait, we already",
        "so we need to adjust",
        "let's restructure",
        "lets restructure",
        "let me revise",
        "let me redo",
        "i need to fix",
        "actually wait",
        "oops,",
        "correction:",
        "revised clues",
        "new clues:",
        "better version",
        "start over",
        "rewrite the clues",
        "the correct answer is",
        "so the answer is",
        "therefore the answer",
        "hence the answer",
        "final answer:",
        "answer should be",
        "i conclude",
        "putting it together",
        "breaking it down",
        "first observe",
        "first, observe",
        "notice that each",
        "looking at the sequence",
        "looking at the pattern",
        "we need to ensure",
        "we must ensure",
        "puzzle text must",
        "must contain all clues",
        "we can separate",
        "we cannot have",
        "we must use punctuation",
        "punctuation to separate",
        "separate clues",
        "separate the clues",
        "no extra line break",
        "no line breaks",
        "extra line breaks",
        "line breaks",
        "use semicolons",
        "use commas",
        "and final question",
    ];

    // Any sentence containing these = remove it (meta instructions)
    private static readonly string[] MetaContainsMarkers =
    [
        " But we need ",
        " but we need ",
        " So we can ",
        " so we can ",
        " Let's produce",
        " Lets produce",
        " That would be the puzzle",
        " that would be the puzzle",
        " Output format",
        " Do NOT include",
        " Do not include",
        " Provide ",
        " provide ",
        " Then ask",
        " then ask",
        " What do you notice",
        " what do you notice",
        " --- What do you",
        " --- what do you",
        " Wait we ",
        " Wait, we ",
        " wait we ",
        " Let's restructure",
        " Lets restructure",
        " So we need to adjust",
        " so we need to adjust",
        " Actually wait",
        " actually wait",
        " Let me revise",
        " Let me redo",
    ];

    // Meta-commentary that often follows the real puzzle (trim from here onward)
    private static readonly Regex MetaCutRegex = new(
        @"\b(line\s*breaks?|semicolons?|punctuation to separate|separate (?:the )?clues|puzzle text must|we need to ensure|we must ensure|we can separate|we cannot have|we must use|must contain all clues|newlines?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// CutAtReasoningMarker uses this to cut text at the first reasoning phrase. The \b anchors on
    /// both ends and IgnoreCase mean "Final Answer" matches but "finalanswer" does not.
    /// </summary>
    private static readonly Regex ReasoningCutRegex = new(
        @"\b(let me think|let's think|step[- ]by[- ]step|chain of thought|working through|my reasoning|therefore the answer|so the answer is|the correct answer is|final answer|looking at the (?:sequence|pattern)|breaking it down|putting it together)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches any count, such as "provide 12 clues" or "Provide 5 clue". It is shared by
    /// LooksLikeMetaTalk, LooksLikeIncompleteDraft and IsMetaLine.
    /// </summary>
    private static readonly Regex MetaClueCountRegex = new(
        @"\bprovide\s+\d+\s+clues?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The \s+ also matches a line break, so "then\nask" counts.
    /// </summary>
    private static readonly Regex ThenAskRegex = new(
        @"\bthen\s+ask\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Setup counts like "5 people ... 5 drinks" copied from the request
    private static readonly Regex EmbeddedMetaCountRegex = new(
        @"\b\d+\s+people\b.+\b\d+\s+(drinks?|colors?|colour|houses?|animals?|pets?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// There is no Multiline option, so $ anchors at the end of the whole string. "… 7 furniture.
    /// Provide." matches, but a "provide" in the middle of the text does not.
    /// </summary>
    private static readonly Regex MetaProvideAtEndRegex = new(
        @"\bprovide\.?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Detects the local model copying ask instructions "<a puzzle with clues and a question>".</summary>
    private static readonly Regex PlaceholderOrInstructionRegex = new(
        @"^<[^>]+>$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Captures only the four verdict words after a "CORRECT:" label. For example, "CORRECT: Yes |
    /// ANSWER: red" captures "Yes", while "CORRECT: maybe" does not match at all.
    /// </summary>
    private static readonly Regex CorrectFlagRegex = new(
        @"\bCORRECT\s*:\s*(yes|no|true|false)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True if the model or parser echoed ask-format instructions as "data".</summary>
    public static bool LooksLikePlaceholder(string? text)
    {
        // Missing or blank text counts as a placeholder, so callers that reject placeholders also
        // reject empty input.
        if (string.IsNullOrWhiteSpace(text))
            return true;

        var t = text.Trim();
        // Matches the whole trimmed text wrapped in one pair of angle brackets, such as "<a puzzle
        // with clues and a question>".
        if (PlaceholderOrInstructionRegex.IsMatch(t))
            return true;

        // Literal instruction pairs from the ask prompt
        if (t.Contains('<') && t.Contains('>'))
            return true;

        return false;
    }

    /// <summary>
    /// Interprets a bare CORRECT verdict value from the grade line.
    /// VALIDATED RULE: NEVER treat placeholder instruction echoes as a verdict,
    /// NEVER treat an "X or Y" template as a verdict, and NEVER assume correct.
    /// Mentions of wrong/not-valid in the value => false.
    /// Only a clear yes/true (with no contradicting negative) => true.
    /// </summary>
    public static bool? ParseCorrectValue(string? val)
    {
        // Null means "no verdict". It is kept distinct from false so callers can tell an unknown
        // grade from a wrong answer.
        if (string.IsNullOrWhiteSpace(val))
            return null;

        var t = val.Trim();
        // An echoed template such as "<yes or no>" is not treated as a decision.
        if (LooksLikePlaceholder(t))
            return null;

        // "yes or no" template — NOT a decision
        if (Regex.IsMatch(t, @"^yes\s+or\s+no\b", RegexOptions.IgnoreCase))
            return null;

        // The checks below run in a fixed order: a leading no/false, then negative wording
        // anywhere, then a leading yes/true. A negative always wins over a yes.
        var lower = t.ToLowerInvariant();

        // A leading "no" or "false" decides at once. For example, "No, it is the blue house"
        // returns false.
        if (Regex.IsMatch(lower, @"^(no|false)\b"))
            return false;

        // Negative words anywhere override a leading yes. For example, "yes, but the color is
        // wrong" matches \bwrong\b and returns false before the yes check runs.
        if (lower.Contains("incorrect", StringComparison.Ordinal)
            || lower.Contains("not correct", StringComparison.Ordinal)
            || lower.Contains("not quite", StringComparison.Ordinal)
            || lower.Contains("not right", StringComparison.Ordinal)
            || Regex.IsMatch(lower, @"\bwrong\b"))
            return false;

        // Only a value that starts with yes or true becomes true. Because of the word boundary,
        // "trueish" does not count.
        if (Regex.IsMatch(lower, @"^(yes|true)\b"))
            return true;

        // Anything else, including a bare "correct" or "maybe", stays unknown.
        return null;
    }

    /// <summary>Interprets the grading line used by the logic-puzzle Q&A flow. Returns null when unknown.</summary>
    public static bool? ParseCorrectFlag(string? text)
    {
        // Blank grading text gives an unknown verdict, not false.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Searches anywhere in the text. The captured word can only be yes, no, true or false, so
        // ParseCorrectValue maps it straight to true or false.
        var m = CorrectFlagRegex.Match(text);
        if (m.Success)
            return ParseCorrectValue(m.Groups[1].Value);

        // Used only when no labeled verdict exists. This fallback can only produce false; phrases
        // never yield true, and silence stays null.
        var lower = text.ToLowerInvariant();
        if (lower.Contains("not a valid answer", StringComparison.Ordinal)
            || lower.Contains("that is not correct", StringComparison.Ordinal)
            || lower.Contains("not quite right", StringComparison.Ordinal)
            || Regex.IsMatch(lower, @"\bincorrect\b"))
            return false;

        if (Regex.IsMatch(lower, @"\bCORRECT\s*:\s*no\b"))
            return false;

        // No recognizable verdict means unknown.
        return null;
    }

    /// <summary>
    /// Returns the hint text without a leading "Hint:" label, or null when the text is missing, an
    /// echoed template or model self-talk.
    /// </summary>
    public static string? CleanHint(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var t = text.Trim();
        if (LooksLikePlaceholder(t) || LooksLikeMetaTalk(t))
            return null;

        // For example, "Hint: look at the colors" becomes "look at the colors". The checks run
        // again because a bare "Hint:" leaves an empty string.
        t = Regex.Replace(t, @"^\s*hint\s*:\s*", "", RegexOptions.IgnoreCase).Trim();
        if (t.Length == 0 || LooksLikePlaceholder(t) || LooksLikeMetaTalk(t))
            return null;

        return t;
    }

    /// <summary>
    /// Returns a short trimmed answer, or null for blank, placeholder or meta text.
    /// </summary>
    public static string? ScrubAnswer(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var t = text.Trim();
        if (LooksLikePlaceholder(t) || LooksLikeMetaTalk(t))
            return null;

        // Anything over 120 characters is treated as not a short answer and dropped.
        if (t.Length > 120)
            return null;

        return t;
    }

    /// <summary>
    /// Pulls the value after an "ANSWER:" label in the raw grading reply and passes it through
    /// ScrubAnswer.
    /// </summary>
    public static string? ExtractAnswerFromGrade(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // The value ends at a pipe or a newline. For example, "CORRECT: no | ANSWER: the red house
        // | EXPLANATION: …" captures "the red house ", which is then trimmed.
        var m = Regex.Match(raw, @"ANSWER\s*:\s*([^|\n]+)", RegexOptions.IgnoreCase);
        if (!m.Success)
            return null;

        return ScrubAnswer(m.Groups[1].Value.Trim());
    }

    /// <summary>
    /// Pulls the value after an "EXPLANATION:" label and cleans it with ScrubExplanation.
    /// </summary>
    public static string? ExtractExplanationFromGrade(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // The lazy capture stops at the next known label, a pipe, or the end of the input.
        // Singleline lets it span lines, so "EXPLANATION: Red is first.\nHINT: x" yields "Red is
        // first.".
        var m = Regex.Match(
            raw,
            @"EXPLANATION\s*:\s*(.+?)(?=\s*(?:PUZZLE|HINT|CORRECT|ANSWER|EXPLANATION):|\||\z)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!m.Success)
            return null;

        return ScrubExplanation(m.Groups[1].Value.Trim());
    }

    /// <summary>
    /// Applies structured AI grading output. When the child's answer is given it must match
    /// the expected answer; a clear "no" from the AI is never overridden.
    /// </summary>
    public static LogicPuzzleData ApplyGradeResult(
        LogicPuzzleData parsed,
        string? raw,
        LogicPuzzleData prior,
        string? userAnswer = null)
    {
        // Parsed fields win. The raw reply is used when a parsed value is missing or fails
        // scrubbing, so a meta-talk parsed answer falls back to the labeled raw line.
        var ans = ScrubAnswer(parsed.Answer) ?? ExtractAnswerFromGrade(raw);
        var expl = ScrubExplanation(parsed.Explanation) ?? ExtractExplanationFromGrade(raw);

        // A parsed verdict takes priority over scanning the raw text, and it may still be null
        // here.
        bool? aiVerdict = parsed.IsCorrect ?? ParseCorrectFlag(raw);

        // When the child typed an answer, the local comparison can override the model's verdict.
        // It can turn null or true into false, and null into true, but never false into true.
        if (!string.IsNullOrWhiteSpace(userAnswer))
        {
            // With no expected answer to compare against, or on a mismatch, the verdict is false
            // even if the model said yes.
            if (string.IsNullOrWhiteSpace(ans) || !AnswersMatch(userAnswer, ans))
            {
                aiVerdict = false;
            }
            else if (aiVerdict != false)
            {
                // A match combined with a true or unknown verdict becomes true. For example, user
                // "red house", expected "the red house" and model null gives true.
                aiVerdict = true;
            }
        }

        // Keep the current puzzle clue — never swap in a line from the grade echo.
        var merged = prior with
        {
            IsCorrect = aiVerdict,
            Answer = ans,
            Explanation = expl,
            Puzzle = prior.Puzzle,
            Hint = string.IsNullOrWhiteSpace(parsed.Hint) ? prior.Hint : parsed.Hint,
        };
        // Answer and Explanation take the newly derived values even when those are null, so any
        // earlier values in prior are replaced. Hint keeps the prior value only when the parsed
        // hint is blank.
        return merged;
    }

    /// <summary>
    /// Lower-cases the text and turns each character that is neither a word character nor
    /// whitespace into a space. For example, "The Red-House!" becomes "the red house ", which is
    /// why callers trim afterward.
    /// </summary>
    private static string Normalize(string s)
    {
        var x = s.Trim().ToLowerInvariant();
        x = Regex.Replace(x, @"[^\w\s]", " ");
        return x;
    }

    /// <summary>
    /// Builds the set of distinct words of two or more characters, so one-letter words drop out and
    /// repeats collapse. For example, "A red, red house" gives {red, house}.
    /// </summary>
    private static HashSet<string> Tokens(string s)
    {
        var parts = Normalize(s).Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Where(p => p.Length >= 2).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Lenient match for logic-puzzle Q&A: exact, single word, or enough token overlap.</summary>
    private static bool AnswersMatch(string user, string expected)
    {
        // The exact comparison ignores case and punctuation, so "Red house!" equals "red house.".
        var u = Normalize(user).Trim();
        var e = Normalize(expected).Trim();
        if (u.Length == 0 || e.Length == 0)
            return false;
        if (u == e)
            return true;

        var userToks = Tokens(user);
        var expToks = Tokens(expected);
        // Inputs made only of one-letter words, such as "a" against "b", have no tokens and never
        // match.
        if (userToks.Count == 0 || expToks.Count == 0)
            return false;

        // Single-word answer: accept if that word appears in the answer line
        if (userToks.Count == 1 && expToks.Count >= 2)
        {
            // A lone word must appear in the expected answer and be at least three letters long.
            // For example, "red" matches "the red house", while a two-letter word like "no" never
            // passes this way.
            var only = userToks.First();
            return expToks.Contains(only) && only.Length >= 3;
        }

        // needed is half the user's tokens, rounded up. User {the, cat} against expected {cat}
        // gives common 1, needed 1 and a one-token expected answer, so it matches. User {red,
        // house, on, left} against {red, house} gives common 2 and needed 2, so it also matches.
        var common = userToks.Count(expToks.Contains);
        var needed = Math.Max(1, (userToks.Count + 1) / 2);
        // Matching needs at least two shared tokens unless the expected answer has a single token.
        // With user {red, house} and expected {the, red, house}: common = 2 and needed = 1,
        // so it matches. With user {blue, house}: common = 1 and the expected answer has 3 tokens,
        // so it fails.
        return common >= needed && (common >= 2 || expToks.Count <= 1);
    }

    /// <summary>True if text reads like the model talking to itself instead of an answer to the child.</summary>
    public static bool LooksLikeMetaTalk(string? text)
    {
        // Blank text is not meta talk here, unlike LooksLikeIncompleteDraft, which treats blank as
        // incomplete.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var lower = text.ToLowerInvariant();
        // Markers are plain substrings with no word boundaries, so a marker inside a longer phrase
        // also counts. For example, "also we can" contains "so we can".
        if (MetaStartMarkers.Any(m => lower.Contains(m, StringComparison.Ordinal)))
            return true;
        if (lower.Contains("but we need", StringComparison.Ordinal))
            return true;
        if (lower.Contains("so we can finish", StringComparison.Ordinal))
            return true;
        // These regexes run on the original text and are case-insensitive themselves.
        if (MetaClueCountRegex.IsMatch(text)
            || ThenAskRegex.IsMatch(text)
            || MetaProvideAtEndRegex.IsMatch(text))
            return true;
        // The three words only need to appear somewhere in the text, not next to each other.
        if (lower.Contains("puzzle", StringComparison.Ordinal) &&
            lower.Contains("format", StringComparison.Ordinal) &&
            lower.Contains("answer", StringComparison.Ordinal))
            return true;

        return false;
    }

    /// <summary>
    /// Detects a puzzle that contains extracted instructions (e.g. "...7 furniture. Provide.")
    /// instead of plain clues + one question.
    /// </summary>
    public static bool LooksLikeIncompleteDraft(string? text)
    {
        // A missing puzzle counts as an unfinished draft.
        if (string.IsNullOrWhiteSpace(text))
            return true;

        if (MetaClueCountRegex.IsMatch(text))
            return true;
        if (ThenAskRegex.IsMatch(text))
            return true;
        if (MetaProvideAtEndRegex.IsMatch(text))
            return true;
        // The "N people … N drinks" pattern must lie on one line, because . does not cross
        // newlines. It flags the text only when fewer than three listed clues or real sentences
        // back it up.
        if (EmbeddedMetaCountRegex.IsMatch(text) && !HasEvidence(text))
            return true;

        var trimmed = text.Trim();
        // Short text mentioning "provide" in any case is treated as an instruction fragment.
        if (trimmed.Length < 50 && trimmed.Contains("provide", StringComparison.OrdinalIgnoreCase))
            return true;

        // A trailing ellipsis, either the single character or three dots, marks a cut-off reply.
        if (trimmed.EndsWith('…') || trimmed.EndsWith("..."))
            return true;

        var lower = trimmed.ToLowerInvariant();
        if (lower.Contains("wait we already", StringComparison.Ordinal)
            || lower.Contains("let's restructure", StringComparison.Ordinal)
            || lower.Contains("lets restructure", StringComparison.Ordinal)
            || lower.Contains("so we need to adjust", StringComparison.Ordinal)
            || lower.Contains("let me revise", StringComparison.Ordinal))
            return true;

        // Two separate "Clues:" blocks = scratch draft + final draft
        var clueHeaders = Regex.Matches(trimmed, @"^\s*clues?\s*:", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // Multiline anchors each "Clue:" or "Clues:" header at a line start. Two or more headers
        // mean a scratch draft plus a final one.
        if (clueHeaders.Count >= 2)
            return true;

        return false;
    }

    /// <summary>True when the text is a finished puzzle the player can read.</summary>
    public static bool IsPlayablePuzzle(string text)
    {
        // text must not be null, because Trim is called on it directly.
        var t = text.Trim();
        // Anything under 40 characters is too short to hold a scenario, clues and a question.
        if (t.Length < 40)
            return false;
        if (LooksLikeMetaTalk(t) || LooksLikeIncompleteDraft(t))
            return false;
        // A question mark, or at least three clues or sentences (HasEvidence), is required.
        if (!t.Contains('?') && !HasEvidence(t))
            return false;
        return true;
    }

    /// <summary>Rejects greetings and single-word stubs from being graded as real answers.</summary>
    public static bool LooksLikeNonsenseAnswer(string? answer, string puzzle)
    {
        // A null answer is treated as empty and rejected.
        var a = (answer ?? "").Trim();
        if (a.Length == 0)
            return true;

        // Answers made only of symbols, such as "?!", are rejected.
        if (!a.Any(char.IsLetterOrDigit))
            return true;

        // Only short single words with no digits are checked against the stub list, so "42" or "hi
        // there" pass. The comparison is case-insensitive because the word is lower-cased first.
        if (a.Length <= 12 && !a.Contains(' '))
        {
            if (!a.Any(char.IsDigit))
            {
                switch (a.ToLowerInvariant())
                {
                    case "hello":
                    case "hi":
                    case "ok":
                    case "no":
                    case "hey":
                    case "yes":
                    case "idk":
                    case "abc":
                    case "xxx":
                    case "???":
                    case "test":
                    case "okay":
                    case "help":
                    case "hint":
                    case "asdf":
                    case "abcd":
                    case "qwerty":
                        return true;
                }
            }
        }

        // A single word for a long multi-clue mystery is rejected only as a placeholder echo,
        // since a name or other one-word answer can be right.
        if (Regex.Split(a, @"\s+").Count(w => w.Length > 0) <= 1
            && puzzle.Contains("Clue", StringComparison.OrdinalIgnoreCase)
            && puzzle.Length > 120
            && LooksLikePlaceholder(a))
            return true;

        // Everything else counts as a real attempt, including one-word names. puzzle must not be
        // null, because Contains is called on it.
        return false;
    }

    /// <summary>
    /// Returns a child-facing message for an empty or symbols-only answer, and null otherwise.
    /// Stubs like "hi" return null here even though LooksLikeNonsenseAnswer rejects them.
    /// </summary>
    public static string? InvalidAnswerUserMessage(string? answer)
    {
        var a = (answer ?? "").Trim();
        if (a.Length == 0)
            return "Type your answer first.";

        if (!a.Any(char.IsLetterOrDigit))
            return "Enter a real answer using letters or numbers — special characters alone won't work.";

        return null;
    }

    /// <summary>
    /// Only extract real puzzle text from AI output. Never guess or downgrade to plain chat.
    /// </summary>
    public static string ExtractUserPuzzle(string raw)
    {
        // Returns an empty string, never null, when nothing usable is found.
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        // Line endings are unified first, so the "\n\n" stop in the PUZZLE pattern and the later
        // line split work on CRLF and CR input too.
        var t = raw.Replace("\r\n", "\n").Replace('\r', '\n').Trim();

        // Preferred: explicit PUZZLE: line (color-pair / word-puzzle format)
        var puzzleMatch = Regex.Match(
            t,
            @"PUZZLE:\s*(.+?)(?=\s*(?:HINT|CORRECT|ANSWER|EXPLANATION):|\||\n\n|\z)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // The PUZZLE capture ends at the next label, a pipe, a blank line or the end of the text.
        // For example, "PUZZLE: Ann has a cat.\nBen has a dog.\n\nHINT: …" keeps both clue lines.
        if (puzzleMatch.Success)
        {
            var p = ScrubMetaFromPuzzle(puzzleMatch.Groups[1].Value.Trim());
            // A labeled puzzle that fails the playable check falls through to the next strategy
            // instead of being returned.
            if (IsPlayablePuzzle(p))
                return p;
        }

        // Next: the last quoted question in the reply.
        var quoted = Regex.Matches(t, @"""([^""]{40,800}[?？])""");
        // Each match is 40 to 800 characters with no inner double quote, ending in an ASCII or
        // full-width question mark, inside double quotes.
        if (quoted.Count > 0)
        {
            // Only the last quoted match is tried, and it is not scrubbed. Earlier quoted
            // candidates are ignored even if the last one fails.
            var last = quoted[quoted.Count - 1].Groups[1].Value.Trim();
            if (IsPlayablePuzzle(last))
                return last;
        }

        // Otherwise keep the non-meta lines and scrub what is left.
        var lines = t.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !IsMetaLine(l))
            .ToList();
        // The remaining lines are joined with newlines and scrubbed, and an empty string is
        // returned unless the result is playable.
        var cleanedOnly = ScrubMetaFromPuzzle(string.Join("\n", lines));
        return IsPlayablePuzzle(cleanedOnly) ? cleanedOnly : "";
    }

    /// <summary>
    /// Checks the kept final clue block for leftover revision wording. Substrings count, so any
    /// word containing "restructure" trips it.
    /// </summary>
    private static bool HasMetaScratchModeling(string text)
    {
        var lower = text.ToLowerInvariant();
        return lower.Contains("wait we", StringComparison.Ordinal)
            || lower.Contains("restructure", StringComparison.Ordinal)
            || lower.Contains("need to adjust", StringComparison.Ordinal)
            || lower.Contains("let me revise", StringComparison.Ordinal);
    }

    /// <summary>Removes trailing / embedded model scratch work ("wait we already…") before a puzzle.</summary>
    public static string ScrubMetaFromPuzzle(string text)
    {
        // Blank input gives an empty string, matching what the final gate returns for rejected
        // text.
        if (string.IsNullOrWhiteSpace(text))
            return "";

        var t = text.Replace("\r\n", "\n").Replace('\r', '\n');

        // Several "Clues:" headers: keep the opening scenario and only the last clue block.
        var parts = Regex.Split(t, @"(?im)^\s*clues?\s*:\s*\n");
        // The split consumes each "Clue:" or "Clues:" header that sits alone on its line. parts[0]
        // is the text before the first header, so two or more parts means at least one header.
        if (parts.Length >= 2)
        {
            // The last clue block is treated as the final draft.
            var last = parts[parts.Length - 1].Trim();

            // Everything before the last clue header.
            var earlier = string.Join("\n", parts.Take(parts.Length - 1));

            var low = earlier.ToLowerInvariant();
            // The text is rebuilt only when the earlier text shows revision wording or there are
            // at least two headers (three parts). The last block must also have three clues or
            // sentences and no revision wording. Otherwise t is left as it was.
            if ((low.Contains("wait we", StringComparison.Ordinal)
                 || low.Contains("restructure", StringComparison.Ordinal)
                 || low.Contains("need to adjust", StringComparison.Ordinal)
                 || low.Contains("let me revise", StringComparison.Ordinal)
                 || parts.Length >= 3)
                && HasEvidence(last)
                && !HasMetaScratchModeling(last))
            {
                // First scenario / ask lines, without numbered clues from earlier drafts
                var earlierLines = earlier.Split('\n')
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !IsMetaLine(l) && !Regex.IsMatch(l, @"^\d+[\).]\s"))
                    .Take(8)
                    .ToList();
                // Up to eight earlier non-meta lines are kept as the scenario. Lines like "1) …"
                // or "2. …" from old drafts are dropped, but bulleted lines are not.
                var headEarlier = string.Join("\n", earlierLines).Trim();
                // The result has a single "Clues:" header, preceded by a blank line when scenario
                // text survives.
                t = string.IsNullOrWhiteSpace(headEarlier)
                    ? ("Clues:\n" + last)
                    : headEarlier + "\n\nClues:\n" + last;
            }
        }

        // Drop meta lines
        t = string.Join("\n", t.Split('\n').Where(line => !IsMetaLine(line)));

        // Cut off at first meta sentence (embedded after the clues)
        foreach (var marker in MetaContainsMarkers)
        {
            // The markers are tried in array order, not by position in the text. IndexOf returns
            // only the first occurrence of a marker, so a later occurrence of that same marker is
            // not searched.
            var idx = t.IndexOf(marker, StringComparison.Ordinal);
            // A hit at index 20 or earlier is skipped, so an opening that starts with a marker is
            // not cut to nothing, and the next marker is tried. Each marker starts with a space,
            // so it does not match at the very start of a line.
            if (idx > 20)
            {
                // Cuts only at the first qualifying marker; the break stops any further marker
                // cuts.
                t = t[..idx].Trim();
                break;
            }
        }

        // Wait / restructure chains inside the same message
        t = Regex.Replace(t,
            @"(?im)^\s*(wait\b|actually\b|oops\b|correction\b|let'?s restructure|lets restructure|so we need to adjust).*$",
            "");

        // Stop at PUZZLE / HINT extractor keywords left in text
        t = Regex.Replace(t, @"\bPUZZLE\s*:\s*", "", RegexOptions.IgnoreCase);
        // Singleline makes .* reach the end of the input, so a "HINT:" label and everything after
        // it is removed. A "PUZZLE:" label only loses the label itself.
        t = Regex.Replace(t, @"\bHINT\s*:.*$", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // Both cut helpers leave the text unchanged when their first match lies before index 40.
        t = CutAtMetaCut(t);
        t = CutAtReasoningMarker(t);
        // Runs of spaces or tabs become one space, and three or more newlines become a single
        // blank line.
        t = Regex.Replace(t, @"[ \t]{2,}", " ");
        t = Regex.Replace(t, @"\n{3,}", "\n\n").Trim();
        // A trailing "What do you notice next?" prompt is removed, with or without a leading dash
        // separator.
        t = Regex.Replace(t, @"\s*---?\s*What do you notice next\??\s*$", "", RegexOptions.IgnoreCase).Trim();
        t = Regex.Replace(t, @"\s*What do you notice next\??\s*$", "", RegexOptions.IgnoreCase).Trim();
        // Strips one pair of double quotes around the whole text.
        if (t.Length >= 2 && t.StartsWith('"') && t.EndsWith('"'))
            t = t[1..^1].Trim();
        // Returns the scrubbed text only if it passes both checks; anything still meta-like or
        // draft-like becomes an empty string.
        if (!LooksLikeMetaTalk(t) && !LooksLikeIncompleteDraft(t))
            return t;
        return "";
    }

    /// <summary>
    /// Regex.Match returns only the earliest hit. If that hit is before index 40, nothing is cut,
    /// even when a later hit exists.
    /// </summary>
    private static string CutAtMetaCut(string t)
    {
        var m = MetaCutRegex.Match(t);
        if (!m.Success || m.Index < 40)
            return t;

        var cut = m.Index;
        // LastIndexOfAny searches backward from just before the match. For example, a match at 60
        // with the last '.' at 52 keeps the first 53 characters. If the last terminator is at 20
        // or earlier, the cut falls exactly at the match.
        var before = t.LastIndexOfAny(['.', '!', '?', ';', '\n'], Math.Max(0, cut - 1));
        if (before > 20)
            cut = before + 1;

        return t[..cut].Trim();
    }

    /// <summary>
    /// Uses the same cut rules as CutAtMetaCut, applied with the reasoning-phrase regex.
    /// </summary>
    private static string CutAtReasoningMarker(string t)
    {
        var m = ReasoningCutRegex.Match(t);
        if (!m.Success || m.Index < 40)
            return t;

        var cut = m.Index;
        var before = t.LastIndexOfAny(['.', '!', '?', ';', '\n'], Math.Max(0, cut - 1));
        if (before > 20)
            cut = before + 1;

        return t[..cut].Trim();
    }

    /// <summary>
    /// Returns at most three sentences of explanation, or null when nothing usable remains.
    /// </summary>
    public static string? ScrubExplanation(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var t = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (LooksLikePlaceholder(t))
            return null;

        foreach (var marker in MetaContainsMarkers)
        {
            var idx = t.IndexOf(marker, StringComparison.Ordinal);
            // The threshold here is index 10 rather than the 20 used for puzzles, so short
            // explanations can still be cut.
            if (idx > 10)
            {
                t = t[..idx].Trim();
                break;
            }
        }

        // Meta lines are dropped before the content checks run.
        var body = string.Join("\n", t.Split('\n').Where(l => !IsMetaLine(l))).Trim();
        if (body.Length == 0 || LooksLikeMetaTalk(body) || LooksLikePlaceholder(body))
            return null;

        // A long body with three or more clues or sentences reads as a restated puzzle rather than
        // an explanation, so it is rejected.
        if (body.Length > 320 && HasEvidence(body))
            return null;

        // Splitting drops the original terminators, so "!" and "?" come back as "." when the
        // sentences are rejoined.
        var sentences = body.Split(['.', '!', '?'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0 && !LooksLikeMetaTalk(s))
            .Take(3)
            .ToList();
        if (sentences.Count == 0)
            return null;

        var joined = string.Join(". ", sentences);
        // For example, "Red is first! Blue is last" splits into two sentences and becomes "Red is
        // first. Blue is last.".
        if (!joined.EndsWith('.') && !joined.EndsWith('!') && !joined.EndsWith('?'))
            joined += ".";

        // Three long sentences can exceed the 400-character cap, in which case they are truncated
        // and an ellipsis is appended.
        if (joined.Length > 400)
            return joined[..400].TrimEnd() + "…";

        return joined;
    }

    private static bool IsMetaLine(string s)
    {
        var t = s.Trim();
        // A blank line is not meta, so line filters that use this method keep blank lines.
        if (t.Length == 0)
            return false;
        var lower = t.ToLowerInvariant();
        // Uses the same substring marker test as LooksLikeMetaTalk, followed by checks on how the
        // line starts.
        if (MetaStartMarkers.Any(m => lower.Contains(m, StringComparison.Ordinal)))
            return true;
        if (MetaClueCountRegex.IsMatch(t))
            return true;
        if (ThenAskRegex.IsMatch(t))
            return true;
        if (lower.StartsWith("output format", StringComparison.Ordinal))
            return true;
        // Any line opening with "let's" or "lets" is treated as model talk, whatever follows.
        if (lower.StartsWith("let's ", StringComparison.Ordinal) || lower.StartsWith("lets ", StringComparison.Ordinal))
            return true;
        if (lower.StartsWith("so we ", StringComparison.Ordinal) || lower.StartsWith("but we ", StringComparison.Ordinal))
            return true;
        if (lower.StartsWith("provide ", StringComparison.Ordinal))
            return true;
        if (lower.StartsWith("wait ", StringComparison.Ordinal) || lower.StartsWith("wait,", StringComparison.Ordinal))
            return true;
        if (lower.StartsWith("actually ", StringComparison.Ordinal) || lower.StartsWith("oops", StringComparison.Ordinal))
            return true;
        if (lower.Contains("restructure", StringComparison.Ordinal) || lower.Contains("need to adjust", StringComparison.Ordinal))
            return true;
        // Catches echoed template lines such as "Puzzle: <…>" or "hint: <…>".
        if (Regex.IsMatch(t, @"^\s*(puzzle|hint)\s*:\s*<", RegexOptions.IgnoreCase))
            return true;
        return false;
    }

    /// <summary>At least three listed clues or three real sentences.</summary>
    private static bool HasEvidence(string t)
    {
        var clues = t.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();
        // Counts lines that start with "1.", "2)", "-", "*" or "•" followed by whitespace and at
        // least two more characters. Three such lines are enough.
        if (clues.Count(l => Regex.IsMatch(l, @"^(\d+[\).]|[-*•])\s+\S.+")) >= 3)
            return true;

        // Otherwise it needs three pieces longer than 12 characters after splitting on '.', '!'
        // and '?'. For example, "Ann sits left of Ben. Cat is not at the end. Who sits in the
        // middle?" yields three.
        var sentences = t.Split(['.', '!', '?'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 12)
            .ToList();
        return sentences.Count >= 3;
    }
}
