/*
 * Turns a raw auth error code or server message into a readable sentence by lowercasing it and
 * testing a fixed series of substrings from top to bottom, so the first match decides the result.
 * Null or blank input gives a generic retry message. Unmatched input is passed through only when
 * it already looks like prose, and otherwise becomes a generic sign-in failure.
 */
using System;

namespace BellaLio.App.Copy;

/// <summary>Readable auth error copy — no status codes or raw API strings.</summary>
public static class AuthErrorMessages
{
    public static string ForUser(string raw)
    {
        var trimmed = (raw ?? "").Trim();
        var lower = trimmed.ToLowerInvariant();

        // Null was already turned into "" above, so null, empty and whitespace-only input all end
        // here.
        if (string.IsNullOrWhiteSpace(lower))
            return "Something went wrong. Please try again.";

        // Order matters: an input containing both "invalid_otp" and "otp_expired" gets the
        // incorrect-code message, because that check comes first.
        if (lower.Contains("invalid_credentials") || lower == "auth_failed")
            return "Incorrect email or password. Check your details and try again.";

        if (lower.Contains("email_not_verified"))
            return "Please verify your email first. Open the link we sent, then sign in again.";

        if (lower.Contains("session_revoked_other_device"))
            return "Signed out: this account was used on another device. Sign in again here.";

        if (lower.Contains("invalid_otp"))
            return "That code is incorrect. Check the email and try again.";

        if (lower.Contains("otp_expired"))
            return "That code expired. Sign in again to get a new code.";

        if (lower.Contains("otp_locked"))
            return "Too many wrong codes. Sign in again to get a new code.";

        if (lower.Contains("otp_email_failed"))
            return "We could not send the login code email. Try again in a moment.";

        if (lower.Contains("device_mismatch"))
            return "This code is for a different device. Sign in again on this device.";

        if (lower.Contains("invalid_session"))
            return "Your session expired. Please sign in again.";

        if (lower.Contains("invalid_app_key") || lower.Contains("app_key_not_configured"))
            return "App is not configured for the server. Update BellaLio or contact support.";

        // Matches any text with both words anywhere, e.g. "Email already registered" lowercases to
        // "email already registered" and matches.
        if (lower.Contains("already") && lower.Contains("email"))
            return "An account with this email already exists. Sign in instead.";

        if (lower.Contains("legal_consent"))
            return "Please accept the Privacy Policy and Terms of Service to create an account.";

        if (lower == "rate_limit" || lower == "too_many_requests" || lower.Contains("rate_limit") || lower.Contains("too many attempts"))
            return "Too many attempts. Wait a minute and try again.";

        // "426" is matched as a plain substring, so any text containing that digit run gets the
        // update message.
        if (lower.Contains("update_required") || lower.Contains("force_update") || lower.Contains("upgrade") ||
            lower.Contains("426") || lower.Contains("download_url") || lower.Contains("min_version"))
            return "Please update BellaLio to the latest version to continue.";

        // Text with a space and no underscore is treated as a readable message and returned
        // trimmed in its original case, e.g. "Server is busy" is shown as is, while "some_code" or
        // a single word falls through to the generic failure.
        if (trimmed.Contains(' ') && !trimmed.Contains('_'))
            return trimmed;

        return "Sign in failed. Please try again.";
    }
}
