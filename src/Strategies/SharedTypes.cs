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

public enum StrategyRunMode
{
    [Display(Name = "历史回测")]
    Backtest,

    [Display(Name = "确认信号（仅C5收盘）")]
    LiveStrict,

    [Display(Name = "预测信号（C4触发）")]
    LivePredictive,
}

public enum FootprintFilterMode
{
    [Display(Name = "关闭")]
    Off,

    [Display(Name = "仅失衡")]
    ImbalanceOnly,

    [Display(Name = "仅吸收")]
    AbsorptionOnly,

    [Display(Name = "失衡 且 吸收")]
    ImbalanceAndAbsorption,

    [Display(Name = "失衡 或 吸收")]
    ImbalanceOrAbsorption,
}

public enum DomFilterMode
{
    [Display(Name = "关闭")]
    Off,

    [Display(Name = "阻止反向")]
    BlockOpposite,

    [Display(Name = "要求确认")]
    RequireConfirm,

    [Display(Name = "加分模式")]
    BonusScore,
}

/// <summary>None (member 0) is what an annotation without a cancel reads as.</summary>
public enum PredictiveCancelReason { None, Expired, FilterInvalid, OppositeBreak, PatternInvalidated, RiskLimit, SessionEnd, SlippageExceeded }

public enum PredictivePendingStatus { Pending, Submitted, Filled, Cancelled, Expired }

public enum PredictiveEntryOrderType
{
    [Display(Name = "虚拟止损市价")]
    StopMarket,

    [Display(Name = "虚拟止损限价（限制滑点）")]
    StopLimit,
}

public enum PredictiveFootprintMode
{
    [Display(Name = "预测模式禁用Footprint")]
    DisableFootprintForPredictiveEntry,

    [Display(Name = "仅要求实时数据就绪")]
    RequireRealtimeReadyOnly,

    [Display(Name = "仅使用C1-C4")]
    UseC1ToC4Only,

    [Display(Name = "C1-C4入场 + 成交后验证C5")]
    UseC1ToC4AndValidateAfterFill,
}

public enum PredictiveVolumeDeltaScope
{
    [Display(Name = "C1-C4 + 部分C5（形成中）")]
    C1ToC4PlusPartialC5,

    [Display(Name = "预测模式禁用")]
    DisabledInPredictive,
}

public enum ProtectiveStopOrderType
{
    [Display(Name = "止损市价")]
    StopMarket,

    [Display(Name = "止损限价")]
    StopLimit,
}

public enum ProtectiveTargetOrderType { Limit }

public enum OcoMode { ClientSide }

public enum SameBarFillPolicy { Conservative, IgnoreAmbiguous, OptimisticTargetFirst }

public enum ExitMode { FixedTpSl, CandleCount, TrailingStop, CandleAndTrail }

public enum StatsWindowMode
{
    [Display(Name = "关闭")]
    Off,

    [Display(Name = "浮窗")]
    Floating,
}

public enum StatsDisplayMode
{
    [Display(Name = "关闭")]
    Off,

    [Display(Name = "紧凑")]
    Compact,

    [Display(Name = "完整")]
    Full,
}

public enum EquityCurveDisplayMode
{
    [Display(Name = "关闭")]
    Off,

    [Display(Name = "嵌入")]
    EmbeddedBelow,

    [Display(Name = "独立面板")]
    NewPanel,
}

public enum ProfileConfirmEntryMode { Search, PreviewOnly }

public enum FootprintCheckStatus { Pass, Fail, Reject, DataNotReady }

public enum VwapZone { PlusInner, Plus12, Plus23, PlusBeyond, MinusInner, Minus12, Minus23, MinusBeyond }
