using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Xunit;

namespace BellaLio.App.Tests;

/// <summary>
/// Courses, MyBook and Language Courses: each job run as its pages run it (StudyEntryHelper,
/// StudyLessonController, StudySessionStore and the certificate services) on the stand-in server,
/// then the syllabus parsing and lesson flow rules those runs rest on.
/// </summary>
public class StudyTests
{
    /// <summary>The lesson page's controller, bound as StudyLessonPage binds it (no window: no navigation).</summary>
    private static StudyLessonController Lesson(int sessionId, int pointIndex, StudyLessonPhase phase)
    {
        // The constructor gets null, so a step that needs that argument fails; StartTopicTest
        // below reaches one, which is why that test catches a NullReferenceException.
        var controller = new StudyLessonController(null!);
        // Each call builds a new controller, so doubt messages held by the controller last only as
        // long as the test keeps that instance, as the doubt tests do with one variable.
        controller.Bind(new StudyLessonNav
        {
            SessionId = sessionId,
            PointIndex = pointIndex,
            Phase = phase,
            Model = "Texiq AI",
            UnityMode = null,
            TalkWithAiMode = false,
        });
        return controller;
    }

    /// <summary>StudyMasterHomePage.StartCourseAsync: the typed topic, one language for both arguments.</summary>
    private static Task<int> NewCourseAsync(string topic) =>
        StudyEntryHelper.CreateStudySessionAsync("study_master", "StudyMaster", topic, "English", "English");

    // ── Jobs, run as the pages run them ──

    [Fact]
    public async Task CourseOnATypedTopicGetsSyllabusLessonPracticeAndAnsweredDoubt()
    {
        await StandIn.SignInNewUserAsync();
        // Signing in must come first, since creating the course asks the server for a syllabus as
        // the signed-in user.
        var id = await NewCourseAsync("Photosynthesis");

        var session = StudySessionStore.Get(id)!;
        // More than one point shows that the syllabus reply was parsed into several sub-points,
        // not kept as a single fallback point.
        Assert.True(session.Points.Count > 1);
        Assert.Contains(ToolHistoryStore.LoadStudyMaster(), h => h.SessionId == id);

        // The explanation for point 0 must name that point's sub-point and must not be text that
        // IsFailureText would hide.
        var lesson = await Lesson(id, 0, StudyLessonPhase.Explanation).FetchPhaseContentAsync();
        Assert.Contains(session.Points[0].SubPoint, lesson.DisplayText);
        Assert.False(StudyApiResponses.IsFailureText(lesson.DisplayText));

        var practice = await Lesson(id, 0, StudyLessonPhase.Practice).FetchPhaseContentAsync();
        Assert.StartsWith("## Practice", practice.DisplayText);

        var doubt = Lesson(id, 0, StudyLessonPhase.Doubt);
        // One doubt adds two thread entries, the question and then the reply, hence IsUser true
        // then false.
        var answer = await doubt.SendDoubtAsync("Why do leaves need sunlight?");
        Assert.Contains("Why do leaves need sunlight", answer.DisplayText);
        Assert.Equal(new[] { true, false }, doubt.DoubtMessages.Select(m => m.IsUser));
    }

    [Fact]
    public async Task CompletedCourseIssuesCertificateThatIsEmailedAndSavedAsPdf()
    {
        var email = await StandIn.SignInNewUserAsync();
        var id = await NewCourseAsync("Marketing Strategy");
        var session = StudySessionStore.Get(id)!;
        // TestExamPage marks the point of each passed topic test.
        for (var i = 0; i < session.Points.Count; i++)
            StudySessionStore.MarkPointCompleted(id, i);
        session = StudySessionStore.Get(id)!;
        Assert.True(StudySessionStore.IsCourseFullyCompleted(id, session.Points.Count));

        // StudyCourseCompletedPage.Cert_Click.
        var cert = await AppServices.Certificates.IssueCertificateAsync(
            "StudyMaster", sessionId: id, courseTitle: session.Topic, language: session.Language,
            studentName: email.Split('@')[0], totalTopics: session.Points.Count,
            completedTopics: session.CompletedPointIndices.Count);
        Assert.NotNull(cert);
        // The result carries Success, Error and the address used; Error serves as the assert
        // message if sending fails.
        var sent = await AppServices.CertificateEmail.SendAsync(cert!);
        Assert.True(sent.Success, sent.Error);
        Assert.Equal(email, sent.Email);
        // The operator outbox is filtered by address and mail kind, so the first certificate mail
        // must carry the id just issued.
        var outbox = await StandIn.OperatorGetAsync($"outbox?email={Uri.EscapeDataString(email)}&kind=certificate");
        Assert.Equal(cert!.CertificateId, outbox!["mails"]![0]!["certificate_id"]!.GetValue<string>());
        // Issuing also caches the certificate locally under the tool name and session id.
        Assert.Equal(cert.CertificateId, CertificateStore.GetCached("StudyMaster", id)?.CertificateId);

        // CourseCertificatePage.Pdf_Click.
        var path = CertificatePdfExporter.ExportToUserDocuments(cert);
        // Only the first eight characters are taken, which assumes the file has at least that
        // many; the check is the PDF header.
        Assert.StartsWith("%PDF", File.ReadAllText(path)[..8]);
    }

