/*
 * Asks the backend to email a course certificate to the signed-in user. SendAsync gets a Firebase
 * ID token from FirebaseAuthService, posts the certificate fields as JSON to certificate-email.php
 * with the token in both the Authorization and X-Firebase-Id-Token headers, and folds the HTTP
 * status and JSON reply into a Result. HumanizeError turns that Result's error codes into text for
 * the user.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Requests a BellaLio course certificate by email (Firebase ID token + optional app API key).
/// </summary>
public sealed class CertificateEmailService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly AppConfig _config;
    private readonly FirebaseAuthService _auth;
    private readonly HttpClient _http;

    public CertificateEmailService(AppConfig config, FirebaseAuthService auth)
    {
        _config = config;
        _auth = auth;
        _http = new HttpClient
        {
            BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public async Task<Result> SendAsync(CourseCertificate cert, CancellationToken ct = default)
    {
        // Without a token nothing is sent; the caller gets auth_required, which HumanizeError maps
        // to a sign-in prompt.
        var token = await _auth.GetIdTokenAsync(ct, false);
        if (string.IsNullOrEmpty(token))
            return new Result(false, Error: "auth_required");

        // A missing language is sent as an empty string and a blank student name as Student; the
        // other fields pass through unchanged.
        var body = new Dictionary<string, object?>
        {
            ["certificate_id"] = cert.CertificateId,
            ["course_title"]   = cert.CourseTitle,
            ["language"]       = cert.Language ?? "",
            ["student_name"]   = string.IsNullOrWhiteSpace(cert.StudentName) ? "Student" : cert.StudentName,
            ["tool_type"]      = cert.ToolType,
            ["total_topics"]   = cert.TotalTopics,
            ["issued_at_millis"] = cert.IssuedAtMillis,
        };

        using var msg = new HttpRequestMessage(HttpMethod.Post, "certificate-email.php");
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
            CertificateEmailResponse? payload = null;
            try
            {
                // An empty or whitespace body is parsed as an empty object, and malformed JSON is
                // swallowed, leaving payload null, so a non-JSON error page still produces a
                // Result.
                payload = JsonSerializer.Deserialize<CertificateEmailResponse>(
                    string.IsNullOrWhiteSpace(text) ? "{}" : text,
                    JsonOptions);
            }
            catch
            {
            }

            // Success needs both a 2xx status and success true in the body. Example: a 500 reply
            // with an empty body parses as an empty object, giving Success false, Email "" and
            // Error http_500, which HumanizeError shows as the generic message.
            var success = res.IsSuccessStatusCode && payload?.Success == true;
            return new Result(
                success,
                payload?.Email ?? "",
                payload?.Error ?? (success ? "request_failed" : $"http_{(int)res.StatusCode}"));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached when the 30-second HttpClient timeout fires; the when filter lets a
            // cancellation through ct propagate to the caller instead.
            return new Result(false, Error: "connection");
        }
        catch (HttpRequestException)
        {
            return new Result(false, Error: "connection");
        }
    }

    public sealed record Result(bool Success, string Email = "", string Error = "");

    /// <summary>
    /// The code is trimmed and lower-cased before matching, so null, unknown codes and any http_
    /// status code fall to the generic message.
    /// </summary>
    public static string HumanizeError(string? code) =>
        (code ?? "").Trim().ToLowerInvariant() switch
        {
            "auth_required" => "Please sign in again to email your certificate.",
            "rate_limit" => "Too many requests. Please wait a few minutes and try again.",
            "forbidden" => "Certificate email is not configured on the server.",
            "send_failed" => "Could not send the certificate email. Try again shortly.",
            "email_unavailable" => "Certificate email is not configured on the server.",
            "invalid_email" => "Your account email is missing or invalid.",
            "connection" => "Could not connect. Check your internet connection and try again.",
            _ => "Could not email the certificate. Please try again.",
        };

    private sealed class CertificateEmailResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}
