/*
 * Describes a tool session launched into Unity and builds its opening payload.
 */
using BellaLio.App.Helpers;

namespace BellaLio.App.Models;

/// <summary>Tool session opened from a dashboard card (BellaLio.App).</summary>
public sealed class ToolUnityNav
{
    public required string ToolRouteId { get; init; }
    public required string UnityMode { get; init; }
    public required string Model { get; init; }
    public string Topic { get; init; } = "";

    public string BuildInitialPayload()
    {
        // An unmapped route id is used as is: route "x" with Model "m" gives "x\nModel: m".
        var api = AppConstants.ToolApiNames.TryGetValue(ToolRouteId, out var n) ? n : ToolRouteId;
        return api + "\nModel: " + Model;
    }
}
