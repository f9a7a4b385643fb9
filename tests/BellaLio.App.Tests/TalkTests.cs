/*
 * Exercises the talk-with-AI speech path end to end and in parts. One test runs a full session
 * against a private copy of the avatar player: it points the Unity config at that copy, drives the
 * page flow, then polls the player's log until it reports playing a WAV. The other tests call the
 * chunking, text, voice, SSML, WAV and dictation pieces directly with generated inputs. Tests that
 * change process-wide settings (the Unity player folder, the reachability hostname, dictation
 * event handlers) put them back in finally blocks, because AppServices and those settings are
 * shared with every other test in the run.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Xunit;

namespace BellaLio.App.Tests;

/// <summary>
/// Talk with AI: an AI reply spoken to a WAV (EdgeTtsSpeech through the SayIt stand-in, espeak-ng)
/// and handed to the avatar player; the chunking, text and SSML rules the speech path rests on;
/// voice input failing without a host.
/// </summary>
public class TalkTests
{
    /// <summary>
    /// The config is swapped before anything else so the launch runs the copied executable. The
    /// steps inside the try follow the page flow in order: begin the coordinator session, start a
    /// fresh talk chat, switch talk mode on, launch the player and wait for it, mark it ready, then
    /// send.
    /// </summary>
    [Fact]
    public async Task TalkReplyIsSpokenToAWavThatTheAvatarPlayerPlays()
    {
        await StandIn.SignInNewUserAsync();
        var player = PrivatePlayerCopy();
        var unity = AppServices.Config.Unity;
        // The old folder and executable name are kept so the finally block can restore the shared
        // config for later tests.
        var (oldFolder, oldExe) = (unity.PlayerFolder, unity.ExecutableName);
        unity.PlayerFolder = player;
        unity.ExecutableName = "avatar-player";
        var chat = AppServices.Chat;
        try
        {
            // UnityTalkPage: OnNavigatedTo, then StartSessionAsync; then the chat overlay's send.
            UnityTalkSpeechCoordinator.BeginSession();
            chat.NewTalkChat();
            chat.TalkWithAiMode = true;
            // The timestamp is taken before the launch and handed to the ready wait, which allows
            // 20 seconds.
            var startedAt = DateTimeOffset.UtcNow;
            await AppServices.Unity.LaunchTalkModeAsync("actraa");
            await AppServices.Unity.WaitForAvatarReadyAsync(startedAt, TimeSpan.FromSeconds(20));
            await UnityTalkSpeechCoordinator.MarkReadyAndSpeakAsync();
            await chat.SendMessageAsync("What is photosynthesis?");

            // Group 1 captures the WAV path and group 2 the reported duration in seconds. The
            // sample rate, channel count and bit depth must match the log line exactly, and
            // WaitForLogLineAsync throws if no match appears within 60 seconds.
            var playing = await WaitForLogLineAsync(Path.Combine(player, "ipc", "unity_player.log"),
                new Regex(@"Playing (\S+\.wav) \(([\d.]+) s, 24000 Hz, 1 ch, 16-bit\)"), TimeSpan.FromSeconds(60));
            var wav = playing.Groups[1].Value;
            // The file must sit in the copied player's own tts folder, and its first four bytes
            // must be the RIFF tag of a WAV container.
            Assert.Equal(Path.Combine(player, "tts"), Path.GetDirectoryName(wav));
            Assert.Equal("RIFF", Encoding.ASCII.GetString(File.ReadAllBytes(wav), 0, 4));
            // The invariant culture is used so that a comma-decimal locale cannot misread the dot
            // the log writes.
            Assert.True(double.Parse(playing.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) > 0.3);
        }
        finally
        {
            // Teardown runs even when an assertion fails. Speech, talk mode and the coordinator
            // are stopped before the player is shut down, then the config is put back and the temp
            // folder is removed, with any delete error swallowed.
            await AppServices.Speech.EndTalkSessionAsync();
            chat.TalkWithAiMode = false;
            UnityTalkSpeechCoordinator.Cancel();
            AppServices.Unity.Shutdown();
            (unity.PlayerFolder, unity.ExecutableName) = (oldFolder, oldExe);
            try { Directory.Delete(player, true); } catch { }
        }
    }

    /// <summary>SpeechService's split while the avatar runs: 1 sentence, then 2 a bubble, a short tail joins the bubble before, at most 32.</summary>
    [Theory]
    [InlineData(4, 10, new[] { 4 })]                // 40 words: spoken whole
    [InlineData(7, 10, new[] { 1, 2, 2, 2 })]
    [InlineData(14, 5, new[] { 1, 2, 2, 2, 2, 2, 3 })] // last 5-word sentence joins the bubble before
    [InlineData(70, 10, null)]                       // 36 bubbles capped at 32
    public void AvatarChunksFollowTheSentenceRules(int sentences, int wordsEach, int[]? sentencesPerChunk)
    {
        // Sentences builds numbered words such as s3w7, so the only dots in the text are sentence
        // ends and SentenceCount can count sentences by dots.
        var text = Sentences(sentences, wordsEach);

        var chunks = TtsSpeakChunks.SplitForAvatarSpeak(text);

        // Rejoining the chunks with single spaces must give back the input, so splitting and
        // capping may regroup sentences but never drop, reorder or alter text.
        Assert.Equal(text, string.Join(" ", chunks));
        if (sentencesPerChunk is null)
        {
            // For the capped row only the count and the one-sentence first chunk are checked; the
            // join check above shows the extra sentences were folded into the 32 chunks rather
            // than lost.
            Assert.Equal(TtsSpeakChunks.AvatarMaxChunks, chunks.Count);
            Assert.Equal(1, SentenceCount(chunks[0]));
            return;
        }
        Assert.Equal(sentencesPerChunk, chunks.Select(SentenceCount));
    }

    /// <summary>SpeechService's split for local playback: the first piece closes at 18 words, later ones hold up to 85.</summary>
    [Theory]
    [InlineData(4, 10, new[] { 40 })]
    [InlineData(7, 10, new[] { 20, 50 })]
    [InlineData(20, 10, new[] { 20, 80, 80, 20 })]
    public void SequentialChunksFollowTheWordLimits(int sentences, int wordsEach, int[] wordsPerChunk)
    {
        // Worked case for the third row: 20 sentences of 10 words make 200 words. The first piece
        // closes after the second sentence (20 words, past 18). Each later piece takes eight
        // sentences (80 words), since a ninth would make 90, over 85. That leaves 20 words for the
        // last piece.
        var text = Sentences(sentences, wordsEach);

        var chunks = TtsSpeakChunks.SplitForSequentialSpeak(text);

        Assert.Equal(text, string.Join(" ", chunks));
        // Words are counted by splitting on single spaces, which matches how Sentences joins them.
        Assert.Equal(wordsPerChunk, chunks.Select(c => c.Split(' ').Length));
    }

    /// <summary>What every chunk goes through before it reaches a voice (SpeechEmojiFilter, SpeechTechTokens).</summary>
    [Theory]
    [InlineData("I use C# and F# on .NET Core", "I use C sharp and F sharp on dot NET Core")]
    [InlineData("ASP.NET talks to Node.js", "ASP dot NET talks to Node dot js")]
    [InlineData("Hello 👋🏽 there ✨ friend", "Hello there friend")]
    [InlineData("Hi (waving hand) class, [waving hand emoji] welcome", "Hi class, welcome")]
    [InlineData("That is done.Next we start", "That is done. Next we start")]
    [InlineData("Intro\n\n-----\n\nBody", "Intro Body")]
    public void TextIsMadeSpeakableBeforeSynthesis(string reply, string spoken)
    {
        // The rows cover tech tokens spelled out, emoji and written emoji descriptions removed, a
        // missing space after a sentence dot put back, and a horizontal rule with its blank lines
        // collapsed into one space.
        Assert.Equal(spoken, TalkWithAiResponses.PreparePlainForTts(reply));
    }

    /// <summary>The reply's script picks the speech language (SpeechService), which picks the Edge voice; no voice means no Edge attempt.</summary>
    [Theory]
    [InlineData("Plants make sugar from light.", "en-IN-PrabhatNeural")]
    [InlineData("पौधे प्रकाश से भोजन बनाते हैं।", "hi-IN-MadhurNeural")]
    [InlineData("こんにちは、げんきですか。", "ja-JP-KeitaNeural")]
    [InlineData("Растения делают сахар из света.", "ru-RU-DmitryNeural")]
    [InlineData("พืชสร้างน้ำตาลจากแสง", null)]
    public void ReplyLanguagePicksTheEdgeVoice(string reply, string? voice)
    {
        // No explicit language is passed and en-US is the fallback, so the tag comes from the
        // reply's script. The English row maps to the en-IN voice, and Thai gets no mapped voice.
        var tag = SpeechTextLanguage.ResolveForTts(reply, null, "en-US");

        // HasMappedVoice must agree with the row's expectation in both directions; Resolve is
        // checked only when a voice exists.
        Assert.Equal(voice != null, EdgeTtsVoices.HasMappedVoice(tag));
        if (voice != null)
            Assert.Equal(voice, EdgeTtsVoices.Resolve(tag));
    }

    /// <summary>
    /// Pointing the reachability check at host.invalid, a reserved name that never resolves, makes
    /// the connectivity check fail before any synthesis.
    /// </summary>
    [Fact]
    public async Task EdgeSpeechRefusesWhenTheConnectivityCheckFails()
    {
        var wav = Path.Combine(Path.GetTempPath(), $"talk_{Guid.NewGuid():N}.wav");
        Uno.WinRTFeatureConfiguration.NetworkInformation.ReachabilityHostname = "host.invalid";
        try
        {
            var ex = await Assert.ThrowsAsync<SpeechTtsException>(() =>
                EdgeTtsSpeech.SynthesizeToWavAsync("Hello there.", "en-US", false, wav));
            Assert.Contains("No internet", ex.Message);
            // A refused request must leave no WAV behind at the target path.
            Assert.False(File.Exists(wav));
        }
        finally
        {
            // ReachabilityHostname is a static shared by the whole process, so it is reset to the
            // API host for the tests that follow.
            Uno.WinRTFeatureConfiguration.NetworkInformation.ReachabilityHostname =
                new Uri(AppServices.Config.ApiBaseUrl).Host;
        }
    }

    /// <summary>Windows voices get only the SSML they accept, well-formed, in the applied voice's language.</summary>
    [Fact]
    public void WindowsSsmlIsWellFormedAndKeepsOnlyTagsWindowsReads()
    {
        var reply = new ChatMessage
        {
            Role = "assistant",
            Content = "Tom & Jerry are back. Let's begin.",
            TalkSpokenSsml = "<speak><emotion type='happy'>Tom &amp; Jerry are back.</emotion> <prosody rate='90%'>Let's begin.</prosody></speak>",
        };

        // TryBuild turns the stored TalkSpokenSsml into Windows SSML for the given voice language.
        // The emotion element is not in the allowed set, so the element check below fails if it
        // survives.
        Assert.True(WindowsTalkSsml.TryBuild(reply, "en-GB", out var ssml));
        var doc = XDocument.Parse(ssml);
        // The root's xml:lang is the language passed in, en-GB, and not anything taken from the
        // reply.
        Assert.Equal("en-GB", doc.Root!.Attribute(XNamespace.Xml + "lang")!.Value);
        Assert.All(doc.Root.Descendants(), e => Assert.Contains(e.Name.LocalName, new[] { "prosody", "break", "say-as", "phoneme" }));
        // The escaped ampersand in the input comes back as a plain ampersand in the parsed text,
        // which shows the output stays escaped and well-formed.
        Assert.Contains("Tom & Jerry are back.", doc.Root.Value);

        // ForPlain escapes a raw < and & itself, so the result parses and its text round-trips
        // unchanged.
        var plain = XDocument.Parse(WindowsTalkSsml.ForPlain("x < y & z", "hi-IN"));
        Assert.Equal("x < y & z", plain.Root!.Value);
    }

    /// <summary>Study lessons read by the avatar: the whole lesson replaces a teaser, capped at 900 words at a sentence end.</summary>
    [Theory]
    [InlineData(null)]
    [InlineData("<speak>Today we look at cells.</speak>")]
    public void StudyLessonSpeechIsTheWholeLessonCapped(string? serverSsml)
    {
        // Once the bold markers are gone each point is 12 words, and the heading adds one. So 74
        // points come to 889 words and a 75th would reach 901, which puts a 900-word cap at a
        // sentence end inside the Point 70 to 80 window the assertions check.
        var lesson = "## Cells\n\n" + string.Join("\n\n", Enumerable.Range(1, 100).Select(i =>
            $"**Point {i}** is about cells and the parts they hold inside them."));

        // Both rows, with and without server SSML, must speak the whole lesson and not the
        // server's teaser sentence.
        var msg = StudyTalkSpeech.BuildAvatarMessage(lesson, new StudySession { Language = "English" }, serverSsml);

        Assert.NotNull(msg.TalkSpokenSsml);
        Assert.Contains("<prosody rate='", msg.TalkSpokenSsml);
        var spoken = msg.TalkSpokenDisplayText!;
        Assert.DoesNotContain("*", spoken);
        Assert.DoesNotContain("#", spoken);
        Assert.True(spoken.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 900);
        Assert.StartsWith("Cells", spoken);
        // Trailing dots are trimmed before the check so the last sentence may end with or without
        // its period.
        Assert.EndsWith("inside them", spoken.TrimEnd('.'));
        Assert.Contains("Point 70 ", spoken);
        Assert.DoesNotContain("Point 80 ", spoken);
        Assert.DoesNotContain("Today we look", spoken);
    }

    /// <summary>WAVs from the Windows voices are trimmed of leading silence, mixed to mono and boosted; a silent file is left alone.</summary>
    [Theory]
    [InlineData(2, 1200, 2400)]
    [InlineData(1, 1200, 0)]
    public void WindowsWavIsPreparedForTheAvatar(int channels, int silentFrames, int loudFrames)
    {
        const int rate = 24000;
        var path = Path.Combine(Path.GetTempPath(), $"talk_{Guid.NewGuid():N}.wav");
        // Samples of 100 form the quiet lead-in and samples of 10000 the loud part; the second row
        // has no loud part at all.
        var frames = Enumerable.Repeat((short)100, silentFrames).Concat(Enumerable.Repeat((short)10000, loudFrames)).ToArray();
        WriteWav(path, frames, channels, rate);
        // The original bytes are kept to prove that the all-quiet file is not rewritten.
        var before = File.ReadAllBytes(path);
        try
        {
            WavPostProcessor.ProcessForUnity(path);

            var after = File.ReadAllBytes(path);
            if (loudFrames == 0)
            {
                Assert.Equal(before, after);
                return;
            }
            // Byte 22 of the canonical 44-byte header is the channel count, so a value of 1 means
            // the file was mixed to mono.
            Assert.Equal(1, BitConverter.ToInt16(after, 22));
            // After the header only the loud frames remain, at two bytes each. For the first row
            // that is 44 + 2400 × 2 = 4844 bytes, so all 1200 quiet frames were cut.
            Assert.Equal(44 + loudFrames * 2, after.Length);
            Assert.True(BitConverter.ToInt16(after, 44) < 10000);              // faded in
            Assert.Equal(13500, BitConverter.ToInt16(after, after.Length - 2)); // 1.35 gain
            // The duration is data frames over the rate: 2400 / 24000 = 0.1 seconds, compared to
            // three decimals.
            Assert.Equal(loudFrames / (float)rate, WavPostProcessor.GetDurationSec(path), 3);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>Windows speech recognition has no host here: the mic fails and dictation is left stopped.</summary>
    [Fact]
    public async Task DictationFailsWithoutAHostAndStaysStopped()
    {
        var dictation = AppServices.Speech.Dictation;
        var states = new List<bool>();
        dictation.ListeningStateChanged += states.Add;
        try
        {
            // Prewarm is awaited first so that the failure being checked is the one from
            // StartAsync itself.
            await dictation.PrewarmAsync();
            await Assert.ThrowsAnyAsync<Exception>(() => dictation.StartAsync("draft"));

            Assert.False(dictation.IsListening);
            // Either no state change was raised, or the last one reported not listening.
            Assert.True(states.Count == 0 || !states[^1]);
        }
        finally
        {
            // The handler is removed because Dictation belongs to the shared AppServices and would
            // otherwise keep feeding this list.
            dictation.ListeningStateChanged -= states.Add;
        }
    }

    private static string Sentences(int count, int wordsEach) =>
        string.Join(" ", Enumerable.Range(1, count).Select(s =>
            string.Join(" ", Enumerable.Range(1, wordsEach).Select(w => $"s{s}w{w}")) + "."));

    /// <summary>
    /// This counts dots, which works as a sentence count only because the generated words contain
    /// none.
    /// </summary>
    private static int SentenceCount(string chunk) => chunk.Count(c => c == '.');

    /// <summary>
    /// Writes a canonical PCM WAV: a 44-byte header followed by 16-bit samples, with each frame
    /// value repeated once per channel so all channels are identical. For 2 channels and 3600
    /// frames the data size is 3600 × 2 × 2 = 14400, and the RIFF size field is 36 + 14400.
    /// </summary>
    private static void WriteWav(string path, short[] frames, int channels, int rate)
    {
        using var w = new BinaryWriter(File.Create(path));
        var data = frames.Length * 2 * channels;
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + data);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)channels);
        w.Write(rate);
        w.Write(rate * 2 * channels);
        w.Write((short)(2 * channels));
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(data);
        foreach (var f in frames)
            for (var c = 0; c < channels; c++)
                w.Write(f);
    }

    /// <summary>A private copy of stubs/avatar-player, so the ipc/ and tts/ folders are this test's own.</summary>
    private static string PrivatePlayerCopy()
    {
        // Walks up from the test output folder until a stubs/avatar-player/avatar-player file
        // appears; NotNull fails the test if the root is reached first.
        var source = new DirectoryInfo(AppContext.BaseDirectory);
        while (source != null && !File.Exists(Path.Combine(source.FullName, "stubs", "avatar-player", "avatar-player")))
            source = source.Parent;
        Assert.NotNull(source);
        // A fresh GUID-named temp folder for each run holds only the copied executable.
        var dir = Path.Combine(Path.GetTempPath(), $"talk-player-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(source!.FullName, "stubs", "avatar-player", "avatar-player"), Path.Combine(dir, "avatar-player"));
        return dir;
    }

    /// <summary>
    /// Polls every 100 ms and rereads the whole log each time, because the player writes it from
    /// another process and the line may arrive at any point before the deadline.
    /// </summary>
    private static async Task<Match> WaitForLogLineAsync(string log, Regex line, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(log))
            {
                var m = line.Match(await File.ReadAllTextAsync(log));
                if (m.Success)
                    return m;
            }
            await Task.Delay(100);
        }
        // The timeout message carries the log contents, or a note that no log exists, so a failure
        // shows what the player did.
        throw new TimeoutException($"No line matching {line} in {log}:\n" + (File.Exists(log) ? File.ReadAllText(log) : "(no log)"));
    }
}
