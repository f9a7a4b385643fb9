/*
 * Supplies the fixed choices for Career Launch: interview types with their descriptions, PDF
 * template names and how they map to ResumePdfTemplate, and a complete sample resume. Unrecognized
 * type or template names fall back to the mixed description and the Classic template.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class CareerLaunchPresets
{
    /// <summary>
    /// The display strings listed here are the values that InterviewTypeDescription and
    /// ParseTemplate compare against.
    /// </summary>
    public static readonly string[] InterviewTypes =
        ["HR", "Technical", "Mixed"];

    public static readonly string[] PdfTemplates =
        ["Classic", "Modern", "Minimal"];

    /// <summary>
    /// The match is exact and case-sensitive, so "Mixed", "hr" or any unknown text gets the blended
    /// description.
    /// </summary>
    public static string InterviewTypeDescription(string type) => type switch
    {
        "HR" => "Behavioral and culture-fit questions",
        "Technical" => "Role-specific skills and problem solving",
        _ => "Blend of HR and technical questions",
    };

    /// <summary>
    /// Input is trimmed and lowercased first, so " Modern " maps to Modern. Null, blank or unknown
    /// names map to Classic.
    /// </summary>
    public static ResumePdfTemplate ParseTemplate(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "modern" => ResumePdfTemplate.Modern,
        "minimal" => ResumePdfTemplate.Minimal,
        _ => ResumePdfTemplate.Classic,
    };

    /// <summary>
    /// Every field is filled, so the sample passes ValidateOptionalFields, with an '@' in the
    /// email, 11 phone digits and an experience of 3. It also satisfies IsReadyForPdf.
    /// </summary>
    public static CareerLaunchData SampleResume() => new()
    {
        FullName = "Alex Rivera",
        Email = "alex.rivera@email.com",
        Phone = "+1 (555) 010-2040",
        TargetRole = "Software Engineer",
        Experience = "3",
        Education = "B.S. Computer Science — State University (2022)",
        Skills = "C#, Python, SQL, REST APIs, Git, Problem solving, Communication",
        WorkExperience =
            "Software Engineer — Twin Labs (2023–Present)\n" +
            "- Built WinUI features and API integrations for learning tools.\n" +
            "- Shipped weekly releases with automated regression checks.\n" +
            "Intern — CloudStart (2022)\n" +
            "- Shipped internal dashboards used by 200+ staff.",
        Projects =
            "Campus Connect — mentor matching app\n" +
            "- Designed mobile UX and REST API for mentor–student matching.\n" +
            "Resume Studio — ATS PDF export\n" +
            "- Prototyped Classic/Modern/Minimal resume PDF layouts.",
        Certifications = "AWS Cloud Practitioner\nGoogle UX Design Certificate",
        Suggestions =
            "Software engineer with 3 years shipping end-to-end learning-product features. " +
            "Strong in C#, APIs, and clear written communication. Open to hybrid roles.",
    };
}
