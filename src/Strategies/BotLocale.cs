/*
 * Holds the Chinese interface text for the strategy as public compile-time constants on one static
 * class with no state and no methods, so callers read each value directly. The constants are
 * grouped by where the text appears: window titles and buttons, alerts, progress and preflight
 * messages, property groups, captions and descriptions, enum display names, HUD rows and trade
 * card lines. Names ending in Fmt are composite format strings. The caller fills their {n} slots,
 * so argument count and order must match each string's own placeholders. Because the members are
 * const, their values are copied into each compiled caller, and a caller in another assembly sees
 * a text change only after it is rebuilt.
 */
namespace ATAS.Strategies;

using ATAS.Indicators;

/// <summary>
/// Central copy for sollarexBot_CN (Chinese UI + files).
/// </summary>
public static class BotLocale
{
    /// <summary>
    /// Default wall-clock offset for session times is UTC+8. The Group_Trading_Sessions caption
    /// spells out GMT+8 as literal text and does not read this value, so the two change together
    /// only by hand.
    /// </summary>
    public const SessionUtcOffsetHours DefaultSessionUtcOffset = SessionUtcOffsetHours.UtcPlus8;
    /// <summary>UI font family for .NET Core WPF — CJK requires an explicit CJK family; plain "sans-serif" → tofu boxes.</summary>
    public const string UiFontFamily = "Segoe UI, Microsoft YaHei UI, sans-serif";
    /// <summary>
    /// A single family name with no comma-separated fallback list, unlike UiFontFamily above.
    /// </summary>
    public const string ChartHudFontFamily = "Microsoft YaHei";

    // ── Labels and titles ────────────────────────────────────────────────────
    public const string StrategyDisplayName = "sollarexBot (中文版)";
    /// <summary>
    /// Window titles put the strategy name first, then an em dash and the window's role, so they
    /// share the prefix used by StrategyDisplayName.
    /// </summary>
    public const string StatsWindowTitle = "sollarexBot — 统计";
    public const string EquityLabel = "权益曲线";
    public const string AiSearchWindowTitle = "sollarexBot — AI 扫参";
    public const string AiSearchSetupTitle = "AI 扫参 — 画像前设置";
    public const string ProfileConfirmTitle = "AI 扫参 — 画像确认";
    public const string ParamVaultTitle = "参数库";
    public const string SavePresetTitle = "保存参数档案";
    /// <summary>
    /// Save, Cancel and Close captions. Float_Cancel and Float_Close further down hold the same
    /// text as separate constants, so editing one caption leaves the other unchanged.
    /// </summary>
    public const string SaveButton = "保存";
    public const string CancelButton = "取消";
    public const string CloseButton = "关闭";
    public const string StartSearchButton = "开始扫参";
    public const string ApplyConfigButton = "应用此配置";
    public const string QuickSaveButton = "一键保存";
    public const string ExportReportButton = "导出报告";
    /// <summary>
    /// Closing states of the search progress window: finished, stopped, finished-and-applying the
    /// best parameters, and cancelled-or-failed.
    /// </summary>
    public const string AiSearchComplete = "AI 扫参完成";
    public const string AiSearchStopped = "AI 扫参已停止";
    public const string AiSearchApplying = "已完成，正在应用最优参数…";
    public const string AiSearchCancelled = "已取消或失败";
    public const string Stage2MartingaleTitle = "马丁模式 — 二阶扫参";
    public const string Stage2KellyTitle = "Kelly模式 — 二阶扫参";
    /// <summary>
    /// One slot for the estimated trial count. The '上限 500' cap is literal text, and nothing in
    /// this class ties that 500 to a checked value.
    /// </summary>
    public const string Stage2GridSizeFmt = "预估 trial 数：{0}（上限 500）";
    /// <summary>
    /// Four slots in order: completed count, total, percent and a trailing caption. The percent is
    /// printed as given and rounded by F0, so 12, 40, 30.0 and "x" give '二阶扫参 12/40 (30%) — x', and
    /// a caller must pass 30, not 0.3.
    /// </summary>
    public const string Stage2ProgressFmt = "二阶扫参 {0}/{1} ({2:F0}%) — {3}";
    public const string AppliedConfigFmt = "当前已应用 — {0}";
    /// <summary>
    /// WeightSumUnknown is the placeholder-free twin of WeightSumFmt, with '?' where the number
    /// would be. Float_PassRatePrefix and Float_WeightSum* at the end of the class repeat these
    /// three texts as independent constants.
    /// </summary>
    public const string PassRatePrefix = "通过率: ";
    public const string WeightSumFmt = "合计 = {0}";
    public const string WeightSumUnknown = "合计 = ?";
    /// <summary>
    /// Float_VaultSelectFirst and Float_VaultApplyRequestedFmt below carry identical text. Each
    /// pair is two constants, not one shared value.
    /// </summary>
    public const string SelectEntryFirst = "请先选择一条档案。";
    public const string AppliedEntryFmt = "已请求应用：{0}";
    public const string RenameVaultTitle = "重命名参数档案";
    public const string VaultEmptyStatus = "暂无保存的档案。";
    /// <summary>
    /// Kept in English, unlike the surrounding Chinese text. It is a plain note string with no
    /// placeholders.
    /// </summary>
    public const string AutoExportCsvNote = "auto-exported from sollarexBot.CN";
    /// <summary>
    /// Report title. The section headers that follow are literal lines without placeholders, each
    /// wrapped in '---' markers.
    /// </summary>
    public const string ReportTitle = "=== sollarexBot AI 扫参诊断报告 ===";
    public const string ReportSearchConfig = "--- 搜索配置 ---";
    public const string ReportPhaseLog = "--- 阶段日志 ---";
    public const string ReportVulnFindings = "--- 脆弱性发现 ---";
    public const string ReportAllTrials = "--- 全部 Trial（每 trial 过滤漏斗）---";
    public const string ReportBestTrial = "--- 最优 Trial ---";
    public const string ReportBestStagedFunnel = "--- 最优分阶段漏斗（Top1 全窗口）---";
    public const string ReportAltStrategies = "--- 备选策略（净利最高 / 能力均衡）---";
    public const string ReportTpeAnalysis = "--- TPE / 分析 ---";
    public const string ReportConfidenceAnalysis = "--- 置信度分析 ---";
    public const string ReportProfileSummary = "--- 画像摘要 ---";
    public const string ReportDimCounts = "--- 维度数量（搜索空间轴）---";
    public const string ReportCandLists = "--- 候选列表（各取前 8）---";
    public const string ReportExceptionStack = "--- 异常堆栈 ---";
    /// <summary>
    /// Labels for the confidence and reliability figures in the floating windows.
    /// </summary>
    public const string Float_ConfidenceLabel = "置信度";
    public const string Float_ReliabilityLabel = "可靠性";

    // Strategy alerts
    public const string AlertKellyMargin = "Kelly/Martingale 需要设置 Margin per contract ($)，否则无法开仓。";
    /// <summary>
    /// The four search-abort reasons share the prefix 'AI 扫参失败：'. Only the text after the
    /// full-width colon tells them apart: invalid license, strategy still running, too few bars,
    /// and empty parameter space.
    /// </summary>
    public const string AlertAiSearchLicense = "AI 扫参失败：License 无效";
    public const string AlertAiSearchStopFirst = "AI 扫参失败：请先停止策略";
    public const string AlertAiSearchInsufficientBars = "AI 扫参失败：K 线数量不足";
    public const string AlertAiSearchEmptySpace = "AI 扫参失败：参数空间为空";
    /// <summary>
    /// The 2000-combination threshold is literal text. Float_GridUnavailableSuffix repeats the same
    /// number, so the two texts need editing together.
    /// </summary>
    public const string AlertGridSwitchedTpe = "Grid 穷举仅适用于 ≤2000 组合；已自动切换 OptiSharp TPE";
    /// <summary>
    /// {0} takes a caption, and {1:F0} takes net profit rounded to whole dollars after a literal
    /// '$'. For example, 1523.7 prints 'Net=$1524'.
    /// </summary>
    public const string AlertAiSearchCompleteFmt = "AI 扫参完成 — {0} Net=${1:F0}";
    public const string AlertAiSearchExceptionFmt = "AI 扫参异常: {0}";
    public const string AlertNoSearchResults = "无可用扫参结果 — 请先运行 AI 扫参";
    /// <summary>
    /// Both export messages place the path or the error text in their single slot.
    /// </summary>
    public const string AlertTop1ExportedFmt = "Top1 参数已导出: {0}";
    public const string AlertExportFailedFmt = "导出失败: {0}";
    /// <summary>
    /// Three slots: two texts, then net dollars rounded by F0. A negative value keeps its sign
    /// after the literal '$', so -87.2 prints 'Net=$-87'.
    /// </summary>
    public const string AlertAppliedFmt = "已应用 {0} — {1} Net=${2:F0}";

    // Progress window
    public const string PhasePrepare = "准备";
    /// <summary>
    /// Progress window phase and status lines. PhasePrepare names the first phase, and
    /// ProgressInitEngine has no placeholder.
    /// </summary>
    public const string ProgressInitEngine = "初始化扫参引擎，请稍候…";
    public const string ProgressElapsedFmt = "已用 {0}";
    /// <summary>
    /// {0} receives an already formatted duration string. ProgressEstimating is the
    /// placeholder-free alternative, shown in place of a figure.
    /// </summary>
    public const string ProgressEtaFmt = "预计剩余 ~{0}";
    public const string ProgressEstimating = "正在估算剩余时间…";
    /// <summary>
    /// Close reasons for the progress window: cancelled, and no qualifying combination.
    /// </summary>
    public const string CloseCancelled = "已取消";
    public const string CloseNoQualified = "无达标组合";

