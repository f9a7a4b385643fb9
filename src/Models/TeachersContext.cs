/*
 * Teacher setup data held as mutable strings. It can build a one-line label and report whether the
 * required fields are filled.
 */
namespace BellaLio.App.Models;

public sealed class TeachersContext
{
    public string Subject { get; set; } = "";
    public string ClassYear { get; set; } = "";
    public string Board { get; set; } = "";
    public string UnitTopic { get; set; } = "";
    public string UnitPlan { get; set; } = "";
    public string LessonPlan { get; set; } = "";
    public string Worksheet { get; set; } = "";
    public string TestPaper { get; set; } = "";

    /// <summary>
    /// Blank parts are skipped, so Subject "Physics", ClassYear "" and Board "CBSE" give "Physics ·
    /// CBSE".
    /// </summary>
    public string SummaryLine() =>
        string.Join(" · ", new[] { Subject, ClassYear, Board }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Only these three fields are required; the plan, worksheet and test paper fields are not
    /// checked.
    /// </summary>
    public bool IsSetupComplete() =>
        !string.IsNullOrWhiteSpace(Subject)
        && !string.IsNullOrWhiteSpace(ClassYear)
        && !string.IsNullOrWhiteSpace(Board);
}
