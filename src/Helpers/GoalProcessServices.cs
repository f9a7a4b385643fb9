/*
 * Drives a goal-planning flow through the shared API client. GoalAchieverPlan sends a "/plan"
 * keyword built from the goal plus optional suggestions and yes/no answers, and returns the plan
 * text. GoalAchieverQuestions sends the goal and a plan and parses the JSON reply into follow-up
 * questions, whose answers can go back into GoalAchieverPlan as the answers summary. Plan
 * generation throws on an API error or an empty reply. Question generation never throws and
 * substitutes three fixed yes/no questions whenever the reply is missing, unparseable or yields no
 * questions.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>Generates a goal plan via the /plan keyword, optionally with user suggestions and yes/no answers.</summary>
public static class GoalAchieverPlan
{
    /// <summary>
    /// API errors and empty replies become an InvalidOperationException carrying a user-facing
    /// message, so callers must catch it.
    /// </summary>
    public static async Task<string> GenerateAsync(
        string goal,
        string? userSuggestions = null,
        string? answersSummary = null,
        CancellationToken ct = default)
    {
        var draft = BuildDraft(goal, userSuggestions, answersSummary);
        var resp = await AppServices.Api.PostAsync(new ApiRequest
        {
            Keyword = draft,
            Tool = "Goal Achiever"
        }, ct);

        if (!string.IsNullOrWhiteSpace(resp.Error))
            throw new InvalidOperationException(ApiErrorMessages.FromResponse(resp));

        var text = resp.ResponseText;
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("Could not generate a goal plan. Please try again.");

        return text;
    }

    /// <summary>
    /// Suggestions and answers are trimmed and each placed on its own line after the goal, and
    /// blank ones are omitted. The goal "run 5k" with suggestions " mornings " gives "/plan run
    /// 5k\nUser suggestions: mornings".
    /// </summary>
    internal static string BuildDraft(string goal, string? userSuggestions, string? answersSummary)
    {
        var sb = new StringBuilder();
        sb.Append("/plan ").Append(goal);
        if (!string.IsNullOrWhiteSpace(userSuggestions))
            sb.Append("\nUser suggestions: ").Append(userSuggestions.Trim());
        if (!string.IsNullOrWhiteSpace(answersSummary))
            sb.Append("\nUser yes/no answers:\n").Append(answersSummary.Trim());
        return sb.ToString();
    }
}

/// <summary>
/// The parser upper-cases AnswerType and defaults it to YES_NO, and Options is empty when none were
/// given.
/// </summary>
public sealed record GoalPlanQuestion(string Question, string AnswerType, IReadOnlyList<string> Options);

/// <summary>Second API call: plan + topic → answerable questions.</summary>
public static class GoalAchieverQuestions
{
    public static async Task<IReadOnlyList<GoalPlanQuestion>> GenerateAsync(
        string goal,
        string plan,
        CancellationToken ct = default)
    {
        // The catch-all turns every failure, including parse errors and a cancelled request, into
        // the fallback questions instead of an exception.
        try
        {
            var resp = await AppServices.Api.PostAsync(new ApiRequest
            {
                Keyword = "/questions",
                Tool = "Goal Achiever",
                Params = new Dictionary<string, string>
                {
                    ["topic"] = goal,
                    ["draft"] = plan,
                    ["stage"] = "START",
                    ["model"] = "Zensanex AI"
                }
            }, ct);

            if (!string.IsNullOrWhiteSpace(resp.Error))
                return FallbackQuestions(goal);

            var json = TryExtractJsonObject(resp.ResponseText);
            if (json == null)
                return FallbackQuestions(goal);

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("questions", out var arr) ||
                arr.ValueKind != JsonValueKind.Array)
                return FallbackQuestions(goal);

            var list = new List<GoalPlanQuestion>();
            foreach (var el in arr.EnumerateArray())
            {
                // Entries without a usable question string are skipped. A non-string value makes
                // GetString throw, which the outer catch turns into the fallback.
                var q = el.TryGetProperty("question", out var qe) ? qe.GetString()?.Trim() : null;
                if (string.IsNullOrWhiteSpace(q)) continue;

                // A missing or blank answerType becomes YES_NO.
                var type = el.TryGetProperty("answerType", out var te)
                    ? te.GetString()?.Trim().ToUpperInvariant() : "YES_NO";
                if (string.IsNullOrWhiteSpace(type))
                    type = "YES_NO";

                var options = new List<string>();
                if (el.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
                {
                    foreach (var o in opts.EnumerateArray())
                    {
                        var t = o.GetString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(t))
                            options.Add(t);
                    }
                }

                list.Add(new GoalPlanQuestion(q, type, options));
            }

            // An array with no usable entries is handled like a failed call.
            return list.Count > 0 ? list : FallbackQuestions(goal);
        }
        catch
        {
            return FallbackQuestions(goal);
        }
    }

    private static IReadOnlyList<GoalPlanQuestion> FallbackQuestions(string topic) => new[]
    {
        new GoalPlanQuestion($"Are you ready to start daily actions for: {topic}?", "YES_NO", Array.Empty<string>()),
        new GoalPlanQuestion("Can you commit at least 30 minutes per day this week?", "YES_NO", Array.Empty<string>()),
        new GoalPlanQuestion("Do you have a fixed weekly review slot?", "YES_NO", Array.Empty<string>()),
    };

    /// <summary>
    /// Strips code fences and takes the span from the first '{' to the last '}', so surrounding
    /// prose is ignored, and text without a brace pair returns null. For example,
    /// "```json\n{\"questions\":[]}\n```" yields {"questions":[]}.
    /// </summary>
    private static string? TryExtractJsonObject(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var cleaned = Regex.Replace(text, @"```(?:json)?", "", RegexOptions.IgnoreCase).Trim();
        var start = cleaned.IndexOf('{');
        var end = cleaned.LastIndexOf('}');
        if (start < 0 || end <= start)
            return null;
        return cleaned[start..(end + 1)].Trim();
    }
}
