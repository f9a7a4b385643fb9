/*
 * Polls Unity player logs until one contains any of three SALSA Emoter log lines, reporting which
 * marker appeared and in which file. WaitForSalsaInitializeAsync calls FindSalsaReadyMarker every
 * 50 ms until a hit, the deadline or cancellation. If the ipc log exists, only its text after a
 * caller-supplied byte baseline is searched and no other log is consulted. Otherwise every
 * Player.log under LocalLow that was written recently enough is scanned by head and tail. Files
 * are opened with read/write/delete sharing, so they can be read while the player is still writing
 * them.
 */
using System.Text;

namespace BellaLio.App.Helpers;

/// <summary>
/// Tails Unity Player.log until SALSA finishes initialization.
/// Prefers <c>ipc\unity_player.log</c> when it exists.
/// </summary>
public static class UnitySalsaReadyLogWatcher
{
    /// <summary>
    /// Matching is ordinal and case-sensitive, and any one of these three strings counts as ready.
    /// </summary>
    public const string SalsaInitialize = "CrazyMinnow.SALSA.Emoter:Initialize()";
    public const string SalsaCheckConfigReady = "CrazyMinnow.SALSA.Emoter:CheckConfigIsReady()";
    public const string SalsaAwake = "CrazyMinnow.SALSA.Emoter:Awake()";

    public static string IpcLogPath(string playerDirectory) =>
        Path.Combine(playerDirectory, "ipc", "unity_player.log");

    public static bool ContainsSalsaReadyMarker(string logTail) =>
        logTail.Contains(SalsaInitialize, StringComparison.Ordinal) ||
        logTail.Contains(SalsaCheckConfigReady, StringComparison.Ordinal) ||
        logTail.Contains(SalsaAwake, StringComparison.Ordinal);

    /// <summary>
    /// Initialize wins over CheckConfigIsReady, which wins over Awake; Awake is returned whenever
    /// neither of the others is present, so callers check ContainsSalsaReadyMarker first.
    /// </summary>
    private static string PickMarker(string logTail)
    {
        if (logTail.Contains(SalsaInitialize, StringComparison.Ordinal))
            return SalsaInitialize;
        if (logTail.Contains(SalsaCheckConfigReady, StringComparison.Ordinal))
            return SalsaCheckConfigReady;
        return SalsaAwake;
    }

    public static string? FindSalsaReadyMarker(
        string playerDirectory,
        DateTimeOffset logSince,
        string? ipcLogPath = null,
        long ipcBaselineBytes = 0)
    {
        ipcLogPath ??= IpcLogPath(playerDirectory);

        // Once the ipc log exists, it alone decides the result: read errors are swallowed and null
        // is returned without falling back to the LocalLow logs, leaving the poller to retry.
        if (File.Exists(ipcLogPath))
        {
            try
            {
                var tail = ReadLogSince(ipcLogPath, ipcBaselineBytes);
                if (!string.IsNullOrEmpty(tail) && ContainsSalsaReadyMarker(tail))
                    return PickMarker(tail) + " (" + ipcLogPath + ")";
            }
            catch
            {
            }

            return null;
        }

        foreach (var path in CandidateLogPaths(playerDirectory))
        {
            // CandidateLogPaths yields the ipc path first, so it is skipped here, comparing
            // case-insensitively.
            if (string.Equals(path, ipcLogPath, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!File.Exists(path))
                continue;
            try
            {
                var fi = new FileInfo(path);
                // Logs last written more than 2 seconds before logSince are skipped; one written
                // up to 2 seconds earlier still counts.
                if (fi.LastWriteTimeUtc < logSince.UtcDateTime.AddSeconds(-2.0))
                    continue;

                // Reads the whole file if it is at most 512 KiB, otherwise its first and last 256
                // KiB.
                var tail = ReadHeadAndTail(path, 262144);
                if (string.IsNullOrEmpty(tail) || !ContainsSalsaReadyMarker(tail))
                    continue;

                return PickMarker(tail) + " (" + path + ")";
            }
            catch
            {
            }
        }

        return null;
    }

    public static async Task<bool> WaitForSalsaInitializeAsync(
        string playerDirectory,
        DateTimeOffset logSince,
        TimeSpan maxWait,
        long ipcBaselineBytes = 0,
        CancellationToken ct = default)
    {
        var ipcPath = IpcLogPath(playerDirectory);
        var deadline = DateTimeOffset.UtcNow + maxWait;
        // Throttles the retry message to at most one per 2 seconds, since the loop runs every 50
        // ms.
        var lastScanError = DateTimeOffset.MinValue;
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var hit = FindSalsaReadyMarker(playerDirectory, logSince, ipcPath, ipcBaselineBytes);
                if (hit != null)
                {
                    DebugLog.Info("SALSA ready in log: " + hit);
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (DateTimeOffset.UtcNow - lastScanError > TimeSpan.FromSeconds(2))
                {
                    DebugLog.Info("SALSA log scan retry: " + ex.Message);
                    lastScanError = DateTimeOffset.UtcNow;
                }
            }

            // Cancellation during the delay throws instead of returning false.
            await Task.Delay(50, ct);
        }

        DebugLog.Info($"SALSA ready timed out after {maxWait.TotalSeconds:0}s (baseline={ipcBaselineBytes}).");
        return false;
    }

