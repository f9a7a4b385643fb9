/*
 * Holds the resume and profile fields of the Career Launch tool as plain strings and converts them
 * to other forms. ValidateOptionalFields checks the free-form contact and experience fields, and
 * IsReadyForPdf gates PDF output on a name, a target role and at least one content section.
 * SummaryForInterview renders the non-blank fields as labeled lines. ToDictionary and
 * FromDictionary map the fields to and from camelCase string keys, so a round trip keeps every
 * value.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>
/// Structured profile / resume data collected in the Career Launch tool.
/// </summary>
public sealed class CareerLaunchData
{
    /// <summary>
    /// Every field defaults to "" rather than null, and FromDictionary also turns missing or null
    /// values into "".
    /// </summary>
    public string FullName { get; init; } = "";
    public string Email { get; init; } = "";
    public string Phone { get; init; } = "";
    public string TargetRole { get; init; } = "";
    public string Experience { get; init; } = "";
    public string Education { get; init; } = "";
    public string Skills { get; init; } = "";
    public string WorkExperience { get; init; } = "";
    public string Projects { get; init; } = "";
    public string Certifications { get; init; } = "";
    public string Suggestions { get; init; } = "";

    /// <summary>Optional-field validation; returns an error message or null.</summary>
    public string? ValidateOptionalFields()
    {
        // Checks run in order and only the first failure is reported. Any non-blank email
        // containing '@' passes, and blank fields skip their checks.
        if (!string.IsNullOrWhiteSpace(Email) && !Email.Contains('@', StringComparison.Ordinal))
            return "Enter a valid email (name@domain.com).";
        // Only digits are counted, so spacing and punctuation don't matter. For example, "(12)
        // 345-678" has 8 digits and fails, while 11 digits with a leading "+" pass.
        var digits = new string((Phone ?? "").Where(char.IsDigit).ToArray());
        if (!string.IsNullOrWhiteSpace(Phone) && (digits.Length < 10 || digits.Length > 15))
            return "Phone should be 10–15 digits.";
        // A value that parses but is out of range, such as "60" or "-3", gets the range message. A
        // non-blank value that fails to parse, such as "three", falls through to the next check.
        if (int.TryParse(Experience, out var yrs) && (yrs < 0 || yrs > 50))
            return "Years of experience should be between 0 and 50.";
        if (!string.IsNullOrWhiteSpace(Experience) && !int.TryParse(Experience, out _))
            return "Years of experience should be a number from 0 to 50.";
        return null;
    }

    /// <summary>True when there is enough data to generate a PDF.</summary>
    public bool IsReadyForPdf() =>
        !string.IsNullOrWhiteSpace(FullName)
        && !string.IsNullOrWhiteSpace(TargetRole)
        && (!string.IsNullOrWhiteSpace(Education)
            || !string.IsNullOrWhiteSpace(WorkExperience)
            || !string.IsNullOrWhiteSpace(Skills)
            || !string.IsNullOrWhiteSpace(Projects)
            || !string.IsNullOrWhiteSpace(Certifications)
            || !string.IsNullOrWhiteSpace(Suggestions));

    /// <summary>Profile summary lines for interview context.</summary>
    public string SummaryForInterview()
    {
        // Labeled lines come out in a fixed order, with blank fields left out.
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(FullName))
            lines.Add("Name: " + FullName);
        if (!string.IsNullOrWhiteSpace(Email))
            lines.Add("Email: " + Email);
        if (!string.IsNullOrWhiteSpace(Phone))
            lines.Add("Phone: " + Phone);
        // The target role is always added, so the result is never empty and shows "Target role: "
        // even when it is blank.
        lines.Add("Target role: " + TargetRole);
        if (!string.IsNullOrWhiteSpace(Experience))
            lines.Add("Years of experience: " + Experience);
        if (!string.IsNullOrWhiteSpace(Suggestions))
            lines.Add("Professional summary: " + Suggestions);
        if (!string.IsNullOrWhiteSpace(Skills))
            lines.Add("Skills: " + Skills);
        if (!string.IsNullOrWhiteSpace(WorkExperience))
            lines.Add("Work experience: " + WorkExperience);
        if (!string.IsNullOrWhiteSpace(Projects))
            lines.Add("Projects: " + Projects);
        if (!string.IsNullOrWhiteSpace(Education))
            lines.Add("Education: " + Education);
        if (!string.IsNullOrWhiteSpace(Certifications))
            lines.Add("Certifications: " + Certifications);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The keys here must match the ones FromDictionary reads, or values are lost on a round trip.
    /// </summary>
    public Dictionary<string, string> ToDictionary() => new()
    {
        ["fullName"] = FullName,
        ["email"] = Email,
        ["phone"] = Phone,
        ["targetRole"] = TargetRole,
        ["experience"] = Experience,
        ["education"] = Education,
        ["skills"] = Skills,
        ["workExperience"] = WorkExperience,
        ["projects"] = Projects,
        ["certifications"] = Certifications,
        ["suggestions"] = Suggestions,
    };

    /// <summary>
    /// Missing keys yield null from GetValueOrDefault, and the ?? turns them into "", so a partial
    /// or empty dictionary still builds a full object.
    /// </summary>
    public static CareerLaunchData FromDictionary(Dictionary<string, string> d) => new()
    {
        FullName = d.GetValueOrDefault("fullName") ?? "",
        Email = d.GetValueOrDefault("email") ?? "",
        Phone = d.GetValueOrDefault("phone") ?? "",
        TargetRole = d.GetValueOrDefault("targetRole") ?? "",
        Experience = d.GetValueOrDefault("experience") ?? "",
        Education = d.GetValueOrDefault("education") ?? "",
        Skills = d.GetValueOrDefault("skills") ?? "",
        WorkExperience = d.GetValueOrDefault("workExperience") ?? "",
        Projects = d.GetValueOrDefault("projects") ?? "",
        Certifications = d.GetValueOrDefault("certifications") ?? "",
        Suggestions = d.GetValueOrDefault("suggestions") ?? "",
    };
}
