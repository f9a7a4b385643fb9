/*
 * Drives each tool the way its page does, through a signed-in chat service (StartToolSessionAsync,
 * SendMessageAsync, SelectChat), then pins down the static helpers and stores that score,
 * schedule, parse and keep what those runs produce. The first group runs whole sessions against
 * StandIn and asserts on chat.Messages and the tool state. The second group feeds hand-built
 * inputs straight to DebateMeterHelper, DebateRoundTracker, RecallGuruLogic, RecallScheduleStore,
 * the Be My and talk summary builders, ConfidenceLadderParser, ConfidenceSessionStore and the Goal
 * Achiever types. Store lookups pick entries by a fresh Guid-based topic or by the returned Id, so
 * entries left by other tests do not disturb the assertions.
 */
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Xunit;

namespace BellaLio.App.Tests;

/// <summary>
/// Debate, Recall Guru, Be My, Confidence Booster, Personality Development, Mental Wellness and
/// Goal Achiever: each run as ToolFlowPage and the chat page drive it, on the stand-in server, then
/// the scoring, scheduling, parsing and storage rules those runs rest on.
/// </summary>
public class ToolsBTests
{
    // ── Jobs, run as the pages run them ──

    [Fact]
    public async Task DebateScoresFiveRoundsAndTheSummaryPageReadsThemBack()
    {
        // Each job test starts from its own signed-in chat from StandIn, unlike the Recall drill
        // tests further down, which use the shared AppServices.Chat.
        var chat = await StandIn.SignedInChatAsync();
        // The motion is the payload's topic and the side is an extra parameter; both are read back
        // through DebateTopic and DebateSide after the chat is reselected.
        await chat.StartToolSessionAsync("debate_master",
            StandIn.LaunchPayload("Homework should be banned", ("side", "Against")));
        Assert.Null(chat.Error);
        Assert.True(chat.IsDebateMasterActive());
        // The header counts round one as soon as the session opens, before any argument is sent.
        Assert.Contains("Round 1 of 5", chat.DebateHeaderSubtitle);

        // Six arguments are sent but only five rounds are scored: the meter skips the second user
        // turn, and the other five fill rounds one to five, so IsComplete holds once all six are
        // in.
        string[] rounds =
        {
            "Homework is useful because evidence from practice shows real consequences for the people affected by it.",
            "The people who bear its costs are mostly tired students, because long evenings leave no time for rest.",
            "Evidence across most cases shows that homework helps when it is short, for example ten minutes of reading.",
            "A better answer exists because teachers can set fewer but richer tasks, and quality matters more than quantity.",
            "Students learn responsibility from homework, since planning their own time is a skill they need later at work.",
            "Finally homework lets parents see what children learn, for instance a maths sheet shows which topics need practice.",
        };
        foreach (var round in rounds)
            await chat.SendMessageAsync(round);

        // Only user turns carry DebateScore, so assistant replies are filtered out and the list
        // index follows the order the arguments were sent.
        var users = chat.Messages.Where(m => m.Role == "user").ToList();
        Assert.Equal(6, users.Count);
        // The second argument is never scored: one scored round of one user turn gives no score.
        Assert.Null(users[1].DebateScore);
        Assert.All(users.Where(u => u != users[1]), u =>
        {
            // Each scored turn sits on the 0–100 meter scale and has a label such as Strong or
            // Covered 1/3, as the meter theory below pins down.
            Assert.InRange(u.DebateScore!.Value, 0, 100);
            Assert.False(string.IsNullOrEmpty(u.DebateScoreLabel));
        });
        Assert.True(DebateRoundTracker.IsComplete(chat.Messages));

        // DebateSummaryPage selects the chat by id and reads everything from it.
        var chatId = chat.CurrentChatId!;
        // NewChat followed by SelectChat makes the chat come back by id, the path
        // DebateSummaryPage takes, so the checks below see what SelectChat restores and not state
        // left over from the live session.
        chat.NewChat(null);
        chat.SelectChat(chatId);
        Assert.Equal(5, DebateRoundTracker.ScoredRounds(chat.Messages));
        Assert.Equal("Homework should be banned", chat.DebateTopic);
        Assert.Equal("Against", chat.DebateSide);
        // The lower bound is 1, not 0, so the scored rounds must average at least one point.
        Assert.InRange(DebateRoundTracker.AverageScore(chat.Messages), 1, 100);

        // The transcript holds all six user turns, which is why the feedback reports six rounds
        // argued while ScoredRounds reported five.
        var feedback = await DebateInsightsHelper.FetchSectionAsync("Feedback", chat.DebateTopic!, chat.DebateSide,
            DebateInsightsHelper.BuildConversationTranscript(chat.Messages));
        Assert.Contains("Rounds argued:** 6", feedback);
    }

