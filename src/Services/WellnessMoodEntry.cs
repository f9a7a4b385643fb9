using System.Text.Json;
using System.Text.Json.Serialization;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>One mood log — mood score plus optional exercise association.</summary>
public sealed class WellnessMoodEntry
{
    public string Id { get; set; } = "";
    public string? ChatId { get; set; }
    public int Mood { get; set; }
    public string? ExerciseId { get; set; }
    public long RecordedAtMillis { get; set; }
}
