/*
 * Turns failed API responses, thrown exceptions and raw error strings into short sentences fit to
 * show learners. FromResponse and FromException decide which text to trust and send anything
 * IsInternalCode recognises to FromRawError's fixed code-to-message table. Remaining prose goes
 * through NormalizeApiMessage, which replaces update notices, parser errors, stack traces, file
 * paths, backend details and over-long text with fixed sentences. FromResponse returns normalized
 * keyword or fail-reason text directly, while FromException and FromRawError pass it on to
 * UiNotice.FriendlyMessage. No state is kept, so the methods can be called independently and in
 * any order.
 */
using System.Text.RegularExpressions;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>
/// API failure text. Backend strings are normalized so taxonomy or server codes never reach learners.
/// </summary>
public static class ApiErrorMessages
{
    /// <summary>
    /// Lowercase letter or underscore start, then only lowercase letters, digits and underscores, so
    /// any space, dash or capital marks the text as prose.
    /// </summary>
    private static readonly Regex SnakeOrPhpCode = new(@"^[a-z_][a-z0-9_]*$", RegexOptions.Compiled);

    /// <summary>True when <paramref name="text"/> is an internal code, not learner prose.</summary>
    public static bool IsInternalCode(string? text)
    {
        // Null, empty or whitespace text is treated as prose, not a code, so callers fall through
        // to their other handling.
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Case and surrounding spaces are ignored, so " Rate_Limit " becomes "rate_limit" and is
        // recognised.
        string t = text.Trim().ToLowerInvariant();
        // Text longer than 64 characters counts as prose even when it is pure snake_case.
        if (t.Length > 64 || !SnakeOrPhpCode.IsMatch(t))
            return false;
        // Fitting the pattern is not enough, because only the listed names count: "unknown_code"
        // returns false and is later handled as prose. The double-underscore entries are
        // client-side markers in lowercased form.
        return t switch
        {
            "api" or "config" or "detail" or "connection" or "groq_error" or "groq_model" or "rate_limit"
                or "error" or "message_required" or "sign_in_required" or "token_quota" or "chat_failed"
                or "diag_failed" or "passage_failed" or "internal_error"
                or "quota_exceeded" or "recall_guru_empty" or "groq_tool_payload" or "groq_auth"
                or "php_fatal" or "forbidden" or "groq_busy" or "groq_rate_limit"
                or "invalid_app_key" or "invalid_session" or "groq_context" or "post_groq_exception"
                or "auth_required" or "email_not_verified" or "session_revoked_other_device"
                or "__client_token_quota__" or "__client_no_internet__" or "__client_sign_in_required__" => true,
            _ => false,
        };
    }

    /// <summary>Prefer <see cref="Models.ApiResponse.Keyword"/> (user-facing) over raw codes.</summary>
    public static string FromResponse(ApiResponse response)
    {
        // This is an exact, case-sensitive match on Error only. Other casings fall through to the
        // code loop, where FromRawError maps the lowercase form to the same sentence.
        if (response.Error == "__CLIENT_NO_INTERNET__")
            return "No internet connection. Please turn on Wi‑Fi or mobile data, then try again.";

        // A null FailReason becomes empty, which fails the length test below.
        string fail = response.FailReason?.Trim() ?? "";
        // A quota or chat failure whose FailReason is real prose about a plan, allowance or tokens
        // is shown instead of FromRawError's generic quota text. For example, Error
        // "quota_exceeded" with FailReason "Your monthly token allowance is used up." passes all
        // four tests.
        if ((response.Error is "quota_exceeded" or "chat_failed")
            && fail.Length > 12
            && !IsInternalCode(fail)
            && (fail.Contains("allowance", StringComparison.OrdinalIgnoreCase)
                || fail.Contains("plan", StringComparison.OrdinalIgnoreCase)
                || fail.Contains("token", StringComparison.OrdinalIgnoreCase)))
        {
            return NormalizeApiMessage(fail);
        }

        // The array order sets priority. The first of Error, FailReason and Keyword that is a
        // known code decides the message, even if a later field holds readable prose.
        foreach (string? candidate in new[] { response.Error, response.FailReason, response.Keyword })
        {
            if (IsInternalCode(candidate))
                return FromRawError(candidate);
        }

        // Keyword is reached only when none of the three fields was a known code.
        string? keyword = response.Keyword?.Trim();
        if (!string.IsNullOrWhiteSpace(keyword))
            return NormalizeApiMessage(keyword);

        // This is the last resort: when Error is null, FailReason is used, and when both are null
        // the generic sentence comes back. An empty but non-null Error is not replaced by
        // FailReason.
        return FromRawError(response.Error ?? response.FailReason);
    }