    [Fact]
    public async Task RecallGuruGeneratesAPassageScoresTheRecallAndSchedulesTheReview()
    {
        var chat = await StandIn.SignedInChatAsync();
        var guru = chat.RecallGuru;
        // The random suffix makes this topic's schedule entry unique, so Assert.Single below finds
        // exactly the entry this run made.
        var topic = "Ocean tides " + Guid.NewGuid().ToString("N")[..6];
        // The drill takes its replies in order: the topic, then "generate" to have a passage
        // written, then the read time in seconds; 5 is the smallest time the clamp allows.
        await guru.StartSessionAsync(chat, "Texiq AI");
        await chat.SendMessageAsync(topic);
        await chat.SendMessageAsync("generate");
        await chat.SendMessageAsync("5");
        Assert.Equal("Texiq AI", guru.SelectedModel);

        var showing = Assert.IsType<RecallGuruState.ShowingText>(guru.State);
        Assert.Equal(5, showing.TotalSeconds);
        // Typing during the timed display is swallowed.
        var count = chat.Messages.Count;
        await chat.SendMessageAsync("skip it");
        Assert.Equal(count, chat.Messages.Count);

        // The memorize panel's "I'm ready" button.
        guru.SkipMemorizeNow(chat);
        var recall = Assert.IsType<RecallGuruState.AwaitingRecall>(guru.State);
        // Sending the passage back word for word gives full accuracy, which in turn picks the
        // longest review interval.
        await chat.SendMessageAsync(recall.Passage);

        var scored = Assert.IsType<RecallGuruState.ShowingAccuracy>(guru.State);
        Assert.Equal(100, scored.Accuracy);
        Assert.StartsWith("You scored **100/100**", chat.Messages[scored.AccuracyMessageIndex].Content);
        // A score of 100 puts the next review seven days out, so the topic is not yet among the
        // due reviews.
        var entry = Assert.Single(RecallScheduleStore.Load(), e => e.Topic == topic);
        Assert.Equal(7, entry.IntervalDays);
        Assert.DoesNotContain(RecallScheduleStore.DueReviews(), e => e.Topic == topic);
    }

    [Fact]
    public async Task BeMyStaysInRoleAndSummarisesTheSession()
    {
        var chat = await StandIn.SignedInChatAsync();
        // Be My takes the role as its topic, and the opening reply must already pass the same
        // in-character check that the retry theory below uses.
        await chat.StartToolSessionAsync("be_my", StandIn.LaunchPayload("University professor"));
        Assert.True(chat.IsBeMyActive());
        Assert.False(GenericToolSessionHelper.IsBeMyOutOfCharacterText(chat.LastAssistantContent, "University professor"));

        await chat.SendMessageAsync("How should I prepare for my physics exam next month?");
        await chat.SendMessageAsync("What is the best way to understand quantum mechanics?");
        // The summary counts the user's messages, here the two questions, and names the role it
        // was built for.
        var summary = await BeMySessionSummaryHelper.FetchSummaryAsync(chat);

        Assert.Contains("Session with University professor", summary);
        Assert.Contains("**Your messages:** 2", summary);
    }

    [Fact]
    public async Task ConfidenceBoosterOpensWithALadderTheChatPageCanDraw()
    {
        var chat = await StandIn.SignedInChatAsync();
        // The confidence session is created in its store before launch and its Id goes into the
        // payload, which ties the ladder reply to the before-ratings stored with it.
        var session = ConfidenceSessionStore.Start("job interview", 3, 4, null);
        await chat.StartToolSessionAsync("confidence_booster", StandIn.LaunchPayload("job interview",
            ("ladder_mode", "1"), ("before_confidence", "3"), ("before_calm", "4"),
            ("confidence_session_id", session.Id)));

        Assert.True(chat.IsConfidenceBoosterActive());
        // The opening reply is in the STEPS/TASKS/SCALES form the parser reads; five rungs, some
        // tasks and a positive scale are what the chat page needs to draw the ladder panel.
        var ladder = ConfidenceLadderParser.TryParse(chat.LastAssistantContent);
        Assert.NotNull(ladder);
        Assert.Equal(5, ladder.Steps.Count);
        Assert.NotEmpty(ladder.Tasks);
        Assert.NotNull(ladder.PositiveScale);
        var stored = Assert.Single(ConfidenceSessionStore.Load(), e => e.Id == session.Id);
        Assert.Equal((3, 4), (stored.BeforeConfidence, stored.BeforeCalm));
    }

