/*
 * Sends the resume summary to the backend for a polish pass, turns the model's reply into a map of
 * canonical section names to text, and builds a new resume record from it. Each polished section
 * is used where one exists, and the original is kept otherwise. The reply is parsed in a fixed
 * order of preference: a bare JSON object first, then "#"-style markdown headers, then "LABEL:"
 * lines. The first format that yields anything decides the whole result. Header spellings and JSON
 * keys are folded onto the same six uppercase names, so the merge step only looks up one
 * vocabulary.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>
/// AI polish for Career Launch: asks backend for per-section rewrites, parses markdown headers,
/// and merges them with existing <see cref="CareerLaunchData"/>. Throws when the backend fails so the
/// caller can show an error.
/// </summary>
public static class CareerLaunchResumePolish
{
    public static async Task<CareerLaunchData> PolishAsync(CareerLaunchData data, CancellationToken ct = default)
    {
        // The same summary text goes both into the prompt after the "/polish" line and into the
        // resume_summary parameter, while the target role fills both role and topic.
        var resumeIn = data.SummaryForInterview();
        var req = new ApiRequest
        {
            Keyword = "/polish\n" + resumeIn,
            Tool    = "Career Launch",
            Params  = new Dictionary<string, string>
            {
                ["stage"]        = "SESSION",
                ["career_mode"]  = "resume_polish",
                ["role"]         = data.TargetRole,
                ["topic"]        = data.TargetRole,
                ["resume_summary"] = resumeIn
            }
        };

        var res = await AppServices.Api.PostAsync(req, ct);
        // An error only aborts when there is no text; if the backend reports an error but still
        // returns a response, the error is ignored and the text is parsed.
        if (!string.IsNullOrWhiteSpace(res.Error) && string.IsNullOrWhiteSpace(res.ResponseText))
            throw new InvalidOperationException(res.Error);

        var raw = res.ResponseText ?? "";
        // A reply made only of whitespace is treated as a failure as well.
        if (string.IsNullOrWhiteSpace(raw))
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(res.Error)
                ? "Polish returned an empty response."
                : res.Error);

        return ApplyPolishedMarkdown(data, raw);
    }

    public static CareerLaunchData ApplyPolishedMarkdown(CareerLaunchData data, string markdown)
    {
        var parsed = ParseSections(markdown);
        // When nothing recognizable was parsed, the original instance is returned rather than a
        // copy, so callers cannot count on getting a new object.
        if (parsed.Count == 0) return data;

        // Tries the keys in order and returns the first non-blank body after CutAtMetaTail and
        // then CleanSection; an empty string means there is no usable polished text. Lookups
        // ignore case because the map was built with OrdinalIgnoreCase.
        static string Pick(string[] keys, Dictionary<string, string> map, CareerLaunchData s)
        {
            foreach (var k in keys)
                if (map.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v))
                    return BellaLio.App.Helpers.ResumeTextCleaner.CleanSection(
                        BellaLio.App.Helpers.ResumeTextCleaner.CutAtMetaTail(v));
            return "";
        }

        // Blank polished text, including a section the cleaners reduced to whitespace, falls back
        // to the original value.
        static string Use(string polished, string original) => string.IsNullOrWhiteSpace(polished) ? original : polished;

        // Name, email, phone, role and experience are copied as they are; only the six text
        // sections can change, and the SUMMARY section lands in Suggestions.
        var updated = new CareerLaunchData
        {
            FullName       = data.FullName,
            Email          = data.Email,
            Phone          = data.Phone,
            TargetRole     = data.TargetRole,
            Experience     = data.Experience,
            Education      = Use(Pick(["EDUCATION"],        parsed, data), data.Education),
            Skills         = Use(Pick(["SKILLS"],          parsed, data), data.Skills),
            WorkExperience = Use(Pick(["WORK", "WORK EXPERIENCE"], parsed, data), data.WorkExperience),
            Projects       = Use(Pick(["PROJECTS", "PROJECT"],     parsed, data), data.Projects),
            Certifications = Use(Pick(["CERTIFICATIONS", "CERTIFICATION"], parsed, data), data.Certifications),
            Suggestions    = Use(Pick(["SUMMARY"],          parsed, data), data.Suggestions)
        };
        return updated;
    }

    /// <summary>
    /// Matches a line holding 1–3 '#' and one known section word, for example "## Work Experience"
    /// or "#PROJECT"; Multiline makes ^ and $ apply per line.
    /// </summary>
    private static readonly Regex SectionRegex = new(
        @"^#{1,3}\s*(SUMMARY|SKILLS|WORK(?:\s+EXPERIENCE)?|PROJECTS?|EDUCATION|CERTIFICATIONS?)\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// Matches a label and colon at the start of a trimmed line: "Skills: C#, SQL" captures
    /// "Skills" and "C#, SQL", and the text after the colon may be empty.
    /// </summary>
    private static readonly Regex InlineSectionHeader = new(
        @"^(SUMMARY|SKILLS|WORK(?:\s+EXPERIENCE)?|PROJECTS?|EDUCATION|CERTIFICATIONS?)\s*:\s*(.*)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Parses model output into section bodies. Handles:
    /// - ## SUMMARY / ### SKILLS markdown headers
    /// - SUMMARY: inline labels
    /// - Raw JSON: {"summary":"...","skills":[...],"work":[...],"projects":[...],"education":...,"certifications":...}
    /// </summary>
    private static Dictionary<string, string> ParseSections(string markdown)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(markdown)) return map;

        // Line endings become plain '\n' so the line-based regexes and the Split below see one
        // kind of break.
        var raw = markdown.Replace("\r\n", "\n").Replace('\r', '\n');
        // Without Multiline, ^ and $ refer to the whole string, so only a fence opening the reply
        // and a fence closing it are removed; fences in the middle stay.
        raw = Regex.Replace(raw, @"^```(?:json|markdown|md|text)?\s*\n?", "", RegexOptions.IgnoreCase);
        raw = Regex.Replace(raw, @"\n?```\s*$", "");

        // A JSON object that maps to at least one section wins outright; otherwise parsing falls
        // through to the header styles.
        if (TryParseJsonResumeObject(raw, map))
            return map;

        // If any markdown header exists, inline labels are not considered at all.
        var matches = SectionRegex.Matches(raw);
        if (matches.Count > 0)
        {
            for (int i = 0; i < matches.Count; i++)
            {
                var key = CanonicalHeader(matches[i].Groups[1].Value);
                // Each body runs from the end of its header to the start of the next header, or to
                // the end of the text, and anything before the first header is dropped. A repeated
                // header overwrites the earlier body when the later one is non-blank.
                var bodyStart = matches[i].Index + matches[i].Length;
                var bodyEnd   = (i + 1 < matches.Count) ? matches[i + 1].Index : raw.Length;
                if (bodyEnd <= bodyStart) continue;
                var body = raw[bodyStart..bodyEnd].Trim();
                if (!string.IsNullOrWhiteSpace(body)) map[key] = body;
            }
            return map;
        }

        // Lines before the first label are discarded, and each label collects its same-line text
        // plus every following line until the next label. For "Skills: C#, SQL\nWork: Dev\n- built
        // API" the map gets SKILLS = "C#, SQL" and WORK = "Dev\n- built API".
        string? currentKey = null;
        var currentBuffer = new StringBuilder();
        foreach (var rawLine in raw.Split('\n'))
        {
            var line = rawLine.TrimEnd();
            var m = InlineSectionHeader.Match(line.Trim());
            if (m.Success)
            {
                FlushBuffer();
                currentKey = CanonicalHeader(m.Groups[1].Value);
                var inlineBody = m.Groups[2].Value.Trim();
                if (!string.IsNullOrWhiteSpace(inlineBody))
                    currentBuffer.AppendLine(inlineBody);
                continue;
            }

            if (currentKey is not null)
                currentBuffer.AppendLine(line);
        }
        FlushBuffer();
        return map;

        // Must run before the key changes and once after the loop, or the last section is lost;
        // blank content does not overwrite an earlier value.
        void FlushBuffer()
        {
            if (currentKey is null) return;
            var content = currentBuffer.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(content))
                map[currentKey] = content;
            currentBuffer.Clear();
        }
    }

    /// <summary>
    /// Folds variants onto one name: "Work Experience" becomes "WORK", "Project" becomes "PROJECTS"
    /// and "Certification" becomes "CERTIFICATIONS", while other words are only upper-cased.
    /// </summary>
    private static string CanonicalHeader(string raw)
    {
        var h = raw.Trim().ToUpperInvariant();
        if (h.StartsWith("WORK",    StringComparison.Ordinal)) return "WORK";
        if (h.StartsWith("PROJECT", StringComparison.Ordinal)) return "PROJECTS";
        if (h.StartsWith("CERT",    StringComparison.Ordinal)) return "CERTIFICATIONS";
        return h;
    }

    /// <summary>
    /// Some models emit a raw JSON object instead of markdown headers.
    /// Map common keys to section names so ApplyPolishedMarkdown can merge them.
    /// </summary>
    private static bool TryParseJsonResumeObject(string raw, Dictionary<string, string> map)
    {
        var t = raw.Trim();
        // The brace check keeps ordinary markdown out of the JSON parser; malformed JSON that
        // passes it is caught below and reported as false.
        if (!t.StartsWith('{') || !t.EndsWith('}')) return false;

        try
        {
            using var doc = JsonDocument.Parse(t);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;

            bool any = false;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var key = CanonicalJsonKey(prop.Name);
                if (key.Length == 0) continue;

                var val = FormatJsonSectionValue(prop.Value);
                if (string.IsNullOrWhiteSpace(val)) continue;
                map[key] = val.Trim();
                any = true;
            }

            // True only when a known key had a non-blank value, so an object with only unknown or
            // empty fields leaves the map empty and lets header parsing try.
            return any;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string CanonicalJsonKey(string raw)
    {
        // Case, hyphens and spaces are normalized first, so "Work-Experience" and "work
        // experience" both become "work_experience" and map to WORK; an unmatched name returns "",
        // which the caller skips.
        var h = raw.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return h switch
        {
            "summary" or "professional_summary" or "suggestions" => "SUMMARY",
            "skills" => "SKILLS",
            "work" or "work_experience" or "experience" => "WORK",
            "project" or "projects" => "PROJECTS",
            "education" => "EDUCATION",
            "certs" or "certifications" or "certification" => "CERTIFICATIONS",
            _ => ""
        };
    }

    /// <summary>
    /// Flattens any JSON value into plain lines recursively: ["C#","SQL"] becomes "C#\nSQL" and
    /// [{"role":"Dev","years":3}] becomes "role: Dev\nyears: 3". Null yields "", and a property
    /// with a blank value is written as its name alone.
    /// </summary>
    private static string FormatJsonSectionValue(JsonElement el)
    {
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? "",
            JsonValueKind.Array  => string.Join("\n",
                el.EnumerateArray()
                  .Select(FormatJsonSectionValue)
                  .Where(s => !string.IsNullOrWhiteSpace(s))),
            JsonValueKind.Object => string.Join("\n",
                el.EnumerateObject().Select(p =>
                {
                    var val = FormatJsonSectionValue(p.Value);
                    return string.IsNullOrWhiteSpace(val) ? p.Name : $"{p.Name}: {val}";
                })),
            JsonValueKind.Number => el.ToString(),
            JsonValueKind.True or JsonValueKind.False => el.ToString(),
            _ => ""
        };
    }

    private static readonly string[] SectionOrder =
        ["SUMMARY", "SKILLS", "WORK", "PROJECTS", "EDUCATION", "CERTIFICATIONS"];
}
