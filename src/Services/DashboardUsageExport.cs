/*
 * Turns a StudentDashboardSnapshot into a CSV usage report with one row per activity item and
 * saves it as a new file under the user's Documents\BellaLio folder, returning the full path.
 * Export builds all rows in a single StringBuilder, starting with a five-column header and then
 * emitting each tool's section in a fixed order. Every cell passes through Csv, and every date
 * passes through StudentDashboardRepository.FormatDate. The file is written only after all rows
 * are built, so the report is saved in a single write.
 */
using System.Linq;
using System.Text;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Builds one CSV row per activity item across all study tools and writes it to Documents\BellaLio,
/// returning the full file path.
/// </summary>
public static class DashboardUsageExport
{
	public static string Export(StudentDashboardSnapshot snapshot)
	{
		var sb = new StringBuilder();
		// Every row below must supply exactly these five cells in this order, using an empty
		// string where a tool has no value.
		sb.AppendLine("Tool,Item,Detail,Score,Date");

		foreach (var test in snapshot.TestResults)
		{
			// The "0.#" format keeps at most one decimal and drops a zero fraction, so a score of
			// 8 out of 10 prints as "8/10" and 7.5 out of 10 prints as "7.5/10".
			sb.AppendLine(string.Join(",",
				Csv("Test"),
				Csv(test.Topic),
				Csv($"{test.Score:0.#}/{test.MaxScore:0.#}"),
				Csv($"{test.Percent}%"),
				Csv(StudentDashboardRepository.FormatDate(test.CompletedAtMillis))));
		}

		// A local function because three course-like collections share one layout; it captures sb,
		// so its rows land wherever it is called in the sequence.
		void AppendCourses(string tool, IReadOnlyList<CourseProgressSummary> courses)
		{
			foreach (var course in courses)
			{
				sb.AppendLine(string.Join(",",
					Csv(tool),
					Csv(course.Title),
					Csv($"{course.CompletedTopics}/{course.TotalTopics} topics"),
					Csv($"{course.CompletionPercent}%"),
					Csv(StudentDashboardRepository.FormatDate(course.LastActivityMillis))));
				// Each topic mark gets its own row after its course row, labelled "Course — Mark",
				// and takes its date from the parent course's LastActivityMillis.
				foreach (var mark in course.TopicMarks)
				{
					sb.AppendLine(string.Join(",",
						Csv(tool),
						Csv($"{course.Title} — {mark.Label}"),
						Csv($"{mark.Score:0.#}/{mark.MaxScore:0.#}"),
						Csv($"{mark.Percent}%"),
						Csv(StudentDashboardRepository.FormatDate(course.LastActivityMillis))));
				}
			}
		}

		AppendCourses("Courses", snapshot.Courses);
		AppendCourses("MyBook", snapshot.BoardSyllabus);
		AppendCourses("Language Courses", snapshot.LanguageCourses);

		foreach (var debate in snapshot.DebateSessions)
		{
			sb.AppendLine(string.Join(",",
				Csv("Debate Master"),
				Csv(string.IsNullOrWhiteSpace(debate.Topic) ? debate.Title : debate.Topic),
				Csv($"{debate.MessageCount} messages"),
				Csv($"{debate.AverageScore}/100"),
				Csv(StudentDashboardRepository.FormatDate(debate.LastActivityMillis))));
		}

		foreach (var recall in snapshot.RecallAttempts)
		{
			sb.AppendLine(string.Join(",",
				Csv("Recall Guru"),
				Csv(recall.Title),
				Csv("Recall attempt"),
				Csv($"{recall.Accuracy}%"),
				Csv(StudentDashboardRepository.FormatDate(recall.CompletedAtMillis))));
		}

		foreach (var writeCheck in snapshot.WriteCheckUsages)
		{
			// A missing ScorePercent leaves the Score cell empty rather than printing a bare "%".
			var scoreText = writeCheck.ScorePercent.HasValue ? $"{writeCheck.ScorePercent}%" : "";
			sb.AppendLine(string.Join(",",
				Csv("Write&Check"),
				Csv(writeCheck.Task),
				Csv(writeCheck.TaskType ?? "Writing"),
				Csv(scoreText),
				Csv(StudentDashboardRepository.FormatDate(writeCheck.LastUsedMillis))));
		}

		foreach (var goal in snapshot.GoalAchieverGoals)
		{
			sb.AppendLine(string.Join(",",
				Csv("Goal Achiever"),
				Csv(goal.GoalText),
				Csv($"{goal.ChecklistTotal} steps"),
				Csv($"{goal.CompletionPercent}%"),
				Csv(StudentDashboardRepository.FormatDate(goal.UpdatedAtMillis))));
		}

		foreach (var session in snapshot.ResearchSessions)
		{
			sb.AppendLine(string.Join(",",
				Csv("Researcher"),
				Csv(session.Question),
				Csv(session.Depth + " · " + session.Field),
				Csv(""),
				Csv(StudentDashboardRepository.FormatDate(session.SavedAtMillis))));
		}

		foreach (var review in snapshot.SupervisorSubmissions)
		{
			sb.AppendLine(string.Join(",",
				Csv("Supervisor"),
				Csv(review.TaskTitle),
				Csv("Review"),
				Csv(""),
				Csv(StudentDashboardRepository.FormatDate(review.SavedAtMillis))));
		}

		foreach (var schedule in snapshot.HabitSchedules)
		{
			sb.AppendLine(string.Join(",",
				Csv("Habit Craft"),
				Csv(schedule.Topic),
				Csv($"{schedule.Entries.Count} blocks"),
				Csv(""),
				Csv(StudentDashboardRepository.FormatDate(schedule.SavedAtMillis))));
		}

		foreach (var plan in snapshot.SchedulerPlans)
		{
			sb.AppendLine(string.Join(",",
				Csv("Scheduler"),
				Csv(plan.Topic),
				Csv($"{plan.Blocks.Count} blocks"),
				Csv(""),
				Csv(StudentDashboardRepository.FormatDate(plan.SavedAtMillis))));
		}

		// Logic Booster is a single summary row rather than a per-item section, and it is left out
		// entirely when nothing has been solved. The solved count goes in Score, the streak goes
		// in Detail, and Date is empty.
		if (snapshot.LogicBoosterSolved > 0)
		{
			sb.AppendLine(string.Join(",",
				Csv("Logic Booster"),
				Csv("Puzzles solved"),
				Csv($"Streak {snapshot.LogicBoosterStreak}"),
				Csv(snapshot.LogicBoosterSolved.ToString()),
				Csv("")));
		}

		foreach (var artifact in snapshot.TeachersArtifacts)
		{
			sb.AppendLine(string.Join(",",
				Csv("Teachers"),
				Csv(artifact.Subject),
				Csv(artifact.ArtifactType),
				Csv(""),
				Csv(StudentDashboardRepository.FormatDate(artifact.SavedAtMillis))));
		}

		foreach (var interview in snapshot.InterviewSessions)
		{
			var score = interview.ClarityPercent.HasValue ? $"{interview.ClarityPercent}%" : "";
			sb.AppendLine(string.Join(",",
				Csv("Career Launch"),
				Csv(interview.Role),
				Csv(interview.InterviewType),
				Csv(score),
				Csv(StudentDashboardRepository.FormatDate(interview.CompletedAtMillis))));
		}

		foreach (var stage in snapshot.StageProSessions)
		{
			sb.AppendLine(string.Join(",",
				Csv("StagePro"),
				Csv(stage.Scenario + " · " + stage.Topic),
				Csv($"{stage.MessageCount} messages"),
				Csv(""),
				Csv(StudentDashboardRepository.FormatDate(stage.CompletedAtMillis))));
		}

		foreach (var code in snapshot.CoderSessions)
		{
			sb.AppendLine(string.Join(",",
				Csv("BellaLio Coder"),
				Csv(code.ProblemTitle),
				Csv(code.Mode + " · " + code.Language),
				Csv(""),
				Csv(StudentDashboardRepository.FormatDate(code.SavedAtMillis))));
		}

		foreach (var cert in snapshot.Certificates)
		{
			sb.AppendLine(string.Join(",",
				Csv("Certificate"),
				Csv(cert.CourseTitle),
				Csv(cert.ToolType),
				Csv($"{cert.TotalTopics} topics"),
				Csv(StudentDashboardRepository.FormatDate(cert.IssuedAtMillis))));
		}

		foreach (var session in snapshot.ChatActivity.TalkWithAiSessions)
		{
			sb.AppendLine(string.Join(",",
				Csv("Talk with AI"),
				Csv(session.Title),
				Csv($"{session.MessageCount} messages"),
				Csv(""),
				Csv(StudentDashboardRepository.FormatDate(session.LastActivityMillis))));
		}

		foreach (var session in snapshot.ChatActivity.ChatWithAiSessions)
		{
			sb.AppendLine(string.Join(",",
				Csv("Chat with AI"),
				Csv(session.Title),
				Csv($"{session.MessageCount} messages"),
				Csv(""),
				Csv(StudentDashboardRepository.FormatDate(session.LastActivityMillis))));
		}

		// MyDocuments resolves per user, so each Windows account writes to its own
		// Documents\BellaLio.
		var dir = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
			"BellaLio");
		// CreateDirectory does nothing if the folder already exists, so it is safe to call before
		// every export.
		Directory.CreateDirectory(dir);
		// The UTC Unix-millisecond timestamp keeps repeated exports as separate files rather than
		// replacing earlier reports.
		var path = Path.Combine(dir, $"usage_report_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.csv");
		File.WriteAllText(path, sb.ToString());
		return path;
	}

	private static string Csv(string value)
	{
		// Embedded quotes are doubled first, and the cell is then wrapped in quotes if it holds a
		// comma, quote or newline. For example, He said "hi" becomes "He said ""hi""", while plain
		// text passes through unchanged.
		var escaped = value.Replace("\"", "\"\"");
		return escaped.Contains(',') || escaped.Contains('"') || escaped.Contains('\n')
			? $"\"{escaped}\""
			: escaped;
	}
}
