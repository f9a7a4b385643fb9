/*
 * Turns text into a mono 16-bit PCM WAV file using Edge neural voices through the SayIt library,
 * with NAudio doing the format conversion. SynthesizeToWavAsync cleans and caps the text, checks
 * connectivity and the voice mapping, then takes a single-slot gate and calls SynthesizeCoreAsync.
 * That method tries a WAV render of the prepared payload, then a WAV render of plain text, and
 * finally an MP3 render converted to PCM16. The same gate is used by PrewarmAsync and
 * WaitUntilIdleAsync, so a warm-up probe cannot run while an utterance holds it. Voice configs are
 * cached per format under a key of voice, rate and study flag, and InvalidateProsodyCache drops
 * them.
 */
using NAudio.Wave;
using SayIt;

namespace BellaLio.App.Helpers;

/// <summary>
/// Microsoft Edge neural voices via SayIt. Requests WAV 24 kHz first;
/// falls back to SayIt's MP3, then converts MP3 to PCM16.
/// One utterance at a time (WAV and MP3 attempts share the guard).
/// </summary>
public static class EdgeTtsSpeech
{
    /// <summary>
    /// Languages whose prewarm probe succeeded. The set is its own lock object, and lookups ignore
    /// case, so "ja-jp" and "ja-JP" share one entry.
    /// </summary>
    private static readonly HashSet<string> prewarmedLanguages = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Single-slot gate held across a whole synthesis, including every fallback attempt, or across
    /// one prewarm.
    /// </summary>
    private static readonly SemaphoreSlim speakGate = new(1, 1);

    /// <summary>
    /// Guards the four cache fields together, so a cached config and its key are always read and
    /// replaced as a pair.
    /// </summary>
    private static readonly object configLock = new();

    /// <summary>
    /// Last WAV config built; it is reused only while cachedWavKey matches the requested voice,
    /// rate and study flag.
    /// </summary>
    private static SayItConfig? cachedWavConfig;

    private static SayItConfig? cachedMp3Config;

    /// <summary>
    /// Key of cachedWavConfig, built as wav|voice|rate|studyLesson.
    /// </summary>
    private static string cachedWavKey = "";

    private static string cachedMp3Key = "";

    /// <summary>
    /// Renders to a .wav file via Edge TTS. Throws <see cref="SpeechTtsException"/> if Edge produced no usable file.
    /// </summary>
    /// <param name="plain">Text to speak.</param>
    /// <param name="languageTag">
    /// Selected speech language (BCP-47, e.g. "ja-JP"). Used to pick the voice.
    /// </param>
    public static async Task SynthesizeToWavAsync(string plain, string languageTag, bool studyLesson, string wavPath,
        CancellationToken ct = default)
    {
        // Null becomes empty, so the length check below also rejects null and whitespace-only
        // text.
        plain = (plain ?? "").Trim();
        if (plain.Length == 0)
            throw new SpeechTtsException("Nothing to speak.");

        // Talk-AI content has its SSML markup stripped to plain text before the shared TTS
        // preparation; other text goes straight to preparation.
        if (TalkWithAiResponses.LooksLikeTalkAiContent(plain))
        {
            plain = TalkWithAiResponses.PreparePlainForTts(TalkWithAiResponses.StripSsmlToPlain(plain));
        }
        else
        {
            plain = TalkWithAiResponses.PreparePlainForTts(plain);
        }

        // Text longer than 4000 characters is cut, not split, so anything past that point is never
        // spoken.
        if (plain.Length > 4000)
            plain = plain[..4000];

        // No network — don't wait on SayIt.
        if (!NetworkUtils.IsConnected())
            throw new SpeechTtsException(
                "No internet connection. Please turn on Wi‑Fi or mobile data, then try again.");

        // Checked before taking the gate, so an unmapped language fails at once instead of
        // queueing.
        if (!EdgeTtsVoices.HasMappedVoice(languageTag))
            throw new SpeechTtsException(
                "No Edge voice mapped for " + languageTag + ".");

        // Waits at most two minutes for an earlier utterance. A timeout is raised as cancellation
        // before the try block, so the finally never releases a gate this call did not acquire.
        if (!await speakGate.WaitAsync(TimeSpan.FromMinutes(2), ct).ConfigureAwait(false))
            throw new OperationCanceledException("Edge TTS queue timed out.");
        try
        {
            // Removes any earlier file so a stale WAV cannot be reported as this run's output.
            if (File.Exists(wavPath))
                File.Delete(wavPath);

            var inputPlain = SpeechScriptSegments.PreparePlainForSingleVoice(plain, languageTag);
            await SynthesizeCoreAsync(inputPlain, languageTag, studyLesson, wavPath, ct).ConfigureAwait(false);
            // NAudio conversion is synchronous, so it runs on a thread-pool thread. A
            // normalization failure is only logged and leaves the rendered file as it is.
            await Task.Run(() => NormalizeWavToPcm16(wavPath), ct).ConfigureAwait(false);
            DebugLog.Info($"Edge TTS OK → {wavPath} ({new FileInfo(wavPath).Length} bytes)");
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unchanged instead of being turned into a TTS error.
            throw;
        }
        catch (SpeechTtsException)
        {
            // SpeechTtsException from SynthesizeCoreAsync keeps its own message. Every other
            // exception is logged and replaced with the generic unavailable message.
            throw;
        }
        catch (Exception ex)
        {
            DebugLog.Error("Edge TTS failed.", ex);
            throw new SpeechTtsException(NetworkUtils.TtsUnavailableMessage());
        }
        finally
        {
            // Pairs with the successful WaitAsync above; every exit from the try block reaches it.
            speakGate.Release();
        }
    }

