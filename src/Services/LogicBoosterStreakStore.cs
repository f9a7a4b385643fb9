using System.Text.Json;

namespace BellaLio.App.Services;

/// <summary>
/// Logic Booster progress: puzzles solved and the run of consecutive local days with at least one
/// solve. Kept on disk as one small JSON object.
/// </summary>
public static class LogicBoosterStreakStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "logic_booster_streak.json");

    private sealed class State
    {
        public int Streak { get; set; }
        public int TotalSolved { get; set; }
        /// <summary>Local date of the last solve, "yyyy-MM-dd"; empty before the first.</summary>
        public string LastSolvedDay { get; set; } = "";
    }

    /// <summary>
    /// The stored streak while the last solve was today or yesterday; 0 once a whole day has passed
    /// without one.
    /// </summary>
    public static int CurrentStreak
    {
        get
        {
            var s = Load();
            var today = DateTime.Now.Date;
            return s.LastSolvedDay == Day(today) || s.LastSolvedDay == Day(today.AddDays(-1)) ? s.Streak : 0;
        }
    }

    public static int TotalSolved => Load().TotalSolved;

    /// <summary>
    /// Counts a solve (a wrong attempt changes nothing): the first solve of a day adds one to the
    /// streak when the last solve was yesterday, and starts it over at one after a gap.
    /// </summary>
    public static void RecordAttempt(bool solved)
    {
        if (!solved)
            return;
        var s = Load();
        s.TotalSolved++;
        var today = DateTime.Now.Date;
        if (s.LastSolvedDay != Day(today))
        {
            s.Streak = s.LastSolvedDay == Day(today.AddDays(-1)) ? s.Streak + 1 : 1;
            s.LastSolvedDay = Day(today);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(s));
    }

    private static string Day(DateTime date) =>
        date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    private static State Load()
    {
        if (!File.Exists(StorePath))
            return new State();
        try
        {
            return JsonSerializer.Deserialize<State>(File.ReadAllText(StorePath)) ?? new State();
        }
        catch
        {
            return new State();
        }
    }
}
