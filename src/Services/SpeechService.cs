/*
 * Turns text or a chat reply into spoken audio for the avatar. It picks a voice language, splits
 * the text into chunks and writes each chunk to a WAV file, trying the EdgeTtsSpeech path and the
 * Windows speech synthesizer in a set order with retries. Each file plays through Unity or, if
 * Unity does not accept it, a local MediaPlayer, while the next chunk is synthesized ahead. A
 * pause flag, guarded by _pauseGate and a TaskCompletionSource, freezes the chunk loop at several
 * checkpoints, pauses the local player and cancels lookahead synthesis through _synthCts. Each new
 * speak call replaces _playbackCts, which cancels the previous run, and only the run whose token
 * is still current resets shared state when it ends.
 */
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using Windows.Media.Core;
using Windows.Media.Playback;
using System.Text.RegularExpressions;

namespace BellaLio.App.Services;

/// <summary>
/// Handles one playback run at a time: starting a new run or calling a Stop method cancels the one
/// in flight.
/// </summary>
public sealed class SpeechService
{
    /// <summary>
    /// Dictation (speech-to-text) tag, kept as "auto" or a normalized supported tag by
    /// ApplySpeechLanguage. In lesson mode it also forces the voice language, and otherwise it is
    /// passed as a hint to SpeechTextLanguage.ResolveForTts.
    /// </summary>
    private string _inputLanguageTag = "en-US";
    /// <summary>
    /// Linked to the caller's token for the current run. The finally block in SpeakToFileAsync
    /// compares its token with the run's own token to tell whether that run is still the current
    /// one.
    /// </summary>
    private CancellationTokenSource? _playbackCts;
    /// <summary>Cancels in-flight Windows/Edge TTS when the user pauses (interrupts mid-chunk).</summary>
    private CancellationTokenSource? _synthCts;
    /// <summary>
    /// Guards _userPaused and _userPauseResumeTcs together, so a waiter cannot pick up a completion
    /// source that ClearUserPause has just completed and dropped.
    /// </summary>
    private readonly object _pauseGate = new();
    /// <summary>
    /// Set only inside PlayLocalWavAsync and cleared by StopLocalPlayback. The pause methods pause
    /// and resume it when it is set.
    /// </summary>
    private MediaPlayer? _localPlayer;
    /// <summary>
    /// Volatile because the polling loops read it without taking _pauseGate.
    /// </summary>
    private volatile bool _userPaused;
    /// <summary>
    /// Created when a pause starts and completed and nulled on resume.
    /// RunContinuationsAsynchronously keeps awaiting chunk loops from running inline inside
    /// ClearUserPause.
    /// </summary>
    private TaskCompletionSource? _userPauseResumeTcs;

    /// <summary>
    /// Changed only through SetSpeechActivity, together with IsSynthesizing, so the change event
    /// fires once per transition.
    /// </summary>
    public bool IsSpeaking { get; private set; }
    public bool IsSynthesizing { get; private set; }
    public bool IsUserPaused => _userPaused;
    /// <summary>
    /// Path of the last chunk WAV that passed the size check. The file is not deleted after
    /// playback here.
    /// </summary>
    public string? LastWavPath { get; private set; }
    /// <summary>Covers TTS synthesis and WAV playback (not silence between lesson chunks).</summary>
    public event Action? SpeakingStateChanged;

    public SpeechDictationSession Dictation { get; } = new();

    /// <summary>Between sentence chunks — waits if user paused between pieces.</summary>
    public async Task WaitWhileUserPausedAsync(CancellationToken ct = default) =>
        await WaitWhileUserPausedCoreAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// Raises the event only when either flag actually changes. Setting (true, false) while already
    /// (true, false) stays silent.
    /// </summary>
    private void SetSpeechActivity(bool synthesizing, bool speaking)
    {
        var changed = IsSynthesizing != synthesizing || IsSpeaking != speaking;
        IsSynthesizing = synthesizing;
        IsSpeaking = speaking;
        if (changed)
            RaiseSpeakingStateChanged();
    }

    private void RaiseSpeakingStateChanged()
    {
        // Handler exceptions are logged and swallowed, so a faulty subscriber cannot break the
        // chunk loop or its finally block.
        try { SpeakingStateChanged?.Invoke(); }
        catch (Exception ex) { DebugLog.Info("SpeakingStateChanged handler failed: " + ex.GetType().Name + " — " + ex.Message); }
    }

    /// <summary>STT tag for dictation (TTS language follows the assistant reply text).</summary>
    public string LanguageTag
    {
        get => _inputLanguageTag;
        set => ApplySpeechLanguage(value);
    }

    /// <summary>Sets the microphone/STT language (avatar list follows each reply's language).</summary>
    public void ApplySpeechLanguage(string? tag)
    {
        // Null or blank input falls back to "en-US" before normalization.
        var normalized = string.IsNullOrWhiteSpace(tag) ? "en-US" : tag.Trim();
        if (SpeechLanguages.IsAuto(normalized))
            normalized = "auto";
        else
            normalized = AppSupportedLanguages.NormalizeSttTag(normalized);

        // Skips the reassign and the dictation prewarm when the tag is unchanged.
        if (_inputLanguageTag == normalized)
            return;

        _inputLanguageTag = normalized;
        Dictation.LanguageTag = normalized;
        DebugLog.Info("STT language set: " + normalized);
        // Fire-and-forget: the prewarm is not awaited and its outcome is not observed here.
        _ = Dictation.PrewarmAsync();
    }

