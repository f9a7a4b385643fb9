/*
 * Holds a fixed, ordered list of eight degree tracks. Each track is an immutable record of a short
 * id, a display title and a subtitle, and callers read the shared list directly.
 */
using System.Collections.Generic;

namespace BellaLio.App.Helpers;

/// <summary>Degree tracks for the university pitch.</summary>
public static class MyBookUniversityPitch
{
    /// <summary>
    /// The entries keep the order written here, the ids are distinct short keys, and "custom" comes
    /// last as the open-ended option.
    /// </summary>
    public static readonly IReadOnlyList<Track> Tracks =
    [
        new Track { Id = "btech", Title = "B.Tech / Engineering", Subtitle = "Semester-wise labs & viva prep" },
        new Track { Id = "bba", Title = "BBA / Management", Subtitle = "Case studies & presentations" },
        new Track { Id = "bcom", Title = "B.Com / Commerce", Subtitle = "Accounts, tax & business law" },
        new Track { Id = "mbbs", Title = "MBBS / Medical", Subtitle = "Clinical concepts & exam drills" },
        new Track { Id = "bsc", Title = "B.Sc / Science", Subtitle = "Lab-linked theory revision" },
        new Track { Id = "ba", Title = "B.A / Humanities", Subtitle = "Essays, seminars & electives" },
        new Track { Id = "law", Title = "LLB / Law", Subtitle = "Moot prep & case analysis" },
        new Track { Id = "custom", Title = "Custom degree track", Subtitle = "Tailored for your institution" }
    ];

    /// <summary>
    /// Because of required plus init, each Track must set all three strings when it is created, and
    /// they cannot change afterwards.
    /// </summary>
    public sealed class Track
    {
        public required string Id { get; init; }
        public required string Title { get; init; }
        public required string Subtitle { get; init; }
    }
}
