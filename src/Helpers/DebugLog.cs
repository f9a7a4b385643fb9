/*
 * Appends timestamped, level-tagged lines to a log file in the user's local application data,
 * ignoring any I/O failure. Info and Error route text through Sanitize, so the static Verbose flag
 * decides whether speech-result or long messages become a fixed placeholder.
 */
using System;
using System.IO;

namespace BellaLio.App.Helpers;

internal static class DebugLog
{
    private static bool verboseLog;

    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "speech.log");

    public static bool Verbose
    {
        get => verboseLog;
        set => verboseLog = value;
    }

    public static void Info(string m) => Write("INFO", Sanitize(m));

    public static void Error(string m, Exception? ex = null)
    {
        // Exception text is added before sanitizing and counts toward the 180-character limit: a
        // 150-character message plus 40 characters of exception text is redacted.
        string line = ex is null ? m : $"{m} | {ex.GetType().Name}: {ex.Message}";
        Write("ERROR", Sanitize(line));
    }

    private static string Sanitize(string m)
    {
        if (Verbose)
            return m;
        if (m.Contains("STT partial", StringComparison.OrdinalIgnoreCase) ||
            m.Contains("STT final", StringComparison.OrdinalIgnoreCase) ||
            m.Length > 180)
            return "[redacted speech content]";
        return m;
    }

    private static void Write(string level, string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            string line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}";
            File.AppendAllText(LogPath, line);
        }
        catch
        {
            // Logging must never take down the app.
        }
    }
}
