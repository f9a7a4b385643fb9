/*
 * Supplies fixed option lists for board, class year and subject chips. It also turns a
 * TeachersContext into slash-command text.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>Default chips.</summary>
public static class TeachersPresets
{
    public static readonly string[] Boards = { "CBSE", "ICSE", "State board", "University", "Other" };
    public static readonly string[] ClassYears =
    {
        "Class 1–2", "Class 3–5", "Class 6–8", "Class 9–10", "Class 11–12", "Undergraduate", "Postgraduate"
    };
    public static readonly string[] SubjectChips =
    {
        "Mathematics", "Science", "English", "Computer Science", "History",
        "Economics", "Physics", "Chemistry", "Biology", "Commerce"
    };

    public static string ApiTopic(TeachersContext ctx) => ctx.SummaryLine();

    /// <summary>
    /// Unknown modes fall back to /start. For example, mode "worksheet" with Mathematics, "Class
    /// 6–8", CBSE and topic "Fractions" gives "/worksheet Mathematics, Class 6–8, CBSE Fractions".
    /// </summary>
    public static string GenerateKeyword(string mode, TeachersContext ctx)
    {
        // The unit topic gets a leading space and is added only when it is not blank.
        var topic = string.IsNullOrWhiteSpace(ctx.UnitTopic) ? "" : $" {ctx.UnitTopic}";
        var tail = $"{ctx.Subject}, {ctx.ClassYear}, {ctx.Board}{topic}";
        return mode switch
        {
            "unit_plan" => $"/unit {tail}",
            "lesson_plan" => $"/lesson {tail}",
            "worksheet" => $"/worksheet {tail}",
            "test_paper" => $"/testpaper {tail}",
            _ => $"/start {tail}"
        };
    }
}