    /// <summary>
    /// Evaluated lazily. The ipc path is yielded even when that file does not exist, followed by
    /// every Player.log exactly two directory levels under the user's AppData\LocalLow.
    /// </summary>
    public static IEnumerable<string> CandidateLogPaths(string playerDirectory)
    {
        yield return IpcLogPath(playerDirectory);

        var local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var allAppData = Path.Combine(local, "AppData", "LocalLow");
        if (!Directory.Exists(allAppData))
            yield break;

        foreach (var companyDir in Directory.EnumerateDirectories(allAppData))
        {
            foreach (var productDir in Directory.EnumerateDirectories(companyDir))
            {
                var player = Path.Combine(productDir, "Player.log");
                if (File.Exists(player))
                    yield return player;
            }
        }
    }

    /// <summary>
    /// Decodes only the last maxBytes of the file, or all of it when shorter.
    /// </summary>
    public static string? ReadTailPublic(string path, int maxBytes) => ReadTail(path, maxBytes);

    /// <summary>
    /// The temp-copy fallback runs only when ReadFromOffset returns null, and exceptions from that
    /// first read reach the caller. The copy gets a GUID name, a failed copy yields "", and the
    /// copy is always deleted.
    /// </summary>
    private static string? ReadLogSince(string path, long fromOffset)
    {
        var tail = ReadFromOffset(path, fromOffset);
        if (tail != null)
            return tail;

        var temp = Path.Combine(Path.GetTempPath(), $"bellalio_unity_log_{Guid.NewGuid():N}.log");
        try
        {
            File.Copy(path, temp, overwrite: true);
            return ReadFromOffset(temp, fromOffset) ?? "";
        }
        catch
        {
            return "";
        }
        finally
        {
            try { File.Delete(temp); }
            catch { }
        }
    }

    private static string? ReadFromOffset(string path, long fromOffset)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var len = fs.Length;
        if (len <= 0)
            return "";

        // A baseline of 0, or one past the current length (for example baseline 5000 on a
        // 1200-byte file), falls back to a head-and-tail scan of the whole file.
        if (fromOffset <= 0 || len < fromOffset)
            return ReadHeadAndTail(fs, 262144);

        // Everything after the baseline byte is returned, however large.
        fs.Seek(fromOffset, SeekOrigin.Begin);
        using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
            bufferSize: -1, leaveOpen: true);
        return reader.ReadToEnd();
    }

    private static string? ReadTail(string path, int maxBytes)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return ReadTail(fs, maxBytes);
    }

    private static string? ReadTail(FileStream fs, int maxBytes)
    {
        var len = fs.Length;
        if (len <= maxBytes)
        {
            fs.Seek(0, SeekOrigin.Begin);
            using var reader0 = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
                bufferSize: -1, leaveOpen: true);
            return reader0.ReadToEnd();
        }

        // The cut at length minus maxBytes can fall inside a multi-byte UTF-8 character, so the
        // first decoded character may be garbled.
        fs.Seek(-maxBytes, SeekOrigin.End);
        using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
            bufferSize: -1, leaveOpen: true);
        return reader.ReadToEnd();
    }

    private static string? ReadHeadAndTail(string path, int maxBytes)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return ReadHeadAndTail(fs, maxBytes);
    }

    private static string? ReadHeadAndTail(FileStream fs, int maxBytes)
    {
        var len = fs.Length;
        // With maxBytes = 262144, files up to 524288 bytes are read whole. For a 1,000,000-byte
        // file, bytes 0–262143 and 737856–999999 are decoded and joined by a newline, so a marker
        // only in the middle is not found.
        if (len <= maxBytes * 2L)
        {
            fs.Seek(0, SeekOrigin.Begin);
            using var all = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
                bufferSize: -1, leaveOpen: true);
            return all.ReadToEnd();
        }

        var headBuf = new byte[maxBytes];
        fs.Seek(0, SeekOrigin.Begin);
        // A single Read may return fewer bytes than requested, and only the bytes actually read
        // are decoded.
        var read = fs.Read(headBuf, 0, maxBytes);
        var head = Encoding.UTF8.GetString(headBuf, 0, read);

        fs.Seek(-maxBytes, SeekOrigin.End);
        using var tailReader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
            bufferSize: -1, leaveOpen: true);
        var tail = tailReader.ReadToEnd();
        return head + "\n" + tail;
    }
}
