namespace BellaLio.App.Models;

/// <summary>
/// Scored feedback for one StagePro round: three rubric ratings (0 when nothing was said, else
/// 1–5), an overall note, a tip, and short strength and improvement lists.
/// </summary>
public sealed class StageProFeedbackSummary
{
    public string Overall { get; init; } = "";
    public string Tip { get; init; } = "";
    public IReadOnlyList<string> Strengths { get; init; } = [];
    public IReadOnlyList<string> Improvements { get; init; } = [];
    public int ClarityStars { get; init; }
    public int ConfidenceStars { get; init; }
    public int ContentStars { get; init; }
}