    [Fact]
    public async Task MyBookOpensAChapterOfTheShippedSyllabus()
    {
        await StandIn.SignInNewUserAsync();
        // MyBookHomePage.StartSubjectAsync for Class 7 · Maharashtra State Board · History & Civics.
        const string standard = "Class 7";
        // Single makes the test fail unless exactly one Class 7 board starts with Maharashtra.
        var board = SyllabusPathConfig.BoardsForStandard(standard).Single(b => b.StartsWith("Maharashtra"));
        var subject = SyllabusPathConfig.SubjectsFor(standard, board).Single(s => s == "History & Civics");
        var json = SyllabusPathConfig.SyllabusJsonFor(standard, board, subject)!;
        var points = SyllabusParser.ParsePointsFromJson(json);
        // The session is built from the shipped JSON and stored directly, so no syllabus request
        // is made for it.
        var session = StudySessionStore.Create(new StudySession
        {
            ToolRouteId = "syllabus_path",
            ApiTool = "SyllabusPath",
            Topic = SyllabusPathConfig.SessionTopic(standard, board, subject),
            Language = "English",
            SyllabusJson = json,
            Points = points,
        });

        // StudySyllabusPage: a chapter's row, picked by its running index.
        var groups = SyllabusParser.GroupByChapter(session.Points);
        // Indices run across chapters in order, so the first sub-point of the second chapter has
        // an index equal to the first chapter's size: with three sub-points at 0, 1 and 2, it is
        // index 3.
        var index = groups[0].SubPoints.Count;
        var lesson = Lesson(session.Id, index, StudyLessonPhase.Explanation);
        Assert.Equal(groups[1].Chapter, lesson.Point!.Chapter);
        var reply = await lesson.FetchPhaseContentAsync();
        Assert.Contains(groups[1].SubPoints[0], reply.DisplayText);
        // The subject must be recoverable from the topic string that SessionTopic built.
        Assert.Equal(subject, SyllabusPathConfig.SubjectFromTopic(session.Topic));
    }

    [Fact]
    public async Task LanguageCourseGetsALearningPlanAndALesson()
    {
        await StandIn.SignInNewUserAsync();
        // LearnLangHomePage.StartCourseAsync: target with its level code, the bridge for both languages.
        var id = await StudyEntryHelper.CreateStudySessionAsync("learn_lang", "LearnLang", "French (A1)", "Hindi", "Hindi");

        var session = StudySessionStore.Get(id)!;
        Assert.Equal("learn_lang", session.ToolRouteId);
        // The first point of the plan must name the target and level as typed.
        Assert.Contains("French (A1)", session.Points[0].SubPoint);
        var history = ToolHistoryStore.LoadLearnLang().First(h => h.SessionId == id);
        Assert.Equal("Hindi", history.BridgeLanguage);

        var reply = await Lesson(id, 0, StudyLessonPhase.Explanation).FetchPhaseContentAsync();
        Assert.Contains(session.Points[0].SubPoint, reply.DisplayText);
    }

    // ── Syllabus parsing ──

