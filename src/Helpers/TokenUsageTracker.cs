/*
 * Keeps a per-user token meter in static fields and persists it as JSON under the local
 * application data folder. Initialize must run first; until then RecordResponse and
 * ApplyServerMeterSnapshot do nothing, and without an auth service loading and saving are skipped.
 * Usage accumulates in totalTokensUsed, and the current cycle is measured from cycleStartTotal,
 * which the recording, snapshot and loading paths keep no greater than the total. Server snapshots
 * can raise the total, move the cycle start and raise the ad count, and the state is then written
 * back.
 */
using System.Text.Json;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class TokenUsageTracker
{
    public const int TokenAllowanceChunk = 15000;
    public const int GuestTokenAllowanceChunk = 3500;
    public const int AdsRequiredPerChunk = 2;

    private const bool DeferGateUntilMeterApi = false;

    /// <summary>Cap on the tokens charged per solve.</summary>
    private const int ClientMaxChargePerSolve = 3000;

    /// <summary>
    /// Supplies the meter user id used for the file name; while it is null, loading and saving are
    /// skipped.
    /// </summary>
    private static FirebaseAuthService? authService;
    private static bool initialized;
    /// <summary>
    /// Running token total across all cycles; consumption in the current cycle is this minus
    /// cycleStartTotal.
    /// </summary>
    private static int totalTokensUsed;
    private static int cycleStartTotal;
    private static int rewardedAdsWatchedInCurrentGate;

    private static readonly JsonSerializerOptions meterJsonOptions = new()
    {
        WriteIndented = false
    };

    public static void Initialize(FirebaseAuthService auth)
    {
        authService = auth;
        LoadFromStorage();
        initialized = true;
    }

    public static void ReloadForAuthUserChanged()
    {
        if (!initialized || authService == null)
        {
            return;
        }

        LoadFromStorage();
    }

    public static void RefreshFromPersistentStorage() => LoadFromStorage();

    public static int CycleStartTotal => cycleStartTotal;

    public static int RewardedAdsWatchedInCurrentGate => rewardedAdsWatchedInCurrentGate;

    public static int ConsumedInCurrentCycle()
    {
        var used = totalTokensUsed;
        // Example: a total of 12000 with a cycle start of 9000 gives 3000; a start above the total
        // counts as the total, giving 0.
        return Math.Max(0, used - EffectiveCycleStartTotal());
    }

    /// <summary>
    /// Both checks return false unconditionally, so nothing here blocks usage or demands sign-in.
    /// </summary>
    public static bool RequiresSignInForMeter() => false;

    public static bool IsUsageBlocked() => false;

    public static void RecordResponse(ApiResponse response)
    {
        if (!initialized)
        {
            return;
        }

        var promptTokens = response.Usage?.PromptTokens ?? response.PromptTokens ?? 0;
        var completionTokens = response.Usage?.CompletionTokens ?? response.CompletionTokens ?? 0;
        var total = response.Usage?.TotalTokens ?? response.TotalTokens ?? 0;

        if (promptTokens == 0 && completionTokens == 0 && total == 0)
        {
            return;
        }

        // A reported total takes precedence; prompt plus completion is used only when no total is
        // given.
        var rawBillable = total > 0 ? total : promptTokens + completionTokens;
        if (rawBillable <= 0)
        {
            return;
        }

        // Each response charges at most 3000 tokens, so a reported 5000 adds only 3000 to the
        // total.
        var charged = Math.Min(rawBillable, ClientMaxChargePerSolve);
        var promptRatio = rawBillable > 0 ? promptTokens / (double)rawBillable : 0.5;
        var chargedPrompt = Math.Clamp((int)(charged * promptRatio), 0, charged);
        var chargedCompletion = Math.Max(0, charged - chargedPrompt);

        totalTokensUsed += charged;
        ClampCycleStart();
        PersistToStorage();
    }

    public static void ApplyServerMeterSnapshot(MeterSnapshot snapshot)
    {
        if (!initialized)
        {
            return;
        }

        var expectedUserId = ClientMeterStore.CurrentMeterUserId(authService);
        // A snapshot carrying another user's id is ignored; one without an id is applied to the
        // current user.
        if (!string.IsNullOrWhiteSpace(snapshot.MeterUserId)
            && !string.Equals(snapshot.MeterUserId, expectedUserId, StringComparison.Ordinal))
        {
            return;
        }

        // The server total can only raise the local total, never lower it.
        if (snapshot.TotalTokens is { } total && total > totalTokensUsed)
        {
            totalTokensUsed = total;
            PersistToStorage();
        }

        if (snapshot.CycleStartTotal is { } cycleStart)
        {
            cycleStartTotal = Math.Clamp(cycleStart, 0, totalTokensUsed);
        }

        if (snapshot.ConsumedInCycle is { } consumed)
        {
            // ConsumedInCycle is applied after CycleStartTotal, so it wins when both are present.
            // Example: a total of 10000 with 4000 consumed gives a start of 6000, and consumption
            // above the total clamps the start to 0.
            cycleStartTotal = Math.Clamp(totalTokensUsed - consumed, 0, totalTokensUsed);
        }

        if (snapshot.AdsWatched is { } ads)
        {
            // The ad count is capped at AdsRequiredPerChunk and never decreases through a
            // snapshot.
            rewardedAdsWatchedInCurrentGate = Math.Max(rewardedAdsWatchedInCurrentGate, Math.Clamp(ads, 0, AdsRequiredPerChunk));
        }

        ClampCycleStart();
        PersistToStorage();
    }

    private static int EffectiveCycleStartTotal() => Math.Clamp(cycleStartTotal, 0, totalTokensUsed);

    private static void ClampCycleStart()
    {
        if (cycleStartTotal > totalTokensUsed)
        {
            cycleStartTotal = totalTokensUsed;
        }
    }

    private static string MeterFilePath()
    {
        // Slashes are replaced so the user id forms a single file name inside the meter folder,
        // which is created on every call.
        var userId = ClientMeterStore.CurrentMeterUserId(authService).Replace('\\', '_').Replace('/', '_');
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BellaLio",
            "meter");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, $"{userId}.json");
    }

    private static void LoadFromStorage()
    {
        if (authService == null)
        {
            return;
        }

        try
        {
            var path = MeterFilePath();
            // No file means a fresh meter, so the counters reset to zero.
            if (!File.Exists(path))
            {
                totalTokensUsed = 0;
                cycleStartTotal = 0;
                rewardedAdsWatchedInCurrentGate = 0;
                return;
            }

            var data = JsonSerializer.Deserialize<TokenMeterData>(File.ReadAllText(path), meterJsonOptions);
            totalTokensUsed = data?.TotalTokensUsed ?? 0;
            cycleStartTotal = data?.CycleStartTotal ?? 0;
            rewardedAdsWatchedInCurrentGate = data?.RewardedAdsWatchedInCurrentGate ?? 0;
            ClampCycleStart();
        }
        catch
        {
            // Any read or parse failure also resets the counters to zero instead of throwing.
            totalTokensUsed = 0;
            cycleStartTotal = 0;
            rewardedAdsWatchedInCurrentGate = 0;
        }
    }

    private static void PersistToStorage()
    {
        if (authService == null)
        {
            return;
        }

        try
        {
            var data = new TokenMeterData
            {
                TotalTokensUsed = totalTokensUsed,
                CycleStartTotal = cycleStartTotal,
                RewardedAdsWatchedInCurrentGate = rewardedAdsWatchedInCurrentGate
            };
            // Write failures are swallowed, and the in-memory counters keep their values.
            File.WriteAllText(MeterFilePath(), JsonSerializer.Serialize(data, meterJsonOptions));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shape of the JSON file; its property names become the JSON keys.
    /// </summary>
    private sealed class TokenMeterData
    {
        public int TotalTokensUsed { get; set; }
        public int CycleStartTotal { get; set; }
        public int RewardedAdsWatchedInCurrentGate { get; set; }
    }
}
