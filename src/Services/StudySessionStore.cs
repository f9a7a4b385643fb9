using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Study sessions of Courses, MyBook and Language Courses (syllabus, progress, topic marks), kept
/// in study_sessions.json under LocalApplicationData\BellaLio. Doubt threads live in memory only.
/// </summary>
public static class StudySessionStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "study_sessions.json");

    private static readonly object Sync = new();
    private static List<StudySession>? _sessions;
    private static readonly Dictionary<(int SessionId, int PointIndex), List<StudyDoubtMessage>> DoubtThreads = new();

    /// <summary>Newest first.</summary>
    public static List<StudySession> GetAllSessions()
    {
        lock (Sync)
            return Sessions().OrderByDescending(s => s.CreatedAtMillis).ThenByDescending(s => s.Id).ToList();
    }

    public static StudySession? Get(int id)
    {
        lock (Sync)
            return Sessions().FirstOrDefault(s => s.Id == id);
    }

    /// <summary>Stores the session under a new id (one above the highest so far) and returns it.</summary>
    public static StudySession Create(StudySession session)
    {
        lock (Sync)
        {
            var all = Sessions();
            session.Id = all.Count == 0 ? 1 : all.Max(s => s.Id) + 1;
            if (session.CreatedAtMillis == 0)
                session.CreatedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            all.Add(session);
            Persist(all);
            return session;
        }
    }

    /// <summary>Replaces the stored session with the same id; an unknown id is a no-op.</summary>
    public static void Update(StudySession session)
    {
        lock (Sync)
        {
            var all = Sessions();
            var i = all.FindIndex(s => s.Id == session.Id);
            if (i < 0)
                return;
            all[i] = session;
            Persist(all);
        }
    }

    public static void MarkPointCompleted(int sessionId, int pointIndex)
    {
        lock (Sync)
        {
            var session = Sessions().FirstOrDefault(s => s.Id == sessionId);
            if (session == null || pointIndex < 0 || session.CompletedPointIndices.Contains(pointIndex))
                return;
            session.CompletedPointIndices.Add(pointIndex);
            Persist(Sessions());
        }
    }

    /// <summary>True when every index 0..totalPoints-1 is completed (never for an empty course).</summary>
    public static bool IsCourseFullyCompleted(int sessionId, int totalPoints)
    {
        var session = Get(sessionId);
        return session != null && totalPoints > 0 &&
               Enumerable.Range(0, totalPoints).All(session.CompletedPointIndices.Contains);
    }

    /// <summary>Keeps the latest mark per point; an unset completion time becomes now.</summary>
    public static void SaveTopicExamMark(int sessionId, TopicExamMark mark)
    {
        lock (Sync)
        {
            var session = Sessions().FirstOrDefault(s => s.Id == sessionId);
            if (session == null)
                return;
            if (mark.CompletedAtMillis == 0)
                mark.CompletedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            session.TopicExamMarks.RemoveAll(m => m.PointIndex == mark.PointIndex);
            session.TopicExamMarks.Add(mark);
            Persist(Sessions());
        }
    }

    public static IReadOnlyList<StudyDoubtMessage> GetDoubtThread(int sessionId, int pointIndex)
    {
        lock (Sync)
            return DoubtThreads.TryGetValue((sessionId, pointIndex), out var list) ? list.ToList() : [];
    }

    public static void AddDoubtMessage(int sessionId, int pointIndex, StudyDoubtMessage message)
    {
        lock (Sync)
        {
            if (!DoubtThreads.TryGetValue((sessionId, pointIndex), out var list))
                DoubtThreads[(sessionId, pointIndex)] = list = [];
            list.Add(message);
        }
    }

    public static void ClearDoubtThread(int sessionId, int pointIndex)
    {
        lock (Sync)
            DoubtThreads.Remove((sessionId, pointIndex));
    }

    /// <summary>Loaded once per process; a missing or unreadable file starts an empty list.</summary>
    private static List<StudySession> Sessions()
    {
        if (_sessions != null)
            return _sessions;
        try
        {
            _sessions = File.Exists(StorePath)
                ? JsonSerializer.Deserialize<List<StudySession>>(File.ReadAllText(StorePath)) ?? []
                : [];
        }
        catch
        {
            _sessions = [];
        }

        return _sessions;
    }

    private static void Persist(List<StudySession> sessions)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(sessions));
    }
}
