using BellaLio.App.Helpers.SyllabusPath;

namespace BellaLio.App.Helpers;

/// <summary>
/// MyBook picker data (class → board → subject) and the session topic that ties a study session
/// back to its subject, over the syllabus outlines in Helpers/SyllabusPath.
/// </summary>
public static class SyllabusPathConfig
{
    private const string TopicSeparator = " · ";

    /// <summary>"Class 1" to "Class 12", the range SyllabusPathResolver serves.</summary>
    public static IReadOnlyList<string> Standards { get; } =
        Enumerable.Range(1, 12).Select(n => $"Class {n}").ToList();

    public static IReadOnlyList<string> BoardsForStandard(string standard) =>
        SyllabusPathBoards.ForClass(ClassNumber(standard));

    public static IReadOnlyList<string> SubjectsFor(string standard, string board) =>
        CurriculumSubjects.GetSubjects(board, ClassNumber(standard));

    /// <summary>Outline JSON for the subject, or null when no source knows it.</summary>
    public static string? SyllabusJsonFor(string standard, string board, string subject) =>
        SyllabusPathResolver.Resolve(ClassNumber(standard), board, subject);

    /// <summary>e.g. "Class 10 · CBSE · Mathematics"; SubjectFromTopic reads the subject back.</summary>
    public static string SessionTopic(string standard, string board, string subject) =>
        string.Join(TopicSeparator, standard.Trim(), board.Trim(), subject.Trim());

    /// <summary>
    /// The part after the class and board; a topic not built by SessionTopic is returned trimmed.
    /// </summary>
    public static string SubjectFromTopic(string? topic)
    {
        var parts = (topic ?? "").Split(TopicSeparator);
        return parts.Length >= 3
            ? string.Join(TopicSeparator, parts.Skip(2)).Trim()
            : (topic ?? "").Trim();
    }

    /// <summary>A subject is a language subject when it names a language the app can teach in.</summary>
    public static bool IsLanguageSubject(string? subject) => SubjectLanguage(subject) != null;

    /// <summary>The language a language subject is taught in; other subjects get English.</summary>
    public static string DefaultOutputLanguage(string? subject) => SubjectLanguage(subject) ?? "English";

    public static string TextbookLabel(string? board) => SyllabusPathBoards.Normalize(board) switch
    {
        "cbse" => "NCERT",
        "maharashtra" => "Balbharati",
        _ => string.IsNullOrWhiteSpace(board) ? "textbook" : board.Trim(),
    };

    private static string? SubjectLanguage(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
            return null;
        var words = subject.Split([' ', '(', ')', '&', '/', ','], StringSplitOptions.RemoveEmptyEntries);
        return AppSupportedLanguages.BridgeLanguageNames.FirstOrDefault(lang =>
            words.Any(w => string.Equals(w, lang, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The digits in "Class 10"; anything unreadable gives 0, which the resolver rejects.</summary>
    private static int ClassNumber(string? standard)
    {
        var digits = new string((standard ?? "").Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : 0;
    }
}
