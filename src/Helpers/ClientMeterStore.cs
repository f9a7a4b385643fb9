/*
 * Chooses the id used for client-side usage metering and adds it to a copy of an outgoing API
 * request, along with the token tracker's cycle total, the rewarded-ad count and the device id.
 * Signed-in users are metered by their auth uid. Otherwise a guest id is read from, or created in,
 * a file under local application data and cached in a static field for the rest of the process.
 */
using System.IO;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class ClientMeterStore
{
    private static string? _cachedGuestId;

    public static string CurrentMeterUserId(FirebaseAuthService auth)
    {
        var uid = auth.CurrentUser?.Uid?.Trim();
        if (!string.IsNullOrEmpty(uid))
            return uid;
        return GuestMeterId();
    }

    public static ApiRequest AttachMeterParams(ApiRequest request, FirebaseAuthService auth)
    {
        var uid = CurrentMeterUserId(auth);
        // The params are copied, so the caller's dictionary is left untouched, and the four meter
        // keys overwrite any entries with the same names.
        var p = request.Params != null
            ? new Dictionary<string, string>(request.Params)
            : new Dictionary<string, string>();
        p["client_meter_user_id"] = uid;
        p["client_meter_cycle_start_total"] = TokenUsageTracker.CycleStartTotal.ToString();
        p["client_meter_ads_watched"] = TokenUsageTracker.RewardedAdsWatchedInCurrentGate.ToString();
        p["device_id"] = auth.DeviceId();
        return new ApiRequest
        {
            Keyword = request.Keyword,
            Tool = request.Tool,
            Params = p,
        };
    }

    private static string GuestMeterId()
    {
        if (!string.IsNullOrEmpty(_cachedGuestId))
            return _cachedGuestId!;

        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BellaLio",
            "guest_meter_id.txt");
        try
        {
            if (File.Exists(folder))
            {
                var existing = File.ReadAllText(folder).Trim();
                // A stored id is reused only if it has the guest_ prefix and at least 14
                // characters; anything else is replaced by a new id.
                if (existing.StartsWith("guest_", StringComparison.Ordinal) && existing.Length >= 14)
                {
                    _cachedGuestId = existing;
                    return existing;
                }
            }

            var created = $"guest_{Guid.NewGuid():N}";
            Directory.CreateDirectory(Path.GetDirectoryName(folder)!);
            File.WriteAllText(folder, created);
            _cachedGuestId = created;
            return created;
        }
        catch
        {
            // On any file error, the new id is held only in memory for this process and is not
            // written to disk.
            _cachedGuestId = $"guest_{Guid.NewGuid():N}";
            return _cachedGuestId;
        }
    }
}