    [Theory]
    [InlineData("{\"chapters\":[{\"chapter\":\"A\",\"subPoints\":[\"a1\",\"a2\"]},{\"chapter\":\"B\",\"subPoints\":[]}]}", "A:a1|A:a2|B:B")]
    [InlineData("Here is your plan:\n```json\n{\"chapters\":[{\"chapter\":\"A\",\"subPoints\":[\"a1\"]}]}\n```", "A:a1")]
    [InlineData("{\"syllabus\":{\"units\":[{\"title\":\"U\",\"topics\":[{\"name\":\"t1\"}]}]}}", "U:t1")]
    [InlineData("[\"A\",\" \",\"B\"]", "A:A|B:B")]
    [InlineData("{\"chapters\":[{\"chapter\":\"A\",\"subPoints\":[\"a1\",]}", "")]
    [InlineData("Sorry, I could not generate a syllabus.", "")]
    [InlineData("{\"title\":\"no chapters here\"}", "")]
    [InlineData("", "")]
    public void SyllabusRepliesBecomeOnePointPerSubPoint(string reply, string expected)
    {
        // The cases cover a chapter with no sub-points becoming one point named after itself, JSON
        // fenced inside prose, a units and topics shape, a bare string array whose blank entry is
        // dropped, and malformed JSON, prose, no chapters or empty input giving no points.
        var points = SyllabusParser.ParsePointsFromJson(reply);
        // An empty point list joins to an empty string, which is the expected value for every
        // failing case.
        Assert.Equal(expected, string.Join("|", points.Select(p => p.Chapter + ":" + p.SubPoint)));
        // The syllabus page's running index walks the chapter groups in the same order.
        Assert.Equal(points.Select(p => p.SubPoint), SyllabusParser.GroupByChapter(points).SelectMany(g => g.SubPoints));
    }

    /// <summary>
    /// Null, blank and short error phrasings count as failures, while text opening with a heading
    /// is treated as a lesson even when it contains a phrase such as please try again.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("   ", true)]
    [InlineData("We could not generate the lesson.", true)]
    [InlineData("internal_error", true)]
    [InlineData("Something went wrong, please try again.", true)]
    [InlineData("## Fractions\nA fraction is part of a whole. If you are stuck, please try again with a smaller example, and compare the two results carefully before you move on.", false)]
    [InlineData("## Fractions\nA fraction is part of a whole.", false)]
    public void FailureLookingRepliesAreNotShownAsLessons(string? text, bool failure) =>
        Assert.Equal(failure, StudyApiResponses.IsFailureText(text));

    [Theory]
    [InlineData("Class 10", "CBSE", "Science")]
    [InlineData("Class 9", "ICSE", "Physics")]
    [InlineData("Class 12", "ISC", "Chemistry")]
    [InlineData("Class 7", "Maharashtra State Board", "Geography")]
    public void MyBookChoicesGiveASyllabus(string standard, string board, string subject)
    {
        // Each board and subject pair offered by the picker must map to shipped JSON that parses
        // to at least one point.
        Assert.Contains(board, SyllabusPathConfig.BoardsForStandard(standard));
        Assert.Contains(subject, SyllabusPathConfig.SubjectsFor(standard, board));
        var json = SyllabusPathConfig.SyllabusJsonFor(standard, board, subject);
        Assert.NotEmpty(SyllabusParser.ParsePointsFromJson(json!));
    }

    [Fact]
    public void MaharashtraHistoryAndPoliticalScienceOpensTheHistoryBook()
    {
        var json = SyllabusPathConfig.SyllabusJsonFor("Class 9", "Maharashtra State Board", "History & Political Science")!;
        Assert.Equal("Sources of History", SyllabusParser.ParsePointsFromJson(json)[0].Chapter);
    }

    // ── Lesson flow rules ──

    [Theory]
    [InlineData(StudyLessonPhase.Explanation, "### Key ideas")]
    [InlineData(StudyLessonPhase.Practice, "## Practice")]
    [InlineData(StudyLessonPhase.Summary, "### Summary")]
    public async Task EachPhaseAsksForItsOwnContent(StudyLessonPhase phase, string marker)
    {
        await StandIn.SignInNewUserAsync();
        var id = await NewCourseAsync("Algebra");
        // Point 1 is used rather than 0, and each phase must return its own heading marker.
        var reply = await Lesson(id, 1, phase).FetchPhaseContentAsync();
        Assert.Contains(marker, reply.DisplayText);
    }

