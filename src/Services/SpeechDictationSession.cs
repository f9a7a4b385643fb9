/*
 * Keeps one Windows speech recognizer with a dictation constraint and turns its
 * continuous-recognition events into a single answer text made of the text passed to start, the
 * committed final results and the current partial hypothesis. StartAsync checks microphone access
 * once per process, prepares or reuses the recognizer for the resolved language tag, attaches
 * handlers and starts the session; the handlers then update the partial and committed text and
 * raise TextUpdated. Windows can end a session after an utterance, so OnCompleted restarts it
 * while the user still wants to dictate. StopAsync folds any partial into the committed text but
 * keeps the recognizer warm, and DisposeRecognizerAsync releases it.
 */
using Microsoft.UI.Dispatching;
using BellaLio.App.Helpers;
using MediaCapture = Windows.Media.Capture.MediaCapture;
using MediaCaptureInitializationSettings = Windows.Media.Capture.MediaCaptureInitializationSettings;
using StreamingCaptureMode = Windows.Media.Capture.StreamingCaptureMode;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;

namespace BellaLio.App.Services;

/// <summary>
/// Continuous on-device dictation for the quiz answer box.
/// Recognizer + dictation constraints stay warm between mic toggles so the second start is fast.
/// </summary>
public sealed class SpeechDictationSession
{
    /// <summary>
    /// Null until EnsureRecognizerReadyAsync succeeds, then reused for as long as the resolved
    /// language tag stays the same.
    /// </summary>
    SpeechRecognizer? _recognizer;
    /// <summary>
    /// Resolved tag the current recognizer was built for, compared case-insensitively to decide
    /// reuse.
    /// </summary>
    string? _preparedTag;
    /// <summary>
    /// Trimmed text the box held at start; BuildText always puts it first.
    /// </summary>
    string _baseText = "";
    /// <summary>
    /// Final results merged by AppendCommitted, which may replace the tail instead of appending
    /// when the engine revises an utterance.
    /// </summary>
    string _committed = "";
    /// <summary>
    /// Latest hypothesis for the utterance in progress; each hypothesis replaces it, and a final
    /// result or a stop clears it.
    /// </summary>
    string _partial = "";
    /// <summary>
    /// Stops AttachHandlers from subscribing twice; a newly built recognizer resets it because that
    /// instance has no subscriptions yet.
    /// </summary>
    bool _handlersAttached;
    /// <summary>
    /// The user's intent, kept apart from IsListening; OnCompleted and the restart path read it to
    /// decide whether to reopen the session.
    /// </summary>
    bool _userWantsListening;

    public string LanguageTag { get; set; } = "en-US";

    public bool IsListening { get; private set; }

    /// <summary>
    /// Static, so one successful check covers every instance for the rest of the process.
    /// </summary>
    private static bool _micAccessVerified;

    public event Action<string>? TextUpdated;
    public event Action<bool>? ListeningStateChanged;



    public string CurrentText => BuildText();

    /// <summary>Warm init + compile dictation constraints before the user opens the quiz.</summary>
    public async Task PrewarmAsync(CancellationToken ct = default)
    {
        // Every error is only logged here, so the same setup failure resurfaces to the caller on
        // the next StartAsync.
        try
        {
            await EnsureRecognizerReadyAsync(ct);
        }
        catch (SpeechSetupRequiredException ex)
        {
            DebugLog.Info("STT prewarm skipped: " + ex.Message);
        }
        catch (Exception ex)
        {
            DebugLog.Info("STT prewarm failed: " + ex.Message);
        }
    }

    public async Task ToggleAsync(string existingText, CancellationToken ct = default)
    {
        if (IsListening) await StopAsync(ct);
        else await StartAsync(existingText, ct);
    }

    public async Task StartAsync(string existingText, CancellationToken ct = default)
    {
        if (IsListening) return;

        // The intent is set before any await so that a Completed event during start-up can restart
        // the session.
        _userWantsListening = true;
        _baseText  = existingText.Trim();
        _committed = "";
        _partial   = "";

        // The microphone is checked before the recognizer is built, so a blocked mic is reported
        // before any language setup problem.
        await EnsureMicrophoneAccessOnceAsync(ct);
        await EnsureRecognizerReadyAsync(ct);

        if (_recognizer is null)
            throw new InvalidOperationException("Speech recognizer is not ready.");

        // Handlers go on before the session starts so no early hypothesis is missed.
        AttachHandlers();

        try
        {
            // IsListening is raised before the session starts, which the restart path checks, and
            // the first NotifyText shows just the base text.
            IsListening = true;
            ListeningStateChanged?.Invoke(true);
            NotifyText();
            await _recognizer.ContinuousRecognitionSession.StartAsync().AsTask(ct);
            DebugLog.Info("STT listening (" + LanguageTag + ")");
        }
        catch (Exception ex) when (SpeechSetupRequiredException.TryWrap(ex, out var setup))
        {
            // On failure the state is reset without committing the partial; setup-related errors
            // are rethrown as SpeechSetupRequiredException.
            await StopInternalAsync(commitPartial: false);
            throw setup;
        }
        catch
        {
            await StopInternalAsync(commitPartial: false);
            throw;
        }
    }

