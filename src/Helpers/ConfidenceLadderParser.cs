/*
 * Recognises a confidence-ladder reply laid out like "STEPS: a -> b | TASKS: x; y SCALES:
 * confidence=6 calm=4" and turns it into a ConfidenceLadderData. TryParse finds each labelled
 * section separately with its own regex, so the sections can come in any order. It returns null
 * when the text has no ladder marker or when it yields neither steps nor tasks.
 */
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Immutable result with init-only members. Steps and Tasks default to empty lists, and a null
/// scale means no matching key=number pair was found.
/// </summary>
public sealed class ConfidenceLadderData
{
    private readonly IReadOnlyList<string> steps = Array.Empty<string>();
    private readonly IReadOnlyList<string> tasks = Array.Empty<string>();

    public IReadOnlyList<string> Steps
    {
        get => steps;
        init => steps = value;
    }

    public IReadOnlyList<string> Tasks
    {
        get => tasks;
        init => tasks = value;
    }

    public int? PositiveScale
    {
        get => positiveScale;
        init => positiveScale = value;
    }

    public int? CalmScale
    {
        get => calmScale;
        init => calmScale = value;
    }

    private readonly int? positiveScale;
    private readonly int? calmScale;
}

public static class ConfidenceLadderParser
{
    /// <summary>
    /// The lazy capture stops at the first '|', newline or end of text, so steps must sit on one
    /// line.
    /// </summary>
    private static readonly Regex StepsRegex = new(@"STEPS:\s*(.+?)(?:\||\n|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Singleline lets tasks run across lines, up to a '|', the word "SCALES:" or the end. With
    /// "TASKS: Smile; Wave SCALES: calm=4", the capture "Smile; Wave " splits into ["Smile",
    /// "Wave"].
    /// </summary>
    private static readonly Regex TasksRegex = new(@"TASKS:\s*(.+?)(?:\||SCALES:|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ScalesRegex = new(@"SCALES:\s*(.+?)(?:\||\n|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static ConfidenceLadderData? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // A lowercase "step1" also admits the text, even though StepsRegex then finds nothing and
        // only tasks can make the result non-null.
        if (!text.Contains("STEPS:", StringComparison.OrdinalIgnoreCase) &&
            !text.Contains("step1", StringComparison.OrdinalIgnoreCase))
            return null;

        var steps = StepsRegex.Match(text);
        var stepList = steps.Success
            ? steps.Groups[1].Value.Split("->", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList()
            : new List<string>();

        var tasks = TasksRegex.Match(text);
        var taskList = tasks.Success
            ? tasks.Groups[1].Value.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList()
            : new List<string>();

        int? pos = null, calm = null;
        var scales = ScalesRegex.Match(text);
        if (scales.Success)
        {
            var scaleBlock = scales.Groups[1].Value;
            // Only pairs written as word=digits count. A digit run too large for int fails
            // TryParse and is skipped.
            foreach (Match m in Regex.Matches(scaleBlock, @"(\w+)\s*=\s*(\d+)", RegexOptions.IgnoreCase))
            {
                var key = m.Groups[1].Value.ToLowerInvariant();
                if (!int.TryParse(m.Groups[2].Value, out var n))
                    continue;
                // Later pairs overwrite earlier ones. A key containing both "positive" and "calm"
                // sets both scales.
                if (key.Contains("positive") || key.Contains("confidence")) pos = n;
                if (key.Contains("calm")) calm = n;
            }
        }

        // Scales alone never make a result. Without steps or tasks the whole parse counts as a
        // failure.
        if (stepList.Count == 0 && taskList.Count == 0)
            return null;

        return new ConfidenceLadderData { Steps = stepList, Tasks = taskList, PositiveScale = pos, CalmScale = calm };
    }
}
