/*
 * Holds the tutor's reply until the Unity 3D view signals it is ready, then speaks it.
 * BeginSession creates a fresh readiness signal and empties the single pending slot. MarkReady
 * completes that signal. SpeakAssistantAsync speaks at once outside talk-with-AI mode; otherwise
 * it parks the message in the slot. Flush and retry calls drain the slot, so a newer reply
 * replaces an older unspoken one.
 */
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>Ordena fala do tutor com o navegador Unity (audio não sai antes do mundo 3D estar pronto).</summary>
public static class UnityTalkSpeechCoordinator
{
    private static int _session;
    private static TaskCompletionSource<bool>? _unityTalkReady;
    private static ChatMessage? _pendingSpeech;

    public static void BeginSession()
    {
        Interlocked.Increment(ref _session);
        // RunContinuationsAsynchronously keeps awaiting code from running inline inside whichever
        // caller completes the signal.
        _unityTalkReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingSpeech = null;
    }

    public static void MarkReady() => _unityTalkReady?.TrySetResult(true);

    public static async Task MarkReadyAndSpeakAsync()
    {
        MarkReady();
        await WaitForUnityReadyAsync();
        await FlushPendingSpeechAsync();
    }

    /// <summary>
    /// Up to maxAttempts rounds, by default 6 × 450 ms, each stopping early once nothing is pending
    /// or the readiness signal has not completed successfully.
    /// </summary>
    public static async Task RetryPendingSpeechAsync(int maxAttempts = 6, int delayMs = 450)
    {
        if (!AppServices.Chat.TalkWithAiMode) return;
        for (var i = 0; i < maxAttempts; i++)
        {
            if (_pendingSpeech == null) return;
            if (!IsUnityReady()) return;
            await Task.Delay(delayMs);
            await WaitForUnityReadyAsync();
            await FlushPendingSpeechAsync();
        }
    }

    public static void Cancel()
    {
        // Completes the signal with false so anything awaiting it resumes, and discards the queued
        // message.
        _unityTalkReady?.TrySetResult(false);
        _pendingSpeech = null;
    }

    public static void QueuePendingSpeech(ChatMessage message)
    {
        if (!AppServices.Chat.TalkWithAiMode) return;
        TalkWithAiResponses.EnsureSpeakableTalkFields(message);
        if (!TalkWithAiResponses.CanSpeakMessage(message)) return;
        _pendingSpeech = message;
    }

    private static bool IsUnityReady() => _unityTalkReady?.Task.IsCompletedSuccessfully == true;

    private static async Task FlushPendingSpeechAsync()
    {
        var message = _pendingSpeech;
        if (message == null) return;
        TalkWithAiResponses.EnsureSpeakableTalkFields(message);
        if (!TalkWithAiResponses.CanSpeakMessage(message)) return;
        // Clearing the slot before the await stops a concurrent flush from speaking the same
        // message twice; the catch puts it back for a later retry.
        _pendingSpeech = null;
        try
        {
            UnityAvatarBridge.NotifyGreetingScheduled();
            UnityAvatarBridge.PreferTalkChromeInput();
            await WaitForUnityReadyAsync();
            await AppServices.Speech.SpeakTalkMessageAsync(message);
        }
        catch
        {
            _pendingSpeech = message;
        }
        finally
        {
            UnityAvatarBridge.PreferTalkChromeInput();
        }
    }

    public static async Task FlushPendingSpeechIfReadyAsync()
    {
        if (IsUnityReady() && _pendingSpeech != null)
            await FlushPendingSpeechAsync();
    }

    public static async Task SpeakAssistantAsync(ChatMessage message, CancellationToken ct = default)
    {
        if (!AppServices.Chat.TalkWithAiMode)
        {
            await AppServices.Speech.SpeakTalkMessageAsync(message);
            return;
        }

        if (!IsUnityReady())
        {
            QueuePendingSpeech(message);
            return;
        }

        _pendingSpeech = message;
        await WaitForSpeechReadyAsync(ct);
        // If the slot now holds another reply or was emptied during the wait, this message is not
        // spoken here.
        if (_pendingSpeech != message) return;
        _pendingSpeech = null;
        await AppServices.Speech.SpeakTalkMessageAsync(message);
    }

    private static async Task WaitForUnityReadyAsync()
    {
        // Polls for about ten seconds (40 × 250 ms) and returns quietly even if Unity never
        // reports running.
        for (var i = 0; i < 40; i++)
        {
            if (AppServices.Unity.IsRunning) return;
            await Task.Delay(250);
        }
    }

    private static async Task WaitForSpeechReadyAsync(CancellationToken ct)
    {
        var tcs = _unityTalkReady;
        if (tcs == null) return;
        try
        {
            // Gives up after 40 seconds without error; cancellation through ct is not caught and
            // reaches the caller.
            await tcs.Task.WaitAsync(TimeSpan.FromSeconds(40), ct);
        }
        catch (TimeoutException)
        {
        }
    }
}
