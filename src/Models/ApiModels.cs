using System.Text.Json.Serialization;

namespace BellaLio.App.Models;

/// <summary>
/// One call to the AI tool endpoint: the command or message (Keyword), the tool's API name and its
/// string parameters (stage, topic, model, ...). Params may be null when the tool needs none.
/// </summary>
public sealed class ApiRequest
{
    [JsonPropertyName("keyword")]
    public string Keyword { get; set; } = "";

    [JsonPropertyName("tool")]
    public string Tool { get; set; } = "";

    [JsonPropertyName("params")]
    public Dictionary<string, string>? Params { get; set; }
}

/// <summary>
/// Reply of the AI tool endpoint. A failed call carries an internal code in Error (and a finer
/// code or sentence in FailReason) and usually no Reply; Keyword then holds a user-facing message
/// when the server sent one.
/// </summary>
public sealed class ApiResponse
{
    [JsonPropertyName("keyword")]
    public string? Keyword { get; set; }

    [JsonPropertyName("reply")]
    public string? Reply { get; set; }

    /// <summary>Syllabus sub-points, when the reply is a syllabus.</summary>
    [JsonPropertyName("points")]
    public List<string>? Points { get; set; }

    [JsonPropertyName("syllabus_json")]
    public string? SyllabusJson { get; set; }

    [JsonPropertyName("image_urls")]
    public List<string>? ImageUrls { get; set; }

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("fail_reason")]
    public string? FailReason { get; set; }

    [JsonPropertyName("spoken_ssml")]
    public string? SpokenSsml { get; set; }

    [JsonPropertyName("image_decision")]
    public ImageDecision? ImageDecision { get; set; }

    [JsonPropertyName("usage")]
    public ApiUsage? Usage { get; set; }

    [JsonPropertyName("prompt_tokens")]
    public int? PromptTokens { get; set; }

    [JsonPropertyName("completion_tokens")]
    public int? CompletionTokens { get; set; }

    [JsonPropertyName("total_tokens")]
    public int? TotalTokens { get; set; }

    [JsonPropertyName("meter_snapshot")]
    public MeterSnapshot? MeterSnapshot { get; set; }

    [JsonPropertyName("cache_hit")]
    public bool CacheHit { get; set; }

    /// <summary>The assistant text of the reply.</summary>
    [JsonIgnore]
    public string? ResponseText => Reply;

    /// <summary>The reply's image list, or its single image when no list came back.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> PreferredImageUrls =>
        ImageUrls is { Count: > 0 } ? ImageUrls
        : !string.IsNullOrWhiteSpace(ImageUrl) ? [ImageUrl!]
        : [];
}

/// <summary>Token counts the model reported for one reply.</summary>
public sealed class ApiUsage
{
    [JsonPropertyName("prompt_tokens")]
    public int? PromptTokens { get; set; }

    [JsonPropertyName("completion_tokens")]
    public int? CompletionTokens { get; set; }

    [JsonPropertyName("total_tokens")]
    public int? TotalTokens { get; set; }
}

/// <summary>The server's view of the token meter for one meter user (uid or guest id).</summary>
public sealed class MeterSnapshot
{
    [JsonPropertyName("meter_user_id")]
    public string? MeterUserId { get; set; }

    [JsonPropertyName("total_tokens")]
    public int? TotalTokens { get; set; }

    [JsonPropertyName("cycle_start_total")]
    public int? CycleStartTotal { get; set; }

    [JsonPropertyName("consumed_in_cycle")]
    public int? ConsumedInCycle { get; set; }

    [JsonPropertyName("ads_watched")]
    public int? AdsWatched { get; set; }
}

/// <summary>The server's choice of a picture search for the reply.</summary>
public sealed class ImageDecision
{
    [JsonPropertyName("image_query")]
    public string? ImageQuery { get; set; }
}