    // Top1 selection reasons
    public const string PickTop1Title = "综合最优";
    /// <summary>
    /// Captions for the chosen configuration and the two alternatives. PickAltUnavailable explains
    /// that too few valid trials leave no alternative.
    /// </summary>
    public const string PickTop1Reason = "综合得分最高";
    public const string PickAltNetTitle = "净利最高";
    public const string PickAltBalancedTitle = "能力均衡";
    public const string PickAltUnavailable = "无可用备选（有效 trial 不足）";
    /// <summary>
    /// Slot order differs from AltBalReasonFmt. Here net comes first, then score, then balance
    /// score. For example, 4210.4, 71.26 and 58.04 print 'Net=$4210 · Score=71.3 · 均衡分=58.0'. In
    /// the balanced variant the balance score leads and net moves last.
    /// </summary>
    public const string AltNetReasonFmt = "净利最高 · Net=${0:F0} · Score={1:F1} · 均衡分={2:F1}";
    public const string AltBalReasonFmt = "能力最均衡 · 均衡分={0:F1} · Score={1:F1} · Net=${2:F0}";

    // Profile window
    public const string ProfileConfirmFailedFmt = "画像确认失败: {0}";
    /// <summary>
    /// Carries the required total of 100 inline, with no slot. Float_WeightsSumErrorFmt is the
    /// variant that also shows the current sum.
    /// </summary>
    public const string ProfileWeightsMust100 = "画像确认失败: 权重合计须为 100";
    public const string ProfileConfirmed = "画像已确认并保存";
    /// <summary>
    /// The threshold of 20 raw signals appears only as text here. The message states that the
    /// manually entered parameter list is used instead.
    /// </summary>
    public const string ProfileFallbackManual = "原始信号 < 20，已回退到手填参数列表";

    // Stage-2 window
    public const string Stage2NoTrades = "当前方案无交易，无法进行二阶扫参。";
    public const string Stage2SetMargin = "请先设置 Margin per contract ($) 后再进行二阶扫参。";
    /// <summary>
    /// States that every Kelly lookback candidate was dropped because its Kelly fraction over the
    /// first L trades was zero or less. Stage2_LookbackExplainFmt describes how those candidates
    /// are formed.
    /// </summary>
    public const string Stage2NoKelly = "无正期望 Kelly lookback，无法二阶扫参（前 L 笔 Kelly 分数 ≤ 0）。";
    /// <summary>
    /// {0} is the current grid size and {1} the allowed maximum. Unlike Stage2GridSizeFmt, the cap
    /// here is a slot rather than literal text.
    /// </summary>
    public const string Stage2GridTooLargeFmt = "二阶网格过大（{0}），请缩小至 {1} 以内。";
    public const string Stage2NoResults = "二阶扫参未产生有效结果。";
    public const string Stage2CompleteFmt = "二阶扫参完成：{0}";
    public const string Stage2FailedFmt = "二阶扫参失败：{0}";
    public const string Stage2RunFirst = "请先完成二阶扫参。";
    /// <summary>
    /// Two slots, the applied label and a summary, separated by an em dash.
    /// </summary>
    public const string Stage2AppliedFmt = "已应用 {0} — {1}";

    // Vault status (label = {0})
    public const string VaultSavedFmt = "参数档案已保存：{0}";
    public const string VaultAppliedFmt = "已应用参数档案：{0}";
    public const string VaultStage2SavedFmt = "二阶参数档案已保存：{0}";
    public const string VaultNothingToSave = "无可用方案可保存。";

    /// <summary>
    /// Deployment note telling the user to copy the listed DLLs into the ATAS strategy folder.
    /// </summary>
    public const string ReadmeDeploy = "将以下 DLL 复制到 ATAS 策略目录即可部署。";
// ── Indicator property groups ──
        public const string Group_AI_Param_Search = "AI扫参";
        public const string Group_Backtest_Report = "回测报告";
        public const string Group_Display = "显示";
        public const string Group_Exit_Mode = "出场模式";
        public const string Group_Footprint_Filters = "足迹过滤";
        public const string Group_License = "授权";
        public const string Group_Order_Execution = "下单执行";
        public const string Group_Param_Vault = "参数库";
        public const string Group_Position_Sizing = "仓位管理";
        public const string Group_Risk_Management = "风险管理";
        public const string Group_Run_Mode = "运行模式";
        public const string Group_Signal = "信号";
        public const string Group_Trading_Sessions = "交易时段（GMT+8）";
        public const string Group_VWAP_Filter = "VWAP过滤";
        public const string Group_VWAP_Zones = "VWAP分区";
        public const string Group_Volume_Delta = "量能与Delta";
        /// <summary>
        /// Group captions for the DOM filter and the DOM visualisation settings.
        /// </summary>
        public const string Group_Dom = "DOM过滤";
        public const string Group_DomVis = "DOM可视化";

    // ── Indicator enum display names ──
        public const string Enum_Off = "关闭";
        public const string Enum_Compact = "紧凑";
        public const string Enum_Full = "完整";
        public const string Enum_Imbalance_Only = "仅失衡";
        public const string Enum_Absorption_Only = "仅吸收";
        public const string Enum_Imbalance_OR_Absorption = "失衡 或 吸收";
        public const string Enum_Imbalance_AND_Absorption = "失衡 且 吸收";
        public const string Enum_Backtest = "历史回测";
        public const string Enum_Live_Strict_C6_open_confirm = "确认信号（仅C5收盘）";
        public const string Enum_Live_Predictive_C4_stop_entry = "预测信号（C4触发）";
        public const string Enum_C5_Close_Entry = "C5收盘入场";
        public const string Enum_Predictive_Stop_Order_C4_setup = "预测虚拟触发（C4设置）";
        public const string Enum_Use_C1_C4_Only = "仅使用C1-C4";
        public const string Enum_C1_C4_Entry_Validate_C5_After_Fill = "C1-C4入场 + 成交后验证C5";
        public const string Enum_Disable_Footprint_For_Predictive = "预测模式禁用Footprint";
        public const string Enum_Require_Realtime_Ready_Only = "仅要求实时数据就绪";
        /// <summary>
        /// The two stop-entry kinds: a virtual stop sent as a market order, and a virtual stop sent
        /// as a limit order to cap slippage.
        /// </summary>
        public const string Enum_Stop_Market = "虚拟止损市价";
        public const string Enum_Stop_Limit_cap_slippage = "虚拟止损限价（限制滑点）";
        public const string Enum_C1_C4_Only = "仅C1-C4";
        public const string Enum_C1_C4_Partial_C5_forming_bar = "C1-C4 + 部分C5（形成中）";
        public const string Enum_Disabled_In_Predictive = "预测模式禁用";
        /// <summary>
        /// DOM filter modes: off, block opposite direction, require confirmation, and add to score.
        /// </summary>
        public const string Enum_Dom_Off = "关闭";
        public const string Enum_Dom_BlockOpposite = "阻止反向";
        public const string Enum_Dom_RequireConfirm = "要求确认";
        public const string Enum_Dom_BonusScore = "加分模式";

        // Param prop names
        public const string Prop_Off = "关闭";
        public const string Prop_Embedded = "嵌入";
        public const string Prop_New_Panel = "独立面板";
        /// <summary>
        /// Position sizing modes: fixed lots, Martingale and Kelly.
        /// </summary>
        public const string Prop_Fixed_Lots = "固定手数";
        public const string Prop_Martingale = "马丁格尔";
        public const string Prop_Kelly = "凯利";
        public const string Prop_Stop_Market = "止损市价";
        public const string Prop_Stop_Limit = "止损限价";
        public const string Prop_Limit = "限价";
        public const string Prop_Market = "市价";
        /// <summary>
        /// Same-bar fill policy captions, used when stop and target could both fill on one bar. The
        /// choices are stop first (conservative), target first (optimistic), or ignore the
        /// ambiguous case.
        /// </summary>
        public const string Prop_Conservative_Stop_First = "保守：止损优先";
        public const string Prop_Optimistic_Target_First = "乐观：止盈优先";
        public const string Prop_Ignore_Ambiguous = "忽略歧义";
        /// <summary>
        /// Where the OCO pairing is held: server, platform or client side.
        /// </summary>
        public const string Prop_Server_Side = "服务端";
        public const string Prop_Platform_Side = "平台端";
        public const string Prop_Client_Side = "客户端";
        public const string Prop_Historical = "历史";
        public const string Prop_Live = "实时";
        public const string Prop_Imported_Broker = "券商导入";
        /// <summary>
        /// Trade lifecycle captions, listed as signal, submitted, filled, protected, open, closing
        /// and closed, then cancelled and error.
        /// </summary>
        public const string Prop_Signal = "信号";
        public const string Prop_Entry_Submitted = "已提交";
        public const string Prop_Entry_Filled = "已成交";
        public const string Prop_Protected = "已保护";
        public const string Prop_Open = "持仓中";
        public const string Prop_Closing = "平仓中";
        public const string Prop_Closed = "已平仓";
        public const string Prop_Cancelled = "已取消";
        public const string Prop_Error = "错误";
        public const string Prop_Compact = "紧凑";
        public const string Prop_Full = "完整";
        public const string Prop_Result_Only = "仅结果";
        /// <summary>
        /// Exit modes: fixed TP/SL, candle-count exit, trailing stop, and count combined with
        /// trailing.
        /// </summary>
        public const string Prop_Fixed_TP_SL = "固定止盈止损";
        public const string Prop_Candle_Count_Exit = "K线计数出场";
        public const string Prop_Trailing_Stop = "移动止损";
        public const string Prop_Candle_Trailing = "计数+移动止损";
        public const string Prop_Imbalance_Only = "仅失衡";
        public const string Prop_Absorption_Only = "仅吸收";
        public const string Prop_Imbalance_OR_Absorption = "失衡 或 吸收";
        public const string Prop_Imbalance_AND_Absorption = "失衡 且 吸收";
        public const string Prop_Backtest = "历史回测";
        public const string Prop_Live_Strict_C6_open_confirm = "确认信号（仅C6开盘）";
        public const string Prop_Live_Predictive_C4_stop_entry = "预测信号（C4触发）";
        public const string Prop_C5_Close_Entry = "C5收盘入场";
        public const string Prop_Predictive_Stop_Order_C4_setup = "预测虚拟触发（C4设置）";
        public const string Prop_Use_C1_C4_Only = "仅使用C1-C4";
        public const string Prop_C1_C4_Entry_Validate_C5_After_Fill = "C1-C4入场 + 成交后验证C5";
        public const string Prop_Disable_Footprint_For_Predictive = "预测模式禁用Footprint";
        public const string Prop_Require_Realtime_Ready_Only = "仅要求实时数据就绪";
        public const string Prop_Stop_Limit_cap_slippage = "虚拟止损限价（限制滑点）";
        public const string Prop_C1_C4_Only = "仅C1-C4";
        public const string Prop_C1_C4_Partial_C5_forming_bar = "C1-C4 + 部分C5（形成中）";
        public const string Prop_Disabled_In_Predictive = "预测模式禁用";

