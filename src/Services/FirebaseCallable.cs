/*
 * Calls a named callable cloud function over HTTPS, sending the caller's ID token as a bearer
 * token and the arguments wrapped as {"data": ...}, then returns the reply's "result" element or,
 * without one, the whole reply.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

internal static class FirebaseCallable
{
    /// <summary>
    /// One client shared by all calls.
    /// </summary>
    private static readonly HttpClient Http = new();

    public static async Task<JsonElement?> InvokeAsync(
        AppConfig config,
        string idToken,
        string functionName,
        IReadOnlyDictionary<string, object?> data,
        CancellationToken ct = default)
    {
        // Without a project id no request is made and null is returned.
        var project = config.Firebase.ProjectId?.Trim();
        if (string.IsNullOrEmpty(project))
            return null;

        // Callable endpoint; the default host is the us-central1 one.
        var url = $"{config.Firebase.FunctionsBaseUrl.Replace("{projectId}", project).TrimEnd('/')}/{functionName}";
        var postBody = JsonSerializer.Serialize(new { data });
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        req.Content = new StringContent(postBody, Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            // Keeps the raw body when it is not JSON or has no error field.
            var detail = text;
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    if (err.TryGetProperty("message", out var msg))
                        detail = msg.GetString() ?? detail;
                    else
                        detail = err.ToString();
                }
            }
            catch { }
            throw new InvalidOperationException($"Callable {functionName} failed: {detail}");
        }

        // An empty successful reply gives null.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        using var doc2 = JsonDocument.Parse(text);
        if (doc2.RootElement.TryGetProperty("result", out var result))
            return result.Clone();
        return doc2.RootElement.Clone();
    }
}
