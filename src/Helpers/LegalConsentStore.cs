/*
 * Stores the user's acceptance of the legal terms in the app's local settings, tied to a version
 * string. Acceptance counts only when the stored flag is boolean true and the stored version
 * equals CurrentVersion exactly, so changing CurrentVersion makes every user accept again.
 */
using Windows.Storage;

namespace BellaLio.App.Helpers;

public static class LegalConsentStore
{
    private const string AcceptedKey = "legal_consent_accepted";
    private const string VersionKey = "legal_consent_version";
    private const string AcceptedAtKey = "legal_consent_accepted_at_utc";

    public static string CurrentVersion => "20260818";

    public static bool HasAcceptedCurrentVersion()
    {
        var settings = ApplicationData.Current.LocalSettings.Values;
        return settings.TryGetValue(AcceptedKey, out var okObj)
               && okObj is true
               && settings.TryGetValue(VersionKey, out var verObj)
               && string.Equals(verObj as string, CurrentVersion, StringComparison.Ordinal);
    }

    public static void SaveAcceptance()
    {
        var settings = ApplicationData.Current.LocalSettings.Values;
        settings[AcceptedKey] = true;
        settings[VersionKey] = CurrentVersion;
        // The round-trip "O" format keeps the UTC offset; this timestamp is written but not read
        // here.
        settings[AcceptedAtKey] = DateTimeOffset.UtcNow.ToString("O");
    }
}
