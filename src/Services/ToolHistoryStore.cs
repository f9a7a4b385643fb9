using System.Text.Json;
using BellaLio.App.Helpers;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>One finished tool run, e.g. a Goal Achiever plan with the learner's answers.</summary>
public sealed class ToolCompletionEntry
{
    public string Id { get; set; } = "";
    public string ToolId { get; set; } = "";
    public string Topic { get; set; } = "";
    public string Output { get; set; } = "";
    /// <summary>Id of the record the run belongs to (e.g. the stored goal), when there is one.</summary>
    public string? RefId { get; set; }
    public string? ChecklistJson { get; set; }
    public string? Answers { get; set; }
    public string? Notes { get; set; }
    public long SavedAt { get; set; }
}

/// <summary>
/// The tools' "recent" lists (tests, courses, language courses, Write&amp;Check tasks) and the
/// completed-run record. Each list is one JSON file under LocalApplicationData/BellaLio, newest
/// first and capped at 40 entries; SavedAt values are Unix milliseconds.
/// </summary>
public static class ToolHistoryStore
{
    private const int MaxItems = 40;
    private const string TestsFile = "history_tests.json";
    private const string StudyMasterFile = "history_study_master.json";
    private const string LearnLangFile = "history_learn_lang.json";
    private const string WriteCheckFile = "history_write_check_tasks.json";
    private const string CompletedFile = "history_completed_tools.json";

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaLio");

    /// <summary>Saves may come from background tasks, so each read-modify-write holds this.</summary>
    private static readonly object Gate = new();

    public static List<TestHistoryItem> LoadTests() => Load<TestHistoryItem>(TestsFile);

    /// <summary>Recorded when a test starts, so an unfinished test still counts as recent; the row
    /// takes the test's own id, which its graded result is saved under.</summary>
    public static void SaveTest(string topic, int durationMinutes, int totalMarks, string testTypeId, string testId) =>
        Prepend(TestsFile, new TestHistoryItem
        {
            Id = testId,
            Topic = topic,
            TestTypeId = testTypeId,
            DurationMinutes = durationMinutes,
            TotalMarks = totalMarks,
            SavedAt = Now(),
        });

    public static List<StudyMasterHistoryItem> LoadStudyMaster() => Load<StudyMasterHistoryItem>(StudyMasterFile);

    public static void SaveStudyMaster(string topic, string language, string preview, int sessionId) =>
        Prepend(StudyMasterFile, new StudyMasterHistoryItem
        {
            Topic = topic,
            Language = language,
            Preview = preview,
            SessionId = sessionId,
            SavedAt = Now(),
        });

    public static List<LearnLangHistoryItem> LoadLearnLang() => Load<LearnLangHistoryItem>(LearnLangFile);

    public static void SaveLearnLang(string targetLanguage, string bridgeLanguage, string preview, int sessionId) =>
        Prepend(LearnLangFile, new LearnLangHistoryItem
        {
            Id = NewId(),
            TargetLanguage = targetLanguage,
            BridgeLanguage = bridgeLanguage,
            Preview = preview,
            SessionId = sessionId,
            SavedAt = Now(),
        });

    public static List<WriteCheckTaskHistoryItem> LoadWriteCheckTasks() => Load<WriteCheckTaskHistoryItem>(WriteCheckFile);

    /// <summary>
    /// The same task is saved at several points of one run, so an entry with the same text (any
    /// case) is replaced and moves to the front instead of repeating.
    /// </summary>
    public static void SaveWriteCheckTask(string task) =>
        Prepend(WriteCheckFile, new WriteCheckTaskHistoryItem
        {
            Id = NewId(),
            Task = task,
            SavedAt = Now(),
        }, old => string.Equals(old.Task, task, StringComparison.OrdinalIgnoreCase));

    /// <summary>Gives the entry a new id and the current time, then stores it.</summary>
    public static void SaveCompleted(ToolCompletionEntry entry)
    {
        entry.Id = NewId();
        entry.SavedAt = Now();
        Prepend(CompletedFile, entry);
    }

    /// <summary>Same wording as the chat list: "Just now", "5 min ago", "Today, 3:05 PM", ...</summary>
    public static string FormatHistoryTime(long savedAtMillis) =>
        ChatSessionFormat.FormatLastMessageTime(savedAtMillis);

    private static List<T> Load<T>(string file)
    {
        lock (Gate)
            return JsonFile.ReadList<T>(Path.Combine(Folder, file));
    }

    private static void Prepend<T>(string file, T item, Predicate<T>? replaces = null)
    {
        var path = Path.Combine(Folder, file);
        lock (Gate)
        {
            var list = JsonFile.ReadList<T>(path);
            if (replaces is not null)
                list.RemoveAll(replaces);
            list.Insert(0, item);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(path, JsonSerializer.Serialize(list.Take(MaxItems).ToList()));
        }
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

/// <summary>Records finished tool runs without blocking the UI thread.</summary>
public static class ToolHistoryService
{
    /// <summary>
    /// Saves one completed run of <paramref name="toolId"/>: the topic (e.g. the goal), the
    /// produced output (e.g. the plan), the record it belongs to, its checklist state and the
    /// learner's answers.
    /// </summary>
    public static Task SaveCompletedAsync(
        string toolId,
        string topic,
        string output,
        string? refId,
        string? checklistJson,
        string? answers = null,
        string? notes = null) =>
        Task.Run(() => ToolHistoryStore.SaveCompleted(new ToolCompletionEntry
        {
            ToolId = toolId,
            Topic = topic,
            Output = output,
            RefId = refId,
            ChecklistJson = checklistJson,
            Answers = answers,
            Notes = notes,
        }));
}
