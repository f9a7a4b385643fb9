/*
 * Sums per-question scores and, when their summed maxima differ from the session total, scales the
 * sum onto that total before storing the rounded total and maximum on the passed result.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class TestScoreReconciler
{
    public static TestResultResponse Reconcile(TestResultResponse result, int sessionTotalMarks)
    {
        if (result.QuestionResults.Count == 0)
        {
            return result;
        }

        var sum = result.QuestionResults.Sum(q => q.Score ?? 0);
        var questionMaxSum = result.QuestionResults.Sum(q => q.MaxScore ?? 0);
        var sessionMax = sessionTotalMarks > 0
            ? sessionTotalMarks
            : questionMaxSum > 0
                ? questionMaxSum
                : result.MaxScore ?? 100;

        // Example: scores summing to 8 over question maxima of 10, with a session total of 20,
        // give 8 * 20 / 10 = 16.
        if (questionMaxSum > 0 && Math.Abs(questionMaxSum - sessionMax) > 0.01)
        {
            sum = sum * sessionMax / questionMaxSum;
        }

        result.TotalScore = Math.Round(sum, 1);
        result.MaxScore = sessionMax;
        return result;
    }
}
