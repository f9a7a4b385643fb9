/*
 * Collects a student's activity from the study, test, recall, wellness, goal and other stores and
 * from the chat service into one dashboard snapshot. It also renders that snapshot as a
 * markdown-style text summary and posts it to the API to get an audience-specific report.
 * LoadSnapshot drives a set of private loaders. Some loaders read a dedicated store first and fall
 * back to parsing chat messages only when that store is empty. Two static save methods write quiz
 * and test results into the same stores that LoadSnapshot later reads, so results appear on the
 * dashboard only after they are saved.
 */
using System.Text.RegularExpressions;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Holds no instance state apart from two static compiled regexes, so every call re-reads the
/// stores and the chat service, and each snapshot reflects them at the moment it is built.
/// </summary>
public sealed class StudentDashboardRepository
{
    /// <summary>
    /// Builds the full snapshot in one pass. Study sessions are split into three course lists by
    /// route id. Exam totals, the overall average and the strong and weak subject lists are then
    /// derived from the standalone tests plus the topic marks of those three lists.
    /// </summary>
    public StudentDashboardSnapshot LoadSnapshot()
    {
        var testResults = LoadTestResults();
        // Read once here and filtered three times. Sessions whose route id is none of the three
        // are in no course list, but LoadWeakTopics reads every session again and still includes
        // their marks.
        var studySessions = StudySessionStore.GetAllSessions();
        var courses = studySessions
            .Where(s => s.ToolRouteId == "study_master")
            .Select(s => SessionToCourseSummary(s))
            .ToList();
        var languageCourses = studySessions
            .Where(s => s.ToolRouteId == "learn_lang")
            .Select(s => SessionToCourseSummary(s))
            .ToList();
        var boardSyllabus = studySessions
            .Where(s => s.ToolRouteId == "syllabus_path")
            .Select(s => SessionToCourseSummary(s))
            .ToList();
        var debateSessions = LoadDebateSessions();
        var recallAttempts = LoadRecallAttempts();
        // Only reviews that RecallScheduleStore reports as due are listed; each is copied field by
        // field into a summary.
        var dueRecallReviews = RecallScheduleStore.DueReviews()
            .Select(e => new RecallDueReviewSummary
            {
                Topic = e.Topic,
                SourceLabel = e.SourceLabel,
                LastAccuracy = e.LastAccuracy,
                NextReviewMillis = e.NextReviewMillis
            })
            .ToList();
        var writeCheckUsages = LoadWriteCheckUsages();
        var goalAchieverGoals = LoadGoalAchieverGoals();
        // The trend uses the 14 most recent moods, while the Mental Wellness summary averages the
        // last 20.
        var moodTrend = WellnessMoodStore.Recent(14)
            .Select(m => new MoodTrendPoint { Mood = m.Mood, RecordedAtMillis = m.RecordedAtMillis })
            .ToList();
        var confidenceBooster = LoadWellnessSummary("Confidence Booster");
        var mentalWellness = LoadWellnessSummary("Mental Wellness");
        var chatActivity = LoadChatActivity();

        // Every test result and every course topic mark counts as one exam. Topic quizzes are also
        // saved to the test store; those copies are left out so each quiz counts once.
        var standaloneTests = testResults.Where(r => r.Source != "study_topic_test").ToList();
        // Example: 3 standalone tests, a course with 2 topic marks and a language course with 1
        // mark give 6 exams.
        var totalExams = standaloneTests.Count
            + courses.Sum(c => c.TopicMarks.Count)
            + languageCourses.Sum(c => c.TopicMarks.Count)
            + boardSyllabus.Sum(c => c.TopicMarks.Count);

        // Scores from both sources go into one list, so a topic mark and a test weigh the same.
        // Example: 80, 65 and 90 average 78.33, which rounds to 78.
        var subjectScores = new List<int>();
        subjectScores.AddRange(standaloneTests.Select(r => r.Percent));
        foreach (var mark in courses.Concat(languageCourses).Concat(boardSyllabus).SelectMany(c => c.TopicMarks))
            subjectScores.Add(mark.Percent);

        // Null when there are no scores at all, so the text summary then omits the average line
        // instead of showing 0%.
        int? avg = subjectScores.Count > 0
            ? (int)Math.Round(subjectScores.Average())
            : null;

        // Case-insensitive keys, so "Algebra" and "algebra" share one list of percents.
        var subjectAverages = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        void AddSubject(string name, int pct)
        {
            // Blank names form no subject group, although their scores still count in the total
            // and the overall average.
            if (string.IsNullOrWhiteSpace(name)) return;
            if (!subjectAverages.TryGetValue(name, out var list))
            {
                list = new List<int>();
                subjectAverages[name] = list;
            }
            list.Add(pct);
        }

        foreach (var t in standaloneTests)
            AddSubject(t.Topic, t.Percent);
        // Course marks are grouped by their "Chapter → SubPoint" label alone, so the same chapter
        // and sub-point in two different courses merge into one subject.
        foreach (var mark in courses.Concat(languageCourses).Concat(boardSyllabus).SelectMany(c => c.TopicMarks))
            AddSubject(mark.Label, mark.Percent);

        // Each subject is ranked by the mean of its percents, highest first.
        var ranked = subjectAverages
            .Select(kv => (Name: kv.Key, Avg: kv.Value.Average()))
            .OrderByDescending(x => x.Avg)
            .ToList();

        var weakTopics = LoadWeakTopics();

        // Strongest takes up to 5 subjects with an average of 70 or more, best first. Needs
        // attention takes up to 5 below 60, worst first. A subject averaging 65 is in neither
        // list. The other store lists keep only the first N items in the order each store returns
        // them.
        return new StudentDashboardSnapshot
        {
            TestResults = testResults,
            Courses = courses,
            LanguageCourses = languageCourses,
            BoardSyllabus = boardSyllabus,
            DebateSessions = debateSessions,
            RecallAttempts = recallAttempts,
            DueRecallReviews = dueRecallReviews,
            WriteCheckUsages = writeCheckUsages,
            GoalAchieverGoals = goalAchieverGoals,
            MoodTrend = moodTrend,
            ResearchSessions = ResearcherSessionsStore.Load().Take(12).ToList(),
            SupervisorSubmissions = SupervisorSubmissionsStore.Load().Take(12).ToList(),
            HabitSchedules = HabitScheduleStore.Load().Take(8).ToList(),
            SchedulerPlans = SchedulerStore.Load().Take(8).ToList(),
            TeachersArtifacts = TeachersSessionStore.LoadArtifacts().Take(12).ToList(),
            InterviewSessions = InterviewSessionsStore.Load().Take(12).ToList(),
            StageProSessions = StageProSessionsStore.Load().Take(12).ToList(),
            CoderSessions = CoderSessionsStore.Load().Take(12).ToList(),
            Certificates = CertificateStore.ListAll().Take(20).ToList(),
            LogicBoosterStreak = LogicBoosterStreakStore.CurrentStreak,
            LogicBoosterSolved = LogicBoosterStreakStore.TotalSolved,
            ConfidenceBooster = confidenceBooster,
            MentalWellness = mentalWellness,
            ChatActivity = chatActivity,
            TotalExamsTaken = totalExams,
            AverageExamPercent = avg,
            StrongestSubjects = ranked.Where(x => x.Avg >= 70).Take(5).Select(x => x.Name).ToList(),
            NeedsAttentionSubjects = ranked.Where(x => x.Avg < 60).OrderBy(x => x.Avg).Take(5).Select(x => x.Name).ToList(),
            WeakTopics = weakTopics
        };
    }

