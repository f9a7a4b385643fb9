/*
 * Runs the Test, Researcher, Supervisor, Teachers, Career Launch and Write&Check tools the way
 * their pages drive them, against a signed-in session, and then pins down the helpers and stores
 * those flows depend on. The flow tests call the same service, parser and store methods in the
 * order the named page handlers do, so each hand-off is checked in sequence: paper to answers to
 * grade to stored result, reply to parsed sections, draft to saved history. The stores are shared
 * between tests, so entries are tagged with GUIDs and read back as the newest row rather than from
 * an empty store.
 */
using System.Text.Json;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using MiniExcelLibs;
using Xunit;

namespace BellaLio.App.Tests;

/// <summary>
/// Test (exam), Researcher, Supervisor, Teachers, Career Launch (resume and mock interview) and
/// Write&amp;Check: each run as its pages run it on the stand-in server, then the scoring, parsing and
/// storage rules those runs rest on.
/// </summary>
public class ToolsATests
{
    /// <summary>
    /// Appends a space and the first eight hex digits of a GUID. "Essay on rivers" has 15
    /// characters, so the slice keeps 24, which makes titles unique across runs in the shared
    /// history stores.
    /// </summary>
    private static string Unique(string text) => $"{text} {Guid.NewGuid():N}"[..(text.Length + 9)];

    // ── Jobs, run as the pages run them ──

    [Fact]
    public async Task TestJobGeneratesAPaperGradesTheAnswersAndKeepsTheResultForTheResultPage()
    {
        await StandIn.SignInNewUserAsync();
        var id = Guid.NewGuid().ToString("N");
        // TestSetupPage.StartTest: marks equal the question count.
        TestSessionStore.Create(id, "Photosynthesis", 30, 5, "mcq", null, null, "English", 5);
        // The stored session carries the topic, duration, type, marks, language and question cap
        // that the paper request below uses.
        var session = TestSessionStore.Get(id)!;

        // TestExamPage.LoadExamAsync
        var (json, paper) = await AppServices.TestApi.GeneratePaperAsync(
            session.Topic, session.DurationMinutes, session.TestTypeId, session.TotalMarks,
            session.OutputLanguage, session.MaxQuestions);
        // Both the raw JSON and the parsed paper are stored. Grading sends the JSON, while the
        // answer and result helpers read the parsed form.
        TestSessionStore.SetPaper(id, json, paper);
        session = TestSessionStore.Get(id)!;
        Assert.Equal(5, TestExamUiBuilder.LeafQuestionCount(session));

        // The MCQ option buttons store the chosen index; the first answer is wrong on purpose.
        var answers = new Dictionary<string, object?>();
        // Answers are keyed by leaf question id and hold the correct option index, as the option
        // buttons would store them.
        var leaves = TestResultAnswerHelper.FlattenLeafQuestions(session.Paper!.Questions);
        foreach (var q in leaves)
            answers[q.Id] = q.CorrectOptionIndex!.Value;
        // Adding one modulo the option count always lands on a different option, wrapping to 0
        // when the correct one is last. For example, 4 options with correct index 3 gives 0.
        answers[leaves[0].Id] = (leaves[0].CorrectOptionIndex!.Value + 1) % leaves[0].Options!.Count;

        // TestExamPage.SubmitExamCoreAsync
        var responsesJson = TestExamUiBuilder.BuildUserResponsesJson(session, answers);
        // Grading gets the stored paper JSON rather than the parsed object, together with the
        // session's marks and language.
        var result = await AppServices.TestApi.GradeAsync(
            session.PaperJson!, responsesJson, session.TotalMarks, session.OutputLanguage);
        // Reconcile runs before storing so the result page sees totals scaled to the session's
        // marks.
        result = TestScoreReconciler.Reconcile(result, session.TotalMarks);
        TestSessionStore.SetResult(id, result);

        // TestResultPage.OnNavigatedTo
        var stored = TestSessionStore.Get(id)!;
        // Four right answers out of five one-mark questions give 4 of 5.
        Assert.Equal(4, stored.Result!.TotalScore);
        Assert.Equal(5, stored.Result.MaxScore);
        var map = TestResultAnswerHelper.BuildQuestionMap(stored.Paper);
        var first = stored.Result.QuestionResults.Single(r => r.Id == leaves[0].Id);
        Assert.False(first.IsCorrect);
        // For the wrong answer, the correct answer shown is the text of the paper's correct
        // option.
        Assert.Equal(leaves[0].Options![leaves[0].CorrectOptionIndex!.Value],
            TestResultAnswerHelper.DisplayCorrectAnswer(first, map[first.Id]));
        // Saving to the dashboard writes a TestResultsStore row keyed test_ plus the session id,
        // which is how it is found here.
        StudentDashboardRepository.SaveStandaloneTestResult(stored);
        var saved = TestResultsStore.Load().First(e => e.Key == $"test_{id}");
        Assert.Equal((4d, 5d), (saved.Score, saved.MaxScore));
    }

