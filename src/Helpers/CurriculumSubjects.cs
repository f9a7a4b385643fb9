/*
 * Maps a curriculum board and a grade to that grade's subject names. GetSubjects looks the board
 * up in a fixed table and returns the exact grade's list if it exists, or else the list of the
 * board's closest listed grade. Boards not in the table get generic lists chosen by grade band.
 * After construction the table is only read, so callers get the same arrays back.
 */
using System.Collections.Generic;
using System.Linq;

namespace BellaLio.App.Helpers
{
    internal static class CurriculumSubjects
    {
        private const string MaharashtraBoard = "Maharashtra State Board";
        private const string CbseBoard = "CBSE";
        private const string IcseBoard = "ICSE";
        private const string IscBoard = "ISC";

        /// <summary>
        /// Each board lists only some grades (ICSE only 6, 9 and 10; ISC only 11 and 12), and
        /// GetSubjects fills the gaps with the nearest listed grade. Board keys use the default
        /// case-sensitive comparison, so names must match the constants exactly.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, string[]>> SubjectsByBoard = new()
        {
            [MaharashtraBoard] = new()
            {
                [1] = new[] { "English", "Marathi", "Mathematics", "Environmental Studies (EVS)", "General Knowledge" },
                [6] = new[] { "Marathi", "English", "Hindi", "Mathematics", "Science", "History & Civics", "Geography" },
                [9] = new[] { "Marathi", "English", "Hindi", "Mathematics", "Science & Technology", "History & Political Science", "Geography" },
                [10] = new[] { "Marathi", "English", "Hindi", "Mathematics", "Science & Technology", "History & Political Science", "Geography" },
                [11] = new[] { "English", "Physics", "Chemistry", "Mathematics", "Biology", "Computer Science", "Economics", "Accountancy" },
                [12] = new[] { "English", "Physics", "Chemistry", "Mathematics", "Biology", "Computer Science", "Economics", "Accountancy" },
            },
            [CbseBoard] = new()
            {
                [1] = new[] { "English", "Hindi", "Mathematics", "Environmental Studies", "General Knowledge" },
                [6] = new[] { "English", "Hindi", "Mathematics", "Science", "Social Science", "Sanskrit" },
                [9] = new[] { "English", "Hindi", "Mathematics", "Science", "Social Science", "Information Technology" },
                [10] = new[] { "English", "Hindi", "Mathematics", "Science", "Social Science", "Computer Applications" },
                [11] = new[] { "English", "Physics", "Chemistry", "Mathematics", "Biology", "Computer Science", "Economics", "Business Studies" },
                [12] = new[] { "English", "Physics", "Chemistry", "Mathematics", "Biology", "Computer Science", "Economics", "Business Studies" },
            },
            [IcseBoard] = new()
            {
                [6] = new[] { "English", "Hindi", "Mathematics", "Physics", "Chemistry", "Biology", "History & Civics", "Geography" },
                [9] = new[] { "English", "Hindi", "Mathematics", "Physics", "Chemistry", "Biology", "History & Civics", "Geography", "Computer Applications" },
                [10] = new[] { "English", "Hindi", "Mathematics", "Physics", "Chemistry", "Biology", "History & Civics", "Geography", "Economics" },
            },
            [IscBoard] = new()
            {
                [11] = new[] { "English", "Physics", "Chemistry", "Mathematics", "Biology", "Computer Science", "Economics", "Accountancy" },
                [12] = new[] { "English", "Physics", "Chemistry", "Mathematics", "Biology", "Computer Science", "Economics", "Accountancy" },
            },
        };

        public static IReadOnlyList<string> GetSubjects(string board, int grade)
        {
            // An unknown board goes straight to the grade-banded defaults, and a null board makes
            // TryGetValue throw.
            if (!SubjectsByBoard.TryGetValue(board, out var boardSubjects))
                return DefaultSubjects(grade);

            if (boardSubjects.TryGetValue(grade, out var subjects))
                return subjects;

            // Takes the listed grade at the smallest distance. For ICSE and grade 8, the distances
            // to 6, 9 and 10 are 2, 1 and 2, so grade 9's list is used.
            int nearestGrade = boardSubjects.Keys.OrderBy(x => System.Math.Abs(x - grade)).FirstOrDefault();
            // FirstOrDefault gives 0 for a board with no grades, and the > 0 check sends that case
            // to the defaults.
            return nearestGrade > 0 && boardSubjects.TryGetValue(nearestGrade, out subjects) ? subjects : DefaultSubjects(grade);
        }

        /// <summary>
        /// The bands are up to 5, 6 to 10, and above 10, and zero or negative grades fall into the
        /// first band.
        /// </summary>
        private static string[] DefaultSubjects(int grade) => grade <= 5
            ? new[] { "English", "Mathematics", "Science", "Social Studies", "Language" }
            : grade <= 10
                ? new[] { "English", "Mathematics", "Science", "Social Science", "Hindi" }
                : new[] { "English", "Physics", "Chemistry", "Mathematics", "Biology" };
    }
}