    [Fact]
    public async Task DoubtsKeepTheirThreadUntilTheLearnerMovesToAnotherPoint()
    {
        await StandIn.SignInNewUserAsync();
        var id = await NewCourseAsync("World History");
        var doubt = Lesson(id, 0, StudyLessonPhase.Doubt);
        await doubt.SendDoubtAsync("Who built the pyramids?");
        var second = await doubt.SendDoubtAsync("When was Rome founded?");

        Assert.Contains("When was Rome founded", second.DisplayText);
        // Two doubts give four entries, a question and a reply each.
        Assert.Equal(4, StudySessionStore.GetDoubtThread(id, 0).Count);
        // Moving to the same point keeps the thread; moving to another point clears point 0's
        // thread.
        doubt.WithPoint(0);
        Assert.Equal(4, StudySessionStore.GetDoubtThread(id, 0).Count);
        doubt.WithPoint(1);
        Assert.Empty(StudySessionStore.GetDoubtThread(id, 0));
    }

    [Fact]
    public async Task LessonOutsideTheSyllabusIsNotFound()
    {
        await StandIn.SignInNewUserAsync();
        var id = await NewCourseAsync("Geometry");
        // An index equal to the point count is one past the last point, so the controller reports
        // invalid and fetching throws.
        var lesson = Lesson(id, StudySessionStore.Get(id)!.Points.Count, StudyLessonPhase.Explanation);
        Assert.False(lesson.IsValid);
        await Assert.ThrowsAsync<InvalidOperationException>(() => lesson.FetchPhaseContentAsync());
    }

    [Fact]
    public async Task TopicTestAfterTheSummaryIsSevenQuestionsInTenMinutesForThatPoint()
    {
        await StandIn.SignInNewUserAsync();
        var id = await NewCourseAsync("Chemistry");
        var lesson = Lesson(id, 2, StudyLessonPhase.Summary);
        // The test session is keyed by its creation time in milliseconds as a string, so every
        // millisecond between before and after is probed: with before 1000 and after 1003, ids
        // 1000 to 1003 are tried and exactly one must exist.
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            lesson.StartTopicTest();
        }
        catch (NullReferenceException)
        {
            // The test stores the session, then opens the exam page; the test has no window.
        }
        var after = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var test = Enumerable.Range(0, (int)(after - before) + 1)
            .Select(d => TestSessionStore.Get((before + d).ToString()))
            .Single(t => t != null)!;

