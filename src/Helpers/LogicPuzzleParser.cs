/*
 * Turns a reply with labeled PUZZLE, HINT, CORRECT, ANSWER and EXPLANATION fields into a
 * LogicPuzzleData record. Parse runs one regex over every labeled field and passes each value to
 * the matching LogicPuzzleDisplay helper. It then rebuilds the record with a with expression, so a
 * repeated label overwrites the earlier one. A missing puzzle falls back to ExtractUserPuzzle on
 * the whole text, and a blank hint gets a second regex pass.
 */
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Puzzle defaults to an empty string, while the nullable members stay null when their label never
/// appears.
/// </summary>
public sealed record LogicPuzzleData
{
    public string Puzzle { get; init; } = "";
    public string? Hint { get; init; }
    public bool? IsCorrect { get; init; }
    public string? Answer { get; init; }
    public string? Explanation { get; init; }
}

/// <summary>
/// Parses structured logic puzzle fields from a reply.
/// Prefers labeled fields, then falls back to the user's puzzle text.
/// </summary>
public static class LogicPuzzleParser
{
    /// <summary>
    /// Group 1 is the label in any letter case and group 2 its value. The value is matched lazily
    /// up to the next label, a pipe or the end of text, and Singleline lets it span lines. For
    /// example, "PUZZLE: A &gt; B | HINT: compare" yields "A &gt; B" and "compare" after trimming.
    /// </summary>
    private static readonly Regex StructuredFieldRegex = new(
        @"(PUZZLE|HINT|CORRECT|ANSWER|EXPLANATION):\s*(.+?)(?=\s*(?:PUZZLE|HINT|CORRECT|ANSWER|EXPLANATION):|\||\z)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    public static LogicPuzzleData Parse(string text)
    {
        var acc = new LogicPuzzleData { Puzzle = "" };
        if (string.IsNullOrWhiteSpace(text))
            return acc;

        foreach (Match m in StructuredFieldRegex.Matches(text))
        {
            // Uppercasing lets lowercase labels reach the switch cases.
            var type = m.Groups[1].Value.ToUpperInvariant();
            var value = m.Groups[2].Value.Trim();

            switch (type)
            {
                case "PUZZLE":
                {
                    var scrubbed = LogicPuzzleDisplay.ScrubMetaFromPuzzle(value);
                    // A scrubbed puzzle that fails IsPlayablePuzzle is stored as empty, which
                    // sends Parse to the fallback below.
                    acc = acc with
                    {
                        Puzzle = LogicPuzzleDisplay.IsPlayablePuzzle(scrubbed) ? scrubbed : "",
                    };
                    break;
                }
                case "HINT":
                {
                    var scrubbed = LogicPuzzleDisplay.ScrubMetaFromPuzzle(value);
                    acc = acc with { Hint = LogicPuzzleDisplay.CleanHint(scrubbed) };
                    break;
                }
                case "ANSWER":
                    acc = acc with { Answer = LogicPuzzleDisplay.ScrubAnswer(value) };
                    break;
                case "EXPLANATION":
                    acc = acc with { Explanation = LogicPuzzleDisplay.ScrubExplanation(value) };
                    break;
                case "CORRECT":
                    acc = acc with { IsCorrect = LogicPuzzleDisplay.ParseCorrectValue(value) };
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(acc.Puzzle))
        {
            var fallback = LogicPuzzleDisplay.ExtractUserPuzzle(text);
            // An empty fallback leaves Puzzle as the empty string.
            if (fallback.Length > 0)
                acc = acc with { Puzzle = fallback };
        }
        else
        {
            var cleaned = LogicPuzzleDisplay.ScrubMetaFromPuzzle(acc.Puzzle);
            acc = acc with { Puzzle = cleaned };
        }

        if (string.IsNullOrWhiteSpace(acc.Hint))
        {
            // HINT is absent from this lookahead, so the first hint runs on through any later HINT
            // label. It is kept only if CleanHint leaves non-blank text.
            var hm = Regex.Match(text, @"HINT:\s*(.+?)(?=\s*(?:PUZZLE|CORRECT|ANSWER|EXPLANATION):|\||\z)",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (hm.Success)
            {
                var hScrub = LogicPuzzleDisplay.ScrubMetaFromPuzzle(hm.Groups[1].Value.Trim());
                var hClean = LogicPuzzleDisplay.CleanHint(hScrub);
                if (!string.IsNullOrWhiteSpace(hClean))
                    acc = acc with { Hint = hClean };
            }
        }

        return acc;
    }
}
