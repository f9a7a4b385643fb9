/*
 * Watches for a tap of the Right Ctrl key and runs a microphone toggle callback. It does this by
 * polling the key state on a dispatcher timer every 35 ms. A toggle fires only on the up-to-down
 * edge while the supplied condition returns true. A second toggle cannot start until the previous
 * one has finished.
 */
using Microsoft.UI.Dispatching;
using BellaLio.App.Interop;

namespace BellaLio.App.Helpers;

/// <summary>
/// Right Ctrl tap toggles the microphone while the given condition holds.
/// </summary>
public sealed class RightCtrlMicToggleWatcher : IDisposable
{
    private const int VkRightControl = 0xA3;

    private readonly DispatcherQueueTimer _pollTimer;
    private readonly Func<bool> _isActive;
    private readonly Func<Task> _toggleMicAsync;
    private bool _wasDown;
    private bool _busy;

    public RightCtrlMicToggleWatcher(
        DispatcherQueue queue,
        Func<bool> isActive,
        Func<Task> toggleMicAsync)
    {
        _isActive = isActive;
        _toggleMicAsync = toggleMicAsync;
        _pollTimer = queue.CreateTimer();
        _pollTimer.Interval = TimeSpan.FromMilliseconds(35);
        _pollTimer.Tick += Poll;
    }

    public void Start()
    {
        // Seeds the previous state, so a key already held when Start is called does not count as a
        // press.
        _wasDown = IsRightCtrlDown();
        _pollTimer.Start();
    }

    public void Stop()
    {
        _pollTimer.Stop();
    }

    public void Dispose()
    {
        _pollTimer.Stop();
    }

    private void Poll(DispatcherQueueTimer sender, object args)
    {
        if (!_isActive())
            return;

        var isDown = IsRightCtrlDown();
        // Fires only on a new press; _busy blocks overlapping toggles until ToggleAsync clears it.
        if (isDown && !_wasDown && !_busy)
        {
            _busy = true;
            _ = ToggleAsync();
        }

        _wasDown = isDown;
    }

    private async Task ToggleAsync()
    {
        try
        {
            await _toggleMicAsync();
        }
        finally
        {
            // Cleared in finally so that a throwing toggle does not block every later press.
            _busy = false;
        }
    }

    /// <summary>
    /// The high bit of the returned state means the key is currently down.
    /// </summary>
    private static bool IsRightCtrlDown() =>
        (Win32.GetAsyncKeyState(VkRightControl) & 0x8000) != 0;
}