    /// <summary>
    /// Writes the snapshot as markdown headings and bullets. The tests, course, debate, recall,
    /// Write&amp;Check and both chat sections are always written, even with zero items. The other
    /// sections appear only when they have data. Headings show the full count while bullet lists
    /// are capped, for example 15 tests or 8 chats.
    /// </summary>
    public string BuildSummaryTextForAi(StudentDashboardSnapshot snapshot)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("## Student learning snapshot");
        sb.AppendLine($"- Total exams (tests + topic exams): {snapshot.TotalExamsTaken}");
        // The empty property pattern unwraps the nullable average, so the line is written only
        // when there is a value.
        if (snapshot.AverageExamPercent is { } avg)
            sb.AppendLine($"- Average exam score: {avg}%");
        if (snapshot.StrongestSubjects.Count > 0)
            sb.AppendLine($"- Strong areas: {string.Join(", ", snapshot.StrongestSubjects)}");
        if (snapshot.NeedsAttentionSubjects.Count > 0)
            sb.AppendLine($"- Needs attention: {string.Join(", ", snapshot.NeedsAttentionSubjects)}");
        sb.AppendLine();

        sb.AppendLine($"### Test tool ({snapshot.TestResults.Count} exams)");
        foreach (var t in snapshot.TestResults.Take(15))
            sb.AppendLine($"- {t.Topic}: {t.Score:0.#}/{t.MaxScore:0.#} ({t.Percent}%)");

