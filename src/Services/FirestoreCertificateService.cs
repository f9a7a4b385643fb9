/*
 * Issues and looks up course-completion certificates in Firestore through its REST API, keyed by a
 * tool type and a local session id. Each certificate is stored twice: a full record at
 * course_certificates/{certId}, and a small per-user index at
 * users/{uid}/course_certificates/{toolType}_{sessionId} that points to it by certificateId.
 * Loading tries CertificateStore's cache first, then reads the index document and follows it to
 * the global document. Issuing runs that same lookup first, then writes the global document, then
 * the index document, and caches the result. Values are written and read in Firestore's
 * typed-value JSON shape (stringValue, integerValue, timestampValue).
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

public sealed class FirestoreCertificateService
{
    private readonly AppConfig _config;
    private readonly FirebaseAuthService _auth;
    /// <summary>
    /// One client per service instance, reused for every request this instance sends.
    /// </summary>
    private readonly HttpClient _http = new();

    public FirestoreCertificateService(AppConfig config, FirebaseAuthService auth)
    {
        _config = config;
        _auth = auth;
    }

    /// <summary>Load certificate for this device session (cache → index doc → global doc).</summary>
    public async Task<CourseCertificate?> LoadForSessionAsync(string toolType, int sessionId, CancellationToken ct = default)
    {
        // A cache hit is returned before the sign-in check, so it comes back with no network call
        // even when no user is signed in.
        var cached = CertificateStore.GetCached(toolType, sessionId);
        if (cached != null)
            return cached;

        // A missing user or an empty token gives null rather than an exception, so callers see
        // these cases the same way as a certificate that does not exist.
        var user = _auth.CurrentUser;
        if (user == null)
            return null;

        var token = await _auth.GetIdTokenAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(token))
            return null;

        // For toolType "quiz" and sessionId 42 the key is "quiz_42". It must match the index
        // document id written by IssueCertificateAsync.
        var key = $"{toolType}_{sessionId}";
        var indexPath = $"users/{user.Uid}/course_certificates/{key}";
        // Null here means a 404 or an unset project id; other HTTP failures throw from
        // GetDocumentAsync.
        var indexDoc = await GetDocumentAsync(indexPath, token, ct).ConfigureAwait(false);
        if (indexDoc == null)
            return null;

        // The index document holds only a pointer, so a blank certificateId counts as no
        // certificate.
        var certId = GetStringFieldFromDoc(indexDoc.RootElement, "certificateId");
        if (string.IsNullOrWhiteSpace(certId))
            return null;

        var globalDoc = await GetDocumentAsync($"course_certificates/{certId}", token, ct).ConfigureAwait(false);
        if (globalDoc == null)
            return null;

        // Only a successfully parsed certificate is cached, so a document that fails validation is
        // fetched again on the next call.
        var cert = ParseCertificate(globalDoc.RootElement, certId);
        if (cert != null)
            CertificateStore.Cache(cert);
        return cert;
    }

    /// <summary>Idempotent issue — returns existing doc if already issued for this session.</summary>
    public async Task<CourseCertificate?> IssueCertificateAsync(
        string toolType,
        int sessionId,
        string courseTitle,
        string language,
        string studentName,
        int totalTopics,
        int completedTopics,
        CancellationToken ct = default)
    {
        // All preconditions are checked before any network call: 5 of 5 topics passes, while 4 of
        // 5 or 0 of 0 throws.
        var user = _auth.CurrentUser ?? throw new InvalidOperationException("Sign in to earn your certificate.");
        if (completedTopics < totalTopics || totalTopics <= 0)
            throw new InvalidOperationException("Complete all topics to unlock your certificate.");

        var token = await _auth.GetIdTokenAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("Could not authenticate for certificate issue.");

        var sessionKey = $"{toolType}_{sessionId}";
        // An existing certificate is returned unchanged, so the title, language and name passed on
        // this call are ignored for it.
        var existing = await LoadForSessionAsync(toolType, sessionId, ct).ConfigureAwait(false);
        if (existing != null)
            return existing;

        var certId = GenerateCertificateId();
        // A blank studentName falls back to the text before the first '@' of the account email, or
        // to "Student" when the email has no '@'.
        var name = string.IsNullOrWhiteSpace(studentName)
            ? (user.Email.Contains('@') ? user.Email.Split('@')[0] : "Student")
            : studentName.Trim();

        var issuedAt = DateTimeOffset.UtcNow;
        // This value goes on the returned object. Each stored issuedAt comes from its own
        // Timestamp() call, so the stored values can differ slightly from it and from each other.
        var issuedAtMillis = issuedAt.ToUnixTimeMilliseconds();

        var globalFields = new Dictionary<string, object?>
        {
            ["certificateId"] = Str(certId),
            ["userId"] = Str(user.Uid),
            ["toolType"] = Str(toolType),
            ["localSessionId"] = Int(sessionId),
            ["courseTitle"] = Str(courseTitle.Trim()),
            ["language"] = Str(language.Trim()),
            ["studentName"] = Str(name),
            ["totalTopics"] = Int(totalTopics),
            ["issuedAt"] = Timestamp(),
        };

        // The index document carries only what the per-user listing needs. Its certificateId is
        // the link LoadForSessionAsync follows.
        var indexFields = new Dictionary<string, object?>
        {
            ["certificateId"] = Str(certId),
            ["courseTitle"] = Str(courseTitle.Trim()),
            ["toolType"] = Str(toolType),
            ["localSessionId"] = Int(sessionId),
            ["issuedAt"] = Timestamp(),
        };

        // The global document is written first, so the index never points at a document that was
        // not created. If the second write throws, the global document stays without an index, and
        // a later issue call will not find it and will mint a new id.
        await CreateDocumentAsync($"course_certificates/{certId}", globalFields, token, ct).ConfigureAwait(false);
        await CreateDocumentAsync($"users/{user.Uid}/course_certificates/{sessionKey}", indexFields, token, ct).ConfigureAwait(false);

        var cert = new CourseCertificate
        {
            CertificateId = certId,
            UserId = user.Uid,
            ToolType = toolType,
            LocalSessionId = sessionId,
            CourseTitle = courseTitle.Trim(),
            Language = language.Trim(),
            StudentName = name,
            TotalTopics = totalTopics,
            IssuedAtMillis = issuedAtMillis,
        };
        // Caching lets the next LoadForSessionAsync for this session return without any network
        // calls.
        CertificateStore.Cache(cert);
        return cert;
    }

    private async Task<JsonDocument?> GetDocumentAsync(string docPath, string token, CancellationToken ct)
    {
        // With no project id configured, every read returns null, which callers treat as not
        // found.
        var projectId = _config.Firebase.ProjectId;
        if (string.IsNullOrWhiteSpace(projectId))
            return null;

        // TrimEnd lets the base URL be configured with or without a trailing slash and still gives
        // a single slash.
        var url = $"{_config.Firebase.FirestoreBaseUrl.TrimEnd('/')}/v1/projects/{projectId}/databases/(default)/documents/{docPath}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // A 404 is the normal "not there" result. Any other non-success status throws
        // HttpRequestException from EnsureSuccessStatusCode.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        res.EnsureSuccessStatusCode();

        var json = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The caller owns the returned JsonDocument.
        return JsonDocument.Parse(json);
    }

    private async Task CreateDocumentAsync(
        string docPath,
        Dictionary<string, object?> fields,
        string token,
        CancellationToken ct)
    {
        var projectId = _config.Firebase.ProjectId;
        // The path is split at its last slash: "users/u1/course_certificates/quiz_42" gives parent
        // "users/u1/course_certificates" and id "quiz_42". With no slash at all, both parts become
        // the whole path.
        var lastSlash = docPath.LastIndexOf('/');
        var parent = lastSlash < 0 ? docPath : docPath[..lastSlash];
        var documentId = lastSlash < 0 ? docPath : docPath[(lastSlash + 1)..];

        // A POST to the parent with documentId creates that document, and Firestore rejects the
        // create if the document already exists.
        var url = $"{_config.Firebase.FirestoreBaseUrl.TrimEnd('/')}/v1/projects/{projectId}/databases/(default)/documents/{parent}?documentId={Uri.EscapeDataString(documentId)}";
        // Serializes to {"fields":{...}}, with each dictionary key emitted as-is.
        var body = new { fields };

        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // The response body becomes the exception message, or a generic message when the body is
        // blank.
        if (!res.IsSuccessStatusCode)
        {
            var err = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(err) ? "Firestore write failed." : err);
        }
    }

    private static CourseCertificate? ParseCertificate(JsonElement root, string certId)
    {
        if (!root.TryGetProperty("fields", out var fields))
            return null;

        var userId = GetStringField(fields, "userId");
        var toolType = GetStringField(fields, "toolType");
        var localSessionId = GetIntField(fields, "localSessionId");
        var courseTitle = GetStringField(fields, "courseTitle");
        // These four fields are required. A missing or unparseable localSessionId reads as 0,
        // which fails the check.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(toolType)
            || localSessionId <= 0 || string.IsNullOrWhiteSpace(courseTitle))
            return null;

        // certificateId falls back to the document id that was passed in, TotalTopics is at least
        // 1, and a missing issuedAt becomes the current time.
        return new CourseCertificate
        {
            CertificateId = GetStringField(fields, "certificateId").IfBlank(certId),
            UserId = userId,
            ToolType = toolType,
            LocalSessionId = localSessionId,
            CourseTitle = courseTitle,
            Language = GetStringField(fields, "language"),
            StudentName = GetStringField(fields, "studentName"),
            TotalTopics = Math.Max(1, GetIntField(fields, "totalTopics")),
            IssuedAtMillis = GetTimestampMillis(fields, "issuedAt"),
        };
    }

    private static string GetStringFieldFromDoc(JsonElement root, string name)
    {
        if (!root.TryGetProperty("fields", out var fields))
            return "";
        return GetStringField(fields, name);
    }

    private static string GetStringField(JsonElement fields, string name)
    {
        if (!fields.TryGetProperty(name, out var node))
            return "";
        // Only stringValue is read; a field holding any other typed value gives "".
        if (node.TryGetProperty("stringValue", out var sv))
            return sv.GetString() ?? "";
        return "";
    }

    private static int GetIntField(JsonElement fields, string name)
    {
        if (!fields.TryGetProperty(name, out var node))
            return 0;
        // Firestore's REST format carries integers as strings, so the value is parsed from text. A
        // value out of int range or not parseable gives 0.
        if (node.TryGetProperty("integerValue", out var iv) && int.TryParse(iv.GetString(), out var n))
            return n;
        return 0;
    }

    private static long GetTimestampMillis(JsonElement fields, string name)
    {
        // Both a missing timestamp and an unparseable one fall back to the current time.
        if (!fields.TryGetProperty(name, out var node))
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (node.TryGetProperty("timestampValue", out var tv)
            && DateTimeOffset.TryParse(tv.GetString(), out var dto))
            return dto.ToUnixTimeMilliseconds();
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    private static Dictionary<string, object?> Str(string value) => new() { ["stringValue"] = value };
    /// <summary>
    /// Written as a string to match the REST integer encoding that GetIntField parses.
    /// </summary>
    private static Dictionary<string, object?> Int(int value) => new() { ["integerValue"] = value.ToString() };
    private static Dictionary<string, object?> Timestamp() =>
        new() { ["timestampValue"] = DateTime.UtcNow.ToString("o") };

    /// <summary>
    /// Builds the UTC date as yyyyMMdd followed by the first 8 hex digits of a new GUID,
    /// upper-cased. That gives 32 random bits per day prefix, and the id is created on the client
    /// before any write.
    /// </summary>
    public static string GenerateCertificateId()
    {
        var date = DateTime.UtcNow.ToString("yyyyMMdd");
        var suffix = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        return $"TWGP-CERT-{date}-{suffix}";
    }
}

internal static class StringExt
{
    /// <summary>
    /// Null, empty or whitespace-only input returns the fallback; anything else is returned
    /// unchanged.
    /// </summary>
    public static string IfBlank(this string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value!;
}