    [Fact]
    public async Task ResearcherJobShowsTheSurveySectionsOnTheBriefPageAndKeepsTheRunInHistory()
    {
        var chat = await StandIn.SignedInChatAsync();
        var question = Unique("How do solar panels convert sunlight into electricity?");
        await chat.StartToolSessionAsync("researcher", StandIn.LaunchPayload(question,
            ("research_question", question), ("research_field", "Renewable energy"), ("research_depth", "Survey")));
        Assert.Null(chat.Error);

        // ChatPage.ResearchBrief_Click hands these to ResearchBriefPage.
        var depth = chat.ResearchDepth ?? "Survey";
        // ResearchDepth may be null, so the page's Survey default is applied before filtering.
        var shown = ResearcherResponseParser.FilterForDepth(
            ResearcherResponseParser.Parse(chat.LastAssistantContent), depth);
        Assert.True(ResearcherResponseParser.IsSurveyDepth(depth));
        // Survey depth keeps only these three sections, in reply order.
        Assert.Equal(new[] { "Overview", "Key findings", "Summary" }, shown.Select(s => s.Title));
        Assert.Contains("Renewable energy", shown[0].Body);

        // The newest run comes first, and its title, field and depth are the values given at
        // launch.
        var recent = ResearchHistoryStore.Load().First();
        Assert.Equal((question, "Renewable energy", "Survey"), (recent.Title, recent.Field, recent.Depth));
    }

    [Fact]
    public async Task SupervisorJobReviewsTheDraftGivenAtSetupAndTheReviewPageSplitsItIntoCards()
    {
        var chat = await StandIn.SignedInChatAsync();
        var task = Unique("History essay");
        const string draft = "The industrial revolution changed how people lived and worked. Factories grew in "
                             + "cities and families moved from farms. Steam engines powered new machines.";
        // The draft and rubric are launch parameters. The review must credit the rubric point the
        // draft covers and flag the one it lacks.
        await chat.StartToolSessionAsync("supervisor", StandIn.LaunchPayload(task,
            ("draft", draft), ("rubric", "steam engines, conclusion")));
        Assert.Null(chat.Error);

        // ChatPage.SupervisorReview_Click hands the last reply to SupervisorReviewPage.
        var sections = SupervisorFeedbackParser.Parse(chat.LastAssistantContent);
        var strengths = sections.Single(s => s.Title == "Strengths");
        // IsPositive follows the section title, so Strengths is positive and Areas to improve is
        // not.
        Assert.True(strengths.IsPositive);
        Assert.Contains("Covers rubric point: steam engines", strengths.Body);
        var improve = sections.Single(s => s.Title == "Areas to improve");
        Assert.False(improve.IsPositive);
        Assert.Contains("Missing rubric point: conclusion", improve.Body);

        // A revised draft sent in the chat is reviewed again and kept in the submissions history.
        await chat.SendMessageAsync(draft + " In conclusion, steam engines changed work for good.");
        // The revised draft now has a conclusion. The store's first row is this latest review,
        // titled with the task from launch.
        var saved = SupervisorSubmissionsStore.Load().First();
        Assert.Equal(task, saved.TaskTitle);
        Assert.StartsWith($"## Supervisor review — {task}", saved.Preview);
    }

