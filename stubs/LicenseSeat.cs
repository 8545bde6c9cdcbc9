// Stand-in for the LicenseSeat licence SDK. It stands for a licence server that always refuses:
// no key is accepted, and there is no cached or offline licence to fall back on.
using System;

namespace LicenseSeat
{
    public enum OfflineFallbackMode
    {
        Never,
        Always,
    }

    public sealed class LicenseSeatClientOptions
    {
        public string ApiKey { get; init; } = string.Empty;
        public string ProductSlug { get; init; } = string.Empty;
        public OfflineFallbackMode OfflineFallbackMode { get; init; }
        public int MaxOfflineDays { get; init; }
        public bool AutoInitialize { get; init; }
    }

    public sealed class License
    {
        public string? DeviceId { get; init; }
        public DateTime? ExpiresAt { get; init; }
    }

    public sealed class LicenseSeatException : Exception
    {
        public LicenseSeatException(string message) : base(message) { }
    }

    public sealed class LicenseSeatClient
    {
        public LicenseSeatClient(LicenseSeatClientOptions options)
        {
            Options = options;
        }

        public LicenseSeatClientOptions Options { get; }

        /// <summary>The cached licence: there is none.</summary>
        public License? GetCurrentLicense() => null;

        /// <summary>Asks the server to activate the key on this device: it refuses every key.</summary>
        public License Activate(string licenseKey) =>
            throw new LicenseSeatException("the licence server refused the key");
    }
}
