using System;
using LicenseSeat;

namespace ATAS.Indicators;

internal class LicenseResult
{
    public LicenseStatus Status { get; init; }
    public string Message { get; init; } = "";
    public DateTime ExpiryDate { get; init; }
    public int DaysLeft { get; init; }
    /// <summary>
    /// Offline counts as valid, so a cached licence within the grace period still passes.
    /// </summary>
    public bool IsValid => Status == LicenseStatus.Valid || Status == LicenseStatus.Offline;
}

/// <summary>
/// Machine identification only (not a license check). Uses the LicenseSeat device id,
/// falling back to the machine name.
/// </summary>
internal static class MachineFingerprint
{
    /// <summary>
    /// Any failure or missing device id falls back to the machine name, so this never returns null
    /// from the shown paths.
    /// </summary>
    public static string Get()
    {
        try { return LicenseManager.CurrentDeviceId() ?? Environment.MachineName; }
        catch { return Environment.MachineName; }
    }
}

/// <summary>
/// LicenseSeat-backed license client.
/// </summary>
internal static class LicenseManager
{
    private const string API_KEY = "YOUR_LICENSESEAT_API_KEY";
    private const string PRODUCT_SLUG = "YOUR_PRODUCT_SLUG";

    // Offline grace period in days, passed to the SDK as MaxOfflineDays.
    private const int OFFLINE_GRACE_DAYS = 30;

    private static LicenseSeat.LicenseSeatClient? _client;
    private static string? _activatedKey;

    private static readonly object _gate = new();

    /// <summary>
    /// Created lazily on first use and reused afterwards; the lock object is not taken here.
    /// </summary>
    private static LicenseSeat.LicenseSeatClient Client()
    {
        if (_client != null) return _client;

        _client = new LicenseSeat.LicenseSeatClient(new LicenseSeat.LicenseSeatClientOptions
        {
            ApiKey = API_KEY,
            ProductSlug = PRODUCT_SLUG,
            OfflineFallbackMode = LicenseSeat.OfflineFallbackMode.Always,
            MaxOfflineDays = OFFLINE_GRACE_DAYS,
            AutoInitialize = true
        });

        return _client;
    }

    internal static string? CurrentDeviceId()
    {
        // Returns null when there is no current licence or the client throws, leaving the fallback
        // to the caller.
        try { return Client().GetCurrentLicense()?.DeviceId; }
        catch { return null; }
    }

    /// <summary>
    /// Activates the key with the licence server. An empty key fails without asking the server;
    /// any refusal or error becomes a failed result.
    /// </summary>
    internal static LicenseResult Validate(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return Fail(LicenseStatus.InvalidKey, "License key is empty.");

        lock (_gate)
        {
            try
            {
                var license = Client().Activate(key.Trim());
                _activatedKey = key.Trim();
                var expiry = license.ExpiresAt ?? DateTime.MaxValue;
                if (expiry <= DateTime.UtcNow)
                    return Fail(LicenseStatus.Expired, $"License expired on {expiry:yyyy-MM-dd}.");
                var daysLeft = license.ExpiresAt == null ? int.MaxValue : (int)(expiry - DateTime.UtcNow).TotalDays;
                Log($"activated, expires {expiry:yyyy-MM-dd}");
                return new LicenseResult { Status = LicenseStatus.Valid, Message = "✅ License active", ExpiryDate = expiry, DaysLeft = daysLeft };
            }
            catch (Exception ex)
            {
                Log("activation failed: " + ex.Message);
                return Fail(LicenseStatus.InvalidKey, "License activation failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Failed LicenseResult. No cache fallback, so an activation failure is never
    /// masked by an earlier cached seat.
    /// </summary>
    private static LicenseResult Fail(LicenseStatus s, string msg)
    {
        return new LicenseResult { Status = s, Message = "❌ " + msg };
    }

    private static void Log(string msg)
    {
    }
}
