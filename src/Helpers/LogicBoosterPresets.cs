/*
 * Holds two fixed, read-only lists of labels: puzzle categories and difficulty levels.
 */
using System.Collections.Generic;

namespace BellaLio.App.Helpers;

public static class LogicBoosterPresets
{
    public static readonly IReadOnlyList<string> Categories =
    [
        "Patterns", "Deduction", "Numbers", "Words", "Mixed"
    ];

    /// <summary>
    /// Three levels, ordered easiest to hardest.
    /// </summary>
    public static readonly IReadOnlyList<string> Difficulties =
    [
        "Easy", "Medium", "Hard"
    ];
}
