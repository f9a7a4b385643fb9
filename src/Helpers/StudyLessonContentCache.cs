/*
 * Keeps lesson replies in one process-wide dictionary guarded by a single lock. Keys combine
 * session, point, phase and talk mode, so Put and TryGet for the same navigation state share an
 * entry. Entries stay until ClearSession removes that session's keys.
 */
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>
/// Holds the first streamed lesson body so returning to the chat does not call the LLM again.
/// </summary>
public static class StudyLessonContentCache
{
    private static readonly Dictionary<string, StudyLearnService.LessonReply> Entries = new();
    private static readonly object Sync = new();

    /// <summary>
    /// The fixed suffix is part of every key, so entries stored under any other suffix are never
    /// found.
    /// </summary>
    public static string Key(StudyLessonNav nav)
        => $"{nav.SessionId}:{nav.PointIndex}:{nav.Phase}:{nav.TalkWithAiMode}:teach_prose_v4";

    public static StudyLearnService.LessonReply? TryGet(StudyLessonNav nav)
    {
        lock (Sync)
        {
            return Entries.TryGetValue(Key(nav), out var r) ? r : null;
        }
    }

    public static void Put(StudyLessonNav nav, StudyLearnService.LessonReply reply)
    {
        lock (Sync)
        {
            Entries[Key(nav)] = reply;
        }
    }

    public static void ClearSession(int sessionId)
    {
        lock (Sync)
        {
            // The prefix ends in a colon, so clearing session 1 leaves session 12 alone. Keys are
            // copied to a list first because removing entries while enumerating the dictionary
            // would throw.
            foreach (var key in Entries.Keys.Where(k => k.StartsWith($"{sessionId}:", StringComparison.Ordinal)).ToList())
            {
                Entries.Remove(key);
            }
        }
    }
}
