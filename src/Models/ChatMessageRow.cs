namespace BellaLio.App.Models;

/// <summary>List item for a chat thread: the message plus its position in ChatService.Messages.</summary>
public sealed class ChatMessageRow
{
    /// <summary>Index into the service's message list (rows may skip hidden messages).</summary>
    public int Index { get; init; }
    public ChatMessage Message { get; init; } = new();
    public bool IsUser => string.Equals(Message.Role, "user", StringComparison.OrdinalIgnoreCase);
    /// <summary>Recall Guru accuracy display for score replies.</summary>
    public bool UseRecallGuruAccuracy { get; init; }
    public int RecallGuruAccuracy { get; init; }
    public bool RecallGuruShowStartNew { get; init; }
}
