/*
 * Reads "time | label" habit lines, preferring the body of a [HABIT_ENTRIES] block, and returns
 * them sorted by their time text.
 */
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>A habit entry: time and label.</summary>
public sealed class HabitEntry
{
    public string Time { get; init; } = "";
    public string Label { get; init; } = "";
}

public static class HabitEntriesParser
{
    private static readonly Regex Block = new(
        @"\[HABIT_ENTRIES\](.*?)\[/HABIT_ENTRIES\]",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    public static IReadOnlyList<HabitEntry> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return [];

        var match = Block.Match(text);
        // Without a block, the whole text is parsed line by line.
        var body = match.Success ? match.Groups[1].Value : text;
        var list = new List<HabitEntry>();
        foreach (var line in body.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first pipe only, so labels may contain pipes. Lines with no pipe or a
            // time under 4 characters are dropped.
            var parts = line.Trim().Split('|', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || parts[0].Length < 4)
                continue;
            list.Add(new HabitEntry { Time = parts[0], Label = parts[1] });
        }

        // Ordinal string order, so "9:00" sorts after "10:00"; only zero-padded times sort
        // chronologically.
        return list
            .OrderBy(b => b.Time, StringComparer.Ordinal)
            .ToList();
    }
}
