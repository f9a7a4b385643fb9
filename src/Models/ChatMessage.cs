namespace BellaLio.App.Models;

/// <summary>
/// One chat turn. ChatService stores each chat's list as JSON with the default serializer
/// options, so property names are the stored keys.
/// </summary>
public sealed class ChatMessage
{
    public string Id { get; set; } = "";
    /// <summary>"user" or "assistant".</summary>
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>Unix milliseconds; zero means no time was recorded.</summary>
    public long Timestamp { get; set; }
    /// <summary>Reference images that came with an assistant reply.</summary>
    public List<string> ImageUrls { get; set; } = new();
    /// <summary>Image the user attached, as a local file path.</summary>
    public string? LocalImagePath { get; set; }
    /// <summary>Document the user attached, as a local file path.</summary>
    public string? LocalFilePath { get; set; }
    /// <summary>SSML the avatar speaks in talk mode; null when the reply came without one.</summary>
    public string? TalkSpokenSsml { get; set; }
    /// <summary>Plain text of what is spoken in talk mode.</summary>
    public string? TalkSpokenDisplayText { get; set; }
    /// <summary>Debate meter score (0–100) of a user turn in Debate Master; null elsewhere.</summary>
    public int? DebateScore { get; set; }
    public string? DebateScoreLabel { get; set; }
}
