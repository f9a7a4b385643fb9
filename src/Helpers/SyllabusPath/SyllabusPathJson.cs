/*
 * Builds a {"chapters":[{"chapter":..,"subPoints":[..]}]} JSON string from tuples that Ch creates,
 * e.g. Build(Ch("Cells","Nucleus")) gives
 * {"chapters":[{"chapter":"Cells","subPoints":["Nucleus"]}]}.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BellaLio.App.Helpers.SyllabusPath;

internal static class SyllabusPathJson
{
    public static string Build(params (string chapter, List<string> subPoints)[] chapters)
    {
        var chapterJson = chapters.Select(ch =>
        {
            var points = ch.subPoints.Select(p => $"\"{Escape(p)}\"");
            return $"{{\"chapter\":\"{Escape(ch.chapter)}\",\"subPoints\":[{string.Join(",", points)}]}}";
        });
        return $"{{\"chapters\":[{string.Join(",", chapterJson)}]}}";
    }

    public static (string chapter, List<string> subPoints) Ch(string title, params string[] points) =>
        (title, points.ToList());

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
