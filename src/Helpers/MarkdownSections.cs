using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>Splits a markdown reply into titled sections at its headings.</summary>
public static class MarkdownSections
{
    /// <summary>A "#".."######" heading, or a line that is only bold text ("**Key findings**").</summary>
    private static readonly Regex HeadingLine = new(
        @"^\s*(?:#{1,6}\s+(?<t>.+?)\s*#*\s*|\*\*(?<t>[^*]+?)\*\*:?\s*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Text before the first heading is titled <paramref name="leadTitle"/>; a reply with no headings
    /// is one section titled <paramref name="wholeTitle"/>. Sections with an empty body are dropped.
    /// </summary>
    public static List<(string Title, string Body)> Split(string? markdown, string leadTitle, string wholeTitle)
    {
        var sections = new List<(string Title, string Body)>();
        string? title = null;
        var body = new List<string>();
        var sawHeading = false;

        void Flush()
        {
            var text = string.Join("\n", body).Trim();
            if (text.Length > 0)
                sections.Add((title ?? (sawHeading ? leadTitle : wholeTitle), text));
            body.Clear();
        }

        foreach (var line in (markdown ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var m = HeadingLine.Match(line);
            if (m.Success)
            {
                // Text above the first heading is flushed as the lead section once a heading shows.
                sawHeading = true;
                Flush();
                title = m.Groups["t"].Value.Trim();
                continue;
            }
            body.Add(line);
        }
        Flush();
        return sections;
    }
}
