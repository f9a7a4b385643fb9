namespace BellaLio.App.Models;

/// <summary>
/// Entry of the chat list (sessions.json). Tool sessions keep their launch context so that a
/// reopened chat sends the same parameters again.
/// </summary>
public sealed class ChatSession
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Unix milliseconds of the last change.</summary>
    public long LastMessageTime { get; set; }
    /// <summary>Tool route id (e.g. "debate_master"); null for plain chats.</summary>
    public string? ToolId { get; set; }
    public string? DebateTopic { get; set; }
    public string? DebateSide { get; set; }
    public string? DebateModel { get; set; }
    public string? ToolSessionTopic { get; set; }
    public string? ToolSessionModel { get; set; }
    public string? ToolSelectedSteps { get; set; }
    /// <summary>Rolling summary of earlier turns sent with later requests.</summary>
    public string? ConversationSummary { get; set; }
    /// <summary>Assistant turns already covered by <see cref="ConversationSummary"/>.</summary>
    public int SummaryCoveredAssistantCount { get; set; }
}