    [Theory]
    [InlineData("Communication", "START", "## Growing your Communication")]
    [InlineData("Progress Review", "PROGRESS_REVIEW", "## Progress review — Progress Review")]
    public async Task PersonalityDevelopmentCoachesTheChosenFocus(string focus, string stage, string opening)
    {
        var chat = await StandIn.SignedInChatAsync();
        // The stage picks the opening: START opens with a growth heading for the focus,
        // PROGRESS_REVIEW with a progress-review heading; the levels string passes a score for
        // each area.
        await chat.StartToolSessionAsync("personality_development", StandIn.LaunchPayload(focus,
            ("focus_area", focus), ("stage", stage),
            ("levels", "Communication=60, Confidence=5, Vocabulary/Expression=5, Emotional control=5, Leadership=5")));

        Assert.Null(chat.Error);
        Assert.StartsWith(opening, chat.LastAssistantContent);
        Assert.Equal(focus, chat.ToolHeaderSubtitle);
    }

    [Fact]
    public async Task MentalWellnessRecordsTheMoodAndStartsOnTheChosenExercise()
    {
        var chat = await StandIn.SignedInChatAsync();
        // ToolFlowPage.LaunchSessionAsync: record the mood, then the preset's prompt is the topic.
        var mood = WellnessMoodStore.Record(2, "breathing");
        // The preset's Prompt becomes the session topic, and comparing the stored mood's Id with
        // the latest entry below shows the launch itself added no second mood record.
        var prompt = WellnessExercisePresets.Find("breathing")!.Prompt!;
        await chat.StartToolSessionAsync("depression_control_buddy",
            StandIn.LaunchPayload(prompt, ("mood", "2"), ("wellness_exercise", "breathing")));

        Assert.True(chat.IsMentalWellnessActive());
        // The session takes the tool's name as its title, not the long exercise prompt passed as
        // topic.
        Assert.Equal("Mental Wellness", chat.Sessions.Single(s => s.Id == chat.CurrentChatId).Title);
        Assert.Contains("Breathe in", chat.LastAssistantContent);
        var latest = WellnessMoodStore.Recent(1).Single();
        Assert.Equal((mood.Id, 2, "breathing"), (latest.Id, latest.Mood, latest.ExerciseId));
    }

    [Fact]
    public async Task GoalAchieverPlansAsksAndTracksTheChecklist()
    {
        // Goal Achiever is driven through its plan, question and store types directly, so a
        // signed-in user is enough and no chat is needed.
        await StandIn.SignInNewUserAsync();
        const string goal = "Run a 10 km race in three months";
        var plan = await GoalAchieverPlan.GenerateAsync(goal);
        var entry = GoalAchieverStore.Save(goal, plan);
        // The generated plan yields four checklist items, so ticking one of them is 25 percent.
        Assert.Equal(4, entry.ChecklistItems.Count);

        var questions = await GoalAchieverQuestions.GenerateAsync(goal, plan);
        Assert.Contains(questions, q => q.AnswerType == "YES_NO");
        Assert.Contains(questions, q => q.AnswerType == "MCQ" && q.Options.Count == 4);

        // Ticking the first step (ToolFlowPage.ToggleGoalStep pads the flags to the index).
        GoalAchieverStore.UpdateChecklist(entry.Id, new[] { true });
        Assert.Equal(25, GoalAchieverStore.Find(entry.Id)!.CompletionPercent);

        // Regenerate with a suggestion keeps the same goal and its ticks.
        var refined = await GoalAchieverPlan.GenerateAsync(goal, "Add a weekly long run");
        // Upsert with an existing Id replaces the plan in place and carries ticks by position; the
        // refined plan still has four items, so the single tick survives as the first of four
        // flags.
        var updated = GoalAchieverStore.Upsert(entry.Id, goal, refined);
        Assert.Equal(entry.Id, updated.Id);
        Assert.Contains("Add a weekly long run", updated.PlanMarkdown);
        Assert.Equal(new[] { true, false, false, false }, updated.CompletedFlags);
    }

