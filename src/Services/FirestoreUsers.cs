/*
 * Reads and initializes the users/{uid} profile document through Firestore REST.
 * FetchUserDocumentAsync tells a missing profile (404) apart from a failed request, and Parse maps
 * the typed-value JSON into FirestoreUserDocument, covering allowed tools, approval, subscription,
 * role, active session and token counters. EnsurePendingUserProfileAsync runs after sign-in: for
 * an existing profile it fills in absent approval fields, and for a missing one it writes a full
 * pending profile. In both branches it first calls AppServices.ToolAccess.NotifyLocalProfileWrite.
 * All writes go through PatchDocumentAsync, which sends a field-masked PATCH and falls back to a
 * POST create in the users collection when the patch fails.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Holds values read from the active_session map; any absent entry stays "".
/// </summary>
internal sealed class FirestoreActiveSession
{
    public string SessionId { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DeviceLabel { get; init; } = "";
    public string Platform { get; init; } = "";
}

/// <summary>User profile approval document shape.</summary>
internal sealed class FirestoreUserDocument
{
    /// <summary>False when document has no allowed_tools field.</summary>
    public bool HasAllowedToolsField { get; init; }
    /// <summary>
    /// Tool names are trimmed and non-empty, with the quoted-array wildcard forms collapsed to "*".
    /// </summary>
    public HashSet<string> AllowedTools { get; init; } = new();
    /// <summary>
    /// Parse sets this to true only for a boolean true and to false otherwise; HasApprovalField
    /// tells whether the field existed at all.
    /// </summary>
    public bool? Approved { get; init; }
    public bool HasApprovalField { get; init; }
    public string Status { get; init; } = "";
    /// <summary>
    /// Null when the field is absent or is not a booleanValue.
    /// </summary>
    public bool? SubscriptionActive { get; init; }
    public string SubscriptionPlan { get; init; } = "";
    public string UserRole { get; init; } = "";
    public string StudentClass { get; init; } = "";
    public int? StudentAge { get; init; }
    public FirestoreActiveSession? ActiveSession { get; init; }
    /// <summary>
    /// The token counters are null when absent or not parseable as a long.
    /// </summary>
    public long? TokenUsageTotal { get; init; }
    public long? TokenCycleStartTotal { get; init; }
    public long? TokenGateAdsWatched { get; init; }
}

internal static class FirestoreUsers
{
    /// <summary>
    /// One client shared by all the static methods.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Drops the Missing flag, so null here covers a missing profile, a failed request and an unset
    /// project id alike.
    /// </summary>
    public static async Task<FirestoreUserDocument?> GetUserDocumentAsync(
        AppConfig config,
        string token,
        string uid,
        CancellationToken ct) =>
        (await FetchUserDocumentAsync(config, token, uid, ct)).Document;

    private static async Task<(bool Missing, FirestoreUserDocument? Document)> FetchUserDocumentAsync(
        AppConfig config,
        string token,
        string uid,
        CancellationToken ct)
    {
        var projectId = config.Firebase.ProjectId;
        // An unset project id is not reported as missing, so no profile gets created from it.
        if (string.IsNullOrWhiteSpace(projectId))
            return (false, null);

        var url = $"{config.Firebase.FirestoreBaseUrl.TrimEnd('/')}/v1/projects/{projectId}/databases/(default)/documents/users/{uid}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // Every non-success status yields no document; only a 404 marks the profile as missing,
        // so a failed request is not taken for a new user.
        using var res = await Http.SendAsync(req, ct);
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
            return (true, null);
        if (!res.IsSuccessStatusCode)
            return (false, null);

        var json = await res.Content.ReadAsStringAsync(ct);
        // An empty body is treated like a failed request, not like a missing profile.
        if (string.IsNullOrWhiteSpace(json))
            return (false, null);

        using var doc = JsonDocument.Parse(json);
        // The JsonDocument is disposed on return. Parse copies every value into strings and
        // numbers first, so the result does not depend on it.
        return (false, Parse(doc.RootElement));
    }

    /// <summary>
    /// After sign-in, create users/{uid} if missing, or backfill
    /// allowed_tools/approved/status on profiles that exist without those fields.
    /// </summary>
    public static async Task EnsurePendingUserProfileAsync(
        AppConfig config,
        FirebaseAuthService auth,
        string email,
        CancellationToken ct)
    {
        var user = auth.CurrentUser;
        if (user == null)
            return;

        var token = await auth.GetIdTokenAsync(ct);
        if (string.IsNullOrEmpty(token))
            return;

        // There are three outcomes: a profile was found, it is missing (404), or the read failed.
        var (missing, existing) = await FetchUserDocumentAsync(config, token, user.Uid, ct);
        if (existing != null)
        {
            AppServices.ToolAccess.NotifyLocalProfileWrite(8000L);
            // The backfill fetches the document again itself rather than reusing the one just
            // parsed.
            await BackfillPendingFieldsIfMissingAsync(config, token, user.Uid, ct);
            return;
        }

        // A failed read or an unset project id writes nothing.
        if (!missing)
            return;

        AppServices.ToolAccess.NotifyLocalProfileWrite(8000L);
        var fields = BuildPendingProfileFields(email);

        // Writes all six pending fields, with each one named in the update mask.
        await PatchDocumentAsync(config, token, $"users/{user.Uid}", fields, ct);
    }

    /// <summary>
    /// Existing Firestore profiles may lack approval fields — set the missing ones.
    /// </summary>
    public static async Task BackfillPendingFieldsIfMissingAsync(
        AppConfig config,
        string token,
        string uid,
        CancellationToken ct)
    {
        var projectId = config.Firebase.ProjectId;
        var url = $"{config.Firebase.FirestoreBaseUrl.TrimEnd('/')}/v1/projects/{projectId}/databases/(default)/documents/users/{uid}";
        using var get = new HttpRequestMessage(HttpMethod.Get, url);
        get.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var res = await Http.SendAsync(get, ct);
        // Any non-success status, including 404, returns without writing.
        if (!res.IsSuccessStatusCode)
            return;

        var json = await res.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(json))
            return;

        using var doc = JsonDocument.Parse(json);
        // A document with no fields property gets nothing backfilled.
        if (!doc.RootElement.TryGetProperty("fields", out var fields))
            return;

        var fieldsToSet = new Dictionary<string, object?>();

        // Only the presence of each field is checked. An existing value of any type, such as
        // approved true, is kept.
        if (!fields.TryGetProperty("allowed_tools", out _))
            fieldsToSet["allowed_tools"] = ArrayValue(Array.Empty<string>());

        if (!fields.TryGetProperty("approved", out _))
            fieldsToSet["approved"] = Bool(false);

        if (!fields.TryGetProperty("status", out _))
            fieldsToSet["status"] = Str("pending");

        // When nothing is missing, no request is sent.
        if (fieldsToSet.Count == 0)
            return;

        // Masking only these keys leaves every other profile field untouched.
        await PatchDocumentAsync(config, token, $"users/{uid}", fieldsToSet, ct);
    }

    private static Dictionary<string, object?> BuildPendingProfileFields(string email)
    {
        return new Dictionary<string, object?>
        {
            ["email"] = Str(email),
            ["allowed_tools"] = ArrayValue(Array.Empty<string>()),
            ["approved"] = Bool(false),
            ["status"] = Str("pending"),
            ["subscription_active"] = Bool(false),
            ["createdAt"] = Timestamp(),
        };
    }

    private static async Task PatchDocumentAsync(
        AppConfig config,
        string token,
        string docPath,
        Dictionary<string, object?> fields,
        CancellationToken ct)
    {
        var projectId = config.Firebase.ProjectId;
        // Keys email and approved give
        // "updateMask.fieldPaths=email&updateMask.fieldPaths=approved". Every masked key is also
        // in the body, so no field is cleared.
        var mask = string.Join("&", fields.Keys.Select(k => "updateMask.fieldPaths=" + Uri.EscapeDataString(k)));
        var url = $"{config.Firebase.FirestoreBaseUrl.TrimEnd('/')}/v1/projects/{projectId}/databases/(default)/documents/{docPath}?{mask}";

        var body = new { fields };
        using var req = new HttpRequestMessage(HttpMethod.Patch, url)
        {
            Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(body),
                System.Text.Encoding.UTF8,
                "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var res = await Http.SendAsync(req, ct);
        // On any failed patch, this POSTs to the users collection with the last path segment as
        // the id. Because the collection is fixed to users, the fallback only suits users/{uid}
        // paths.
        if (!res.IsSuccessStatusCode)
        {
            // Document may not exist yet — create it.
            var createUrl = $"{config.Firebase.FirestoreBaseUrl.TrimEnd('/')}/v1/projects/{projectId}/databases/(default)/documents/users?documentId={Uri.EscapeDataString(docPath.Split('/').Last())}";
            using var create = new HttpRequestMessage(HttpMethod.Post, createUrl);
            create.Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(body),
                System.Text.Encoding.UTF8,
                "application/json");
            create.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The create response is not examined, so its failure raises nothing.
            await Http.SendAsync(create, ct);
        }
    }

    private static FirestoreUserDocument Parse(JsonElement root)
    {
        // With no fields, the defaults apply: empty tools, HasAllowedToolsField false, Approved
        // null.
        if (!root.TryGetProperty("fields", out var f))
            return new FirestoreUserDocument();

        var allowed = new HashSet<string>();
        var hasAllowedField = f.TryGetProperty("allowed_tools", out var atValue);
        // If allowed_tools exists but holds no arrayValue.values, HasAllowedToolsField is still
        // true and the set stays empty.
        if (hasAllowedField && atValue.TryGetProperty("arrayValue", out var av) &&
            av.TryGetProperty("values", out var values))
        {
            foreach (var el in values.EnumerateArray())
            {
                // Non-string elements are skipped, and the HashSet drops duplicates.
                if (el.TryGetProperty("stringValue", out var sv))
                {
                    var tool = sv.GetString()?.Trim() ?? "";
                    // JSON-array wildcard strings are treated as the plain wildcard.
                    if (tool == "[\"*\"]" || tool == "['*']")
                        tool = "*";
                    if (tool.Length > 0)
                        allowed.Add(tool);
                }
            }
        }

        // False covers absent, non-boolean and false values alike, which is why HasApprovalField
        // is recorded separately.
        var approved = f.TryGetProperty("approved", out var ap) &&
            ap.TryGetProperty("booleanValue", out var bv) && bv.GetBoolean();

        return new FirestoreUserDocument
        {
            AllowedTools = allowed,
            HasAllowedToolsField = hasAllowedField,
            Approved = approved,
            HasApprovalField = f.TryGetProperty("approved", out _),
            Status = GetString(f, "status"),
            SubscriptionActive = f.TryGetProperty("subscription_active", out var sa) &&
                sa.TryGetProperty("booleanValue", out var sab) ? sab.GetBoolean() : null,
            UserRole = GetString(f, "user_role"),
            StudentClass = GetString(f, "student_class"),
            StudentAge = GetInt(f, "student_age"),
            ActiveSession = ParseActiveSession(f),
            TokenUsageTotal = GetLong(f, "token_usage_total"),
            TokenCycleStartTotal = GetLong(f, "token_cycle_start_total"),
            TokenGateAdsWatched = GetLong(f, "token_gate_ads_watched"),
        };
    }

    private static FirestoreActiveSession? ParseActiveSession(JsonElement fields)
    {
        // The field must be a mapValue with fields; anything else gives no session.
        if (!fields.TryGetProperty("active_session", out var node))
            return null;
        if (!node.TryGetProperty("mapValue", out var mapValue) ||
            !mapValue.TryGetProperty("fields", out var sessionFields))
            return null;

        return new FirestoreActiveSession
        {
            SessionId = GetString(sessionFields, "session_id"),
            DeviceId = GetString(sessionFields, "device_id"),
            DeviceLabel = GetString(sessionFields, "device_label"),
            Platform = GetString(sessionFields, "platform"),
        };
    }

    /// <summary>
    /// Returns null rather than 0, so callers can tell an absent counter from a zero one. GetInt
    /// follows the same rules for int.
    /// </summary>
    private static long? GetLong(JsonElement fields, string name)
    {
        if (!fields.TryGetProperty(name, out var node))
            return null;
        if (node.TryGetProperty("integerValue", out var iv) &&
            long.TryParse(iv.GetString(), out var n))
            return n;
        return null;
    }

    private static string GetString(JsonElement fields, string name)
    {
        if (!fields.TryGetProperty(name, out var node))
            return "";
        if (!node.TryGetProperty("stringValue", out var sv))
            return "";
        return sv.GetString() ?? "";
    }

    private static int? GetInt(JsonElement fields, string name)
    {
        if (!fields.TryGetProperty(name, out var node))
            return null;
        if (node.TryGetProperty("integerValue", out var iv) &&
            int.TryParse(iv.GetString(), out var n))
            return n;
        return null;
    }

    private static Dictionary<string, object?> Str(string v) => new() { ["stringValue"] = v };
    private static Dictionary<string, object?> Bool(bool v) => new() { ["booleanValue"] = v };
    private static Dictionary<string, object?> Timestamp() =>
        new() { ["timestampValue"] = DateTime.UtcNow.ToString("o") };

    /// <summary>
    /// The array ["a"] becomes {"arrayValue":{"values":[{"stringValue":"a"}]}}, and an empty array
    /// gives "values": [].
    /// </summary>
    private static Dictionary<string, object?> ArrayValue(string[] items) => new()
    {
        ["arrayValue"] = new Dictionary<string, object?>
        {
            ["values"] = items.Select(s => new Dictionary<string, object?> { ["stringValue"] = s }).ToArray(),
        },
    };
}
