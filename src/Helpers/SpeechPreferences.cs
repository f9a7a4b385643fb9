using System.Text.Json;

namespace BellaLio.App.Helpers;

/// <summary>
/// The user's speech settings: microphone language, TTS speaking rate, chat auto-scroll and the
/// lesson word-follow speed. Kept in one JSON file under LocalApplicationData/BellaLio; every
/// save writes the file at once.
/// </summary>
public static class SpeechPreferences
{
    /// <summary>Lesson follow speed when nothing is saved, in words per second.</summary>
    public const double DefaultScrollWordsPerSec = 1.35;

    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "speech_preferences.json");

    private static readonly object Gate = new();

    public static string LoadLanguageTag()
    {
        var tag = Load().LanguageTag?.Trim();
        return string.IsNullOrEmpty(tag) ? SpeechLanguages.DefaultTag : tag;
    }

    public static void SaveLanguageTag(string? tag) =>
        Update(p => p.LanguageTag = string.IsNullOrWhiteSpace(tag) ? SpeechLanguages.DefaultTag : tag.Trim());

    /// <summary>Percent offset from the normal rate (0 = normal, -20 = 20% slower).</summary>
    public static int LoadTtsRatePercent() => Load().TtsRatePercent;

    public static void SaveTtsRatePercent(int percent) => Update(p => p.TtsRatePercent = percent);

    /// <summary>Off unless the user has turned it on.</summary>
    public static bool LoadChatAutoScrollEnabled() => Load().ChatAutoScrollEnabled;

    public static void SaveChatAutoScrollEnabled(bool enabled) => Update(p => p.ChatAutoScrollEnabled = enabled);

    /// <summary>Saved value kept within the flyout's 0.7–2.4 range; a missing value gives the default.</summary>
    public static double LoadScrollWordsPerSec()
    {
        var wps = Load().ScrollWordsPerSec;
        return wps is > 0 ? Math.Clamp(wps.Value, 0.7, 2.4) : DefaultScrollWordsPerSec;
    }

    public static void SaveScrollWordsPerSec(double wordsPerSec) => Update(p => p.ScrollWordsPerSec = wordsPerSec);

    /// <summary>SSML prosody rate for a percent offset, always signed: 10 → "+10%", -20 → "-20%", 0 → "+0%".</summary>
    public static string FormatProsodyRate(int percent) =>
        (percent >= 0 ? "+" : "-") + Math.Abs(percent) + "%";

    private static Prefs Load()
    {
        lock (Gate)
            return JsonFile.Deserialize<Prefs>(StorePath) ?? new Prefs();
    }

    private static void Update(Action<Prefs> change)
    {
        lock (Gate)
        {
            var prefs = JsonFile.Deserialize<Prefs>(StorePath) ?? new Prefs();
            change(prefs);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                File.WriteAllText(StorePath, JsonSerializer.Serialize(prefs));
            }
            catch (Exception ex)
            {
                // A failed write keeps the previous settings; the change only lasts for this call.
                DebugLog.Info("Speech preferences not saved: " + ex.Message);
            }
        }
    }

    private sealed class Prefs
    {
        public string? LanguageTag { get; set; }
        public int TtsRatePercent { get; set; }
        public bool ChatAutoScrollEnabled { get; set; }
        public double? ScrollWordsPerSec { get; set; }
    }
}
