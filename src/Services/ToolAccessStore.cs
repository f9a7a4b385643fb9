/*
 * Tracks which tools the signed-in account may open, caching the last known access state in a JSON
 * file under local application data and refreshing it from the backend's v1/users/me profile. The
 * constructor loads the cache and subscribes to auth changes. Each sign-in reloads the cache,
 * fetches once and starts a 30-second poll, while sign-out wipes the state. Every fetched profile
 * goes through ApplyDocument, which overwrites the fields, saves them and raises AccessChanged
 * only when the access fingerprint differs from the last one raised. Polled snapshots are also
 * compared with a baseline, and a detected revoke signs the user out with a pending message.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>Per-tool access: account approval plus an optional explicit allowedTools list.</summary>
public sealed class ToolAccessStore
{
    /// <summary>
    /// Wildcard entry in the allowed list. When present, CanUse grants every tool except workshop,
    /// and losing it between polls counts as a revoke.
    /// </summary>
    public const string AllTools = "*";
    public const string TalkWithAi = "talk_with_ai";
    public const string ChatWithAi = "chat_with_ai";
    public const string Dashboard = "dashboard";

    public const string PendingApprovalMessage =
        "Your account is pending approval. You will get access soon.";

    public const string AccessRevokedSignOutMessage =
        "Your account access was updated. Please sign in again.";

    public static readonly IReadOnlyList<string> AllHomeToolIds =
    [
        "study_master", "syllabus_path", "learn_lang", "debate_master", "test", "write_check",
        "recall_guru", "be_my", "confidence_booster", "personality_development",
        "depression_control_buddy", "goal_achiever", "researcher", "supervisor", "habit_craft",
        "scheduler", "logic_booster", "teachers", "career_launch", "bellalio_coder", "stagepro",
        "codehub_projects", "codehub_learning", "workshop",
    ];

    /// <summary>
    /// Every id here also appears in AllHomeToolIds.
    /// </summary>
    public static readonly HashSet<string> PremiumToolIds =
    [
        "researcher", "supervisor", "habit_craft", "scheduler", "logic_booster", "teachers",
        "career_launch", "bellalio_coder", "stagepro", "codehub_projects", "codehub_learning", "workshop",
    ];

    private readonly AppConfig _config;
    private readonly FirebaseAuthService _auth;
    private readonly HttpClient _http;
    private readonly string _prefsPath;

    /// <summary>
    /// Case-insensitive when built from the backend profile, while the set read back by
    /// LoadFromDisk uses the default case-sensitive comparer.
    /// </summary>
    private HashSet<string> _allowedTools = [];
    /// <summary>
    /// False means no explicit list was given, and CanUse then allows every tool whatever
    /// _allowedTools holds.
    /// </summary>
    private bool _hasExplicitAllowedTools;
    private bool _isSubscribed;
    private string? _subscriptionPlan;
    private bool _accountApproved;
    private bool _hasApprovalField;
    /// <summary>
    /// Fingerprint of the last accepted polled snapshot, used for revoke detection. _baselineReady
    /// stays false until the first poll after a sign-in sets it.
    /// </summary>
    private AdminAccessFingerprint? _baseline;
    private bool _baselineReady;
    /// <summary>
    /// Fingerprint last announced through AccessChanged, kept to skip duplicate events. A null
    /// value makes the next publish fire.
    /// </summary>
    private AdminAccessFingerprint? _publishedFingerprint;
    /// <summary>
    /// Unix milliseconds until which polled changes become the new baseline without a revoke check.
    /// </summary>
    private long _suppressRevokeUntilMs;
    private CancellationTokenSource? _pollCts;

    public string? PendingRevokeMessage { get; private set; }

    public event Action? AccessChanged;

    public ToolAccessStore(AppConfig config, FirebaseAuthService auth)
    {
        _config = config;
        _auth = auth;
        // The trailing slash makes the relative path "v1/users/me" append to the base path: a base
        // ending in "/api" becomes "/api/", so requests go to "/api/v1/users/me" instead of
        // replacing the "api" segment.
        _http = new HttpClient { BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/") };
        _prefsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BellaLio",
            "tool_access.json");
        // Loading before subscribing lets CanUse answer from the cached state before any network
        // call completes.
        LoadFromDisk();
        _auth.AuthStateChanged += OnAuthChanged;
    }

    public bool IsSubscribed => _isSubscribed;

    /// <summary>Normalized plan id from the backend profile (e.g. starter, standard, premium).</summary>
    public string? SubscriptionPlan => _subscriptionPlan;

    /// <summary>
    /// A backend profile always sets the approval field, so after a fetch only its approved value
    /// decides this.
    /// </summary>
    public bool IsPendingApproval =>
        _auth.CurrentUser is not null && (!_hasApprovalField || !_accountApproved);

    /// <summary>Capitalizes a catalog plan id for display (starter → Starter).</summary>
    public static string? FormatPlanLabel(string? planId)
    {
        // Known ids match ignoring case, so "STARTER" gives "Starter". Other ids only get their
        // first character upper-cased: " gold " gives "Gold" and "GOLD" stays "GOLD".
        var trimmed = planId?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;
        var lower = trimmed.ToLowerInvariant();
        return lower switch
        {
            "starter" => "Starter",
            "standard" => "Standard",
            "premium" => "Premium",
            _ => char.ToUpperInvariant(trimmed[0]) + trimmed[1..],
        };
    }

    /// <summary>Plan label for account UI (starter, standard, premium).</summary>
    public string EnrolledPlanDisplay()
    {
        var label = FormatPlanLabel(_subscriptionPlan);
        if (string.IsNullOrEmpty(label))
        {
            // With no plan, the subscription flag alone picks the text. For example, plan
            // "premium" and not subscribed gives "Plan: Premium (inactive)".
            return _isSubscribed ? "Subscribed (legacy)" : "No plan enrolled";
        }

        return _isSubscribed ? $"Plan: {label}" : $"Plan: {label} (inactive)";
    }

    /// <summary>
    /// With the default and a current time of T ms, polled changes until T+8000 are accepted as the
    /// new baseline and cannot trigger a revoke sign-out.
    /// </summary>
    public void NotifyLocalProfileWrite(long suppressMs = 8000)
        => _suppressRevokeUntilMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + suppressMs;

    public void ClearPendingRevokeMessage() => PendingRevokeMessage = null;

    public bool CanUseTalkWithAi() => CanUse(TalkWithAi);

    public bool CanUseChatWithAi() => CanUse(ChatWithAi);

    public bool CanUse(string routeOrToolId)
    {
        // The checks run in a fixed order, and the first match decides.
        var toolId = NormalizeToolId(routeOrToolId);
        // Workshop is refused before anything else, even for signed-out users and wildcard lists.
        if (toolId == "workshop")
            return false;
        if (_auth.CurrentUser is null)
            return true;
        if (IsPendingApproval)
            return false;
        if (_allowedTools.Contains(AllTools))
            return true;
        // Without an explicit list everything is open. With ["chat_with_ai"], CanUse("chat") is
        // true through normalization, and "dashboard" is false.
        if (!_hasExplicitAllowedTools)
            return true;
        return _allowedTools.Contains(toolId);
    }

    public bool IsLocked(string toolId) => !CanUse(toolId);

    public bool IsHomeAppLocked(HomeAppItem app) => !CanUse(app.Id);

    public string AccessBlockedMessage()
    {
        if (IsPendingApproval)
            return PendingApprovalMessage;
        return "This feature is not enabled for your account. Contact support if you need access.";
    }

    public async Task RefreshFromCloudAsync(CancellationToken ct = default)
    {
        if (_auth.CurrentUser is null)
        {
            ClearForSignedOut();
            return;
        }

        var token = await _auth.GetIdTokenAsync(ct, false);
        // A missing token or a failed fetch keeps the current state unchanged.
        if (string.IsNullOrEmpty(token))
            return;

        var doc = await FetchBackendProfileAsync(token, ct);
        if (doc is null)
            return;

        // Not marked as a remote snapshot, so it is applied and published but never compared with
        // the baseline and cannot cause a revoke sign-out.
        ApplyDocument(doc, isRemoteSnapshot: false);
    }

    private async Task<FirestoreUserDocument?> FetchBackendProfileAsync(string token, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Get, "v1/users/me");
        msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // The app key header is sent only when one is configured.
        var appKey = _config.BellaLioAppApiKey.Trim();
        if (!string.IsNullOrEmpty(appKey))
            msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Key", appKey);
        using var res = await _http.SendAsync(msg, ct);
        if (!res.IsSuccessStatusCode)
            return null;
        var stream = await res.Content.ReadAsStreamAsync(ct);
        using var json = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        var root = json.RootElement;
        // Blank entries are dropped and duplicates differing only in case collapse into one entry.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("allowed_tools", out var toolsEl) && toolsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in toolsEl.EnumerateArray())
            {
                var tool = item.GetString();
                if (!string.IsNullOrWhiteSpace(tool))
                    allowed.Add(tool);
            }
        }

        string? plan = null;
        if (root.TryGetProperty("subscription_plan", out var planEl) && planEl.ValueKind == JsonValueKind.String)
            plan = planEl.GetString();

        var doc = new FirestoreUserDocument
        {
            AllowedTools = allowed,
            HasAllowedToolsField = allowed.Count > 0,
            SubscriptionActive = root.TryGetProperty("subscription_active", out var subEl) && subEl.GetBoolean(),
            SubscriptionPlan = string.IsNullOrWhiteSpace(plan) ? null : plan.Trim(),
            HasApprovalField = true,
            Approved = root.TryGetProperty("approved", out var apprEl) && apprEl.GetBoolean(),
        };
        return doc;
    }

    private void OnAuthChanged()
    {
        // Stops the previous account's poll and clears the baseline, so the new account's first
        // polled snapshot starts fresh instead of being compared with the old one.
        _pollCts?.Cancel();
        _baselineReady = false;
        _baseline = null;
        _publishedFingerprint = null;

        if (_auth.CurrentUser is null)
        {
            ClearForSignedOut();
            return;
        }

        LoadFromDisk();
        // The immediate fetch and the poll both run without being awaited; the poll waits 30
        // seconds before its first request.
        _ = RefreshFromCloudAsync();
        _pollCts = new CancellationTokenSource();
        _ = PollAccessAsync(_pollCts.Token);
    }

    private async Task PollAccessAsync(CancellationToken ct)
    {
        // Polling also ends once the user is signed out, even if the token was never cancelled.
        while (!ct.IsCancellationRequested && _auth.CurrentUser is not null)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                var token = await _auth.GetIdTokenAsync(ct, false);
                if (string.IsNullOrEmpty(token))
                    continue;
                var doc = await FetchBackendProfileAsync(token, ct);
                if (doc is null)
                    continue;
                ApplyDocument(doc, isRemoteSnapshot: true);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token ends polling. Any other failure falls
                // to the next catch, and the loop tries again after the next delay.
                break;
            }
            catch
            {
                // Ignore transient errors; the next tick retries.
            }
        }
    }

    private void ApplyDocument(FirestoreUserDocument doc, bool isRemoteSnapshot)
    {
        // Taken before the fields change; it shares the document's AllowedTools set instead of
        // copying it.
        var fingerprint = AdminAccessFingerprint.From(doc);

        _allowedTools = doc.AllowedTools;
        _hasExplicitAllowedTools = doc.HasAllowedToolsField;
        // A null SubscriptionActive keeps the previous flag. The plan changes only when the
        // document mentions the subscription, so an active flag with a null plan clears the plan.
        _isSubscribed = doc.SubscriptionActive ?? _isSubscribed;
        if (doc.SubscriptionPlan is not null || doc.SubscriptionActive.HasValue)
            _subscriptionPlan = string.IsNullOrWhiteSpace(doc.SubscriptionPlan) ? null : doc.SubscriptionPlan.Trim();

        // Approval state changes only when the document carries the field, and a null Approved
        // then counts as not approved.
        if (doc.HasApprovalField)
        {
            _accountApproved = doc.Approved ?? false;
            _hasApprovalField = true;
        }
        // The new state is saved before the revoke check, so it is persisted even when a sign-out
        // follows.
        SaveToDisk();

        if (isRemoteSnapshot)
        {
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The first poll after a sign-in only sets the baseline and cannot be judged a revoke.
            if (!_baselineReady)
            {
                _baseline = fingerprint;
                _baselineReady = true;
                PublishAccessIfChanged(fingerprint);
                return;
            }

            // Inside the window set by NotifyLocalProfileWrite, any change becomes the new
            // baseline.
            if (nowMs < _suppressRevokeUntilMs)
            {
                _baseline = fingerprint;
                PublishAccessIfChanged(fingerprint);
                return;
            }

            // An unchanged snapshot skips this block and reaches the final publish, which is a
            // no-op when nothing new was published.
            if (_baseline is not null && !FingerprintsEqual(_baseline, fingerprint))
            {
                // A revoke sets the message and signs out without publishing or moving the
                // baseline.
                if (IsAdminRevoke(_baseline, fingerprint))
                {
                    PendingRevokeMessage = AccessRevokedSignOutMessage;
                    _auth.SignOut();
                    return;
                }

                // A change that is not a revoke, such as the list going from ["a","b"] to ["a"],
                // is accepted as the new baseline and published.
                _baseline = fingerprint;
                PublishAccessIfChanged(fingerprint);
                return;
            }
        }

        PublishAccessIfChanged(fingerprint);
    }

    private static bool IsAdminRevoke(AdminAccessFingerprint prev, AdminAccessFingerprint next)
    {
        // Revoke cases: approval going from true to false or null; the "*" wildcard disappearing;
        // or an explicit non-empty list becoming an explicit empty one.
        if (prev.Approved == true && next.Approved != true)
            return true;
        if (prev.AllowedTools.Contains(AllTools) && !next.AllowedTools.Contains(AllTools))
            return true;
        if (prev.HasAllowedToolsField
            && prev.AllowedTools.Count > 0
            && next.HasAllowedToolsField
            && next.AllowedTools.Count == 0)
            return true;
        return false;
    }

    private void PublishAccessIfChanged(AdminAccessFingerprint fingerprint)
    {
        // The subscription plan is not part of the fingerprint, so a change only in plan raises no
        // AccessChanged.
        if (FingerprintsEqual(_publishedFingerprint, fingerprint))
            return;

        _publishedFingerprint = fingerprint;
        AccessChanged?.Invoke();
    }

    private static bool FingerprintsEqual(AdminAccessFingerprint? a, AdminAccessFingerprint? b)
    {
        // Two nulls count as equal, and one null never equals a value.
        if (a is null || b is null)
            return a == b;
        // SetEquals uses the comparer of a's set.
        return a.Approved == b.Approved
            && a.HasApprovedField == b.HasApprovedField
            && string.Equals(a.Status, b.Status, StringComparison.Ordinal)
            && a.HasAllowedToolsField == b.HasAllowedToolsField
            && a.SubscriptionActive == b.SubscriptionActive
            && a.AllowedTools.SetEquals(b.AllowedTools);
    }

    private sealed record AdminAccessFingerprint(
        bool? Approved,
        bool HasApprovedField,
        string? Status,
        HashSet<string> AllowedTools,
        bool HasAllowedToolsField,
        bool? SubscriptionActive)
    {
        public static AdminAccessFingerprint From(FirestoreUserDocument doc)
            => new(
                doc.Approved,
                doc.HasApprovalField,
                doc.Status,
                doc.AllowedTools,
                doc.HasAllowedToolsField,
                doc.SubscriptionActive);
    }

    private void ClearForSignedOut()
    {
        // Raises AccessChanged every time and nulls the published fingerprint, so the next applied
        // profile always publishes again.
        _allowedTools = [];
        _hasExplicitAllowedTools = false;
        _isSubscribed = false;
        _subscriptionPlan = null;
        _accountApproved = false;
        _hasApprovalField = false;
        _publishedFingerprint = null;
        SaveToDisk();
        AccessChanged?.Invoke();
    }

    /// <summary>
    /// Maps route names to tool ids after trimming, so " chat " becomes chat_with_ai; any other id
    /// passes through trimmed.
    /// </summary>
    private static string NormalizeToolId(string route) => route.Trim() switch
    {
        "circular_study" => "study_master",
        "langmaster" => "learn_lang",
        "chat" => ChatWithAi,
        "student_dashboard" => Dashboard,
        _ => route.Trim(),
    };

    private void LoadFromDisk()
    {
        if (!File.Exists(_prefsPath))
            return;
        try
        {
            var json = File.ReadAllText(_prefsPath);
            if (string.IsNullOrWhiteSpace(json))
                return;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing key leaves an empty set or false. An exception partway through keeps the
            // fields already assigned.
            _allowedTools = root.TryGetProperty("allowedTools", out var tools)
                ? tools.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToHashSet()
                : [];
            _hasExplicitAllowedTools = root.TryGetProperty("hasExplicit", out var he) && he.GetBoolean();
            _isSubscribed = root.TryGetProperty("subscribed", out var sub) && sub.GetBoolean();
            _subscriptionPlan = root.TryGetProperty("subscriptionPlan", out var subPlan)
                && subPlan.ValueKind == JsonValueKind.String
                    ? subPlan.GetString()
                    : null;
            if (string.IsNullOrWhiteSpace(_subscriptionPlan))
                _subscriptionPlan = null;
            _accountApproved = root.TryGetProperty("approved", out var appr) && appr.GetBoolean();
            _hasApprovalField = root.TryGetProperty("hasApprovalField", out var hap) && hap.GetBoolean();
        }
        catch
        {
            // Ignore corrupt prefs.
        }
    }

    private void SaveToDisk()
    {
        // Creates the BellaLio folder on first save. The property names written here must match
        // the keys LoadFromDisk reads.
        Directory.CreateDirectory(Path.GetDirectoryName(_prefsPath)!);
        var payload = JsonSerializer.Serialize(new
        {
            allowedTools = _allowedTools.ToArray(),
            hasExplicit = _hasExplicitAllowedTools,
            subscribed = _isSubscribed,
            subscriptionPlan = _subscriptionPlan,
            approved = _accountApproved,
            hasApprovalField = _hasApprovalField,
        });
        File.WriteAllText(_prefsPath, payload);
    }
}
