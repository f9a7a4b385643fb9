/*
 * Removes the STEPS/TASKS/SCALES booster data and leaked prompt instructions from reply text
 * before it is shown or stored. StripForDisplay removes booster segments and leak lines entirely.
 * StripInstructionLeakKeepLadder drops only the lines that contain an instruction marker or start
 * with one of the three keys. Both normalise line endings first, return an empty string when what
 * remains looks like a leak with too little real content, and then collapse runs of spaces, tabs
 * and blank lines.
 */
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>Remove machine-readable booster lines from chat UI and history (cloud may leak one line).</summary>
public static class ConfidenceBoosterDisplay
{
    /// <summary>
    /// Matches STEPS: up to a newline or pipe, then optional | TASKS: and | SCALES: segments, even
    /// in the middle of a line. In Hi STEPS: a -&gt; b | TASKS: x | SCALES: y, everything from
    /// STEPS onward is matched.
    /// </summary>
    private static readonly Regex StepsLineRegex = new(
        @"\bSTEPS:\s*[^\n|]+(?:\s*\|\s*TASKS:[^\n|]*)?(?:\s*\|\s*SCALES:[^\n]*)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The phrases are checked with ordinal Contains against lowercased text, so every entry must
    /// stay lowercase to ever match.
    /// </summary>
    private static readonly string[] LadderInstructionMarkers =
    {
        "machine-readable",
        "machine readable",
        "we need to produce a warm opening",
        "include this machine-readable",
        "include the machine-readable",
        "exactly as specified",
        "step1 -> step2 -> step3",
        "step1->step2->step3",
        "micro-action1",
        "action1; action2",
        "positive=70, calm=65",
        "adapting this to a",
        "product sale context",
        "5-step confidence ladder using this exact format",
        "build a **5-step confidence ladder**",
        "build a 5-step confidence ladder",
    };

    public static string StripForDisplay(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        // CRLF and lone CR become LF so that the line split and the blank-line collapse see a
        // single kind of line break.
        var s = text.Replace("\r\n", "\n").Replace('\r', '\n');
        // Inline booster segments are replaced with a space before the line filter runs, so the
        // prose on either side of them survives.
        s = StepsLineRegex.Replace(s, " ");
        s = string.Join("\n", s.Split('\n').Where(line => !IsBoosterMetadataLine(line)));

        if (LooksLikeLadderInstructionLeak(s) && !HasVisibleTutorContent(s))
            return "";

        // Two or more spaces or tabs become a single space, and three or more newlines become one
        // blank line, so a\n\n\n\nb becomes a\n\nb.
        s = Regex.Replace(s, @"[ \t]{2,}", " ");
        s = Regex.Replace(s, @"\n{3,}", "\n\n").Trim();
        return s;
    }

    /// <summary>Keep ladder lines; strip only meta-instructions and API machine lines.</summary>
    public static string StripInstructionLeakKeepLadder(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        var s = text.Replace("\r\n", "\n").Replace('\r', '\n');
        s = string.Join("\n", s.Split('\n').Where(line => !IsPureInstructionLeakLine(line)));

        // Unlike StripForDisplay, a STEPS segment still left in the middle of a line also keeps
        // the text from being wiped.
        if (LooksLikeLadderInstructionLeak(s) && !HasVisibleTutorContent(s) && !StepsLineRegex.IsMatch(s))
            return "";

        s = Regex.Replace(s, @"[ \t]{2,}", " ");
        s = Regex.Replace(s, @"\n{3,}", "\n\n").Trim();
        return s;
    }

    public static bool LooksLikeLadderInstructionLeak(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var l = text.ToLowerInvariant();
        var hits = 0;
        foreach (var m in LadderInstructionMarkers)
        {
            if (l.Contains(m, StringComparison.Ordinal))
                hits++;
        }

        // Two distinct markers are needed, except machine-readable, which is enough on its own.
        // Text containing only exactly as specified scores one hit and returns false.
        return hits >= 2 || l.Contains("machine-readable", StringComparison.Ordinal);
    }

    private static bool HasVisibleTutorContent(string? filtered)
    {
        var normalized = StepsLineRegex.Replace(filtered ?? "", " ");
        normalized = Regex.Replace(normalized, @"[ \t]{2,}", " ").Trim();
        // Text under 40 characters, once booster segments are removed, counts as having no
        // content.
        if (normalized.Length < 40)
            return false;

        // Leak-like text under 200 characters is rejected. Longer leak-like text passes only if it
        // has an ASCII or full-width question mark or at least two non-empty lines.
        if (LooksLikeLadderInstructionLeak(normalized) && normalized.Length < 200)
            return false;

        return !LooksLikeLadderInstructionLeak(normalized)
               || Regex.IsMatch(normalized, @"[?？]")
               || normalized.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length >= 2;
    }

    private static bool IsPureInstructionLeakLine(string? line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length == 0)
            return false;

        var l = trimmed.ToLowerInvariant();
        foreach (var m in LadderInstructionMarkers)
        {
            if (l.Contains(m, StringComparison.Ordinal))
                return true;
        }

        // A line that starts with STEPS, TASKS or SCALES followed by a colon, in any case, is
        // treated as a machine line.
        if (Regex.IsMatch(trimmed, @"^\s*STEPS\s*:", RegexOptions.IgnoreCase))
            return true;
        if (Regex.IsMatch(trimmed, @"^\s*TASKS\s*:", RegexOptions.IgnoreCase))
            return true;
        if (Regex.IsMatch(trimmed, @"^\s*SCALES\s*:", RegexOptions.IgnoreCase))
            return true;

        return false;
    }

    private static bool IsBoosterMetadataLine(string? line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length == 0)
            return false;

        // A line with a STEPS key that lacks the step1 and micro-action1 template placeholders is
        // kept, even if it contains an instruction marker; every other line goes to the pure-leak
        // test.
        if (Regex.IsMatch(trimmed, @"\bSTEPS\s*:", RegexOptions.IgnoreCase)
            && !trimmed.Contains("step1", StringComparison.OrdinalIgnoreCase)
            && !trimmed.Contains("micro-action1", StringComparison.OrdinalIgnoreCase))
            return false;

        return IsPureInstructionLeakLine(trimmed);
    }
}
