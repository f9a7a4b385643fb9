/*
 * Immutable payload with an interview's role and type and its Markdown feedback, all required.
 */
namespace BellaLio.App.Models;

public sealed class InterviewFeedbackPayload
{
    public required string Role { get; init; }
    public required string InterviewType { get; init; }
    public required string FeedbackMarkdown { get; init; }
}
