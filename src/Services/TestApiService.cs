using System.Globalization;
using System.Text.Json;
using BellaLio.App.Helpers;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Exam paper generation and grading for the Test tool, sent as "Test" tool requests through
/// <see cref="ApiService"/>. The reply text carries the paper or the result as JSON (camelCase),
/// possibly wrapped in a ```json fence.
/// </summary>
public sealed class TestApiService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly ApiService _api;

    public TestApiService(ApiService api)
    {
        _api = api;
    }

    /// <summary>Returns the paper JSON as received (kept for grading) and its parsed form.</summary>
    public async Task<(string Json, TestPaperResponse Paper)> GeneratePaperAsync(
        string topic,
        int durationMinutes,
        string testTypeId,
        int totalMarks,
        string? outputLanguage,
        int? maxQuestions,
        CancellationToken ct = default)
    {
        var p = new Dictionary<string, string>
        {
            ["action"] = "test_paper",
            ["topic"] = topic,
            ["duration_minutes"] = durationMinutes.ToString(CultureInfo.InvariantCulture),
            ["test_type"] = testTypeId,
            ["total_marks"] = totalMarks.ToString(CultureInfo.InvariantCulture),
        };
        if (maxQuestions is { } max)
            p["max_questions"] = max.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(outputLanguage))
            p["language"] = outputLanguage;

        var json = await PostForJsonAsync(topic, p, ct);
        var paper = JsonSerializer.Deserialize<TestPaperResponse>(json, JsonOptions)
            ?? throw new JsonException("Empty test paper.");
        return (json, paper);
    }

    /// <summary>Grades the learner's answers (JSON list of <see cref="TestUserAnswerDto"/>) against the paper.</summary>
    public async Task<TestResultResponse> GradeAsync(
        string paperJson,
        string responsesJson,
        int totalMarks,
        string? outputLanguage,
        CancellationToken ct = default)
    {
        var p = new Dictionary<string, string>
        {
            ["action"] = "test_grade",
            ["paper_json"] = paperJson,
            ["user_responses"] = responsesJson,
            ["total_marks"] = totalMarks.ToString(CultureInfo.InvariantCulture),
        };
        if (!string.IsNullOrWhiteSpace(outputLanguage))
            p["language"] = outputLanguage;

        var json = await PostForJsonAsync("/grade", p, ct);
        return JsonSerializer.Deserialize<TestResultResponse>(json, JsonOptions)
            ?? throw new JsonException("Empty test result.");
    }

    private async Task<string> PostForJsonAsync(string keyword, Dictionary<string, string> p, CancellationToken ct)
    {
        var response = await _api.PostAsync(new ApiRequest
        {
            Keyword = keyword,
            Tool = "Test",
            Params = p
        }, ct);
        if (!string.IsNullOrWhiteSpace(response.Error) || !string.IsNullOrWhiteSpace(response.FailReason))
            throw new InvalidOperationException(ApiErrorMessages.FromResponse(response));
        return ExtractJsonObject(response.ResponseText ?? "");
    }

    /// <summary>
    /// The text from the first "{" to the last "}", which drops a code fence or any prose around
    /// the object; text without braces fails as invalid JSON.
    /// </summary>
    private static string ExtractJsonObject(string text)
    {
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start)
            throw new JsonException("The reply holds no JSON object.");
        return text[start..(end + 1)];
    }
}
