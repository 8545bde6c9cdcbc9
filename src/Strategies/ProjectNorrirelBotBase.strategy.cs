/*
 * Holds the user-facing parameters of a trading strategy built on the ATAS indicator base, plus
 * its startup work and its reaction to broker position and order events. Parameter setters clamp
 * their input and then trigger a chart redraw, a full recalculation or a window rebuild; several
 * hidden boolean parameters act as one-shot buttons that run an action and fall back to false.
 * OnInitialize checks the license first and sets up plots and windows only when it is valid.
 * SyncStartupState detects the chart type once, cancels leftover protection orders and flags any
 * pre-existing position. OnPositionChanged and OnOrderChanged then drive the shared trade state
 * held in _tradeState, _liveTrade, the active stop and target orders, and _liveOrderPending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using ATAS.Strategies;
using OFT.Attributes;

namespace ATAS.Strategies
{
    /// <summary>
    /// Base class for the Sollarex strategy.
    /// </summary>
    public abstract partial class SollarexBotBase : Indicator
    {
        #region Parameters

        [Display(Name = "统计显示模式", GroupName = "显示", Order = 10)]
        [Parameter]
        public StatsDisplayMode StatsDisplayMode
        {
            get => _statsDisplayMode;
            // Returning on an unchanged value means a redraw is requested only on a real change.
            set { if (_statsDisplayMode == value) return; _statsDisplayMode = value; RequestChartRedrawSafe(); }
        }

        [Display(Name = "统计窗口模式", GroupName = "显示", Order = 11)]
        [Parameter]
        public StatsWindowMode StatsWindowMode
        {
            get => _statsWindowMode;
            // A new window mode rebuilds the floating statistics window instead of only redrawing
            // the chart.
            set { if (_statsWindowMode == value) return; _statsWindowMode = value; RecreateFloatWindow(); }
        }

        [Display(Name = "绘制延迟足迹(Footprint)标记", GroupName = "足迹过滤", Order = 187)]
        [Parameter]
        public bool DrawDelayedFootprintMarkers
        {
            get => _drawDelayedFootprintMarkers;
            set { if (_drawDelayedFootprintMarkers == value) return; _drawDelayedFootprintMarkers = value; RequestChartRedrawSafe(); }
        }

        [Display(Name = "允许延迟足迹(Footprint)入场", GroupName = "足迹过滤", Order = 188)]
        [Parameter]
        public bool AllowDelayedFootprintEntry
        {
            get => _allowDelayedFootprintEntry;
            set { if (_allowDelayedFootprintEntry == value) return; _allowDelayedFootprintEntry = value; RequestChartRedrawSafe(); }
        }

        [Display(Name = "最大延迟入场偏差Ticks", GroupName = "足迹过滤", Order = 189)]
        [Range(0, 100)]
        [Parameter]
        public int MaxDelayedEntryDeviationTicks
        {
            get => _maxDelayedEntryDeviationTicks;
            set
            {
                // The setter clamps the value as well as the Range attribute, so code that assigns
                // 150 stores 100 and code that assigns -5 stores 0.
                int v = Math.Max(0, Math.Min(100, value));
                if (_maxDelayedEntryDeviationTicks == v) return;
                _maxDelayedEntryDeviationTicks = v;
                RequestChartRedrawSafe();
            }
        }

        [Display(Name = "标签颜色", GroupName = "显示", Order = 100)]
        [Parameter] public Color LabelColor { get; set; }

        [Display(Name = "标签字号", GroupName = "显示", Order = 101)]
        [Parameter] public int LabelSize { get; set; }

        [Display(Name = "权益曲线", GroupName = "显示", Order = 102)]
        [Parameter]
        public EquityCurveDisplayMode EquityCurveDisplay
        {
            get => _equityCurveDisplay;
            set
            {
                if (value == _equityCurveDisplay) return;
                _equityCurveDisplay = value;
                // Unlike the display-only toggles, this change re-lays out the equity curve and
                // then recalculates every bar.
                ApplyEquityCurveLayout();
                RecalculateValues();
            }
        }

        /// <summary>
        /// The VWAP colours and the arrow colours are copied onto their series in OnInitialize.
        /// </summary>
        [Display(Name = "VWAP线颜色（hex）", GroupName = "Drawing", Order = 103)]
        [Parameter] public Color VwapLineColor { get; set; }

        [Display(Name = "VWAP带颜色（hex）", GroupName = "Drawing", Order = 104)]
        [Parameter] public Color VwapBandColor { get; set; }

        [Display(Name = "做多箭头颜色（hex）", GroupName = "Drawing", Order = 105)]
        [Parameter] public Color LongArrowColor { get; set; }

        [Display(Name = "做空箭头颜色（hex）", GroupName = "Drawing", Order = 106)]
        [Parameter] public Color ShortArrowColor { get; set; }

        /// <summary>
        /// The three trade-line colours are copied onto the long and short entry, stop and target
        /// series in OnInitialize.
        /// </summary>
        [Display(Name = "入场线颜色（hex）", GroupName = "Drawing", Order = 107)]
        [Parameter] public Color EntryLineColor { get => field; set => field = value; }

        [Display(Name = "止损线颜色（hex）", GroupName = "Drawing", Order = 108)]
        [Parameter] public Color SlLineColor { get => field; set => field = value; }

        [Display(Name = "止盈线颜色（hex）", GroupName = "Drawing", Order = 109)]
        [Parameter] public Color TpLineColor { get => field; set => field = value; }

        [Display(Name = "交易线宽", GroupName = "显示", Order = 110)]
        [Parameter]
        public int TradeLineWidth
        {
            get => _tradeLineWidth;
            // The width is clamped to 1..5, so 0 becomes 1 and 8 becomes 5, and a recalculation
            // runs only when the clamped value differs from the stored one.
            set { int v = value < 1 ? 1 : (value > 5 ? 5 : value); if (v != _tradeLineWidth) { _tradeLineWidth = v; RecalculateValues(); } }
        }

        [Display(Name = "线段长度（bar）", GroupName = "显示", Order = 111)]
        [Parameter]
        public int LineLength
        {
            get => _lineLength;
            // There is a lower bound of one bar and no upper bound.
            set { int v = value < 1 ? 1 : value; if (v != _lineLength) { _lineLength = v; RecalculateValues(); } }
        }

        [Display(Name = "显示交易线", GroupName = "显示", Order = 112)]
        [Parameter]
        public bool ShowTradeLines
        {
            get => _showTradeLines;
            // Trade-line visibility also feeds the equity curve layout, so the layout is reapplied
            // before the recalculation.
            set { if (value != _showTradeLines) { _showTradeLines = value; ApplyEquityCurveLayout(); RecalculateValues(); } }
        }

        [Display(Name = "显示交易标签", GroupName = "显示", Order = 113)]
        [Parameter]
        public bool ShowTradeLabels
        {
            get => _showTradeLabels;
            // The card and label toggles below only change drawing, so they request a redraw and
            // never a recalculation.
            set { if (value != _showTradeLabels) { _showTradeLabels = value; RequestChartRedrawSafe(); } }
        }

        [Display(Name = "显示历史交易卡", GroupName = "显示", Order = 114)]
        [Parameter]
        public bool ShowHistoricalTradeCards { get => _showHistoricalTradeCards; set { if (value != _showHistoricalTradeCards) { _showHistoricalTradeCards = value; RequestChartRedrawSafe(); } } }

        [Display(Name = "显示实时交易卡", GroupName = "显示", Order = 115)]
        [Parameter]
        public bool ShowLiveTradeCards { get => _showLiveTradeCards; set { if (value != _showLiveTradeCards) { _showLiveTradeCards = value; RequestChartRedrawSafe(); } } }

        [Display(Name = "显示持仓卡", GroupName = "显示", Order = 116)]
        [Parameter]
        public bool ShowOpenTradeCards { get => _showOpenTradeCards; set { if (value != _showOpenTradeCards) { _showOpenTradeCards = value; RequestChartRedrawSafe(); } } }

        [Display(Name = "显示平仓卡", GroupName = "显示", Order = 117)]
        [Parameter]
        public bool ShowClosedTradeCards { get => _showClosedTradeCards; set { if (value != _showClosedTradeCards) { _showClosedTradeCards = value; RequestChartRedrawSafe(); } } }

        /// <summary>
        /// Negative counts become 0, and 0 itself is accepted.
        /// </summary>
        [Display(Name = "最大可见交易卡数", GroupName = "显示", Order = 118)]
        [Parameter]
        public int MaxVisibleTradeCards { get => _maxVisibleTradeCards; set { int v = value < 0 ? 0 : value; if (v != _maxVisibleTradeCards) { _maxVisibleTradeCards = v; RequestChartRedrawSafe(); } } }

        [Display(Name = "交易卡详情", GroupName = "显示", Order = 119)]
        [Parameter]
        public AnnotationDetailMode TradeCardDetail { get => _tradeCardDetail; set { if (value != _tradeCardDetail) { _tradeCardDetail = value; RequestChartRedrawSafe(); } } }

        [Display(Name = "卡片显示模型价/成交价", GroupName = "显示", Order = 120)]
        [Parameter]
        public bool ShowModelVsFillOnCards { get => _showModelVsFillOnCards; set { if (value != _showModelVsFillOnCards) { _showModelVsFillOnCards = value; RequestChartRedrawSafe(); } } }

        [Display(Name = "显示歧义成交标记", GroupName = "显示", Order = 121)]
        [Parameter]
        public bool ShowAmbiguousMarker { get => _showAmbiguousMarker; set { if (value != _showAmbiguousMarker) { _showAmbiguousMarker = value; RequestChartRedrawSafe(); } } }

        [Display(Name = "拥挤时自动紧凑", GroupName = "显示", Order = 122)]
        [Parameter]
        public bool AutoCompactWhenCrowded { get => _autoCompactWhenCrowded; set { if (value != _autoCompactWhenCrowded) { _autoCompactWhenCrowded = value; RequestChartRedrawSafe(); } } }

        /// <summary>
        /// The threshold is at least 1, so a setting of 0 or below is stored as 1.
        /// </summary>
        [Display(Name = "自动紧凑阈值", GroupName = "显示", Order = 123)]
        [Parameter]
        public int AutoCompactThreshold { get => _autoCompactThreshold; set { int v = value < 1 ? 1 : value; if (v != _autoCompactThreshold) { _autoCompactThreshold = v; RequestChartRedrawSafe(); } } }

        // Per-contract, one-side commission/fee parameters.
        [Display(Name = "佣金/合约/单边($)", GroupName = "显示", Order = 124)]
        [Parameter]
        public decimal CommissionPerContractPerSideUsd
        {
            get => _commissionPerContractPerSideUsd;
            set
            {
                // Negative fees are clamped to 0. Because a fee change alters computed results, it
                // triggers a full recalculation rather than a redraw.
                decimal v = value < 0m ? 0m : value;
                if (_commissionPerContractPerSideUsd == v) return;
                _commissionPerContractPerSideUsd = v;
                RecalculateValues();
            }
        }

        [Display(Name = "交易所费用/合约/单边($)", GroupName = "显示", Order = 125)]
        [Parameter]
        public decimal ExchangeFeesPerContractPerSideUsd
        {
            get => _exchangeFeesPerContractPerSideUsd;
            set
            {
                // This uses the same clamping and recalculation as the commission parameter.
                decimal v = value < 0m ? 0m : value;
                if (_exchangeFeesPerContractPerSideUsd == v) return;
                _exchangeFeesPerContractPerSideUsd = v;
                RecalculateValues();
            }
        }

        /// <summary>
        /// The export and reconciliation settings below are hidden from the property grid by
        /// Browsable(false), yet they still carry [Parameter].
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public bool ExportCompareTradesCsv
        {
            get => _exportCompareTradesCsv;
            set => _exportCompareTradesCsv = value;
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string CompareTradesExportFolder
        {
            get => _compareTradesExportFolder;
            // Null is normalised to an empty string, so readers of this and the other string
            // settings never receive null.
            set => _compareTradesExportFolder = value ?? "";
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public bool ExportReconciliationDataBundle
        {
            get => _exportReconciliationDataBundle;
            set => _exportReconciliationDataBundle = value;
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string ReconciliationBatchId
        {
            get => _reconciliationBatchId;
            set => _reconciliationBatchId = value ?? "";
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string ReconciliationSymbol
        {
            get => _reconciliationSymbol;
            set => _reconciliationSymbol = value ?? "";
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string ReconciliationChartType
        {
            get => _reconciliationChartType;
            set => _reconciliationChartType = value ?? "";
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public int ReconciliationPeriodDays
        {
            get => _reconciliationPeriodDays;
            // Negative day counts are stored as 0.
            set => _reconciliationPeriodDays = Math.Max(0, value);
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public bool ExportReconciliationNow
        {
            get => _exportReconciliationNow;
            set
            {
                // One-shot: a manual export runs and the value goes back to false at once.
                if (!value) { _exportReconciliationNow = false; return; }
                // _exportReconciliationNow reads true only while the export call runs, with
                // forceManual set.
                _exportReconciliationNow = true;
                RunReconciliationExport(forceManual: true);
                _exportReconciliationNow = false;
            }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string ReconciliationExportLastResult
        {
            get => _reconciliationExportLastResult;
            // The private setter means only this class writes the result text.
            private set => _reconciliationExportLastResult = value ?? "";
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string ParameterDocumentCsvPath
        {
            get => _parameterDocumentCsvPath;
            set => _parameterDocumentCsvPath = value ?? "";
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public bool ApplyParameterDocumentCsvNow
        {
            get => _applyParameterDocumentCsvNow;
            set
            {
                // One-shot: the CSV at ParameterDocumentCsvPath is applied, its message kept, and
                // the value goes back to false at once.
                if (!value) { _applyParameterDocumentCsvNow = false; return; }
                _applyParameterDocumentCsvNow = true;
                // The stored result is the local time as HH:mm:ss, then OK or FAIL, then the
                // message returned by TryApplyParameterDocumentCsv.
                var ok = TryApplyParameterDocumentCsv(ParameterDocumentCsvPath, out var message);
                ParameterDocumentCsvLastResult = $"{DateTime.Now:HH:mm:ss} | {(ok ? "OK" : "FAIL")} | {message}";
                _applyParameterDocumentCsvNow = false;
            }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string ParameterDocumentCsvLastResult
        {
            get => _parameterDocumentCsvLastResult;
            private set => _parameterDocumentCsvLastResult = value ?? "";
        }

        [Browsable(false)]
        [Display(Name = "参数库目录", GroupName = "参数库", Order = 300,
                 Description = "参数库根目录。默认：Documents\\\\sollarex_param_vault")]
        [Parameter]
        public string ParamVaultFolder
        {
            get => _paramVaultFolder;
            set => _paramVaultFolder = value ?? "";
        }

        [Browsable(false)]
        [Display(Name = "打开参数库", GroupName = "参数库", Order = 301,
                 Description = "打开参数库浏览浮窗。")]
        [Parameter]
        public bool OpenParamVaultNow
        {
            get => _openParamVaultNow;
            set
            {
                // This is a one-shot button like the export flags. After opening the vault window
                // it also requests a full recalculation.
                if (!value) { _openParamVaultNow = false; return; }
                _openParamVaultNow = true;
                ShowParamVaultWindow();
                _openParamVaultNow = false;
                RecalculateValues();
            }
        }

        [Browsable(false)]
        [Display(Name = "打开参数库文件夹", GroupName = "参数库", Order = 302,
                 Description = "在资源管理器中打开参数库文件夹。")]
        [Parameter]
        public bool OpenParamVaultFolder
        {
            get => _openParamVaultFolder;
            set
            {
                // This is one-shot as well: it opens the folder, resets to false and then
                // recalculates.
                if (!value) { _openParamVaultFolder = false; return; }
                _openParamVaultFolder = true;
                OpenParamVaultFolderInExplorer();
                _openParamVaultFolder = false;
                RecalculateValues();
            }
        }

        [Browsable(false)]
        [Display(Name = "最近参数库操作结果", GroupName = "参数库", Order = 303)]
        [Parameter]
        public string ParamVaultLastResult
        {
            get => _paramVaultLastResult;
            private set => _paramVaultLastResult = value ?? "";
        }

        [Browsable(false)]
        [Display(Name = "报告导出目录", GroupName = "回测报告", Order = 400,
                 Description = "回测包导出目录。默认与对账导出目录相同。")]
        [Parameter]
        public string BacktestReportExportFolder
        {
            get => _backtestReportExportFolder;
            set => _backtestReportExportFolder = value ?? "";
        }

        [Browsable(false)]
        [Display(Name = "最近报告导出", GroupName = "回测报告", Order = 401)]
        [Parameter]
        public string BacktestReportLastExport
        {
            get => _backtestReportLastExport;
            private set => _backtestReportLastExport = value ?? "";
        }

        /// <summary>优化模式下跳过重诊断和每bar投影缓冲，避免计算开销（模拟模式仍生成完整诊断）</summary>
        private bool SkipFootprintHotPathDiagnostics => _silentBacktestMode || _paramSearchActive;

        /// <summary>
        /// Every read of the trade state resolves through the single authoritative owner <see cref="_tradeState"/>.
        /// </summary>
        private TradeRuntimeState _runtimeState => _tradeState.State;

        /// <summary>
        /// State-owner's last-transition timestamp.
        /// </summary>
        private DateTime _stateChangedUtc => _tradeState.StateChangedUtc;


        /// <summary>
        /// 活跃图表类型探测：
        ///   1. 读取 TimeFrame 文本匹配 "Range" / "Renko" / "RNG"
        ///   2. 兜底：反射探测 TimeFrame 对象的属性
        /// 失败时保留默认 Tick 模式（RangeSize=0，IsRangeChart=false）
        /// </summary>
        private void DetectChartType()
        {
            // Detection runs once. Every path through the try sets _chartTypeDetected, except a
            // null ChartInfo, which returns early so that a later call tries again.
            if (_chartTypeDetected) return;

            try
            {
                var ci = ChartInfo;
                if (ci == null) return;

                var tf = ci.TimeFrame;
                var tfText = tf?.ToString() ?? "(null)";
                var tfTextUpper = tfText.ToUpperInvariant();

                // The match is case-insensitive because the text was upper-cased; any of the three
                // keywords anywhere in the text marks a range chart.
                _isRangeChart = tfTextUpper.Contains("RANGE") || tfTextUpper.Contains("RENKO") || tfTextUpper.Contains("RNG");

                _rangeSize = 0;
                // The pattern takes the digits that come right before a keyword, with optional
                // spaces. Text containing "12 RANGE" or "12RANGE" gives _rangeSize = 12.
                var rngMatch = System.Text.RegularExpressions.Regex.Match(tfTextUpper, @"(\d+)\s*(RANGE|RENKO|RNG)");
                if (rngMatch.Success && int.TryParse(rngMatch.Groups[1].Value, out var rs)) _rangeSize = rs;

                if (tf != null)
                {
                    // As a fallback, every public instance property of the TimeFrame object is
                    // read as a string and scanned for the same keywords.
                    var tfProps = tf.GetType().GetProperties(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    foreach (var p in tfProps)
                    {
                        // Each property has its own try, so a getter that throws skips only that
                        // property and the scan goes on.
                        try
                        {
                            var val = p.GetValue(tf)?.ToString() ?? "";
                            var valUpper = val.ToUpperInvariant();

                            if (valUpper.Contains("RANGE") || valUpper.Contains("RENKO") || valUpper.Contains("RNG"))
                                _isRangeChart = true;

                            // A size is taken from properties only while none has been found yet.
                            // A value from the regex is therefore kept, and the first integer
                            // parsed from a property named like Value, Period or Range is used. A
                            // parsed 0 or negative value leaves the search open.
                            if (_rangeSize <= 0)
                            {
                                if (p.Name.Contains("Value", StringComparison.OrdinalIgnoreCase) ||
                                    p.Name.Contains("Period", StringComparison.OrdinalIgnoreCase) ||
                                    p.Name.Contains("Range", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (int.TryParse(val, out var v)) _rangeSize = v;
                                }
                            }
                        }
                        catch { }
                    }
                }

                _chartTypeDetected = true;
            }
            catch (Exception)
            {
                // On any failure the detector falls back to a non-range chart with size 0 and
                // still marks detection done, so it does not retry.
                _isRangeChart = false;
                _rangeSize = 0;
                _chartTypeDetected = true;
            }
        }

        private bool ShouldMonitorTrade(int bar)
        {
            // A trade is monitored only on bars after its entry bar. With EntryBar 100, bar 100
            // returns false and bar 101 returns true.
            if (_liveTrade == null)
                return false;

            return bar > _liveTrade.EntryBar;
        }

        private bool ShouldMonitorOptionalExits(int bar)
        {
            // Unlike ShouldMonitorTrade, this ignores the bar, so optional exits are checked on
            // the entry bar too.
            return _liveTrade != null;
        }

        #endregion

        #region Initialise

        protected override void OnInitialize()
        {
            // The license is checked before base.OnInitialize. With an invalid license, the
            // pending entry, the pending flag and the live trade are cleared, the state is reset
            // to Flat, and no plots, sessions or windows are set up.
            _license = SafeValidateLicense(LicenseKey);
            LogStrategy($"[License] {_license.Message}");

            if (!_license.IsValid)
            {
                _pendingPredictiveEntry = null;
                _liveOrderPending = false;
                _liveTrade = null;
                _tradeState.Reset(TradeRuntimeState.Flat);
                return;
            }

            base.OnInitialize();
            // Setup continues only after base initialisation has run.
            EnsureDispatcherExceptionHook();

            _vwapPlot.RenderColor = VwapLineColor;
            _vwapUpper1.RenderColor = _vwapUpper2.RenderColor = _vwapUpper3.RenderColor = VwapBandColor;
            _vwapLower1.RenderColor = _vwapLower2.RenderColor = _vwapLower3.RenderColor = VwapBandColor;
            _arrowsUp.RenderColor = LongArrowColor;
            _arrowsDown.RenderColor = ShortArrowColor;

            _longEntry.RenderColor = _shortEntry.RenderColor = EntryLineColor;
            _slLong.RenderColor = _slShort.RenderColor = SlLineColor;
            _tpLong.RenderColor = _tpShort.RenderColor = TpLineColor;
            // The active target lines are always white and not configurable.
            _actTpLong.RenderColor = _actTpShort.RenderColor = Color.White;

            // All eight trade-level series are drawn dashed.
            foreach (var s in new[] { _longEntry, _shortEntry, _slLong, _slShort, _tpLong, _tpShort, _actTpLong, _actTpShort })
                s.LineDashStyle = OFT.Rendering.Settings.LineDashStyle.Dash;

            RebuildSessions();
            ApplyVwapSeriesVisibility();
            ApplyEquityCurveLayout();
            ApplyRunModeSideEffects();
            LogRunModeSelected(force: true);
            RecreateFloatWindow();
            RecreateDomFloatWindow();
        }

        /// <summary>License 校验不抛异常——转为 Message="❌ License validation crashed: ..." 并写日志</summary>
        private LicenseResult SafeValidateLicense(string key)
        {
            try { return ATAS.Indicators.LicenseManager.Validate(key); }
            catch (Exception ex)
            {
                // The exception type goes only to the log, while the returned result carries the
                // message with Unknown status. The caller then decides through IsValid.
                LogStrategy($"[License exception] {ex.GetType().Name}: {ex.Message}");
                return new LicenseResult { Status = LicenseStatus.Unknown, Message = $"❌ License validation crashed: {ex.Message}" };
            }
        }

        private void SyncStartupState()
        {
            // The flag makes the whole startup sync a one-time step.
            if (_startupStateSynced)
                return;

            DetectChartType();
            CancelLegacyProtectionOrdersOnce();

            var actualPosition = GetActualPosition();
            // A position that already exists when no trade is tracked is left alone. Setting
            // _liveOrderPending and forcing Recovering holds the strategy until OnPositionChanged
            // sees volume 0, where both are reset.
            if (actualPosition != 0 && _liveTrade == null)
            {
                _ignoreStartupPositionUntilFlat = true;
                AddAlert($"⚠️ Strategy started with existing position: {actualPosition} lots. " + "Ignoring this legacy position until it is flat.");
                AddAudit($"STARTUP_POSITION_IGNORED | pos={actualPosition}");
                _liveOrderPending = true;
                SetRuntimeState(TradeRuntimeState.Recovering, "startup legacy position ignored", force: true);
            }

            // The flag is set whether or not a legacy position was found.
            _startupStateSynced = true;
        }

        private void CancelLegacyProtectionOrdersOnce()
        {
            // When the strategy is not running, this returns without setting the flag, so a later
            // call can still clean up. Once running, the flag is set before the loop, so the
            // cleanup is attempted only once even if it throws.
            if (_legacyProtectionCleanupDone || !IsStrategyRunning())
                return;

            _legacyProtectionCleanupDone = true;

            // A failure while enumerating or cancelling ends the cleanup silently, and it is not
            // retried.
            try
            {
                foreach (var o in Orders)
                {
                    // Orders that are already filled, rejected or cancelled are skipped.
                    if (o == null || IsDoneOrderState(o) || IsBadOrderState(o) || IsCancelledOrderState(o))
                        continue;

                    var c = o.Comment ?? string.Empty;
                    // The match is case-insensitive: the exact comments "3+2 SL" and "3+2 TP", or
                    // either one followed by a space and more text. "3+2 SLX" does not match.
                    if (c.Equals("3+2 SL", StringComparison.OrdinalIgnoreCase) ||
                        c.Equals("3+2 TP", StringComparison.OrdinalIgnoreCase) ||
                        c.StartsWith("3+2 SL ", StringComparison.OrdinalIgnoreCase) ||
                        c.StartsWith("3+2 TP ", StringComparison.OrdinalIgnoreCase))
                    {
                        CancelOrder(o);
                    }
                }
            }
            catch { }
        }

        #endregion

        #region Position / order tracking

        protected override void OnPositionChanged(Position position)
        {
            base.OnPositionChanged(position);

            // The base handler runs first; after that, position events are ignored unless the
            // strategy is running.
            if (!IsStrategyRunning())
                return;

            // 优先判断：仓位为 0 = 已完全平仓，必须立即清理一切活跃订单/状态
            //    不能放在末尾——早期 return 会跳过所有 SetRuntimeState(Flat)
            if (position.Volume == 0m)
            {
                // A pending predictive entry is cancelled before the card and order cleanup.
                if (_pendingPredictiveEntry != null)
                    CancelPredictiveEntry(PredictiveCancelReason.PatternInvalidated, "flat confirmed");
                // The live card is closed and finalised, then every active order is cancelled,
                // then the code checks that no protection order is still working.
                CloseLiveTradeCardOnFlatConfirm("flat confirmed");
                FinalizeLiveTradeCardIfNeeded("flat confirmed");
                CancelAllActiveOrders("flat confirmed");
                AssertNoWorkingProtectionOrders("flat confirmed");
                // Order and trade references are cleared only after the cancellation, because the
                // cancel routine reads them.
                _activeSlOrder = null;
                _activeTpOrder = null;
                _liveOrderPending = false;
                _liveTrade = null;
                // After a daily-limit halt, a flat position keeps the strategy in Halted
                // rather than Flat, so no new signal is taken. force: true applies the transition
                // whatever the current state is.
                SetRuntimeState(_dailyLimitHit ? TradeRuntimeState.Halted : TradeRuntimeState.Flat, _dailyLimitHit ? "flat confirmed after halt" : "flat confirmed", force: true);
                // Trade and OCO identifiers, the protection submit time and the flatten retry
                // count are reset, so the next trade starts clean.
                _currentTradeId = null;
                _currentOcoGroupId = null;
                _protectionSubmittedUtc = DateTime.MinValue;
                _flattenRetryCount = 0;
                AddAlert("Flat confirmed — ready for next signal.");
                RequestChartRedrawSafe();
                return;
            }

            // For any non-zero position, an unexpected reversal is checked first.
            CheckUnexpectedReversePosition();

            if (_liveTrade != null)
            {
                // Filled lots are the absolute volume truncated to an integer, with a minimum of
                // 1. A volume of -2 gives 2 and a volume of 0.5 gives 1.
                _liveTrade.ActualFilledLots = Math.Max(1, (int)Math.Abs(position.Volume));
                TryRefreshEntryFillAndProtection(_liveTrade.EntryOrder, "position changed", position);
            }

            // Only the first matching branch of this chain runs. An entry that has just filled
            // takes priority over a protection resubmit, which takes priority over the exit and
            // open-position states.
            if (_runtimeState == TradeRuntimeState.EntrySubmitted && _liveTrade != null)
            {
                SetRuntimeState(TradeRuntimeState.EntryFilled, "position changed", force: true);
            }
            else if (NeedsProtectionResubmit())
            {
                SubmitProtectionOrders("position protection retry", true);
            }
            else if (_runtimeState == TradeRuntimeState.ExitSubmitted || _runtimeState == TradeRuntimeState.WaitingFlat)
            {
                SetRuntimeState(TradeRuntimeState.WaitingFlat, "position still open while exiting", force: true);
            }
            else if (_runtimeState == TradeRuntimeState.ProtectionSubmitted || _runtimeState == TradeRuntimeState.PositionOpen)
            {
                // Protection quantities are reconciled only when the position size has actually
                // changed.
                if (HasPositionSizeChanged())
                    ReconcileProtectionQuantities("position quantity changed");
            }

            // Every non-flat position change ends with _liveOrderPending set, even when no live
            // trade is tracked.
            _liveOrderPending = true;
        }

        protected override void OnOrderChanged(Order order)
        {
            base.OnOrderChanged(order);

            if (!IsStrategyRunning()) return;

            // Each order is classified once. A predictive entry order also counts as an entry.
            var predictiveEntry = IsPredictiveEntryOrder(order);
            var isEntry = predictiveEntry || IsCurrentTradeOrder(order, "Entry");
            var isClose = IsCurrentTradeOrder(order, "Close");
            var isTp = IsProtectiveTpOrder(order);
            var isSl = IsProtectiveSlOrder(order);

            // Orders whose comment contains "3+2" are logged before the role filter, so the log
            // includes orders that are then ignored.
            if ((order.Comment ?? "").Contains("3+2", StringComparison.OrdinalIgnoreCase))
                AgentDebugLog("H10", "OnOrderChanged", new { order.Comment, state=order.State.ToString(), isTp, isSl, isEntry, isClose, track=_currentTradeId, okTp=_activeTpOrder!=null, okLiveTp=_liveTrade?.TpOrder!=null }, "order-match");
            // Orders with none of the four roles are ignored.
            if (!isEntry && !isClose && !isTp && !isSl) return;

            // The state checks run in order: cancelled, rejected, partial, done. Each returns, so
            // an order is handled by only one of them.
            if (IsCancelledOrderState(order))
            {
                HandleCancelledOrderState(order, isEntry, isSl, isTp, isClose);
                return;
            }

            if (IsBadOrderState(order))
            {
                HandleBadOrderState(order, isEntry, isSl, isTp, isClose);
                return;
            }

            if (IsPartialOrderState(order))
            {
                // A partial entry is acted on only while a position exists; otherwise it is
                // ignored and the handler waits for further events.
                if (isEntry && HasAnyOpenPosition())
                {
                    TryRefreshEntryFillAndProtection(order, "partial entry");
                    return;
                }

                // A partial stop or target fill that leaves the account flat is handled as a full
                // exit. One that leaves a position open resizes the remaining protection.
                if ((isTp || isSl) && !HasAnyOpenPosition())
                {
                    HandleProtectiveExitFill(order, isTp);
                    return;
                }
                else if ((isTp || isSl))
                {
                    ReconcileProtectionQuantities("partial protective fill");
                    return;
                }

                return;
            }

            // Every other non-final state, such as working, is ignored.
            if (!IsDoneOrderState(order))
                return;

            if (isEntry)
            {
                // The predictive path is used only when a pending predictive entry exists;
                // otherwise the order falls through to the regular entry check.
                if (predictiveEntry && _pendingPredictiveEntry != null)
                {
                    OnPredictiveBrokerFill(order, _pendingPredictiveEntry);
                    return;
                }

                if (IsCurrentTradeOrder(order, "Entry") || IsSameOrder(order, _liveTrade?.EntryOrder))
                {
                    // _liveOrderPending is set only when the refresh reports success.
                    if (TryRefreshEntryFillAndProtection(order, "entry fill"))
                        _liveOrderPending = true;
                    return;
                }
            }

            // An entry order that matches neither entry branch can still reach the target and stop
            // checks below.
            if (isTp)
            {
                HandleProtectiveExitFill(order, isTp: true);
                return;
            }
            if (isSl)
            {
                HandleProtectiveExitFill(order, isTp: false);
                return;
            }
        }

        private void CancelAllActiveOrders(string reason)
        {
            // The identifiers are compared case-insensitively. An order referenced both as
            // _activeSlOrder and as _liveTrade.SlOrder is cancelled once.
            var cancelledIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sweepCancelled = new List<object>();

            AgentDebugLog("H6", "CancelAllActiveOrders-enter", new { reason, state=_runtimeState.ToString(), okSlA=_activeSlOrder!=null, okTpA=_activeTpOrder!=null, okSlL=_liveTrade?.SlOrder!=null, okTpL=_liveTrade?.TpOrder!=null, track=_currentTradeId, pos=GetActualPosition() }, "prot-cancel");

            AddAudit("CANCEL_ALL | " + reason);
            // Tracked references are cancelled first. The sweep below then catches any untracked
            // strategy order, selected by its comment.
            CancelTrackedProtectionOrder(_activeSlOrder, "activeSl", cancelledIds, sweepCancelled);
            CancelTrackedProtectionOrder(_activeTpOrder, "activeTp", cancelledIds, sweepCancelled);
            if (_liveTrade != null)
            {
                CancelTrackedProtectionOrder(_liveTrade.SlOrder, "liveSl", cancelledIds, sweepCancelled);
                CancelTrackedProtectionOrder(_liveTrade.TpOrder, "liveTp", cancelledIds, sweepCancelled);
            }
            // References are cleared even when a cancel failed; a failure shows only as a
            // CANCEL_FAILED audit entry.
            _activeSlOrder = null;
            _activeTpOrder = null;
            if (_liveTrade != null)
            {
                _liveTrade.SlOrder = null;
                _liveTrade.TpOrder = null;
            }
            try
            {
                // The sweep skips final-state orders and shares cancelledIds with the tracked
                // cancels, so orders already cancelled above are not sent again.
                foreach (var o in Orders)
                {
                    if (o == null || IsDoneOrderState(o) || IsBadOrderState(o) || IsCancelledOrderState(o))
                        continue;
                    if (ShouldCancelStrategyOrderOnSweep(o.Comment ?? string.Empty))
                        CancelTrackedProtectionOrder(o, "sweep", cancelledIds, sweepCancelled);
                }
            }
            catch { }

            AgentDebugLog("H12", "CancelAllActiveOrders-done", new { reason, cancelledSweep=sweepCancelled.Count, sweepCancelled }, "prot-cancel");
        }

        /// <summary>
        /// Cancels one tracked order unless it is already finished or was cancelled earlier in the
        /// same sweep; each cancel is recorded for the sweep's report.
        /// </summary>
        private void CancelTrackedProtectionOrder(Order? order, string tag, HashSet<string> cancelledIds, List<object> sweepCancelled)
        {
            // Orders that are filled or already cancelled are skipped.
            if (order == null || IsDoneOrderState(order) || IsCancelledOrderState(order))
                return;
            var id = TryGetOrderId(order);
            // Add returns false for an identifier already in the set, so a repeat is skipped. An
            // order whose identifier is null is never de-duplicated.
            if (id != null && !cancelledIds.Add(id))
                return;
            try
            {
                // A failing cancel is audited and swallowed, so the sweep goes on. Its identifier
                // stays in the set, so the same sweep does not try it again.
                CancelOrder(order);
                sweepCancelled.Add(new { tag, id, order.Comment });
                AddAudit($"CANCEL | {tag} | id={id} | {order.Comment}");
            }
            catch (Exception ex)
            {
                AddAudit($"CANCEL_FAILED | {tag} | id={id} | {ex.Message}");
            }
        }

        #endregion
    }
}
