/*
 * Exercises the second group of tools by calling the same services, parsers and stores their pages
 * call, against StandIn: the Logic Booster puzzle and grading requests and its streak file,
 * StagePro feedback and history, the CodeHub hand-off rules per account kind, Coder's local
 * runner, Habit Craft and Scheduler parsing and storage, and the Student dashboard snapshot, CSV
 * export and parent PIN lock. Several tests delete or write JSON files under DataDir first, so
 * counts and streaks start from a known state rather than from earlier runs. The sign-in helper
 * here adds what StandIn.SignInNewUserAsync lacks: a mobile number, a verified email and operator
 * approval.
 */
using System.Text.Json;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using BellaLio.App.Views;
using Xunit;

namespace BellaLio.App.Tests;

/// <summary>
/// Logic Booster, StagePro, CodeHub hand-off, Coder runs, Habit Craft, Scheduler and the Student
/// dashboard (snapshot, usage export, parent PIN lock), each through the services, parsers and
/// stores its page calls, on the stand-in server.
/// </summary>
public class ToolsCTests
{
    /// <summary>
    /// The folder where the stores keep their JSON files; tests delete files here to reset a store
    /// before checking its counts.
    /// </summary>
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaLio");

    // ------------------------------------------------------------------ Logic Booster

    [Fact]
    public async Task LogicBoosterPuzzleIsGradedAndASolveStartsTheStreak()
    {
        await StandIn.SignInNewUserAsync();
        // Removing the streak file resets TotalSolved to 0, which the wrong-answer check below
        // relies on.
        File.Delete(Path.Combine(DataDir, "logic_booster_streak.json"));

        // LogicBoosterPage.FetchChatPuzzleAsync, then FromLandingStylePuzzle.
        var puzzleReply = await AppServices.Api.PostAsync(new ApiRequest
        {
            Keyword = "/puzzle Easy Numbers",
            Tool = "Logic Booster",
            Params = new Dictionary<string, string> { ["stage"] = "SESSION", ["topic"] = "Numbers · Easy", ["puzzle_mode"] = "new" },
        });
        // The raw reply becomes puzzle data; a playable puzzle is at least 24 characters long,
        // comes with a hint and has no verdict yet.
        var puzzle = LogicBoosterPage.FromLandingStylePuzzle(puzzleReply.ResponseText ?? "");
        Assert.True(puzzle.Puzzle.Trim().Length >= 24 && LogicPuzzleDisplay.IsPlayablePuzzle(puzzle.Puzzle));
        Assert.False(string.IsNullOrWhiteSpace(puzzle.Hint));
        Assert.Null(puzzle.IsCorrect);

        // CheckAnswerAsync: a wrong answer first (the sequence only grows, so 0 is never next).
        var wrong = await GradeAsync(puzzle, "0");
        // A wrong verdict still reveals the expected answer, which the second grading sends back
        // to get a correct verdict.
        Assert.False(wrong.IsCorrect);
        Assert.False(string.IsNullOrWhiteSpace(wrong.Answer));
        Assert.Equal(0, LogicBoosterStreakStore.TotalSolved);

        var right = await GradeAsync(puzzle, wrong.Answer!);
        Assert.True(right.IsCorrect);
        Assert.Equal(puzzle.Puzzle, right.Puzzle);
        // Grading alone does not touch the streak, since TotalSolved would otherwise reach 2 here;
        // the page records the attempt itself, and a first solve gives streak 1.
        LogicBoosterStreakStore.RecordAttempt(true);
        Assert.Equal(1, LogicBoosterStreakStore.CurrentStreak);
        Assert.Equal(1, LogicBoosterStreakStore.TotalSolved);
    }

    /// <summary>
    /// Mirrors CheckAnswerAsync: the answer must pass the input check, is sent with the puzzle text
    /// in grade mode, and the parsed reply is merged with the prior puzzle so its text carries
    /// over.
    /// </summary>
    private static async Task<LogicPuzzleData> GradeAsync(LogicPuzzleData prior, string answer)
    {
        Assert.Null(LogicPuzzleDisplay.InvalidAnswerUserMessage(answer));
        var reply = await AppServices.Api.PostAsync(new ApiRequest
        {
            Keyword = "/judge " + answer,
            Tool = "Logic Booster",
            Params = new Dictionary<string, string>
            {
                ["stage"] = "SESSION",
                ["topic"] = "Numbers · Easy",
                ["puzzle_text"] = prior.Puzzle,
                ["user_answer"] = answer,
                ["puzzle_mode"] = "grade",
            },
        });
        var raw = reply.ResponseText ?? "";
        return LogicPuzzleDisplay.ApplyGradeResult(LogicPuzzleParser.Parse(raw), raw, prior, answer);
    }