        // DOM filter and DomVis param prop names
        public const string Prop_DomFilterMode = "DOM过滤模式";
        public const string Prop_DomDepthLevels = "DOM深度（档位）";
        public const string Prop_DomLargeOrderThreshold = "大单阈值（手）";
        public const string Prop_DomImbalanceRatio = "买卖不平衡比率";
        public const string Prop_DomVisEnabled = "显示DOM力量对比浮窗";
        public const string Prop_ShowDomStrengthChart = "显示DOM强度图";
        public const string Prop_ShowDomFloatWindow = "显示DOM力量浮窗";
        public const string Prop_DomChartHeight = "DOM图高度";
        /// <summary>
        /// Title of the floating DOM buy/sell strength window.
        /// </summary>
        public const string Dom_FloatWindow_Title = "DOM 力量对比 — sollarexBot";

        // sollarexBot — param prop names
        public const string Prop_License_Key = "授权码";
        public const string Prop_Enable_Long = "启用做多";
        public const string Prop_Enable_Short = "启用做空";
        public const string Prop_Risk_Reward_TP_multiplier = "盈亏比（止盈倍数）";
        public const string Prop_Max_Lookahead_Bars = "最大观察K线数";
        /// <summary>
        /// '0=关闭' tells the user that zero turns the limit off. Prop_Max_Stop_Ticks,
        /// Prop_Break_Even_Ticks and Prop_Daily_Max_Loss use the same convention.
        /// Prop_Max_Position_Lots instead says 0 means no limit.
        /// </summary>
        public const string Prop_Min_Stop_Ticks_0_off = "最小止损Ticks（0=关闭）";
        public const string Prop_Max_Stop_Ticks_0_off = "最大止损Ticks（0=关闭）";
        public const string Prop_Strategy_Run_Mode = "策略运行模式";
        public const string Prop_Backtest_Execution_Model = "回测执行模型";
        public const string Prop_Use_Predictive_Range_Entry = "启用预测区间入场";
        /// <summary>
        /// Both candle-tick captions carry '（信息）', marking them as information entries.
        /// </summary>
        public const string Prop_Trend_Candle_Ticks_info = "趋势K线Ticks（信息）";
        public const string Prop_Reversal_Candle_Ticks_info = "反转K线Ticks（信息）";
        public const string Prop_Predictive_Entry_Offset_Ticks = "预测入场偏移Ticks";
        public const string Prop_Predictive_Order_Expiry_Bars = "预测订单失效K线数";
        public const string Prop_Cancel_Predictive_On_Opposite_Break = "反向突破时取消预测单";
        public const string Prop_Cancel_Predictive_On_Session_End = "交易时段结束时取消预测单";
        public const string Prop_Cancel_Predictive_On_Filter_Invalid = "过滤失效时取消预测单";
        public const string Prop_Max_Predictive_Entry_Slippage_Ticks = "预测入场最大滑点Ticks";
        public const string Prop_Predictive_Entry_Order_Type = "预测入场订单类型";
        public const string Prop_Predictive_Stop_Limit_Offset_Ticks = "预测止损限价偏移Ticks";
        public const string Prop_Predictive_Volume_Delta_Scope = "预测量能/Delta范围";
        public const string Prop_Opposite_Break_Buffer_Ticks = "反向突破缓冲Ticks";
        public const string Prop_Post_Fill_Validation_Exit_C5_FP_fail = "成交后验证失败强平（C5足迹）";
        public const string Prop_Predictive_Footprint_Mode = "预测足迹模式";
        public const string Prop_Show_Predictive_Pending_Cards = "显示预测挂单卡片";
        public const string Prop_Show_Cancelled_Predictive_Cards = "显示已取消预测卡片";
        public const string Prop_Exit_Mode = "出场模式";
        public const string Prop_Reversal_Candles_Required = "反向K线数量要求";
        public const string Prop_Trailing_Stop_Ticks = "移动止损Ticks";
        /// <summary>
        /// The caption spells out both meaningful values: 0 disables the buffer, and 1 skips the
        /// entry bar.
        /// </summary>
        public const string Prop_Entry_Bar_Buffer_0_off_1_skip_entry_bar = "入场K线缓冲（0=关闭，1=跳过入场K线）";
        public const string Prop_Lot_Size = "基础手数";
        public const string Prop_Max_Position_Lots_0_no_limit = "最大持仓手数（0=不限制）";
        public const string Prop_Break_Even_Ticks_0_off = "保本触发Ticks（0=关闭）";
        public const string Prop_Break_Even_Addition_Ticks = "保本追加Ticks";
        public const string Prop_Break_Even_Min_Stop_Distance_Ticks = "保本最小止损距离Ticks";
        /// <summary>
        /// The unit in the caption is dollars per tick per contract. For example, 12.50 means one
        /// tick on two contracts is worth 25 dollars.
        /// </summary>
        public const string Prop_Price_per_tick_tick_contract = "每Tick价格（$/tick/合约）";
        public const string Prop_Auto_detect_Tick_Value = "自动识别Tick价值";
        public const string Prop_SL_Order_Type = "止损订单类型";
        public const string Prop_TP_Order_Type = "止盈订单类型";
        public const string Prop_Min_Bars_Between_Entries = "两次入场最小间隔Bar";
        public const string Prop_Live_Stats_Use_Broker_Fills_Only = "实时统计仅用券商成交";
        public const string Prop_Same_Bar_Fill_Policy = "同K线成交策略";
        public const string Prop_OCO_Mode = "OCO模式";
        public const string Prop_Enable_Health_Check = "启用健康检查";
        public const string Prop_Health_Check_Interval_Seconds = "健康检查间隔（秒）";
        public const string Prop_Waiting_Flat_Timeout_Seconds = "等待空仓超时（秒）";
        public const string Prop_Exit_Submitted_Timeout_Seconds = "提交平仓超时（秒）";
        public const string Prop_Max_Flatten_Retries = "最大强平重试次数";
        public const string Prop_Flatten_Unknown_Position_On_Startup = "启动时强平未知仓位";
        public const string Prop_Daily_Max_Loss_0_off = "日内最大亏损（$，0=关闭）";
        public const string Prop_Initial_Capital = "初始资金（$）";
        public const string Prop_Margin_per_contract = "每合约保证金（$）";
        public const string Prop_Auto_Capital_read_only_info = "自动资金信息（只读）";
        /// <summary>
        /// The session and VWAP HH:mm captions expect 24-hour time text such as 09:30. The times
        /// are read at the wall offset chosen here, as Desc_HH_mm_below... explains.
        /// </summary>
        public const string Prop_Session_Wall_UTC_Offset = "时段墙UTC偏移";
        public const string Prop_Apply_ES_Session_Presets = "应用ES时段预设";
        public const string Prop_Enable_Session_1_Asia_ETH = "启用时段1（亚洲ETH）";
        public const string Prop_VWAP_Start_HH_mm = "VWAP 开始（HH:mm）";
        public const string Prop_VWAP_End_HH_mm = "VWAP 结束（HH:mm）";
        public const string Prop_Session_1_Start_HH_mm = "时段1开始（HH:mm）";
        public const string Prop_Session_1_End_HH_mm = "时段1结束（HH:mm）";
        public const string Prop_Enable_Session_2_Europe = "启用时段2（欧洲）";
        public const string Prop_Session_2_Start_HH_mm = "时段2开始（HH:mm）";
        public const string Prop_Session_2_End_HH_mm = "时段2结束（HH:mm）";
        public const string Prop_Enable_Session_3_US_RTH = "启用时段3（美国RTH）";
        public const string Prop_Session_3_Start_HH_mm = "时段3开始（HH:mm）";
        public const string Prop_Session_3_End_HH_mm = "时段3结束（HH:mm）";
        public const string Prop_Position_Sizing_Mode = "仓位管理模式";
        /// <summary>
        /// Kelly and Martingale sizing captions. The units given in the captions are a trade count,
        /// a percent of capital, lots and dollars of debt.
        /// </summary>
        public const string Prop_Kelly_Lookback_Trades = "凯利回看交易数";
        public const string Prop_Kelly_Max_Risk_of_Capital = "凯利最大资金风险%";
        public const string Prop_Max_Martingale_Lots = "马丁最大手数";
        public const string Prop_Max_Martingale_Debt = "马丁最大债务$";
        public const string Prop_Kelly_Can_Skip_Trade = "凯利允许跳过交易";
        public const string Prop_Enable_VWAP_Zone_Filter = "启用VWAP分区过滤";
        public const string Prop_Show_VWAP_Bands = "显示VWAP与带宽";
        /// <summary>
        /// Three standard-deviation levels that bound the VWAP bands used by the zone toggles
        /// below.
        /// </summary>
        public const string Prop_SD_Level_1_σ = "标准差层级1（σ）";
        public const string Prop_SD_Level_2_σ = "标准差层级2（σ）";
        public const string Prop_SD_Level_3_σ = "标准差层级3（σ）";
        public const string Prop_VWAP_Zone_Tolerance_σ_for_Range_Chart = "VWAP分区容差（σ，Range图）";
        /// <summary>
        /// Sixteen zone toggles: inner, 1–2σ, 2–3σ and beyond, each on the + and − side, for long
        /// and for short. A _2 suffix marks the − side twin of the same-named constant.
        /// </summary>
        public const string Prop_Inner_Long = "+内层做多";
        public const string Prop_Inner_Short = "+内层做空";
        public const string Prop_Inner_Long_2 = "-内层做多";
        public const string Prop_Inner_Short_2 = "-内层做空";
        public const string Prop_N_1_2σ_Long = "+1-2σ做多";
        public const string Prop_N_1_2σ_Short = "+1-2σ做空";
        public const string Prop_N_1_2σ_Long_2 = "-1-2σ做多";
        public const string Prop_N_1_2σ_Short_2 = "-1-2σ做空";
        public const string Prop_N_2_3σ_Long = "+2-3σ做多";
        public const string Prop_N_2_3σ_Short = "+2-3σ做空";
        public const string Prop_N_2_3σ_Long_2 = "-2-3σ做多";
        public const string Prop_N_2_3σ_Short_2 = "-2-3σ做空";
        public const string Prop_Beyond_Long = "+超区做多";
        public const string Prop_Beyond_Short = "+超区做空";
        public const string Prop_Beyond_Long_2 = "-超区做多";
        public const string Prop_Beyond_Short_2 = "-超区做空";
        public const string Prop_Enable_Volume_Filter = "启用成交量(Volume)过滤";
        /// <summary>
        /// The caption states that total volume is summed over bars 1 to 5.
        /// </summary>
        public const string Prop_Min_Total_Volume_bars_1_5 = "最小总成交量(Volume)（1-5 bar）";
        public const string Prop_Enable_Delta_Long_Filter = "启用差额(Delta)做多过滤";
        /// <summary>
        /// The captions give signed sample values, +500 for the long threshold and -500 for the
        /// short one. The identifiers drop the sign.
        /// </summary>
        public const string Prop_Delta_Long_Min_Threshold_e_g_500 = "差额(Delta)做多最小阈值（如+500）";
        public const string Prop_Enable_Delta_Short_Filter = "启用差额(Delta)做空过滤";
        public const string Prop_Delta_Short_Max_Threshold_e_g_500 = "差额(Delta)做空最大阈值（如-500）";
        public const string Prop_Footprint_Filter_Mode = "足迹(Footprint)过滤模式";
        /// <summary>
        /// Percent caption. Float_ProfileModeHintFmt and Float_AiSetupImbalanceGrid mention a
        /// 100–500% range for the same ratio.
        /// </summary>
        public const string Prop_Imbalance_Ratio = "失衡(Imbalance)比例%";
        public const string Prop_Min_Imbalance_Volume = "最小失衡成交量";
        public const string Prop_Stacked_Imbalance_Levels = "堆叠失衡层数";
        public const string Prop_Imbalance_Lookback_Bars = "失衡回看Bar数";
        public const string Prop_Absorption_Lookback_Bars = "吸收(Absorption)回看Bar数";
        public const string Prop_Absorption_Edge = "吸收边缘%";
        public const string Prop_Min_Absorption_Volume = "最小吸收成交量";
        public const string Prop_Absorption_Close_Reject = "吸收收盘拒绝%";
        public const string Prop_Use_Delta_Confirm_For_Absorption = "吸收信号使用差额(Delta)确认";
        public const string Prop_Show_Footprint_Markers = "显示足迹(Footprint)标记";
        /// <summary>
        /// 'Fail open' is captioned 放行, so when footprint data fails the caption describes letting
        /// the signal through.
        /// </summary>
        public const string Prop_Footprint_Fail_Open = "足迹(Footprint)失败放行";
        public const string Prop_FP_Marker_Lookback_Bars = "FP标记回看Bar数";
        public const string Prop_Enable_Fast_Footprint_Retry = "启用快速足迹(Footprint)重试";
        /// <summary>
        /// The retry interval is in milliseconds. The count and recent-bar captions bound how many
        /// retries and how far back they reach.
        /// </summary>
        public const string Prop_Footprint_Retry_Interval_Ms = "足迹(Footprint)重试间隔毫秒";
        public const string Prop_Max_Footprint_Retry_Count = "足迹(Footprint)最大重试次数";
        public const string Prop_Max_Delayed_Entry_Bars = "最大延迟入场Bar数";
        public const string Prop_Footprint_Retry_Recent_Bars = "足迹(Footprint)最近Bar重试范围";
        /// <summary>
        /// The caption states that an empty cluster is treated as data not yet ready.
        /// </summary>
        public const string Prop_Empty_Cluster_Data_Not_Ready = "空簇=数据未就绪";
        public const string Prop_Draw_Delayed_Footprint_Markers = "绘制延迟足迹(Footprint)标记";
        public const string Prop_Allow_Delayed_Footprint_Entry = "允许延迟足迹(Footprint)入场";
        public const string Prop_Max_Delayed_Entry_Deviation_Ticks = "最大延迟入场偏差Ticks";
        public const string Prop_Stats_Display_Mode = "统计显示模式";
        public const string Prop_Stats_Window_Mode = "统计窗口模式";
        public const string Prop_Label_Color = "标签颜色";
        public const string Prop_Label_Font_Size = "标签字号";
        public const string Prop_Equity_Curve = "权益曲线";
        /// <summary>
        /// Colour captions ask for hex text. The caption itself does not state a format such as
        /// #RRGGBB.
        /// </summary>
        public const string Prop_VWAP_Line_Color_hex = "VWAP线颜色（hex）";
        public const string Prop_VWAP_Band_Color_hex = "VWAP带颜色（hex）";
        public const string Prop_Long_Arrow_Color_hex = "做多箭头颜色（hex）";
        public const string Prop_Short_Arrow_Color_hex = "做空箭头颜色（hex）";
        public const string Prop_Entry_Line_Color_hex = "入场线颜色（hex）";
        public const string Prop_SL_Line_Color_hex = "止损线颜色（hex）";
        public const string Prop_TP_Line_Color_hex = "止盈线颜色（hex）";
        public const string Prop_Trade_Line_Width = "交易线宽";
        public const string Prop_Line_Length_bars = "线段长度（bar）";
        public const string Prop_Show_Trade_Lines = "显示交易线";
        public const string Prop_Show_Trade_Labels = "显示交易标签";
        public const string Prop_Show_Historical_Trade_Cards = "显示历史交易卡";
        public const string Prop_Show_Live_Trade_Cards = "显示实时交易卡";
        public const string Prop_Show_Open_Trade_Cards = "显示持仓卡";
        public const string Prop_Show_Closed_Trade_Cards = "显示平仓卡";
        /// <summary>
        /// Trade card settings: how many cards are visible, detail level, model vs fill prices, the
        /// ambiguity marker, and automatic compact mode past a threshold.
        /// </summary>
        public const string Prop_Max_Visible_Trade_Cards = "最大可见交易卡数";
        public const string Prop_Trade_Card_Detail = "交易卡详情";
        public const string Prop_Show_Model_vs_Fill_On_Cards = "卡片显示模型价/成交价";
        public const string Prop_Show_Ambiguous_Marker = "显示歧义成交标记";
        public const string Prop_Auto_Compact_When_Crowded = "拥挤时自动紧凑";
        public const string Prop_Auto_Compact_Threshold = "自动紧凑阈值";
        /// <summary>
        /// Both fee captions are per contract per side. By that wording, one contract entered and
        /// exited counts two sides, so 2.50 commission plus 1.20 exchange fee comes to 7.40 for the
        /// round trip.
        /// </summary>
        public const string Prop_Commission_Contract_Side = "佣金/合约/单边($)";
        public const string Prop_Exchange_Fees_Contract_Side = "交易所费用/合约/单边($)";
        public const string Prop_Vault_Folder = "参数库目录";
        public const string Prop_Open_Param_Vault = "打开参数库";
        public const string Prop_Open_Vault_Folder = "打开参数库文件夹";
        public const string Prop_Last_Vault_Result = "最近参数库操作结果";
        public const string Prop_Report_Export_Folder = "报告导出目录";
        public const string Prop_Last_Report_Export = "最近报告导出";
        public const string Prop_Start_AI_Param_Search_Now = "立即开始 AI 扫参";
        public const string Prop_AiSearch_MaxBars = "扫参最大K线数";
        /// <summary>
        /// Per its own text, 0 uses all history. A positive N limits silent-trial backtests to the
        /// latest N bars while profiling still uses every signal. For example, N = 5000 on a
        /// 40,000-bar chart backtests only the last 5000 bars.
        /// </summary>
        public const string Desc_AiSearch_MaxBars = "0=使用全部历史K线；>0 时 silent trial 仅回测最近 N 根（画像仍用全量信号）。";
        public const string Prop_Last_Search_Report_Path = "最近扫参报告路径";
        public const string Prop_Copyright = "版权";
        public const string Prop_Disclaimer = "免责声明";
        public const string Group_Legal = "法律声明";
        public const string Legal_CopyrightText = "© 2026 Jordan Sample. All rights reserved.";
        public const string Legal_DisclaimerText = "本指标仅供参考，不构成投资建议。交易存在重大亏损风险，历史表现不代表未来结果。作者不对基于本指标做出的任何交易决策承担责任。";

