/*
 * Holds a fixed, ordered list of exam session presets and looks one up by id. Each preset pairs a
 * display name and description with a test type key and a length in minutes. Two presets share
 * "mcq" and two share "mixed", so the type key alone does not identify a preset.
 */
namespace BellaLio.App.Helpers;

/// <summary>Ready-made exam sessions.</summary>
public static class TestPresets
{
    public sealed class Preset
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public required string Description { get; init; }
        public required string TestTypeId { get; init; }
        /// <summary>
        /// Not required, so a preset that leaves it out gets 0 minutes.
        /// </summary>
        public int DurationMinutes { get; init; }
    }

    public static readonly IReadOnlyList<Preset> All =
    [
        new Preset
        {
            Id = "practice",
            Name = "Practice",
            Description = "Mixed · 30 min",
            TestTypeId = "mixed",
            DurationMinutes = 30,
        },
        new Preset
        {
            Id = "timed",
            Name = "Timed exam",
            Description = "MCQ focus · 45 min",
            TestTypeId = "mcq",
            DurationMinutes = 45,
        },
        new Preset
        {
            Id = "gate",
            Name = "GATE-style MCQ",
            Description = "Competitive MCQ · 60 min",
            TestTypeId = "mcq",
            DurationMinutes = 60,
        },
        new Preset
        {
            Id = "case_study",
            Name = "Case study",
            Description = "Read a case · 40 min",
            TestTypeId = "case",
            DurationMinutes = 40,
        },
        new Preset
        {
            Id = "mixed_paper",
            Name = "Mixed paper",
            Description = "MCQ + short + long · 50 min",
            TestTypeId = "mixed",
            DurationMinutes = 50,
        },
    ];

    /// <summary>
    /// Scans the presets in list order and ignores case, so "Timed" and "TIMED" both return the
    /// "timed" preset. An unknown or null id returns null.
    /// </summary>
    public static Preset? Find(string id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
}