        // Compares question count, minutes, marks and test type in one tuple.
        Assert.Equal((7, 10, 7, "mixed"), (test.MaxQuestions, test.DurationMinutes, test.TotalMarks, test.TestTypeId));
        Assert.Equal((id, 2), (test.StudySessionId, test.StudyPointIndex));
        Assert.Contains(lesson.Point!.SubPoint, test.Topic);
    }

    [Theory]
    [InlineData(new[] { 0, 1, 2 }, 3, true)]
    [InlineData(new[] { 2, 0, 1, 1 }, 3, true)]
    [InlineData(new[] { 0, 2 }, 3, false)]
    [InlineData(new[] { 1, 2, 3 }, 3, false)]
    [InlineData(new int[0], 0, false)]
    public void CourseIsCompleteOnlyWhenEveryPointIsDone(int[] done, int total, bool complete)
    {
        // The cases cover order, a repeated index, a missing index, an index past the end and an
        // empty course; completion needs every index from 0 to total-1.
        var session = StudySessionStore.Create(new StudySession
        {
            Topic = "Completion",
            Points = Enumerable.Range(0, total)
                .Select(i => new StudyMasterPoint { Chapter = "C", SubPoint = "P" + i }).ToList(),
        });
        foreach (var i in done)
            StudySessionStore.MarkPointCompleted(session.Id, i);

        Assert.Equal(complete, StudySessionStore.IsCourseFullyCompleted(session.Id, total));
        // A repeated index is stored once, so the stored count equals the number of distinct
        // indices passed.
        Assert.Equal(done.Distinct().Count(), StudySessionStore.Get(session.Id)!.CompletedPointIndices.Count);
    }

    [Fact]
    public async Task CertificateIsRefusedUntilEveryTopicIsDone()
    {
        await StandIn.SignInNewUserAsync();
        var id = await NewCourseAsync("Economics");
        var session = StudySessionStore.Get(id)!;
        // Only point 0 is done, so issuing must be refused and nothing may be stored for the
        // session.
        StudySessionStore.MarkPointCompleted(id, 0);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => AppServices.Certificates.IssueCertificateAsync(
            "StudyMaster", id, session.Topic, session.Language, "Student", session.Points.Count,
            StudySessionStore.Get(id)!.CompletedPointIndices.Count));
        Assert.Contains("Complete all topics", ex.Message);
        Assert.Null(await AppServices.Certificates.LoadForSessionAsync("StudyMaster", id));
    }

    [Fact]
    public async Task PracticeCoderButtonsEachAskForTheirOwnHelp()
    {
        await StandIn.SignInNewUserAsync();
        // StudyPracticeCoderPanel.Ai_Click passes the button's Tag as the mode.
        var xaml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../../src/Controls/StudyPracticeCoderPanel.xaml"));
        var replies = new List<string>();
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(xaml, @"Tag=""(\w+)"" Click=""Ai_Click"""))
            replies.Add(await CoderAiHelper.AskForLessonAsync(m.Groups[1].Value, "Loops — For loops", "Sum a list", "Python", "total = 0\nfor v in [1, 2]:\n    total += v", ""));

        // Exactly three such buttons are expected, and their order fixes which heading each reply
        // must start with.
        Assert.Equal(3, replies.Count);
        Assert.StartsWith("## How this code works", replies[0]);
        Assert.StartsWith("## Debugging", replies[1]);
        Assert.StartsWith("**Hint:**", replies[2]);
    }

    [Fact]
    public void LessonCodeKeepsItsIndentation()
    {
        // The four-space indentation inside the fenced block must come through unchanged.
        const string code = "```python\ndef area(r):\n    return 3.14 * r * r\n```";
        Assert.Contains(code, TalkWithAiResponses.StudyLessonFromRaw("## Practice\n\nStart from this code:\n\n" + code).DisplayText);
    }

    /// <summary>
    /// A horizontal rule followed by a paragraph beginning with Spoken must not cut off the text
    /// after the rule.
    /// </summary>
    [Fact]
    public void ARuleBeforeAParagraphStartingWithSpokenKeepsTheRestOfTheLesson() =>
        Assert.Contains("Spoken English uses short forms.", TalkWithAiResponses.StudyLessonFromRaw("## Greetings\n\nSay hello to the class.\n\n---\n\nSpoken English uses short forms.").DisplayText);

    [Fact]
    public void LessonSpeechReadsEveryCodeSpanInPlaceAndTheImagesAltText()
    {
        // Eleven spans k0z to k10z each appear once in single and once in triple backticks; speech
        // must read each span's text twice where it stands, then the image's alt text as a final
        // sentence.
        var spans = Enumerable.Range(0, 11).Select(i => $"k{i}z").ToList();
        var md = string.Join(" ", spans.Select(s => $"`{s}` ```{s}```")) + "\n\n![Cell diagram](cell.png)";

        Assert.Equal(string.Join(" ", spans.Select(s => $"{s} {s}")) + " . Cell diagram.", StudyLessonSpeech.MarkdownToPlainForSpeech(md));
    }

    [Theory]
    [InlineData("Testing techniques", true)]
    [InlineData("testttt", false)]
    public void OnlyATopicThatIsAPlaceholderRunIsRefused(string topic, bool valid) =>
        Assert.Equal(valid, TopicInputValidator.IsValid(topic, out _));

    /// <summary>
    /// Texiq AI skips model selection by itself, Actraa AI only with an avatar mode, and no chosen
    /// model never skips.
    /// </summary>
    [Theory]
    [InlineData("Texiq AI", null, true)]
    [InlineData("Actraa AI", "actraa", true)]
    [InlineData("Actraa AI", null, false)]
    [InlineData(null, null, false)]
    public void OnlyAChosenTextModelOrAvatarModeSkipsModelSelect(string? model, string? unityMode, bool skips) =>
        Assert.Equal(skips, StudyEntryHelper.CanSkipModelSelect(new StudySession { LastModel = model, LastUnityMode = unityMode }));
}