        // StatsWindowMode display name
        public const string Enum_StatsWindow_Off = "关闭";
        public const string Enum_StatsWindow_Floating = "浮窗";

        // ReadOnly property descriptions
        public const string Desc_Please_enter_your_License_Key_in_the_settings_panel = "请在设置面板输入授权码";
        /// <summary>
        /// Explains that the HH:mm fields use one constant UTC offset, and that the ES presets
        /// button can fill them from US Eastern hours.
        /// </summary>
        public const string Desc_HH_mm_below_use_this_fixed_UTC_offset_Use_Apply_ES_Presets_to_fill_sessions_and_VWAP_from_US_Eastern_ES_hours = "下方 HH:mm 使用固定 UTC 偏移。可点「应用ES时段预设」从美东 ES 时段填充。";
        public const string Desc_Fill_Session_1_3_and_VWAP_window_from_ES_Asia_Europe_US_RTH_into_the_UTC_offset_above = "将 ES 亚洲/欧洲/美国 RTH 时段与 VWAP 窗口填入上方 UTC 偏移。";
        /// <summary>
        /// States the gate rule: with several sessions enabled, trading is allowed whenever the
        /// wall-clock time falls inside any one of them. Stopping for the day after session 1
        /// therefore means disabling sessions 2 and 3.
        /// </summary>
        public const string Desc_Multi_Session_Trading_Gate = "启用多个 Session 时，只要当前墙钟时间落在任一 Session 内即可交易。若希望 Session 1 结束后全天停止，请关闭 Session 2/3。";
        /// <summary>
        /// Says the DOM strength window shows live bid/ask pressure and requires realtime mode.
        /// </summary>
        public const string Desc_DomVisEnabled = "在独立浮窗中显示实时 DOM 买盘/卖盘力量对比曲线。需实时模式。";
        public const string Desc_VWAP_session_Asia_open_US_close_is_set_via_Trading_Sessions_Apply_ES_Presets = "VWAP 时段（亚洲开盘→美国收盘）通过「交易时段→应用ES时段预设」设置。";
        /// <summary>
        /// Default vault path text shown to the user as a description. It is not used as a path by
        /// this class.
        /// </summary>
        public const string Desc_Parameter_preset_vault_root_folder_Default_Documents_sollarex_param_vault = "参数库根目录。默认：Documents\\\\sollarex_param_vault";
        public const string Desc_Open_the_parameter_vault_browser_window = "打开参数库浏览浮窗。";
        public const string Desc_Open_the_vault_folder_in_Windows_Explorer = "在资源管理器中打开参数库文件夹。";
        public const string Desc_Backtest_bundle_export_folder_Default_same_as_Reconciliation_export_folder = "回测包导出目录。默认与对账导出目录相同。";
        /// <summary>
        /// Notes that the one-click search requires the strategy to be stopped first, matching
        /// AlertAiSearchStopFirst.
        /// </summary>
        public const string Desc_One_click_parameter_search_on_current_chart_strategy_must_be_stopped = "在当前图表上一键扫参（须先停止策略）。";
        public const string Desc_Read_only_path_to_the_latest_AI_param_search_diagnostic_report = "只读：最近一次 AI 扫参诊断报告路径。";

