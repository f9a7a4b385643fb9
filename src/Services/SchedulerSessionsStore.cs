/*
 * Defines a saved weekly study plan made of day-and-time blocks. It reports the study hours of the
 * plan's busiest day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BellaLio.App.Services;

/// <summary>Saved planner with its weekly schedule blocks.</summary>
public sealed class SavedSchedulerPlan
{
    public string Id { get; set; } = "";
    public string Topic { get; set; } = "";
    public string WakeTime { get; set; } = "07:00";
    public string SleepTime { get; set; } = "23:00";
    public List<SchedulerBlock> Blocks { get; set; } = new();
    public long SavedAtMillis { get; set; }

    /// <summary>
    /// Sums the block hours for each day and returns the largest total, or 0 when there are no
    /// blocks. Example: Mon 09:00–10:30 and 13:00–15:00 total 3.5, Tue 08:00–09:00 totals 1, so the
    /// result is 3.5.
    /// </summary>
    public double TotalHoursPerDay =>
        Blocks.GroupBy(b => b.Day).Select(g => g.Sum(BlockHours)).DefaultIfEmpty(0).Max();

    /// <summary>
    /// A time that does not parse, or an end at or before the start, counts as one hour.
    /// </summary>
    private static double BlockHours(SchedulerBlock b)
    {
        if (!TimeSpan.TryParse(b.StartTime, out var start) || !TimeSpan.TryParse(b.EndTime, out var end))
        {
            return 1;
        }

        var span = end - start;
        return span.TotalHours > 0 ? span.TotalHours : 1;
    }
}

public sealed class SchedulerBlock
{
    public string Day { get; set; } = "Mon";
    public string StartTime { get; set; } = "09:00";
    public string EndTime { get; set; } = "10:00";
    public string Label { get; set; } = "";
}
