/*
 * Defines the fixed "Be my…" role presets and finds one by id, ignoring case.
 */
namespace BellaLio.App.Helpers;

/// <summary>Common roles for "Be my…" — HR is first and links to Career Launch.</summary>
public static class BeMyRolePresets
{
    public sealed class Preset
    {
        public required string Id { get; init; }
        public required string Label { get; init; }
        public required string RoleText { get; init; }
        public bool LinksToCareerLaunch { get; init; }
    }

    /// <summary>
    /// Only the HR preset sets LinksToCareerLaunch; every other preset leaves it false by default.
    /// </summary>
    public static readonly IReadOnlyList<Preset> All = new[]
    {
        new Preset { Id = "hr", Label = "HR interviewer", RoleText = "HR interviewer", LinksToCareerLaunch = true },
        new Preset { Id = "professor", Label = "Professor", RoleText = "University professor" },
        new Preset { Id = "client", Label = "Client", RoleText = "Business client" },
        new Preset { Id = "doctor", Label = "Doctor", RoleText = "Doctor" },
        new Preset { Id = "warden", Label = "Hostel warden", RoleText = "Hostel warden" }
    };

    /// <summary>
    /// A null or unknown id returns null, since every Id is non-null and no comparison matches.
    /// </summary>
    public static Preset? Find(string? id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
}
