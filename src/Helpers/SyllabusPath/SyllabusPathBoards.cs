namespace BellaLio.App.Helpers.SyllabusPath;

/// <summary>
/// Exam boards MyBook offers, by the names CurriculumSubjects keys its subject lists on, and their
/// short lowercase keys for SyllabusPathResolver.
/// </summary>
internal static class SyllabusPathBoards
{
    public const string Cbse = "CBSE";
    public const string Icse = "ICSE";
    public const string Isc = "ISC";
    public const string Maharashtra = "Maharashtra State Board";

    /// <summary>ICSE runs to class 10 and ISC covers classes 11 and 12.</summary>
    public static IReadOnlyList<string> ForClass(int classNum) =>
        classNum >= 11
            ? new[] { Cbse, Isc, Maharashtra }
            : new[] { Cbse, Icse, Maharashtra };

    /// <summary>
    /// A blank board counts as CBSE. Any name mentioning Maharashtra (or its state board) becomes
    /// "maharashtra"; every other name is trimmed and lowercased, e.g. "ICSE" → "icse".
    /// </summary>
    public static string Normalize(string? board)
    {
        var b = board?.Trim().ToLowerInvariant() ?? "";
        if (b.Length == 0)
            return "cbse";
        if (b.Contains("maharashtra") || b.Contains("msbshse") || b.Contains("balbharati"))
            return "maharashtra";
        return b;
    }
}
