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
