/*
 * Maps a class number, board and subject to a syllabus path string, or null when the class is
 * outside 1–12 or the subject is blank; the normalized board chooses which lookups run.
 */
using System;

namespace BellaLio.App.Helpers.SyllabusPath;

internal static class SyllabusPathResolver
{
    public static string? Resolve(int classNum, string? board, string? subject)
    {
        if (classNum is < 1 or > 12 || string.IsNullOrWhiteSpace(subject))
            return null;

        // "maharashtra" uses only its own book table; "icse" falls back to ResolveDetail when its
        // books return null; any other normalized board goes straight to ResolveDetail.
        return SyllabusPathBoards.Normalize(board) switch
        {
            "maharashtra" => SyllabusPathBooksMaharashtra.Resolve(classNum, subject),
            "icse" => SyllabusPathBooksIcse.Resolve(classNum, subject) ?? ResolveDetail(classNum, subject),
            _ => ResolveDetail(classNum, subject)
        };
    }

    /// <summary>
    /// Tries math, science and then social lookups in order, returning the first non-null result,
    /// with FallbackFor as the last step.
    /// </summary>
    private static string? ResolveDetail(int classNum, string subject) =>
        SyllabusPathDetailMath.ForClass(classNum, subject)
        ?? SyllabusPathDetailScience.ForClass(classNum, subject)
        ?? SyllabusPathDetailSocial.Resolve(classNum, subject)
        ?? SyllabusPathDetailSocial.FallbackFor(subject);
}
