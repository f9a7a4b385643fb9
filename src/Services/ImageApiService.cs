/*
 * Asks the backend's image-search endpoint for up to six image URLs for a query and returns an
 * empty list on any failure. FetchImageUrlsAsync adds the app key and the signed-in user's ID
 * token when they are present. ParseImageUrls then walks the JSON reply with CollectUrls, which
 * does not depend on one fixed response shape.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;

namespace BellaLio.App.Services;

/// <summary>Resolves images via the image search API.</summary>
public static class ImageApiService
{
    /// <summary>
    /// One shared client with a 15-second timeout serves every request.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = CreateClient();

    private static System.Net.Http.HttpClient CreateClient()
    {
        var client = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BellaLio-Windows/1.0 (Desktop; Image)");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    public static async System.Threading.Tasks.Task<IReadOnlyList<string>> FetchImageUrlsAsync(
        string apiBaseUrl,
        string query,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<string>();

        var q = System.Uri.EscapeDataString(query.Trim());
        // The query is trimmed and escaped, and a trailing slash on the base URL is removed so the
        // path is not doubled.
        var url = $"{apiBaseUrl.TrimEnd('/')}/image-search.php?query={q}&imgSize=large&num=6";

        try
        {
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
            var appKey = AppServices.Config.BellaLioAppApiKey.Trim();
            if (!string.IsNullOrEmpty(appKey))
                req.Headers.TryAddWithoutValidation("X-BellaLio-App-Key", appKey);

            // When there is a token, it is sent both as a Bearer authorization header and as a
            // separate header.
            var token = await AppServices.Auth.GetIdTokenAsync(ct, false);
            if (!string.IsNullOrWhiteSpace(token))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.TryAddWithoutValidation("X-Firebase-Id-Token", token);
            }

            using var response = await Http.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode)
                return Array.Empty<string>();
            var raw = await response.Content.ReadAsStringAsync(ct);
            return ParseImageUrls(raw);
        }
        catch
        {
            // Network errors, timeouts and cancellation through ct all end here and yield an empty
            // list rather than an exception.
            return Array.Empty<string>();
        }
    }

    private static List<string> ParseImageUrls(string json)
    {
        var urls = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            CollectUrls(doc.RootElement, urls, 4);
        }
        catch
        {
            // Ignore parse errors
        }

        // Invalid JSON leaves the list empty. Collected values pass through NormalizeUrl, must
        // still start with "http", are de-duplicated ignoring case and are capped at six.
        return urls
            .Select(BellaLio.App.Helpers.ChatMessageImages.NormalizeUrl)
            .Where(u => u.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToList();
    }

    private static void CollectUrls(JsonElement el, List<string> urls, int maxDepth)
    {
        if (maxDepth < 0 || urls.Count >= 6)
            return;

        switch (el.ValueKind)
        {
            case JsonValueKind.String:
                var s = el.GetString()?.Trim() ?? "";
                if (s.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    urls.Add(s);
                break;
            case JsonValueKind.Array:
                foreach (var item in el.EnumerateArray())
                    CollectUrls(item, urls, maxDepth - 1);
                break;
            case JsonValueKind.Object:
                foreach (var key in new[]
                         {
                             "imageUrl", "url", "link", "src", "image", "contentUrl",
                             "thumbnail", "thumbnailUrl",
                         })
                {
                    if (el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                        CollectUrls(v, urls, maxDepth);
                }

                foreach (var key in new[]
                         {
                             "images", "urls", "results", "data", "imageUrls", "image_urls",
                             "items", "photos",
                         })
                {
                    if (el.TryGetProperty(key, out var v))
                        CollectUrls(v, urls, maxDepth - 1);
                }

                foreach (var prop in el.EnumerateObject())
                    CollectUrls(prop.Value, urls, maxDepth - 1);
                break;
        }
    }
}
