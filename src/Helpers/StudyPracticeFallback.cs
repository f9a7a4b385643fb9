/*
 * Builds a canned practice lesson for one syllabus point: a markdown heading plus four self-study
 * tasks. The tasks are phrased in the session's speech and target languages, and the reply carries
 * an empty list and a null third value.
 */
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class StudyPracticeFallback
{
    /// <summary>
    /// The raw string literal drops the indentation of its closing quotes, so the markdown lines
    /// start at column zero.
    /// </summary>
    public static StudyLearnService.LessonReply Build(StudySession session, StudyMasterPoint point) => new(
        $"""
        ## Practice — {point.SubPoint}

        Work through these on your own, then tap **Doubt Clearing Session** if anything is unclear.

        1. In **{StudySessionLanguages.SpeechLanguageName(session)}**, explain **{point.SubPoint}** from **{point.Chapter}** in two or three sentences.
        2. Write one **{StudySessionLanguages.TargetLanguage(session)}** example phrase or term from this topic and say what it means in **{StudySessionLanguages.SpeechLanguageName(session)}**.
        3. What is one common mistake learners make here? How would you avoid it?
        4. Create a short quiz question about this point and answer it yourself.
        """,
        new List<string>(),
        null);
}
