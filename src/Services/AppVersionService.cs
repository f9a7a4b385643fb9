/*
 * Asks the backend whether this compiled-in desktop build must be updated before use.
 * CheckForceUpdateRequiredAsync sends a GET carrying platform and version in the query and in
 * headers, races it against a 12-second delay, then reads a JSON payload. It returns a
 * ForceUpdateInfo only when the payload sets update_required or the status is 403 or 426.
 * Timeouts, caught network errors and unreadable success bodies yield null, so the app keeps
 * running.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Checks the current BellaLio desktop build against the backend minimum-version gate.
/// Windows uses <c>platform=windows</c>; backend must accept that value.
/// </summary>
public sealed class AppVersionService
{
    private const string _platformName = "windows";
    private const int _versionCode = Helpers.AppReleaseInfo.VersionCode;
    private const string _versionName = Helpers.AppReleaseInfo.VersionName;

    /// <summary>The compiled-in build, as the version gate reports it.</summary>
    public static string Current => _versionName;
    public static int CurrentVersionCode => _versionCode;

    private readonly AppConfig _config;
    private readonly HttpClient _http;

    public AppVersionService(AppConfig config)
    {
        _config = config;
        // Timeout is disabled because the check enforces its own 12-second limit below. The
        // trailing slash on the base makes relative paths such as v1/app/version append to it
        // rather than replace its last segment.
        _http = new HttpClient
        {
            BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/"),
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// Returns null when the client may continue; non-null when the server requires an update.
    /// </summary>
    public async Task<ForceUpdateInfo?> CheckForceUpdateRequiredAsync(CancellationToken ct = default)
    {
        var query =
            $"v1/app/version?platform={Uri.EscapeDataString(_platformName)}&version_code={_versionCode}&version_name={Uri.EscapeDataString(_versionName)}";

        using var msg = new HttpRequestMessage(HttpMethod.Get, query);
        var key = _config.BellaLioAppApiKey.Trim();
        if (!string.IsNullOrEmpty(key))
            msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Key", key);

        msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Version-Code", _versionCode.ToString());
        msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Version-Name", _versionName);

        HttpResponseMessage? res = null;
        try
        {
            var sendTask = _http.SendAsync(msg, ct);
            // If ct is cancelled, whichever task completes first ends in the null return either
            // way: a winning delay skips the send result, and a cancelled send throws into the
            // catch below.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(12), ct);
            var winner = await Task.WhenAny(sendTask, timeoutTask).ConfigureAwait(false);
            if (winner != sendTask)
            {
                // The abandoned send may still finish later; this runs only if it completed
                // successfully and disposes that late response.
                _ = sendTask.ContinueWith(
                    t =>
                    {
                        try
                        {
                            t.Result.Dispose();
                        }
                        catch
                        {
                            // ignore
                        }
                    },
                    TaskContinuationOptions.OnlyOnRanToCompletion);
                // A timed-out check lets the client continue, as if no update were required.
                return null;
            }

            res = await sendTask.ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is HttpRequestException
            or TaskCanceledException
            or OperationCanceledException
            or TimeoutException)
        {
            res?.Dispose();
            return null;
        }

        using (res)
        {
            VersionPayload? payload = null;
            try
            {
                payload = await res.Content.ReadFromJsonAsync<VersionPayload>(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (
                ex is HttpRequestException
                or TaskCanceledException
                or OperationCanceledException
                or JsonException)
            {
                // A success status with an unreadable body means no update; for other statuses
                // payload stays null and the status code alone decides below.
                if (res.IsSuccessStatusCode)
                    return null;
            }

            var requiredByPayload = payload?.UpdateRequired == true;
            // Example: a 426 reply whose body is not JSON gives payload null and requiredByHttp
            // true, so the result has the default message, an empty download URL, MinVersionCode 0
            // and MinVersionName null.
            var requiredByHttp = res.StatusCode is (System.Net.HttpStatusCode)403 or (System.Net.HttpStatusCode)426;

            if (!requiredByPayload && !requiredByHttp)
                return null;

            var msgText = string.IsNullOrWhiteSpace(payload?.Message)
                ? "A new version of BellaLio is required. Please update to continue."
                : payload!.Message!.Trim();

            var downloadUrl = (payload?.DownloadUrl ?? "").Trim();
            var minCode = payload?.MinVersionCode ?? 0;
            var minName = payload?.MinVersionName;

            return new ForceUpdateInfo(msgText, downloadUrl, minCode, minName);
        }
    }

    /// <summary>
    /// Message is never empty and DownloadUrl is never null, though it may be empty.
    /// </summary>
    public sealed record ForceUpdateInfo(string Message, string DownloadUrl, int MinVersionCode, string? MinVersionName);

    private sealed class VersionPayload
    {
        [JsonPropertyName("update_required")]
        public bool UpdateRequired { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("download_url")]
        public string? DownloadUrl { get; set; }

        [JsonPropertyName("min_version_code")]
        public int? MinVersionCode { get; set; }

        [JsonPropertyName("min_version_name")]
        public string? MinVersionName { get; set; }
    }
}