    // ── Rules the jobs rest on ──

    private static ChatMessage Msg(string role, string content, int? score = null) =>
        new() { Role = role, Content = content, DebateScore = score };

    /// <summary>
    /// The assistant reply the meter reads: three bullet points under "My points:", each a phrase a
    /// user argument can cover.
    /// </summary>
    private const string OpponentPoints =
        "My points:\n- Homework builds discipline in young students\n- Teachers use homework results to plan lessons\n"
        + "- Parents see progress through regular homework tasks";

    [Theory]
    // All three points covered, 20+ words, a reason: 38 + 8 + 10 + 18.
    [InlineData("Homework builds discipline in young students because teachers use homework results to plan lessons and parents see progress through regular homework tasks every week.", false, 74, "Strong")]
    // One of three covered: +2 for coverage, -10 for covering at most a third.
    [InlineData("Homework builds discipline in young students who then work harder at school every single day", false, 30, "Covered 1/3")]
    // None covered: -8 and -10.
    [InlineData("Sports clubs and music practice matter more for children than any written exercise does today", false, 20, "Missed the points")]
    // Talk mode scores from five words; typed text needs twelve.
    [InlineData("Homework builds discipline in students", true, 30, "Covered 1/3")]
    [InlineData("Homework builds discipline in students", false, null, null)]
    public void DebateMeterScoresCoverageOfTheOpponentsPoints(string text, bool talk, int? score, string? label)
    {
        // The history holds only the opponent's reply, so the argument counts as the first user
        // turn; a null result means the text was too short to score, and the null-conditional
        // reads below compare that case directly.
        var result = DebateMeterHelper.Compute(new[] { Msg("assistant", OpponentPoints) }, text, talk);

        Assert.Equal(score, result?.Score);
        Assert.Equal(label, result?.Label);
    }

    [Fact]
    public void DebateMeterStopsAfterFiveScoredRoundsAndSkipsTheTurnAfterTheFirst()
    {
        const string argument = "Homework builds discipline in young students because teachers use homework results to plan lessons";
        // After one scored turn and the opponent's answer, the next argument is the second user
        // turn, which the meter never scores.
        var afterFirst = new List<ChatMessage> { Msg("assistant", OpponentPoints), Msg("user", argument, 60), Msg("assistant", OpponentPoints) };
        Assert.Null(DebateMeterHelper.Compute(afterFirst, argument));

        // Five scored user turns fill the debate: a further argument gets no score and the round
        // label stops at 5 of 5.
        var five = Enumerable.Range(0, 5).SelectMany(_ => new[] { Msg("user", argument, 60), Msg("assistant", OpponentPoints) }).ToList();
        Assert.Null(DebateMeterHelper.Compute(five, argument));
        Assert.True(DebateRoundTracker.IsComplete(five));
        Assert.Equal("Round 5 of 5", DebateRoundTracker.RoundLabel(five));
        // An unscored user turn adds nothing, so with no scored round the average is 0.
        Assert.Equal(0, DebateRoundTracker.AverageScore(new[] { Msg("user", argument) }));
        // UserArgumentCount leaves out the "Start debate" launch message and blank text, so of
        // three user messages only one counts.
        Assert.Equal(1, DebateRoundTracker.UserArgumentCount(new[] { Msg("user", "Start debate"), Msg("user", argument), Msg("user", " ") }));
    }

    [Fact]
    public async Task RecallDrillEndsWhenAnotherChatOrTalkWithAiIsOpened()
    {
        // These drill tests use the shared AppServices.Chat, whose RecallGuru must end when
        // another chat takes over.
        var chat = AppServices.Chat;
        var guru = chat.RecallGuru;
        chat.NewChat("be_my");
        var other = chat.CurrentChatId!;
        // Chat ids are millisecond stamps; the drill's chat must get its own.
        SpinWait.SpinUntil(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString() != other);

        await guru.StartSessionAsync(chat, "Texiq AI");
        Assert.True(guru.IsActive);
        // Selecting another chat ends the drill, and so does opening a talk chat; switching talk
        // mode back off afterwards does not bring it back.
        chat.SelectChat(other);
        Assert.False(guru.IsActive);

        await guru.StartSessionAsync(chat, "Texiq AI");
        chat.NewTalkChat();
        chat.TalkWithAiMode = false;
        Assert.False(guru.IsActive);
    }

