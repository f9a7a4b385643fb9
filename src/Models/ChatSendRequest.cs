namespace BellaLio.App.Models;

/// <summary>What ChatInputBar hands to its SendRequested handlers.</summary>
public sealed class ChatSendRequest
{
    public string Text { get; init; } = "";
    public string? ImagePath { get; init; }
    public string? FilePath { get; init; }
}
