/*
 * Exchanges the signed-in user's identity token for a one-time CodeHub URL. FetchUrlAsync reads
 * the token and config from AppServices and normalizes the requested page. It then calls the
 * handoff endpoint with a bearer header and an optional app key, and parses the JSON reply. On
 * success the "url" property comes back; on a failed status FriendlyError turns the "detail"
 * property or raw body into a user-facing message. Both outcomes return as an (Ok, Message) pair,
 * where Message holds either the URL or the error text.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>Obtain a one-time CodeHub (Playground) URL from the account API.</summary>
public static class CodeHubHandoff
{
    /// <param name="redirectPage">"internship" (Playground) or "courses" (Learning).</param>
    public static async Task<(bool Ok, string Message)> FetchUrlAsync(string redirectPage, CancellationToken ct = default)
    {
        var auth = AppServices.Auth;
        var config = AppServices.Config;
        var firebaseIdToken = await auth.GetIdTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(firebaseIdToken))
            return (false, "Please sign in again, then open CodeHub.");

        // Any value other than courses or learning, including null or blank, maps to internship.
        // Both Learning spellings map to courses, so the query only ever carries one of two
        // values.
        var page = (redirectPage ?? "").Trim();
        if (!string.Equals(page, "courses", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(page, "learning", StringComparison.OrdinalIgnoreCase))
        {
            page = "internship";
        }
        else
        {
            page = "courses";
        }

        using var http = new HttpClient { BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/") };
        using var msg = new HttpRequestMessage(HttpMethod.Get, $"v1/integrations/codehub/handoff?redirect_page={page}");
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", firebaseIdToken);
        // The app key header is sent only when the configured key is non-blank after trimming.
        var appKey = config.BellaLioAppApiKey.Trim();
        if (!string.IsNullOrEmpty(appKey))
            msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Key", appKey);

        using var res = await http.SendAsync(msg, ct);
        var json = await res.Content.ReadAsStringAsync(ct);
        // An empty or non-JSON body is read as "{}" so the error and URL lookups below see an empty
        // object rather than throwing.
        JsonDocument? parsed = null;
        try
        {
            parsed = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        }
        catch (JsonException)
        {
        }
        using var doc = parsed ?? JsonDocument.Parse("{}");
        var root = doc.RootElement;

        if (!res.IsSuccessStatusCode)
        {
            // The server's detail field is preferred; when it is absent, the raw body text is
            // matched instead.
            var detail = root.TryGetProperty("detail", out var d) ? d.ToString() : json;
            return (false, FriendlyError(detail));
        }

        // A 2xx reply without a non-blank url string falls through to the missing-URL message.
        if (root.TryGetProperty("url", out var urlEl))
        {
            var url = urlEl.GetString()?.Trim() ?? "";
            if (!string.IsNullOrEmpty(url))
                return (true, url);
        }

        return (false, "Could not open CodeHub (missing URL).");
    }

    /// <summary>
    /// Checks are case-insensitive substring matches tried in order, so a detail containing both
    /// phone_required and subscription_required gets the phone message. Unknown non-blank detail is
    /// shown verbatim after a prefix.
    /// </summary>
    private static string FriendlyError(string detail)
    {
        var d = (detail ?? "").Trim();
        if (d.Contains("phone_required", StringComparison.OrdinalIgnoreCase))
            return "Add your mobile number when signing up on bellalio.com, then try again.";
        if (d.Contains("subscription_required", StringComparison.OrdinalIgnoreCase) ||
            d.Contains("not_allowed", StringComparison.OrdinalIgnoreCase))
            return "Your plan does not include this CodeHub tool. Activate Premium (or Standard for Learning) on bellalio.com.";
        if (d.Contains("codehub_not_configured", StringComparison.OrdinalIgnoreCase))
            return "CodeHub is not configured yet. Please try again later.";
        if (!string.IsNullOrWhiteSpace(d))
            return "Could not open CodeHub: " + d;
        return "Could not open CodeHub.";
    }
}
