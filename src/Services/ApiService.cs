using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BellaLio.App.Helpers;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Client of the AI tool endpoint (POST v1/ai/tool): every tool, chat and study request goes
/// through here. Failures never throw (except the caller's own cancellation); they come back as
/// an <see cref="ApiResponse"/> whose Error holds an internal code that
/// <see cref="ApiErrorMessages"/> turns into learner text.
/// </summary>
public sealed class ApiService
{
    private const string ToolPath = "v1/ai/tool";

    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Passages are long replies, so they get more time than other calls.</summary>
    private static readonly TimeSpan PassageTimeout = TimeSpan.FromSeconds(90);

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly AppConfig _config;
    private readonly FirebaseAuthService _auth;
    private readonly HttpClient _http;

    public ApiService(AppConfig config, FirebaseAuthService auth)
    {
        _config = config;
        _auth = auth;
        // Each call sets its own deadline, so the client itself never times out.
        _http = new HttpClient
        {
            BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/"),
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        // The meter records and applies snapshots only after it is initialized.
        TokenUsageTracker.Initialize(auth);
    }

    public Task<ApiResponse> PostAsync(ApiRequest request, CancellationToken ct = default)
        => SendAsync(request, DefaultTimeout, ct);

    /// <summary>Recall Guru's memorization passage (a long reply).</summary>
    public Task<ApiResponse> PostRecallGuruPassageAsync(ApiRequest request, CancellationToken ct = default)
        => SendAsync(request, PassageTimeout, ct);

    /// <summary>
    /// Syllabus for a course topic; the reply's SyllabusJson holds
    /// {"chapters":[{"chapter":..,"subPoints":[..]}]}. <paramref name="type"/> is the course route
    /// (study, learn_lang, study_master, ...); <paramref name="bridgeLanguage"/> is sent only when
    /// set.
    /// </summary>
    public Task<ApiResponse> FetchStudySyllabusAsync(
        string tool,
        string topic,
        string type,
        string? language,
        string? bridgeLanguage,
        CancellationToken ct = default)
    {
        var parameters = new Dictionary<string, string>
        {
            ["stage"] = "SYLLABUS",
            ["topic"] = topic,
            ["type"] = type,
            ["language"] = string.IsNullOrWhiteSpace(language) ? "English" : language.Trim(),
        };
        if (!string.IsNullOrWhiteSpace(bridgeLanguage))
            parameters["bridge_language"] = bridgeLanguage.Trim();

        return SendAsync(new ApiRequest
        {
            Keyword = "/syllabus " + topic,
            Tool = tool,
            Params = parameters,
        }, DefaultTimeout, ct);
    }

    private async Task<ApiResponse> SendAsync(ApiRequest request, TimeSpan timeout, CancellationToken ct)
    {
        var blocked = TokenApiGate.PreCallCheck();
        if (blocked is not null)
            return blocked;

        var metered = ClientMeterStore.AttachMeterParams(request, _auth);
        var token = await _auth.GetIdTokenAsync(ct, false);

        using var msg = new HttpRequestMessage(HttpMethod.Post, ToolPath);
        msg.Content = new StringContent(JsonSerializer.Serialize(metered), Encoding.UTF8, "application/json");
        msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        var appKey = _config.BellaLioAppApiKey.Trim();
        if (!string.IsNullOrEmpty(appKey))
            msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Key", appKey);
        msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Version-Code", AppVersionService.CurrentVersionCode.ToString());
        msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Version-Name", AppVersionService.Current);
        msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Platform", "windows");
        // Guests call without a token; their meter id travels in the params.
        if (!string.IsNullOrEmpty(token))
        {
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            msg.Headers.TryAddWithoutValidation("X-Firebase-Id-Token", token);
        }

        ApiResponse response;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        try
        {
            using var res = await _http.SendAsync(msg, deadline.Token);
            var text = await res.Content.ReadAsStringAsync(deadline.Token);
            response = ReadResponse(res.StatusCode, res.IsSuccessStatusCode, text);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            response = new ApiResponse { Error = "connection", FailReason = "timeout" };
        }
        catch (HttpRequestException)
        {
            response = new ApiResponse { Error = "connection", FailReason = "network" };
        }

        // This reply's tokens are recorded before the server snapshot is applied; the snapshot
        // only ever raises the local count, so the reply is never counted twice.
        TokenApiGate.RecordUsage(response, metered);
        if (response.MeterSnapshot is not null)
            TokenUsageTracker.ApplyServerMeterSnapshot(response.MeterSnapshot);
        return TokenApiGate.NormalizeMeterErrors(response);
    }

    /// <summary>
    /// A JSON body is read on any status. A failed status without an error code gets one from the
    /// body's "detail" (FastAPI style) or from the status itself.
    /// </summary>
    private static ApiResponse ReadResponse(HttpStatusCode status, bool success, string text)
    {
        ApiResponse? parsed = null;
        string? detail = null;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                parsed = doc.RootElement.Deserialize<ApiResponse>(JsonOptions);
                if (doc.RootElement.TryGetProperty("detail", out var d))
                {
                    detail = d.ValueKind switch
                    {
                        JsonValueKind.String => d.GetString(),
                        JsonValueKind.Object when d.TryGetProperty("message", out var m) => m.GetString(),
                        _ => null,
                    };
                }
            }
        }
        catch (JsonException)
        {
        }

        if (success)
            return parsed ?? new ApiResponse { Error = "api", FailReason = "invalid_response" };

        var response = parsed ?? new ApiResponse();
        detail = detail?.Trim();
        if (string.IsNullOrWhiteSpace(response.Error))
        {
            response.Error = !string.IsNullOrEmpty(detail) && ApiErrorMessages.IsInternalCode(detail)
                ? detail
                : (int)status switch
                {
                    401 => "auth_required",
                    403 => "forbidden",
                    426 => "http_426",
                    429 => "rate_limit",
                    >= 500 => "internal_error",
                    _ => $"http_{(int)status}",
                };
        }

        if (string.IsNullOrWhiteSpace(response.FailReason) && !string.IsNullOrEmpty(detail))
            response.FailReason = detail;
        return response;
    }
}