    /// <summary>Speaks plain text through TTS and the avatar.</summary>
    public Task SpeakAsync(string text, CancellationToken ct = default) =>
        SpeakToFileAsync(text, sanitize: true, ct);

    /// <summary>Play assistant reply immediately — prefers SSML when present.</summary>
    public Task SpeakTalkMessageAsync(ChatMessage message, CancellationToken ct = default) =>
        SpeakToFileAsync(null!, message, ct);

    /// <summary>Toggle pause/resume for avatar voice.</summary>
    public void ToggleUserPause()
    {
        if (_userPaused)
            ClearUserPause();
        else
            SetUserPaused();
    }

    /// <summary>User pressed Pause — avatar voice stops and does not resume until Continue.</summary>
    public void SetUserPaused()
    {
        // Pausing twice is a no-op. The first pause creates a fresh completion source that later
        // waiters share.
        lock (_pauseGate)
        {
            if (_userPaused)
                return;
            _userPaused = true;
            _userPauseResumeTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // Work outside the lock: pauses local audio and cancels _synthCts. Only lookahead
        // synthesis is linked to _synthCts, so the first chunk and inline synthesis keep running
        // on the playback token alone.
        try { _localPlayer?.Pause(); } catch { }

        try { _synthCts?.Cancel(); } catch { }

        DebugLog.Info("TTS user pause — chunk pipeline frozen.");

        try
        {
            // In locked talk-chrome mode the Unity window is made hit-test transparent while
            // paused.
            if (UnityAvatarBridge.LockTalkChromeInput)
                AppServices.Unity.SetUnityHitTestTransparent(true);
        }
        catch { }

        RaiseSpeakingStateChanged();
    }

    /// <summary>Continue after user pause — resumes playback and chunk pipeline.</summary>
    public void ClearUserPause()
    {
        // The source is captured and nulled under the lock but completed outside it, so waiter
        // continuations never run while the lock is held.
        TaskCompletionSource? tcs;
        lock (_pauseGate)
        {
            if (!_userPaused)
                return;
            _userPaused = false;
            tcs = _userPauseResumeTcs;
            _userPauseResumeTcs = null;
        }

        try { _localPlayer?.Play(); } catch { }

        // The old _synthCts was cancelled by the pause, so lookaheads started after resume need a
        // fresh, uncancelled source.
        ResetSynthCts();

        // Releases every WaitWhileUserPausedCoreAsync caller at once, without waiting for their
        // 250 ms poll.
        tcs?.TrySetResult();

        DebugLog.Info("TTS user resume — continuing chunks.");

        try
        {
            // Unity is made hit-testable again only if nothing is still speaking or synthesizing.
            if (UnityAvatarBridge.LockTalkChromeInput && !IsSpeaking && !IsSynthesizing)
                AppServices.Unity.SetUnityHitTestTransparent(false);
        }
        catch { }

        RaiseSpeakingStateChanged();
    }

    /// <summary>
    /// The new source is published before the old one is disposed, so later readers of _synthCts
    /// never get a disposed instance.
    /// </summary>
    private void ResetSynthCts()
    {
        var old = _synthCts;
        _synthCts = new CancellationTokenSource();
        try { old?.Dispose(); }
        catch { }
    }

    /// <summary>
    /// Returns true if it had to wait at least once, which the chunk loop uses to discard a
    /// prefetched file. Each pass re-checks the flag under the lock, then waits on the resume task
    /// or a 250 ms delay. A cancelled delay makes WhenAny return without throwing, so the loop
    /// exits on the token check and ThrowIfCancellationRequested throws. It throws on a cancelled
    /// token even when not paused.
    /// </summary>
    private async Task<bool> WaitWhileUserPausedCoreAsync(CancellationToken ct)
    {
        var blocked = false;
        while (_userPaused && !ct.IsCancellationRequested)
        {
            blocked = true;
            Task waitTask;
            lock (_pauseGate)
            {
                if (!_userPaused)
                    break;
                _userPauseResumeTcs ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                waitTask = _userPauseResumeTcs.Task;
            }

            if (await Task.WhenAny(waitTask, Task.Delay(250, ct)).ConfigureAwait(false) == waitTask)
                break;
        }

        ct.ThrowIfCancellationRequested();
        return blocked;
    }

    private async Task DelayWhileAllowingUserPauseAsync(int waitMs, CancellationToken ct)
    {
        // Counts down only unpaused time, in slices of at most 150 ms. For example, waitMs 400
        // runs slices of 150, 150 and 100. A slice during which a pause begins is not subtracted,
        // so it is waited again after resume.
        var remaining = Math.Max(0, waitMs);
        while (remaining > 0 && !ct.IsCancellationRequested)
        {
            if (_userPaused)
            {
                await WaitWhileUserPausedCoreAsync(ct).ConfigureAwait(false);
                continue;
            }

            var slice = Math.Min(remaining, 150);
            var sliceStarted = Environment.TickCount64;
            await Task.Delay(slice, ct).ConfigureAwait(false);

            if (_userPaused)
            {
                await WaitWhileUserPausedCoreAsync(ct).ConfigureAwait(false);
                continue;
            }

            var elapsed = (int)(Environment.TickCount64 - sliceStarted);
            // Clamping to 1..slice means an oversleep removes at most one slice, and a zero tick
            // difference still makes progress.
            remaining -= Math.Clamp(elapsed, 1, slice);
        }

        // Holds the caller even after the time has run out if a pause is active, and throws if
        // cancelled.
        await WaitWhileUserPausedCoreAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Sanitizes (or trims) the text, caps it at 4000 characters, then speaks it.</summary>
    public Task SpeakToFileAsync(string text, bool sanitize = true, CancellationToken ct = default)
    {
        // With sanitize, markup is stripped by CleanTextForTts; otherwise the text is only
        // trimmed. A 4500-character text keeps its first 4000 characters.
        var plain = sanitize ? CleanTextForTts(text) : text.Trim();
        if (plain.Length > 4000)
            plain = plain[..4000];
        return SpeakToFileAsync(plain, null, ct);
    }

    /// <summary>
    /// Splits the text into chunks and speaks them in order. Each chunk is pre-synthesised
    /// one ahead while the previous one plays.
    /// </summary>
    private async Task SpeakToFileAsync(string? plain, ChatMessage? talkMessage, CancellationToken ct)
    {
        // A lesson message forces the dictation language as the voice language. Otherwise the
        // language is resolved from the text and any spoken SSML.
        var studyLesson = IsStudyLessonMessage(talkMessage);
        var languageTag = ResolveSpeechLanguage(plain, talkMessage, studyLesson);
        DebugLog.Info($"TTS language from text: {languageTag} (study={studyLesson})");

        if (talkMessage == null)
        {
            plain ??= "";
            if (string.IsNullOrEmpty(plain))
            {
                DebugLog.Info("SpeakToFile skipped: empty text.");
                return;
            }

            // Plain input that still looks like talk-with-ai markup is stripped to plain speakable
            // text.
            if (TalkWithAiResponses.LooksLikeTalkAiContent(plain))
                plain = TalkWithAiResponses.PreparePlainForTts(TalkWithAiResponses.StripSsmlToPlain(plain));
        }
        else
        {
            // For a chat message, the spoken plain text replaces any passed text.
            plain = TalkWithAiResponses.SpokenPlainForTts(talkMessage);
            if (string.IsNullOrEmpty(plain))
            {
                DebugLog.Info("SpeakToFile skipped: empty talk message.");
                return;
            }
        }

        // Both paths are stripped and prepared again, so a string still holding markup after the
        // first pass is reduced before chunking.
        var ssmlSource = TalkWithAiResponses.LooksLikeTalkAiContent(plain)
            ? TalkWithAiResponses.StripSsmlToPlain(plain)
            : plain;
        plain = TalkWithAiResponses.PreparePlainForTts(ssmlSource);
        if (string.IsNullOrEmpty(plain))
        {
            DebugLog.Info("SpeakToFile skipped: no plain text for TTS.");
            return;
        }

        // The new source is installed before the old one is cancelled. That way the old run's
        // finally sees a token mismatch and does not reset the flags or the chrome for this new
        // run.
        var oldPlaybackCts = _playbackCts;
        _playbackCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var playbackCt = _playbackCts.Token;
        // A new reply always starts unpaused, with a live synth source for its lookaheads.
        ClearUserPause();
        ResetSynthCts();

        if (oldPlaybackCts != null)
        {
            try { oldPlaybackCts.Cancel(); } catch { }
            oldPlaybackCts.Dispose();
            // Clears clips the previous run had already queued in Unity.
            try { UnityAvatarAudio.StopAssistantPlaybackAndClear(); } catch { }
        }

        SetSpeechActivity(synthesizing: true, speaking: false);
        // Release the Unity mouse capture before speaking starts.
        try { UnityAvatarBridge.ReleaseUnityMouseCaptureOnly(); } catch { }

        DebugLog.Info($"SpeakToFile start → {AppServices.Unity.PlayerDirectory}");

        try
        {
            // A running Unity session uses avatar chunking, where the first chunk is one sentence.
            // Otherwise the text is split for sequential local playback.
            var avatarIpc = AppServices.Unity.IsRunning;
            var chunks = avatarIpc
                ? TtsSpeakChunks.SplitForAvatarSpeak(plain)
                : TtsSpeakChunks.SplitForSequentialSpeak(plain);
            if (chunks.Count == 0)
            {
                DebugLog.Info("SpeakToFile skipped: no chunks after split.");
                return;
            }

            DebugLog.Info(chunks.Count <= 1
                ? avatarIpc
                    ? "SpeakToFile single utterance (Unity session — short / no chunking)."
                    : "SpeakToFile single utterance (short text — no chunking)."
                : avatarIpc
                    ? $"SpeakToFile avatar chunks: {chunks.Count} (1st=1 sentence, then ~2 each, pipelined)."
                    : $"SpeakToFile sequential chunks: {chunks.Count} (local playback).");

            // Prewarm first chunk while Unity launches (failures retry inside SynthesizeChunkWithRetryAsync).
            var prewarmTask = SynthesizeChunkWithRetryAsync(
                chunks[0],
                chunks.Count == 1 ? talkMessage : null,
                languageTag,
                studyLesson,
                playbackCt);
            // Waits up to 40 × 250 ms = 10 s for Unity while the first chunk synthesizes. The wait
            // returns quietly on timeout, and playback then falls back to local audio. The chat
            // message is passed to synthesis only for a single chunk, so message-specific Windows
            // SSML is never applied to part of a reply.
            await Task.WhenAll(WaitForUnityRunningAsync(playbackCt), prewarmTask).ConfigureAwait(false);

            var speechChromeShown = false;

            // prewarmTask has already completed by this point, so this only reads its result.
            var (firstLocalPath, firstEdge) = await prewarmTask.ConfigureAwait(false);
            string? nextSynthesizedPath = null;
            var nextIsEdge = false;
            Task<(string? wavPath, bool isEdge)>? lookaheadSynth = null;
            // Synthesis of the second chunk starts now, overlapping with playback of the first.
            if (chunks.Count > 1)
                lookaheadSynth = SynthesizeLookaheadAsync(chunks[1], languageTag, studyLesson, playbackCt);

            for (var i = 0; i < chunks.Count; i++)
            {
                playbackCt.ThrowIfCancellationRequested();
                // If the loop had to wait out a pause, a prefetched next file is deleted, because
                // the pause cancelled lookaheads. The chunk is then synthesized inline in the else
                // branch below.
                if (await WaitWhileUserPausedCoreAsync(playbackCt).ConfigureAwait(false) && nextSynthesizedPath != null)
                {
                    try { if (File.Exists(nextSynthesizedPath)) File.Delete(nextSynthesizedPath); } catch { }
                    nextSynthesizedPath = null;
                }

                string wavPath;
                bool isEdge;
                if (i == 0)
                {
                    wavPath = firstLocalPath ?? "";
                    isEdge = firstEdge;
                }
                else if (nextSynthesizedPath != null)
                {
                    wavPath = nextSynthesizedPath;
                    isEdge = nextIsEdge;
                    nextSynthesizedPath = null;
                }
                else
                {
                    // Inline synthesis marks synthesizing without changing the speaking flag.
                    SetSpeechActivity(synthesizing: true, speaking: IsSpeaking);
                    var (synthPath, synthIsEdge) = await SynthesizeChunkWithRetryAsync(
                        chunks[i],
                        talkMessage: null,
                        languageTag,
                        studyLesson,
                        playbackCt);
                    wavPath = synthPath ?? "";
                    isEdge = synthIsEdge;
                }
                // A missing or too-short file is skipped. A failure on the first chunk is fatal
                // and raises SpeechTtsException, but later failures only drop that chunk.
                if (string.IsNullOrEmpty(wavPath) || !File.Exists(wavPath) || new FileInfo(wavPath).Length < 48)
                {
                    DebugLog.Info($"SpeakToFile chunk {i + 1}/{chunks.Count} — invalid WAV, skipping.");
                    if (i == 0)
                        throw new SpeechTtsException(NetworkUtils.TtsUnavailableMessage());
                    continue;
                }

                LastWavPath = wavPath;

                // Only Windows-synthesized WAVs are post-processed for Unity; EdgeTtsSpeech output
                // is used as written.
                if (!isEdge)
                    WavPostProcessor.ProcessForUnity(wavPath);

                DebugLog.Info($"WAV ready chunk {i + 1}/{chunks.Count}: {wavPath} ({new FileInfo(wavPath).Length} bytes)");

                Task<(string? wavPath, bool isEdge)>? prefetch = null;
                // Chunk 0 reuses the lookahead started before the loop. Later chunks start the
                // next lookahead here, before playback, so synthesis overlaps with it.
                if (i == 0 && lookaheadSynth != null)
                {
                    prefetch = lookaheadSynth;
                    lookaheadSynth = null;
                }
                else if (i + 1 < chunks.Count)
                    prefetch = SynthesizeLookaheadAsync(chunks[i + 1], languageTag, studyLesson, playbackCt);
                // One of three pause checkpoints per chunk: before scheduling, before delivery and
                // after playback.
                await WaitWhileUserPausedCoreAsync(playbackCt).ConfigureAwait(false);

                // Synthesizing stays true while a prefetch is in flight.
                SetSpeechActivity(synthesizing: prefetch != null, speaking: true);
                var fileUri = $"file://{wavPath.Replace('\\', '/')}";
                var durationSec = WavPostProcessor.GetDurationSec(wavPath);
                var waitMs = EstimatePlaybackWaitMs(chunks[i], durationSec);
                // The scheduled-WAV and talk-chrome calls run once per run, not once per chunk.
                if (!speechChromeShown)
                {
                    try { UnityAvatarBridge.OnAssistantWavScheduled(); } catch { }
                    try { UnityAvatarBridge.PreferTalkChromeInput(); } catch { }
                    speechChromeShown = true;
                }

                await WaitWhileUserPausedCoreAsync(playbackCt).ConfigureAwait(false);
                // Delivery is attempted only while Unity is running. A false result in either case
                // falls through to local playback.
                var unityAccepted = AppServices.Unity.IsRunning
                    && await UnityAvatarAudio.DeliverWavToUnityAsync(fileUri, playbackCt);
                if (unityAccepted)
                {
                    DebugLog.Info($"Unity accepted WAV chunk {i + 1}/{chunks.Count}.");
                    if (i == 0)
                    {
                        try { UnityAvatarBridge.OnAssistantWavPlaybackStarted(); } catch { }
                    }

                    try
                    {
                        // Unity plays the clip on its own, so the loop times the chunk itself with
                        // waitMs, which still honours pauses.
                        await DelayWhileAllowingUserPauseAsync(waitMs, playbackCt);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                }
                else
                {
                    DebugLog.Info("Unity IPC not confirmed — playing WAV locally.");
                    if (i == 0)
                    {
                        try { UnityAvatarBridge.OnAssistantWavPlaybackStarted(); } catch { }
                    }
                    // waitMs is passed as seconds, and PlayLocalWavAsync adds its own margin. For
                    // example, waitMs 2000 becomes 2.0 s, then 2350 ms.
                    await PlayLocalWavAsync(wavPath, waitMs / 1000f, playbackCt);
                }

                await WaitWhileUserPausedCoreAsync(playbackCt).ConfigureAwait(false);
                // The next chunk's result is awaited only after this chunk has finished, and is
                // stored for the next iteration.
                if (prefetch != null)
                {
                    SetSpeechActivity(synthesizing: true, speaking: true);
                    (nextSynthesizedPath, nextIsEdge) = await prefetch.ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from a newer run, a Stop call or the caller ends the run with only a
            // log line.
            DebugLog.Info("SpeakToFile cancelled.");
        }
        catch (SpeechTtsException ex)
        {
            DebugLog.Error("SpeakToFile TTS unavailable.", ex);
            // The error message is shown only outside locked talk-chrome mode. The call is
            // fire-and-forget.
            if (!UnityAvatarBridge.LockTalkChromeInput)
                _ = NetworkUtils.ShowTtsErrorMessageAsync(ex.Message);
        }
        catch (Exception ex)
        {
            DebugLog.Error("SpeakToFile failed.", ex);
        }
        finally
        {
            // Only the run that still owns _playbackCts resets the flags and the chrome. A
            // replaced or stopped run leaves them to its successor or to the Stop method.
            if (_playbackCts != null && _playbackCts.Token == playbackCt)
            {
                // The finished event is skipped for cancelled runs, since whatever cancelled them
                // handles the ending.
                if (!playbackCt.IsCancellationRequested)
                {
                    try { UnityAvatarBridge.OnAssistantWavPlaybackFinished(); } catch { }
                }

                SetSpeechActivity(synthesizing: false, speaking: false);
                try
                {
                    if (UnityAvatarBridge.LockTalkChromeInput)
                        UnityAvatarBridge.ReleaseUnityMouseCaptureOnly();
                    else
                        UnityAvatarBridge.PreferTalkChromeInput();
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Every step is wrapped, so this never throws. Nulling _playbackCts makes the running loop's
    /// finally skip its reset, which is why the flags and the finished event are handled here, and
    /// only if something was active.
    /// </summary>
    public void StopAssistantPlaybackQuiet()
    {
        ClearUserPause();
        try { _playbackCts?.Cancel(); } catch { }
        try { _playbackCts?.Dispose(); } catch { }
        _playbackCts = null;
        if (IsSpeaking || IsSynthesizing)
        {
            SetSpeechActivity(synthesizing: false, speaking: false);
            try { UnityAvatarBridge.OnAssistantWavPlaybackFinished(); } catch { }
        }

        StopLocalPlayback();

        try { UnityAvatarAudio.StopAssistantPlaybackAndClear(); } catch { }
        try { UnityAvatarBridge.ReleaseUnityMouseCaptureOnly(); } catch { }
    }

    /// <summary>Interrupt avatar playback and wait until native clips finish (TTS Preview).</summary>
    public async Task StopAssistantPlaybackAndDrainAsync(CancellationToken ct = default)
    {
        // After a quiet stop, short delays bracket waiting for EdgeTtsSpeech to go idle.
        // Cancellation ends the drain silently.
        StopAssistantPlaybackQuiet();
        try
        {
            await Task.Delay(80, ct).ConfigureAwait(false);
            await EdgeTtsSpeech.WaitUntilIdleAsync(ct).ConfigureAwait(false);
            await Task.Delay(150, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. In locked mode it delegates to the quiet
    /// stop. Otherwise the same steps run unwrapped, so exceptions propagate, and it ends by
    /// preferring talk-chrome input.
    /// </summary>
    public Task StopAssistantPlaybackAsync()
    {
        ClearUserPause();
        if (UnityAvatarBridge.LockTalkChromeInput)
        {
            StopAssistantPlaybackQuiet();
            return Task.CompletedTask;
        }

        _playbackCts?.Cancel();
        _playbackCts?.Dispose();
        _playbackCts = null;
        if (IsSpeaking || IsSynthesizing)
        {
            SetSpeechActivity(synthesizing: false, speaking: false);
            UnityAvatarBridge.OnAssistantWavPlaybackFinished();
        }

        StopLocalPlayback();
        UnityAvatarAudio.StopAssistantPlaybackAndClear();
        UnityAvatarBridge.PreferTalkChromeInput();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops dictation first, ignoring its errors, then stops assistant playback.
    /// </summary>
    public async Task EndTalkSessionAsync()
    {
        if (Dictation.IsListening)
        {
            try { await Dictation.StopAsync(); }
            catch { }
        }

        await StopAssistantPlaybackAsync();
    }

    /// <summary>Per-chunk voice language.
    /// Lesson mode: forces the student-selected input language.
    /// Normal Talk: resolved from the text — English chunk → English voice, Hindi chunk → Hindi voice.</summary>
    private string ResolveSpeechLanguage(string? plain, ChatMessage? talkMessage, bool studyLesson)
    {
        // SSML is read only from a chat message. Blank plain text is filled from the message's
        // spoken text before the language is resolved.
        var ssmlForVoice = talkMessage == null
            ? null
            : TalkWithAiResponses.SpokenSsmlForTts(talkMessage);
        if (string.IsNullOrWhiteSpace(plain) && talkMessage != null)
            plain = TalkWithAiResponses.SpokenPlainForTts(talkMessage);

        // Lesson mode uses the dictation tag unless it is blank or auto.
        if (studyLesson && !string.IsNullOrWhiteSpace(_inputLanguageTag) &&
            !SpeechLanguages.IsAuto(_inputLanguageTag))
        {
            return SpeechLanguages.ResolveSttTag(_inputLanguageTag);
        }

        return SpeechTextLanguage.ResolveForTts(plain, ssmlForVoice, _inputLanguageTag);
    }

    /// <summary>English tags try Edge neural voices before Windows voices.</summary>
    private static bool IsEnglishTag(string tag)
    {
        // Compares only the part before the first hyphen, case-insensitively: "en-GB" and "EN"
        // match, "eng-x" does not.
        var primary = tag.Split('-')[0];
        return string.Equals(primary, "en", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A prosody rate attribute in the spoken SSML marks a lesson outright. Otherwise the raw
    /// content must exceed 160 characters, the spoken text must be non-empty and under 90 % of the
    /// raw length, and the SSML must be speakable. For example, raw 200 and spoken 150 (under 180)
    /// qualify if the SSML is speakable.
    /// </summary>
    private static bool IsStudyLessonMessage(ChatMessage? talkMessage)
    {
        if (talkMessage == null)
            return false;
        if (talkMessage.TalkSpokenSsml?.Contains("<prosody rate='", StringComparison.Ordinal) == true)
            return true;
        var raw = talkMessage.Content?.Trim().Length ?? 0;
        var spoken = talkMessage.TalkSpokenDisplayText?.Trim().Length ?? 0;
        return raw > 160 && spoken > 0 && spoken < raw * 0.9 &&
            TalkWithAiResponses.HasSpeakableSsmlContent(talkMessage.TalkSpokenSsml);
    }

    /// <summary>
    /// Gives up silently after about 10 s. Cancellation throws from Task.Delay.
    /// </summary>
    private static async Task WaitForUnityRunningAsync(CancellationToken ct)
    {
        for (var i = 0; i < 40; i++)
        {
            if (AppServices.Unity.IsRunning)
                return;
            await Task.Delay(250, ct);
        }
    }

    /// <summary>
    /// Any previous local player is stopped first. The player is created on the dispatcher and kept
    /// in _localPlayer so the pause methods can reach it.
    /// </summary>
    private async Task PlayLocalWavAsync(string wavPath, float durationSec, CancellationToken ct)
    {
        StopLocalPlayback();

        var fileUri = new Uri($"file:///{wavPath.Replace('\\', '/')}");
        await AppServices.Dispatcher.RunAsync(() =>
        {
            _localPlayer = new MediaPlayer();
            _localPlayer.Source = MediaSource.CreateFromUri(fileUri);
            _localPlayer.Play();
            return Task.CompletedTask;
        });

        // Adds 350 ms and clamps to 0.8–120 s: 0.2 s becomes 550 ms, raised to 800 ms.
        var waitMs = (int)Math.Clamp(durationSec * 1000f + 350f, 800f, 120_000f);
        try
        {
            // Cancellation is swallowed here. The caller's next pause checkpoint then throws on
            // the same token.
            await DelayWhileAllowingUserPauseAsync(waitMs, ct);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            StopLocalPlayback();
        }
    }

    /// <summary>
    /// Errors while tearing down are ignored, but the field is always nulled so a new player can be
    /// created.
    /// </summary>
    private void StopLocalPlayback()
    {
        if (_localPlayer == null)
            return;
        try
        {
            _localPlayer.Pause();
            _localPlayer.Source = null;
            _localPlayer.Dispose();
        }
        catch { }
        _localPlayer = null;
    }

    /// <summary>
    /// Tags are replaced with spaces and whitespace is collapsed: "&lt;b&gt;Hi&lt;/b&gt;\n there"
    /// becomes "Hi there" before final preparation.
    /// </summary>
    private static string CleanTextForTts(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        if (TalkWithAiResponses.LooksLikeTalkAiContent(text))
            return TalkWithAiResponses.PreparePlainForTts(TalkWithAiResponses.StripSsmlToPlain(text));

        var plain = Regex.Replace(text, "<[^>]+>", " ");
        return TalkWithAiResponses.PreparePlainForTts(Regex.Replace(plain, @"\s+", " ").Trim());
    }

    /// <summary>
    /// Requires the file to exist and be longer than 48 bytes.
    /// </summary>
    private static bool IsValidWav(string? path) =>
        path != null && File.Exists(path) && new FileInfo(path).Length > 48;

    /// <summary>
    /// Up to three attempts, with delays of 400 ms after the first failure and 800 ms after the
    /// second. Returns (null, false) if every attempt fails.
    /// </summary>
    private async Task<(string? wavPath, bool isEdge)> SynthesizeChunkWithRetryAsync(
        string plain,
        ChatMessage? talkMessage,
        string languageTag,
        bool studyLesson,
        CancellationToken ct,
        int maxAttempts = 3)
    {
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var (wavPath, isEdge) = await SynthesizeToFileAsync(
                plain, talkMessage, languageTag, studyLesson, ct).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(wavPath) && IsValidWav(wavPath))
                return (wavPath, isEdge);

            if (attempt < maxAttempts)
            {
                DebugLog.Info(
                    $"TTS chunk synth attempt {attempt}/{maxAttempts} failed — retrying in {attempt * 400}ms.");
                try
                {
                    await Task.Delay(attempt * 400, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
            }
        }

        return (null, false);
    }

    private static int EstimatePlaybackWaitMs(string chunkText, float durationSec)
    {
        // The WAV estimate is duration plus 600 ms, capped at 120 s, and ignored below 900 ms.
        var wav = (int)Math.Clamp(durationSec * 1000f + 600f, 0f, 120_000f);
        // Native MediaElement can stall between chunks — don't rely on WAV length alone.
        var words = chunkText.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        // Word floor: 5 words gives 5 × 420 + 700 = 2800 ms, never below 1200. With durationSec
        // 2.0 the WAV estimate is 2600, so the result is max(2600, 2800) = 2800.
        var wordFloor = Math.Clamp(words * 420 + 700, 1200, 120_000);
        return Math.Max(wav >= 900 ? wav : 0, wordFloor);
    }

    private async Task<(string? wavPath, bool isEdge)> SynthesizeLookaheadAsync(
        string plain,
        string languageTag,
        bool studyLesson,
        CancellationToken playbackCt)
    {
        // Linking to _synthCts lets SetUserPaused cancel this synthesis mid-chunk. The linked
        // source is disposed when the await ends.
        var synthCt = _synthCts?.Token ?? CancellationToken.None;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(playbackCt, synthCt);
        return await SynthesizeToFileAsync(
            plain,
            null,
            languageTag,
            studyLesson,
            linked.Token).ConfigureAwait(false);
    }

    private async Task<(string? wavPath, bool isEdge)> SynthesizeToFileAsync(
        string plain,
        ChatMessage? talkMessage,
        string languageTag,
        bool studyLesson,
        CancellationToken ct)
    {
        // Each file is named after the current UTC millisecond under the Unity player's tts
        // folder.
        var dir = Path.Combine(AppServices.Unity.PlayerDirectory, "tts");
        Directory.CreateDirectory(dir);
        var wavPath = Path.Combine(dir, $"tts_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.wav");

        // EdgeTtsSpeech is tried first for English tags, or when no candidate tag has a Windows
        // voice. For example, hi-IN with a Windows Hindi voice goes to Windows first, while mr-IN
        // with neither a Marathi nor a Hindi voice goes to EdgeTtsSpeech first.
        var systemHasTargetVoice = VoiceTagsToTry(languageTag).Any(WindowsVoiceSelector.HasVoiceForLanguage);
        var preferEdgeFirst = IsEnglishTag(languageTag) || !systemHasTargetVoice;
        if (preferEdgeFirst)
        {
            var edgePath = await TryEdgeSynthesizeAsync(plain, languageTag, studyLesson, wavPath, ct).ConfigureAwait(false);
            if (edgePath != null)
                return (edgePath, true);
        }

        foreach (var voiceTag in VoiceTagsToTry(languageTag))
        {
            // Stops trying Windows voices as soon as the system reports none at all.
            if (!WindowsVoiceSelector.HasAnyVoice())
                break;
            if (!WindowsVoiceSelector.HasVoiceForLanguage(voiceTag))
                continue;

            var winPath = await TryWindowsSynthesizeAsync(plain, talkMessage, voiceTag, wavPath, ct).ConfigureAwait(false);
            if (winPath != null)
                return (winPath, false);
        }

        // EdgeTtsSpeech is tried here only if it was not already tried first.
        if (!preferEdgeFirst)
        {
            var edgePath = await TryEdgeSynthesizeAsync(plain, languageTag, studyLesson, wavPath, ct).ConfigureAwait(false);
            if (edgePath != null)
                return (edgePath, true);
        }

        // As a last resort, non-English text is read by an en-US Windows voice.
        if (WindowsVoiceSelector.HasAnyVoice() && !IsEnglishTag(languageTag))
        {
            var enPath = await TryWindowsSynthesizeAsync(plain, talkMessage, "en-US", wavPath, ct).ConfigureAwait(false);
            if (enPath != null)
                return (enPath, false);
        }

        try
        {
            // A partial file from failed attempts is removed before reporting failure.
            if (File.Exists(wavPath))
                File.Delete(wavPath);
        }
        catch { }

        return (null, false);
    }

    private static async Task<string?> TryEdgeSynthesizeAsync(
        string plain,
        string languageTag,
        bool studyLesson,
        string wavPath,
        CancellationToken ct)
    {
        // Requires a network connection and a mapped voice for the tag. Lessons get a 120 s
        // timeout, other text 75 s.
        if (!NetworkUtils.IsConnected() || !EdgeTtsVoices.HasMappedVoice(languageTag))
            return null;

        try
        {
            using var synthTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            synthTimeout.CancelAfter(studyLesson ? TimeSpan.FromSeconds(120) : TimeSpan.FromSeconds(75));
            await EdgeTtsSpeech.SynthesizeToWavAsync(plain ?? "", languageTag, studyLesson, wavPath, synthTimeout.Token).ConfigureAwait(false);
            return IsValidWav(wavPath) ? wavPath : null;
        }
        catch (Exception ex)
        {
            DebugLog.Info($"Edge TTS failed ({languageTag}): {ex.GetType().Name} — {ex.Message}");
            return null;
        }
    }

    private static IEnumerable<string> VoiceTagsToTry(string? languageTag)
    {
        // The resolved tag comes first. Tags starting with "mr" then add hi-IN, and tags starting
        // with "hi" add mr-IN, so "mr-IN" yields its resolved tag followed by "hi-IN".
        var tag = string.IsNullOrWhiteSpace(languageTag) ? "en-US" : languageTag.Trim();
        yield return WindowsVoiceSelector.ResolveVoiceLanguageTag(tag);
        if (tag.StartsWith("mr", StringComparison.OrdinalIgnoreCase))
            yield return "hi-IN";
        if (tag.StartsWith("hi", StringComparison.OrdinalIgnoreCase))
            yield return "mr-IN";
    }

    private async Task<string?> TryWindowsSynthesizeAsync(
        string plain,
        ChatMessage? talkMessage,
        string languageTag,
        string wavPath,
        CancellationToken ct)
    {
        try
        {
            if (!WindowsVoiceSelector.HasVoiceForLanguage(languageTag))
                return null;

            // Returns null if no voice can be applied for the tag. appliedTag is the tag actually
            // used to build the SSML.
            var synth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer();
            if (!WindowsVoiceSelector.TryApplyTo(synth, languageTag, out var appliedTag))
                return null;

            // Windows SSML only supports prosody rate/pitch/volume, voice, say-as, phoneme.
            // Never forward talk-with-ai <emotion> tags — they cause audio-graph NoAudioFileReady.
            try
            {
                Windows.Media.SpeechSynthesis.SpeechSynthesisStream stream;
                // Message-specific SSML is used when one can be built; otherwise plain SSML is
                // used.
                if (talkMessage != null && WindowsTalkSsml.TryBuild(talkMessage, appliedTag, out var ssml))
                    stream = await synth.SynthesizeSsmlToStreamAsync(ssml).AsTask(ct).ConfigureAwait(false);
                else
                    stream = await synth.SynthesizeSsmlToStreamAsync(WindowsTalkSsml.ForPlain(plain ?? "", appliedTag)).AsTask(ct).ConfigureAwait(false);

                using (stream)
                await using (var fs = File.Create(wavPath))
                    await stream.AsStreamForRead().CopyToAsync(fs, ct).ConfigureAwait(false);
            }
            catch (Exception ssmlEx)
            {
                // The first fallback retries with plain SSML. If that fails, the text API is used.
                // A failure there reaches the outer catch, which returns null.
                DebugLog.Info($"Windows SSML failed ({appliedTag}), retrying plain. ({ssmlEx.Message})");
                try
                {
                    var safeSsml = WindowsTalkSsml.ForPlain(plain ?? "", appliedTag);
                    using var stream = await synth.SynthesizeSsmlToStreamAsync(safeSsml).AsTask(ct).ConfigureAwait(false);
                    await using var fs = File.Create(wavPath);
                    await stream.AsStreamForRead().CopyToAsync(fs, ct).ConfigureAwait(false);
                }
                catch (Exception plainEx)
                {
                    DebugLog.Info($"Windows plain SSML failed ({appliedTag}), retrying text API. ({plainEx.Message})");
                    using var stream = await synth.SynthesizeTextToStreamAsync(plain ?? "").AsTask(ct).ConfigureAwait(false);
                    await using var fs = File.Create(wavPath);
                    await stream.AsStreamForRead().CopyToAsync(fs, ct).ConfigureAwait(false);
                }
            }

            // A stream that yields too few bytes counts as failure, so callers move on to the next
            // voice or engine.
            return IsValidWav(wavPath) ? wavPath : null;
        }
        catch (Exception ex)
        {
            DebugLog.Info($"Windows TTS failed ({languageTag}): {ex.GetType().Name} — {ex.Message}");
            return null;
        }
    }
}
