/*
 * Shared enumerations for strategy settings, the trade lifecycle and chart annotations. Members
 * without explicit numbers count from 0 in declared order. Inserting or reordering members
 * therefore changes the number of every later member and can change the default value of the type.
 * Display names are either Chinese text written inline or BotLocale constants. Attribute arguments
 * must be compile-time constants, so each BotLocale member used here is a const string.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace ATAS.Strategies;

/// <summary>
/// Market is 0 and so is the default exit order type.
/// </summary>
public enum ActiveExitOrderType
{
    [Display(Name = "市价")]
    Market,

    [Display(Name = "限价")]
    Limit,
}

public enum AnnotationSource
{
    [Display(Name = "历史")]
    Historical,

    [Display(Name = "实时")]
    Live,

    [Display(Name = "券商导入")]
    ImportedBroker,
}

/// <summary>
/// Values rise from Signal (0) through Closed (6), then Cancelled (7) and Error (8); a default
/// status is Signal.
/// </summary>
public enum AnnotationStatus
{
    [Display(Name = "信号")]
    Signal,

    [Display(Name = "已提交")]
    EntrySubmitted,

    [Display(Name = "已成交")]
    EntryFilled,

    [Display(Name = "已保护")]
    Protected,

    [Display(Name = "持仓中")]
    Open,

    [Display(Name = "平仓中")]
    Closing,

    [Display(Name = "已平仓")]
    Closed,

    [Display(Name = "已取消")]
    Cancelled,

    [Display(Name = "错误")]
    Error,
}

public enum AnnotationDetailMode
{
    [Display(Name = "紧凑")]
    Compact,

    [Display(Name = "完整")]
    Full,

    [Display(Name = "仅结果")]
    ResultOnly,
}

/// <summary>
/// EditorBrowsable Never hides this enum from code completion in editors that honour the attribute;
/// it stays public and usable.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public enum BacktestExecutionModel
{
    [Display(Name = "C5收盘入场")]
    CloseEntry,

    [Display(Name = "预测虚拟触发（C4设置）")]
    PredictiveStopOrder,
}

/// <summary>
/// TradeDirection and RawSignalDirection are separate types with the same members, so one converts
/// to the other only by a cast. That cast maps Long to Long and Short to Short because both types
/// number them 0 and 1.
/// </summary>
public enum TradeDirection { Long, Short }

public enum RawSignalDirection { Long, Short }

/// <summary>
/// TakeProfit is 0, so an unset exit reads as TakeProfit.
/// </summary>
public enum TradeExit { TakeProfit, StopLoss, BreakEven, TrailingStop, CandleExit, Timeout, SessionEnd }

/// <summary>
/// Fixed is 0 and therefore the default sizing.
/// </summary>
public enum SizingMode { Fixed, Martingale, Kelly }

/// <summary>
/// Live order lifecycle; the allowed moves between them are TradeStateTransitions
/// (SollaRex_CN.cs). Flat is member 0, the state of a new machine.
/// </summary>
public enum TradeRuntimeState
{
    Flat,
    SignalDetected,
    EntrySubmitted,
    EntryFilled,
    ProtectionSubmitted,
    PositionOpen,
    ExitSubmitted,
    WaitingFlat,
    Recovering,
    Halted,
    Error,
}

public enum StrategyRunMode
{
    [Display(Name = BotLocale.Enum_Backtest)]
    Backtest,

    [Display(Name = BotLocale.Enum_Live_Strict_C6_open_confirm)]
    LiveStrict,

    [Display(Name = BotLocale.Enum_Live_Predictive_C4_stop_entry)]
    LivePredictive,
}

public enum FootprintFilterMode
{
    [Display(Name = BotLocale.Enum_Off)]
    Off,

    [Display(Name = BotLocale.Enum_Imbalance_Only)]
    ImbalanceOnly,

    [Display(Name = BotLocale.Enum_Absorption_Only)]
    AbsorptionOnly,

    [Display(Name = BotLocale.Enum_Imbalance_AND_Absorption)]
    ImbalanceAndAbsorption,

    [Display(Name = BotLocale.Enum_Imbalance_OR_Absorption)]
    ImbalanceOrAbsorption,
}

public enum DomFilterMode
{
    [Display(Name = BotLocale.Enum_Dom_Off)]
    Off,

    [Display(Name = BotLocale.Enum_Dom_BlockOpposite)]
    BlockOpposite,

    [Display(Name = BotLocale.Enum_Dom_RequireConfirm)]
    RequireConfirm,

    [Display(Name = BotLocale.Enum_Dom_BonusScore)]
    BonusScore,
}

/// <summary>None (member 0) is what an annotation without a cancel reads as.</summary>
public enum PredictiveCancelReason { None, Expired, FilterInvalid, OppositeBreak, PatternInvalidated, RiskLimit, SessionEnd, SlippageExceeded }

/// <summary>
/// Pending is 0, the value of a new unset status.
/// </summary>
public enum PredictivePendingStatus { Pending, Submitted, Filled, Cancelled, Expired }

public enum PredictiveEntryOrderType
{
    [Display(Name = BotLocale.Enum_Stop_Market)]
    StopMarket,

    [Display(Name = BotLocale.Enum_Stop_Limit_cap_slippage)]
    StopLimit,
}

public enum PredictiveFootprintMode
{
    [Display(Name = BotLocale.Enum_Disable_Footprint_For_Predictive)]
    DisableFootprintForPredictiveEntry,

    [Display(Name = BotLocale.Enum_Require_Realtime_Ready_Only)]
    RequireRealtimeReadyOnly,

    [Display(Name = BotLocale.Enum_Use_C1_C4_Only)]
    UseC1ToC4Only,

    [Display(Name = BotLocale.Enum_C1_C4_Entry_Validate_C5_After_Fill)]
    UseC1ToC4AndValidateAfterFill,
}

public enum PredictiveVolumeDeltaScope
{
    [Display(Name = BotLocale.Enum_C1_C4_Partial_C5_forming_bar)]
    C1ToC4PlusPartialC5,

    [Display(Name = BotLocale.Enum_Disabled_In_Predictive)]
    DisabledInPredictive,
}

public enum ProtectiveStopOrderType
{
    [Display(Name = BotLocale.Prop_Stop_Market)]
    StopMarket,

    [Display(Name = BotLocale.Prop_Stop_Limit)]
    StopLimit,
}

/// <summary>
/// ProtectiveTargetOrderType and OcoMode each have a single member, numbered 0, so their default is
/// their only named value.
/// </summary>
public enum ProtectiveTargetOrderType { Limit }

public enum OcoMode { ClientSide }

/// <summary>
/// Conservative is member 0 and thus the value when no policy is set.
/// </summary>
public enum SameBarFillPolicy { Conservative, IgnoreAmbiguous, OptimisticTargetFirst }

/// <summary>
/// FixedTpSl is 0 and the default exit mode.
/// </summary>
public enum ExitMode { FixedTpSl, CandleCount, TrailingStop, CandleAndTrail }

public enum StatsWindowMode
{
    [Display(Name = BotLocale.Enum_StatsWindow_Off)]
    Off,

    [Display(Name = BotLocale.Enum_StatsWindow_Floating)]
    Floating,
}

public enum StatsDisplayMode
{
    [Display(Name = BotLocale.Enum_Off)]
    Off,

    [Display(Name = BotLocale.Enum_Compact)]
    Compact,

    [Display(Name = BotLocale.Enum_Full)]
    Full,
}

public enum EquityCurveDisplayMode
{
    [Display(Name = BotLocale.Prop_Off)]
    Off,

    [Display(Name = BotLocale.Prop_Embedded)]
    EmbeddedBelow,

    [Display(Name = BotLocale.Prop_New_Panel)]
    NewPanel,
}

public enum ProfileConfirmEntryMode { Search, PreviewOnly }

public enum FootprintCheckStatus { Pass, Fail, Reject, DataNotReady }

/// <summary>
/// Plus members take 0 to 3 and Minus members 4 to 7, so a value below 4 marks the Plus group.
/// </summary>
public enum VwapZone { PlusInner, Plus12, Plus23, PlusBeyond, MinusInner, Minus12, Minus23, MinusBeyond }
