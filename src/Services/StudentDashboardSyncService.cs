using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Sends the signed-in learner's dashboard summary to the account API (a "Student Dashboard" tool
/// request with action "student_dashboard_sync") so parents and teachers can see it on the web.
/// An unchanged summary is not sent again; failures are swallowed and retried on the next call.
/// </summary>
public sealed class StudentDashboardSyncService
{
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "dashboard_sync.json");

    private readonly ApiService _api;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public StudentDashboardSyncService(ApiService api)
    {
        _api = api;
    }

    /// <summary>Builds the snapshot from the local stores and uploads it when it changed.</summary>
    public async Task SyncFromLocalStoresAsync(CancellationToken ct = default)
    {
        // Guests have no dashboard to sync, so the snapshot is not even built for them.
        if (AppServices.Auth.CurrentUser is null)
            return;
        try
        {
            var snapshot = new StudentDashboardRepository().LoadSnapshot();
            await UploadIfNeededAsync(snapshot, false, ct);
        }
        catch
        {
            // Sync is background work; a failure must never reach the page that started it.
        }
    }

    /// <summary>
    /// Uploads when the summary differs from the last one this account uploaded, or always when
    /// <paramref name="force"/> is set. Guests have no dashboard to sync; a call made while an
    /// upload is running is dropped.
    /// </summary>
    public async Task UploadIfNeededAsync(StudentDashboardSnapshot snapshot, bool force = false, CancellationToken ct = default)
    {
        var uid = AppServices.Auth.CurrentUser?.Uid;
        if (string.IsNullOrEmpty(uid))
            return;
        if (!await _gate.WaitAsync(0, ct))
            return;
        try
        {
            var summary = new StudentDashboardRepository().BuildSummaryTextForAi(snapshot);
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(summary)));
            var state = LoadState();
            if (!force && state.TryGetValue(uid, out var last) && last == hash)
                return;

            var stats = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["total_exams"] = snapshot.TotalExamsTaken,
                ["average_exam_percent"] = snapshot.AverageExamPercent,
                ["courses"] = snapshot.Courses.Count + snapshot.LanguageCourses.Count + snapshot.BoardSyllabus.Count,
                ["certificates"] = snapshot.Certificates.Count,
                ["logic_booster_streak"] = snapshot.LogicBoosterStreak,
                ["strongest_subjects"] = snapshot.StrongestSubjects,
                ["needs_attention_subjects"] = snapshot.NeedsAttentionSubjects,
            });
            var response = await _api.PostAsync(new ApiRequest
            {
                Keyword = "",
                Tool = "Student Dashboard",
                Params = new Dictionary<string, string>
                {
                    ["action"] = "student_dashboard_sync",
                    ["summary"] = summary,
                    ["stats"] = stats,
                }
            }, ct);

            // Only an accepted upload is remembered, so a failed one is sent again next time.
            if (string.IsNullOrWhiteSpace(response.Error))
            {
                state[uid] = hash;
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
                File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
            }
        }
        catch
        {
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Last uploaded summary hash per account uid.</summary>
    private static Dictionary<string, string> LoadState()
    {
        try
        {
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StatePath)) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }
}