    [Fact]
    public async Task TeachersJobGeneratesPlansAndWritesThemToPdfAndWorkbook()
    {
        await StandIn.SignInNewUserAsync();
        // TeachersHomePage.PersistContext
        TeachersSessionStore.ApplySetup(" Mathematics ", "Class 9–10", "CBSE", "Quadratic equations");
        // ApplySetup trims the padded subject, which is why the summary line below reads
        // Mathematics without spaces.
        var ctx = TeachersSessionStore.Current;

        // TeachersUnitPlanPage.Generate_Click, then the lesson plan built on the saved unit plan.
        var unit = await TeachersApiHelper.GenerateAsync(ctx, "unit_plan");
        Assert.StartsWith("# Unit plan: Quadratic equations", unit);
        // The unit plan is saved into the context before the lesson plan is requested, so the
        // lesson request can build on it.
        ctx.UnitPlan = unit;
        TeachersSessionStore.SaveContext();
        TeachersSessionStore.RecordArtifact("unit_plan", unit);
        var lesson = await TeachersApiHelper.GenerateAsync(ctx, "lesson_plan");
        Assert.Contains("## Builds on unit plan", lesson);

        // The PDF and the workbook are written side by side under one base name.
        var (pdf, xlsx) = TeachersPdfExporter.ExportPdfAndExcel("Lesson plan - " + ctx.Subject, ctx.SummaryLine(), lesson);
        Assert.Equal(Path.GetFileNameWithoutExtension(pdf), Path.GetFileNameWithoutExtension(xlsx));
        // The first eight characters of the file, read as text, must begin with the %PDF
        // signature.
        Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..8]);
        // Every cell of every row is flattened to text so the title and an exit-ticket line can be
        // found wherever they land.
        var cells = MiniExcel.Query(xlsx, useHeaderRow: false).Cast<IDictionary<string, object>>()
            .SelectMany(r => r.Values).Select(v => v?.ToString() ?? "").ToList();
        Assert.Contains("Lesson plan - Mathematics", cells);
        Assert.Contains(cells, c => c.Contains("Exit ticket"));

        Assert.Equal("Mathematics · Class 9–10 · CBSE", ctx.SummaryLine());
        // Artifacts load newest first, so index 0 is the unit plan recorded above.
        var recent = TeachersSessionStore.LoadArtifacts()[0];
        Assert.Equal(("Mathematics", "unit_plan"), (recent.Subject, recent.ArtifactType));
    }

    [Fact]
    public async Task CareerLaunchPolishesTheResumeAndExportsItAsPdf()
    {
        await StandIn.SignInNewUserAsync();
        // CareerLaunchPage "Load sample resume": the sample passes the checks "Save PDF resume" runs.
        var data = CareerLaunchPresets.SampleResume();
        // ValidateOptionalFields returns null when there is nothing to report.
        Assert.Null(data.ValidateOptionalFields());
        Assert.True(data.IsReadyForPdf());

        var polished = await CareerLaunchResumePolish.PolishAsync(data);
        // Polishing rewrites content sections but must keep the name, email and years of
        // experience as given.
        Assert.Equal((data.FullName, data.Email, data.Experience), (polished.FullName, polished.Email, polished.Experience));
        Assert.StartsWith("Software Engineer candidate with 3 years of experience", polished.Suggestions);
        Assert.Contains("SQL", polished.Skills);
        Assert.DoesNotContain("##", polished.WorkExperience);

        // CareerLaunchPage.ExportPdfAsync
        var path = ResumePdfExporter.ExportToUserDocuments(polished, CareerLaunchPresets.ParseTemplate("Modern"));
        // The exported file name begins with the candidate's full name followed by an underscore.
        Assert.StartsWith("Alex Rivera_", Path.GetFileName(path));
        Assert.StartsWith("%PDF", File.ReadAllText(path)[..8]);
    }

    [Fact]
    public async Task MockInterviewEndsAfterTenAnswersWithFeedbackTheFeedbackPageParses()
    {
        // Talk mode is on for this session; the flag is switched back off at the end.
        var chat = await StandIn.SignedInChatAsync(talk: true);
        // Feedback from an earlier run is cleared so the readiness checks below start from not
        // ready.
        chat.ClearInterviewFeedback();
        // CareerLaunchPage.StartInterviewAsync
        await chat.StartToolSessionAsync("career_launch", new Dictionary<string, string>
        {
            ["topic"] = "Software Engineer",
            ["role"] = "Software Engineer",
            ["resume_summary"] = "Name: Alex Rivera\nTarget role: Software Engineer",
            ["interview_type"] = "Mixed",
            ["candidate_name"] = "Alex Rivera",
            ["model"] = "Syvarel AI",
            ["talk_with_ai"] = "1",
        });
        Assert.Null(chat.Error);
        // The opening reply already asks question 1 of 10.
        Assert.Contains("Question 1 of 10", chat.LastAssistantContent);

        // Feedback must not be ready before any of the ten answers is sent, and must be ready
        // after the tenth.
        for (var i = 1; i <= 10; i++)
        {
            Assert.False(chat.InterviewFeedbackReady);
            await chat.SendMessageAsync($"For example when I led project {i} I improved the result by 20 percent through careful testing.");
        }

        Assert.True(chat.InterviewFeedbackReady);
        var report = chat.PendingInterviewFeedback!;
        Assert.Equal(("Software Engineer", "Mixed"), (report.Role, report.InterviewType));
        // InterviewFeedbackPage.OnNavigatedTo
        var parsed = InterviewFeedbackParser.Parse(report.FeedbackMarkdown);
        // All four scores must parse and fall between 30 and 95.
        Assert.All(new[] { parsed.ClarityPercent, parsed.ConfidencePercent, parsed.TechnicalPercent, parsed.CommunicationPercent },
            p => Assert.InRange(p!.Value, 30, 95));
        Assert.StartsWith("Alex Rivera answered", parsed.OverallImpression);
        // The saved interview row carries the same parsed scores and the candidate name from
        // launch.
        var saved = InterviewSessionsStore.Load().First();
        Assert.Equal((parsed.ClarityPercent, parsed.TechnicalPercent, "Alex Rivera"),
            (saved.ClarityPercent, saved.TechnicalPercent, saved.CandidateName));
        chat.TalkWithAiMode = false;
    }

    [Fact]
    public async Task WithTheNameGivenAtLaunchAShortFirstAnswerCountsAsAnAnswer()
    {
        var chat = await StandIn.SignedInChatAsync();
        await chat.StartToolSessionAsync("career_launch", new Dictionary<string, string>
        {
            ["role"] = "Software Engineer", ["interview_type"] = "HR", ["candidate_name"] = "Alex Rivera",
        });

        // Because the name came in at launch, this short first reply is taken as the answer to
        // question 1 and the interview moves on.
        await chat.SendMessageAsync("I fixed a slow report by adding an index.");

        Assert.Contains("Question 2 of 10", chat.LastAssistantContent);
    }

    [Fact]
    public async Task WriteCheckReviewsTheDraftAndStoresItsScore()
    {
        await StandIn.SignInNewUserAsync();
        var title = Unique("Essay on rivers");
        const string draft = "Rivers shape the land. They carry water from hills to the sea.\n\n"
                             + "Cities grew beside rivers because water meant food and trade.\n\n"
                             + "Today we must keep rivers clean for the next generation.";
        // ToolFlowPage.RequestWriteCheckFeedbackAsync
        var response = await AppServices.Api.PostAsync(new ApiRequest
        {
            Keyword = draft.Trim(),
            Tool = "WriteCheck",
            Params = new Dictionary<string, string>
            {
                ["stage"] = "START", ["topic"] = title, ["title"] = title, ["draft"] = draft,
                ["model"] = "Texiq AI", ["task_type"] = "essay", ["selected_steps"] = "",
            },
        });
        // An empty or whitespace error means the request succeeded.
        Assert.True(string.IsNullOrWhiteSpace(response.Error));
        // The reply goes through the bubble sanitiser and then the lesson-markdown cleanup, as the
        // page does before showing it.
        var analysis = ChatMarkdownUtils.CleanupStudyLessonMarkdown(
            TalkWithAiResponses.SanitizeAssistantBubbleText(response.ResponseText ?? "")).Trim();
        Assert.Contains("Strengths", analysis);

        // The review button saves before it navigates to WriteCheckReviewPage.
        WriteCheckResultsStore.Save(title, "essay", null, analysis);
        // The newest saved result is first.
        var saved = WriteCheckResultsStore.Load().First();
        Assert.Equal((title, "essay"), (saved.Task, saved.TaskType));
        // The stand-in scores out of ten; the store keeps a percent.
        var outOfTen = int.Parse(System.Text.RegularExpressions.Regex.Match(analysis, @"(\d+)/10").Groups[1].Value);
        // For example, a review scoring 7/10 must be stored as 70.
        Assert.Equal(outOfTen * 10, saved.ScorePercent);
    }

    // ── Test: scoring, answers and the session store ──

    [Theory]
    // Question maxima agree with the session total: the sum is kept.
    [InlineData(new[] { 1.0, 0.0, 1.0 }, new[] { 1.0, 1.0, 1.0 }, 3, 2.0, 3.0)]
    // Maxima disagree: 12 of 20 on a 50-mark session becomes 30.
    [InlineData(new[] { 8.0, 4.0 }, new[] { 10.0, 10.0 }, 50, 30.0, 50.0)]
    // No session total: the question maxima are the maximum.
    [InlineData(new[] { 2.0, 1.5 }, new[] { 2.0, 2.0 }, 0, 3.5, 4.0)]
    public void ReconcilerScalesTheScoreToTheSessionTotal(double[] scores, double[] maxima, int sessionTotal, double total, double max)
    {
        // TotalScore starts at 99 to show that the reconciled total comes from the question rows
        // and not from the grader's figure.
        var result = new TestResultResponse
        {
            TotalScore = 99,
            QuestionResults = scores.Select((s, i) => new TestQuestionResultResponse { Id = $"{i}", Score = s, MaxScore = maxima[i] }).ToList(),
        };

        var reconciled = TestScoreReconciler.Reconcile(result, sessionTotal);

        Assert.Equal((total, max), (reconciled.TotalScore!.Value, reconciled.MaxScore!.Value));
    }

    [Fact]
    public void ReconcilerLeavesAResultWithoutQuestionRowsAsGraded()
    {
        // With no question rows there is nothing to recompute from, so the grader's 7 of 9 must
        // survive even against a session total of 10.
        var result = new TestResultResponse { TotalScore = 7, MaxScore = 9 };

        // The return value is not used; the assertion reads the original object, which must still
        // hold 7 and 9.
        TestScoreReconciler.Reconcile(result, 10);

        Assert.Equal((7d, 9d), (result.TotalScore!.Value, result.MaxScore!.Value));
    }

    /// <summary>
    /// Each row pairs a paper question with the answer text derived from its type. MCQ shows a
    /// one-based option with its text when the index is in range and the bare number when it is
    /// not. Fill-blank and short-answer skip whitespace-only entries, matching drops a pair whose
    /// right index is out of range, and a long answer prefers its trimmed model answer over key
    /// phrases.
    /// </summary>
    public static TheoryData<TestQuestionResponse, string?> CorrectAnswers => new()
    {
        { new() { Type = "MCQ", Options = ["a", "b", "c"], CorrectOptionIndex = 2 }, "Option 3: c" },
        { new() { Type = "MCQ", Options = ["a"], CorrectOptionIndex = 4 }, "Option 5" },
        { new() { Type = "MCQ", Options = ["a"] }, null },
        { new() { Type = "TRUE_FALSE", TrueFalseCorrect = false }, "False" },
        { new() { Type = "FILL_BLANK", FillBlanks = [new() { Token = "{1}", CorrectAnswer = "cell" }, new() { Token = " ", CorrectAnswer = "x" }, new() { Token = "{2}", CorrectAnswer = "wall" }] }, "{1} = cell, {2} = wall" },
        { new() { Type = "MATCHING", MatchingLeft = ["A", "B", "C"], MatchingRight = ["x", "y"], CorrectRightIndexByLeft = [1, 0, 5] }, "A → y, B → x" },
        { new() { Type = "SHORT", KeyPhrases = ["light", " ", "chlorophyll"] }, "light, chlorophyll" },
        { new() { Type = "LONG", ModelAnswer = " Plants make food. ", KeyPhrases = ["light"] }, "Plants make food." },
    };

    [Theory]
    [MemberData(nameof(CorrectAnswers))]
    public void CorrectAnswerIsDerivedFromThePaperQuestionByType(TestQuestionResponse question, string? expected)
    {
        Assert.Equal(expected, TestResultAnswerHelper.DerivedCorrectAnswer(question));
        // The grader's own answer, when given, wins over the derived one.
        Assert.Equal("server", TestResultAnswerHelper.DisplayCorrectAnswer(new() { CorrectAnswer = " server " }, question));
    }

    [Fact]
    public void CaseStudyWrappersGiveWayToTheirSubQuestionsAndCarryTheScenario()
    {
        var paper = new TestPaperResponse
        {
            Questions =
            [
                new() { Id = "1", Type = "MCQ" },
                new()
                {
                    Id = "2", Type = "CASE_STUDY", Scenario = " A class project. ",
                    SubQuestions = [new() { Id = "2a", Type = "MCQ" }, new() { Id = "2b", Type = "SHORT" }],
                },
                new() { Id = "3", Type = "CASE_STUDY" },
                new() { Id = "1", Type = "SHORT" },
            ],
        };

        // A case study with sub-questions is replaced by them, one with none (id 3) disappears,
        // and the repeated id 1 appears twice in the leaf list.
        var leaves = TestResultAnswerHelper.FlattenLeafQuestions(paper.Questions);
        Assert.Equal(new[] { "1", "2a", "2b", "1" }, leaves.Select(q => q.Id));
        // The scenario is found through the wrapper that holds the leaf and is returned trimmed; a
        // top-level leaf has none.
        Assert.Equal("A class project.", TestResultAnswerHelper.CaseScenarioForLeaf(paper.Questions, leaves[2]));
        Assert.Null(TestResultAnswerHelper.CaseScenarioForLeaf(paper.Questions, leaves[0]));
        // A repeated id maps to its first node in display order.
        Assert.Equal("MCQ", TestResultAnswerHelper.BuildQuestionMap(paper)["1"].Type);

        // Every node is sent for grading; a true/false index 0 means true.
        var session = new TestSession { Paper = paper };
        // Only 2a and 2b are answered, yet every node is sent in display order, wrappers and
        // duplicates included.
        var json = TestExamUiBuilder.BuildUserResponsesJson(session, new Dictionary<string, object?> { ["2a"] = 1, ["2b"] = "text" });
        var sent = JsonSerializer.Deserialize<List<TestUserAnswerDto>>(json)!;
        Assert.Equal(new[] { "1", "2", "2a", "2b", "3", "1" }, sent.Select(a => a.Id));
        // Index 2 is 2a with its chosen option, and index 3 is 2b with its text.
        Assert.Equal((1, "text"), (sent[2].McqSelectedOptionIndex!.Value, sent[3].TextAnswer));
        var tf = new TestSession { Paper = new() { Questions = [new() { Id = "t", Type = "TRUE_FALSE" }] } };
        Assert.True(JsonSerializer.Deserialize<List<TestUserAnswerDto>>(
            TestExamUiBuilder.BuildUserResponsesJson(tf, new Dictionary<string, object?> { ["t"] = 0 }))![0].TrueFalseSelected);
    }

    [Fact]
    public async Task GradingAnUnreadablePaperFailsWithTheGradersError()
    {
        await StandIn.SignInNewUserAsync();

        // Malformed paper JSON makes grading throw InvalidOperationException rather than return a
        // result.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AppServices.TestApi.GradeAsync("{not json", "[]", 5, "English"));
    }

    [Fact]
    public void TestSessionsKeepTheirPaperAndResultAndReplaceBySameId()
    {
        // GUID ids keep this test's sessions apart from others in the shared store.
        var id = Guid.NewGuid().ToString("N");
        TestSessionStore.Create(id, "Old topic", 10, 5, "mcq", null, null, null, 5);
        // Creating again under the same id replaces the first session's fields.
        TestSessionStore.Create(id, "Algebra", 20, 8, "mixed", 3, 1, "Hindi", 8);
        TestSessionStore.SetPaper(id, "{\"questions\":[]}", new TestPaperResponse { Topic = "Algebra" });
        TestSessionStore.SetResult(id, new TestResultResponse { TotalScore = 6, MaxScore = 8 });
        // An unknown id is ignored rather than created.
        TestSessionStore.SetResult("missing-" + id, new TestResultResponse());

        var s = TestSessionStore.Get(id)!;
        Assert.Equal(("Algebra", 20, 8, "mixed", 3, 1, "Hindi", 8),
            (s.Topic, s.DurationMinutes, s.MaxQuestions, s.TestTypeId, s.StudySessionId, s.StudyPointIndex, s.OutputLanguage, s.TotalMarks));
        Assert.Equal(("{\"questions\":[]}", "Algebra", 6d), (s.PaperJson, s.Paper!.Topic, s.Result!.TotalScore!.Value));
        Assert.Null(TestSessionStore.Get("missing-" + id));

        // Only the newest 30 sessions are kept.
        for (var i = 0; i < 30; i++)
            TestSessionStore.Create($"{id}-{i}", "Filler", 5, 5, "mcq", null, null, null, 5);
        // Thirty newer sessions push this id out while the oldest filler stays.
        Assert.Null(TestSessionStore.Get(id));
        Assert.NotNull(TestSessionStore.Get($"{id}-0"));
    }

    [Fact]
    public void ARetakeUnderTheSameKeyReplacesTheEarlierTestResult()
    {
        var key = "test_" + Guid.NewGuid().ToString("N");
        // Both saves share one key. The second replaces the first rather than adding a row, and
        // the key's row is the newest.
        TestResultsStore.Save("Algebra", 2, 10, "mcq", 20, "test", key);
        TestResultsStore.Save("Algebra", 9, 10, "mcq", 20, "test", key);

        var rows = TestResultsStore.Load();
        Assert.Equal(key, rows[0].Key);
        Assert.Equal(9, rows.Single(r => r.Key == key).Score);
    }

    // ── Researcher and Supervisor parsers ──

    [Theory]
    [InlineData("Plain reply with no headings.", "Research brief")]
    [InlineData("Lead text.\n## Overview\nBody", "In brief|Overview")]
    [InlineData("**Key findings**\n- one\n## Empty\n\n### Summary ###\nDone", "Key findings|Summary")]
    [InlineData("", "")]
    public void ResearchReplySplitsIntoTitledSectionsAtItsHeadings(string markdown, string titles)
    {
        // Rows: a reply with no headings gives one Research brief section, and lead text before
        // the first heading becomes In brief. A bold line counts as a heading, an empty section is
        // dropped, and trailing hashes are stripped from a title. Empty input gives no sections.
        var sections = ResearcherResponseParser.Parse(markdown);

        Assert.Equal(titles, string.Join("|", sections.Select(s => s.Title)));
    }

    [Theory]
    [InlineData("Survey", "## Overview\na\n## Methods\nb\n## Summary\nc", "Overview|Summary")]
    [InlineData(" ", "## Overview\na\n## Methods\nb", "Overview")]
    [InlineData("Survey", "## Methods\nb\n## Sources\nc", "Methods|Sources")]
    [InlineData("Deep dive", "## Overview\na\n## Methods\nb", "Overview|Methods")]
    public void SurveyDepthKeepsOverviewFindingsAndSummaryElseEverySection(string depth, string markdown, string titles)
    {
        // Survey keeps Overview, Key findings and Summary when any of them exist, and a blank
        // depth is treated as Survey. Survey with none of them keeps everything, and any other
        // depth keeps all sections.
        var shown = ResearcherResponseParser.FilterForDepth(ResearcherResponseParser.Parse(markdown), depth);

        Assert.Equal(titles, string.Join("|", shown.Select(s => s.Title)));
    }

    [Theory]
    [InlineData("## Research angles\n- **Costs:** what it takes\n- History of it\n## Gaps and open questions\n1. Who pays?",
        "Costs|History of it|Who pays?")]
    [InlineData("## Overview\na\n## Methods\nb\n## Sources & References\nc\n## Ethics\nd", "Methods|Ethics")]
    [InlineData("## Future directions\n- This is a very long angle that keeps on going well past the sixty character mark",
        "This is a very long angle that keeps on going well past the…")]
    public void DeepDiveAnglesComeFromTheAngleSectionsElseFromOtherTitles(string markdown, string angles)
    {
        // At most 4 angles are taken. They come from list items under angle sections, using a bold
        // label before its colon and dropping list numbers. With no such section they come from
        // other section titles, except Overview and Sources & References. An over-long item is cut
        // to fit sixty characters and ends in an ellipsis.
        Assert.Equal(angles, string.Join("|", ResearcherResponseParser.ExtractAngles(markdown, 4)));
    }

    [Theory]
    [InlineData("Good start.\n## What went well\n- clear\n## Issues\n- short", "Overview:False|What went well:True|Issues:False")]
    [InlineData("Just one paragraph of feedback.", "Feedback:False")]
    [InlineData("**Strengths**:\n- tidy\n## Next steps\n", "Strengths:True")]
    [InlineData(null, "")]
    public void SupervisorReviewSplitsIntoSectionsMarkedPositiveByTitle(string? markdown, string expected)
    {
        // Lead text becomes an Overview section, and a reply with no headings becomes one Feedback
        // section. An empty trailing section is dropped and null gives nothing; only praise titles
        // are marked positive.
        var sections = SupervisorFeedbackParser.Parse(markdown);

        Assert.Equal(expected, string.Join("|", sections.Select(s => $"{s.Title}:{s.IsPositive}")));
    }

    [Fact]
    public void ResearchAndSupervisorHistoriesKeepTheNewestFortyFirst()
    {
        // The tag marks this test's rows in the shared histories.
        var tag = Guid.NewGuid().ToString("N");
        // Forty-one saves against a cap of 40 drop the first. The last save has a blank field,
        // which is stored as null, and each 400-character body is cut to a 300-character preview.
        for (var i = 0; i < 41; i++)
        {
            ResearcherSessionsStore.Save($"{tag} q{i}", i == 40 ? " " : "Field", "Survey", new string('x', 400));
            SupervisorSubmissionsStore.Save($"{tag} t{i}", "rubric", new string('y', 400));
        }

        var research = ResearchHistoryStore.Load();
        Assert.Equal(40, research.Count);
        Assert.Equal(($"{tag} q40", (string?)null, 300), (research[0].Title, research[0].Field, research[0].Preview.Length));
        Assert.DoesNotContain(research, r => r.Title == $"{tag} q0");
        var reviews = SupervisorSubmissionsStore.Load();
        Assert.Equal((40, $"{tag} t40", 300), (reviews.Count, reviews[0].TaskTitle, reviews[0].Preview.Length));
    }

    // ── Teachers ──

    [Fact]
    public void TeachersSetupAndArtifactsAreKeptOnDisk()
    {
        // Padded setup values are trimmed before saving.
        TeachersSessionStore.ApplySetup("  Physics ", " Class 6–8", "ICSE ", " Motion ");
        TeachersSessionStore.Current.LessonPlan = "Lesson text";
        TeachersSessionStore.SaveContext();
        // Sixty-one artifacts leave the newest 60, and the last one's 500-character text becomes a
        // 300-character preview.
        for (var i = 0; i < 61; i++)
            TeachersSessionStore.RecordArtifact(i == 60 ? "worksheet" : "unit_plan", i == 60 ? new string('z', 500) : "x");

        // The context is read back from its JSON file under local application data to show it was
        // written to disk.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaLio", "teachers_context.json");
        var saved = JsonSerializer.Deserialize<TeachersContext>(File.ReadAllText(file))!;
        Assert.Equal(("Physics", "Class 6–8", "ICSE", "Motion", "Lesson text"),
            (saved.Subject, saved.ClassYear, saved.Board, saved.UnitTopic, saved.LessonPlan));
        Assert.True(saved.IsSetupComplete());
        var artifacts = TeachersSessionStore.LoadArtifacts();
        Assert.Equal((60, "worksheet", "Physics", 300), (artifacts.Count, artifacts[0].ArtifactType, artifacts[0].Subject, artifacts[0].Preview.Length));
    }

    [Theory]
    [InlineData("| Week | Topic |\n|---|:--:|\n| 1 | Intro |", "- **Week:** Topic\n- **1:** Intro")]
    [InlineData("| A | B | C |\n| --- |  |  |", "- A — B — C")]
    [InlineData("a\n\n\n\nb", "a\n\nb")]
    [InlineData("   ", "")]
    public void ClassroomMarkdownTurnsTablesIntoBulletLines(string raw, string expected)
    {
        // Table rows become bullet lines: two-column rows as a bold label and value, wider rows
        // joined with dashes. Separator rows, alignment ones included, are dropped, runs of blank
        // lines shrink to one, and whitespace-only input gives an empty string. CRLF is normalised
        // first so the check holds on any platform.
        Assert.Equal(expected, TeachersMarkdown.NormalizeForClassroom(raw).Replace("\r\n", "\n"));
    }

    [Fact]
    public void WorkbookRowsArePaddedToTheWidestRow()
    {
        // The workbook goes into a folder that does not exist yet, so WriteXlsxFile must create
        // it.
        var path = Path.Combine(Path.GetTempPath(), $"toolsa-{Guid.NewGuid():N}", "rows.xlsx");

        // The one-cell title row is shorter than the three-cell data row.
        ClassroomDataExport.WriteXlsxFile(path, "Teachers", new[] { new[] { "Title" }, new[] { "a", "b", "c" } });

        var rows = MiniExcel.Query(path, useHeaderRow: false).Cast<IDictionary<string, object>>().ToList();
        Assert.Equal(2, rows.Count);
        // Padding cells may read back as empty strings, so those are mapped to null before
        // comparing with the padded title row.
        Assert.Equal(new object?[] { "Title", null, null }, rows[0].Values.Select(v => v is string s && s.Length == 0 ? null : v));
        Assert.Equal(new object[] { "a", "b", "c" }, rows[1].Values);
    }

    // ── Career Launch ──

    [Theory]
    [InlineData("## SUMMARY\nBright engineer.\n\n## Work Experience\n- Built things\n### skills\n- C#", "Bright engineer.", "- C#", "- Built things")]
    [InlineData("```markdown\nSummary: Calm lead.\nSkills: SQL\nmore SQL\n```", "Calm lead.", "SQL\nmore SQL", "orig work")]
    [InlineData("{\"summary\":\"From JSON\",\"skills\":[\"Go\",\"Rust\"],\"experience\":{\"Acme\":\"2020\"}}", "From JSON", "Go\nRust", "Acme: 2020")]
    [InlineData("{\"summary\": broken json\n## SUMMARY\nFrom header", "From header", "orig skills", "orig work")]
    public void PolishedSectionsReplaceTheirFieldsAndOthersKeepTheOriginal(string reply, string summary, string skills, string work)
    {
        // Each field holds a marker value so any field the polish leaves alone is visible.
        var data = new CareerLaunchData
        {
            FullName = "Alex", Experience = "3", Skills = "orig skills", WorkExperience = "orig work",
            Suggestions = "orig summary", Education = "orig edu",
        };

        // Rows: headings match whatever their case and level. A code fence is unwrapped and Label:
        // lines are read, with a section running over several lines. A JSON reply gives arrays as
        // lines and objects as key: value, and a broken JSON start falls back to headings.
        var polished = CareerLaunchResumePolish.ApplyPolishedMarkdown(data, reply);

        Assert.Equal((summary, skills, work), (polished.Suggestions, polished.Skills.Replace("\r\n", "\n"), polished.WorkExperience));
        // Name, years and education keep their original values in every row.
        Assert.Equal(("Alex", "3", "orig edu"), (polished.FullName, polished.Experience, polished.Education));
    }

    [Fact]
    public void AReplyWithNoResumeSectionsLeavesTheResumeAsItWas()
    {
        var data = CareerLaunchPresets.SampleResume();

        // When no section is recognised, the very same instance comes back rather than a copy.
        Assert.Same(data, CareerLaunchResumePolish.ApplyPolishedMarkdown(data, "Sorry, I can't help with that."));
    }

    [Theory]
    [InlineData("3", null)]
    [InlineData("3 years", "Years of experience should be a number from 0 to 50.")]
    [InlineData("60", "Years of experience should be between 0 and 50.")]
    public void ResumeExperienceMustBeAWholeNumberOfYears(string experience, string? issue)
    {
        // All other fields are valid, so only the experience value decides the message; a
        // non-number and an out-of-range number each get their own.
        var data = new CareerLaunchData { FullName = "A", TargetRole = "B", Phone = "+1 (555) 010-2040", Email = "a@b.c", Experience = experience };

        Assert.Equal(issue, data.ValidateOptionalFields());
    }

    [Theory]
    [InlineData("| Clarity | 80% |\n| confidence | 70 |\n| Technical depth | 65% |\n| Communication | 75% |\n\n## Overall impression\nGood.\n\n## Strengths\n- x",
        80, 70, 65, 75, "Good.")]
    [InlineData("| Clarity | 40% |\n| Clarity | 55% |\n## Overall impression\nShort answers.", 55, null, null, null, "Short answers.")]
    [InlineData("The interview ended early.", null, null, null, null, null)]
    public void InterviewFeedbackGivesTheFourScoresAndTheOverallImpression(
        string markdown, int? clarity, int? confidence, int? technical, int? communication, string? overall)
    {
        // Rows: labels match case-insensitively with or without a percent sign, and Technical
        // depth counts as technical. A repeated Clarity row keeps the later value, 55, and plain
        // text gives no scores and no impression.
        var f = InterviewFeedbackParser.Parse(markdown);

        Assert.Equal((clarity, confidence, technical, communication, overall),
            (f.ClarityPercent, f.ConfidencePercent, f.TechnicalPercent, f.CommunicationPercent, f.OverallImpression));
    }

    [Fact]
    public void InterviewSessionsExportAsCsvWithEmptyCellsForMissingScores()
    {
        // The name holds a comma and quotes, so the CSV must quote it and double the inner quotes.
        var name = "Sam, \"Jr\" " + Guid.NewGuid().ToString("N")[..6];
        InterviewSessionsStore.Save("Data analyst", "HR", name, 70, null, 60, 80, "feedback");

        // ExportPlacementCsv returns the path of the file it wrote.
        var lines = File.ReadAllLines(InterviewSessionsStore.ExportPlacementCsv());

        Assert.Equal("Name,Role,Interview type,Clarity %,Confidence %,Technical %,Communication %,Completed", lines[0]);
        // The missing confidence score is an empty cell; the completed time at the end is not
        // compared.
        Assert.StartsWith($"\"{name.Replace("\"", "\"\"")}\",Data analyst,HR,70,,60,80,", lines[1]);
    }

    // ── Write&Check ──

    [Theory]
    [InlineData("## Verdict\nScore: 78/100", 78)]
    [InlineData("Overall score - 78 %", 78)]
    [InlineData("**Score:** 7.8/10", 78)]
    [InlineData("Score: 150%", 100)]
    [InlineData("Scored well, no number given.", null)]
    public void WriteCheckScoreIsReadFromTheReviewAsAPercent(string analysis, int? percent)
    {
        // Rows: a score out of 100 or a percent is taken as it is, 7.8/10 is scaled to 78, 150% is
        // capped at 100, and a review with no number stores null.
        WriteCheckResultsStore.Save("Task " + Guid.NewGuid().ToString("N"), "citation", "APA", analysis);

        // The newest saved result is first, and the task type and citation style come back as
        // given.
        var saved = WriteCheckResultsStore.Load()[0];
        Assert.Equal((percent, "citation", "APA"), (saved.ScorePercent, saved.TaskType, saved.CitationStyle));
    }
}
