/*
 * Exposes the user-facing and hidden settings of SollarexBotBase as properties grouped into
 * signal, run mode, exit mode, order execution, risk management and trading session sections, each
 * backed by a private field shared with the rest of the class. Almost every setter follows the
 * same pattern: clamp the input to a floor, return early if nothing changed, store it, then call
 * RecalculateValues so every setting change goes through one recalculation path. The two
 * predictive card display toggles call RequestChartRedrawSafe instead. StrategyRunMode and
 * AutoDetectTickValue also run a helper before recalculating. AutoCapitalInfo is a computed
 * summary. Two session properties write the same offset field.
 */
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : ATAS.Indicators.Indicator
    {
        #region Calculation

        /// <summary>
        /// The setter floors the value at 1, so 0 or -3 are stored as 1. The field is written and
        /// RecalculateValues runs only when the floored value differs from the stored one, so
        /// assigning the current value again costs nothing.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "最大观察K线数", GroupName = "信号", Order = 13)]
        [OFT.Attributes.Parameter]
        public int MaxLookaheadBars
        {
            get { return _maxLookaheadBars; }
            set { var v = value < 1 ? 1 : value; if (v != _maxLookaheadBars) { _maxLookaheadBars = v; RecalculateValues(); } }
        }

        #endregion

        // === Stop band filter ===

        [System.ComponentModel.DataAnnotations.Display(Name = "最小止损Ticks（0=关闭）", GroupName = "信号", Order = 14)]
        [OFT.Attributes.Parameter]
        public int MinStopTicks
        {
            // Floors at 0 instead of 1 because the display name marks 0 as the off value. A
            // negative input such as -5 is stored as 0, which is the same as switching the filter
            // off.
            get { return _minStopTicks; }
            set { var v = value < 0 ? 0 : value; if (v != _minStopTicks) { _minStopTicks = v; RecalculateValues(); } }
        }

        /// <summary>
        /// Clamped on its own, like MinStopTicks. Nothing here keeps MinStopTicks at or below
        /// MaxStopTicks, so a pair such as 20 and 10 is stored exactly as given. As with the
        /// minimum, 0 is the off value per the display name.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "最大止损Ticks（0=关闭）", GroupName = "信号", Order = 15)]
        [OFT.Attributes.Parameter]
        public int MaxStopTicks
        {
            get { return _maxStopTicks; }
            set { var v = value < 0 ? 0 : value; if (v != _maxStopTicks) { _maxStopTicks = v; RecalculateValues(); } }
        }

        /// <summary>
        /// Browsable(false) and EditorBrowsable(Never) hide this from the property grid and from
        /// IntelliSense, while the Parameter attribute keeps it a strategy parameter. Most of the
        /// run-mode settings below follow the same hidden pattern.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "策略运行模式", GroupName = "运行模式", Order = 1)]
        [OFT.Attributes.Parameter]
        public StrategyRunMode StrategyRunMode
        {
            get { return _strategyRunMode; }
            // ApplyRunModeSideEffects is called before RecalculateValues, so the recalculation
            // sees whatever that helper changes. Swapping the two calls would recalculate with the
            // old side effects still in place. Assigning the current mode skips both calls.
            set
            {
                if (_strategyRunMode == value)
                    return;

                _strategyRunMode = value;
                ApplyRunModeSideEffects();
                RecalculateValues();
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "回测执行模型", GroupName = "运行模式", Order = 2)]
        [OFT.Attributes.Parameter]
        public BacktestExecutionModel BacktestExecutionModel
        {
            // Enum values are stored without range checks, so any numeric value cast to
            // BacktestExecutionModel, including an undefined one, is accepted and triggers
            // RecalculateValues.
            get { return _backtestExecutionModel; }
            set
            {
                if (_backtestExecutionModel == value)
                    return;

                _backtestExecutionModel = value;
                RecalculateValues();
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "启用预测区间入场", GroupName = "运行模式", Order = 3)]
        [OFT.Attributes.Parameter]
        public bool UsePredictiveRangeEntry
        {
            // Plain boolean switch. A change stores the new value and calls RecalculateValues;
            // assigning the current value is ignored.
            get { return _usePredictiveRangeEntry; }
            set
            {
                if (_usePredictiveRangeEntry == value) return;
                _usePredictiveRangeEntry = value;
                RecalculateValues();
            }
        }

        /// <summary>
        /// Only Browsable(false) is applied here, with no EditorBrowsable attribute, so the
        /// property stays visible to code completion. Its display name marks it as informational.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "趋势K线Ticks（信息）", GroupName = "运行模式", Order = 4)]
        [OFT.Attributes.Parameter]
        public int TrendCandleTicks
        {
            get { return _trendCandleTicks; }
            set
            {
                // Math.Max(1, value) turns 0 or negatives into 1 before the equality check.
                // Setting 0 when the field already holds 1 is therefore a no-op.
                var v = Math.Max(1, value);
                if (v == _trendCandleTicks)
                    return;

                _trendCandleTicks = v;
                RecalculateValues();
            }
        }

        /// <summary>
        /// Same floor-at-1 rule and visibility attributes as TrendCandleTicks, applied to the
        /// reversal candle size.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "反转K线Ticks（信息）", GroupName = "运行模式", Order = 5)]
        [OFT.Attributes.Parameter]
        public int ReversalCandleTicks
        {
            get { return _reversalCandleTicks; }
            set
            {
                var v = Math.Max(1, value);
                if (v == _reversalCandleTicks)
                    return;

                _reversalCandleTicks = v;
                RecalculateValues();
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "预测入场偏移Ticks", GroupName = "运行模式", Order = 6)]
        [OFT.Attributes.Parameter]
        public int PredictiveEntryOffsetTicks
        {
            get { return _predictiveEntryOffsetTicks; }
            set
            {
                // Floor is 0 rather than 1, so a zero offset is a valid setting. For example, -2
                // is stored as 0.
                var v = Math.Max(0, value);
                if (v == _predictiveEntryOffsetTicks) return;
                _predictiveEntryOffsetTicks = v;
                RecalculateValues();
            }
        }

        /// <summary>
        /// Floors at 1, so an expiry of 0 or a negative bar count becomes 1 bar.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "预测订单失效K线数", GroupName = "运行模式", Order = 7)]
        [OFT.Attributes.Parameter]
        public int PredictiveOrderExpiryBars
        {
            get { return _predictiveOrderExpiryBars; }
            set
            {
                var v = Math.Max(1, value);
                if (v == _predictiveOrderExpiryBars) return;
                _predictiveOrderExpiryBars = v;
                RecalculateValues();
            }
        }

        /// <summary>
        /// The backing field name drops the word Order used in the property name. Any code that
        /// reads the field directly must use _cancelPredictiveOnOppositeBreak.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "反向突破时取消预测单", GroupName = "运行模式", Order = 8)]
        [OFT.Attributes.Parameter]
        public bool CancelPredictiveOrderOnOppositeBreak
        {
            get { return _cancelPredictiveOnOppositeBreak; }
            set { if (_cancelPredictiveOnOppositeBreak != value) { _cancelPredictiveOnOppositeBreak = value; RecalculateValues(); } }
        }

        /// <summary>
        /// Same guarded boolean pattern as the opposite-break flag. Only a real change reaches
        /// RecalculateValues.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "交易时段结束时取消预测单", GroupName = "运行模式", Order = 9)]
        [OFT.Attributes.Parameter]
        public bool CancelPredictiveOrderOnSessionEnd
        {
            get { return _cancelPredictiveOnSessionEnd; }
            set { if (_cancelPredictiveOnSessionEnd != value) { _cancelPredictiveOnSessionEnd = value; RecalculateValues(); } }
        }

        /// <summary>
        /// Third cancellation flag for predictive entries, with the same
        /// store-then-recalculate-on-change behaviour as the two above.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "过滤失效时取消预测单", GroupName = "运行模式", Order = 10)]
        [OFT.Attributes.Parameter]
        public bool CancelPredictiveOrderOnFilterInvalid
        {
            get { return _cancelPredictiveOnFilterInvalid; }
            set { if (_cancelPredictiveOnFilterInvalid != value) { _cancelPredictiveOnFilterInvalid = value; RecalculateValues(); } }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "预测入场最大滑点Ticks", GroupName = "运行模式", Order = 11)]
        [OFT.Attributes.Parameter]
        public int MaxPredictiveEntrySlippageTicks
        {
            // Floor 0, so a slippage limit of 0 ticks can be stored; negative inputs collapse to
            // 0.
            get { return _maxPredictiveEntrySlippageTicks; }
            set
            {
                var v = Math.Max(0, value);
                if (v == _maxPredictiveEntrySlippageTicks) return;
                _maxPredictiveEntrySlippageTicks = v;
                RecalculateValues();
            }
        }

        /// <summary>
        /// Display Order values 115 to 119 on this and the next four properties sort them after the
        /// run-mode items numbered 1 to 14 within the same group.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "预测入场订单类型", GroupName = "运行模式", Order = 115)]
        [OFT.Attributes.Parameter]
        public PredictiveEntryOrderType PredictiveEntryOrderType
        {
            get { return _predictiveEntryOrderType; }
            set
            {
                if (_predictiveEntryOrderType == value)
                    return;
                _predictiveEntryOrderType = value;
                RecalculateValues();
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "预测止损限价偏移Ticks", GroupName = "运行模式", Order = 116)]
        [OFT.Attributes.Parameter]
        public int PredictiveStopLimitOffsetTicks
        {
            // Compares the clamped value v rather than the raw input. A negative input therefore
            // counts as unchanged when the field is already 0.
            get { return _predictiveStopLimitOffsetTicks; }
            set
            {
                var v = Math.Max(0, value);
                if (_predictiveStopLimitOffsetTicks == v)
                    return;
                _predictiveStopLimitOffsetTicks = v;
                RecalculateValues();
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "预测量能/Delta范围", GroupName = "运行模式", Order = 117)]
        [OFT.Attributes.Parameter]
        public PredictiveVolumeDeltaScope PredictiveVolumeDeltaScope
        {
            // Enum stored as given with no validation. Only a change calls RecalculateValues.
            get { return _predictiveVolumeDeltaScope; }
            set
            {
                if (_predictiveVolumeDeltaScope == value)
                    return;
                _predictiveVolumeDeltaScope = value;
                RecalculateValues();
            }
        }

        /// <summary>
        /// Like the trend and reversal tick sizes, this is hidden only by Browsable(false). The
        /// value is floored at 0, so a zero buffer is allowed.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "反向突破缓冲Ticks", GroupName = "运行模式", Order = 118)]
        [OFT.Attributes.Parameter]
        public int OppositeBreakBufferTicks
        {
            get { return _oppositeBreakBufferTicks; }
            set
            {
                var v = Math.Max(0, value);
                if (_oppositeBreakBufferTicks == v)
                    return;
                _oppositeBreakBufferTicks = v;
                RecalculateValues();
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "成交后验证失败强平（C5足迹）", GroupName = "运行模式", Order = 119)]
        [OFT.Attributes.Parameter]
        public bool PostFillValidationExit
        {
            // Boolean guarded by an equality check. Turning it on or off recalculates, while
            // re-assigning the same state does not.
            get { return _postFillValidationExit; }
            set
            {
                if (_postFillValidationExit == value) return;
                _postFillValidationExit = value;
                RecalculateValues();
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "预测足迹模式", GroupName = "运行模式", Order = 12)]
        [OFT.Attributes.Parameter]
        public PredictiveFootprintMode PredictiveFootprintMode
        {
            // Enum setting for predictive footprint handling, stored unvalidated and followed by
            // RecalculateValues on change.
            get { return _predictiveFootprintMode; }
            set
            {
                if (_predictiveFootprintMode == value) return;
                _predictiveFootprintMode = value;
                RecalculateValues();
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "显示预测挂单卡片", GroupName = "运行模式", Order = 13)]
        [OFT.Attributes.Parameter]
        public bool ShowPredictivePendingCards
        {
            // Calls RequestChartRedrawSafe instead of RecalculateValues. Toggling it only asks for
            // a redraw, and values already computed are left as they are.
            get { return _showPredictivePendingCards; }
            set
            {
                if (_showPredictivePendingCards == value)
                    return;
                _showPredictivePendingCards = value;
                RequestChartRedrawSafe();
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DataAnnotations.Display(Name = "显示已取消预测卡片", GroupName = "运行模式", Order = 14)]
        [OFT.Attributes.Parameter]
        public bool ShowCancelledPredictiveCards
        {
            // Same redraw-only behaviour as ShowPredictivePendingCards. Changing it leaves
            // calculated data untouched.
            get { return _showCancelledPredictiveCards; }
            set
            {
                if (_showCancelledPredictiveCards == value)
                    return;
                _showCancelledPredictiveCards = value;
                RequestChartRedrawSafe();
            }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "出场模式", GroupName = "出场模式", Order = 15)]
        [OFT.Attributes.Parameter]
        public ExitMode ExitMode
        {
            // Enum with no clamping. A change of exit mode stores the value and calls
            // RecalculateValues.
            get { return _exitMode; }
            set { if (value != _exitMode) { _exitMode = value; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "反向K线数量要求", GroupName = "出场模式", Order = 16)]
        [OFT.Attributes.Parameter]
        public int ReversalCandlesRequired
        {
            // Floors at 1, so at least one reversal candle is always required. For example, 0 is
            // stored as 1.
            get { return _reversalCandlesRequired; }
            set { var v = value < 1 ? 1 : value; if (v != _reversalCandlesRequired) { _reversalCandlesRequired = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "移动止损Ticks", GroupName = "出场模式", Order = 17)]
        [OFT.Attributes.Parameter]
        public int TrailingStopTicks
        {
            // Floors at 1 tick. A trailing distance of 0 or less is stored as 1.
            get { return _trailingStopTicks; }
            set { var v = value < 1 ? 1 : value; if (v != _trailingStopTicks) { _trailingStopTicks = v; RecalculateValues(); } }
        }

        #region Entry Params

        /// <summary>
        /// Unlike its neighbours, this has no Display or Parameter attribute, only the two hiding
        /// attributes. The setter floors it at 0 and recalculates on change.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public int EntryBarBuffer
        {
            get { return _entryBarBuffer; }
            set { var v = value < 0 ? 0 : value; if (v != _entryBarBuffer) { _entryBarBuffer = v; RecalculateValues(); } }
        }

        #endregion

        #region Order Execution Params

        [System.ComponentModel.DataAnnotations.Display(Name = "基础手数", GroupName = "下单执行", Order = 20)]
        [OFT.Attributes.Parameter]
        public int LotSize
        {
            // Floors at 1, so the base size is never zero or negative. For example, -4 is stored
            // as 1.
            get { return _lotSize; }
            set { var v = value < 1 ? 1 : value; if (v != _lotSize) { _lotSize = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "最大持仓手数（0=不限制）", GroupName = "下单执行", Order = 21)]
        [OFT.Attributes.Parameter]
        public int MaxPositionLots
        {
            // Floor is 0, which the display name marks as no limit. A negative cap is stored as 0.
            get { return _maxPositionLots; }
            set { var v = value < 0 ? 0 : value; if (v != _maxPositionLots) { _maxPositionLots = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "保本触发Ticks（0=关闭）", GroupName = "下单执行", Order = 22)]
        [System.ComponentModel.DataAnnotations.Range(0, 9999)]
        [OFT.Attributes.Parameter]
        public int BreakEvenTicks
        {
            // The Range(0, 9999) attribute declares an upper bound, but the setter only enforces
            // the lower one. An assignment of 20000 is stored unchanged.
            get { return _breakEvenTicks; }
            set { var v = value < 0 ? 0 : value; if (v != _breakEvenTicks) { _breakEvenTicks = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "保本追加Ticks", GroupName = "下单执行", Order = 23)]
        [System.ComponentModel.DataAnnotations.Range(0, 9999)]
        [OFT.Attributes.Parameter]
        public int BreakEvenTicksAddition
        {
            // Same lower-only clamping as BreakEvenTicks, so values above the declared range of
            // 9999 pass through the setter.
            get { return _breakEvenTicksAddition; }
            set { var v = value < 0 ? 0 : value; if (v != _breakEvenTicksAddition) { _breakEvenTicksAddition = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "保本最小止损距离Ticks", GroupName = "下单执行", Order = 24)]
        [System.ComponentModel.DataAnnotations.Range(0, 9999)]
        [OFT.Attributes.Parameter]
        public int BreakEvenMinStopDistanceTicks
        {
            // Floors at 0 with the same declared Range(0, 9999). Only the lower bound is applied
            // in code.
            get { return _breakEvenMinStopDistanceTicks; }
            set { var v = value < 0 ? 0 : value; if (v != _breakEvenMinStopDistanceTicks) { _breakEvenMinStopDistanceTicks = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "每Tick价格（$/tick/合约）", GroupName = "下单执行", Order = 25)]
        [OFT.Attributes.Parameter]
        public decimal PricePerTick
        {
            get { return _pricePerTick; }
            // The raw input is compared before it is clamped, and any value at or below zero is
            // stored as 0.01. For example, if the field holds 0.01 and -5 is assigned, the
            // comparison sees a change, stores 0.01 again, and still calls RecalculateValues.
            set { if (value != _pricePerTick) { _pricePerTick = value <= 0m ? 0.01m : value; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "自动识别Tick价值", GroupName = "下单执行", Order = 26)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public bool AutoDetectTickValue
        {
            get { return _autoDetectTickValue; }
            // On any change, true or false alike, TryAutoDetectTickValue runs first and
            // RecalculateValues second. Recalculation therefore happens after any detection result
            // has been applied.
            set { if (value != _autoDetectTickValue) { _autoDetectTickValue = value; TryAutoDetectTickValue(); RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "止损订单类型", GroupName = "下单执行", Order = 27)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public ProtectiveStopOrderType SlOrderType
        {
            // Enum for the protective stop order kind, stored unvalidated and followed by
            // RecalculateValues when it changes.
            get { return _slOrderType; }
            set { if (value != _slOrderType) { _slOrderType = value; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "止盈订单类型", GroupName = "下单执行", Order = 28)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public ProtectiveTargetOrderType TpOrderType
        {
            // Counterpart of SlOrderType for the target order, with the same change-guarded store
            // and recalculation.
            get { return _tpOrderType; }
            set { if (value != _tpOrderType) { _tpOrderType = value; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "两次入场最小间隔Bar", GroupName = "下单执行", Order = 29)]
        [OFT.Attributes.Parameter]
        public int MinBarsBetweenEntries
        {
            // Floors at 0, so back-to-back entries with no bar gap are allowed; a negative gap is
            // stored as 0.
            get { return _minBarsBetweenEntries; }
            set { var v = value < 0 ? 0 : value; if (v != _minBarsBetweenEntries) { _minBarsBetweenEntries = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "实时统计仅用券商成交", GroupName = "下单执行", Order = 30)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public bool LiveStatsUseBrokerFillsOnly
        {
            // Boolean with the standard guard. Only a change stores it and calls
            // RecalculateValues.
            get { return _liveStatsUseBrokerFillsOnly; }
            set { if (value != _liveStatsUseBrokerFillsOnly) { _liveStatsUseBrokerFillsOnly = value; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "同K线成交策略", GroupName = "下单执行", Order = 31)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public SameBarFillPolicy SameBarFillPolicy
        {
            // Enum stored as given. The equality guard means re-selecting the current policy does
            // nothing.
            get { return _sameBarFillPolicy; }
            set { if (value != _sameBarFillPolicy) { _sameBarFillPolicy = value; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "OCO模式", GroupName = "下单执行", Order = 32)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public OcoMode OcoMode
        {
            // Enum stored as given, with RecalculateValues called only when the mode changes.
            get { return _ocoMode; }
            set { if (value != _ocoMode) { _ocoMode = value; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "启用健康检查", GroupName = "下单执行", Order = 33)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public bool EnableHealthCheck
        {
            // Boolean switch for health checking. The interval in the next property is stored
            // whether this is on or off.
            get { return _enableHealthCheck; }
            set { if (value != _enableHealthCheck) { _enableHealthCheck = value; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "健康检查间隔（秒）", GroupName = "下单执行", Order = 34)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public int HealthCheckIntervalSeconds
        {
            // Floors at 1 second, so an interval of 0 or less becomes 1.
            get { return _healthCheckIntervalSeconds; }
            set { var v = value < 1 ? 1 : value; if (v != _healthCheckIntervalSeconds) { _healthCheckIntervalSeconds = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "等待空仓超时（秒）", GroupName = "下单执行", Order = 35)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public int WaitingFlatTimeoutSeconds
        {
            // Floors at 1 second. For example, 0 is stored as 1, so the timeout can never be zero.
            get { return _waitingFlatTimeoutSeconds; }
            set { var v = value < 1 ? 1 : value; if (v != _waitingFlatTimeoutSeconds) { _waitingFlatTimeoutSeconds = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "提交平仓超时（秒）", GroupName = "下单执行", Order = 36)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public int ExitSubmittedTimeoutSeconds
        {
            // Same 1-second floor as the other timeouts.
            get { return _exitSubmittedTimeoutSeconds; }
            set { var v = value < 1 ? 1 : value; if (v != _exitSubmittedTimeoutSeconds) { _exitSubmittedTimeoutSeconds = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "最大强平重试次数", GroupName = "下单执行", Order = 37)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public int MaxFlattenRetries
        {
            // Floor is 0 rather than 1, so zero retries is a valid stored value; negative inputs
            // become 0.
            get { return _maxFlattenRetries; }
            set { var v = value < 0 ? 0 : value; if (v != _maxFlattenRetries) { _maxFlattenRetries = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "启动时强平未知仓位", GroupName = "下单执行", Order = 38)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public bool FlattenUnknownPositionOnStartup
        {
            // Boolean with the standard change guard followed by RecalculateValues.
            get { return _flattenUnknownPositionOnStartup; }
            set { if (value != _flattenUnknownPositionOnStartup) { _flattenUnknownPositionOnStartup = value; RecalculateValues(); } }
        }

        #endregion

        #region Risk Management

        [System.ComponentModel.DataAnnotations.Display(Name = "日内最大亏损（$，0=关闭）", GroupName = "风险管理", Order = 30)]
        [OFT.Attributes.Parameter]
        public decimal DailyMaxLoss
        {
            get { return _dailyMaxLoss; }
            // Clamps first, then compares, so a negative input when the field is already 0 is
            // treated as unchanged. Per the display name, 0 turns the limit off.
            set { var v = value < 0m ? 0m : value; if (v != _dailyMaxLoss) { _dailyMaxLoss = v; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "初始资金（$）", GroupName = "风险管理", Order = 31)]
        [OFT.Attributes.Parameter]
        public decimal InitialCapital
        {
            get { return _initialCapital; }
            // Compares the raw input, then stores it clamped to 0. A negative input when the field
            // is 0 therefore still calls RecalculateValues.
            set { if (value != _initialCapital) { _initialCapital = value < 0m ? 0m : value; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "每合约保证金（$）", GroupName = "风险管理", Order = 32)]
        [OFT.Attributes.Parameter]
        public decimal MarginPerContract
        {
            get { return _marginPerContract; }
            // Same compare-then-clamp order as InitialCapital, with negative margins stored as 0.
            set { if (value != _marginPerContract) { _marginPerContract = value < 0m ? 0m : value; RecalculateValues(); } }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "自动资金信息（只读）", GroupName = "风险管理", Order = 33)]
        [OFT.Attributes.Parameter]
        public string AutoCapitalInfo
        {
            // Builds the text from the three fields, adding each one only when it is positive and
            // joining them with a spaced bar. For example, capital 25000, margin 0 and tick value
            // 12.5 give "Capital: $25000  |  Tick$: $12.5". Capital and margin are rounded by F0,
            // while the tick value keeps its decimal digits. If none is positive, the text is "Not
            // detected".
            get
            {
                var parts = new List<string>();
                if (_initialCapital > 0m) parts.Add($"Capital: ${_initialCapital:F0}");
                if (_marginPerContract > 0m) parts.Add($"Margin: ${_marginPerContract:F0}");
                if (_pricePerTick > 0m) parts.Add($"Tick$: ${_pricePerTick}");
                return parts.Count > 0 ? string.Join("  |  ", parts) : "Not detected";
            }
            // Assignments are discarded, so a persisted or typed value never overrides the
            // computed text.
            set { /* read-only */ }
        }

        #endregion

        [System.ComponentModel.DataAnnotations.Display(Name = "时段墙UTC偏移", GroupName = "交易时段（GMT+8）", Order = 38, Description = "下方 HH:mm 使用固定 UTC 偏移。可点「应用ES时段预设」从美东 ES 时段填充。")]
        [OFT.Attributes.Parameter]
        public SessionUtcOffsetHours SessionWallUtcOffset
        {
            get { return _sessionWallUtcOffset; }
            set
            {
                // A change stores the new offset, sets _sessionDisplayTz to null, and then calls
                // RecalculateValues. The null reset happens before recalculation, so that
                // recalculation does not run with a _sessionDisplayTz left over from the old
                // offset.
                if (value == _sessionWallUtcOffset)
                    return;
                _sessionWallUtcOffset = value;
                _sessionDisplayTz = null;
                RecalculateValues();
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [OFT.Attributes.Parameter]
        public string SessionDisplayTimezoneId
        {
            // String view of the same _sessionWallUtcOffset field. The getter formats the offset
            // as a label through TradingSessionPresets, and the setter accepts an identifier
            // string and parses it back into an offset.
            get { return TradingSessionPresets.FormatUtcOffsetLabel(_sessionWallUtcOffset); }
            set
            {
                // Null, empty or whitespace input leaves the current offset untouched instead of
                // being parsed.
                if (string.IsNullOrWhiteSpace(value))
                    return;

                // TryParseLegacyTimezoneId maps the string to a SessionUtcOffsetHours value. If
                // the parsed offset equals the current one, nothing changes and _sessionDisplayTz
                // is left as it is.
                var off = TradingSessionPresets.TryParseLegacyTimezoneId(value);
                if (off == _sessionWallUtcOffset)
                    return;

                // Writes the same field as SessionWallUtcOffset and clears _sessionDisplayTz in
                // the same way. Unlike that property, this setter does not call RecalculateValues.
                _sessionWallUtcOffset = off;
                _sessionDisplayTz = null;
            }
        }
    }
}