    /// <summary>Converts the finished WAV to mono PCM16 when it is in another format.</summary>
    private static void NormalizeWavToPcm16(string wavPath)
    {
        // A missing or header-only file is left for the caller's own checks.
        if (!IsUsableWav(wavPath))
            return;

        try
        {
            using var reader = new AudioFileReader(wavPath);
            if (reader.WaveFormat.Encoding == WaveFormatEncoding.Pcm
                && reader.WaveFormat.BitsPerSample == 16
                && reader.WaveFormat.Channels == 1)
            {
                return; // already mono PCM16
            }

            // Output goes to a sibling temp file because the reader still has the source open. The
            // reader is disposed before the move so the file can be replaced.
            var tmp = wavPath + ".norm.wav";
            ISampleProvider src = reader.ToSampleProvider();
            // Multi-channel audio is down-mixed to mono before ToWaveProvider16 converts the
            // samples to 16-bit.
            if (reader.WaveFormat.Channels > 1)
                src = src.ToMono();

            WaveFileWriter.CreateWaveFile(tmp, src.ToWaveProvider16());
            reader.Dispose();
            File.Move(tmp, wavPath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, keeping whatever file was already at wavPath.
            DebugLog.Info("Edge WAV normalize skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// A WAV counts as usable when it exists and is larger than a bare header.
    /// </summary>
    private static bool IsUsableWav(string path) => File.Exists(path) && new FileInfo(path).Length > 48;

    /// <summary>Forgets which languages have already been prewarmed.</summary>
    public static void ClearPrewarmCache()
    {
        // Locked because PrewarmCoreAsync reads and adds to the set from other threads.
        lock (prewarmedLanguages)
            prewarmedLanguages.Clear();
    }

    /// <summary>Background warm-up of the Edge voice service for a language (skipped on repeat).</summary>
    public static Task PrewarmAsync(string? languageTag = null, CancellationToken ct = default)
    {
        // A missing tag defaults to en-US. Trimming makes " ja-JP " and "ja-JP" map to the same
        // entry.
        var lang = string.IsNullOrWhiteSpace(languageTag) ? "en-US" : languageTag.Trim();
        lock (prewarmedLanguages)
        {
            // Fast path only. PrewarmCoreAsync checks again, because another prewarm may finish in
            // between.
            if (prewarmedLanguages.Contains(lang))
                return Task.CompletedTask;
        }

        return PrewarmCoreAsync(lang, ct);
    }

    /// <summary>Tries direct WAV with the prepared payload, then plain WAV, then MP3 converted to PCM16.</summary>
    private static async Task SynthesizeCoreAsync(string plain, string languageTag, bool studyLesson, string wavPath, CancellationToken ct)
    {
        var voiceName = EdgeTtsVoices.Resolve(languageTag);
        var prosodyRate = EdgeTtsVoices.ProsodyRate(studyLesson, languageTag);
        var configWav = GetWavConfig(voiceName, prosodyRate, studyLesson);
        var configMp3 = GetMp3Config(voiceName, prosodyRate, studyLesson);
        DebugLog.Info($"Edge TTS start: voice={voiceName}, rate={prosodyRate}, study={studyLesson}, chars={plain.Length}");

        // The payload may be SSML. The stripped plain text is used for the second and third
        // attempts, so a rejected SSML payload does not end the render.
        var payload = BuildSpeechPayload(plain, languageTag, prosodyRate, studyLesson);
        var stripped = TalkWithAiResponses.PreparePlainForTts(plain);

        // Each WAV attempt deletes the target first and counts as success only if the new file is
        // larger than 48 bytes.
        if (await TrySaveWavAsync(payload, wavPath, configWav, ct).ConfigureAwait(false))
            return;

        DebugLog.Info("Edge TTS empty — retrying plain with tech tokens.");
        if (await TrySaveWavAsync(stripped, wavPath, configWav, ct).ConfigureAwait(false))
            return;

        DebugLog.Info("Edge direct WAV empty — falling back to MP3 → PCM16.");
        // MP3 is the last resort. The exception thrown when it also fails is a SpeechTtsException,
        // which SynthesizeToWavAsync rethrows unchanged.
        if (!await TrySaveViaMp3Async(stripped, wavPath, configMp3, ct).ConfigureAwait(false))
        {
            DebugLog.Info("Edge TTS produced no usable WAV.");
            throw new SpeechTtsException(NetworkUtils.TtsUnavailableMessage());
        }
    }

    /// <summary>Lesson text with tech tokens is spoken plain; other text with tech tokens is wrapped in Edge SSML.</summary>
    private static string BuildSpeechPayload(string plain, string languageTag, string prosodyRate, bool studyLesson)
    {
        // Study lessons never get SSML. Text that would need it is flattened by ToPlain, and other
        // text gets the normal plain preparation.
        if (studyLesson)
        {
            if (!SpeechTechTokens.NeedsSsml(plain))
                return TalkWithAiResponses.PreparePlainForTts(plain);
            return SpeechTechTokens.ToPlain(plain);
        }

        if (!SpeechTechTokens.NeedsSsml(plain))
            return TalkWithAiResponses.PreparePlainForTts(plain);
        // Language and rate are passed into the SSML wrapper alongside the same rate in the
        // config.
        return SpeechTechTokens.WrapEdgeSsml(plain, languageTag, prosodyRate);
    }

    /// <summary>Lists voices, resolves the voice and renders one short probe.</summary>
    private static async Task PrewarmCoreAsync(string languageTag, CancellationToken ct)
    {
        lock (prewarmedLanguages)
        {
            if (prewarmedLanguages.Contains(languageTag))
                return;
        }

        // A zero timeout means a prewarm is skipped, not queued, when an utterance holds the gate.
        // Returning here is outside the try, so there is no release for a gate that was never
        // taken.
        if (!await speakGate.WaitAsync(0, ct).ConfigureAwait(false))
            return;

        try
        {
            try
            {
                // Checked again now that the gate is held, because a prewarm for this language may
                // have finished after the first check.
                lock (prewarmedLanguages)
                {
                    if (prewarmedLanguages.Contains(languageTag))
                        return;
                }

                // Offline or unmapped returns without marking the language, so a later call will
                // try again.
                if (!NetworkUtils.IsConnected())
                    return;
                if (!EdgeTtsVoices.HasMappedVoice(languageTag))
                    return;

                // Adds a 20-second cap on top of the caller's token. Hitting it raises
                // OperationCanceledException, which is logged as a cancelled prewarm.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(20));
                await SayIt.SayIt.ListVoicesAsync(cts.Token).ConfigureAwait(false);

                var voiceName = EdgeTtsVoices.Resolve(languageTag);
                // The probe uses the non-study rate and shares the WAV cache slot. It can
                // therefore replace the cached config of a real utterance that used a different
                // key.
                var config = GetWavConfig(voiceName, EdgeTtsVoices.ProsodyRate(false, null), false);
                // A GUID makes the probe file name unique, so parallel or leftover probes do not
                // collide.
                var probePath = Path.Combine(Path.GetTempPath(), $"bellalio_edge_prewarm_{Guid.NewGuid():N}.wav");
                try
                {
                    await SayIt.SayIt.SaveAsync("OK", probePath, config, cts.Token).ConfigureAwait(false);
                }
                finally
                {
                    // Errors while deleting the probe are ignored, so cleanup cannot turn a
                    // successful probe into a failure.
                    try
                    {
                        if (File.Exists(probePath))
                            File.Delete(probePath);
                    }
                    catch
                    {
                    }
                }

                // Marked only after both the voice listing and the probe succeed; any exception
                // leaves the language open to retry.
                lock (prewarmedLanguages)
                    prewarmedLanguages.Add(languageTag);

                DebugLog.Info($"Edge TTS prewarm OK ({languageTag}, voice={voiceName}).");
            }
            catch (OperationCanceledException)
            {
                DebugLog.Info("Edge TTS prewarm cancelled (" + languageTag + ").");
            }
            catch (Exception ex)
            {
                DebugLog.Info("Edge TTS prewarm skipped (" + languageTag + "): " + ex.Message);
            }
        }
        finally
        {
            speakGate.Release();
        }
    }

    private static async Task<bool> TrySaveWavAsync(string plain, string wavPath, SayItConfig configWav, CancellationToken ct)
    {
        // Deleting first makes IsUsableWav judge only this attempt's output.
        if (File.Exists(wavPath))
            File.Delete(wavPath);

        await SayIt.SayIt.SaveAsync(plain, wavPath, configWav, ct).ConfigureAwait(false);
        // A cancelled run is rejected even if SaveAsync returned normally, so it never counts as a
        // usable render.
        ct.ThrowIfCancellationRequested();
        return IsUsableWav(wavPath);
    }

    private static async Task<bool> TrySaveViaMp3Async(string plain, string wavPath, SayItConfig configMp3, CancellationToken ct)
    {
        // The temporary MP3 sits beside the target and is deleted in the finally whatever the
        // outcome.
        var tempMp3 = wavPath + ".edge.mp3";
        try
        {
            if (File.Exists(tempMp3))
                File.Delete(tempMp3);
            if (File.Exists(wavPath))
                File.Delete(wavPath);

            await SayIt.SayIt.SaveAsync(plain, tempMp3, configMp3, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // An MP3 under 128 bytes is treated as an empty render and is not decoded.
            if (!File.Exists(tempMp3) || new FileInfo(tempMp3).Length < 128)
                return false;

            // Decoding runs on the thread pool; the result must still exceed 48 bytes to count as
            // usable.
            await Task.Run(() => ConvertMp3ToWav(tempMp3, wavPath), ct).ConfigureAwait(false);
            return IsUsableWav(wavPath);
        }
        finally
        {
            try
            {
                if (File.Exists(tempMp3))
                    File.Delete(tempMp3);
            }
            catch
            {
            }
        }
    }

    private static SayItConfig GetWavConfig(string voice, string rate, bool studyLesson)
    {
        // Example: voice V, rate R and a non-study call give the key wav|V|R|False. Pitch is not
        // part of the key, so a pitch change only takes effect after InvalidateProsodyCache.
        var key = $"wav|{voice}|{rate}|{studyLesson}";
        lock (configLock)
        {
            if (cachedWavConfig != null && cachedWavKey == key)
                return cachedWavConfig;
            cachedWavKey = key;
            // The timeout is 120 for study lessons and 75 otherwise, in whatever unit SayIt's
            // WithTimeout uses.
            cachedWavConfig = new SayItConfig()
                .WithVoice(voice)
                .WithRate(rate)
                .WithPitch(EdgeTtsVoices.ProsodyPitch())
                .WithFormat(OutputFormat.Wav_24Khz_16Bit)
                .WithTimeout(studyLesson ? 120 : 75);
            return cachedWavConfig;
        }
    }

    private static SayItConfig GetMp3Config(string voice, string rate, bool studyLesson)
    {
        // Same scheme as GetWavConfig but with its own slot, so WAV and MP3 configs never evict
        // each other.
        var key = $"mp3|{voice}|{rate}|{studyLesson}";
        lock (configLock)
        {
            if (cachedMp3Config != null && cachedMp3Key == key)
                return cachedMp3Config;
            cachedMp3Key = key;
            cachedMp3Config = new SayItConfig()
                .WithVoice(voice)
                .WithRate(rate)
                .WithPitch(EdgeTtsVoices.ProsodyPitch())
                .WithFormat(OutputFormat.Mp3_24Khz_96Kbps)
                .WithTimeout(studyLesson ? 120 : 75);
            return cachedMp3Config;
        }
    }

    private static void ConvertMp3ToWav(string mp3Path, string wavPath)
    {
        // Decodes the MP3 and writes a 16-bit WAV at the decoded sample rate, down-mixed to mono
        // when needed.
        using (var reader = new AudioFileReader(mp3Path))
        {
            ISampleProvider src = reader.ToSampleProvider();
            if (reader.WaveFormat.Channels > 1)
                src = src.ToMono();
            WaveFileWriter.CreateWaveFile(wavPath, src.ToWaveProvider16());
        }
    }

    /// <summary>Clears SayIt voice-config cache (e.g. after Speaking speed or voice-lock change).</summary>
    public static void InvalidateProsodyCache()
    {
        // Clearing both slots forces the next Get*Config call to rebuild and pick up new rate,
        // voice and pitch values.
        lock (configLock)
        {
            cachedWavConfig = null;
            cachedMp3Config = null;
            cachedWavKey = "";
            cachedMp3Key = "";
        }
    }

    /// <summary>Wait until any in-flight Edge synthesis finishes.</summary>
    public static async Task WaitUntilIdleAsync(CancellationToken ct = default)
    {
        try
        {
            // Acquires the gate and releases it at once, so success means nothing held it at that
            // moment. A 30-second timeout is only logged, and cancellation is swallowed, so this
            // method does not throw for either.
            if (await speakGate.WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false))
                speakGate.Release();
            else
                DebugLog.Info("Edge TTS WaitUntilIdle timed out — continuing anyway.");
        }
        catch (OperationCanceledException)
        {
        }
    }
}
