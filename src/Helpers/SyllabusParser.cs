using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>
/// Reads a syllabus outline ({"chapters":[{"chapter":…,"subPoints":[…]}]}, as SyllabusPathJson
/// writes it and the syllabus API returns it) into the flat point list a study session keeps.
/// </summary>
public static class SyllabusParser
{
    private static readonly string[] ChapterKeys = ["chapter", "title", "name", "unit"];
    private static readonly string[] SubPointKeys = ["subPoints", "sub_points", "subpoints", "topics", "points"];

    /// <summary>
    /// One point per sub-point, in outline order; a chapter without sub-points becomes one point
    /// whose sub-point is the chapter itself. Text that is not such JSON gives an empty list.
    /// </summary>
    public static List<StudyMasterPoint> ParsePointsFromJson(string json)
    {
        var points = new List<StudyMasterPoint>();
        var text = StripCodeFence(json);
        if (text.Length == 0)
            return points;

        try
        {
            using var doc = JsonDocument.Parse(text);
            var chapters = ChapterArray(doc.RootElement);
            if (chapters == null)
                return points;

            foreach (var ch in chapters.Value.EnumerateArray())
            {
                var chapter = ch.ValueKind == JsonValueKind.String
                    ? ch.GetString()?.Trim() ?? ""
                    : FirstString(ch, ChapterKeys);
                if (chapter.Length == 0)
                    continue;

                var subs = new List<string>();
                if (ch.ValueKind == JsonValueKind.Object && FindArray(ch, SubPointKeys) is { } arr)
                {
                    foreach (var sp in arr.EnumerateArray())
                    {
                        var s = sp.ValueKind == JsonValueKind.String
                            ? sp.GetString()?.Trim() ?? ""
                            : FirstString(sp, ["title", "name", "point", "subPoint", "topic"]);
                        if (s.Length > 0)
                            subs.Add(s);
                    }
                }

                if (subs.Count == 0)
                    subs.Add(chapter);
                points.AddRange(subs.Select(s => new StudyMasterPoint { Chapter = chapter, SubPoint = s }));
            }
        }
        catch (JsonException)
        {
            points.Clear();
        }

        return points;
    }

    /// <summary>
    /// Runs of consecutive points with the same chapter, in stored order, so a running index over
    /// the groups' sub-points matches the point indices.
    /// </summary>
    public static List<(string Chapter, List<string> SubPoints)> GroupByChapter(IReadOnlyList<StudyMasterPoint> points)
    {
        var groups = new List<(string Chapter, List<string> SubPoints)>();
        foreach (var p in points)
        {
            if (groups.Count == 0 || groups[^1].Chapter != p.Chapter)
                groups.Add((p.Chapter, new List<string>()));
            groups[^1].SubPoints.Add(p.SubPoint);
        }

        return groups;
    }

    private static JsonElement? ChapterArray(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
            return root;
        if (root.ValueKind != JsonValueKind.Object)
            return null;
        if (FindArray(root, ["chapters", "units", "syllabus"]) is { } arr)
            return arr;
        // A wrapper such as {"syllabus":{"chapters":[…]}}.
        foreach (var prop in root.EnumerateObject())
        {
            if (prop.Value.ValueKind == JsonValueKind.Object && ChapterArray(prop.Value) is { } inner)
                return inner;
        }

        return null;
    }

    private static JsonElement? FindArray(JsonElement obj, string[] keys)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (prop.Value.ValueKind == JsonValueKind.Array &&
                keys.Contains(prop.Name, StringComparer.OrdinalIgnoreCase))
                return prop.Value;
        }

        return null;
    }

    private static string FirstString(JsonElement obj, string[] keys)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            return "";
        foreach (var key in keys)
        {
            foreach (var prop in obj.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.String &&
                    string.Equals(prop.Name, key, StringComparison.OrdinalIgnoreCase))
                    return prop.Value.GetString()?.Trim() ?? "";
            }
        }

        return "";
    }

    /// <summary>Drops a ```json … ``` fence and any text before the first { or [.</summary>
    private static string StripCodeFence(string? json)
    {
        var t = (json ?? "").Trim();
        var start = t.IndexOfAny(['{', '[']);
        if (start < 0)
            return "";
        var end = Math.Max(t.LastIndexOf('}'), t.LastIndexOf(']'));
        return end > start ? t[start..(end + 1)] : "";
    }
}
