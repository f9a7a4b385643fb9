/*
 * Pulls four percentage scores and an overall-impression paragraph out of interview feedback
 * markdown, keeping the raw text beside them. Parse scans table rows with one compiled regex, then
 * takes the text under the "## Overall impression" heading up to the next "##" heading. Any score
 * or section not found stays null.
 */
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

public sealed record InterviewFeedbackData(
    string RawMarkdown,
    int? ClarityPercent,
    int? ConfidencePercent,
    int? TechnicalPercent,
    int? CommunicationPercent,
    string? OverallImpression);

public static class InterviewFeedbackParser
{
    private static readonly Regex ScoreRow = new(
        @"\|\s*(Clarity|Confidence|Technical depth|Communication)\s*\|\s*(\d+)\s*%?\s*\|",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static InterviewFeedbackData Parse(string markdown)
    {
        int? clarity = null;
        int? confidence = null;
        int? technical = null;
        int? communication = null;

        // When a label appears in more than one row, the last row wins. For example, "| Clarity |
        // 85% |" sets clarity to 85, and the percent sign is optional.
        foreach (Match m in ScoreRow.Matches(markdown))
        {
            var label = m.Groups[1].Value.ToLowerInvariant();
            // The pattern only captures digits, so TryParse fails only when the number is too
            // large for an int.
            if (!int.TryParse(m.Groups[2].Value, out var val))
                continue;

            if (label.Contains("clarity"))
                clarity = val;
            else if (label.Contains("confidence"))
                confidence = val;
            else if (label.Contains("technical"))
                technical = val;
            else if (label.Contains("communication"))
                communication = val;
        }

        string? overall = null;
        var overallIndex = markdown.IndexOf("## Overall impression", StringComparison.OrdinalIgnoreCase);
        if (overallIndex >= 0)
        {
            var rest = markdown[(overallIndex + "## Overall impression".Length)..];
            // If no later heading follows, the whole remainder is used. Otherwise the section
            // stops before the next "##" line.
            var next = rest.IndexOf("\n##", StringComparison.Ordinal);
            overall = (next > 0 ? rest[..next] : rest).Trim();
        }

        return new InterviewFeedbackData(markdown, clarity, confidence, technical, communication, overall);
    }
}