        // Float.* locale
        public const string Float_SavePresetHeader = "保存参数档案";
        /// <summary>
        /// Hint that an empty preset name gets an automatic name.
        /// </summary>
        public const string Float_PresetNameHint = "档案名称（留空则自动命名）";
        public const string Float_ProfileConfirmSubtitle = "AI 扫参 — 画像确认（检查候选与权重）";
        /// <summary>
        /// {0} takes the mode caption and {1} the trim percent. For example, "X" and 5 give
        /// '模式：X；去尾 5% 后取经验分位…'. The rest describes empirical quantiles after trimming, imbalance
        /// steps from 100 to 500%, and anchor minimum-volume ratios.
        /// </summary>
        public const string Float_ProfileModeHintFmt = "模式：{0}；去尾 {1}% 后取经验分位；失衡(Imbalance) 100–500% 档位；锚点最小成交量比率。";
        /// <summary>
        /// Defines the sample fields: min and max of raw 3+2 signals at the C5 bar, and pass rate
        /// as the share passing at that threshold.
        /// </summary>
        public const string Float_ProfileExtremeHint = "极值样例 = 图表上原始 3+2 信号的最小/最大（C5 bar）。通过率 = 该阈值下通过过滤的比例。";
        public const string Float_ProfileFunnelHint = "此处不显示分阶段漏斗；扫参完成后进度浮窗显示 Top1 全窗口漏斗（最优 trial 配置）。";
        public const string Float_SearchModesLabel = "搜索模式（多选进入搜索空间）";
        public const string Float_MinSamplePrefix = "最小样例：";
        public const string Float_MaxSamplePrefix = "最大样例：";
        public const string Float_CandidateListLabel = "候选列表（逗号分隔）：";
        /// <summary>
        /// The six weight labels further down, from win rate to stability, are the fields this
        /// panel title says must add up to 100.
        /// </summary>
        public const string Float_WeightPanelTitle = "综合评分权重（合计须 = 100）";
        public const string Float_InitialCapitalLabel = "初始本金（USD）— 用于扫参回测与权益曲线";
        public const string Float_ReprofileButton = "重新画像";
        public const string Float_ConfirmSaveButton = "确认并保存";
        public const string Float_ConfirmStartSearchButton = "确认并开始扫参";
        public const string Float_WeightErrorTitle = "权重错误";
        public const string Float_CandidateListEmptyFmt = " 候选列表不能为空";
        public const string Float_ValidationFailedTitle = "校验失败";
        /// <summary>
        /// Validation texts for the profile window. Capital must be a number above zero, and
        /// weights must be integers summing to 100.
        /// </summary>
        public const string Float_InvalidInitialCapital = "初始本金须为大于 0 的数字";
        public const string Float_WeightsMustBeInt = "权重须为整数";
        /// <summary>
        /// {0} shows the current sum, so 95 gives '权重合计须为 100（当前 95）'.
        /// </summary>
        public const string Float_WeightsSumErrorFmt = "权重合计须为 100（当前 {0}）";
        /// <summary>
        /// Each suffix begins with ' | ' so it reads as a further clause when appended to a line,
        /// as in the {3} slot of Float_SearchSpaceLineFmt.
        /// </summary>
        public const string Float_GridUnavailableSuffix = " | Grid 穷举不可用（>2000）；使用 OptiSharp TPE/Random";
        public const string Float_SpaceMuchLargerSuffix = " | 警告：搜索空间远大于 trial 预算";
        public const string Float_SpaceHugeSuffix = " | 警告：搜索空间极大";
        /// <summary>
        /// Five slots: bar-passes and grid size with N0 digit grouping, MaxTrials as given, bar
        /// count N0, and minutes F0. Under a comma-grouping culture, 12345678, 2000000, 300, 40000
        /// and 17.6 print '工作量≈12,345,678 bar-pass | Grid≈2,000,000 | MaxTrials=300 | K线=40,000 |
        /// 预估≥18 分钟'.
        /// </summary>
        public const string Preflight_SummaryFmt = "工作量≈{0:N0} bar-pass | Grid≈{1:N0} | MaxTrials={2} | K线={3:N0} | 预估≥{4:F0} 分钟";
        /// <summary>
        /// Begins with a newline so it appends as a new line. The slot order differs from
        /// Preflight_SummaryFmt: minutes first, then bar-passes, then grid.
        /// </summary>
        public const string Preflight_EstimatedTimeLineFmt = "\n预估耗时 ≥ {0:F0} 分钟 | bar-pass≈{1:N0} | Grid≈{2:N0}（无上限，仅供参考）";
        /// <summary>
        /// Both status suffixes start with a newline. One says the search can start directly, and
        /// the other warns that a confirmation box follows.
        /// </summary>
        public const string Preflight_StatusReadySuffix = "\n可直接开始扫参。";
        public const string Preflight_StatusConfirmSuffix = "\n工作量较大，点击「确认并开始扫参」后将弹出确认框。";
        /// <summary>
        /// Three tiers of preflight hint: blocked outright, needs confirmation, or a warning that
        /// the optimizer will sample rather than enumerate.
        /// </summary>
        public const string Preflight_HardBlockHint = "工作量过大，无法开始扫参：";
        public const string Preflight_ConfirmHint = "工作量较大，继续前请确认：";
        public const string Preflight_WarnHint = "提示：搜索空间大于 trial 预算，OptiSharp 将采样而非穷举。";
        /// <summary>
        /// Caps written into the text: 80 million bar-passes, one billion grid size, and 3000
        /// trials. They are literal and are not linked to any value in this class.
        /// </summary>
        public const string Preflight_BarPassesBlockFmt = "bar-pass={0:N0}（上限 8000 万）";
        public const string Preflight_GridBlockFmt = "GridSize={0:N0}（上限 10 亿）";
        public const string Preflight_TrialsBlockFmt = "MaxTrials={0}（上限 3000）";
        /// <summary>
        /// Warning variants without caps. They use ≈ in place of = and take one N0 slot each.
        /// </summary>
        public const string Preflight_BarPassesWarnFmt = "bar-pass≈{0:N0}";
        public const string Preflight_GridWarnFmt = "GridSize≈{0:N0}";
        public const string Preflight_BarsWarnFmt = "K线≈{0:N0}";
        public const string Preflight_ConfirmTitle = "确认开始扫参";
        /// <summary>
        /// {0} and {1} are separated by blank lines and followed by a literal advice line. The
        /// MaxTrials ≤500 suggestion in it is text only.
        /// </summary>
        public const string Preflight_ConfirmBodyFmt = "{0}\n\n{1}\n\n建议：降低 MaxTrials（≤500）、缩小候选列表，或设置 AiSearchMaxBars 限制回测 K 线。";
        public const string Preflight_BlockedTitle = "无法开始扫参";
        /// <summary>
        /// Only a newline and one slot, used to append another line to an existing message.
        /// </summary>
        public const string Preflight_WorkloadLineSuffix = "\n{0}";
        public const string Progress_PreparingSearch = "正在准备扫参引擎…";
        /// <summary>
        /// The % is literal, so the coverage slot must already be a percentage. For example, 300
        /// trials over 1,500,000 combinations is 0.0002, times 100 gives 0.02, and F4 prints
        /// '覆盖率≈0.0200%'. {3} follows directly.
        /// </summary>
        public const string Float_SearchSpaceLineFmt = "搜索空间组合数≈{0:N0}（参考）| MaxTrials={1} | 覆盖率≈{2:F4}%{3}";
        public const string Float_VaultSearchTooltip = "搜索名称 / 品种 / 图表 / 分类";
        public const string Float_SymbolFilter = "品种";
        public const string Float_ChartFilter = "图表";
        public const string Float_CategoryFilter = "分类";
        /// <summary>
        /// The trailing space in the sort label and the leading spaces in the stage label keep
        /// separation when they are placed next to their controls.
        /// </summary>
        public const string Float_SortLabel = "排序 ";
        public const string Float_StageFilterLabel = "  阶段 ";
        public const string Float_ApplySelected = "应用选中";
        public const string Float_Rename = "重命名";
        public const string Float_Delete = "删除";
        public const string Float_OpenFolder = "打开文件夹";
        public const string Float_VaultEmptyHint = "参数库为空。AI 扫参完成后可在结果页一键保存。";
        /// <summary>
        /// Vault count line, such as '共 12 条档案' for 12 entries.
        /// </summary>
        public const string Float_VaultCountFmt = "共 {0} 条档案";
        public const string Float_Stage2Short = "二阶";
        public const string Float_Stage1Short = "一阶";
        public const string Float_RenamePresetFmt = "重命名档案（当前：{0}）";
        /// <summary>
        /// Two newlines put a blank line between the question and the entry name in {0}.
        /// </summary>
        public const string Float_DeleteConfirmFmt = "确定删除此档案？\n\n{0}";
        public const string Float_DeleteConfirmTitle = "确认删除";
        public const string Float_None = "无";
        public const string Float_MartingaleShort = "马丁";
        public const string Float_MartingaleStage2Label = "马丁二阶";
        public const string Float_KellyStage2Label = "凯利二阶";
        public const string Float_FixLotCard = "固定手数";
        public const string Float_MartingaleCard = "马丁(Martingale)";
        public const string Float_KellyCard = "凯利(Kelly)";
        public const string Float_Top1Role = "Top1";
        public const string Float_EndBarFmt = "结束Bar={0}";
        /// <summary>
        /// Six slots. Win rate {2:F1} is followed by a literal %, so it expects 62.5 rather than
        /// 0.625. {5} starts on a new line. Card_WrFmt differs: it uses P1 and expects a fraction.
        /// </summary>
        public const string Float_ResultSummaryFmt = "Score={0:F1} · Net=${1:F0} · 胜率={2:F1}% · Trades={3} · 本金=${4:F0}\n{5}";
        /// <summary>
        /// {3} is appended right after the closing bracket, with no separator.
        /// </summary>
        public const string Float_SignalsSummaryFmt = "信号={0}（多={1}，空={2}）{3}";
        public const string Float_VwapSection = "VWAP：";
        public const string Float_FootprintSection = "足迹(Footprint)：";
        public const string Float_UseDeltaConfirm = "使用差额(Delta)确认";
        public const string Float_EnableVolume = "启用成交量(Volume)";
        public const string Float_EnableDeltaLong = "启用差额(Delta)做多";
        public const string Float_EnableDeltaShort = "启用差额(Delta)做空";
        /// <summary>
        /// Labels for the six score weights that Float_WeightPanelTitle requires to sum to 100.
        /// </summary>
        public const string Float_WeightWinRate = "胜率(WinRate)";
        public const string Float_WeightTradeCount = "交易数(TradeCount)";
        public const string Float_WeightNetProfit = "净利(NetProfit)";
        public const string Float_WeightDrawdown = "回撤(Drawdown)";
        public const string Float_WeightEv = "期望值(EV)";
        public const string Float_WeightStability = "稳定性(Stability)";
        /// <summary>
        /// The percent is passed as a whole-number value, so 37.4 gives '→通过 37%'.
        /// </summary>
        public const string Float_PassRateFmt = "→通过 {0:F0}%";
        /// <summary>
        /// Sort captions by score or period, with the arrow showing descending or ascending order.
        /// </summary>
        public const string Float_SortScoreDesc = "Score↓";
        public const string Float_SortScoreAsc = "Score↑";
        public const string Float_SortPeriodDesc = "Period↓";
        public const string Float_SortPeriodAsc = "Period↑";
        public const string Float_FilterAll = "全部";
        /// <summary>
        /// Vault entry line. {1} is net profit rounded by F0 after 'Net$', {2} is score with one
        /// decimal after 'Sc', and {4} sits right before a literal 'D'. Six slots are needed even
        /// when some are empty.
        /// </summary>
        public const string Float_EntryFormatFmt = "{0} | Net${1:F0} | Sc{2:F1} | {3} | {4}D | {5}";
        public const string Float_StatsCompactTooltip = "紧凑视图(C)";
        public const string Float_StatsFullTooltip = "完整视图(F)";
        public const string Float_StatsCloseTooltip = "关闭(×)";
        public const string Float_StatsLoading = "加载中…";
        public const string Float_StatsNoTrades = "尚无交易";
        /// <summary>
        /// Left-axis caption of the stats chart, naming trade number 1 as the start.
        /// </summary>
        public const string Float_StatsTradeAxisLeft = "交易 #1";
        public const string Float_AiSetupMaxTrials = "最大 Trial 数";
        public const string Float_AiSetupParamSource = "参数来源";
        public const string Float_AiSetupOptimizer = "优化器";
        public const string Float_AiSetupCandidateMode = "候选模式";
        public const string Float_AiSetupTrimFields = "去尾% / 分位步长 / σ步长";
        public const string Float_AiSetupExplorationRatio = "探索比例（0.1–0.5）";
        public const string Float_AiSetupImbalanceGrid = "失衡(Imbalance)比例网格 / 失衡量锚点% / 收盘拒绝网格";
        public const string Float_AiSetupManualSection = "手填列表（参数来源=手填列表时生效）";
        public const string Float_AiSetupManualRr = "RR / 观察 / 方向 / VWAP / FP";
        public const string Float_AiSetupManualImb = "失衡(Imbalance) / 吸收(Absorption)";
        public const string Float_AiSetupManualVol = "成交量(Volume) / 差额(Delta)";
        public const string Float_AiSetupWeightJson = "评分权重 JSON（可选）";
        /// <summary>
        /// The ranges in these three errors are text: trials of at least 10, minimum trades from 1
        /// to 500, and an exploration ratio from 0.1 to 0.5. Float_AiSetupExplorationRatio shows
        /// the same 0.1–0.5 bounds.
        /// </summary>
        public const string Float_AiSetupMaxTrialsError = "最大 Trial 数须为 ≥10 的整数。";
        public const string Float_AiSetupMinTradesError = "最小交易数须为 1–500 的整数。";
        public const string Float_AiSetupExplorationError = "探索比例须在 0.1–0.5 之间。";
        public const string Vault_FilterStage2Martingale = "二阶马丁";
        public const string Vault_FilterStage2Kelly = "二阶凯利";
        /// <summary>
        /// Vault action results. Each Fmt takes a single slot for the name or the error message.
        /// </summary>
        public const string Vault_SaveFailedNoPlan = "保存失败：无可用搜索方案。";
        public const string Vault_SavedFmt = "已保存：{0}";
        public const string Vault_SaveFailedFmt = "保存失败：{0}";
        public const string Vault_InvalidEntry = "无效的参数库条目。";
        public const string Vault_AppliedFmt = "已应用：{0}";
        public const string Vault_ApplyFailedFmt = "应用失败：{0}";
        public const string Report_ExportedFmt = "回测报告已导出：{0}";
        /// <summary>
        /// {0} is the total trade count, to which the text applies 10%, 30% and 50%. For example,
        /// 200 trades give lookbacks of 20, 60 and 100. {1} is shown in brackets, and {2} lists
        /// what remains after negative-expectancy buckets are dropped.
        /// </summary>
        public const string Stage2_LookbackExplainFmt = "从 {0} 笔交易 ×10%/30%/50%（{1}）；移除负期望桶；保留：{2}";
        public const string Vault_NameRequired = "名称不能为空。";
        public const string Vault_EntryNotFound = "未找到档案。";
        public const string Vault_FileMissing = "档案文件缺失。";
        public const string Vault_RenamedFmt = "已重命名为：{0}";
        public const string Vault_RenameFailedFmt = "重命名失败：{0}";
        public const string Vault_DeletedFmt = "已删除：{0}";
        public const string Vault_DeleteFailedFmt = "删除失败：{0}";
        public const string Vault_OpenFolderFailedFmt = "打开文件夹失败：{0}";
        public const string Vault_NoStage2Result = "保存失败：无二阶结果。";
        public const string Vault_OpenVaultFailedFmt = "打开参数库失败：{0}";
        /// <summary>
        /// Progress line for the first search step: scanning raw 3+2 signals and building σ
        /// candidates.
        /// </summary>
        public const string ProgressScanSignals = "扫描原始 3+2 信号并构建 σ 候选…";
        public const string Hud_State = "状态";
        public const string Hud_Pos = "持仓";
        public const string Hud_PnL = "盈亏";
        public const string Hud_Trades = "交易";
        public const string Hud_FP = "足迹(FP)";
        public const string Hud_FPData = "足迹数据";
        public const string Hud_FPStatus = "足迹状态";
        public const string Hud_FPMarkers = "FP标记";
        public const string Hud_FPMarkerLb = "FP标记回看";
        /// <summary>
        /// HUD section headers are wrapped in ── box-drawing dashes so they stand apart from the
        /// label rows.
        /// </summary>
        public const string Hud_SectionChart = "── 图表 ──";
        public const string Hud_TFRaw = "周期原始";
        public const string Hud_TFType = "周期类型";
        public const string Hud_Type = "类型";
        public const string Hud_IsRange = "Range图";
        public const string Hud_RunMode = "运行模式";
        public const string Hud_BTExec = "回测执行";
        public const string Hud_PredFP = "预测足迹";
        public const string Hud_PredVolD = "预测量/差额";
        public const string Hud_PredOrd = "预测订单";
        public const string Hud_PredLimOff = "预测限价偏移";
        public const string Hud_PredPend = "预测挂单";
        public const string Hud_SameBar = "同K线策略";
        public const string Hud_OCOMode = "OCO模式";
        /// <summary>
        /// OCO mode and OCO status are separate rows: the configured mode, then its current state.
        /// </summary>
        public const string Hud_OCOStatus = "OCO状态";
        public const string Hud_VWAPStore = "VWAP缓存";
        public const string Hud_SectionFootprint = "── 足迹(Footprint) ──";
        public const string Hud_FPMode = "FP模式";
        public const string Hud_FPFailOpen = "FP失败放行";
        public const string Hud_Imb = "失衡";
        public const string Hud_Abs = "吸收";
        public const string Hud_FPC1C5L = "FP C1-C5 多";
        public const string Hud_FPC1C5S = "FP C1-C5 空";
        public const string Hud_SectionPosition = "── 持仓 ──";
        public const string Hud_Runtime = "运行时";
        public const string Hud_Health = "健康";
        public const string Hud_HealthAct = "健康动作";
        public const string Hud_LastCheck = "上次检查";
        public const string Hud_Pending = "挂单中";
        public const string Hud_ActualPos = "实际持仓";
        public const string Hud_Protection = "保护";
        public const string Hud_Lock = "锁";
        public const string Hud_LastEntryBar = "上次入场Bar";
        public const string Hud_TradeId = "交易ID";
        public const string Hud_Dir = "方向";
        public const string Hud_ModelEntry = "模型入场";
        public const string Hud_FillEntry = "成交入场";
        public const string Hud_SL = "止损";
        public const string Hud_TP = "止盈";
        public const string Hud_Lots = "手数";
        public const string Hud_BE = "保本";
        public const string Hud_TPExp = "止盈预期";
        public const string Hud_TPAct = "止盈实际";
        public const string Hud_TrailSL = "移动止损";
        /// <summary>
        /// The ⚠ prefix marks warning rows for a same-bar fill and a broker position.
        /// </summary>
        public const string Hud_SameBarWarn = "⚠ 同K线";
        public const string Hud_Status = "状态";
        public const string Hud_BrokerPosWarn = "⚠ 券商持仓";
        public const string Hud_SectionPosLimit = "── 持仓上限 ──";
        public const string Hud_MaxLots = "最大手数";
        public const string Hud_UsedLots = "已用手数";
        public const string Hud_Remaining = "剩余";
        public const string Hud_SectionDailyRisk = "── 日内风险 ──";
        public const string Hud_DailyLoss = "日内亏损";
        public const string Hud_DailyLimit = "日内上限";
        public const string Hud_SectionSessions = "── 交易时段 ──";
        public const string Hud_TradingOff = "交易";
        public const string Hud_SessionFmt = "时段{0}";
        public const string Hud_SectionStats = "── 统计 ──";
        public const string Hud_WLB = "胜/负/平";
        public const string Hud_Timeout = "超时";
        public const string Hud_Ambiguous = "歧义";
        public const string Hud_WinRate = "胜率";
        public const string Hud_NetTicks = "净Ticks";
        public const string Hud_SimNet = "模拟净利$";
        public const string Hud_FillNet = "成交净利$";
        public const string Hud_Slippage = "滑点$";
        public const string Hud_Fees = "费用$";
        public const string Hud_NetFees = "扣费后净利$";
        public const string Hud_ProfitPct = "收益率%";
        /// <summary>
        /// The EV section measures ticks per lot, as the '(t/手)' in the header states.
        /// </summary>
        public const string Hud_SectionEv = "── EV (t/手) ──";
        public const string Hud_EvAll = "EV全部";
        public const string Hud_EvAllModel = "EV全部(模型)";
        public const string Hud_EvFill = "EV成交";
        public const string Hud_EvExAmb = "EV除歧义";
        public const string Hud_EvAmbOnly = "EV仅歧义";
        public const string Hud_AvgWin = "均赢";
        public const string Hud_AvgLoss = "均亏";
        public const string Hud_AvgMFE = "均MFE";
        public const string Hud_AvgMAE = "均MAE";
        public const string Hud_AvgGiveback = "均回吐";
        public const string Hud_MFECapture = "MFE捕获率";
        public const string Hud_EvLong = "EV做多";
        public const string Hud_EvShort = "EV做空";
        /// <summary>
        /// Two leading spaces indent these rows beneath the EV long and EV short rows.
        /// </summary>
        public const string Hud_WRIndent = "  胜率";
        public const string Hud_AvgWIndent = "  均赢";
        public const string Hud_SectionSizing = "── 仓位 ──";
        public const string Hud_Mode = "模式";
        public const string Hud_SLTicks = "止损Ticks";
        public const string Hud_MartDebt = "马丁债务";
        public const string Hud_MartMax = "马丁上限";
        public const string Hud_MartHalt = "马丁暂停";
        public const string Hud_KellyWR = "凯利胜率";
        public const string Hud_KellyF = "凯利f*";
        public const string Hud_KellyLots = "凯利手数";
        public const string Hud_KellySkip = "凯利跳过";
        public const string Hud_SizingSkip = "仓位跳过";
        public const string Hud_MarginCap = "保证金上限";
        public const string Hud_MarginBlocked = "保证金阻断";
        public const string Hud_PeakLots = "峰值手数";
        public const string Hud_TotalLots = "总手数";
        public const string Hud_PeakMargin = "峰值保证金";
        public const string Hud_SectionStreaks = "── 连赢连亏 ──";
        public const string Hud_MaxWinStr = "最大连赢";
        public const string Hud_MaxLossStr = "最大连亏";
        public const string Hud_MaxDD = "最大回撤%";
        public const string Hud_SectionLossDist = "── 连亏分布 ──";
        /// <summary>
        /// Loss-streak buckets 1, 2–3, 4, 5–6 and 7+ cover every streak length from one upward
        /// without gaps.
        /// </summary>
        public const string Hud_LossDist1 = "1";
        public const string Hud_LossDist23 = "2–3";
        public const string Hud_LossDist4 = "4";
        public const string Hud_LossDist56 = "5–6";
        public const string Hud_LossDist7p = "7+";
        public const string Hud_SectionDoubling = "── 加倍 ──";
        public const string Hud_Doubles = "加倍次数";
        public const string Hud_AvgInterval = "平均间隔";
        /// <summary>
        /// Leading spaces indent the doubling entries. The 'more' line shows how many entries are
        /// not listed.
        /// </summary>
        public const string Hud_DoubleDateFmt = "  x{0}";
        public const string Hud_DoubleMoreFmt = "  +{0} 更多";
        public const string Hud_Flat = "空仓";
        public const string Hud_Detecting = "检测中…";
        public const string Hud_Yes = "是";
        public const string Hud_No = "否";
        public const string Hud_OK = "正常";
        public const string Hud_Unavailable = "不可用";
        public const string Hud_PendingFill = "待成交";
        public const string Hud_NA = "—";
        public const string Hud_FullMarker = "全部";
        public const string Hud_TradingAllHours = "全天";
        public const string Hud_HaltedStatus = "⚠ 已暂停";
        public const string Hud_LockOn = "开";
        public const string Hud_LockOff = "关";
        public const string Hud_KellySkipAllowed = "允许";
        public const string Hud_KellySkipMinLot = "至少1手";
        /// <summary>
        /// Describes the cap as lots ≤ floor(equity / (margin + risk per lot)). For example, equity
        /// 10,000, margin 500 and risk 250 give floor(13.33) = 13 lots.
        /// </summary>
        public const string Hud_MarginCapDesc = "手数 ≤ floor(权益/(保证金+每手风险))";
        public const string Hud_NoErr = "无/错";
        /// <summary>
        /// F0 rounds, so 3.6 gives '4 根Bar'.
        /// </summary>
        public const string Hud_BarsUnitFmt = "{0:F0} 根Bar";
        /// <summary>
        /// 8 and 2 give '8-Range  缓冲:2'. The time-chart variant keeps only the buffer slot.
        /// </summary>
        public const string Hud_RangeChartFmt = "{0}-Range  缓冲:{1}";
        public const string Hud_TimeChartFmt = "时间  缓冲:{0}";
        public const string Hud_RangeYesFmt = "是 ★";
        /// <summary>
        /// 42 and 57.14 give '42 / 胜率 57.1%'. The rate is already a percentage here.
        /// </summary>
        public const string Hud_CompactTradesFmt = "{0} / 胜率 {1:F1}%";
        /// <summary>
        /// Lots first, then a bracketed second slot.
        /// </summary>
        public const string Hud_BrokerPosFmt = "{0} 手 ({1})";
        public const string Float_VaultSelectFirst = "请先选择一条档案。";
        public const string Float_VaultApplyRequestedFmt = "已请求应用：{0}";
        public const string Float_RenamePresetTitle = "重命名参数档案";
        public const string Float_Close = "关闭";
        public const string Float_Cancel = "取消";
        public const string Float_PassRatePrefix = "通过率: ";
        public const string Float_WeightSumFmt = "合计 = {0}";
        public const string Float_WeightSumUnknown = "合计 = ?";
        /// <summary>
        /// {0} names the configuration and {1} is shown in brackets after '全窗漏斗'.
        /// </summary>
        public const string Float_FunnelHeaderFmt = "{0} 全窗漏斗（{1}）";
        public const string AiSearchPhaseDefault = "AI 扫参";
        public const string Float_Stage2MartDebtLabel = "马丁最大债务 $（默认预设，可手动改）";
        public const string Float_Stage2MartLotsLabel = "马丁最大手数（默认预设，可手动改）";
        /// <summary>
        /// The default 60/40 split of net profit against drawdown is part of the caption text.
        /// </summary>
        public const string Float_Stage2ScoreWeightsLabel = "评分权重 净利/回撤（默认 60/40）";
        public const string Float_Stage2KellyMaxRiskLabel = "凯利最大风险 %（默认预设，可手动改）";
        /// <summary>
        /// Marked read-only in its caption because the lookback list is generated, as
        /// Stage2_LookbackExplainFmt describes.
        /// </summary>
        public const string Float_Stage2KellyLookbackLabel = "凯利回看交易数（自动生成，只读）";
        public const string Float_Stage2KellySkipLabel = "凯利可跳过交易（true/false）";
        public const string Float_AiSetupEngineSection = "扫参引擎";
        public const string Float_AiSetupMinTrades = "最低交易次数（低于此值的组合将被淘汰）";
        /// <summary>
        /// Footprint marker text with a count after ×, so 3 gives '买失衡×3'.
        /// </summary>
        public const string Marker_BI_Fmt = "买失衡×{0}";
        public const string Marker_SI_Fmt = "卖失衡×{0}";
        public const string Marker_AbsLow = "低位吸收";
        public const string Marker_AbsHigh = "高位吸收";
        public const string FpSrc_None = "无";
        /// <summary>
        /// Long and short footprint HUD lines. Each takes the absorption value first, then the buy
        /// or sell imbalance value.
        /// </summary>
        public const string Hud_FpPatternLongFmt = "吸收:{0} 买失衡:{1}";
        public const string Hud_FpPatternShortFmt = "吸收:{0} 卖失衡:{1}";
        public const string Card_Live = "实盘";
        public const string Card_Model = "模型";
        public const string Card_Long = "多";
        public const string Card_Short = "空";
        public const string Card_Pending = "待成交";
        public const string Card_CancelPrefix = "取消";
        public const string Card_Ambiguous = " 歧义";
        /// <summary>
        /// Short exit captions for trade cards: take profit, stop loss, break-even, trailing,
        /// timeout, candle exit, and still open.
        /// </summary>
        public const string Card_Exit_TP = "止盈";
        public const string Card_Exit_SL = "止损";
        public const string Card_Exit_BE = "保本";
        public const string Card_Exit_TR = "移动止损";
        public const string Card_Exit_TO = "超时";
        public const string Card_Exit_CE = "K线出场";
        public const string Card_Exit_Open = "持仓";
        /// <summary>
        /// F2 prints two decimals for both prices, so 4521.25 and 4520.5 give '预测  4521.25  C4
        /// 4520.50'.
        /// </summary>
        public const string Card_PredFmt = "预测  {0:F2}  C4 {1:F2}";
        public const string Card_ExpBarFmt = "到期  bar {0}";
        public const string Card_FillPredFmt = "成交  {0:F2}  预测 {1:F2}";
        /// <summary>
        /// The slippage value is printed as given and followed by 't' for ticks.
        /// </summary>
        public const string Card_SlipFmt = "滑点  {0}t";
        public const string Card_EntryFmt = "入场  {0:F2}";
        /// <summary>
        /// The sign is literal before the tick count, minus for the stop and plus for the target. A
        /// distance of 8 therefore shows as '-8t' or '+8t'.
        /// </summary>
        public const string Card_SlFmt = "止损  {0:F2}  -{1}t";
        public const string Card_TpFmt = "止盈  {0:F2}  +{1}t";
        public const string Card_PreTpFmt = "预测止盈  {0:F2}  +{1}t";
        public const string Card_ActTpFmt = "实际止盈  {0:F2}  +{1}t";
        /// <summary>
        /// The two-section '+0;-0' pattern prints a plus for positive and zero values and a minus
        /// for negatives, with no decimals. So 12 shows '+12', 0 shows '+0', and -7.6 shows '-8'.
        /// </summary>
        public const string Card_PrePnLFmt = "预测盈亏 {0:+0;-0}t  ${1:+0;-0}";
        /// <summary>
        /// The fees in {2} are rounded to whole dollars with no sign. {3} is appended right after,
        /// with no separator.
        /// </summary>
        public const string Card_ActPnLFmt = "实际盈亏 {0:+0;-0}t  ${1:+0;-0}  费 ${2:0}{3}";
        public const string Card_FillOnlyFmt = "成交  {0:F2}";
        public const string Card_PredOnlyFmt = "预测  {0:F2}";
        public const string Card_WhyFmt = "原因  {0}";
        /// <summary>
        /// P1 multiplies by 100, so a fraction such as 0.625 prints about 62.5 with the culture's
        /// percent sign.
        /// </summary>
        public const string Card_WrFmt = "胜率  {0:P1}";
        public const string Card_FillPnLFmt = "成交 ${0:+0;-0} 滑点 ${1:+0;-0} 费 ${2:0}";
        public const string Card_RiskFmt = "风险  {0}t";
        public const string Card_StateFmt = "状态  {0}";
        /// <summary>
        /// 7, 多, 止盈, 12 and an empty {4} give '#7 多 止盈 +12t'. The open-trade variant drops the tick
        /// and trailing slots.
        /// </summary>
        public const string Card_CompactFmt = "#{0} {1} {2} {3:+0;-0}t{4}";
        public const string Card_CompactOpenFmt = "#{0} {1} {2}";
        /// <summary>
        /// The plus sign here is literal text, not a format section. The other PnL lines use
        /// '+0;-0' to choose the sign.
        /// </summary>
        public const string Card_PnlWinFmt = "盈亏  +{0}t{1}{2}";
        public const string Card_PnlWinCeFmt = "盈亏  {0:+0;-0}t {1}{2}{3}";
        public const string Card_PnlTrailFmt = "盈亏  {0:+0;-0}t {1}{2}{3}";
        public const string Card_PnlLossFmt = "盈亏  {0}t {1}{2}{3}";
        public const string Card_PnlBeFmt = "盈亏  {0:+0;-0}t {1}{2}";
        public const string Card_PnlToFmt = "盈亏  {0:+0;-0}t {1}{2}";
        /// <summary>
        /// 3 lots and a total of -24 give ' x3=-24t'. The leading space lets it follow the per-lot
        /// figure.
        /// </summary>
        public const string Card_LotsTotalFmt = " x{0}={1:+0;-0}t";
        /// <summary>
        /// Rounded to whole dollars with the sign chosen by the pattern, so 37.6 gives ' / $+38'.
        /// </summary>
        public const string Card_MoneyFmt = " / ${0:+0;-0}";
}
