/*
 * Holds the state for one lesson screen. Bind looks up the nav's session and point in
 * StudySessionStore and saves the resume index, and the other members read that state. Lesson
 * content comes from a nav-keyed cache, or else from AppServices.StudyLearn, and doubts add user
 * and reply messages to a per-point thread in the store. Navigation builds new nav objects that
 * carry over model, Unity and talk settings, and it calls the shell only after trying to stop
 * assistant audio. Call Bind first, since _nav starts as null.
 */
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public sealed class StudyLessonController
{
    private readonly MainWindow _shell;
    /// <summary>
    /// Stays null until Bind runs, so Nav, DoubtMessages, WithPhase and WithPoint need Bind to have
    /// been called.
    /// </summary>
    private StudyLessonNav _nav = null!;
    private StudySession? _session;
    private StudyMasterPoint? _point;

    public StudyLessonController(MainWindow shell) => _shell = shell;

    public StudyLessonNav Nav => _nav;
    public StudySession? Session => _session;
    public StudyMasterPoint? Point => _point;

    public void Bind(StudyLessonNav nav)
    {
        _nav = nav;
        _session = StudySessionStore.Get(nav.SessionId);
        // A negative or out-of-range index leaves _point null, and then IsValid is false. For
        // example, with 3 points, index 3 gives null.
        _point = _session != null && nav.PointIndex >= 0 && nav.PointIndex < _session.Points.Count
            ? _session.Points[nav.PointIndex]
            : null;
        // The resume index is saved whenever the session exists, even if the index matched no
        // point.
        if (_session != null)
        {
            _session.ResumePointIndex = nav.PointIndex;
            StudySessionStore.Update(_session);
        }
    }

    public bool IsValid => _session != null && _point != null;

    /// <summary>
    /// A missing session or an unknown or null route id falls through to "Courses".
    /// </summary>
    public string ToolLabel => _session?.ToolRouteId switch
    {
        "learn_lang" => "Language Courses",
        "syllabus_path" => "MyBook",
        _ => "Courses",
    };

    public string Breadcrumb => _point == null
        ? ""
        : $"{_point.Chapter} → {_point.SubPoint}";

    public IReadOnlyList<StudyDoubtMessage> DoubtMessages =>
        StudySessionStore.GetDoubtThread(_nav.SessionId, _nav.PointIndex);

    /// <summary>
    /// Keeps the same point, so unlike WithPoint it leaves the doubt thread alone.
    /// </summary>
    public StudyLessonNav WithPhase(StudyLessonPhase phase) => new()
    {
        SessionId = _nav.SessionId,
        PointIndex = _nav.PointIndex,
        Phase = phase,
        Model = _nav.Model,
        UnityMode = _nav.UnityMode,
        TalkWithAiMode = _nav.TalkWithAiMode,
    };

    public async Task<StudyLearnService.LessonReply> FetchPhaseContentAsync(CancellationToken ct = default)
    {
        if (_session == null || _point == null)
        {
            throw new InvalidOperationException("Lesson not found.");
        }

        // A cache hit skips the service call. Only a fetch that completes gets stored, so a thrown
        // fetch caches nothing.
        var cached = StudyLessonContentCache.TryGet(_nav);
        if (cached != null)
        {
            return cached;
        }

        // Explanation and any other phase value map to "explanation".
        var phase = _nav.Phase switch
        {
            StudyLessonPhase.Practice => "practice",
            StudyLessonPhase.Summary => "summary",
            _ => "explanation",
        };
        var keyword = StudyLessonKeywords.Build(
            _session,
            _point,
            _nav.Phase,
            _nav.TalkWithAiMode,
            "");
        var reply = await AppServices.StudyLearn.FetchLessonAsync(
            _session,
            _point,
            phase,
            keyword,
            _nav.TalkWithAiMode,
            ct);
        StudyLessonContentCache.Put(_nav, reply);
        return reply;
    }

    public async Task<StudyLearnService.LessonReply> SendDoubtAsync(
        string text,
        CancellationToken ct = default)
    {
        if (_session == null || _point == null)
        {
            throw new InvalidOperationException("Lesson not found.");
        }

        // The user message is stored before the keyword is built, so the thread passed to
        // BuildKeyword already ends with it. If the fetch throws, that message stays in the thread
        // with no reply.
        StudySessionStore.AddDoubtMessage(
            _nav.SessionId,
            _nav.PointIndex,
            new StudyDoubtMessage { Text = text, IsUser = true });

        var keyword = StudyDoubtTranscript.BuildKeyword(
            StudySessionStore.GetDoubtThread(_nav.SessionId, _nav.PointIndex),
            text);
        // The language lock is appended after a blank line, and only when it has non-whitespace
        // text.
        var doubtLock = StudyLessonKeywords.LanguageLockFor(_session);
        if (!string.IsNullOrWhiteSpace(doubtLock))
        {
            keyword = keyword + "\n\n" + doubtLock;
        }

        var reply = await AppServices.StudyLearn.FetchLessonAsync(
            _session,
            _point,
            "doubt",
            keyword,
            _nav.TalkWithAiMode,
            ct);
        StudySessionStore.AddDoubtMessage(
            _nav.SessionId,
            _nav.PointIndex,
            new StudyDoubtMessage { Text = reply.DisplayText, IsUser = false });
        return reply;
    }

    public void NavigatePhase(StudyLessonPhase phase)
    {
        // Returns at once; the shell is called only after the audio-stop attempt ends.
        _ = NavigateAfterTrainerAudioStopAsync(() =>
        {
            if (_nav.UnityMode != null)
            {
                _shell.GoStudyUnity(WithPhase(phase));
            }
            else
            {
                _shell.GoStudyLesson(WithPhase(phase));
            }
        });
    }

    /// <summary>Point test for the current session chapter/sub-point.</summary>
    public void StartTopicTest()
    {
        if (_session == null || _point == null) return;
        var topic = $"{_session.Topic} — {_point.Chapter}: {_point.SubPoint}";
        // The test id is the current Unix time in milliseconds, as a string.
        var testId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        string? bridge = null;
        // Both branches use the same bridge call; any other session gets a null bridge.
        if (StudySessionLanguages.IsLearnLang(_session))
            bridge = StudySessionLanguages.BridgeLanguage(_session);
        else if (StudySessionLanguages.UsesMyBookBridgeMode(_session))
            bridge = StudySessionLanguages.BridgeLanguage(_session);
        // With level fixed at 5, qCount = Clamp(7, 5, 8) = 7.
        var level = 5;
        var qCount = Math.Clamp(level + 2, 5, 8);
        TestSessionStore.Create(
            testId,
            topic,
            10,
            qCount,
            "mixed",
            _session.Id,
            _nav.PointIndex,
            bridge,
            qCount);
        _shell.GoTestExam(testId);
    }

    public void GoSyllabus()
    {
        if (_session != null)
        {
            _shell.GoStudySyllabus(_session.Id);
        }
    }

    public void GoModelSelect()
    {
        if (_session == null)
        {
            return;
        }

        _shell.GoStudyModelSelect(new StudyModelSelectNav
        {
            SessionId = _session.Id,
            PointIndex = _nav.PointIndex,
        });
    }

    public StudyLessonNav WithPoint(int pointIndex, StudyLessonPhase phase = StudyLessonPhase.Explanation)
    {
        // Moving to another point drops the old point's doubt thread. This happens when the nav is
        // built, even if it is never used.
        if (_nav.PointIndex != pointIndex)
        {
            StudySessionStore.ClearDoubtThread(_nav.SessionId, _nav.PointIndex);
        }

        return new StudyLessonNav
        {
            SessionId = _nav.SessionId,
            PointIndex = pointIndex,
            Phase = phase,
            Model = _nav.Model,
            UnityMode = _nav.UnityMode,
            TalkWithAiMode = _nav.TalkWithAiMode,
        };
    }

    public void NavigatePoint(int pointIndex, StudyLessonPhase phase = StudyLessonPhase.Explanation)
    {
        // Built before the audio stops, so the old thread is already cleared by the time the shell
        // navigates.
        var nav = WithPoint(pointIndex, phase);
        _ = NavigateAfterTrainerAudioStopAsync(() =>
        {
            if (_nav.UnityMode != null)
            {
                _shell.GoStudyUnity(nav);
            }
            else
            {
                _shell.GoStudyLesson(nav);
            }
        });
    }

    private static async Task NavigateAfterTrainerAudioStopAsync(Action navigate)
    {
        try
        {
            // Waits up to 1.5 seconds. A timeout or any other error falls through to the quiet
            // stop.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
            // ConfigureAwait(true) resumes on the captured context, so navigate runs where the
            // caller started.
            await AppServices.Speech.StopAssistantPlaybackAndDrainAsync(cts.Token)
                .ConfigureAwait(true);
        }
        catch
        {
            try
            {
                AppServices.Speech.StopAssistantPlaybackQuiet();
            }
            catch
            {
                // best-effort before navigation
            }
        }

        // Runs whether or not the audio stopped.
        navigate();
    }

    public async Task SpeakIfNeededAsync(StudyLearnService.LessonReply reply)
    {
        // Speaks only in talk-with-AI mode and only for a bound, valid lesson.
        if (!_nav.TalkWithAiMode || _session == null || _point == null)
        {
            return;
        }

        await SpeakAvatarAsync(reply).ConfigureAwait(false);
    }

    private async Task SpeakAvatarAsync(StudyLearnService.LessonReply reply)
    {
        if (_session == null || _point == null)
        {
            return;
        }

        // Plain text built from topic, chapter and sub-point, passed along with the reply's SSML
        // and display text.
        var plain = StudyLessonSpeech.FallbackPlain(
            _session.Topic,
            _point.Chapter,
            _point.SubPoint,
            null);
        await StudyTalkSpeech.SpeakAvatarAsync(
            reply.DisplayText,
            _session,
            reply.SpokenSsml,
            plain).ConfigureAwait(false);
    }
}
