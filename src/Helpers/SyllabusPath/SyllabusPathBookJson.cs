/*
 * Thin helpers over SyllabusPathJson: Bk makes one chapter tuple, falling back to two generic
 * reading and practice topics when none are given, and Book and BookTitles pass the chapters to
 * Build.
 */
namespace BellaLio.App.Helpers.SyllabusPath;

/// <summary>Builds syllabus JSON strings from subject → chapter → topics.</summary>
internal static class SyllabusPathBookJson
{
    public static (string, List<string>) Bk(string title, params string[] topics) =>
        topics.Length > 0
            ? SyllabusPathJson.Ch(title, topics)
            : SyllabusPathJson.Ch(title, "Read chapter from textbook", "Practice Set / Exercises");

    public static string Book(params (string ChapterTitle, List<string> Topics)[] chapters) =>
        SyllabusPathJson.Build(chapters);

    /// <summary>
    /// Every title given here gets those two default topics.
    /// </summary>
    public static string BookTitles(params string[] titles) =>
        SyllabusPathJson.Build(titles.Select(t => Bk(t)).ToArray());
}