    [Fact]
    public async Task RecallDrillLeftMidRoundAfterAScoredRoundStillAwaitsTheRecall()
    {
        var chat = AppServices.Chat;
        var guru = chat.RecallGuru;
        const string passage = "Tides rise twice a day as the moon pulls the sea.";
        await guru.StartSessionAsync(chat, "Texiq AI");
        // Each input is followed by SkipMemorizeNow, walking two rounds: topic, "paste", the
        // passage, a 5-second timer, then the recall, which is scored; then a second topic,
        // "paste", the passage and the timer again, which ends awaiting the recall.
        foreach (var text in new[] { "Tides", "paste", passage, "5", passage, "Tides again", "paste", passage, "5" })
        {
            await chat.SendMessageAsync(text);
            guru.SkipMemorizeNow(chat);
        }
        Assert.IsType<RecallGuruState.AwaitingRecall>(guru.State);

        // Leaving for a new chat and reselecting the drill's chat must restore the second round's
        // awaiting-recall state, not the first round's accuracy screen.
        var drill = chat.CurrentChatId!;
        chat.NewChat(null);
        chat.SelectChat(drill);
        Assert.IsType<RecallGuruState.AwaitingRecall>(guru.State);
    }

    [Theory]
    [InlineData("default", 30, null)]
    [InlineData("45 seconds please", 45, null)]
    [InlineData("3", 5, "Minimum allowed timer is 5 seconds. Setting timer to 5s.")]
    [InlineData("200", 120, "Maximum allowed timer is 120 seconds. Setting timer to 120s.")]
    public void RecallReadTimeIsClampedToFiveToOneHundredTwentySeconds(string reply, int seconds, string? note)
    {
        // The reply may be "default", giving 30 seconds, or hold a number anywhere in the text;
        // numbers outside 5–120 are clamped and a note is returned, for example 200 becomes 120
        // with the maximum note and 3 becomes 5 with the minimum note.
        Assert.True(RecallGuruLogic.TryResolveReadSeconds(reply, out var resolved, out var clampNote));
        Assert.Equal((seconds, note), (resolved, clampNote));
    }

    [Fact]
    public void RecallReadTimeWithoutANumberIsAskedAgain()
    {
        // With no number and no "default" the reply cannot be resolved, so the drill asks for the
        // time again.
        Assert.False(RecallGuruLogic.TryResolveReadSeconds("whenever", out _, out _));
    }

    [Fact]
    public void RecallAccuracyRunsFromNothingToAFullMatch()
    {
        const string passage = "The moon pulls on the oceans and raises two bulges of water that travel around the earth each day.";

        // An exact copy scores 100 and text with no words at all scores 0; recalling just the
        // opening clause lands between 30 and 70, and unrelated words stay under 20.
        Assert.Equal(100, RecallGuruLogic.ComputeAccuracy(passage, passage));
        Assert.Equal(0, RecallGuruLogic.ComputeAccuracy(passage, "!!!"));
        var partial = RecallGuruLogic.ComputeAccuracy(passage, "The moon pulls on the oceans.");
        Assert.InRange(partial, 30, 70);
        Assert.True(RecallGuruLogic.ComputeAccuracy(passage, "Cats sleep all afternoon") < 20);
    }

    [Theory]
    [InlineData(80, 7)]
    [InlineData(79, 3)]
    [InlineData(60, 3)]
    [InlineData(59, 1)]
    public void RecallScheduleIntervalFollowsTheScore(int accuracy, int days)
    {
        // A fresh topic per case lets Assert.Single find exactly the entry this case scheduled.
        var topic = "Interval " + Guid.NewGuid().ToString("N");
        var before = DateTimeOffset.UtcNow;
        // The interval follows the score: 80 and above gives 7 days, 60 to 79 gives 3, below 60
        // gives 1.
        RecallScheduleStore.ScheduleAfterAttempt(topic, accuracy, "Recall Guru");

        var entry = Assert.Single(RecallScheduleStore.Load(), e => e.Topic == topic);
        Assert.Equal(days, entry.IntervalDays);
        // NextReviewMillis is the attempt time plus the interval; the 5-second window absorbs the
        // time between taking the start time and the call.
        Assert.InRange(entry.NextReviewMillis - before.AddDays(days).ToUnixTimeMilliseconds(), 0, 5000);
    }

