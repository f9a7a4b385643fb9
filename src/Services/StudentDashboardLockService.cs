using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLio.App.Services;

/// <summary>
/// Parent/teacher PIN lock of the Student Dashboard, kept by the account API (routes under
/// v1/dashboard-lock/, Firebase ID token + optional app API key). The PIN and the verified parent
/// email live on the server; nothing about the lock is stored on this device.
/// </summary>
public sealed class StudentDashboardLockService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly AppConfig _config;
    private readonly FirebaseAuthService _auth;
    private readonly HttpClient _http;

    public StudentDashboardLockService(AppConfig config, FirebaseAuthService auth)
    {
        _config = config;
        _auth = auth;
        _http = new HttpClient
        {
            BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    /// <summary>Enabled tells whether a PIN is set; MaskedEmail is the verified parent email, masked.</summary>
    public Task<Result> StatusAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "v1/dashboard-lock/status", null, ct);

    /// <summary>
    /// Emails a 6-digit code: to <paramref name="email"/> when setting the lock up, or with null to
    /// the lock's saved email (forgotten PIN).
    /// </summary>
    public Task<Result> SendCodeAsync(string? email, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "v1/dashboard-lock/send-code", new Dictionary<string, object?> { ["email"] = email }, ct);

    public Task<Result> UnlockAsync(string pin, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "v1/dashboard-lock/unlock", new Dictionary<string, object?> { ["pin"] = pin }, ct);

    /// <summary>On success, RecoveryToken authorizes one <see cref="SetPinAsync"/>.</summary>
    public Task<Result> VerifyCodeAsync(string code, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "v1/dashboard-lock/verify-code", new Dictionary<string, object?> { ["code"] = code }, ct);

    public Task<Result> SetPinAsync(string recoveryToken, string pin, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "v1/dashboard-lock/set-pin",
            new Dictionary<string, object?> { ["recovery_token"] = recoveryToken, ["pin"] = pin }, ct);

    private async Task<Result> SendAsync(HttpMethod method, string path, Dictionary<string, object?>? body, CancellationToken ct)
    {
        // No token, no call: the lock belongs to the signed-in account.
        var token = await _auth.GetIdTokenAsync(ct, false);
        if (string.IsNullOrEmpty(token))
            return new Result(false, Error: "auth_required");

        using var msg = new HttpRequestMessage(method, path);
        if (body is not null)
            msg.Content = JsonContent.Create(body);
        msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        msg.Headers.TryAddWithoutValidation("X-Firebase-Id-Token", token);
        var apiKey = _config.BellaLioAppApiKey.Trim();
        if (!string.IsNullOrEmpty(apiKey))
            msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Key", apiKey);

        try
        {
            using var res = await _http.SendAsync(msg, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            LockResponse? payload = null;
            try
            {
                payload = JsonSerializer.Deserialize<LockResponse>(string.IsNullOrWhiteSpace(text) ? "{}" : text, JsonOptions);
            }
            catch
            {
            }

            // Success needs both a 2xx status and "success": true; otherwise the body's error code
            // wins over the status.
            var success = res.IsSuccessStatusCode && payload?.Success == true;
            return new Result(
                success,
                payload?.Enabled == true,
                payload?.MaskedEmail ?? "",
                payload?.RecoveryToken ?? "",
                success ? "" : payload?.Error ?? $"http_{(int)res.StatusCode}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new Result(false, Error: "connection");
        }
        catch (HttpRequestException)
        {
            return new Result(false, Error: "connection");
        }
    }

    public sealed record Result(
        bool Success,
        bool Enabled = false,
        string MaskedEmail = "",
        string RecoveryToken = "",
        string Error = "");

    /// <summary>Codes are trimmed and matched case-insensitively; unknown codes get a generic message.</summary>
    public static string HumanizeError(string? code) =>
        (code ?? "").Trim().ToLowerInvariant() switch
        {
            "auth_required" => "Please sign in again to open the dashboard.",
            "invalid_email" => "Enter a valid parent or teacher email.",
            "not_enabled" => "No parent PIN is set up yet.",
            "invalid_pin" => "PIN must contain exactly 6 digits.",
            "wrong_pin" => "Incorrect PIN. Please try again.",
            "invalid_code" => "That code is not correct. Check the email and try again.",
            "code_expired" => "The code has expired. Request a new one.",
            "invalid_recovery_token" => "Verification expired. Please verify the code again.",
            "rate_limit" => "Too many attempts. Please wait a few minutes and try again.",
            "connection" => "Could not connect. Check your internet connection and try again.",
            _ => "The dashboard lock is unavailable right now. Please try again.",
        };

    private sealed class LockResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("masked_email")]
        public string? MaskedEmail { get; set; }

        [JsonPropertyName("recovery_token")]
        public string? RecoveryToken { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}
