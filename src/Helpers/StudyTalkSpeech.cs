/*
 * Turns a study lesson's markdown into an assistant chat message carrying spoken SSML and spoken
 * plain text, then plays it through the speech service. Building the message also switches the
 * app's speech language to the session's language. SSML is taken from the server or the display
 * text; otherwise it is built from plain lesson text, and the spoken text is capped. Speaking is
 * skipped when nothing is speakable. It may first wait for the Unity avatar, and the wait and the
 * speech share one ten-minute token.
 */
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>Builds spoken SSML for study lessons.</summary>
public static class StudyTalkSpeech
{
    public static async Task SpeakAvatarAsync(
        string displayMarkdown,
        StudySession session,
        string? serverSsml = null,
        string? fallbackPlain = null,
        bool waitForUnity = true)
    {
        var msg = BuildAvatarMessage(displayMarkdown, session, serverSsml, fallbackPlain);
        if (!CanSpeak(msg))
        {
            DebugLog.Info("Study avatar speak skipped: no speakable SSML/plain.");
            return;
        }

        try
        {
            // Called again in finally so the input mode is set after speech too. Failures are
            // swallowed so they never stop speech.
            UnityAvatarBridge.PreferTalkChromeInput();
        }
        catch
        {
        }

        // The ten-minute limit covers both the readiness wait and the speaking.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        try
        {
            // Speech starts only after the wait on Unity, so the avatar is ready for its start.
            if (waitForUnity && !AppServices.Unity.IsRunning)
                await StudyUnityTalkReadiness.WaitUntilReadyAsync(cts.Token).ConfigureAwait(false);
            await AppServices.Speech.SpeakTalkMessageAsync(msg, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            DebugLog.Info("Study avatar speak timed out or was cancelled.");
            // Stops any playback already started; a failure to stop is ignored.
            try { await AppServices.Speech.StopAssistantPlaybackAsync().ConfigureAwait(false); } catch { }
        }
        catch (Exception ex)
        {
            DebugLog.Error("Study avatar speak failed.", ex);
            try { await AppServices.Speech.StopAssistantPlaybackAsync().ConfigureAwait(false); } catch { }
        }
        finally
        {
            try
            {
                UnityAvatarBridge.PreferTalkChromeInput();
            }
            catch
            {
            }
        }
    }

    public static ChatMessage BuildAvatarMessage(
        string displayMarkdown,
        StudySession session,
        string? serverSsml = null,
        string? fallbackPlain = null)
    {
        // Align app speech language with the session before spoken SSML is built.
        var lang = SpeechLanguages.TagForName(StudySessionLanguages.SpeechLanguageName(session));
        // This is a side effect on the shared speech service, and it happens even when the message
        // is only built and never spoken.
        AppServices.Speech.ApplySpeechLanguage(lang);

        var plain = fallbackPlain?.Trim() ?? "";
        var ssml = TalkWithAiResponses.PickAvatarSpeakSsml(serverSsml, displayMarkdown, plain);
        // When the chosen SSML has nothing to say, SSML is rebuilt from the lesson's plain text,
        // or from the caller's fallback when that is blank.
        if (!TalkWithAiResponses.HasSpeakableSsmlContent(ssml))
        {
            var basis = FirstNonEmpty(
                StudyTalkSsml.LessonPlainForSpeech(displayMarkdown),
                plain);
            if (!string.IsNullOrWhiteSpace(basis))
            {
                basis = StudyTalkSsml.CapPlainForAvatarSpeech(basis);
                ssml = StudyTalkSsml.SpeakPlainToSsml(basis, lang: lang);
            }
        }

        string? spokenPlain;
        // With usable SSML, the shown text is the SSML stripped to plain, so it matches what is
        // spoken. Without it, the same plain sources are used instead.
        if (!TalkWithAiResponses.HasSpeakableSsmlContent(ssml))
            spokenPlain = FirstNonEmpty(StudyTalkSsml.LessonPlainForSpeech(displayMarkdown), plain) ?? "";
        else
            spokenPlain = TalkWithAiResponses.StripSsmlToPlain(ssml).Trim();
        spokenPlain = string.IsNullOrWhiteSpace(spokenPlain)
            ? spokenPlain
            : StudyTalkSsml.CapPlainForAvatarSpeech(spokenPlain);

        return new ChatMessage
        {
            Role = "assistant",
            Content = displayMarkdown,
            TalkSpokenDisplayText = spokenPlain,
            TalkSpokenSsml = TalkWithAiResponses.HasSpeakableSsmlContent(ssml) ? ssml : null
        };
    }

    public static bool CanSpeak(ChatMessage msg) =>
        StudyTalkSsml.HasSpeakableContent(msg.TalkSpokenSsml) ||
        !string.IsNullOrWhiteSpace(msg.TalkSpokenDisplayText);

    /// <summary>
    /// Returns the first value that is not blank, trimmed. Returns null when every value is null or
    /// whitespace.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return null;
    }
}