    public static string FromException(Exception ex)
    {
        // The type checks run before the message is read, so transport, cancellation and JSON
        // failures get fixed wording whatever their text says.
        if (ex is HttpRequestException)
            return "Unable to connect. Check your internet and try again.";
        // TaskCanceledException derives from OperationCanceledException, so any cancelled call
        // gets the timeout wording, whether or not a timeout caused it.
        if (ex is TaskCanceledException or OperationCanceledException or TimeoutException)
            return "The request timed out. Please try again.";
        if (ex is System.Text.Json.JsonException)
            return "Couldn't generate this exam cleanly. Please try again.";

        // A null or blank message gives the generic sentence, and a message that is exactly a
        // known code uses the code table.
        string msg = ex.Message?.Trim() ?? "";
        if (msg.Length == 0)
            return "Something went wrong. Please try again.";
        if (IsInternalCode(msg))
            return FromRawError(msg);

        return UiNotice.FriendlyMessage(NormalizeApiMessage(msg));
    }

    public static string FromRawError(string? error)
    {
        // Null and whitespace-only input both end up empty and get the generic sentence.
        string e = error?.Trim() ?? "";
        if (e.Length == 0)
            return "Something went wrong. Please try again.";

        // These substring checks ignore case and run before the code test. An update marker inside
        // longer text, such as "error: update_required", still yields the update prompt.
        if (e.Contains("update_required", StringComparison.OrdinalIgnoreCase)
            || e.Contains("force_update", StringComparison.OrdinalIgnoreCase)
            || e.Contains("min_version", StringComparison.OrdinalIgnoreCase))
        {
            return "Please update BellaLio to the latest version to continue.";
        }
        if (e.Contains("426", StringComparison.OrdinalIgnoreCase)
            || e.Contains("http_426", StringComparison.OrdinalIgnoreCase))
        {
            return "Please update BellaLio to the latest version to continue.";
        }
        if (e.Contains("internal_error", StringComparison.OrdinalIgnoreCase))
            return "Something went wrong on our side. Please try again in a moment.";

        // Only whole known codes reach the table. For example, "Rate_Limit" lowercases to
        // "rate_limit" and gets the too-many-requests sentence.
        if (IsInternalCode(e))
        {
            string code = e.ToLowerInvariant();
            // The quota and sign-in codes share the generic sentence here; FromResponse can show
            // the server's own quota prose before reaching this. Codes not named in the outer arms
            // fall into the inner switch, which covers the passage and busy codes and gives the
            // generic sentence for the rest.
            return code switch
            {
                "connection" => "Unable to connect. Check your internet and try again.",
                "config" or "api" => "Service is temporarily unavailable. Please try again later.",
                "detail" or "internal_error" => "Something went wrong on our side. Please try again in a moment.",
                "chat_failed" => "I couldn't finish that answer. Please try again in a moment.",
                "message_required" => "Please type a message and try again.",
                "auth_required" => "Please sign in to continue.",
                "session_revoked_other_device" or "invalid_session" =>
                    "This account is signed in on another device. Sign in again on this PC.",
                "invalid_app_key" => "API rejected the app key. Restart BellaLio or reinstall the latest version.",
                "forbidden" => "You don't have permission to do that.",
                "rate_limit" => "Too many requests. Please wait a moment and try again.",
                "email_not_verified" => "Please verify your email, then try again.",
                "quota_exceeded" or "token_quota" or "sign_in_required"
                or "__client_token_quota__" or "__client_sign_in_required__" =>
                    "Something went wrong. Please try again.",
                _ when code == "__CLIENT_NO_INTERNET__".ToLowerInvariant() =>
                    "No internet connection. Please turn on Wi‑Fi or mobile data, then try again.",
                _ => code switch
                {
                    "passage_failed" => "I couldn't create a memorization passage right now. Reply \"generate\" to try again, or \"paste\" to use your own text.",
                    "groq_busy" or "groq_error" or "groq_rate_limit" => "BellaLio is busy right now. Please try again in a moment.",
                    _ => "Something went wrong. Please try again.",
                },
            };
        }

        // Text that is not a whole known code is treated as prose.
        return UiNotice.FriendlyMessage(NormalizeApiMessage(e));
    }

