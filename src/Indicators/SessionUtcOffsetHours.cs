/*
 * Whole-hour UTC offsets from -12 to +14, where each member's number equals its offset in hours.
 * Each member carries a Display name, which is the label that DataAnnotations-aware UI shows.
 */
using System.ComponentModel.DataAnnotations;

namespace ATAS.Indicators;

/// <summary>
/// Casting to int yields the hours directly; for example, (int)UtcMinus5 is -5 and (int)UtcPlus8 is
/// 8. The default value 0 is UtcPlus0, and half-hour offsets have no member because every value is
/// a whole number.
/// </summary>
public enum SessionUtcOffsetHours
{
    [Display(Name = "UTC-12")]
    UtcMinus12 = -12,

    [Display(Name = "UTC-11")]
    UtcMinus11 = -11,

    [Display(Name = "UTC-10")]
    UtcMinus10 = -10,

    [Display(Name = "UTC-9")]
    UtcMinus9 = -9,

    [Display(Name = "UTC-8")]
    UtcMinus8 = -8,

    [Display(Name = "UTC-7")]
    UtcMinus7 = -7,

    [Display(Name = "UTC-6")]
    UtcMinus6 = -6,

    [Display(Name = "UTC-5")]
    UtcMinus5 = -5,

    [Display(Name = "UTC-4")]
    UtcMinus4 = -4,

    [Display(Name = "UTC-3")]
    UtcMinus3 = -3,

    [Display(Name = "UTC-2")]
    UtcMinus2 = -2,

    [Display(Name = "UTC-1")]
    UtcMinus1 = -1,

    [Display(Name = "UTC+0")]
    UtcPlus0 = 0,

    [Display(Name = "UTC+1")]
    UtcPlus1 = 1,

    [Display(Name = "UTC+2")]
    UtcPlus2 = 2,

    [Display(Name = "UTC+3")]
    UtcPlus3 = 3,

    [Display(Name = "UTC+4")]
    UtcPlus4 = 4,

    [Display(Name = "UTC+5")]
    UtcPlus5 = 5,

    [Display(Name = "UTC+6")]
    UtcPlus6 = 6,

    [Display(Name = "UTC+7")]
    UtcPlus7 = 7,

    [Display(Name = "UTC+8")]
    UtcPlus8 = 8,

    [Display(Name = "UTC+9")]
    UtcPlus9 = 9,

    [Display(Name = "UTC+10")]
    UtcPlus10 = 10,

    [Display(Name = "UTC+11")]
    UtcPlus11 = 11,

    [Display(Name = "UTC+12")]
    UtcPlus12 = 12,

    [Display(Name = "UTC+13")]
    UtcPlus13 = 13,

    /// <summary>
    /// UtcPlus14 is the largest member, so an int outside -12 to 14 cast to this type gives a value
    /// with no name or label.
    /// </summary>
    [Display(Name = "UTC+14")]
    UtcPlus14 = 14,
}
