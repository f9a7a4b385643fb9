/*
 * Starts, reuses and hides an external player process, embeds its largest top-level window as a
 * child of a host window, and drives it through small text files dropped into an ipc folder under
 * the player directory. A cold launch clears the previous log and pending messages, starts the
 * process hidden, keeps the PID's top-level windows hidden and off-screen while it boots, then
 * reparents the main window. A warm launch only resends the mode and payload. Readiness is tracked
 * by a background log watcher stored in _salsaReadyTask, which ParkHidden, a finished prewarm and
 * an already-ready warm launch replace with a completed true result. Visibility, bounds, clip
 * holes and input state live in fields so they can be set before the window exists, and
 * ApplyBounds and EmbedUnityWindow reapply them once it does.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BellaLio.App.Helpers;
using BellaLio.App.Interop;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

public sealed class UnityHostService
{
    private readonly AppConfig _config;
    /// <summary>
    /// Admits one launch at a time, so a prewarm and a caller's launch cannot both start a process
    /// or race on the handle and readiness fields.
    /// </summary>
    private readonly SemaphoreSlim _launchGate = new(1, 1);
    private Process? _process;
    private IntPtr _unityHwnd;
    private IntPtr _parentHwnd;
    /// <summary>
    /// Desired visibility, kept even while no window exists; embedding, bounds and the
    /// flash-suppression loop all read it, and that loop stops once it turns true.
    /// </summary>
    private bool _unityWindowVisible = true;
    /// <summary>
    /// Desired hit-testing state; false makes the child click-through and, outside the locked
    /// chrome mode, disabled.
    /// </summary>
    private bool _unityInputEnabled = true;
    /// <summary>
    /// Rectangles in host-local pixels cut out of the child's window region so host content under
    /// them shows and receives input.
    /// </summary>
    private IReadOnlyList<UnityClipRect> _clipHoles = Array.Empty<UnityClipRect>();
    private int _hostX;
    private int _hostY;
    private int _hostW;
    private int _hostH;
    private DateTimeOffset _unityLaunchedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Start of the current log session and the log length to skip; both feed the readiness watcher
    /// and WaitForAvatarReadyAsync so only output from this launch counts.
    /// </summary>
    private DateTimeOffset _salsaLogSince = DateTimeOffset.MinValue;
    private long _salsaLogBaselineBytes;
    /// <summary>
    /// Readiness watcher result; IsSalsaReady is true only when it has completed with true, and
    /// ParkHidden and the warm paths overwrite it with an already-true task.
    /// </summary>
    private System.Threading.Tasks.Task<bool>? _salsaReadyTask;
    private CancellationTokenSource? _salsaReadyCts;
    /// <summary>
    /// Cached prewarm run; it is cleared only on failure or by Shutdown, so repeated
    /// EnsurePrewarmAsync calls share one run.
    /// </summary>
    private Task? _prewarmTask;

    /// <summary>True when the last <see cref="LaunchTalkModeAsync"/> reused a running Unity host.</summary>
    public bool LastLaunchWasWarmStart { get; private set; }

    public UnityHostService(AppConfig config) => _config = config;

    public string PlayerDirectory
    {
        get
        {
            var baseDir = AppContext.BaseDirectory;
            // Candidates are tried in order: configured folder, then the two fixed names; Distinct
            // drops a configured name equal to either ignoring case, e.g. "avatar" against
            // "Avatar".
            var candidates = new[]
            {
                _config.Unity.PlayerFolder,
                "Avatar",
                "unity-player",
            }.Distinct(StringComparer.OrdinalIgnoreCase);

            // First pass: a candidate counts only when its folder holds the configured executable.
            foreach (var folder in candidates)
            {
                var candidate = Path.GetFullPath(Path.Combine(baseDir, folder));
                if (Directory.Exists(candidate) &&
                    File.Exists(Path.Combine(candidate, _config.Unity.ExecutableName)))
                {
                    return candidate;
                }
            }

            // Packaged / unpackaged dev layout may place output at repo root instead of win-x64/
            for (var up = 1; up <= 8; up++)
            {
                // Builds "..", then "../.." and so on up to eight levels with the platform
                // separator; e.g. up = 2 gives "..\.." on Windows.
                var prefix = string.Join(Path.DirectorySeparatorChar, Enumerable.Repeat("..", up));
                foreach (var folder in candidates)
                {
                    var candidate = Path.GetFullPath(Path.Combine(baseDir, prefix, folder));
                    if (Directory.Exists(candidate) &&
                        File.Exists(Path.Combine(candidate, _config.Unity.ExecutableName)))
                    {
                        return candidate;
                    }

                    // Above the base directory the fixed legacy executable name is also accepted.
                    if (Directory.Exists(candidate) &&
                        File.Exists(Path.Combine(candidate, "testunity.exe")))
                    {
                        return candidate;
                    }
                }
            }

            // Fallback when nothing is found: the configured folder under the base directory,
            // returned even if it does not exist, so IsPlayerInstalled turns false and the launch
            // error reports this path.
            return Path.GetFullPath(Path.Combine(baseDir, _config.Unity.PlayerFolder));
        }
    }

    public string ExecutablePath
    {
        get
        {
            // Prefers the configured executable and falls back to the legacy name; when neither
            // exists the configured path is returned, so existence checks fail on it.
            var dir = PlayerDirectory;
            var configured = Path.Combine(dir, _config.Unity.ExecutableName);
            if (File.Exists(configured))
            {
                return configured;
            }

            var legacy = Path.Combine(dir, "testunity.exe");
            return File.Exists(legacy) ? legacy : configured;
        }
    }

    public bool IsPlayerInstalled => File.Exists(ExecutablePath);
    /// <summary>
    /// True only while a process started by this instance has not exited.
    /// </summary>
    public bool IsRunning => _process is { HasExited: false };
    public bool HasEmbeddedWindow => _unityHwnd != IntPtr.Zero;

    public void SetUnityWindowVisible(bool visible)
    {
        // The flag is stored first so a later embed or ApplyBounds honours it even if no window
        // has been found yet.
        _unityWindowVisible = visible;
        if (_unityHwnd == IntPtr.Zero)
        {
            return;
        }

        if (visible)
        {
            // Showing sets the WS_VISIBLE style bit and calls ShowWindow, then ApplyBounds
            // reasserts position, size, clip region and input with show flags.
            var style = (int)Win32.GetWindowLongPtr(_unityHwnd, Win32.GWL_STYLE);
            Win32.SetWindowLongPtr(_unityHwnd, Win32.GWL_STYLE, style | Win32.WS_VISIBLE);
            Win32.ShowWindow(_unityHwnd, Win32.SW_SHOW);
            ApplyBounds();
        }
        else
        {
            // Hiding clears the style bit and hides the window, leaving bounds and region
            // untouched.
            var style = (int)Win32.GetWindowLongPtr(_unityHwnd, Win32.GWL_STYLE);
            Win32.SetWindowLongPtr(_unityHwnd, Win32.GWL_STYLE, style & ~Win32.WS_VISIBLE);
            Win32.ShowWindow(_unityHwnd, Win32.SW_HIDE);
        }
    }

    /// <summary>Show a Unity process that was launched hidden (prewarm or parked host).</summary>
    public void PresentUnity()
    {
        if (!IsRunning)
        {
            return;
        }

        // A window not found during launch is looked up again by PID, choosing the largest
        // top-level window.
        if (_unityHwnd == IntPtr.Zero && _process is not null)
        {
            _unityHwnd = FindBestUnityWindow(_process.Id);
        }

        // Without a parent to embed into, nothing is shown.
        if (_unityHwnd == IntPtr.Zero || _parentHwnd == IntPtr.Zero)
        {
            return;
        }

        // Embedding runs before the flag flips to true, so it applies whatever visibility was
        // stored; ShowWindow and ApplyBounds then reveal the window at host bounds with its clip
        // region.
        EmbedUnityWindow();
        _unityWindowVisible = true;
        Win32.ShowWindow(_unityHwnd, Win32.SW_SHOW);
        ApplyBounds();
    }

    public void SetHostBounds(
        nint parentHwnd,
        int x,
        int y,
        int width,
        int height,
        IReadOnlyList<UnityClipRect>? clipHoles = null)
    {
        _parentHwnd = parentHwnd;
        _hostX = x;
        _hostY = y;
        // Width and height are floored at 1, so a collapsed 0-wide host yields a 1-pixel-wide
        // child rather than a zero-size window.
        _hostW = Math.Max(1, width);
        _hostH = Math.Max(1, height);
        // A null list clears all holes, which ApplyClipRegion turns into removing the window
        // region.
        _clipHoles = clipHoles ?? Array.Empty<UnityClipRect>();
        // Before the window exists the values are only stored; embedding applies them later.
        if (_unityHwnd != IntPtr.Zero)
        {
            ApplyBounds();
        }
    }

    /// <summary>
    /// Launch / switch Unity to talk mode. Caller controls Unity HWND visibility:
    /// while opaque App overlays are up, keep Unity hidden; reveal only after first SALSA frame.
    /// </summary>
    public async Task LaunchTalkModeAsync(string unityMode, string? initialPayload = null, CancellationToken ct = default)
    {
        // The gate is awaited with the caller's token, so cancelling while another launch holds it
        // throws OperationCanceledException without launching.
        await _launchGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await LaunchTalkModeCoreAsync(unityMode, initialPayload, ct).ConfigureAwait(false);
        }
        finally
        {
            _launchGate.Release();
        }
    }

    /// <summary>
    /// Start (or reuse) the hidden Actraa Standard process in the background.
    /// Safe to call repeatedly — no-ops when already running and SALSA-ready.
    /// </summary>
    public Task EnsurePrewarmAsync()
    {
        // Nothing to prewarm without the executable; a completed task is returned instead of the
        // exception a launch would throw.
        if (!IsPlayerInstalled)
        {
            return Task.CompletedTask;
        }

        if (IsRunning && IsSalsaReady)
        {
            return Task.CompletedTask;
        }

        // Only the first call starts a run; later calls get the same task, pending or completed.
        _prewarmTask ??= PrewarmCoreAsync();
        return _prewarmTask;
    }

    /// <summary>Return to idle: keep process in Actraa hidden state with no input grabbing.</summary>
    public void ParkHidden()
    {
        try
        {
            // Input state is restored before hiding, so the hidden child is left enabled, not
            // click-through, with no cursor clip or capture held.
            ReleaseHostInputCapture();
            SetUnityInputEnabled(true);
        }
        catch
        {
            // Best effort.
        }

        try
        {
            SetUnityWindowVisible(false);
        }
        catch
        {
            // Best effort.
        }

        // A running process is treated as ready from here on, so a later warm launch and
        // WaitForAvatarReadyAsync do not wait for the log again.
        if (IsRunning)
        {
            CancelSalsaReadyWait();
            _salsaReadyTask = System.Threading.Tasks.Task.FromResult(true);
        }
    }

    private bool IsSalsaReady
    {
        get
        {
            // Reads the field once into a local so a concurrent replacement cannot change it
            // between the two checks.
            var task = _salsaReadyTask;
            return task is { IsCompletedSuccessfully: true, Result: true };
        }
    }

    private async Task PrewarmCoreAsync()
    {
        try
        {
            DebugLog.Info("Unity prewarm: starting hidden cold boot.");
            // Goes through the gated public entry, so a prewarm started while a caller launches
            // waits its turn and then takes the warm path.
            await LaunchTalkModeAsync("actraa").ConfigureAwait(false);
            SetUnityWindowVisible(false);

            // Uses the launch time recorded after the window wait, or now if none was recorded;
            // WaitForAvatarReadyAsync measures its remaining budget from it.
            var launchedAt = _unityLaunchedAt == DateTimeOffset.MinValue
                ? DateTimeOffset.UtcNow
                : _unityLaunchedAt;
            if (!IsSalsaReady)
            {
                await WaitForAvatarReadyAsync(launchedAt, TimeSpan.FromSeconds(20)).ConfigureAwait(false);
            }

            // Hidden once more after the wait, since the window may have appeared during it, unless
            // a caller revealed it meanwhile.
            if (!_unityWindowVisible)
                SetUnityWindowVisible(false);
            // Readiness is marked final whether the wait found the marker or timed out, replacing
            // any pending watcher.
            if (IsRunning)
            {
                CancelSalsaReadyWait();
                _salsaReadyTask = System.Threading.Tasks.Task.FromResult(true);
            }

            DebugLog.Info("Unity prewarm: ready (hidden).");
        }
        catch (Exception ex)
        {
            DebugLog.Info("Unity prewarm failed: " + ex.Message);
            // Clearing the cached task lets the next EnsurePrewarmAsync try again.
            _prewarmTask = null;
        }
    }

    private async Task LaunchTalkModeCoreAsync(string unityMode, string? initialPayload, CancellationToken ct)
    {
        AvatarFolderPrivacy.EnsureHidden();

        if (!IsPlayerInstalled)
        {
            throw new FileNotFoundException(
                "Unity player not found. Build Windows Standalone and copy to:\n" + PlayerDirectory,
                ExecutablePath);
        }

        // Warm path: the live process is reused and only receives commands through the ipc folder.
        if (_process is { HasExited: false })
        {
            LastLaunchWasWarmStart = true;
            if (!IsSalsaReady)
            {
                // A new 20-second watcher starts only when none is pending, so repeated warm
                // launches do not restart one still reading the log.
                if (_salsaReadyTask is null || _salsaReadyTask.IsCompleted)
                {
                    BeginSalsaReadyWait(TimeSpan.FromSeconds(20));
                }
            }
            else
            {
                CancelSalsaReadyWait();
                _salsaReadyTask = System.Threading.Tasks.Task.FromResult(true);
            }

            // Mode and the optional payload go through ipc files here; the cold path passes the
            // payload on the command line instead.
            await SendMessageAsync("UnityBridge", "SetMode", unityMode, ct);
            if (!string.IsNullOrEmpty(initialPayload))
            {
                await SendMessageAsync("UnityBridge", "SetPayload", initialPayload, ct);
            }

            // Re-embedding reasserts child style and parent, then applies the stored visibility.
            if (_parentHwnd != IntPtr.Zero && _unityHwnd != IntPtr.Zero)
            {
                EmbedUnityWindow();
                if (_unityWindowVisible)
                {
                    PresentUnity();
                }
                else
                {
                    SetUnityWindowVisible(false);
                }
            }

            return;
        }

        LastLaunchWasWarmStart = false;
        // Cold path: other running processes built from this same executable file are killed
        // first, so only one such player runs.
        KillOrphanPlayers();

        var args = new StringBuilder();
        // Starts as a 1280×720 borderless, non-fullscreen window; embedding later resizes it to
        // the host bounds.
        args.Append("-popupwindow -screen-fullscreen 0 ");
        args.Append("-screen-width 1280 -screen-height 720 ");

        // The player's log is redirected to this file, which the readiness watcher scans.
        var ipcLogPath = UnitySalsaReadyLogWatcher.IpcLogPath(PlayerDirectory);
        var ipcLogReady = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ipcLogPath)!);
            // Deleting the old log lets the watcher see only this launch's output; ipcLogReady
            // records whether that worked.
            if (File.Exists(ipcLogPath))
            {
                File.Delete(ipcLogPath);
                ipcLogReady = !File.Exists(ipcLogPath);
            }
            else
            {
                ipcLogReady = true;
            }

            // A leftover unity_ready.txt in the ipc folder is removed too.
            var legacyReady = Path.Combine(PlayerDirectory, "ipc", "unity_ready.txt");
            if (File.Exists(legacyReady))
            {
                File.Delete(legacyReady);
            }
        }
        catch
        {
            // Unity will create the log on startup.
        }

        // If the old log could not be deleted, its current length becomes the baseline so
        // readiness checks skip bytes written before this launch; e.g. a 4096-byte leftover log
        // means reading starts at byte 4096.
        _salsaLogBaselineBytes = 0;
        try
        {
            if (!ipcLogReady && File.Exists(ipcLogPath))
            {
                _salsaLogBaselineBytes = new FileInfo(ipcLogPath).Length;
            }
        }
        catch
        {
            _salsaLogBaselineBytes = 0;
        }

        // Log entries before this instant are ignored by the readiness checks.
        _salsaLogSince = DateTimeOffset.UtcNow;

        args.Append($"-logFile {QuoteArgument(ipcLogPath)} ");

        if (!string.IsNullOrEmpty(initialPayload))
        {
            // Quoted so a payload with spaces, quotes or trailing backslashes arrives as one
            // argument.
            args.Append($"-initialPayload {QuoteArgument(initialPayload)} ");
        }

        // Old msg_*.txt files are removed before start so messages left from earlier runs are not
        // delivered to the new player.
        CleanStaleIpcMessages();

        // Park hidden stays true until embed — no frame until caller reveals.
        _unityWindowVisible = false;

        // A null result from Process.Start becomes an exception; the launch gate is still released
        // by the caller's finally block.
        _process = Process.Start(new ProcessStartInfo
        {
            FileName = ExecutablePath,
            Arguments = args.ToString().Trim(),
            WorkingDirectory = PlayerDirectory,
            UseShellExecute = false,
            // WS_VISIBLE is often applied after CreateWindow — keep process hidden until styled.
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = false,
        }) ?? throw new InvalidOperationException("Failed to start Unity player.");

        // Runs alongside the window wait, hiding every window of the PID every 25 ms while the
        // visibility flag stays false.
        StartSuppressUnityWindowFlash(_process);

        // Readiness watching starts before the window wait, so both run concurrently.
        BeginSalsaReadyWait(TimeSpan.FromSeconds(20));

        // Returns zero after about six seconds without a window; the rest of the launch then skips
        // embedding and hiding.
        _unityHwnd = await WaitForUnityWindowAsync(_process, ct);
        _unityLaunchedAt = DateTimeOffset.UtcNow;
        if (_unityHwnd != IntPtr.Zero)
        {
            SuppressUnityWindowAppearance(_unityHwnd);
        }

        // Without a host parent yet, a found window stays a hidden top-level window until
        // PresentUnity or a later launch embeds it.
        if (_parentHwnd != IntPtr.Zero && _unityHwnd != IntPtr.Zero)
        {
            EmbedUnityWindow();
        }
        else if (_unityHwnd != IntPtr.Zero)
        {
            Win32.ShowWindow(_unityHwnd, Win32.SW_HIDE);
        }

        // Do not reveal on SALSA initialize — caller reveals after first SALSA frame.
        SetUnityWindowVisible(false);

        // A short pause precedes the first SetMode command, and the window is hidden again after
        // it is queued.
        await Task.Delay(150, ct);
        await SendMessageAsync("UnityBridge", "SetMode", unityMode, ct);
        SetUnityWindowVisible(false);
    }

    /// <summary>
    /// Windows command-line quoting: backslashes before a quote are doubled and the quote escaped,
    /// and trailing backslashes are doubled so they do not escape the closing quote.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        // E.g. a\"b becomes a\\\"b: the single backslash doubles and the quote gains its own
        // backslash.
        var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        // E.g. C:\dir\ becomes C:\dir\\, so the wrapped result is "C:\dir\\".
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }

    /// <summary>Wait until SALSA process_synthesis is running (not live_message_queued).</summary>
    public async Task WaitForAvatarReadyAsync(
        DateTimeOffset sessionStartedAt,
        TimeSpan maxWait,
        CancellationToken ct = default)
    {
        // A warm start whose readiness is already known returns at once.
        if (LastLaunchWasWarmStart && IsSalsaReady)
        {
            DebugLog.Info("Avatar ready: warm start (Unity already running).");
            return;
        }

        // Takes the earlier of the session start and the recorded log start, or the session start
        // when none is recorded, so the marker search never starts later than the session.
        var since = sessionStartedAt < _salsaLogSince || _salsaLogSince == DateTimeOffset.MinValue
            ? sessionStartedAt
            : _salsaLogSince;
        var baseline = _salsaLogBaselineBytes;
        var playerDir = PlayerDirectory;

        // Budget left from maxWait since the session started, clamped to 2..20 seconds; e.g.
        // maxWait 20 s with a start 5 s ago gives 15 s, and a start 25 s ago gives 2 s.
        var remaining = maxWait - (DateTimeOffset.UtcNow - sessionStartedAt);
        if (remaining < TimeSpan.FromSeconds(2))
        {
            remaining = TimeSpan.FromSeconds(2);
        }

        if (remaining > TimeSpan.FromSeconds(20))
        {
            remaining = TimeSpan.FromSeconds(20);
        }

        var deadline = DateTimeOffset.UtcNow + remaining;
        // Polls every 50 ms and returns on whichever signal comes first: the background watcher's
        // true result or a marker found directly in the log.
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var watcherTask = _salsaReadyTask;
            if (watcherTask is { IsCompletedSuccessfully: true, Result: true })
            {
                DebugLog.Info("Avatar ready: SALSA log watcher.");
                return;
            }

            var marker = UnitySalsaReadyLogWatcher.FindSalsaReadyMarker(
                playerDir,
                since,
                ipcBaselineBytes: baseline);
            if (marker is not null)
            {
                DebugLog.Info("Avatar ready: SALSA in log — " + marker);
                return;
            }

            await Task.Delay(50, ct);
        }

        // Timing out does not throw; a last scan only decides which message is logged, and the
        // method returns either way.
        var finalMarker = UnitySalsaReadyLogWatcher.FindSalsaReadyMarker(
            playerDir,
            since,
            ipcBaselineBytes: baseline);
        if (finalMarker is not null)
        {
            DebugLog.Info("Avatar ready: SALSA in log — " + finalMarker);
        }
        else
        {
            DebugLog.Info("Avatar ready: timed out — dismissing overlay anyway.");
        }
    }

    private void BeginSalsaReadyWait(TimeSpan maxWait)
    {
        // Any previous watcher is cancelled and disposed first, so only one runs.
        CancelSalsaReadyWait();
        _salsaReadyCts = new CancellationTokenSource();
        // Field values are copied to locals so the background task keeps this launch's values even
        // when fields change or CancelSalsaReadyWait nulls the token source.
        var since = _salsaLogSince == DateTimeOffset.MinValue
            ? DateTimeOffset.UtcNow
            : _salsaLogSince;
        var baseline = _salsaLogBaselineBytes;
        var playerDir = PlayerDirectory;
        var cts = _salsaReadyCts;
        // The token also goes to Task.Run, so a watcher cancelled before it starts ends canceled
        // and never counts as ready.
        _salsaReadyTask = Task.Run(
            async () => await UnitySalsaReadyLogWatcher.WaitForSalsaInitializeAsync(
                playerDir,
                since,
                maxWait,
                ipcBaselineBytes: baseline,
                cts.Token),
            cts.Token);
    }

    private void CancelSalsaReadyWait()
    {
        // Cancel and Dispose are guarded separately so a failure in either still lets the fields
        // be cleared.
        try
        {
            _salsaReadyCts?.Cancel();
        }
        catch
        {
            // Best effort.
        }

        try
        {
            _salsaReadyCts?.Dispose();
        }
        catch
        {
            // Best effort.
        }

        _salsaReadyCts = null;
        // Clearing the task makes IsSalsaReady false until a new watcher or completed result is
        // assigned.
        _salsaReadyTask = null;
    }

    private static async Task<IntPtr> WaitForUnityWindowAsync(Process process, CancellationToken ct)
    {
        // Up to 120 polls 50 ms apart, roughly six seconds, before giving up with IntPtr.Zero.
        for (var i = 0; i < 120; i++)
        {
            ct.ThrowIfCancellationRequested();
            process.Refresh();
            // Every window of the PID is hidden on each poll before the largest is picked, so none
            // stays shown while the player starts.
            HideAllWindowsForProcess(process.Id);
            var hwnd = FindBestUnityWindow(process.Id);
            if (hwnd != IntPtr.Zero)
            {
                SuppressUnityWindowAppearance(hwnd);
                return hwnd;
            }

            await Task.Delay(50, ct);
        }

        return IntPtr.Zero;
    }

    /// <summary>Unity 2022 ignores pre-create WS_VISIBLE — hide every window of the player PID.</summary>
    private void StartSuppressUnityWindowFlash(Process process)
    {
        var pid = process.Id;
        _ = Task.Run(async () =>
        {
            try
            {
                // At most 200 passes 25 ms apart, about five seconds, ending early when the
                // process exits or the visibility flag turns true.
                for (var i = 0; i < 200; i++)
                {
                    if (process.HasExited)
                    {
                        return;
                    }

                    // Reads the instance flag from a background thread; once a caller reveals the
                    // window, hiding stops.
                    if (_unityWindowVisible)
                    {
                        return;
                    }

                    HideAllWindowsForProcess(pid);
                    await Task.Delay(25).ConfigureAwait(false);
                }
            }
            catch
            {
                // Process may have exited.
            }
        });
    }

    private static void HideAllWindowsForProcess(int processId)
    {
        // EnumWindows walks top-level windows only; returning true keeps the enumeration going.
        Win32.EnumWindows((hwnd, _) =>
        {
            Win32.GetWindowThreadProcessId(hwnd, out var windowPid);
            if ((int)windowPid == processId)
            {
                SuppressUnityWindowAppearance(hwnd);
            }

            return true;
        }, IntPtr.Zero);
    }

    private static void SuppressUnityWindowAppearance(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        try
        {
            // Clears WS_VISIBLE, marks the window as a no-activate tool window without APPWINDOW
            // so it stays off the taskbar, then parks it 8×8 at -32000,-32000 at the bottom of the
            // z-order and hides it.
            var style = (int)Win32.GetWindowLongPtr(hwnd, Win32.GWL_STYLE);
            Win32.SetWindowLongPtr(hwnd, Win32.GWL_STYLE, style & ~Win32.WS_VISIBLE);

            var ex = (int)Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE);
            ex = ex | Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE;
            ex &= ~Win32.WS_EX_APPWINDOW;
            Win32.SetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE, ex);

            Win32.SetWindowPos(
                hwnd,
                Win32.HwndBottom,
                -32000,
                -32000,
                8,
                8,
                Win32.SWP_HIDEWINDOW | Win32.SWP_NOACTIVATE | Win32.SWP_FRAMECHANGED);
            Win32.ShowWindow(hwnd, Win32.SW_HIDE);
        }
        catch
        {
            // Window handle can disappear while Unity boots.
        }
    }

    private static IntPtr FindBestUnityWindow(int processId)
    {
        // Picks the PID's top-level window with the largest area; bestArea starts at 0, so
        // zero-area windows are never chosen, and e.g. 1280×720 (921600) beats 400×300 (120000).
        var best = IntPtr.Zero;
        var bestArea = 0;

        Win32.EnumWindows((hwnd, _) =>
        {
            Win32.GetWindowThreadProcessId(hwnd, out var windowPid);
            if (windowPid != processId)
            {
                return true;
            }

            if (!Win32.GetWindowRect(hwnd, out var rect))
            {
                return true;
            }

            // Negative widths or heights count as zero area.
            var area = Math.Max(0, rect.Width) * Math.Max(0, rect.Height);
            if (area > bestArea)
            {
                bestArea = area;
                best = hwnd;
            }

            return true;
        }, IntPtr.Zero);

        return best;
    }

    private void EmbedUnityWindow()
    {
        if (_unityHwnd == IntPtr.Zero || _parentHwnd == IntPtr.Zero)
        {
            return;
        }

        // Child style replaces popup before SetParent, and the visibility bit follows the stored
        // flag, so a hidden launch stays hidden when reparented.
        var style = (int)Win32.GetWindowLongPtr(_unityHwnd, Win32.GWL_STYLE);

        style &= ~Win32.WS_POPUP;
        style |= Win32.WS_CHILD;

        // First frame stays hidden until VisibilityCoordinator + SALSA gate.
        if (_unityWindowVisible)
        {
            style |= Win32.WS_VISIBLE;
        }
        else
        {
            style &= ~Win32.WS_VISIBLE;
        }

        Win32.SetWindowLongPtr(_unityHwnd, Win32.GWL_STYLE, style);

        var ex = (int)Win32.GetWindowLongPtr(_unityHwnd, Win32.GWL_EXSTYLE);
        // NOACTIVATE keeps clicks on the child from taking activation from the host.
        ex |= Win32.WS_EX_NOACTIVATE;
        Win32.SetWindowLongPtr(_unityHwnd, Win32.GWL_EXSTYLE, ex);

        // After reparenting, the host coordinates used by ApplyBounds are relative to the parent's
        // client area.
        Win32.SetParent(_unityHwnd, _parentHwnd);

        ApplyBounds();
        ApplyUnityInputEnabled();
        Win32.ShowWindow(_unityHwnd, _unityWindowVisible ? Win32.SW_SHOW : Win32.SW_HIDE);
    }

    private void ApplyBounds()
    {
        if (_unityHwnd == IntPtr.Zero)
        {
            return;
        }

        // Show or hide flags follow the stored visibility, so resizing never reveals a hidden
        // window.
        var flags = _unityWindowVisible
            ? Win32.SWP_SHOWWINDOW | Win32.SWP_NOACTIVATE
            : Win32.SWP_HIDEWINDOW | Win32.SWP_NOACTIVATE;

        // SetWindowPos places the window at the top of its siblings with the host rectangle, then
        // MoveWindow repeats the same rectangle with a repaint.
        Win32.SetWindowPos(
            _unityHwnd,
            Win32.HwndTop,
            _hostX,
            _hostY,
            _hostW,
            _hostH,
            flags);

        Win32.MoveWindow(_unityHwnd, _hostX, _hostY, _hostW, _hostH, bRepaint: true);

        // Clip holes are applied only while visible.
        if (_unityWindowVisible)
        {
            ApplyClipRegion();
        }

        ApplyUnityInputEnabled();
    }

    private void ApplyClipRegion()
    {
        if (_unityHwnd == IntPtr.Zero)
        {
            return;
        }

        // No holes removes any region, making the whole window area visible and hit-testable
        // again.
        if (_clipHoles.Count == 0)
        {
            Win32.SetWindowRgn(_unityHwnd, IntPtr.Zero, redraw: true);
            return;
        }

        // Starts from the full host rectangle and subtracts each hole in turn with RGN_DIFF into a
        // fresh region.
        var regionSrc = Win32.CreateRectRgn(0, 0, _hostW, _hostH);
        var current = regionSrc;

        foreach (var hole in _clipHoles)
        {
            // Holes are clamped to the host rectangle and skipped when nothing remains; e.g. on an
            // 800×600 host, a hole at 700,-10 sized 200×50 becomes 700,0 to 800,40.
            var left = Math.Clamp(hole.X, 0, _hostW);
            var top = Math.Clamp(hole.Y, 0, _hostH);
            var right = Math.Clamp(hole.X + hole.Width, 0, _hostW);
            var bottom = Math.Clamp(hole.Y + hole.Height, 0, _hostH);
            if (right <= left || bottom <= top)
            {
                continue;
            }

            var holeRgn = Win32.CreateRectRgn(left, top, right, bottom);
            var combined = Win32.CreateRectRgn(0, 0, _hostW, _hostH);
            Win32.CombineRgn(combined, current, holeRgn, Win32.RGN_DIFF);

            // Each intermediate region is deleted once combined into the next, but the original
            // source is kept until the end.
            if (current != regionSrc)
            {
                Win32.DeleteObject(current);
            }

            Win32.DeleteObject(holeRgn);
            current = combined;
        }

        // After a successful SetWindowRgn the system owns the region passed, so only the source is
        // deleted here, and only when it is not that region.
        Win32.SetWindowRgn(_unityHwnd, current, redraw: true);

        if (current != regionSrc)
        {
            Win32.DeleteObject(regionSrc);
        }
    }

    public Task SendMessageAsync(string gameObject, string method, string param, CancellationToken ct = default)
    {
        // The write runs synchronously, so the file exists when this returns; the path and any
        // failure are discarded.
        _ = SendMessageAndGetPathAsync(gameObject, method, param, ct);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Write a JSON-command envelope to the player's IPC inbox. Returns the
    /// absolute path of the written file (or <c>null</c> if the player isn't
    /// running or the write failed). Unity picks the file up within ~30 ms
    /// and deletes it after processing — callers can poll for deletion to
    /// know when the command has actually been handled.
    /// </summary>
    public Task<string?> SendMessageAndGetPathAsync(string gameObject, string method, string param, CancellationToken ct = default)
    {
        // Nothing is written while no live process exists.
        if (!IsRunning)
        {
            return Task.FromResult<string?>(null);
        }

        try
        {
            return Task.FromResult<string?>(WriteIpcMessage(gameObject, method, param));
        }
        catch
        {
            return Task.FromResult<string?>(null);
        }
    }

    /// <summary>
    /// Block until <paramref name="ipcPath"/> is deleted by the player's
    /// <c>IpcInbox</c> (i.e. Unity has handled the message) or <paramref name="timeoutMs"/>
    /// elapses. Returns <c>true</c> when handled / timed out gracefully, false on
    /// timeout — but the caller should usually keep going either way; the
    /// worst case is a screenshot of the wrong frame.
    /// </summary>
    public static async Task<bool> WaitForIpcFileConsumedAsync(string? ipcPath, int timeoutMs, CancellationToken ct = default)
    {
        // A missing or empty path counts as consumed.
        if (string.IsNullOrEmpty(ipcPath) || !File.Exists(ipcPath))
        {
            return true;
        }

        // The timeout is floored at 100 ms and the file is checked every 50 ms.
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(Math.Max(100, timeoutMs));
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (!File.Exists(ipcPath))
            {
                return true;
            }

            await Task.Delay(50, ct);
        }

        // One last check after the deadline decides the result.
        return !File.Exists(ipcPath);
    }

    private void CleanStaleIpcMessages()
    {
        try
        {
            var dir = Path.Combine(PlayerDirectory, "ipc");
            if (!Directory.Exists(dir))
            {
                return;
            }

            // Only msg_*.txt command files are removed, and each delete failure is ignored so the
            // rest still go.
            foreach (var file in Directory.GetFiles(dir, "msg_*.txt"))
            {
                try { File.Delete(file); } catch { }
            }
        }
        catch
        {
            // Best effort.
        }
    }

    private string WriteIpcMessage(string gameObject, string method, string param)
    {
        var dir = Path.Combine(PlayerDirectory, "ipc");
        Directory.CreateDirectory(dir);
        // The body is gameObject|method|param in one line, with pipes separating the three parts.
        var body = $"{gameObject}|{method}|{param}";
        // Named by Unix milliseconds; if that name is taken the stamp increments until free, e.g.
        // two sends in the same millisecond write msg_N.txt and msg_N+1.txt, keeping names ordered
        // by send.
        var stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var file = Path.Combine(dir, $"msg_{stamp}.txt");
        while (File.Exists(file))
        {
            stamp++;
            file = Path.Combine(dir, $"msg_{stamp}.txt");
        }

        File.WriteAllText(file, body);
        return file;
    }

    private void KillOrphanPlayers()
    {
        try
        {
            var exeName = Path.GetFileNameWithoutExtension(ExecutablePath);
            if (string.IsNullOrEmpty(exeName))
            {
                return;
            }

            // Processes are matched by name and then by full executable path ignoring case, so
            // same-named programs elsewhere are left alone; the instance's own live process is
            // skipped.
            var targetPath = Path.GetFullPath(ExecutablePath);
            var currentPid = _process is { HasExited: false } ? _process.Id : -1;
            foreach (var proc in Process.GetProcessesByName(exeName))
            {
                try
                {
                    if (proc.Id == currentPid)
                    {
                        continue;
                    }

                    string? path = null;
                    // A process whose module path cannot be read is skipped rather than killed.
                    try { path = proc.MainModule?.FileName; } catch { }
                    if (path is null || !string.Equals(Path.GetFullPath(path), targetPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Kills the whole tree and waits up to two seconds; each Process object is
                    // disposed in finally either way.
                    proc.Kill(entireProcessTree: true);
                    proc.WaitForExit(2000);
                    DebugLog.Info($"Killed orphan Unity player (pid {proc.Id}).");
                }
                catch
                {
                    // Best effort.
                }
                finally
                {
                    proc.Dispose();
                }
            }
        }
        catch
        {
            // Best effort.
        }
    }

    public void Shutdown()
    {
        // Clearing the cached prewarm lets a later EnsurePrewarmAsync start again.
        _prewarmTask = null;
        CancelSalsaReadyWait();
        try
        {
            ReleaseHostInputCapture();
            SetUnityInputEnabled(true);
        }
        catch
        {
            // Best effort.
        }

        try
        {
            if (_process is { HasExited: false })
            {
                _process.Kill(entireProcessTree: true);
                _process.Dispose();
            }
        }
        catch
        {
            // Best effort.
        }

        // Handle, times, baseline and warm flag are reset; parent handle, host bounds, clip holes
        // and the visibility and input flags are kept for a later launch.
        _process = null;
        _unityHwnd = IntPtr.Zero;
        _unityLaunchedAt = DateTimeOffset.MinValue;
        _salsaLogBaselineBytes = 0;
        _salsaLogSince = DateTimeOffset.MinValue;
        LastLaunchWasWarmStart = false;
    }

    /// <summary>
    /// Talk page: never parent-disable Unity — that kills clicks/caret even with
    /// WS_EX_TRANSPARENT alone. Overlay owns input when the composer is active.
    /// </summary>
    public void SetTalkChromeInputMode(bool chromeActive)
    {
        // While chrome input is locked, the study-safe mode applies regardless of chromeActive.
        if (UnityAvatarBridge.LockTalkChromeInput)
        {
            SetStudyChromeSafeInput();
            return;
        }

        // Active chrome disables the child and makes it click-through, then releases capture and
        // refocuses the host.
        SetUnityInputEnabled(!chromeActive);
        if (chromeActive)
        {
            ReleaseHostInputCapture();
        }
    }

    /// <summary>
    /// Actraa study overlay — host window stays enabled, input is pure transparent.
    /// Full-body drag mode uses <see cref="UnityAvatarBridge"/> neutral input.
    /// </summary>
    public void SetStudyChromeSafeInput()
    {
        // Only cursor clip and capture are released; focus is left as it is.
        ReleaseMouseCaptureOnly();
        if (_unityHwnd == IntPtr.Zero)
        {
            return;
        }

        try
        {
            // The child stays enabled; it goes click-through only while speech is speaking,
            // synthesizing or user-paused, and a failure reading that state leaves it
            // hit-testable.
            Win32.EnableWindow(_unityHwnd, true);
            var avatarSettling = false;
            try
            {
                avatarSettling = AppServices.Speech.IsSpeaking
                    || AppServices.Speech.IsSynthesizing
                    || AppServices.Speech.IsUserPaused;
            }
            catch
            {
                // Best effort.
            }

            _unityInputEnabled = !avatarSettling;
            ApplyUnityHitTestStyle();
            // Tells the player to pass host input through.
            _ = SendMessageAsync("UnityBridge", "SetHostInputPassthrough", "true");
        }
        catch
        {
            // Best effort.
        }
    }

    public void SetUnityHitTestTransparent(bool transparent)
    {
        // Stored before the handle check so embedding applies it later.
        _unityInputEnabled = !transparent;
        if (_unityHwnd == IntPtr.Zero)
        {
            return;
        }

        try
        {
            Win32.EnableWindow(_unityHwnd, true);
            ApplyUnityHitTestStyle();
            if (UnityAvatarBridge.LockTalkChromeInput)
            {
                _ = SendMessageAsync("UnityBridge", "SetHostInputPassthrough", "true");
            }
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>Disable Unity Win32 child so composer keyboard/clicks reach App.</summary>
    public void SetUnityInputEnabled(bool enabled)
    {
        _unityInputEnabled = enabled;
        ApplyUnityInputEnabled();
        // Disabling also drops any cursor clip and capture.
        if (!enabled)
        {
            ReleaseMouseCaptureOnly();
        }
    }

    /// <summary>Enable/disable Unity child window hit testing (Actraa full-body vs overlays + typing UI).</summary>
    private void ApplyUnityInputEnabled()
    {
        if (_unityHwnd == IntPtr.Zero)
        {
            return;
        }

        try
        {
            // In the locked mode the stored flag is overridden; SetStudyChromeSafeInput calls
            // ApplyUnityHitTestStyle, not this method, so there is no recursion.
            if (UnityAvatarBridge.LockTalkChromeInput)
            {
                SetStudyChromeSafeInput();
                return;
            }

            Win32.EnableWindow(_unityHwnd, _unityInputEnabled);
            ApplyUnityHitTestStyle();
        }
        catch
        {
            // Best effort.
        }
    }

    private void ApplyUnityHitTestStyle()
    {
        if (_unityHwnd == IntPtr.Zero)
        {
            return;
        }

        // WS_EX_TRANSPARENT follows the flag, and NOACTIVATE is set in both cases.
        var ex = Win32.GetWindowLongPtr(_unityHwnd, Win32.GWL_EXSTYLE).ToInt32();
        if (_unityInputEnabled)
        {
            ex &= ~Win32.WS_EX_TRANSPARENT;
        }
        else
        {
            ex |= Win32.WS_EX_TRANSPARENT;
        }

        ex |= Win32.WS_EX_NOACTIVATE;
        Win32.SetWindowLongPtr(_unityHwnd, Win32.GWL_EXSTYLE, ex);
        // SWP_FRAMECHANGED with no move, size or z-order change makes the new extended style take
        // effect.
        Win32.SetWindowPos(
            _unityHwnd,
            IntPtr.Zero,
            0,
            0,
            0,
            0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_FRAMECHANGED | Win32.SWP_NOACTIVATE);
    }

    /// <summary>Click through Talk host back to embedded Unity (avatar drag/rotate). Bone XY only after release.</summary>
    public void ForwardUnityClick(int clientX, int clientY)
    {
        // Ignored while the child is click-through.
        if (_unityHwnd == IntPtr.Zero || !_unityInputEnabled)
        {
            return;
        }

        try
        {
            // Coordinates are clamped into the host, then packed with x in the low word and y in
            // the high word; e.g. 100,50 gives (50<<16)|100 = 3276900.
            clientX = Math.Clamp(clientX, 0, Math.Max(0, _hostW - 1));
            clientY = Math.Clamp(clientY, 0, Math.Max(0, _hostH - 1));
            var lParam = ((clientY << 16) | (clientX & 0xFFFF));
            // A down with MK_LBUTTON in wParam and then an up are posted, not sent, so this
            // returns before the player handles them.
            Win32.PostMessage(_unityHwnd, Win32.WM_LBUTTONDOWN, new IntPtr(1), new IntPtr(lParam));
            Win32.PostMessage(_unityHwnd, Win32.WM_LBUTTONUP, IntPtr.Zero, new IntPtr(lParam));
        }
        catch
        {
            // Best effort.
        }
    }

    public void ReleaseHostInputCapture()
    {
        try
        {
            // Frees any cursor clip and mouse capture, then makes the host foreground and focused.
            Win32.ClipCursor(IntPtr.Zero);
            Win32.ReleaseCapture();
            if (_parentHwnd != IntPtr.Zero)
            {
                Win32.SetForegroundWindow(_parentHwnd);
                Win32.SetFocus(_parentHwnd);
            }
            _ = SendMessageAsync("UnityBridge", "SetHostInputPassthrough", "true");
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>Release cursor capture without changing Unity enable/disable state (talk chrome: keep gestures alive).</summary>
    public void ReleaseMouseCaptureOnly()
    {
        try
        {
            Win32.ClipCursor(IntPtr.Zero);
            Win32.ReleaseCapture();
        }
        catch
        {
            // Best effort.
        }
    }
}