        AppendCourseBlock(sb, "Courses", snapshot.Courses);
        AppendCourseBlock(sb, "MyBook", snapshot.BoardSyllabus);
        AppendCourseBlock(sb, "Language Courses", snapshot.LanguageCourses);

        sb.AppendLine();
        sb.AppendLine($"### Debate Master ({snapshot.DebateSessions.Count} sessions)");
        foreach (var d in snapshot.DebateSessions.Take(10))
            sb.AppendLine($"- {(string.IsNullOrWhiteSpace(d.Topic) ? d.Title : d.Topic)}: avg {d.AverageScore}/100, {d.MessageCount} messages");

        sb.AppendLine();
        sb.AppendLine($"### Recall Guru ({snapshot.RecallAttempts.Count} attempts)");
        foreach (var r in snapshot.RecallAttempts.Take(10))
            sb.AppendLine($"- {r.Title}: recall accuracy {r.Accuracy}%");

        sb.AppendLine();
        sb.AppendLine($"### Write&Check ({snapshot.WriteCheckUsages.Count} tasks)");
        foreach (var w in snapshot.WriteCheckUsages.Take(10))
            sb.AppendLine($"- Task: {w.Task}");

        var confBooster = snapshot.ConfidenceBooster;
        // Skips the section when the summary is null or has no sessions; the leading "\n" puts a
        // blank line before the heading.
        if (confBooster is { SessionCount: > 0 })
            sb.AppendLine($"\n### Confidence Booster: {confBooster.SessionCount} sessions, {confBooster.MessageCount} messages");

        var wellness = snapshot.MentalWellness;
        if (wellness is { SessionCount: > 0 })
            sb.AppendLine($"\n### Mental Wellness: {wellness.SessionCount} sessions, {wellness.MessageCount} messages");

        sb.AppendLine();
        sb.AppendLine($"### Talk with AI ({snapshot.ChatActivity.TalkWithAiSessions.Count} conversations)");
        foreach (var s in snapshot.ChatActivity.TalkWithAiSessions.Take(8))
            sb.AppendLine($"- {s.Title} · {s.MessageCount} messages · {FormatDate(s.LastActivityMillis)}");

        sb.AppendLine();
        sb.AppendLine($"### Chat with AI ({snapshot.ChatActivity.ChatWithAiSessions.Count} conversations)");
        foreach (var s in snapshot.ChatActivity.ChatWithAiSessions.Take(8))
            sb.AppendLine($"- {s.Title} · {s.MessageCount} messages · {FormatDate(s.LastActivityMillis)}");