    /// <summary>The typed answer must match the expected one: an AI "yes" alone never counts.</summary>
    [Theory]
    [InlineData("CORRECT: yes\nANSWER: 12\nEXPLANATION: Each step adds 2.", "12", true)]
    [InlineData("CORRECT: yes\nANSWER: 12\nEXPLANATION: Each step adds 2.", "13", false)]
    [InlineData("CORRECT: no\nANSWER: 12\nEXPLANATION: Each step adds 2.", "12", false)]
    [InlineData("CORRECT: yes\nEXPLANATION: Each step adds 2.", "12", false)]
    [InlineData("CORRECT: <yes or no>\nANSWER: 12", "12", true)]
    [InlineData("CORRECT: yes | ANSWER: Mango | EXPLANATION: The letters spell mango.", "a mango!", true)]
    [InlineData("ANSWER: Red house\nEXPLANATION: Only the red house has a garden.", "blue house", false)]
    public void GradeVerdictFollowsTheExpectedAnswer(string raw, string answer, bool expected)
    {
        // Every verdict must hand back the prior puzzle's text unchanged.
        var prior = new LogicPuzzleData { Puzzle = "A number sequence follows one fixed rule: 2, 4, 6, 8, 10. Which number comes next?" };

        // Worked cases: a yes with a matching answer is correct, a yes with another answer is not;
        // a "no" wins even over a match; a yes with no ANSWER line fails; a template placeholder
        // in CORRECT still passes on a match; "a mango!" is accepted for "Mango"; with no CORRECT
        // line a different answer fails.
        var verdict = LogicPuzzleDisplay.ApplyGradeResult(LogicPuzzleParser.Parse(raw), raw, prior, answer);

        Assert.Equal(expected, verdict.IsCorrect);
        Assert.Equal(prior.Puzzle, verdict.Puzzle);
    }

    [Theory]
    [InlineData("", "Type your answer first.")]
    [InlineData("?!", "Enter a real answer using letters or numbers — special characters alone won't work.")]
    [InlineData("42", null)]
    public void AnswersWithoutLettersOrDigitsAreRejectedBeforeGrading(string answer, string? message)
    {
        // Empty and symbol-only answers each get their own message; any answer with a letter or
        // digit gets null and goes on to grading.
        Assert.Equal(message, LogicPuzzleDisplay.InvalidAnswerUserMessage(answer));
    }

    [Fact]
    public void AOneWordAnswerToALongCluePuzzleIsNotTakenForNonsense()
    {
        const string puzzle = "Clue 1: Ana, Ben and Cy each keep one pet: a cat, a dog or a fish. " +
            "Clue 2: Ben's pet barks. Clue 3: Cy cannot keep a pet out of water. Who keeps the cat?";

        // A name taken from the clues is a real answer even at one word, while a placeholder in
        // angle brackets or a greeting counts as nonsense.
        Assert.False(LogicPuzzleDisplay.LooksLikeNonsenseAnswer("Ana", puzzle));
        Assert.True(LogicPuzzleDisplay.LooksLikeNonsenseAnswer("<name>", puzzle));
        Assert.True(LogicPuzzleDisplay.LooksLikeNonsenseAnswer("hello", puzzle));
    }