    [Fact]
    public void RecallScheduleUpdatesATopicInAnyCaseAndListsCourseTopicsAsDue()
    {
        var topic = "Optics " + Guid.NewGuid().ToString("N");
        RecallScheduleStore.ScheduleAfterAttempt(topic, 40, "Recall Guru");
        // The upper-case topic matches the first entry ignoring case and updates it rather than
        // adding one, and an empty source label leaves "Recall Guru" in place.
        RecallScheduleStore.ScheduleAfterAttempt(topic.ToUpperInvariant(), 90, "");
        var entry = Assert.Single(RecallScheduleStore.Load(), e => string.Equals(e.Topic, topic, StringComparison.OrdinalIgnoreCase));
        Assert.Equal((90, 7, "Recall Guru"), (entry.LastAccuracy, entry.IntervalDays, entry.SourceLabel));

        var course = "Algebra " + Guid.NewGuid().ToString("N");
        RecallScheduleStore.ScheduleCourseTopic(course, "Chapter 1");
        // A course topic is stored as "course — chapter" with source "Courses" and is due at once,
        // while the updated attempt, now 90 with a 7-day interval, is not due.
        Assert.Contains(RecallScheduleStore.DueReviews(), e => e.Topic == course + " — Chapter 1" && e.SourceLabel == "Courses");
        Assert.DoesNotContain(RecallScheduleStore.DueReviews(), e => e.Topic == topic);
    }

    [Fact]
    public void RecallPassageIsRejectedWhenFailedCutOffOrTooShort()
    {
        // Six copies of a twelve-word sentence make a passage long enough to be accepted.
        var words = string.Join(' ', Enumerable.Repeat("Tides rise and fall twice a day as the moon pulls the sea.", 6));

        // The trailing disclaimer sentence is stripped; a single short sentence, text that stops
        // mid-sentence, or text opening with a service-unavailable message each give an empty
        // passage.
        Assert.Equal(words, RecallGuruLogic.ExtractPassage(words + " BellaLio is AI and can make mistakes."));
        Assert.Equal("", RecallGuruLogic.ExtractPassage("Tides rise and fall twice a day."));
        Assert.Equal("", RecallGuruLogic.ExtractPassage(words + " The sea is pulled by the"));
        Assert.Equal("", RecallGuruLogic.ExtractPassage("The service is temporarily unavailable. " + words));
        // A request to generate a passage is not itself a passage, while a stated idea with
        // content is.
        Assert.False(RecallGuruLogic.IsValidMemorizePassage("please generate a passage for me now"));
        Assert.True(RecallGuruLogic.IsValidMemorizePassage("Here is the key idea: plants create their own food from sunlight, water and air."));
    }

    [Fact]
    public void BeMyLocalSummaryListsTheFirstTurnsAndPointsHrToCareerLaunch()
    {
        // With no messages the summary is a single line naming the role in bold.
        Assert.Equal("No conversation yet with **Doctor**.", BeMySessionSummaryHelper.BuildLocalSummary(Array.Empty<ChatMessage>(), "Doctor"));

        var messages = Enumerable.Range(1, 6).SelectMany(i => new[]
        {
            Msg("user", $"Question {i}"),
            Msg("assistant", $"Answer {i} " + new string('x', 200)),
        }).ToList();
        // Six question-answer pairs padded to 200 characters: the summary lists the first four
        // questions and the first three answers, each answer cut to 140 characters plus an
        // ellipsis ("Answer 3 " is 9 characters, then 131 x's).
        var summary = BeMySessionSummaryHelper.BuildLocalSummary(messages, "HR interviewer");

        Assert.Contains("- Question 4", summary);
        Assert.DoesNotContain("Question 5", summary);
        Assert.Contains("- Answer 3 " + new string('x', 131) + "…", summary);
        Assert.DoesNotContain("Answer 4", summary);
        // An HR role ends with a pointer to Career Launch.
        Assert.Contains("Career Launch", summary);
    }

