namespace BellaLio.App.Models;

public sealed class TestSession
{
    public string Id { get; set; } = "";
    public string Topic { get; set; } = "";
    /// <summary>
    /// New sessions start at 20 minutes and 10 marks, with the "mixed" test type.
    /// </summary>
    public int DurationMinutes { get; set; } = 20;
    public int TotalMarks { get; set; } = 10;
    public string TestTypeId { get; set; } = "mixed";
    public string? OutputLanguage { get; set; }
    public int? MaxQuestions { get; set; }
    /// <summary>When set, the session belongs to Study Master (Test Time); quit returns to the syllabus lesson.</summary>
    public int? StudySessionId { get; set; }
    public int? StudyPointIndex { get; set; }
    /// <summary>Full paper JSON from API for local save (serialization in Helpers).</summary>
    public string? PaperJson { get; set; }
    /// <summary>
    /// Paper and Result stay null until a paper is loaded or scored.
    /// </summary>
    public TestPaperResponse? Paper { get; set; }
    public TestResultResponse? Result { get; set; }
}
