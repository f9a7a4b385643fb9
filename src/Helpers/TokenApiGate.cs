/*
 * Wraps API calls with client-side metering steps. PreCallCheck reloads the persisted token meter
 * and returns an error response when no network is reported, or null so the caller can proceed.
 * After a call, NormalizeMeterErrors rewrites recognised quota and sign-in error codes, and
 * RecordUsage charges the reported tokens to TokenUsageTracker.
 */
using System.Net.NetworkInformation;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class TokenApiGate
{
    /// <summary>
    /// Lower-cased, QuotaError and SignInRequiredError equal values that NormalizeMeterErrors
    /// recognises.
    /// </summary>
    public const string QuotaError = "__CLIENT_TOKEN_QUOTA__";
    public const string SignInRequiredError = "__CLIENT_SIGN_IN_REQUIRED__";
    public const string NoInternetError = "__CLIENT_NO_INTERNET__";

    private const string ServerQuotaExceeded = "token_quota";
    private const string ServerSignInRequired = "sign_in_required";

    public static ApiResponse? PreCallCheck()
    {
        TokenUsageTracker.RefreshFromPersistentStorage();
        if (!HasInternetConnection())
        {
            return Error(NoInternetError);
        }

        return null;
    }

    public static ApiResponse NormalizeMeterErrors(ApiResponse response)
    {
        // Trimming and lower-casing lets server codes and these client constants match regardless
        // of case; a null Error stays null and matches none of them.
        var error = response.Error?.Trim().ToLowerInvariant();
        if (error is ServerQuotaExceeded or ServerSignInRequired
            or "quota_exceeded" or "__client_token_quota__" or "__client_sign_in_required__")
        {
            // A matched response comes back as a copy whose Error is null, with every other field
            // carried over.
            return CloneWithError(response);
        }

        return response;
    }

    public static void RecordUsage(ApiResponse response, ApiRequest request)
    {
        if (response.CacheHit)
        {
            return;
        }

        // Nested Usage values take precedence over the flat token fields, and absent values count
        // as zero.
        var promptTokens = response.Usage?.PromptTokens ?? response.PromptTokens ?? 0;
        var completionTokens = response.Usage?.CompletionTokens ?? response.CompletionTokens ?? 0;
        var total = response.Usage?.TotalTokens ?? response.TotalTokens ?? 0;

        if (promptTokens > 0 || completionTokens > 0 || total > 0)
        {
            TokenUsageTracker.RecordResponse(response);
        }
        else if (string.IsNullOrWhiteSpace(response.Error)
                 && (!string.IsNullOrWhiteSpace(request.Keyword) || !string.IsNullOrWhiteSpace(response.Keyword)))
        {
            // When no token counts are reported, there is no error, and a keyword is present on
            // the request or the response, a fixed charge of 120 tokens is recorded instead.
            TokenUsageTracker.RecordResponse(new ApiResponse { TotalTokens = 120 });
        }
    }

    private static bool HasInternetConnection()
    {
        try
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
        catch
        {
            // If the availability check throws, the call is treated as online rather than blocked.
            return true;
        }
    }

    private static ApiResponse Error(string error) => new() { Error = error };

    private static ApiResponse CloneWithError(ApiResponse response, string? error = null) => new()
    {
        Keyword = response.Keyword,
        Reply = response.Reply,
        Points = response.Points,
        SyllabusJson = response.SyllabusJson,
        ImageUrls = response.ImageUrls,
        ImageUrl = response.ImageUrl,
        Error = error,
        FailReason = response.FailReason,
        SpokenSsml = response.SpokenSsml,
        ImageDecision = response.ImageDecision,
        Usage = response.Usage,
        PromptTokens = response.PromptTokens,
        CompletionTokens = response.CompletionTokens,
        TotalTokens = response.TotalTokens,
        MeterSnapshot = response.MeterSnapshot,
        CacheHit = response.CacheHit
    };
}
