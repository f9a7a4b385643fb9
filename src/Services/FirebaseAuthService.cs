/*
 * Keeps the signed-in user and talks to the backend auth endpoints: sign-in, device code
 * verification, sign-up, password reset and token refresh all go through PostAuthAsync, which adds
 * app headers and turns error bodies into exceptions. A successful sign-in or code check builds
 * the user in ApplyLoginResponse, saves it encrypted with DPAPI under local app data, notifies
 * AuthStateChanged subscribers and registers the device session. GetIdTokenAsync reads the token
 * expiry locally and refreshes under a one-slot semaphore, signing out with a message when the
 * server reports the session revoked. TryRestoreSession reloads the saved user and rewrites
 * plain-text files encrypted.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Windows.ApplicationModel.Resources;
using BellaLio.App.Models;
using BellaLio.App.Helpers;

namespace BellaLio.App.Services;

public sealed class FirebaseAuthService
{
    private readonly AppConfig _config;
    private readonly HttpClient _http;
    private AuthUser? _user;
    /// <summary>
    /// Unix milliseconds deadline, set to 60 seconds after each successful sign-in; until then
    /// SignOutWithMessage ignores "another device" messages so a kick arriving right after a fresh
    /// sign-in does not end the new session.
    /// </summary>
    private long _suppressSessionKickUntilMs;
    public event Action? AuthStateChanged;

    /// <summary>
    /// The same device id is sent with login, code verification and refresh, so the server can tie
    /// tokens to this device.
    /// </summary>
    public string DeviceId() => AppServices.DeviceSession.DeviceId;

    public FirebaseAuthService(AppConfig config)
    {
        _config = config;
        // Trimming and re-adding one slash makes the base end in exactly one "/", so relative
        // paths such as "v1/auth/login" are appended to the base path instead of replacing its
        // last segment.
        _http = new HttpClient { BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/") };
    }

    public AuthUser? CurrentUser => _user;
    /// <summary>
    /// Set by SignOutWithMessage and cleared by sign-in, SignOut and ConsumePendingSignOutMessage.
    /// </summary>
    public string? PendingSignOutMessage { get; private set; }

    public async Task SignInAsync(string email, string password, CancellationToken ct = default)
    {
        var response = await PostAuthAsync("v1/auth/login", new
        {
            email,
            password,
            device_id = DeviceId(),
            device_name = AppServices.DeviceSession.DeviceLabel()
        }, ct);

        // Only a JSON true counts here; when the code is required no user is stored, and the
        // caller must catch DeviceOtpRequiredException and later call VerifyDeviceOtpAsync with
        // its token.
        if (response.TryGetProperty("otp_required", out var otpRequiredEl)
            && otpRequiredEl.ValueKind == JsonValueKind.True)
        {
            var otpToken = response.TryGetProperty("otp_token", out var tokEl)
                ? tokEl.GetString() ?? string.Empty
                : string.Empty;
            var emailHint = response.TryGetProperty("email", out var emailEl)
                ? emailEl.GetString() ?? email
                : email;
            // Falls back to 600 when expires_in is missing or not a 32-bit integer.
            var ttl = response.TryGetProperty("expires_in", out var expEl) && expEl.TryGetInt32(out var ttlVal)
                ? ttlVal
                : 600;
            var otherDevice = response.TryGetProperty("other_device_name", out var odEl)
                ? odEl.GetString() ?? ""
                : "";
            throw new DeviceOtpRequiredException(otpToken, emailHint, ttl, otherDevice);
        }

        // ApplyLoginResponse throws on missing tokens before anything is saved or raised; device
        // registration runs last, so if it fails the user is already stored and subscribers
        // already notified.
        ApplyLoginResponse(response, email);
        PendingSignOutMessage = null;
        _suppressSessionKickUntilMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000;
        SaveSession();
        try { TokenUsageTracker.ReloadForAuthUserChanged(); } catch { }
        RaiseAuthStateChanged();
        await AppServices.DeviceSession.RegisterAfterSignInAsync(ct);
    }

    public async Task VerifyDeviceOtpAsync(string otpToken, string otpCode, string emailHint, CancellationToken ct = default)
    {
        var response = await PostAuthAsync("v1/auth/verify-device-otp", new
        {
            otp_token = otpToken,
            otp_code = otpCode.Trim(),
            device_id = DeviceId(),
            device_name = AppServices.DeviceSession.DeviceLabel()
        }, ct);

        // Same sequence as SignInAsync; the stored email is the caller's hint, since this
        // response's email is not read.
        ApplyLoginResponse(response, emailHint);
        PendingSignOutMessage = null;
        _suppressSessionKickUntilMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000;
        SaveSession();
        try { TokenUsageTracker.ReloadForAuthUserChanged(); } catch { }
        RaiseAuthStateChanged();
        await AppServices.DeviceSession.RegisterAfterSignInAsync(ct);
    }

    public async Task SignUpAsync(
        string email,
        string password,
        string? fullName = null,
        string? mobile = null,
        string? userRole = null,
        string? signupSource = null,
        bool privacyAccepted = false,
        bool termsAccepted = false,
        CancellationToken ct = default)
    {
        // Consent is checked locally, so no request is sent without both flags.
        if (!privacyAccepted || !termsAccepted)
            throw new InvalidOperationException("Please accept the Privacy Policy and Terms of Service.");

        // A dictionary is used so optional fields are only added when non-blank; a blank signup
        // source is sent as "direct".
        var payload = new Dictionary<string, object?>
        {
            ["email"] = email,
            ["password"] = password,
            ["privacy_policy_accepted"] = privacyAccepted,
            ["terms_accepted"] = termsAccepted,
            ["legal_content_version"] = "20260818",
            ["signup_source"] = string.IsNullOrWhiteSpace(signupSource)
                ? "direct"
                : signupSource.Trim()
        };
        if (!string.IsNullOrWhiteSpace(fullName))
            payload["full_name"] = fullName.Trim();
        if (!string.IsNullOrWhiteSpace(mobile))
            payload["mobile"] = mobile.Trim();
        if (!string.IsNullOrWhiteSpace(userRole))
            payload["user_role"] = userRole.Trim();

        // The response body is ignored and no user is stored, so sign-up does not sign in.
        await PostAuthAsync("v1/auth/signup", payload, ct);
        // Reached only when the request succeeded, since PostAuthAsync throws on an error status.
        LegalConsentStore.SaveAcceptance();
    }

    public Task SignInWithCustomTokenAsync(string customToken, CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }

    public async Task SendPasswordResetAsync(string email, CancellationToken ct = default)
    {
        await PostAuthAsync("v1/auth/forgot-password", new
        {
            email
        }, ct);
    }

    /// <summary>
    /// Deletion and tracker failures are swallowed so sign-out always clears the in-memory user and
    /// notifies subscribers.
    /// </summary>
    public void SignOut()
    {
        PendingSignOutMessage = null;
        AppServices.DeviceSession.Stop();
        _user = null;
        try { File.Delete(SessionPath()); } catch { }
        try { TokenUsageTracker.ReloadForAuthUserChanged(); } catch { }
        RaiseAuthStateChanged();
    }

    public void SignOutWithMessage(string message)
    {
        // Example: signed in at T, a refresh revoked at T+30s is ignored here and the caller gets
        // null; at T+90s the user is signed out. Only messages containing "another device" are
        // suppressed, which includes the one GetIdTokenAsync sends.
        if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < _suppressSessionKickUntilMs
            && message.Contains("another device", StringComparison.OrdinalIgnoreCase))
            return;

        AppServices.DeviceSession.Stop();
        _user = null;
        try { File.Delete(SessionPath()); } catch { }
        try { TokenUsageTracker.ReloadForAuthUserChanged(); } catch { }
        // Set before raising so handlers can read it through ConsumePendingSignOutMessage.
        PendingSignOutMessage = message;
        RaiseAuthStateChanged();
    }

    private void RaiseAuthStateChanged()
    {
        // Copying to a local keeps the subscriber list fixed for this pass even if handlers
        // subscribe or unsubscribe meanwhile.
        var handler = AuthStateChanged;
        if (handler is null)
            return;

        // Notify every subscriber even if one throws.
        foreach (var d in handler.GetInvocationList())
        {
            try { ((Action)d)(); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Returns the message once; a second call returns null.
    /// </summary>
    public string? ConsumePendingSignOutMessage()
    {
        var msg = PendingSignOutMessage;
        PendingSignOutMessage = null;
        return msg;
    }

    /// <summary>
    /// Any failure, such as unreadable or malformed JSON, leaves no user and raises no event.
    /// </summary>
    public void TryRestoreSession()
    {
        try
        {
            var path = SessionPath();
            if (!File.Exists(path))
                return;
            var raw = ReadSessionJson(path);
            if (string.IsNullOrWhiteSpace(raw))
                return;
            _user = JsonSerializer.Deserialize<AuthUser>(raw);
            // Re-save so plain-text sessions are rewritten with DPAPI.
            if (_user is not null)
                SaveSession();
            RaiseAuthStateChanged();
        }
        catch
        {
            _user = null;
        }
    }

    /// <summary>
    /// Returns the cached token while it has more than 60 seconds left, otherwise refreshes;
    /// returns null when signed out, on a forced update or on a revoked session.
    /// </summary>
    public async Task<string?> GetIdTokenAsync(CancellationToken ct = default, bool forceRefresh = false)
    {
        if (_user is null)
            return null;

        var tokenLooksExpired = IsAccessTokenExpiredOrNear(_user.IdToken);
        if (!forceRefresh && !tokenLooksExpired)
            return _user.IdToken;

        // Without a refresh token the current token is returned even if expired.
        if (string.IsNullOrEmpty(_user.RefreshToken))
            return _user.IdToken;

        // Serialize refresh across parallel callers.
        await _refreshLock.WaitAsync(ct);
        try
        {
            // Checked again after taking the lock, because another caller may have refreshed or
            // signed out while this one waited.
            if (_user is null)
                return null;
            if (!forceRefresh && !IsAccessTokenExpiredOrNear(_user.IdToken))
                return _user.IdToken;

            try
            {
                var json = await PostAuthAsync("v1/auth/refresh", new Dictionary<string, object?>
                {
                    ["refresh_token"] = _user.RefreshToken,
                    ["device_id"] = DeviceId()
                }, ct);
                // A missing access_token makes GetProperty throw, which the last catch swallows,
                // keeping the old token.
                _user.IdToken = json.GetProperty("access_token").GetString() ?? _user.IdToken;
                if (json.TryGetProperty("refresh_token", out var rt))
                    _user.RefreshToken = rt.GetString() ?? _user.RefreshToken;
                if (json.TryGetProperty("user_id", out var uid) && uid.ValueKind == JsonValueKind.String)
                {
                    var refreshedUid = uid.GetString();
                    if (!string.IsNullOrWhiteSpace(refreshedUid))
                        _user.Uid = refreshedUid;
                }
                if (json.TryGetProperty("email", out var em) && em.ValueKind == JsonValueKind.String)
                {
                    var refreshedEmail = em.GetString();
                    if (!string.IsNullOrWhiteSpace(refreshedEmail))
                        _user.Email = refreshedEmail;
                }
                // Persists the possibly rotated tokens so a restart uses the new ones.
                SaveSession();
            }
            catch (ForceUpdateRequiredException force)
            {
                try
                {
                    // The update prompt is queued on the main window's UI thread; if there is no
                    // window it is skipped.
                    var dq = App.MainWindowInstance?.DispatcherQueue;
                    dq?.TryEnqueue(() => ForceUpdateCoordinator.Handle(force.Info));
                }
                catch { }
                return null;
            }
            catch (InvalidOperationException ex)
            {
                var msg = ex.Message ?? "";
                // These codes arrive in the exception text that ExtractDetail builds from the
                // server's detail field.
                if (msg.Contains("session_revoked_other_device", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("invalid_session", StringComparison.OrdinalIgnoreCase))
                {
                    SignOutWithMessage("Your account was signed in on another device. Please sign in again to use this device.");
                    return null;
                }
                // Network / transient refresh failure — keep existing token for another attempt.
            }
            catch
            {
                // Transient refresh failure — keep existing token.
            }

            // After a transient failure this is the old token, which may already be expired.
            return _user?.IdToken;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// One permit, so at most one refresh request is in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// Reads exp from the token payload without checking any signature. Example: exp 1000, now 940,
    /// skew 60 gives 940 &gt;= 940, so it counts as near expiry; any parse failure counts as
    /// expired.
    /// </summary>
    private static bool IsAccessTokenExpiredOrNear(string? token, int skewSeconds = 60)
    {
        if (string.IsNullOrWhiteSpace(token))
            return true;
        try
        {
            var parts = token.Split('.');
            if (parts.Length < 2)
                return true;
            var payload = parts[1];
            payload = payload.Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
            {
                // Restores base64 padding: a 22-character payload gets "==", a 23-character one
                // "="; a remainder of 1 is invalid and throws, returning true.
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("exp", out var expEl))
                return true;
            var exp = expEl.GetInt64();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return now >= exp - skewSeconds;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// A missing refresh_token makes GetProperty throw; a missing user_id or empty access token
    /// throws InvalidOperationException. The email comes from the caller, not the response.
    /// </summary>
    private void ApplyLoginResponse(JsonElement response, string emailHint)
    {
        var localId = response.TryGetProperty("user_id", out var uidEl) ? uidEl.GetString() : "";
        var idToken = response.GetProperty("access_token").GetString() ?? "";
        var refreshToken = response.GetProperty("refresh_token").GetString() ?? "";
        if (string.IsNullOrEmpty(localId) || string.IsNullOrEmpty(idToken))
            throw new InvalidOperationException("Authentication response missing tokens");

        _user = new AuthUser
        {
            Uid = localId,
            Email = emailHint,
            IdToken = idToken,
            RefreshToken = refreshToken
        };
    }

    /// <summary>
    /// Non-JSON bodies make Parse throw even on success; an empty body is read as "{}". The root is
    /// cloned because the document is disposed on return.
    /// </summary>
    private async Task<JsonElement> PostAuthAsync(string path, object body, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Post, path);
        msg.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var appKey = _config.BellaLioAppApiKey.Trim();
        if (!string.IsNullOrEmpty(appKey))
            msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Key", appKey);
        msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Version-Code", 23.ToString());
        msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Version-Name", "1.0.23");
        msg.Headers.TryAddWithoutValidation("X-BellaLio-App-Platform", "windows");

        using var res = await _http.SendAsync(msg, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        if (!res.IsSuccessStatusCode)
        {
            if (TryForceUpdate(doc.RootElement, out var info))
                throw new ForceUpdateRequiredException(info!);
            throw new InvalidOperationException(ExtractDetail(doc.RootElement, text));
        }
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Only a detail object with update_required set to true counts; a missing message gets a
    /// default text and a missing minimum code becomes 0.
    /// </summary>
    private static bool TryForceUpdate(JsonElement root, out AppVersionService.ForceUpdateInfo? info)
    {
        info = null;
        if (!root.TryGetProperty("detail", out var detailEl) || detailEl.ValueKind != JsonValueKind.Object)
            return false;
        if (!detailEl.TryGetProperty("update_required", out var reqEl) || reqEl.ValueKind != JsonValueKind.True)
            return false;
        var message = detailEl.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(message))
            message = "A new version of BellaLio is required. Please update to continue.";
        var url = detailEl.TryGetProperty("download_url", out var urlEl) ? (urlEl.GetString() ?? "").Trim() : "";
        var minCode = (detailEl.TryGetProperty("min_version_code", out var codeEl) && codeEl.TryGetInt32(out var code))
            ? code : 0;
        var minName = detailEl.TryGetProperty("min_version_name", out var nameEl) ? nameEl.GetString() : null;
        info = new AppVersionService.ForceUpdateInfo(message.Trim(), url, minCode, minName);
        return true;
    }

    /// <summary>
    /// Handles detail as a string, as an array joined with "; " (for example
    /// [{"msg":"a"},{"msg":"b"}] gives "a; b"), or as an object's message.
    /// </summary>
    private static string ExtractDetail(JsonElement root, string fallback)
    {
        if (!root.TryGetProperty("detail", out var detailEl))
            return string.IsNullOrWhiteSpace(fallback) ? "Authentication failed" : fallback;

        return detailEl.ValueKind switch
        {
            JsonValueKind.String => detailEl.GetString() ?? fallback,
            JsonValueKind.Array => string.Join("; ",
                detailEl.EnumerateArray()
                    .Select(item =>
                    {
                        if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var m))
                            return m.GetString() ?? item.ToString();
                        return item.ToString();
                    })
                    .Where(s => !string.IsNullOrWhiteSpace(s))),
            JsonValueKind.Object => detailEl.TryGetProperty("message", out var msg)
                ? msg.GetString() ?? "Please update BellaLio to the latest version to continue."
                : "Please update BellaLio to the latest version to continue.",
            _ => detailEl.ToString(),
        };
    }

    /// <summary>
    /// Per-user path under local application data, shared by save, restore and sign-out deletion.
    /// </summary>
    private static string SessionPath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(root, "BellaLio");
        return Path.Combine(dir, "auth.json");
    }

    /// <summary>
    /// V is the format version and Data the base64 DPAPI ciphertext of the serialized user.
    /// </summary>
    private sealed class EncryptedSessionEnvelope
    {
        public int V { get; set; }
        public string Data { get; set; } = "";
    }

    /// <summary>
    /// Does nothing when signed out; each save overwrites the whole file.
    /// </summary>
    private void SaveSession()
    {
        if (_user is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(SessionPath())!);
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_user));
        byte[] cipher;
        // DPAPI exists on Windows only; elsewhere the session stays in memory and is not written.
        try { cipher = ProtectedData.Protect(plain, optionalEntropy: null, scope: DataProtectionScope.CurrentUser); }
        catch (PlatformNotSupportedException) { return; }
        var env = new EncryptedSessionEnvelope { V = 1, Data = Convert.ToBase64String(cipher) };
        File.WriteAllText(SessionPath(), JsonSerializer.Serialize(env));
    }

    /// <summary>
    /// Decrypts only when V is at least 1 and Data is present; otherwise, or when parsing or
    /// decryption fails, the raw text is returned and treated as plain user JSON.
    /// </summary>
    private static string? ReadSessionJson(string path)
    {
        var raw = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var v = root.TryGetProperty("V", out var vEl) ? vEl.GetInt32() : 0;
            var data = root.TryGetProperty("Data", out var dEl) ? dEl.GetString() : null;
            if (v >= 1 && !string.IsNullOrEmpty(data))
            {
                var cipher = Convert.FromBase64String(data);
                var plain = ProtectedData.Unprotect(cipher, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
        }
        catch
        {
            // Legacy plain JSON session file
        }
        return raw;
    }
}