    /// <summary>Streak: +1 when the last solve was yesterday, unchanged the same day, back to 1 after a gap.</summary>
    [Theory]
    [InlineData(null, 0, 0, 1)]
    [InlineData(1, 3, 3, 4)]
    [InlineData(0, 3, 3, 3)]
    [InlineData(2, 3, 0, 1)]
    public void StreakCountsConsecutiveDaysWithASolve(int? lastSolvedDaysAgo, int storedStreak, int shownBefore, int shownAfter)
    {
        var path = Path.Combine(DataDir, "logic_booster_streak.json");
        Directory.CreateDirectory(DataDir);
        // Each case starts either with no file or with a written file whose LastSolvedDay is the
        // given number of days before today.
        File.Delete(path);
        if (lastSolvedDaysAgo is { } ago)
        {
            // The anonymous object's property names are what the store reads back, so they must
            // match its JSON fields.
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                Streak = storedStreak,
                TotalSolved = 5,
                LastSolvedDay = DateTime.Now.Date.AddDays(-ago).ToString("yyyy-MM-dd"),
            }));
        }
        var solvedBefore = LogicBoosterStreakStore.TotalSolved;

        // The shown streak already allows for a gap: a solve two days ago shows 0 though 3 is
        // stored, and a failed attempt changes nothing.
        Assert.Equal(shownBefore, LogicBoosterStreakStore.CurrentStreak);
        LogicBoosterStreakStore.RecordAttempt(false);
        Assert.Equal(shownBefore, LogicBoosterStreakStore.CurrentStreak);
        // A solve then gives: no file 1, yesterday stored plus 1, today unchanged, a two-day gap
        // back to 1; in each case TotalSolved rises by one.
        LogicBoosterStreakStore.RecordAttempt(true);

        Assert.Equal(shownAfter, LogicBoosterStreakStore.CurrentStreak);
        Assert.Equal(solvedBefore + 1, LogicBoosterStreakStore.TotalSolved);
    }

    // ------------------------------------------------------------------ StagePro

    [Fact]
    public async Task StageProRoundGetsScoredFeedbackAndIsKeptInHistory()
    {
        await StandIn.SignInNewUserAsync();
        // Three user answers, each long and on topic, so all three count as meaningful turns.
        var messages = new List<ChatMessage>
        {
            Msg("assistant", "Welcome. As your examiner for this Viva on \"AI Ethics\", please begin."),
            Msg("user", "AI ethics means building systems that are fair, transparent and accountable to the people they affect, for example loan models."),
            Msg("assistant", "Noted. Why does transparency matter for AI Ethics?"),
            Msg("user", "Transparency matters because users affected by an automated decision deserve to know why the model refused them and how to appeal."),
            Msg("assistant", "Noted. Who is accountable?"),
            Msg("user", "Accountability means a named team owns the model, audits its bias every quarter and publishes the results for regulators."),
        };

        // UnityTalkPage.FinishToolSessionAsync for StagePro.
        var turns = StageProFeedbackHelper.CountMeaningfulUserTurns(messages);
        var analysis = await StageProFeedbackHelper.AnalyzeAsync(messages, "Viva", "AI Ethics", "Examiner", "10 min");
        // The session is saved with its turn count and the last message as closing text; Load()[0]
        // must be this save, so the newest entry comes first.
        StageProSessionsStore.Save("Viva", "AI Ethics", "Examiner", "10 min", turns, messages[^1].Content);

        Assert.Equal(3, turns);
        Assert.NotNull(analysis);
        // The analysis opens with the scenario, topic and turn count, and because the answers name
        // the topic, that appears among the strengths.
        Assert.StartsWith("You completed a Viva on \"AI Ethics\" with 3 spoken turns", analysis!.Overall);
        Assert.Equal(3, analysis.ClarityStars);
        Assert.Contains("You referred to the topic directly", analysis.Strengths);
        Assert.NotEmpty(analysis.Improvements);
        Assert.StartsWith("Rehearse a 30-second opening", analysis.Tip);
        var saved = StageProSessionsStore.Load()[0];
        Assert.Equal(("Viva", "AI Ethics", "Examiner", 3), (saved.Scenario, saved.Topic, saved.AiRole, saved.MessageCount));
    }

    /// <summary>Filler-only rounds score zero; a too-short transcript keeps the local summary (no request either way).</summary>
    [Theory]
    [InlineData(new[] { "ok", "...", "42", "hmm" }, 0, "No student speech was recorded in this Viva on AI Ethics round.")]
    [InlineData(new[] { "Ethics matters" }, 1, "This Viva on AI Ethics round ended very early")]
    public async Task RoundsWithoutRealAnswersKeepTheLocalSummary(string[] answers, int turns, string overallStart)
    {
        var messages = answers.Select(a => Msg("user", a)).ToList();

        // Filler, ellipses and bare numbers are not turns: with none the summary says no speech
        // was recorded and every star is 0, while one short turn gives the early-end summary with
        // stars in 1–5.
        var analysis = await StageProFeedbackHelper.AnalyzeAsync(messages, "Viva", "AI Ethics", "Examiner");

        Assert.Equal(turns, StageProFeedbackHelper.CountMeaningfulUserTurns(messages));
        Assert.StartsWith(overallStart, analysis!.Overall);
        if (turns == 0)
            Assert.Equal((0, 0, 0), (analysis.ClarityStars, analysis.ConfidenceStars, analysis.ContentStars));
        else
            Assert.InRange(analysis.ClarityStars, 1, 5);
    }

    private static ChatMessage Msg(string role, string content) => new() { Role = role, Content = content };

    // ------------------------------------------------------------------ CodeHub hand-off

    [Fact]
    public async Task CodeHubHandoffGivesAOneTimeLinkToAPremiumAccount()
    {
        // The hand-off needs an account with a mobile number, a verified email and approval, plus
        // an active premium plan.
        var email = await SignInWithMobileAsync();
        await StandIn.OperatorAsync("subscription", new { email, active = true, plan = "premium" });

        // ToolLauncher.OpenCodeHubHandoffAsync for codehub_projects and codehub_learning.
        var (okProjects, projectsUrl) = await CodeHubHandoff.FetchUrlAsync("internship");
        var (okLearning, learningUrl) = await CodeHubHandoff.FetchUrlAsync("courses");

        Assert.True(okProjects, projectsUrl);
        Assert.True(okLearning, learningUrl);
        Assert.StartsWith(StandIn.BaseUrl + "codehub/handoff/", projectsUrl);
        Assert.NotEqual(projectsUrl, learningUrl);
        Assert.True(Uri.IsWellFormedUriString(projectsUrl, UriKind.Absolute));
    }

    /// <summary>
    /// Account setups the refusal theory can arrange before asking for a link.
    /// </summary>
    public enum CodeHubAccount { SignedOut, Unapproved, NoMobile, Standard }

    [Theory]
    [InlineData(CodeHubAccount.SignedOut, "internship", false, "Please sign in again, then open CodeHub.")]
    [InlineData(CodeHubAccount.Unapproved, "courses", false, "Your plan does not include this CodeHub tool. Activate Premium (or Standard for Learning) on bellalio.com.")]
    [InlineData(CodeHubAccount.NoMobile, "courses", false, "Add your mobile number when signing up on bellalio.com, then try again.")]
    [InlineData(CodeHubAccount.Standard, "internship", false, "Your plan does not include this CodeHub tool. Activate Premium (or Standard for Learning) on bellalio.com.")]
    [InlineData(CodeHubAccount.Standard, "learning", true, null)]
    public async Task CodeHubHandoffIsRefusedUnlessTheAccountQualifies(CodeHubAccount account, string page, bool ok, string? message)
    {
        // Each case leaves one shortfall: signed out, not approved, no mobile number, or a
        // standard plan, which is refused for internship but accepted for learning.
        switch (account)
        {
            case CodeHubAccount.SignedOut:
                AppServices.Auth.SignOut();
                break;
            case CodeHubAccount.Unapproved:
                await SignInWithMobileAsync(approve: false);
                break;
            case CodeHubAccount.NoMobile:
                var plain = await StandIn.SignInNewUserAsync();
                await StandIn.OperatorAsync("subscription", new { email = plain, active = true, plan = "premium" });
                break;
            case CodeHubAccount.Standard:
                var email = await SignInWithMobileAsync();
                await StandIn.OperatorAsync("subscription", new { email, active = true, plan = "standard" });
                break;
        }

        var (gotUrl, text) = await CodeHubHandoff.FetchUrlAsync(page);

        Assert.Equal(ok, gotUrl);
        if (ok)
            Assert.StartsWith(StandIn.BaseUrl + "codehub/handoff/", text);
        else
            Assert.Equal(message, text);
    }

    /// <summary>Like StandIn.SignInNewUserAsync, with the mobile number CodeHub needs.</summary>
    private static async Task<string> SignInWithMobileAsync(bool approve = true)
    {
        // A new email on each call keeps sign-up from clashing with accounts from earlier runs.
        var email = $"coder{Guid.NewGuid():N}@test.example";
        AppServices.Auth.SignOut();
        await AppServices.Auth.SignUpAsync(email, "Passw0rd!", fullName: "Test Coder", mobile: "9876543210",
            privacyAccepted: true, termsAccepted: true);
        // The verification link is read from the StandIn outbox and opened with a plain HttpClient
        // so the email is confirmed before signing in.
        var outbox = await StandIn.OperatorGetAsync($"outbox?email={Uri.EscapeDataString(email)}&kind=verify_email");
        using (var http = new HttpClient())
            (await http.GetAsync(outbox!["mails"]![0]!["link"]!.GetValue<string>())).EnsureSuccessStatusCode();
        await AppServices.Auth.SignInAsync(email, "Passw0rd!");
        // Approval allows every tool; the Unapproved case skips it to get the plan refusal.
        if (approve)
            await StandIn.OperatorAsync("access", new { email, approved = true, allowed_tools = new[] { "*" } });
        return email;
    }

    // ------------------------------------------------------------------ Coder

    [Fact]
    public async Task CoderRunShowsTheErrorTheAiDebugsAndTheFixedCodeRuns()
    {
        await StandIn.SignInNewUserAsync();
        var problem = CoderProblems.All[0];
        // The buggy code divides by len(values) - 3, which is 0 for three values, so Python raises
        // ZeroDivisionError.
        const string buggy = "values = [3, 4, 5]\nprint(sum(values) / (len(values) - 3))\n";

        // BellaLioCoderPage.Run_Click, then Ai_Click with mode "debug".
        var (failed, failOutput) = await CoderRunService.RunAsync("Python", buggy);
        // The failing run's output, error and exit code included, goes into the debug request,
        // whose answer must name the same error.
        var debug = await CoderAiHelper.AskAsync("debug", problem, "Python", buggy, failOutput);
        var (ok, output) = await CoderRunService.RunAsync("Python", "values = [3, 4, 5]\nprint(sum(values) / len(values))\n");

        Assert.False(failed);
        Assert.Contains("ZeroDivisionError", failOutput);
        Assert.EndsWith("Exit code: 1", failOutput);
        Assert.Contains("ZeroDivisionError", debug);
        Assert.True(ok, output);
        // Without the - 3 the sum 12 over 3 prints 4.0; the output ends with the exit code, and
        // line endings are normalised before comparing.
        Assert.Equal("4.0\nExit code: 0", output.Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task LanguagesWithoutALocalRunnerGetPracticeCommands()
    {
        // Java has no local runner here, so the run fails with a message that lists commands to
        // run the code by hand.
        var (ok, output) = await CoderRunService.RunAsync("Java", "public class Solution { }");

        Assert.False(ok);
        Assert.StartsWith("No local runner for Java on this PC.", output);
        Assert.Contains("java practice.java", output);
    }

    // ------------------------------------------------------------------ Habit Craft

    [Fact]
    public async Task HabitCraftReplyBecomesASavedSchedule()
    {
        await StandIn.SignInNewUserAsync();
        var chat = AppServices.Chat;

        // ToolFlowPage launch for habit_craft, a chat turn, then ChatPage.HabitSchedule_Click and
        // HabitSchedulePage.Save_Click.
        await chat.StartToolSessionAsync("habit_craft", new Dictionary<string, string>
        {
            ["topic"] = "Morning routine",
            ["model"] = "Zensanex AI",
            ["wake_time"] = "07:15",
        });
        await chat.SendMessageAsync("I wake up at 7:15 am on school days.");
        Assert.True(chat.IsHabitCraftActive());
        var entries = HabitEntriesParser.Parse(chat.LastAssistantContent);
        // The tool topic names the schedule, with "Habits" when there is none.
        var saved = HabitScheduleStore.Save(chat.ToolSessionTopic ?? "Habits", entries);

        // Seven entries in HH:mm order, which sorts the same as time of day under ordinal
        // comparison, starting at the wake time.
        Assert.Equal(7, entries.Count);
        Assert.Equal(("07:15", "Wake up and drink a glass of water"), (entries[0].Time, entries[0].Label));
        Assert.Equal(entries.Select(e => e.Time).Order(StringComparer.Ordinal), entries.Select(e => e.Time));
        // The newest saved schedule comes first in Load.
        var stored = HabitScheduleStore.Load()[0];
        Assert.Equal(saved.Id, stored.Id);
        Assert.Equal(saved.Topic, stored.Topic);
        Assert.Equal(entries.Select(e => e.Label), stored.Entries.Select(e => e.Label));
    }

    [Theory]
    [InlineData("Plan:\n[HABIT_ENTRIES]\n21:00 | Read\n06:30 | Run | 5 km\n[/HABIT_ENTRIES]\n10:00 | outside the tags",
        "06:30=Run | 5 km;21:00=Read")]
    [InlineData("07:00 | Wake\n7:5 | too short\nno separator here\n12:00|Lunch", "07:00=Wake;12:00=Lunch")]
    [InlineData("Just some advice without a schedule.", "")]
    [InlineData("", "")]
    public void HabitEntriesAreTimedLinesInsideTheTags(string reply, string expected)
    {
        // Inside [HABIT_ENTRIES] tags only the tagged lines count, sorted by time; without tags
        // every line is scanned. A line needs an HH:mm time and a "|" label, extra "|" parts stay
        // in the label, and a short time such as 7:5 is skipped.
        var entries = HabitEntriesParser.Parse(reply);

        Assert.Equal(expected, string.Join(";", entries.Select(e => $"{e.Time}={e.Label}")));
    }

    // ------------------------------------------------------------------ Scheduler

    [Fact]
    public void SchedulerWeekGridFromTheWizardIsSavedAsAPlan()
    {
        // ToolFlowPage "View week grid", then SchedulerWeekPage.OnNavigatedTo and Save_Click.
        var blocks = SchedulerStore.BuildDefaultWeek("Revision", "College");
        // BuildDefaultWeek with a study label and a classes label gives 11 blocks over Monday to
        // Saturday with no Sunday, and Saturday's single block carries the study label.
        var week = new SavedSchedulerPlan { Topic = "Exam week", WakeTime = "06:30", SleepTime = "22:30", Blocks = blocks };
        var saved = SchedulerStore.Save("Exam week", "06:30", "22:30", blocks);

        Assert.Equal(11, blocks.Count);
        Assert.Equal(new[] { "Fri", "Mon", "Sat", "Thu", "Tue", "Wed" }, blocks.GroupBy(b => b.Day).Select(g => g.Key).Order());
        // The busiest day totals 8 hours, under the warning limit.
        Assert.Equal(8, week.TotalHoursPerDay);
        Assert.False(week.TotalHoursPerDay > SchedulerStore.MaxHoursWarning);
        var stored = SchedulerStore.Load()[0];
        Assert.Equal((saved.Id, "Exam week", "06:30", "22:30", 11), (stored.Id, stored.Topic, stored.WakeTime, stored.SleepTime, stored.Blocks.Count));
        Assert.Equal("Revision", stored.Blocks.Single(b => b.Day == "Sat").Label);
    }

    /// <summary>The busiest day's hours; unreadable or overnight blocks count one hour.</summary>
    [Theory]
    [InlineData("Mon 09:00-12:00;Tue 08:00-13:00", 5)]
    [InlineData("Mon 09:00-12:00;Mon 13:00-14:30", 4.5)]
    [InlineData("Mon 23:00-01:00;Mon soon-later", 2)]
    [InlineData("Mon 06:00-21:00", 15)]
    [InlineData("", 0)]
    public void BusiestDayHoursDecideTheWarning(string spec, double hours)
    {
        // Each spec item is "Day HH:MM-HH:MM": the first three characters are the day and the rest
        // splits at "-".
        var blocks = spec.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(b =>
        {
            var (day, times) = (b[..3], b[4..].Split('-'));
            return new SchedulerBlock { Day = day, StartTime = times[0], EndTime = times[1] };
        }).ToList();

        var plan = new SavedSchedulerPlan { Blocks = blocks };

        // Hours add up per day and the largest day counts: Mon 3 plus 1.5 gives 4.5; an overnight
        // 23:00–01:00 and an unreadable block count one hour each, giving 2; of these cases only
        // the 15-hour day is over the warning limit.
        Assert.Equal(hours, plan.TotalHoursPerDay, 3);
        Assert.Equal(hours > 14, plan.TotalHoursPerDay > SchedulerStore.MaxHoursWarning);
    }

    // ------------------------------------------------------------------ Student dashboard

    [Fact]
    public async Task DashboardSnapshotAndUsageExportCoverStoredResults()
    {
        await StandIn.SignInNewUserAsync();
        // Clearing these files leaves only this test's saves for the snapshot and export to count.
        foreach (var file in new[] { "test_results.json", "logic_booster_streak.json", "stagepro_sessions.json", "habit_schedules.json", "scheduler_plans.json" })
            File.Delete(Path.Combine(DataDir, file));
        var tag = Guid.NewGuid().ToString("N")[..6];
        var strong = $"Algebra {tag}";
        // The comma in the weak topic checks that the export quotes such fields.
        var weak = $"Optics, waves {tag}";

        // TestResultPage, LogicBoosterPage, UnityTalkPage (StagePro), HabitSchedulePage, SchedulerWeekPage.
        StudentDashboardRepository.SaveStandaloneTestResult(Session(strong, 9, 10));
        StudentDashboardRepository.SaveStandaloneTestResult(Session(weak, 4, 10));
        LogicBoosterStreakStore.RecordAttempt(true);
        StageProSessionsStore.Save("Seminar", "Solar power", "Panel", "10 min", 4, "Good pace.");
        HabitScheduleStore.Save("Sleep", [new HabitEntry { Time = "22:00", Label = "Lights out" }]);
        SchedulerStore.Save("Term plan", "07:00", "23:00", SchedulerStore.BuildDefaultWeek("Study", "Classes"));

        // StudentDashboardPage.LoadAsync, then the Usage report card's export.
        var snapshot = new StudentDashboardRepository().LoadSnapshot();
        // Export writes a file and returns its path; the header row is Tool,Item,Detail,Score,Date
        // and each row's date follows FormatDate for the current time.
        var csv = File.ReadAllLines(DashboardUsageExport.Export(snapshot));

        Assert.Equal(new[] { 40, 90 }, snapshot.TestResults.Select(t => t.Percent).Order());
        Assert.Contains(strong, snapshot.StrongestSubjects);
        Assert.Contains(weak, snapshot.NeedsAttentionSubjects);
        Assert.Equal((1, 1), (snapshot.LogicBoosterSolved, snapshot.LogicBoosterStreak));
        Assert.Equal(("Solar power", 1, 1), (snapshot.StageProSessions[0].Topic, snapshot.HabitSchedules.Count, snapshot.SchedulerPlans.Count));
        Assert.Equal("Tool,Item,Detail,Score,Date", csv[0]);
        var today = StudentDashboardRepository.FormatDate(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Contains($"Test,{strong},9/10,90%,{today}", csv);
        Assert.Contains($"Test,\"Optics, waves {tag}\",4/10,40%,{today}", csv);
        // The Logic Booster row carries the solved count as its score and leaves the date empty,
        // while the other non-test rows leave the score empty.
        Assert.Contains("Logic Booster,Puzzles solved,Streak 1,1,", csv);
        Assert.Contains($"StagePro,Seminar · Solar power,4 messages,,{today}", csv);
        Assert.Contains($"Habit Craft,Sleep,1 blocks,,{today}", csv);
        Assert.Contains($"Scheduler,Term plan,11 blocks,,{today}", csv);
    }

    [Fact]
    public void DashboardCountsATopicTestOnceThoughItIsAlsoInTheTestStore()
    {
        // A study session with one point whose sub-point is the test's topic.
        var study = StudySessionStore.Create(new StudySession
        {
            ToolRouteId = "study_master",
            Topic = "Topic test " + Guid.NewGuid().ToString("N")[..6],
            Points = [new StudyMasterPoint { Chapter = "Cells", SubPoint = "Mitosis" }],
        });
        var before = new StudentDashboardRepository().LoadSnapshot();

        // TestResultPage for a test started from a course topic.
        StudentDashboardRepository.SaveTopicExamMarkFromTest(Session("Mitosis", 59, 100), study, 0, "study_topic_test");
        var after = new StudentDashboardRepository().LoadSnapshot();

        Assert.Equal(before.TotalExamsTaken + 1, after.TotalExamsTaken);
        Assert.Single(after.NeedsAttentionSubjects, s => s.Contains("Mitosis"));
    }

    /// <summary>
    /// Builds a finished test with the given score and maximum; TotalMarks truncates the maximum to
    /// an int.
    /// </summary>
    private static TestSession Session(string topic, double score, double max) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Topic = topic,
        TotalMarks = (int)max,
        Result = new TestResultResponse { TotalScore = score, MaxScore = max },
    };

    [Fact]
    public async Task DashboardPinIsSetThroughTheParentEmailAndUnlocksTheDashboard()
    {
        // The student's own address must never appear in the masked parent email.
        var student = await StandIn.SignInNewUserAsync();
        var parent = $"parent{Guid.NewGuid():N}@test.example";
        var lockService = AppServices.DashboardLock;

        // StudentDashboardPage: status, send-code, verify-code, set-pin; later unlock and forgot PIN.
        var before = await lockService.StatusAsync();
        // The code goes to the parent address and the reply masks it, keeping its first two
        // letters.
        var sent = await lockService.SendCodeAsync(parent);
        // The first mailed code verifies and returns a recovery token, which SetPinAsync needs to
        // set the PIN.
        var verified = await lockService.VerifyCodeAsync(await LockCodeAsync(parent, 1));
        var set = await lockService.SetPinAsync(verified.RecoveryToken, "246810");
        var after = await lockService.StatusAsync();
        var wrongPin = await lockService.UnlockAsync("135791");
        var unlocked = await lockService.UnlockAsync("246810");
        // Passing null resends to the stored parent email for a forgotten PIN; the second mailed
        // code gives a new token, and the new PIN replaces the old one.
        var forgot = await lockService.SendCodeAsync(null);
        var reverified = await lockService.VerifyCodeAsync(await LockCodeAsync(parent, 2));
        var reset = await lockService.SetPinAsync(reverified.RecoveryToken, "112233");

        Assert.True(before.Success);
        Assert.False(before.Enabled);
        Assert.True(sent.Success);
        Assert.StartsWith("pa***@", sent.MaskedEmail);
        Assert.True(verified.Success);
        Assert.True(set.Success);
        Assert.True(after.Enabled);
        Assert.Equal(sent.MaskedEmail, after.MaskedEmail);
        Assert.False(wrongPin.Success);
        Assert.Equal("Incorrect PIN. Please try again.", StudentDashboardLockService.HumanizeError(wrongPin.Error));
        Assert.True(unlocked.Success);
        Assert.True(forgot.Success);
        Assert.True(reset.Success);
        Assert.True((await lockService.UnlockAsync("112233")).Success);
        Assert.False((await lockService.UnlockAsync("246810")).Success);
        Assert.DoesNotContain(student, sent.MaskedEmail);
    }

    [Fact]
    public async Task DashboardLockRefusesBadInputWithReadableErrors()
    {
        await StandIn.SignInNewUserAsync();
        var lockService = AppServices.DashboardLock;

        // Each call fails with an error code; HumanizeError turns most into user text, while the
        // resend without a lock and the made-up recovery token are checked by their raw codes.
        var unlockWithoutLock = await lockService.UnlockAsync("123456");
        var forgotWithoutLock = await lockService.SendCodeAsync(null);
        var badEmail = await lockService.SendCodeAsync("not-an-email");
        var badCode = await lockService.VerifyCodeAsync("000000");
        var badToken = await lockService.SetPinAsync("made-up", "123456");
        AppServices.Auth.SignOut();
        var signedOut = await lockService.StatusAsync();

        Assert.Equal("No parent PIN is set up yet.", StudentDashboardLockService.HumanizeError(unlockWithoutLock.Error));
        Assert.Equal("not_enabled", forgotWithoutLock.Error);
        Assert.Equal("Enter a valid parent or teacher email.", StudentDashboardLockService.HumanizeError(badEmail.Error));
        // A code that was never sent is reported as expired.
        Assert.Equal("The code has expired. Request a new one.", StudentDashboardLockService.HumanizeError(badCode.Error));
        Assert.Equal("invalid_recovery_token", badToken.Error);
        Assert.Equal(("auth_required", "Please sign in again to open the dashboard."),
            (signedOut.Error, StudentDashboardLockService.HumanizeError(signedOut.Error)));
    }

    /// <summary>
    /// Reads the lock codes mailed to the parent, checks that exactly nth have been sent so far,
    /// and returns the latest one.
    /// </summary>
    private static async Task<string> LockCodeAsync(string parentEmail, int nth)
    {
        var outbox = await StandIn.OperatorGetAsync($"outbox?email={Uri.EscapeDataString(parentEmail)}&kind=dashboard_lock_code");
        var mails = outbox!["mails"]!.AsArray();
        Assert.Equal(nth, mails.Count);
        return mails[nth - 1]!["code"]!.GetValue<string>();
    }
}