    public async Task<string> StopAsync(CancellationToken ct = default)
    {
        // Intent is cleared first so a Completed event raised by the stop below doesn't trigger an
        // auto-restart.
        _userWantsListening = false;
        if (!IsListening && _recognizer is null) return BuildText();

        try
        {
            if (_recognizer is not null)
                await _recognizer.ContinuousRecognitionSession.StopAsync().AsTask(ct);
        }
        catch { /* already complete */ }

        // StopAsync can lose the last commit if Completed / ResultGenerated races; swap partial → committed first.
        if (!string.IsNullOrWhiteSpace(_partial))
        {
            // The pending partial is committed by hand here, so the later StopInternalAsync call
            // passes false.
            AppendCommitted(_partial);
            _partial = "";
        }

        // Text is captured before the handlers are detached; the partial is already empty, so
        // detaching changes nothing it holds.
        var text = BuildText();
        await StopInternalAsync(commitPartial: false);
        NotifyText();

        return text;
    }

    /// <summary>Call from Dispose paths only (leaving a topic, quit). Not for pause→resume.</summary>
    public async Task DisposeRecognizerAsync()
    {
        _userWantsListening = false;
        // Unlike StopAsync, this path commits any pending partial itself before releasing the
        // recognizer.
        await StopInternalAsync(commitPartial: true);
        DisposeRecognizer();
    }

    async Task EnsureRecognizerReadyAsync(CancellationToken ct)
    {
        // A recognizer prepared for the same resolved tag is reused; a different tag disposes it
        // and builds a new one.
        var tag = SpeechLanguages.ResolveSttTag(LanguageTag);

        if (_recognizer is not null
            && string.Equals(_preparedTag, tag, StringComparison.OrdinalIgnoreCase))
            return;

        DisposeRecognizer();
        SpeechLanguageSupport.EnsureTopicLanguageSupported(tag);

        SpeechRecognizer? r;
        try
        {
            r = new SpeechRecognizer(new Language(tag));
        }
        catch (Exception ex)
        {
            DebugLog.Error("SpeechRecognizer ctor failed for " + tag, ex);
            throw new SpeechSetupRequiredException(
                "Could not open " + SpeechLanguageSupport.DisplayName(tag) + " speech recognition.",
                "ms-settings:regionlanguage",
                "Install speech recognition for your language:\n\nSettings → Time & language → Language & region → your language → Options → download Speech and Enhanced speech recognition.\n\nRestart BellaLio after installing.");
        }

        // Only the dictation topic constraint is used, with an empty hint, and it must compile
        // before the recognizer is stored.
        r.Constraints.Clear();
        r.Constraints.Add(new SpeechRecognitionTopicConstraint(
            SpeechRecognitionScenario.Dictation, string.Empty));

        var compile = await r.CompileConstraintsAsync().AsTask(ct);
        if (compile.Status != SpeechRecognitionResultStatus.Success)
        {
            // The failed recognizer is disposed here because it is never assigned to the field;
            // the status picks which settings page the exception points to.
            r.Dispose();
            DebugLog.Info($"STT compile failed for {tag}: {compile.Status}");
            throw new SpeechSetupRequiredException(
                $"{SpeechLanguageSupport.DisplayName(tag)} dictation isn't available ({compile.Status}).",
                compile.Status == SpeechRecognitionResultStatus.TopicLanguageNotSupported
                    ? "ms-settings:regionlanguage"
                    : "ms-settings:privacy-speech",
                compile.Status == SpeechRecognitionResultStatus.TopicLanguageNotSupported
                    ? "Install speech recognition for your language:\n\nSettings → Time & language → Language & region → your language → Options → download Speech and Enhanced speech recognition.\n\nRestart BellaLio after installing."
                    : "Turn on Settings → Privacy → Speech → Online speech recognition.\n\nThen restart BellaLio and try the mic again.");
        }

        _recognizer = r;
        _preparedTag = tag;
        // The new instance has no subscriptions yet, so the flag is reset for AttachHandlers.
        _handlersAttached = false;
        DebugLog.Info("STT prewarmed for " + tag);
    }

    void AttachHandlers()
    {
        if (_recognizer is null || _handlersAttached) return;
        _recognizer.HypothesisGenerated += OnHypothesisGenerated;
        _recognizer.ContinuousRecognitionSession.ResultGenerated += OnResultGenerated;
        _recognizer.ContinuousRecognitionSession.Completed += OnCompleted;
        _handlersAttached = true;
    }