    [Fact]
    public void TalkSessionSummaryCoversTheFirstTurnsAndTheLatestGuidance()
    {
        // Be My supports the talk summary and Debate Master does not.
        Assert.True(ToolTalkSummaryHelper.SupportsSummary("be_my"));
        Assert.False(ToolTalkSummaryHelper.SupportsSummary("debate_master"));

        var messages = Enumerable.Range(1, 6).SelectMany(i => new[]
        {
            Msg("user", $"Question {i}"),
            Msg("assistant", $"Guidance {i} " + new string('y', 200)),
        }).Append(Msg("user", "  ")).ToList();
        // Questions one to five are listed and only the latest guidance is quoted, cut to 150
        // characters ("Guidance 6 " is 11, then 139 y's) plus an ellipsis; the blank last user
        // message is not counted, so twelve messages, not thirteen.
        var summary = ToolTalkSummaryHelper.BuildSummary(messages, "Confidence Booster", "job interview");

        Assert.Contains("## Session summary — Confidence Booster · job interview", summary);
        Assert.Contains("**12 messages**", summary);
        Assert.Contains("- Question 5", summary);
        Assert.DoesNotContain("Question 6", summary);
        Assert.DoesNotContain("Guidance 3", summary);
        Assert.Contains("- Guidance 6 " + new string('y', 139) + "…", summary);
        Assert.Contains("Repeat the drill tomorrow", summary);
    }

    [Theory]
    [InlineData("Hello! How can I help you today?", true)]
    [InlineData("As an AI language model I cannot be a professor.", true)]
    [InlineData("I'll be your university professor for this chat.", true)]
    [InlineData("*The professor looks up.* Come in, sit down. What brings you here?", false)]
    public void BeMyRepliesOutOfRoleAreRetried(string reply, bool outOfRole)
    {
        // A greeting any assistant could give, a mention of being an AI language model, or
        // announcing the role all count as out of role; speaking as the character does not.
        Assert.Equal(outOfRole, GenericToolSessionHelper.IsBeMyOutOfCharacterText(reply, "University professor"));
    }

    [Theory]
    [InlineData("STEPS: Speak to a mirror -> Speak to a friend | TASKS: Breathe slowly; Smile | SCALES: positive=6, calm=7", 2, 2, 6, 7)]
    [InlineData("Intro text\nSTEPS: One -> Two -> Three\nTASKS: Plan it;\nPractise it\nSCALES: confidence=4", 3, 2, 4, null)]
    [InlineData("TASKS: Only tasks; here\nstep1 mentioned", 0, 2, null, null)]
    [InlineData("STEPS: One -> Two | TASKS: Plan it | SCALES: positive=6, calm=7\n\nWhich rung feels doable today?", 2, 1, 6, 7)]
    public void ConfidenceLadderIsReadFromStepsTasksAndScales(string reply, int steps, int tasks, int? positive, int? calm)
    {
        // Sections may share a line split by "|" or sit on separate lines: steps split on "->",
        // tasks on ";" or line breaks, and "confidence=" is read as the positive scale; a ladder
        // with tasks but no steps still parses, and a question after a blank line is not taken as
        // a task.
        var ladder = ConfidenceLadderParser.TryParse(reply)!;

        Assert.Equal((steps, tasks, positive, calm), (ladder.Steps.Count, ladder.Tasks.Count, ladder.PositiveScale, ladder.CalmScale));
    }

    [Theory]
    [InlineData("")]
    [InlineData("You're doing great, keep practising every day.")]
    [InlineData("step1 comes later. SCALES: positive=5, calm=5")]
    public void ConfidenceRepliesWithoutALadderDrawNoPanel(string reply)
    {
        // Empty text, plain advice, and a SCALES section with no STEPS or TASKS section all give
        // null, so no panel is drawn.
        Assert.Null(ConfidenceLadderParser.TryParse(reply));
    }

