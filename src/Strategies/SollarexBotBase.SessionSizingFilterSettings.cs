/*
 * Exposes the strategy's user-editable settings for trading sessions, position sizing, the VWAP
 * zone filter, volume and delta thresholds, and footprint-based filtering as properties of the
 * partial base class. Nearly every property reads and writes a private backing field. Most setters
 * first normalise the incoming value: null strings fall back to a fixed HH:mm default, and numbers
 * are raised to a floor or clamped to a range. They then return early when the normalised value
 * equals the stored one. A real change triggers follow-up calls chosen by group: session edits
 * call RebuildSessions; sizing, VWAP and volume/delta edits call RecalculateValues; footprint
 * filter edits call OnFootprintFilterParameterChanged; marker display edits call
 * ResetFootprintVisualsOnly; retry and timing edits only call RequestChartRedrawSafe.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using ATAS.Indicators;
using OFT.Attributes;

namespace ATAS.Strategies;

public abstract partial class SollarexBotBase : Indicator
{
    #region Properties - Session

    /// <summary>
    /// Works as a one-shot command rather than a stored setting: the getter always reads back
    /// false, and only assigning true has any effect. Browsable(false) hides it from property grids
    /// that honour that System.ComponentModel attribute.
    /// </summary>
    [Browsable(false)]
    [Display(Name = "应用ES时段预设", GroupName = "交易时段（GMT+8）", Order = 39,
        Description = "将 ES 亚洲/欧洲/美国 RTH 时段与 VWAP 窗口填入上方 UTC 偏移。")]
    [Parameter]
    public bool ApplyEsSessionPresets
    {
        get => false;
        set
        {
            // Assigning false, which is the same value the getter reports, does nothing, so
            // writing back the displayed value never re-applies the presets.
            if (!value)
                return;

            // The presets are applied before the flag is set, so if
            // ApplyEsSessionPresetsFromEastern throws, _esSessionsPresetsApplied keeps its
            // previous value.
            ApplyEsSessionPresetsFromEastern();
            _esSessionsPresetsApplied = true;
        }
    }

    [Display(Name = "启用时段1（亚洲ETH）", GroupName = "交易时段（GMT+8）", Order = 40)]
    [Parameter]
    public bool Session1Enabled
    {
        get => _session1Enabled;
        set
        {
            // The equality check keeps RebuildSessions from running when an unchanged value is
            // written back, which the editor may do on every refresh of the grid.
            if (value == _session1Enabled)
                return;

            _session1Enabled = value;
            RebuildSessions();
        }
    }

    [Display(Name = "时段1开始（HH:mm）", GroupName = "交易时段（GMT+8）", Order = 41)]
    [Parameter]
    public string Session1Start
    {
        get => _session1Start;
        set
        {
            // The comparison uses the raw value, so null is only handled by the ?? below. For
            // example, assigning null while "22:00" is stored passes this check, stores "21:30"
            // and rebuilds the sessions.
            if (value == _session1Start)
                return;

            // The string is stored as given apart from the null fallback; turning it into a time
            // window happens in RebuildSessions, not here.
            _session1Start = value ?? "21:30";
            RebuildSessions();
        }
    }

    [Display(Name = "时段1结束（HH:mm）", GroupName = "交易时段（GMT+8）", Order = 42,
        Description = "启用多个 Session 时，只要当前墙钟时间落在任一 Session 内即可交易。若希望 Session 1 结束后全天停止，请关闭 Session 2/3。")]
    [Parameter]
    public string Session1End
    {
        get => _session1End;
        set
        {
            // Same pattern as the start: compare the raw value, substitute a default for null,
            // then rebuild.
            if (value == _session1End)
                return;

            // A null end becomes "04:00". With the default start of "21:30", the end string is
            // earlier than the start.
            _session1End = value ?? "04:00";
            RebuildSessions();
        }
    }

    [Display(Name = "启用时段2（欧洲）", GroupName = "交易时段（GMT+8）", Order = 43)]
    [Parameter]
    public bool Session2Enabled
    {
        get => _session2Enabled;
        set
        {
            // Each of the three sessions has its own enable flag, and each flag change triggers a
            // full RebuildSessions rather than an update of one session.
            if (value == _session2Enabled)
                return;

            _session2Enabled = value;
            RebuildSessions();
        }
    }

    [Display(Name = "时段2开始（HH:mm）", GroupName = "交易时段（GMT+8）", Order = 44)]
    [Parameter]
    public string Session2Start
    {
        get => _session2Start;
        set
        {
            if (value == _session2Start)
                return;

            // Null falls back to "09:30"; any non-null text, including an empty string, is kept as
            // is.
            _session2Start = value ?? "09:30";
            RebuildSessions();
        }
    }

    [Display(Name = "时段2结束（HH:mm）", GroupName = "交易时段（GMT+8）", Order = 45)]
    [Parameter]
    public string Session2End
    {
        get => _session2End;
        set
        {
            if (value == _session2End)
                return;

            // Null falls back to "16:00" before RebuildSessions runs, so the rebuild never
            // receives a null end for session 2.
            _session2End = value ?? "16:00";
            RebuildSessions();
        }
    }

    [Display(Name = "启用时段3（美国RTH）", GroupName = "交易时段（GMT+8）", Order = 46)]
    [Parameter]
    public bool Session3Enabled
    {
        get => _session3Enabled;
        set
        {
            if (value == _session3Enabled)
                return;

            _session3Enabled = value;
            RebuildSessions();
        }
    }

    [Display(Name = "时段3开始（HH:mm）", GroupName = "交易时段（GMT+8）", Order = 47)]
    [Parameter]
    public string Session3Start
    {
        get => _session3Start;
        set
        {
            if (value == _session3Start)
                return;

            // Null falls back to "00:00" for the session 3 start.
            _session3Start = value ?? "00:00";
            RebuildSessions();
        }
    }

    [Display(Name = "时段3结束（HH:mm）", GroupName = "交易时段（GMT+8）", Order = 48)]
    [Parameter]
    public string Session3End
    {
        get => _session3End;
        set
        {
            if (value == _session3End)
                return;

            // Null falls back to "08:00" for the session 3 end; the rebuild follows only on a real
            // change.
            _session3End = value ?? "08:00";
            RebuildSessions();
        }
    }

    #endregion

    #region Properties - Sizing

    [Display(Name = "仓位管理模式", GroupName = "仓位管理", Order = 50)]
    [Parameter]
    public SizingMode SizingMode
    {
        get => _sizingMode;
        set
        {
            // Sizing settings feed RecalculateValues instead of RebuildSessions; the mode change
            // is skipped when the same mode is assigned again.
            if (value == _sizingMode) return;
            _sizingMode = value;
            RecalculateValues();
        }
    }

    [Display(Name = "凯利回看交易数", GroupName = "仓位管理", Order = 51)]
    [Parameter]
    public int KellyLookbackTrades
    {
        get => _kellyLookback;
        set
        {
            // The lookback has a floor of 2 trades, so 0 or 1 stores 2. The floor is applied
            // before the equality check, so assigning 1 while 2 is stored returns early without a
            // recalculation.
            int v = value < 2 ? 2 : value;
            if (v == _kellyLookback) return;
            _kellyLookback = v;
            RecalculateValues();
        }
    }

    [Display(Name = "凯利最大资金风险%", GroupName = "仓位管理", Order = 52)]
    [Parameter]
    public decimal KellyMaxRiskPct
    {
        get => _kellyMaxRiskPct;
        set
        {
            // Zero or negative percentages become 0.1 rather than being clamped to zero. For
            // example, -5 or 0 stores 0.1, while 0.05 is kept because it is positive.
            decimal v = value <= 0m ? 0.1m : value;
            if (v == _kellyMaxRiskPct) return;
            _kellyMaxRiskPct = v;
            RecalculateValues();
        }
    }

    [Display(Name = "马丁最大手数", GroupName = "仓位管理", Order = 53)]
    [Parameter]
    public int MaxMartingaleLots
    {
        get => _maxMartingaleLots;
        set
        {
            // The lot cap has a floor of 1, so 0 or -3 stores 1.
            int v = value < 1 ? 1 : value;
            if (v == _maxMartingaleLots) return;
            _maxMartingaleLots = v;
            RecalculateValues();
        }
    }

    [Display(Name = "马丁最大债务$", GroupName = "仓位管理", Order = 54)]
    [Parameter]
    public decimal MaxMartingaleDebtUsd
    {
        get => _maxMartingaleDebtUsd;
        set
        {
            // A negative debt limit is raised to 0, and 0 itself is accepted as a valid limit.
            decimal v = value < 0m ? 0m : value;
            if (v == _maxMartingaleDebtUsd) return;
            _maxMartingaleDebtUsd = v;
            RecalculateValues();
        }
    }

    [Display(Name = "凯利允许跳过交易", GroupName = "仓位管理", Order = 55)]
    [Parameter]
    public bool KellyCanSkipTrade
    {
        get => _kellyCanSkipTrade;
        set
        {
            // A plain flag with an equality guard; the recalculation runs only when it flips.
            if (value == _kellyCanSkipTrade) return;
            _kellyCanSkipTrade = value;
            RecalculateValues();
        }
    }

    #endregion

    #region Properties - VWAP

    [Display(Name = "启用VWAP分区过滤", GroupName = "VWAP过滤", Order = 60)]
    [Parameter]
    public bool EnableVwapFilter
    {
        get => _enableVwapFilter;
        set
        {
            // Toggling the filter recalculates values but does not touch the VWAP series
            // visibility, which is handled by ShowVwap below.
            if (value == _enableVwapFilter) return;
            _enableVwapFilter = value;
            RecalculateValues();
        }
    }

    [Display(Name = "显示VWAP与带宽", GroupName = "VWAP过滤", Order = 61,
        Description = "VWAP 时段（亚洲开盘→美国收盘）通过「交易时段→应用ES时段预设」设置。")]
    [Parameter]
    public bool ShowVwap
    {
        get => _showVwap;
        set
        {
            // Both follow-up calls run only on a real change. ApplyVwapSeriesVisibility is called
            // first, and RecalculateValues is called after it.
            if (value == _showVwap) return;
            _showVwap = value;
            ApplyVwapSeriesVisibility();
            RecalculateValues();
        }
    }

    [Display(Name = "VWAP 开始（HH:mm）", GroupName = "VWAP过滤", Order = 62)]
    [Parameter]
    public string VwapSessionStart
    {
        get => _vwapSessionStart;
        set
        {
            if (value == _vwapSessionStart) return;
            // Null falls back to "06:00", and the end below falls back to "05:00", so the default
            // end string is earlier than the default start. These strings do not call
            // RebuildSessions; they only recalculate values.
            _vwapSessionStart = value ?? "06:00";
            RecalculateValues();
        }
    }

    [Display(Name = "VWAP 结束（HH:mm）", GroupName = "VWAP过滤", Order = 63)]
    [Parameter]
    public string VwapSessionEnd
    {
        get => _vwapSessionEnd;
        set
        {
            if (value == _vwapSessionEnd) return;
            // A null end becomes "05:00"; no format check is made on the string here.
            _vwapSessionEnd = value ?? "05:00";
            RecalculateValues();
        }
    }

    [Display(Name = "标准差层级1（σ）", GroupName = "VWAP过滤", Order = 64)]
    [Parameter]
    public decimal VwapStdLevel1
    {
        get => _vwapStd1;
        set
        {
            // Each σ level has a floor of 0.01, so 0 or -1 stores 0.01. The three levels are
            // normalised independently, so nothing here keeps level 1 below level 2 or level 2
            // below level 3.
            decimal v = value <= 0m ? 0.01m : value;
            if (v == _vwapStd1) return;
            _vwapStd1 = v;
            RecalculateValues();
        }
    }

    [Display(Name = "标准差层级2（σ）", GroupName = "VWAP过滤", Order = 65)]
    [Parameter]
    public decimal VwapStdLevel2
    {
        get => _vwapStd2;
        set
        {
            // Same 0.01 floor as level 1, applied before the equality check.
            decimal v = value <= 0m ? 0.01m : value;
            if (v == _vwapStd2) return;
            _vwapStd2 = v;
            RecalculateValues();
        }
    }

    [Display(Name = "标准差层级3（σ）", GroupName = "VWAP过滤", Order = 66)]
    [Parameter]
    public decimal VwapStdLevel3
    {
        get => _vwapStd3;
        set
        {
            // Same 0.01 floor; a value of 0.01 that is already stored returns without
            // recalculating.
            decimal v = value <= 0m ? 0.01m : value;
            if (v == _vwapStd3) return;
            _vwapStd3 = v;
            RecalculateValues();
        }
    }

    [Display(Name = "VWAP分区容差（σ，Range图）", GroupName = "VWAP过滤", Order = 67)]
    [Parameter]
    public decimal VwapZoneTolerance
    {
        get => _vwapZoneTolerance;
        set
        {
            // Tolerance is only floored at 0, with no upper bound, so 0 disables any widening and
            // large values are stored as given.
            decimal v = value < 0m ? 0m : value;
            if (v == _vwapZoneTolerance) return;
            _vwapZoneTolerance = v;
            RecalculateValues();
        }
    }

    /// <summary>
    /// Sixteen switches pair each of eight zone names (+/- inner, 1-2σ, 2-3σ, beyond) with a long
    /// and a short direction.
    /// </summary>
    [Display(Name = "+内层做多", GroupName = "VWAP分区", Order = 70)]
    [Parameter]
    public bool VwapPlusInnerLong
    {
        get => _vwapPlusInnerLong;
        // Unlike the guarded setters above, these zone switches have no equality check, so every
        // assignment calls RecalculateValues, even one that stores the same value.
        set { _vwapPlusInnerLong = value; RecalculateValues(); }
    }

    [Display(Name = "+内层做空", GroupName = "VWAP分区", Order = 71)]
    [Parameter]
    public bool VwapPlusInnerShort
    {
        get => _vwapPlusInnerShort;
        set { _vwapPlusInnerShort = value; RecalculateValues(); }
    }

    [Display(Name = "-内层做多", GroupName = "VWAP分区", Order = 72)]
    [Parameter]
    public bool VwapMinusInnerLong
    {
        get => _vwapMinusInnerLong;
        set { _vwapMinusInnerLong = value; RecalculateValues(); }
    }

    [Display(Name = "-内层做空", GroupName = "VWAP分区", Order = 73)]
    [Parameter]
    public bool VwapMinusInnerShort
    {
        get => _vwapMinusInnerShort;
        set { _vwapMinusInnerShort = value; RecalculateValues(); }
    }

    [Display(Name = "+1-2σ做多", GroupName = "VWAP分区", Order = 74)]
    [Parameter]
    public bool VwapPlus12Long
    {
        get => _vwapPlus12Long;
        set { _vwapPlus12Long = value; RecalculateValues(); }
    }

    [Display(Name = "+1-2σ做空", GroupName = "VWAP分区", Order = 75)]
    [Parameter]
    public bool VwapPlus12Short
    {
        get => _vwapPlus12Short;
        set { _vwapPlus12Short = value; RecalculateValues(); }
    }

    [Display(Name = "-1-2σ做多", GroupName = "VWAP分区", Order = 76)]
    [Parameter]
    public bool VwapMinus12Long
    {
        get => _vwapMinus12Long;
        set { _vwapMinus12Long = value; RecalculateValues(); }
    }

    [Display(Name = "-1-2σ做空", GroupName = "VWAP分区", Order = 77)]
    [Parameter]
    public bool VwapMinus12Short
    {
        // Same unguarded pattern: store the flag, then recalculate.
        get => _vwapMinus12Short;
        set { _vwapMinus12Short = value; RecalculateValues(); }
    }

    [Display(Name = "+2-3σ做多", GroupName = "VWAP分区", Order = 78)]
    [Parameter]
    public bool VwapPlus23Long
    {
        get => _vwapPlus23Long;
        set { _vwapPlus23Long = value; RecalculateValues(); }
    }

    [Display(Name = "+2-3σ做空", GroupName = "VWAP分区", Order = 79)]
    [Parameter]
    public bool VwapPlus23Short
    {
        get => _vwapPlus23Short;
        set { _vwapPlus23Short = value; RecalculateValues(); }
    }

    [Display(Name = "-2-3σ做多", GroupName = "VWAP分区", Order = 80)]
    [Parameter]
    public bool VwapMinus23Long
    {
        get => _vwapMinus23Long;
        set { _vwapMinus23Long = value; RecalculateValues(); }
    }

    [Display(Name = "-2-3σ做空", GroupName = "VWAP分区", Order = 81)]
    [Parameter]
    public bool VwapMinus23Short
    {
        // Same unguarded pattern as the other zone switches.
        get => _vwapMinus23Short;
        set { _vwapMinus23Short = value; RecalculateValues(); }
    }

    [Display(Name = "+超区做多", GroupName = "VWAP分区", Order = 82)]
    [Parameter]
    public bool VwapPlusBeyondLong
    {
        get => _vwapPlusBeyondLong;
        set { _vwapPlusBeyondLong = value; RecalculateValues(); }
    }

    [Display(Name = "+超区做空", GroupName = "VWAP分区", Order = 83)]
    [Parameter]
    public bool VwapPlusBeyondShort
    {
        get => _vwapPlusBeyondShort;
        set { _vwapPlusBeyondShort = value; RecalculateValues(); }
    }

    [Display(Name = "-超区做多", GroupName = "VWAP分区", Order = 84)]
    [Parameter]
    public bool VwapMinusBeyondLong
    {
        get => _vwapMinusBeyondLong;
        set { _vwapMinusBeyondLong = value; RecalculateValues(); }
    }

    [Display(Name = "-超区做空", GroupName = "VWAP分区", Order = 85)]
    [Parameter]
    public bool VwapMinusBeyondShort
    {
        // This is the last of the sixteen zone switches; all of them share the unguarded
        // store-then-recalculate pattern.
        get => _vwapMinusBeyondShort;
        set { _vwapMinusBeyondShort = value; RecalculateValues(); }
    }

    #endregion

    #region Properties - Volume & Delta

    [Display(Name = "启用成交量(Volume)过滤", GroupName = "量能与Delta", Order = 90)]
    [Parameter]
    public bool EnableVolumeFilter
    {
        get => _enableVolumeFilter;
        set
        {
            // The enable flag and the threshold below are separate settings; changing either one
            // recalculates values only on a real change.
            if (value == _enableVolumeFilter) return;
            _enableVolumeFilter = value;
            RecalculateValues();
        }
    }

    [Display(Name = "最小总成交量(Volume)（1-5 bar）", GroupName = "量能与Delta", Order = 91)]
    [Parameter]
    public decimal MinTotalVolume
    {
        get => _minTotalVolume;
        set
        {
            // A negative minimum volume is raised to 0, which sets no minimum requirement.
            decimal v = value < 0m ? 0m : value;
            if (v == _minTotalVolume) return;
            _minTotalVolume = v;
            RecalculateValues();
        }
    }

    [Display(Name = "启用差额(Delta)做多过滤", GroupName = "量能与Delta", Order = 92)]
    [Parameter]
    public bool EnableDeltaLongFilter
    {
        get => _enableDeltaLongFilter;
        set
        {
            if (value == _enableDeltaLongFilter) return;
            _enableDeltaLongFilter = value;
            RecalculateValues();
        }
    }

    [Display(Name = "差额(Delta)做多最小阈值（如+500）", GroupName = "量能与Delta", Order = 93)]
    [Parameter]
    public decimal DeltaLongMinThreshold
    {
        get => _deltaLongMinThreshold;
        set
        {
            // Delta thresholds are stored exactly as given, with no clamp or sign check, so
            // positive and negative values are both accepted for either direction.
            if (value == _deltaLongMinThreshold) return;
            _deltaLongMinThreshold = value;
            RecalculateValues();
        }
    }

    [Display(Name = "启用差额(Delta)做空过滤", GroupName = "量能与Delta", Order = 94)]
    [Parameter]
    public bool EnableDeltaShortFilter
    {
        get => _enableDeltaShortFilter;
        set
        {
            if (value == _enableDeltaShortFilter) return;
            _enableDeltaShortFilter = value;
            RecalculateValues();
        }
    }

    [Display(Name = "差额(Delta)做空最大阈值（如-500）", GroupName = "量能与Delta", Order = 95)]
    [Parameter]
    public decimal DeltaShortMaxThreshold
    {
        get => _deltaShortMaxThreshold;
        set
        {
            // Like the long threshold, this one has no sign rule; for example, both -500 and +500
            // are stored unchanged.
            if (value == _deltaShortMaxThreshold) return;
            _deltaShortMaxThreshold = value;
            RecalculateValues();
        }
    }

    #endregion

    #region Properties - Footprint Filter

    [Display(Name = "足迹(Footprint)过滤模式", GroupName = "足迹过滤", Order = 130)]
    [Parameter]
    public FootprintFilterMode FootprintFilterMode
    {
        get => _footprintFilterMode;
        set
        {
            // Footprint filter settings go through OnFootprintFilterParameterChanged instead of
            // RecalculateValues.
            if (value == _footprintFilterMode) return;
            _footprintFilterMode = value;
            OnFootprintFilterParameterChanged();
        }
    }

    [Display(Name = "失衡(Imbalance)比例%", GroupName = "足迹过滤", Order = 131)]
    [Parameter]
    public decimal ImbalanceRatioPct
    {
        get => _imbalanceRatioPct;
        set
        {
            // The ratio has a floor of 100 percent, so 80 stores 100 and 300 stays 300.
            decimal v = value < 100m ? 100m : value;
            if (v == _imbalanceRatioPct) return;
            _imbalanceRatioPct = v;
            OnFootprintFilterParameterChanged();
        }
    }

    [Display(Name = "最小失衡成交量", GroupName = "足迹过滤", Order = 132)]
    [Parameter]
    public decimal MinImbalanceVolume
    {
        get => _minImbalanceVolume;
        set
        {
            // A negative minimum volume is raised to 0.
            decimal v = value < 0m ? 0m : value;
            if (v == _minImbalanceVolume) return;
            _minImbalanceVolume = v;
            OnFootprintFilterParameterChanged();
        }
    }

    [Display(Name = "堆叠失衡层数", GroupName = "足迹过滤", Order = 142)]
    [Range(1, 20)]
    [Parameter]
    public int StackedImbalanceLevels
    {
        get => _stackedImbalanceLevels;
        set
        {
            // The Range attribute is only metadata, so the setter enforces the same 1..20 bounds
            // itself. For example, 0 stores 1 and 25 stores 20.
            int v = Math.Max(1, Math.Min(20, value));
            if (v == _stackedImbalanceLevels) return;
            _stackedImbalanceLevels = v;
            OnFootprintFilterParameterChanged();
        }
    }

    [Display(Name = "失衡回看Bar数", GroupName = "足迹过滤", Order = 134)]
    [Parameter]
    public int ImbalanceLookbackBars
    {
        get => _imbalanceLookbackBars;
        set
        {
            // The lookback has a floor of 1 bar, so 0 or -5 stores 1; there is no upper bound.
            int v = value < 1 ? 1 : value;
            if (v == _imbalanceLookbackBars) return;
            _imbalanceLookbackBars = v;
            OnFootprintFilterParameterChanged();
        }
    }

    [Display(Name = "吸收(Absorption)回看Bar数", GroupName = "足迹过滤", Order = 135)]
    [Parameter]
    public int AbsorptionLookbackBars
    {
        get => _absorptionLookbackBars;
        set
        {
            // Same floor of 1 bar as the imbalance lookback.
            int v = value < 1 ? 1 : value;
            if (v == _absorptionLookbackBars) return;
            _absorptionLookbackBars = v;
            OnFootprintFilterParameterChanged();
        }
    }

    [Display(Name = "吸收边缘%", GroupName = "足迹过滤", Order = 136)]
    [Parameter]
    public decimal AbsorptionEdgePct
    {
        get => _absorptionEdgePct;
        set
        {
            // Zero or negative values reset to 25 rather than to a minimum, and values above 50
            // are capped. For example, 0 stores 25, 60 stores 50 and 30 stays 30.
            decimal v = value <= 0m ? 25m : value > 50m ? 50m : value;
            if (v == _absorptionEdgePct) return;
            _absorptionEdgePct = v;
            OnFootprintFilterParameterChanged();
        }
    }

    [Display(Name = "最小吸收成交量", GroupName = "足迹过滤", Order = 137)]
    [Parameter]
    public decimal MinAbsorptionVolume
    {
        get => _minAbsorptionVolume;
        set
        {
            // A negative minimum absorption volume is raised to 0.
            decimal v = value < 0m ? 0m : value;
            if (v == _minAbsorptionVolume) return;
            _minAbsorptionVolume = v;
            OnFootprintFilterParameterChanged();
        }
    }

    [Display(Name = "吸收收盘拒绝%", GroupName = "足迹过滤", Order = 138)]
    [Parameter]
    public decimal AbsorptionCloseRejectPct
    {
        get => _absorptionCloseRejectPct;
        set
        {
            // The value is clamped to 0..100, so -10 stores 0 and 150 stores 100.
            decimal v = value < 0m ? 0m : value > 100m ? 100m : value;
            if (v == _absorptionCloseRejectPct) return;
            _absorptionCloseRejectPct = v;
            OnFootprintFilterParameterChanged();
        }
    }

    [Display(Name = "吸收信号使用差额(Delta)确认", GroupName = "足迹过滤", Order = 139)]
    [Parameter]
    public bool UseDeltaConfirmForAbsorption
    {
        get => _useDeltaConfirmForAbsorption;
        set
        {
            // The flag is guarded; the footprint change hook runs only when it flips.
            if (value == _useDeltaConfirmForAbsorption) return;
            _useDeltaConfirmForAbsorption = value;
            OnFootprintFilterParameterChanged();
        }
    }

    [Display(Name = "显示足迹(Footprint)标记", GroupName = "足迹过滤", Order = 140)]
    [Parameter]
    public bool ShowFootprintMarkers
    {
        get => _showFootprintMarkers;
        set
        {
            if (value == _showFootprintMarkers) return;
            _showFootprintMarkers = value;
            // Marker display is a visual setting, so it calls ResetFootprintVisualsOnly instead of
            // the footprint filter change hook.
            ResetFootprintVisualsOnly();
        }
    }

    [Display(Name = "足迹(Footprint)失败放行", GroupName = "足迹过滤", Order = 141)]
    [Parameter]
    public bool FootprintFailOpen
    {
        get => _footprintFailOpen;
        set
        {
            if (value == _footprintFailOpen) return;
            // Unlike the marker settings, this flag goes through the filter change hook.
            _footprintFailOpen = value;
            OnFootprintFilterParameterChanged();
        }
    }

    [Display(Name = "FP标记回看Bar数", GroupName = "足迹过滤", Order = 180)]
    [Range(0, 100_000)]
    [Parameter]
    public int FootprintMarkerLookbackBars
    {
        get => _footprintMarkerLookbackBars;
        set
        {
            // Only a floor of 0 is applied here. The 100_000 in Range is not enforced by this
            // setter, so 200000 is stored as given.
            var v = Math.Max(0, value);
            if (_footprintMarkerLookbackBars == v) return;
            _footprintMarkerLookbackBars = v;
            // Changing the lookback only resets visuals, like ShowFootprintMarkers.
            ResetFootprintVisualsOnly();
        }
    }

    [Display(Name = "启用快速足迹(Footprint)重试", GroupName = "足迹过滤", Order = 181)]
    [Parameter]
    public bool EnableFastFootprintRetry
    {
        get => _enableFastFootprintRetry;
        set
        {
            if (_enableFastFootprintRetry == value) return;
            _enableFastFootprintRetry = value;
            // Retry and timing settings call neither RecalculateValues nor
            // OnFootprintFilterParameterChanged; they only request a chart redraw.
            RequestChartRedrawSafe();
        }
    }

    [Display(Name = "足迹(Footprint)重试间隔毫秒", GroupName = "足迹过滤", Order = 182)]
    [Range(50, 5000)]
    [Parameter]
    public int FootprintRetryIntervalMs
    {
        get => _footprintRetryIntervalMs;
        set
        {
            // Clamped to 50..5000 ms, so 10 stores 50 and 9000 stores 5000. The equality check
            // runs on the clamped value.
            var v = Math.Max(50, Math.Min(5000, value));
            if (_footprintRetryIntervalMs == v) return;
            _footprintRetryIntervalMs = v;
            RequestChartRedrawSafe();
        }
    }

    [Display(Name = "足迹(Footprint)最大重试次数", GroupName = "足迹过滤", Order = 183)]
    [Range(1, 100)]
    [Parameter]
    public int MaxFootprintRetryCount
    {
        get => _maxFootprintRetryCount;
        set
        {
            // Clamped to 1..100, so 0 stores 1 and 500 stores 100.
            var v = Math.Max(1, Math.Min(100, value));
            if (_maxFootprintRetryCount == v) return;
            _maxFootprintRetryCount = v;
            RequestChartRedrawSafe();
        }
    }

    [Display(Name = "最大延迟入场Bar数", GroupName = "足迹过滤", Order = 184)]
    [Range(0, 10)]
    [Parameter]
    public int MaxDelayedEntryBars
    {
        get => _maxDelayedEntryBars;
        set
        {
            // Clamped to 0..10, and 0 is a valid stored value.
            var v = Math.Max(0, Math.Min(10, value));
            if (_maxDelayedEntryBars == v) return;
            _maxDelayedEntryBars = v;
            RequestChartRedrawSafe();
        }
    }

    [Display(Name = "足迹(Footprint)最近Bar重试范围", GroupName = "足迹过滤", Order = 185)]
    [Range(1, 50)]
    [Parameter]
    public int FootprintRetryRecentBars
    {
        get => _footprintRetryRecentBars;
        set
        {
            // Clamped to 1..50, so 0 stores 1 and 80 stores 50.
            var v = Math.Max(1, Math.Min(50, value));
            if (_footprintRetryRecentBars == v) return;
            _footprintRetryRecentBars = v;
            RequestChartRedrawSafe();
        }
    }

    [Display(Name = "空簇=数据未就绪", GroupName = "足迹过滤", Order = 186)]
    [Parameter]
    public bool TreatEmptyClusterAsDataNotReady
    {
        get => _treatEmptyClusterAsDataNotReady;
        set
        {
            // The flag is guarded like the retry settings and only requests a redraw when it
            // changes.
            if (_treatEmptyClusterAsDataNotReady == value) return;
            _treatEmptyClusterAsDataNotReady = value;
            RequestChartRedrawSafe();
        }
    }

    #endregion
}
