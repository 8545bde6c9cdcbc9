using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace ATAS.Strategies;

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
/// Members are numbered from 0 in declaration order, so Signal is 0 and is what an unset status
/// reads as.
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
/// EditorBrowsable(Never) only hides this enum from code completion; it stays public and usable
/// from any code.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public enum BacktestExecutionModel
{
    [Display(Name = "C5收盘入场")]
    CloseEntry,

    [Display(Name = "预测虚拟触发（C4设置）")]
    PredictiveStopOrder,
}

public enum TradeDirection { Long, Short }

public enum RawSignalDirection { Long, Short }

public enum TradeExit { TakeProfit, StopLoss, BreakEven, TrailingStop, CandleExit, Timeout, SessionEnd }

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

public enum StrategyRunMode { Backtest, LiveStrict, LivePredictive }

public enum FootprintFilterMode { Off, ImbalanceOnly, AbsorptionOnly, ImbalanceAndAbsorption, ImbalanceOrAbsorption }

public enum DomFilterMode { Off, BlockOpposite, RequireConfirm, BonusScore }

/// <summary>None (member 0) is what an annotation without a cancel reads as.</summary>
public enum PredictiveCancelReason { None, Expired, FilterInvalid, OppositeBreak, PatternInvalidated, RiskLimit, SessionEnd, SlippageExceeded }

public enum PredictivePendingStatus { Pending, Submitted, Filled, Cancelled, Expired }

public enum PredictiveEntryOrderType { StopMarket, StopLimit }

public enum PredictiveFootprintMode { DisableFootprintForPredictiveEntry, RequireRealtimeReadyOnly, UseC1ToC4Only, UseC1ToC4AndValidateAfterFill }

public enum PredictiveVolumeDeltaScope { C1ToC4PlusPartialC5, DisabledInPredictive }

public enum ProtectiveStopOrderType { StopMarket, StopLimit }

public enum ProtectiveTargetOrderType { Limit }

public enum OcoMode { ClientSide }

public enum SameBarFillPolicy { Conservative, IgnoreAmbiguous, OptimisticTargetFirst }

public enum ExitMode { FixedTpSl, CandleCount, TrailingStop, CandleAndTrail }

public enum StatsWindowMode { Off, Floating }

public enum StatsDisplayMode { Off, Compact, Full }

public enum EquityCurveDisplayMode { Off, EmbeddedBelow, NewPanel }

public enum ProfileConfirmEntryMode { Search, PreviewOnly }

public enum FootprintCheckStatus { Pass, Fail, Reject, DataNotReady }

public enum VwapZone { PlusInner, Plus12, Plus23, PlusBeyond, MinusInner, Minus12, Minus23, MinusBeyond }