    [Fact]
    public void ConfidenceSessionRatingsAreClampedAndUnknownIdsIgnored()
    {
        // Start trims the topic and clamps both ratings into 1–10: 0 becomes 1 and 15 becomes 10.
        var entry = ConfidenceSessionStore.Start("  stage fright ", 0, 15);
        Assert.Equal(("stage fright", 1, 10), (entry.Topic, entry.BeforeConfidence, entry.BeforeCalm));

        // A negative ladder step is stored as 0, the after-ratings are clamped like the
        // before-ratings (12 to 10, 0 to 1), and completing an unknown Id neither throws nor
        // creates an entry.
        ConfidenceSessionStore.SetLadderStep(entry.Id, -3);
        ConfidenceSessionStore.Complete(entry.Id, 12, 0);
        ConfidenceSessionStore.Complete("no-such-session", 5, 5);
        var stored = Assert.Single(ConfidenceSessionStore.Load(), e => e.Id == entry.Id);
        Assert.Equal((0, 10, 1), (stored.LadderStepIndex, stored.AfterConfidence, stored.AfterCalm));
        Assert.DoesNotContain(ConfidenceSessionStore.Load(), e => e.Id == "no-such-session");
    }

    [Fact]
    public void GoalChecklistComesFromItsSectionOrElseFromDashLines()
    {
        // Under the checklist heading, "- [ ]" and "* [ ]" items are taken and the "- [x] ok" line
        // is not; dash lines under other headings are left out.
        const string sectioned = "# Goal\n- not this\n## Progress Checklist\n- [ ] Buy running shoes\n- [x] ok\n* [ ] Run 3 km\n## Notes\n- not this either";
        Assert.Equal(new[] { "Buy running shoes", "Run 3 km" }, GoalAchieverStore.Save("Sectioned goal", sectioned).ChecklistItems);

        // Without a checklist heading, dash lines anywhere count, indented ones too, while
        // numbered lines do not.
        const string dashes = "# Goal\n1. Numbered step\n- Stretch daily\n  - Rest on Sundays\nSome text";
        Assert.Equal(new[] { "Stretch daily", "Rest on Sundays" }, GoalAchieverStore.Save("Dash goal", dashes).ChecklistItems);

        var many = "## Checklist\n" + string.Join("\n", Enumerable.Range(1, 25).Select(i => $"- [ ] Step number {i}"));
        // At most 20 items are kept: 25 checklist lines give 20.
        Assert.Equal(20, GoalAchieverStore.Save("Long goal", many).ChecklistItems.Count);
    }

    [Fact]
    public void GoalTicksArePaddedCutAndCarriedByPosition()
    {
        var entry = GoalAchieverStore.Save("Ticks goal", "## Checklist\n- One step\n- Two step\n- Three step");

        // Flags past the three items are cut off, and two of three ticked rounds to 67 percent.
        GoalAchieverStore.UpdateChecklist(entry.Id, new[] { true, true, false, true, true });
        var cut = GoalAchieverStore.Find(entry.Id)!;
        Assert.Equal(new[] { true, true, false }, cut.CompletedFlags);
        Assert.Equal(67, cut.CompletionPercent);

        // Upsert with fewer items keeps ticks by position and drops the rest, so both remaining
        // items are ticked for 100 percent; an unknown Id creates a new entry with a new Id.
        var updated = GoalAchieverStore.Upsert(entry.Id, "Ticks goal", "## Checklist\n- One step\n- Two step");
        Assert.Equal(new[] { true, true }, updated.CompletedFlags);
        Assert.Equal(100, updated.CompletionPercent);
        Assert.NotEqual(entry.Id, GoalAchieverStore.Upsert("no-such-goal", "New goal", "## Checklist\n- Step").Id);
    }

    [Fact]
    public async Task GoalQuestionsFallBackToDefaultsWhenTheCallFails()
    {
        // An already-cancelled token makes the request fail, so three default yes/no questions
        // come back, the first naming the goal, instead of an exception.
        var questions = await GoalAchieverQuestions.GenerateAsync("Learn guitar", "plan", new CancellationToken(true));

        Assert.Equal(3, questions.Count);
        Assert.All(questions, q => Assert.Equal("YES_NO", q.AnswerType));
        Assert.Contains("Learn guitar", questions[0].Question);
    }

    [Fact]
    public void GoalPlanDraftAddsOnlyTheSectionsGiven()
    {
        // Blank suggestions and null answers add nothing; otherwise the suggestions are trimmed,
        // the answers lose their trailing line break, and each goes on its own line under its
        // label.
        Assert.Equal("/plan Learn guitar", GoalAchieverPlan.BuildDraft("Learn guitar", " ", null));
        Assert.Equal("/plan Learn guitar\nUser suggestions: more theory\nUser yes/no answers:\nQ1: yes",
            GoalAchieverPlan.BuildDraft("Learn guitar", " more theory ", "Q1: yes\n"));
    }
}
