/*
 * JSON shapes for a generated test paper, its graded result and the answers posted back for
 * scoring. A paper's questions deserialize into TestQuestionResponse, which accepts several
 * alternate keys for the prompt text and for nested questions. Results come back as
 * TestResultResponse, keyed per question by the same string Id. Properties without
 * JsonPropertyName are matched using the serializer options.
 */
using System.Text.Json.Serialization;

namespace BellaLio.App.Models;

public sealed class TestPaperResponse
{
    public string? Topic { get; set; }
    public int? DurationMinutes { get; set; }
    public string? TestType { get; set; }
    public List<TestQuestionResponse> Questions { get; set; } = [];
}

public sealed class TestQuestionResponse
{
    /// <summary>
    /// The Id is read through a custom converter, so the raw JSON value is not limited to a plain
    /// string.
    /// </summary>
    [JsonConverter(typeof(BellaLio.App.Helpers.JsonStringOrNumberConverter))]
    public string Id { get; set; } = "";
    /// <summary>
    /// Type selects which of the type-specific fields below apply; all of them are nullable because
    /// a question fills only its own set.
    /// </summary>
    public string Type { get; set; } = "";
    public string? Prompt { get; set; }

    /// <summary>Alternate body keys some models use instead of <c>prompt</c>.</summary>
    [JsonPropertyName("question")]
    public string? Question { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("stem")]
    public string? Stem { get; set; }

    [JsonPropertyName("fillPrompt")]
    public string? FillPrompt { get; set; }

    /// <summary>Long-form prompts (essay, CPT); some models use <c>scenario</c> instead of <c>prompt</c>.</summary>
    [JsonPropertyName("scenario")]
    public string? Scenario { get; set; }
    /// <summary>
    /// CorrectOptionIndex is an int index into this list, and null when the question is not
    /// multiple choice.
    /// </summary>
    public List<string>? Options { get; set; }
    public int? CorrectOptionIndex { get; set; }
    [JsonPropertyName("trueFalseCorrect")]
    public bool? TrueFalseCorrect { get; set; }
    public List<FillBlankDef>? FillBlanks { get; set; }
    public List<string>? MatchingLeft { get; set; }
    public List<string>? MatchingRight { get; set; }
    /// <summary>
    /// Parallel in purpose to MatchingLeft and MatchingRight; the mapping is stored as ints, not as
    /// text.
    /// </summary>
    public List<int>? CorrectRightIndexByLeft { get; set; }
    public string? ModelAnswer { get; set; }
    public List<string>? KeyPhrases { get; set; }
    public int? MaxScore { get; set; }

    /// <summary>Sub-items for nesting (Post-Class Test camelCase).</summary>
    [JsonPropertyName("subQuestions")]
    public List<TestQuestionResponse>? SubQuestions { get; set; }

    /// <summary>
    /// Nested items can arrive under "subQuestions", "questions" or "sub_questions", which fill
    /// three separate properties, so a reader must check all three.
    /// </summary>
    [JsonPropertyName("questions")]
    public List<TestQuestionResponse>? NestedQuestions { get; set; }

    [JsonPropertyName("sub_questions")]
    public List<TestQuestionResponse>? SubQuestionsSnake { get; set; }
}

public sealed class FillBlankDef
{
    public string Token { get; set; } = "";
    public string CorrectAnswer { get; set; } = "";
}

public sealed class TestResultResponse
{
    public string? Topic { get; set; }
    /// <summary>
    /// Both totals are nullable, so a missing score cannot be told apart from zero unless it is
    /// checked.
    /// </summary>
    public double? TotalScore { get; set; }
    public double? MaxScore { get; set; }
    public string? Summary { get; set; }
    public List<TestQuestionResultResponse> QuestionResults { get; set; } = [];
}

public sealed class TestQuestionResultResponse
{
    [JsonConverter(typeof(BellaLio.App.Helpers.JsonStringOrNumberConverter))]
    public string Id { get; set; } = "";
    public double? Score { get; set; }
    public double? MaxScore { get; set; }
    public bool? IsCorrect { get; set; }
    /// <summary>
    /// Both answer fields use a lenient converter so they always land in a string property.
    /// </summary>
    [JsonConverter(typeof(BellaLio.App.Helpers.JsonFlexibleStringConverter))]
    public string? UserAnswer { get; set; }
    [JsonConverter(typeof(BellaLio.App.Helpers.JsonFlexibleStringConverter))]
    public string? CorrectAnswer { get; set; }
    public string? Feedback { get; set; }
    public string? Explanation { get; set; }
}

/// <summary>JSON body for POST /api/test-score (must match API <c>TestScoreBodyDto</c> camelCase).</summary>
public sealed class TestUserAnswerDto
{
    /// <summary>
    /// Explicit names fix the posted keys whatever naming policy the serializer uses.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("mcqSelectedOptionIndex")]
    public int? McqSelectedOptionIndex { get; set; }

    [JsonPropertyName("textAnswer")]
    public string? TextAnswer { get; set; }

    [JsonPropertyName("trueFalseSelected")]
    public bool? TrueFalseSelected { get; set; }

    /// <summary>
    /// Keys are strings because JSON object keys are strings.
    /// </summary>
    [JsonPropertyName("matchingRightIndexByLeft")]
    public Dictionary<string, int>? MatchingRightIndexByLeft { get; set; }
}