    private static string NormalizeApiMessage(string raw)
    {
        // Checks run in order and the first match wins, so update and server-error wording take
        // precedence over the parser, stack-trace, path and backend filters.
        string s = raw.Trim();
        if (s.Length == 0)
            return "Something went wrong. Please try again.";

        // The lowercase copy serves the substring tests, while the trimmed original is what gets
        // returned.
        string lower = s.ToLowerInvariant();
        // Update markers and common textual forms of a 426 status all lead to the update prompt.
        if (lower.Contains("update_required") || lower.Contains("force_update") || lower.Contains("min_version")
            || lower.Contains("http_426") || lower.Contains(" status code 426") || lower.Contains("(426)"))
        {
            return "Please update BellaLio to the latest version to continue.";
        }
        if (lower.Contains("internal_error"))
            return "Something went wrong on our side. Please try again in a moment.";

        // System.Text.Json reader and path errors are recognised by fragments of their messages.
        // The word "json" alone is not enough; it must appear together with "path:".
        if (lower.Contains("deserialization") || lower.Contains("null names"))
            return "We couldn't load this content. Please try again.";
        if (lower.Contains("invalid without a matching open")
            || lower.Contains("path: $.questions")
            || lower.Contains("jsonreader")
            || lower.Contains("' is an invalid start of")
            || (lower.Contains("json") && lower.Contains("path:")))
        {
            return "Couldn't generate this exam cleanly. Please try again.";
        }
        if (lower.Contains("value does not fall within the expected range"))
            return "Unable to open this feature right now. Please try again.";

        // A stack trace is recognised by " at " plus a source-file reference or the word
        // StackTrace. The " at " test is case-sensitive, unlike the other checks.
        if (s.Contains(" at ", StringComparison.Ordinal)
            && (s.Contains(".cs:", StringComparison.OrdinalIgnoreCase)
                || s.Contains("StackTrace", StringComparison.OrdinalIgnoreCase)))
        {
            return "Something went wrong. Please try again.";
        }

        // A backslash together with a drive prefix such as C:\ or a doubled backslash marks a
        // local or network file path.
        if (s.Contains('\\') && (s.Contains(":\\") || s.Contains("\\\\")))
            return "Something went wrong. Please try again.";

        // Mentions of the backend script, keys, the model provider, the host, the database,
        // tracebacks, URLs, or raw exception and status text get a neutral unavailable sentence.
        if (s.Contains("api.php", StringComparison.OrdinalIgnoreCase)
            || s.Contains("API key", StringComparison.OrdinalIgnoreCase)
            || s.Contains("GROQ", StringComparison.OrdinalIgnoreCase)
            || s.Contains("hostingersite", StringComparison.OrdinalIgnoreCase)
            || s.Contains("postgresql", StringComparison.OrdinalIgnoreCase)
            || s.Contains("SQLSTATE", StringComparison.OrdinalIgnoreCase)
            || s.Contains("Traceback", StringComparison.OrdinalIgnoreCase)
            || s.Contains("http://", StringComparison.OrdinalIgnoreCase)
            || s.Contains("https://", StringComparison.OrdinalIgnoreCase)
            || s.Contains("Exception:", StringComparison.OrdinalIgnoreCase)
            || s.Contains("StatusCode", StringComparison.OrdinalIgnoreCase))
        {
            return "Service is temporarily unavailable. Please try again later.";
        }

        // Prose that passed every filter but is 281 characters or more gets the generic sentence;
        // exactly 280 characters is still returned.
        if (s.Length > 280)
            return "Something went wrong. Please try again.";

        // The text is returned trimmed and otherwise unchanged.
        return s;
    }
}
