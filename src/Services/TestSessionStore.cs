using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Exam sessions (settings, generated paper and graded result) kept on disk by id, so the exam and
/// result pages can reopen a test after navigation or a restart. The newest 30 are kept.
/// </summary>
public static class TestSessionStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "test_sessions.json");

    private static readonly object Gate = new();

    /// <summary>
    /// Creates (or replaces) the session with this id; the paper is generated later by the exam
    /// page.
    /// </summary>
    public static TestSession Create(
        string id,
        string topic,
        int durationMinutes,
        int maxQuestions,
        string testTypeId,
        int? studySessionId,
        int? studyPointIndex,
        string? outputLanguage,
        int totalMarks)
    {
        var session = new TestSession
        {
            Id = id,
            Topic = topic,
            DurationMinutes = durationMinutes,
            MaxQuestions = maxQuestions,
            TestTypeId = testTypeId,
            StudySessionId = studySessionId,
            StudyPointIndex = studyPointIndex,
            OutputLanguage = outputLanguage,
            TotalMarks = totalMarks,
        };

        lock (Gate)
        {
            var list = LoadAll();
            list.RemoveAll(s => s.Id == id);
            list.Insert(0, session);
            Persist(list.Take(30).ToList());
        }
        return session;
    }

    public static TestSession? Get(string id)
    {
        lock (Gate)
            return LoadAll().FirstOrDefault(s => s.Id == id);
    }

    /// <summary>Stores the paper exactly as the API returned it plus its parsed form; unknown ids are ignored.</summary>
    public static void SetPaper(string id, string paperJson, TestPaperResponse paper) =>
        Update(id, s =>
        {
            s.PaperJson = paperJson;
            s.Paper = paper;
        });

    public static void SetResult(string id, TestResultResponse result) =>
        Update(id, s => s.Result = result);

    private static void Update(string id, Action<TestSession> change)
    {
        lock (Gate)
        {
            var list = LoadAll();
            var session = list.FirstOrDefault(s => s.Id == id);
            if (session is null)
                return;
            change(session);
            Persist(list);
        }
    }

    private static List<TestSession> LoadAll()
    {
        if (!File.Exists(StorePath))
            return new List<TestSession>();
        try
        {
            return JsonSerializer.Deserialize<List<TestSession>>(File.ReadAllText(StorePath)) ?? new List<TestSession>();
        }
        catch
        {
            return new List<TestSession>();
        }
    }

    private static void Persist(List<TestSession> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(list));
    }
}