    void DetachHandlers()
    {
        if (_recognizer is null || !_handlersAttached) return;
        _recognizer.HypothesisGenerated -= OnHypothesisGenerated;
        _recognizer.ContinuousRecognitionSession.ResultGenerated -= OnResultGenerated;
        _recognizer.ContinuousRecognitionSession.Completed -= OnCompleted;
        _handlersAttached = false;
    }

    void OnHypothesisGenerated(SpeechRecognizer sender,
        SpeechRecognitionHypothesisGeneratedEventArgs args)
    {
        // Each hypothesis covers the whole utterance so far, so it replaces the partial instead of
        // being appended.
        var text = args.Hypothesis.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(text)) return;

        DebugLog.Info("STT partial: " + text);
        _partial = text;
        NotifyText();
    }

    void OnResultGenerated(SpeechContinuousRecognitionSession sender,
        SpeechContinuousRecognitionResultGeneratedEventArgs args)
    {
        // Results that didn't succeed are logged and dropped, leaving the partial in place.
        if (args.Result.Status != SpeechRecognitionResultStatus.Success)
        {
            DebugLog.Info($"STT result status: {args.Result.Status}");
            return;
        }

        var text = args.Result.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(text)) return;

        DebugLog.Info("STT final: " + text);
        if (!string.IsNullOrWhiteSpace(_partial) &&
            (text.Equals(_partial.Trim(), StringComparison.OrdinalIgnoreCase)
             || text.StartsWith(_partial.Trim(), StringComparison.OrdinalIgnoreCase)
             || _partial.Trim().StartsWith(text, StringComparison.OrdinalIgnoreCase)
             || IsNearRevision(_partial, text)))
            _partial = "";

        // The final result is merged, and the partial is cleared whatever the check above decided.
        AppendCommitted(text);
        _partial = "";
        NotifyText();
    }

    void OnCompleted(SpeechContinuousRecognitionSession sender,
        SpeechContinuousRecognitionCompletedEventArgs args)
    {
        if (args.Status != SpeechRecognitionResultStatus.Success)
            DebugLog.Info($"STT session completed: {args.Status}");

        // Windows ends the capture session after each utterance / short silence.
        // While the user still wants to dictate, start again with the same warm recognizer.
        if (!_userWantsListening || _recognizer is null)
            return;

        // User cancel / explicit stop — don't fight it.
        if (args.Status == SpeechRecognitionResultStatus.UserCanceled)
            return;

        // Not awaited, so the event handler returns at once; any failure is handled inside the
        // restart method.
        _ = RestartContinuousSessionAsync();
    }

    async Task RestartContinuousSessionAsync()
    {
        // Event fires on a background thread; recover before restart.
        try
        {
            // After the short pause the state is checked again, since the user may have stopped
            // meanwhile.
            await Task.Delay(80);

            if (!_userWantsListening || _recognizer is null || !IsListening)
                return;

            await _recognizer.ContinuousRecognitionSession.StartAsync().AsTask();
            DebugLog.Info("STT session auto-restarted");
        }
        catch (Exception ex)
        {
            DebugLog.Error("STT auto-restart failed", ex);
            // On failure the session is torn down as a stop with commitPartial true, so the
            // partial is kept and the UI sees listening end.
            _userWantsListening = false;
            try
            {
                if (_recognizer is not null)
                    await _recognizer.ContinuousRecognitionSession.StopAsync().AsTask();
            }
            catch { /* ignore */ }
            try { await StopInternalAsync(commitPartial: true); }
            catch { /* ignore */ }
            NotifyText();
        }
    }

    /// <summary>
    /// Resets listening state and detaches handlers but keeps the recognizer, which is what keeps
    /// the next start fast.
    /// </summary>
    async Task StopInternalAsync(bool commitPartial)
    {
        if (commitPartial && !string.IsNullOrWhiteSpace(_partial))
        {
            AppendCommitted(_partial);
            _partial = "";
        }
        DetachHandlers();

        if (IsListening)
        {
            IsListening = false;
            ListeningStateChanged?.Invoke(false);
        }

        // Nothing here awaits; this line only keeps the method async.
        await Task.CompletedTask;
    }

    void DisposeRecognizer()
    {
        DetachHandlers();
        _recognizer?.Dispose();
        _recognizer = null;
        _preparedTag = null;
    }

    void AppendCommitted(string chunk)
    {
        var c = chunk.Trim();
        if (c.Length == 0) return;

        var committed = _committed.Trim();
        if (committed.Length == 0)
        {
            _committed = c;
            return;
        }

        // Already contained in committed text
        if (committed.Equals(c, StringComparison.OrdinalIgnoreCase)
            || committed.EndsWith(" " + c, StringComparison.OrdinalIgnoreCase)
            || c.EndsWith(" " + committed, StringComparison.OrdinalIgnoreCase)
            || committed.StartsWith(c + " ", StringComparison.OrdinalIgnoreCase)
            || c.StartsWith(committed + " ", StringComparison.OrdinalIgnoreCase))
        {
            // Inside the containment branch the committed text is only replaced when the chunk is
            // at least as long and extends or nearly matches it; otherwise the chunk is dropped.
            if (c.Length >= committed.Length
                && (c.StartsWith(committed, StringComparison.OrdinalIgnoreCase)
                    || IsNearRevision(committed, c)))
                _committed = c;
            return;
        }

        // Engine revised the last utterance (e.g. "height" → "heights") instead of appending a new one.
        if (IsNearRevision(committed, c) || IsNearRevision(LastCommittedSegment(committed), c))
        {
            var lastSeg = LastCommittedSegment(committed);
            if (IsNearRevision(lastSeg, c))
            {
                var basePart = committed.Length > lastSeg.Length
                    ? committed[..committed.LastIndexOf(lastSeg, StringComparison.Ordinal)].TrimEnd()
                    : "";
                _committed = string.IsNullOrEmpty(basePart) ? c : basePart + " " + c;
                return;
            }

            // Whole committed text was one hypothesis — replace
            _committed = c;
            return;
        }

        _committed = committed + " " + c;
    }

    /// <summary>
    /// Word-level comparison ignoring case. Example: "go to the store" and "go to the stores" share
    /// 3 leading words, at least max(1, 4 - 2) = 2, and differ in length by 0, so it returns true.
    /// "a b c" and "x y c" also pass, since 2 of 3 words differ.
    /// </summary>
    static bool IsNearRevision(string a, string b)
    {
        var wa = NormalizeWords(a);
        var wb = NormalizeWords(b);
        if (wa.Count == 0 || wb.Count == 0) return false;
        if (wa.SequenceEqual(wb, StringComparer.OrdinalIgnoreCase)) return true;

        var common = 0;
        var shortest = Math.Min(wa.Count, wb.Count);
        for (var i = 0; i < shortest; i++)
        {
            if (!wa[i].Equals(wb[i], StringComparison.OrdinalIgnoreCase)) break;
            common++;
        }

        // Same leading words, only the tail changed mid-utterance
        if (common >= Math.Max(1, shortest - 2) && Math.Abs(wa.Count - wb.Count) <= 2)
            return true;

        // Same length, at most 2 words differ (classic STT correction)
        if (wa.Count == wb.Count && wa.Count >= 2)
        {
            var diffs = 0;
            for (var i = 0; i < wa.Count; i++)
                if (!wa[i].Equals(wb[i], StringComparison.OrdinalIgnoreCase)) diffs++;
            // Requiring diffs below the word count stops two-word phrases that differ entirely
            // from counting as revisions.
            return diffs <= 2 && diffs < wa.Count;
        }

        return false;
    }

    /// <summary>
    /// Splits on sentence punctuation and returns the last non-empty piece without its mark, e.g.
    /// "Hi. Bye!" gives "Bye"; text with no such marks comes back whole and trimmed.
    /// </summary>
    static string LastCommittedSegment(string committed)
    {
        var parts = committed.Trim().Split(
            new[] { '.', '?', '!' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? committed.Trim() : parts[^1];
    }

    /// <summary>
    /// Strips commas, semicolons, colons and quotes from word edges but keeps periods, so "store."
    /// and "store" compare as different words.
    /// </summary>
    static List<string> NormalizeWords(string text) =>
        text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim().Trim(',', ';', ':', '"', '\''))
            .Where(w => w.Length > 0)
            .ToList();

    /// <summary>
    /// Blank parts are skipped, so no doubled spaces appear when the base or partial text is empty.
    /// </summary>
    string BuildText()
    {
        var parts = new[]
            {
                _baseText,
                _committed,
                _partial,
            }
            .Where(s => !string.IsNullOrWhiteSpace(s));
        return string.Join(" ", parts).Trim();
    }

    void NotifyText() => TextUpdated?.Invoke(BuildText());

    /// <summary>
    /// A short audio-only MediaCapture init checks access and is always disposed; errors TryWrap
    /// doesn't convert propagate unchanged and leave the flag unset.
    /// </summary>
    static async Task EnsureMicrophoneAccessOnceAsync(CancellationToken ct)
    {
        if (_micAccessVerified) return;

        MediaCapture? capture = null;
        try
        {
            capture = new MediaCapture();
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = StreamingCaptureMode.Audio,
            }).AsTask(ct);
            _micAccessVerified = true;
        }
        catch (Exception ex) when (SpeechSetupRequiredException.TryWrap(ex, out var setup))
        {
            _micAccessVerified = false;
            throw setup;
        }
        finally
        {
            capture?.Dispose();
        }
    }
}
