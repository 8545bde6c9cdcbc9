/*
 * License check outcomes; member 0, Valid, is what an unset value reads as.
 */
namespace ATAS.Indicators;

internal enum LicenseStatus
{
    Valid,
    Offline,
    Expired,
    InvalidKey,
    MachineMismatch,
    OfflineExpired,
    Unknown,
}
