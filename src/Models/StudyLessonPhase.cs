/*
 * Seven lesson phases; declared order fixes their integers, Explanation 0 to Result 6.
 */
namespace BellaLio.App.Models;

public enum StudyLessonPhase
{
    Explanation,
    Practice,
    Doubt,
    Summary,
    Talk,
    Test,
    Result
}
