namespace BellaLio.App.Helpers;

/// <summary>Quick-start exercises offered on the Mental Wellness setup step.</summary>
public static class WellnessExercisePresets
{
    /// <summary>A null Prompt means the session opens on the learner's own words.</summary>
    public sealed record Preset(string Id, string Title, string Description, string? Prompt);

    /// <summary>"chat" is the default selection and carries no prompt.</summary>
    public static readonly IReadOnlyList<Preset> All =
    [
        new("chat", "Just talk", "Share what is on your mind, at your own pace.", null),
        new("breathing", "Box breathing", "A two-minute 4-4-4-4 breathing round to settle down.",
            "Guide me through a short box breathing exercise (breathe in 4, hold 4, out 4, hold 4)."),
        new("grounding", "5-4-3-2-1 grounding", "Notice five things you see, four you feel, and so on.",
            "Walk me through the 5-4-3-2-1 grounding exercise, one step at a time."),
        new("reframe", "Reframe a thought", "Look at a worrying thought from a kinder angle.",
            "Help me reframe a negative thought that keeps coming back."),
        new("gratitude", "Three good things", "Name three small things that went right today.",
            "Help me reflect on three good things from today."),
    ];

    /// <summary>Case-insensitive; an unknown or null id gives null.</summary>
    public static Preset? Find(string? id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
}
