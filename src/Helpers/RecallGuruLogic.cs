/*
 * Classifies a learner's free-text replies in a passage-recall exercise, cleans AI-produced
 * passages, and scores a recall against the original. The reply helpers decide whether the user
 * wants a generated passage, will paste one, or gave a timer value. ExtractPassage strips SSML,
 * markers and headings, then uses IsFailedPassage and LooksIncomplete to reject error text or
 * truncated passages. ComputeAccuracy blends a word-overlap F1 with a character-level Levenshtein
 * similarity over Normalize'd text, and BuildComparisonMarkdown lists matched, missing and extra
 * words. All members are static and share no state.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

public static class RecallGuruLogic
{
    public static bool WantsGenerate(string input)
    {
        var t = input.Trim().ToLowerInvariant();
        // Matching is by prefix or substring, so "regenerate please" also returns true.
        if (t.StartsWith("gen") || t.Contains("generate")) return true;
        // "create" counts only when the reply does not also mention pasting.
        if (t.Contains("create") && !t.Contains("paste")) return true;
        return t.Contains("make") && (t.Contains("passage") || t.Contains("for me"));
    }

    public static bool UserWillPaste(string input)
    {
        var t = input.Trim().ToLowerInvariant();
        // All tests are substrings, so one reply can satisfy both this and WantsGenerate; for
        // example "generate a text" matches "generate" there and "text" here.
        return t == "n" || t == "no" || t.StartsWith("paste")
            || t.Contains("paste") || t.Contains("i will") || t.Contains("i'll")
            || t.Contains("here is") || t.Contains("here's") || t.Contains("text");
    }

    public static bool IsWorkflowCommand(string input)
    {
        var t = input.Trim().ToLowerInvariant();
        // An empty reply is treated as a command, never as content.
        if (t.Length == 0) return true;
        if (WantsGenerate(t) || UserWillPaste(t)) return true;
        return t is "default" or "ok" or "no" or "okay" or "skip" or "yes" or "d" or "n" or "y";
    }

    public static bool IsValidMemorizePassage(string input)
    {
        var t = (input ?? "").Trim();
        // Anything under 20 characters is rejected regardless of its word count.
        if (t.Length < 20) return false;
        var words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only a short reply is checked as a command; a longer passage may mention any word.
        if (words.Length < 10 && IsWorkflowCommand(t)) return false;
        // Reaching here, a text of 10 or more words has skipped the command check; it still needs
        // at least 4 words, so "supercalifragilistic word" fails.
        return words.Length >= 4;
    }

    /// <summary>Parses read timer (seconds). Default 30, range 5–120 (2 min max).</summary>
    public static int? ResolveReadSeconds(string input)
    {
        // The clamp note is dropped; null means no usable number was found.
        return TryResolveReadSeconds(input, out var seconds, out _) ? seconds : null;
    }

    public static bool TryResolveReadSeconds(string input, out int seconds, out string? clampNote)
    {
        seconds = 0;
        clampNote = null;
        var t = input.Trim().ToLowerInvariant();
        // These words mean the 30-second default, but "yes" and "y" are absent and fall through to
        // the digit search.
        if (t is "default" or "d" or "ok" or "okay" or "skip") { seconds = 30; return true; }
        // Searches the raw input for the first run of up to three digits, and units are not read.
        // "45 seconds" gives 45, "1500" gives 150 and then 120, and "2 min" gives 2 and then 5
        // with the minimum note.
        var m = Regex.Match(input, @"(\d{1,3})");
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out var raw)) return false;
        seconds = Math.Clamp(raw, 5, 120);
        // The note is chosen from the unclamped value, so it is set only when clamping changed the
        // number.
        if (raw > 120)
            clampNote = "Maximum allowed timer is 120 seconds. Setting timer to 120s.";
        else if (raw < 5)
            clampNote = "Minimum allowed timer is 5 seconds. Setting timer to 5s.";
        return true;
    }

    public static string CleanTopicDisplay(string topic)
    {
        var t = (topic ?? "").Trim();
        // Runs of three quote marks shrink first, and the loop then halves doubled double quotes
        // until none remain. `""""Topic""""` becomes `""Topic""`, then `"Topic"`, and finally
        // Topic after the outer trim.
        t = t.Replace("\"\"\"", "\"").Replace("'''", "'");
        while (t.Contains("\"\"", StringComparison.Ordinal))
            t = t.Replace("\"\"", "\"");
        return t.Trim().Trim('"', '\'');
    }

    public static bool IsFailedPassage(string text)
    {
        var t = text.Trim().ToLowerInvariant();
        if (t.Length == 0) return true;
        // These are substring checks, so a real passage containing "please try again" or "service
        // is" is also rejected.
        return t.Contains("temporarily unavailable")
            || t.Contains("could not generate")
            || t.Contains("unable to generate")
            || t.Contains("please try again")
            || t.Contains("service is")
            || t.Contains("no response");
    }

    /// <summary>Detects mid-sentence cutoffs so Recall Guru does not compare half a passage.</summary>
    public static bool LooksIncomplete(string text)
    {
        // Whitespace is collapsed first so that splitting on single spaces yields the words.
        var t = Regex.Replace((text ?? "").Trim(), @"\s+", " ");
        if (t.Length == 0) return true;

        var words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Under 55 words counts as incomplete, so shorter passages never leave ExtractPassage.
        if (words.Length < 55) return true;

        // The text must end in sentence punctuation, optionally followed by closing quotes or
        // brackets. `He left.")` passes, while `He left` fails.
        if (!Regex.IsMatch(t, @"[.!?…][""'»”’)]*\s*$"))
            return true;

        if (Regex.IsMatch(t, @"\b(the|a|an|and|or|of|to|for|in|on|at|by|with|from|that|which|this|these|those|is|are|was|were|be|been|being|states?|says?|means?)\s*$", RegexOptions.IgnoreCase))
            return true;

        return false;
    }

    public static string ExtractPassage(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.Length == 0) return "";

        // The marker-based extraction is preferred; the regex clean-up below serves as the
        // fallback candidate.
        var fromMarkers = TalkWithAiResponses.RecallGuruPassageFromRaw(trimmed).Trim();
        // Each speak block becomes its plain text padded with spaces so neighbouring words don't
        // fuse. Singleline lets a block span lines, and the lazy match keeps separate blocks
        // apart.
        var cleaned = Regex.Replace(trimmed, @"(?is)<speak[^>]*>(.*?)</speak>", m =>
            " " + TalkWithAiResponses.StripSsmlToPlain(m.Groups[1].Value) + " ");
        cleaned = Regex.Replace(cleaned, @"(?i)---SPOKEN_SSML---|---SPOKEN---|---DETAIL---", " ");
        // Multiline lets ^ match every line, and this has to run before the whitespace collapse
        // below removes the newlines.
        cleaned = Regex.Replace(cleaned, @"(?m)^#{1,6}\s+", "");
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();

        // The marker result wins if it has 40 or more characters, then the cleaned text, then any
        // non-empty marker result, and finally the cleaned text.
        var candidate = fromMarkers.Length >= 40 ? fromMarkers
            : cleaned.Length >= 40 ? cleaned
            : fromMarkers.Length > 0 ? fromMarkers : cleaned;

        candidate = candidate.Trim();
        if (candidate.Length == 0) return "";
        // An empty return is the single signal for no usable passage.
        if (IsFailedPassage(candidate)) return "";
        if (LooksIncomplete(candidate)) return "";
        if (candidate.Length < 24 && candidate.Contains('?') && !candidate.Contains('.'))
            return "";

        // The disclaimer is removed after validation, so its words were counted toward the 55-word
        // minimum.
        candidate = StripAiDisclaimer(candidate);
        return candidate;
    }

    public static string StripAiDisclaimer(string text)
    {
        var result = Regex.Replace(text ?? "", @"(?i)\s*BellaLio is AI and can make mistakes\.?\s*", " ");
        return Regex.Replace(result, @"\s+", " ").Trim();
    }

    public static int ComputeAccuracy(string original, string recall)
    {
        // Only ASCII letters and digits survive Normalize, so "Don't" becomes "don t" on both
        // sides.
        var o = Normalize(original);
        var r = Normalize(recall);
        if (o.Length == 0 || r.Length == 0) return 0;

        var ow = o.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rw = r.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (ow.Length == 0 || rw.Length == 0) return 0;

        var oc = ow.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        var rc = rw.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        // This is a multiset intersection. With original "the cat the dog" and recall "the the the
        // cat", it gives min(2,3)+min(1,1)=3, so precision and coverage are both 3/4 and f1 is
        // 0.75.
        var inter = oc.Keys.Sum(w => Math.Min(oc.GetValueOrDefault(w), rc.GetValueOrDefault(w)));
        var precision = (double)inter / rw.Length;
        var coverage = (double)inter / ow.Length;
        var f1 = precision + coverage == 0 ? 0 : 2 * precision * coverage / (precision + coverage);

        var seq = SequenceSimilarity(o, r);
        // Word overlap weighs 65% and character order 35%. With f1 0.75 and seq 0.5, the sum is
        // 0.6625, which rounds to 66.
        var weighted = 0.65 * f1 + 0.35 * seq;
        return (int)Math.Round(Math.Clamp(weighted, 0, 1) * 100);
    }

    public static string BuildComparisonMarkdown(string original, string recall)
    {
        // Code fences are removed so the echoed text cannot break the Markdown layout.
        var oc = original.Replace("```", "").Trim();
        var rc = recall.Replace("```", "").Trim();

        // The word lists use normalized text, while the echoed passages above keep their original
        // form.
        var oWords = Normalize(original).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rWords = Normalize(recall).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var oSet = oWords.ToHashSet(StringComparer.Ordinal);
        var rSet = rWords.ToHashSet(StringComparer.Ordinal);

        // Membership is by set, not by count, so a word recalled fewer times than it appears is
        // not listed as missing. Each list is distinct, capped at 12, and kept in first-appearance
        // order.
        var missing = oWords.Where(w => !rSet.Contains(w)).Distinct().Take(12).ToList();
        var incorrect = rWords.Where(w => !oSet.Contains(w)).Distinct().Take(12).ToList();
        var matched = oWords.Where(rSet.Contains).Distinct().Take(12).ToList();

        var sb = new StringBuilder();
        sb.AppendLine();
        sb.AppendLine("### Comparison");
        sb.AppendLine();
        sb.AppendLine("**Original passage:**");
        sb.AppendLine(oc);
        sb.AppendLine();
        sb.AppendLine("**Your recall:**");
        sb.AppendLine(rc);
        if (matched.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("**Matched:** " + string.Join(", ", matched));
        }
        if (missing.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("**Missing:** " + string.Join(", ", missing));
        }
        if (incorrect.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("**Extra / incorrect:** " + string.Join(", ", incorrect));
        }
        sb.AppendLine();
        sb.AppendLine("Reply **retry** to try the same passage, or send a new topic.");
        return sb.ToString();
    }

    private static string Normalize(string s) =>
        Regex.Replace(
            Regex.Replace(s.ToLowerInvariant(), @"[^a-z0-9\s]", " "),
            @"\s+",
            " ").Trim();

    private static double SequenceSimilarity(string a, string b)
    {
        if (a == b) return 1;
        var max = Math.Max(a.Length, b.Length);
        if (max == 0) return 1;
        var dist = Levenshtein(a, b);
        // "cat" against "cut" has distance 1 over a length of 3, giving about 0.667.
        return Math.Clamp(1.0 - dist / (double)max, 0, 1);
    }

    private static int Levenshtein(string a, string b)
    {
        var n = a.Length;
        var m = b.Length;
        if (n == 0) return m;
        if (m == 0) return n;
        // Two rows replace the full table; prev starts as the distances from an empty prefix of a.
        var prev = Enumerable.Range(0, m + 1).ToArray();
        var curr = new int[m + 1];
        for (var i = 1; i <= n; i++)
        {
            curr[0] = i;
            for (var j = 1; j <= m; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // The cell takes the cheapest of insertion, deletion, or substitution, where a
                // match costs nothing.
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, curr) = (curr, prev);
        }
        // The swap after the last row leaves the finished row in prev.
        return prev[m];
    }

    public static bool IsAccuracyMessage(string content)
    {
        return !string.IsNullOrWhiteSpace(content)
            && content.Contains("scored", StringComparison.OrdinalIgnoreCase)
            && content.Contains("/100", StringComparison.Ordinal);
    }

    public static int ParseAccuracyScore(string content)
    {
        // Takes the first "N/100" with optional spaces, so "250/100" clamps to 100. No match
        // returns 0, which looks the same as a real zero.
        var m = Regex.Match(content, @"(\d{1,3})\s*/\s*100");
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out var score)) return 0;
        return Math.Clamp(score, 0, 100);
    }
}