        if (snapshot.GoalAchieverGoals.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"### Goal Achiever ({snapshot.GoalAchieverGoals.Count} goals)");
            foreach (var g in snapshot.GoalAchieverGoals.Take(8))
                sb.AppendLine($"- {g.GoalText}: {g.CompletionPercent}% done");
        }

        if (snapshot.ResearchSessions.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"### Researcher ({snapshot.ResearchSessions.Count} sessions)");
            foreach (var r in snapshot.ResearchSessions.Take(8))
                sb.AppendLine($"- {r.Question} ({r.Depth})");
        }

        if (snapshot.SupervisorSubmissions.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"### Supervisor ({snapshot.SupervisorSubmissions.Count} reviews)");
            foreach (var s in snapshot.SupervisorSubmissions.Take(8))
                sb.AppendLine($"- {s.TaskTitle}");
        }

        if (snapshot.HabitSchedules.Count > 0 || snapshot.SchedulerPlans.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"### Planning: {snapshot.HabitSchedules.Count} habit schedules, {snapshot.SchedulerPlans.Count} week plans");
        }

        if (snapshot.LogicBoosterSolved > 0)
            sb.AppendLine($"\n### Logic Booster: {snapshot.LogicBoosterSolved} puzzles solved, streak {snapshot.LogicBoosterStreak}");

        if (snapshot.TeachersArtifacts.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"### Teachers ({snapshot.TeachersArtifacts.Count} artifacts)");
            foreach (var t in snapshot.TeachersArtifacts.Take(8))
                sb.AppendLine($"- {t.Subject}: {t.ArtifactType}");
        }

        if (snapshot.InterviewSessions.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"### Career Launch ({snapshot.InterviewSessions.Count} mock interviews)");
            foreach (var i in snapshot.InterviewSessions.Take(8))
                sb.AppendLine($"- {i.Role} ({i.InterviewType})");
        }

        if (snapshot.StageProSessions.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"### StagePro ({snapshot.StageProSessions.Count} practice sessions)");
            foreach (var s in snapshot.StageProSessions.Take(8))
                sb.AppendLine($"- {s.Scenario}: {s.Topic}");
        }

        if (snapshot.CoderSessions.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"### BellaLio Coder ({snapshot.CoderSessions.Count} AI sessions)");
            foreach (var c in snapshot.CoderSessions.Take(8))
                sb.AppendLine($"- {c.ProblemTitle} ({c.Mode})");
        }

        if (snapshot.Certificates.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"### Certificates ({snapshot.Certificates.Count} earned)");
            foreach (var c in snapshot.Certificates.Take(8))
                sb.AppendLine($"- {c.CourseTitle} ({c.ToolType}) · {FormatDate(c.IssuedAtMillis)}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Sends the text summary with the action and audience parameters. The method returns the
    /// response text if there is any, otherwise the API error message as the report text, otherwise
    /// a fixed prompt to use the apps. The cancellation token is passed through to PostAsync.
    /// </summary>
    public async Task<string> FetchAudienceReportAsync(
        string audience,
        StudentDashboardSnapshot snapshot,
        CancellationToken ct = default)
    {
        var summary = BuildSummaryTextForAi(snapshot);
        var response = await AppServices.Api.PostAsync(new ApiRequest
        {
            Keyword = "",
            Tool = "Student Dashboard",
            Params = new Dictionary<string, string>
            {
                ["action"] = "student_dashboard_section",
                ["audience"] = audience,
                ["summary"] = summary
            }
        }, ct);

        var text = response.ResponseText;
        if (!string.IsNullOrWhiteSpace(text))
            return text;
        if (!string.IsNullOrWhiteSpace(response.Error))
            return response.Error;
        return "Not enough activity yet. Use the learning apps and check back for insights.";
    }

    /// <summary>
    /// Captures the integer before "/100", ignoring case. Example: "You scored 85/100" yields "85".
    /// </summary>
    private static readonly Regex RecallScoreRegex = new(
        @"scored\s+(\d+)/100",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Case-sensitive and allows spaces around the slash. Example: "Score: 7.5 / 10" yields "7.5"
    /// and "10". A capture such as "1.2.3" matches here but fails TryParse later, so that session
    /// is skipped.
    /// </summary>
    private static readonly Regex TestScoreRegex = new(
        @"Score:\s*([\d.]+)\s*/\s*([\d.]+)",
        RegexOptions.Compiled);

    /// <summary>Call when a course lesson quiz is submitted (StudyMaster / Learn Lang).</summary>
    public static void SaveTopicExamMarkFromTest(
        TestSession testSession,
        StudySession studySession,
        int pointIndex,
        string source)
    {
        // Without a graded result nothing is saved to either store.
        if (testSession.Result == null)
            return;

        // An out-of-range index yields null here, so an invalid point saves nothing.
        var point = studySession.Points.ElementAtOrDefault(pointIndex);
        if (point == null)
            return;

        // A missing score counts as 0. A missing maximum falls back to TotalMarks, and the maximum
        // is raised to at least 1, so a quiz with no marks is stored as out of 1.
        var score = testSession.Result.TotalScore ?? 0;
        var max = Math.Max(1, testSession.Result.MaxScore ?? testSession.TotalMarks);
        // The mark goes into the study session first and a copy goes into the test store.
        // LoadSnapshot drops that copy from exam counts only when source is "study_topic_test"; a
        // copy saved with any other source is counted twice.
        StudySessionStore.SaveTopicExamMark(studySession.Id, new TopicExamMark
        {
            PointIndex = pointIndex,
            Chapter = point.Chapter,
            SubPoint = point.SubPoint,
            Score = score,
            MaxScore = max
        });
        // The last argument is built from the session id and point index, so it is identical every
        // time the same point is resubmitted.
        TestResultsStore.Save(
            $"{studySession.Topic} — {point.Chapter} → {point.SubPoint}",
            score,
            max,
            testSession.TestTypeId,
            testSession.DurationMinutes,
            source,
            $"topic_exam_{studySession.Id}_{pointIndex}");
    }

    /// <summary>Call when the AI Test tool issues a result.</summary>
    public static void SaveStandaloneTestResult(TestSession session)
    {
        if (session.Result == null)
            return;

        // Stored with source "test", so LoadSnapshot counts it as a standalone exam; the key is
        // built from the test session id.
        TestResultsStore.Save(
            session.Topic,
            session.Result.TotalScore ?? 0,
            Math.Max(1, session.Result.MaxScore ?? session.TotalMarks),
            session.TestTypeId,
            session.DurationMinutes,
            "test",
            $"test_{session.Id}");
    }

    /// <summary>
    /// Always writes the heading, even for zero courses. Each course is followed by all of its
    /// topic marks, uncapped and indented two spaces beneath it.
    /// </summary>
    private static void AppendCourseBlock(
        System.Text.StringBuilder sb,
        string title,
        IReadOnlyList<CourseProgressSummary> courses)
    {
        sb.AppendLine();
        sb.AppendLine($"### {title} ({courses.Count} active)");
        foreach (var c in courses)
        {
            sb.AppendLine($"- {c.Title} ({c.Language}): {c.CompletedTopics}/{c.TotalTopics} topics ({c.CompletionPercent}%)");
            foreach (var mark in c.TopicMarks)
                sb.AppendLine($"  - {mark.Label}: {mark.Score:0.#}/{mark.MaxScore:0.#} ({mark.Percent}%)");
        }
    }

    /// <summary>
    /// TotalTopics reports the raw point count, which can be 0, while the percent divides by at
    /// least 1. Example: 2 of 3 points completed gives 66.67, which rounds to 67%.
    /// </summary>
    private static CourseProgressSummary SessionToCourseSummary(StudySession session)
    {
        var total = Math.Max(1, session.Points.Count);
        var completed = session.CompletedPointIndices.Count;
        var topicMarks = session.TopicExamMarks.Select(mark =>
        {
            // Example: 7 out of 9 gives 77.78, which rounds to 78. The clamp keeps scores above
            // the maximum or below zero within 0 to 100.
            var pct = (int)Math.Round(mark.Score / Math.Max(1.0, mark.MaxScore) * 100);
            return new TopicMarkSummary
            {
                PointIndex = mark.PointIndex,
                Label = mark.Chapter + " → " + mark.SubPoint,
                Score = mark.Score,
                MaxScore = mark.MaxScore,
                Percent = Math.Clamp(pct, 0, 100)
            };
        }).ToList();

        // Only learn_lang maps to "LearnLang"; study_master, syllabus_path and any other route use
        // "StudyMaster" for the certificate lookup.
        var routeId = session.ToolRouteId == "learn_lang" ? "LearnLang" : "StudyMaster";
        var hasCert = CertificateStore.GetCached(routeId, session.Id) != null;
        // Last activity is the newest topic mark's completion time, or the session creation time
        // when no marks exist.
        var lastActivity = session.TopicExamMarks.Count > 0
            ? session.TopicExamMarks.Max(m => m.CompletedAtMillis)
            : session.CreatedAtMillis;

        return new CourseProgressSummary
        {
            SessionId = session.Id,
            Title = session.Topic,
            Language = session.Language,
            TotalTopics = session.Points.Count,
            CompletedTopics = completed,
            CompletionPercent = (int)Math.Round(completed * 100.0 / total),
            TopicMarks = topicMarks,
            LastActivityMillis = lastActivity,
            HasCertificate = hasCert,
            ResumePointIndex = session.ResumePointIndex
        };
    }

    /// <summary>
    /// Scans marks of every study session, whatever its route, and keeps those below 60% after
    /// rounding. Math.Round rounds halves to even, so 59.5 becomes 60 and is not weak. The list is
    /// sorted lowest first and capped at 12.
    /// </summary>
    private static List<WeakTopicRef> LoadWeakTopics()
    {
        var weak = new List<WeakTopicRef>();
        foreach (var session in StudySessionStore.GetAllSessions())
        {
            foreach (var mark in session.TopicExamMarks)
            {
                var pct = (int)Math.Round(mark.Score / Math.Max(1.0, mark.MaxScore) * 100);
                if (pct >= 60) continue;
                weak.Add(new WeakTopicRef
                {
                    SessionId = session.Id,
                    PointIndex = mark.PointIndex,
                    Label = $"{session.Topic} — {mark.Chapter} → {mark.SubPoint}",
                    Percent = Math.Clamp(pct, 0, 100),
                    ToolRouteId = session.ToolRouteId
                });
            }
        }
        return weak.OrderBy(w => w.Percent).Take(12).ToList();
    }

    /// <summary>
    /// Uses the test results store whenever it holds at least one entry; chat parsing runs only
    /// when the store is completely empty.
    /// </summary>
    private static List<TestResultSummary> LoadTestResults()
    {
        var fromStore = TestResultsStore.Load()
            .Select(r =>
            {
                var pct = (int)Math.Round(r.Score / Math.Max(1.0, r.MaxScore) * 100);
                return new TestResultSummary
                {
                    Topic = r.Topic,
                    Score = r.Score,
                    MaxScore = r.MaxScore,
                    Percent = Math.Clamp(pct, 0, 100),
                    Source = r.Source,
                    CompletedAtMillis = r.CompletedAtMillis
                };
            })
            .ToList();

        if (fromStore.Count > 0)
            return fromStore;

        // The fallback reads "test" chat sessions and turns a score line into a result with source
        // "test_chat". The "Test: " prefix is stripped from the title to give the topic.
        return AppServices.Chat.Sessions
            .Where(s => string.Equals(s.ToolId, "test", StringComparison.OrdinalIgnoreCase))
            .Select(session =>
            {
                var messages = AppServices.Chat.GetMessages(session.Id);
                // Only the final non-user message is checked, so a session whose last reply is not
                // a score line yields no result.
                var last = messages.LastOrDefault(m => !string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))?.Content ?? "";
                var match = TestScoreRegex.Match(last);
                if (!match.Success) return null;

                if (!double.TryParse(match.Groups[1].Value, out var score)) return null;
                if (!double.TryParse(match.Groups[2].Value, out var max)) return null;
                // Keeps the divisor at least 1 so a "/0" score cannot divide by zero.
                max = Math.Max(1, max);

                var pct = (int)Math.Round(score / max * 100);
                return new TestResultSummary
                {
                    Topic = session.Title.Replace("Test: ", "").Trim(),
                    Score = score,
                    MaxScore = max,
                    Percent = Math.Clamp(pct, 0, 100),
                    Source = "test_chat",
                    CompletedAtMillis = session.LastMessageTime
                };
            })
            .Where(r => r != null)
            .Cast<TestResultSummary>()
            .OrderByDescending(r => r.CompletedAtMillis)
            .ToList();
    }

    /// <summary>
    /// Averages the DebateScore values on user messages per session. Sessions with no messages are
    /// skipped, and a session with messages but no scores reports an average of 0.
    /// </summary>
    private static List<DebateSessionSummary> LoadDebateSessions()
    {
        return AppServices.Chat.Sessions
            .Where(s => string.Equals(s.ToolId, "debate_master", StringComparison.OrdinalIgnoreCase))
            .Select(session =>
            {
                var messages = AppServices.Chat.GetMessages(session.Id);
                if (messages.Count == 0) return null;

                var scores = messages
                    .Where(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase) && m.DebateScore.HasValue)
                    .Select(m => m.DebateScore!.Value)
                    .ToList();

                // The topic is DebateTopic if it is non-null, otherwise the first line of the
                // first user message, otherwise empty. An empty DebateTopic is kept, and the text
                // summary then shows the title instead.
                var topic = session.DebateTopic
                    ?? messages.FirstOrDefault(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))?.Content
                        ?.Split('\n').FirstOrDefault()?.Trim()
                    ?? "";

                var avg = scores.Count > 0 ? (int)Math.Round(scores.Average()) : 0;
                return new DebateSessionSummary
                {
                    ChatId = session.Id,
                    Title = session.Title,
                    Topic = topic,
                    AverageScore = avg,
                    MessageCount = messages.Count,
                    LastActivityMillis = session.LastMessageTime
                };
            })
            .Where(d => d != null)
            .Cast<DebateSessionSummary>()
            .OrderByDescending(d => d.LastActivityMillis)
            .ToList();
    }

    /// <summary>
    /// Takes the last non-user message that contains a score line. Its own timestamp, not the
    /// session's last message time, orders the attempts newest first.
    /// </summary>
    private static List<RecallAttemptSummary> LoadRecallAttempts()
    {
        return AppServices.Chat.Sessions
            .Where(s => string.Equals(s.ToolId, "recall_guru", StringComparison.OrdinalIgnoreCase))
            .Select(session =>
            {
                var last = AppServices.Chat.GetMessages(session.Id)
                    .LastOrDefault(m => !string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)
                        && RecallScoreRegex.IsMatch(m.Content));
                if (last == null) return null;

                // Repeats the match to read the capture; a digit run too large for int fails
                // TryParse and the session is skipped.
                var score = RecallScoreRegex.Match(last.Content).Groups[1].Value;
                if (!int.TryParse(score, out var accuracy)) return null;

                return new RecallAttemptSummary
                {
                    ChatId = session.Id,
                    Title = session.Title,
                    Accuracy = Math.Clamp(accuracy, 0, 100),
                    CompletedAtMillis = last.Timestamp
                };
            })
            .Where(r => r != null)
            .Cast<RecallAttemptSummary>()
            .OrderByDescending(r => r.CompletedAtMillis)
            .ToList();
    }

    /// <summary>
    /// Prefers the Write&amp;Check results store. HasAnalysis is true only when the preview is
    /// longer than 40 characters.
    /// </summary>
    private static List<WriteCheckUsageSummary> LoadWriteCheckUsages()
    {
        var fromStore = WriteCheckResultsStore.Load()
            .Select(e => new WriteCheckUsageSummary
            {
                Task = e.Task,
                TaskType = e.TaskType,
                ScorePercent = e.ScorePercent,
                HasAnalysis = e.AnalysisPreview.Length > 40,
                AnalysisPreview = e.AnalysisPreview,
                LastUsedMillis = e.CompletedAtMillis
            })
            .ToList();

        if (fromStore.Count > 0)
            return fromStore;

        // The chat fallback leaves TaskType and ScorePercent at their defaults. The preview is at
        // most the first 200 characters of the last non-user message, and only when that message
        // is longer than 40 characters.
        return AppServices.Chat.Sessions
            .Where(s => string.Equals(s.ToolId, "write_check", StringComparison.OrdinalIgnoreCase))
            .Select(session =>
            {
                var msgs = AppServices.Chat.GetMessages(session.Id);
                var task = session.Title.Replace("Write&Check: ", "").Trim();
                var lastAssistant = msgs.LastOrDefault(m => !string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))?.Content ?? "";
                return new WriteCheckUsageSummary
                {
                    Task = string.IsNullOrWhiteSpace(task) ? "Writing task" : task,
                    HasAnalysis = lastAssistant.Length > 40,
                    AnalysisPreview = lastAssistant.Length > 40 ? lastAssistant[..Math.Min(200, lastAssistant.Length)] : null,
                    LastUsedMillis = session.LastMessageTime
                };
            })
            .OrderByDescending(w => w.LastUsedMillis)
            .ToList();
    }

    /// <summary>
    /// Matches sessions by a tool id derived from the display name ("Confidence Booster" becomes
    /// "confidence_booster") or by an exact title. Only if nothing matches does it try a fixed
    /// alternate id, which for Mental Wellness is "depression_control_buddy". It returns null when
    /// still nothing matches.
    /// </summary>
    private static WellnessToolSummary? LoadWellnessSummary(string toolDisplayName)
    {
        var sessions = AppServices.Chat.Sessions
            .Where(s => string.Equals(s.ToolId, toolDisplayName.Replace(" ", "_").ToLowerInvariant(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.Title, toolDisplayName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (sessions.Count == 0)
        {
            var altId = toolDisplayName switch
            {
                "Confidence Booster" => "confidence_booster",
                "Mental Wellness" => "depression_control_buddy",
                _ => ""
            };
            sessions = AppServices.Chat.Sessions
                .Where(s => string.Equals(s.ToolId, altId, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        if (sessions.Count == 0)
            return null;

        // Counts every message across the matched sessions, loading each session's messages once.
        var messages = sessions.Sum(s => AppServices.Chat.GetMessages(s.Id).Count);
        int? avgMood = null;
        if (string.Equals(toolDisplayName, "Mental Wellness", StringComparison.OrdinalIgnoreCase))
        {
            // Only the Mental Wellness summary carries a mood average, taken from the last 20
            // entries and rounded.
            var moods = WellnessMoodStore.Recent(20).Select(m => m.Mood).ToList();
            if (moods.Count > 0)
                avgMood = (int)Math.Round(moods.Average());
        }

        return new WellnessToolSummary
        {
            SessionCount = sessions.Count,
            MessageCount = messages,
            AverageMood = avgMood,
            LastUsedMillis = sessions.Max(s => s.LastMessageTime)
        };
    }

    /// <summary>
    /// Keeps the first 12 goals in store order, with the checklist total taken from the item count.
    /// </summary>
    private static List<GoalAchieverSummary> LoadGoalAchieverGoals()
    {
        return GoalAchieverStore.Load()
            .Select(g => new GoalAchieverSummary
            {
                GoalText = g.GoalText,
                CompletionPercent = g.CompletionPercent,
                ChecklistTotal = g.ChecklistItems.Count,
                UpdatedAtMillis = g.UpdatedAtMillis
            })
            .Take(12)
            .ToList();
    }

    /// <summary>
    /// Visits every chat session and skips empty ones. A session with any spoken talk script goes
    /// to Talk with AI whatever its tool id; the continue stops it from also landing in Chat with
    /// AI. Otherwise only sessions with no tool id and at least one non-blank user message count as
    /// Chat with AI.
    /// </summary>
    private static ChatActivitySummary LoadChatActivity()
    {
        var talkSessions = new List<StudentChatSessionSummary>();
        var chatWithAiSessions = new List<StudentChatSessionSummary>();

        foreach (var session in AppServices.Chat.Sessions)
        {
            var messages = AppServices.Chat.GetMessages(session.Id);
            if (messages.Count == 0) continue;

            var hasTalkScript = messages.Any(m =>
                !string.IsNullOrWhiteSpace(m.TalkSpokenSsml) || !string.IsNullOrWhiteSpace(m.TalkSpokenDisplayText));

            if (hasTalkScript)
            {
                talkSessions.Add(ToChatSummary(session, messages));
                continue;
            }

            if (session.ToolId == null)
            {
                var hasUserText = messages.Any(m =>
                    string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(m.Content));
                if (hasUserText)
                    chatWithAiSessions.Add(ToChatSummary(session, messages));
            }
        }

        return new ChatActivitySummary
        {
            TalkWithAiSessions = talkSessions
                .OrderByDescending(s => s.LastActivityMillis)
                .ToList(),
            ChatWithAiSessions = chatWithAiSessions
                .OrderByDescending(s => s.LastActivityMillis)
                .ToList()
        };
    }

    /// <summary>
    /// MessageCount counts all messages, while UserMessageCount counts only non-blank user
    /// messages. Topic hints are the trimmed first lines of those user messages, de-duplicated
    /// ignoring case, with the first 4 kept in message order.
    /// </summary>
    private static StudentChatSessionSummary ToChatSummary(ChatSession session, IReadOnlyList<ChatMessage> messages)
    {
        var userMessages = messages
            .Where(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(m.Content))
            .ToList();

        var hints = userMessages
            .Select(m => m.Content.Split('\n').FirstOrDefault()?.Trim() ?? "")
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToList();

        return new StudentChatSessionSummary
        {
            ChatId = session.Id,
            Title = string.IsNullOrWhiteSpace(session.Title) ? "Chat" : session.Title,
            MessageCount = messages.Count,
            UserMessageCount = userMessages.Count,
            LastActivityMillis = session.LastMessageTime,
            TopicHints = hints
        };
    }

    /// <summary>
    /// Zero or negative times print as a dash. Other values are shown in local time as day,
    /// abbreviated month and year, with the month name following the current culture.
    /// </summary>
    public static string FormatDate(long millis)
    {
        if (millis <= 0) return "—";
        return DateTimeOffset.FromUnixTimeMilliseconds(millis).LocalDateTime.ToString("dd MMM yyyy");
    }
}
