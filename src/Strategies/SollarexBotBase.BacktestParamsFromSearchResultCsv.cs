/*
 * Writes strategy parameters and backtest results to disk as CSV and JSON files, and opens
 * parameter-vault dialogs on the WPF UI thread. The vault path writes a section,key,value CSV from
 * a stage-2 sizing search result. The reconciliation path runs only when
 * _exportReconciliationDataBundle is set. It writes a parameter CSV, a per-bar CSV and a
 * footprint-level CSV into one folder, then a JSON manifest naming those files. The bar rows are
 * built once and feed both the bars file and the footprint file. Cell text goes through ParamCsv
 * and numbers use invariant culture, so the output does not depend on the machine locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using ATAS.Indicators;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase
    {
        /// <summary>
        /// Every row is tagged meta, stats or config. Meta records where the result came from,
        /// stats come from stage2.Best, and config rows come from stage2.BestConfig in its
        /// enumeration order. Both pick_category and parent_pick_category carry candidate.Title.
        /// </summary>
        private void WriteVaultStage2Csv(
            string fullPath,
            ParamVaultSaveContext ctx,
            ParamSearchCandidateResult candidate,
            SizingStage2ResultBundle stage2,
            string displayName,
            string fileId,
            SizingMode mode,
            string stageLabel)
        {
            var b = stage2.Best;
            var rows = new List<string>
            {
                "section,key,value"
            };

            // Both local helpers append to rows, so rows appear in the file in the order these
            // helpers are called.
            void Meta(string key, string value) => rows.Add("meta," + ParamCsv(key) + "," + ParamCsv(value));

            // Invariant-culture conversion keeps "." as the decimal separator, so 12.5 is never
            // written as 12,5. A null conversion result becomes an empty cell.
            void Stat(string key, object value) =>
                rows.Add("stats," + ParamCsv(key) + "," +
                    ParamCsv(Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""));

            Meta("display_name", displayName);
            Meta("symbol", ctx.Symbol);
            Meta("symbol_bucket", ctx.SymbolBucket);
            Meta("chart_type", ctx.ChartType);
            Meta("chart_type_bucket", ctx.ChartTypeBucket);
            Meta("chart_parameter", ctx.ChartParameter);
            Meta("period_days", ctx.PeriodDays.ToString(CultureInfo.InvariantCulture));
            Meta("pick_category", candidate.Title);
            Meta("search_stage", "2");
            Meta("sizing_mode", mode.ToString());
            Meta("stage2_mode_label", stageLabel);
            Meta("parent_pick_category", candidate.Title);
            // The fixed pattern with invariant culture gives the same timestamp text on every
            // locale.
            Meta("tested_at", stage2.CompletedAtLocal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            Meta("file_id", fileId);

            Stat("composite_score", b.Score);
            Stat("win_rate_pct", b.WinRatePct);
            Stat("net_usd", b.NetUsd);
            Stat("max_drawdown_usd", b.MaxDrawdownUsd);
            Stat("total_trades", b.TotalTrades);

            // Config keys and values are written as stored, quoted by ParamCsv only when they
            // contain a comma, quote or line break.
            foreach (var kv in stage2.BestConfig)
                rows.Add("config," + ParamCsv(kv.Key) + "," + ParamCsv(kv.Value));

            // The parent folder is created first so that WriteAllText does not fail on a missing
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // Rows are joined with Environment.NewLine, so the last row has no trailing line
            // break.
            File.WriteAllText(fullPath, string.Join(Environment.NewLine, rows), Encoding.UTF8);
        }

        /// <summary>
        /// Builds the save context on the calling thread, then shows a modal naming dialog on the
        /// dispatcher thread. The save runs only after the user confirms a name.
        /// </summary>
        private void SaveParamVaultFromCandidateWithDialog(int candidateIndex)
        {
            var ctx = BuildVaultSaveContext(candidateIndex);
            // A null context means no usable candidate exists for this index. The user is alerted
            // and nothing is saved.
            if (ctx == null)
            {
                AddAlert("无可用方案可保存。");
                return;
            }

            var app = System.Windows.Application.Current;
            // Without a WPF application or dispatcher there is no UI to show the dialog in, so the
            // method returns silently.
            if (app?.Dispatcher == null)
                return;

            // Dispatcher.Invoke is synchronous, so the caller waits until the dialog closes and
            // any save finishes.
            app.Dispatcher.Invoke(() =>
            {
                var defaultName = BuildDefaultDisplayName(ctx);
                var s = ctx.Candidate.Summary;
                // The description shows the score with one decimal and net profit in whole
                // dollars, for example "… | 30D | Score 72.4 | Net $1530".
                var descLine = $"{ctx.Symbol} | {ctx.ChartParameter} | {ctx.PeriodDays}D | Score {s.CompositeScore:F1} | Net ${s.NetUsd:F0}";
                var win = new SavePresetNameFloatWindow(defaultName, descLine);
                // ShowDialog returns a nullable bool. Cancel, closing the window or a null result
                // all skip the save.
                if (win.ShowDialog() != true)
                    return;
                SaveParamVaultFromCandidate(candidateIndex, win.ResultName);
            });
        }

        /// <summary>
        /// Replaces any open vault window with a fresh one, on the UI thread, so at most one window
        /// is tracked in _paramVaultWindow.
        /// </summary>
        private void ShowParamVaultWindow()
        {
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null)
                return;

            app.Dispatcher.Invoke(() =>
            {
                try
                {
                    try
                    {
                        // Errors from closing the old window are swallowed, so a broken or
                        // already-closed window does not stop a new one from opening.
                        _paramVaultWindow?.Close();
                    }
                    catch
                    {
                    }

                    // The window gets callbacks rather than data. Rename and delete turn their
                    // bool result and out message into a (success, message) tuple. Apply discards
                    // its message.
                    _paramVaultWindow = new ParamVaultFloatWindow(
                        QueryVaultEntries,
                        entry => ApplyVaultEntry(entry, out _),
                        (entry, newName) => RenameVaultEntry(entry.Id, newName, out var msg)
                            ? (true, msg)
                            : (false, msg),
                        entry => DeleteVaultEntry(entry.Id, out var msg) ? (true, msg) : (false, msg),
                        OpenParamVaultFolderInExplorer);

                    _paramVaultWindow.Show();
                }
                catch (Exception ex)
                {
                    // The failure text is kept in ParamVaultLastResult as well as raised as an
                    // alert, so the last outcome stays readable after the alert.
                    ParamVaultLastResult = $"打开参数库失败：{ex.Message}";
                    AddAlert(ParamVaultLastResult);
                }
            });
        }

        // ---------------- Analysis data bundle (params + bars + footprint) ----------------

        private string ResolveReconciliationExportFolder()
        {
            // An empty setting falls back to a sollarex_reconciliation folder under Documents.
            // Otherwise whitespace and surrounding double quotes are stripped, so a pasted quoted
            // path still works.
            var raw = string.IsNullOrWhiteSpace(_compareTradesExportFolder)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "sollarex_reconciliation")
                : _compareTradesExportFolder.Trim().Trim('"');
            try
            {
                // GetFullPath resolves a relative path against the current directory. If the path
                // is malformed and it throws, the raw text is returned unchanged.
                return Path.GetFullPath(raw);
            }
            catch
            {
                return raw;
            }
        }

        /// <summary>
        /// Overwrites a one-line status file on each call with a local timestamp and the message.
        /// Any I/O error is swallowed, so writing the status can never make an export fail.
        /// </summary>
        private void WriteReconciliationExportStatus(string folder, string message)
        {
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(
                    Path.Combine(folder, "last_reconciliation_export_status.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {message}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs in a fixed order: parameter CSV, then bars and footprint, then the manifest. The
        /// manifest comes last because it needs the paths and counts from the earlier steps. An
        /// exception in any step skips the rest, and files already written stay on disk.
        /// </summary>
        private void TryExportReconciliationBundle(
            string folder,
            string fileStem,
            string batchId,
            string symbol,
            string chartType,
            int periodDays)
        {
            // When the bundle flag is off, the call does nothing: no files, alerts or audit lines.
            if (!_exportReconciliationDataBundle)
                return;

            try
            {
                var paramsPath = ExportParameterDocumentCsv(folder, fileStem, symbol, chartType, periodDays);
                // This throws when no bars can be read. The catch below reports it, and no
                // manifest is written.
                var (barsPath, fpPath, barCount, fpRows) = ExportBarsAndFootprintCsv(folder, fileStem);
                var manifestPath = Path.Combine(folder, fileStem + "_export_manifest.json");
                WriteReconciliationManifest(manifestPath, fileStem, batchId, symbol, chartType, periodDays,
                    barCount, fpRows, paramsPath, barsPath, fpPath);
                AddAudit($"RECON_BUNDLE_OK | params={paramsPath} | bars={barsPath} | fp={fpPath}");
            }
            catch (Exception exBundle)
            {
                AddAlert("Reconciliation data bundle export failed: " + exBundle.Message);
                AddAudit("RECON_BUNDLE_FAIL | " + exBundle.Message);
            }
        }

        /// <summary>
        /// Snapshots the strategy's current property values and running trade counters into one
        /// CSV. The local helper functions are declared after the return statement, which C#
        /// allows.
        /// </summary>
        private string ExportParameterDocumentCsv(
            string folder,
            string fileStem,
            string symbol,
            string chartType,
            int periodDays)
        {
            // Local functions Meta, Config and Stat below append to this list; rows appear in the
            // order they are called.
            var rows = new List<string> { "section,key,value" };

            // The title follows the same "{symbol} {chartType} {days}D BackTest Result" pattern as
            // BuildReconciliationFileStem. Here it is neither sanitised nor defaulted for blank
            // values.
            var title = $"{symbol} {chartType} {periodDays}D BackTest Result";
            // The "O" round-trip format gives an ISO 8601 UTC timestamp that keeps its sub-second
            // digits.
            var generatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            Meta("title", title);
            Meta("symbol", symbol);
            Meta("chart_type", chartType);
            Meta("period_days", periodDays.ToString(CultureInfo.InvariantCulture));
            Meta("source", "sollarexBot.ENG");
            Meta("generated_at", generatedUtc);
            // nameof yields the literal class name "SollarexBotBase", not a version number.
            Meta("strategy_version", nameof(SollarexBotBase));
            Meta("platform", "ATAS");
            Meta("run_mode", GetEffectiveRunMode().ToString());

            // Config rows follow this call order. A new parameter appears in the export only if a
            // Config call is added here.
            Config("RiskRewardRatio", RiskRewardRatio);
            Config("MaxLookaheadBars", MaxLookaheadBars);
            Config("ExitMode", ExitMode);
            Config("ReversalCandlesRequired", ReversalCandlesRequired);
            Config("TrailingStopTicks", TrailingStopTicks);
            Config("EntryBarBuffer", EntryBarBuffer);
            Config("SizingMode", SizingMode);
            Config("LotSize", LotSize);
            Config("MaxPositionLots", MaxPositionLots);
            Config("BreakEvenTicks", BreakEvenTicks);
            Config("BreakEvenTicksAddition", BreakEvenTicksAddition);
            Config("BreakEvenMinStopDistanceTicks", BreakEvenMinStopDistanceTicks);
            Config("MinBarsBetweenEntries", MinBarsBetweenEntries);
            Config("DailyMaxLoss", DailyMaxLoss);
            Config("InitialCapital", InitialCapital);
            Config("PricePerTick", PricePerTick);
            Config("KellyLookbackTrades", KellyLookbackTrades);
            Config("KellyMaxRiskPct", KellyMaxRiskPct);
            Config("MaxMartingaleLots", MaxMartingaleLots);
            Config("MaxMartingaleDebtUsd", MaxMartingaleDebtUsd);
            Config("KellyCanSkipTrade", KellyCanSkipTrade);
            Config("Session1Enabled", Session1Enabled);
            Config("Session1Start", Session1Start);
            Config("Session1End", Session1End);
            Config("Session2Enabled", Session2Enabled);
            Config("Session2Start", Session2Start);
            Config("Session2End", Session2End);
            Config("Session3Enabled", Session3Enabled);
            Config("Session3Start", Session3Start);
            Config("Session3End", Session3End);
            // Side mode is derived from the long and short enable flags through GetCurrentSideMode
            // rather than read from a single setting.
            Config("SideMode", GetCurrentSideMode());
            Config("VwapMode", GetCurrentVwapModeName());
            Config("EnableVwapFilter", EnableVwapFilter);
            Config("VwapPlusInnerLong", VwapPlusInnerLong);
            Config("VwapPlusInnerShort", VwapPlusInnerShort);
            Config("VwapMinusInnerLong", VwapMinusInnerLong);
            Config("VwapMinusInnerShort", VwapMinusInnerShort);
            Config("VwapPlus12Long", VwapPlus12Long);
            Config("VwapPlus12Short", VwapPlus12Short);
            Config("VwapMinus12Long", VwapMinus12Long);
            Config("VwapMinus12Short", VwapMinus12Short);
            Config("VwapPlus23Long", VwapPlus23Long);
            Config("VwapPlus23Short", VwapPlus23Short);
            Config("VwapMinus23Long", VwapMinus23Long);
            Config("VwapMinus23Short", VwapMinus23Short);
            Config("VwapPlusBeyondLong", VwapPlusBeyondLong);
            Config("VwapPlusBeyondShort", VwapPlusBeyondShort);
            Config("VwapMinusBeyondLong", VwapMinusBeyondLong);
            Config("VwapMinusBeyondShort", VwapMinusBeyondShort);
            Config("MinStopTicks", MinStopTicks);
            Config("MaxStopTicks", MaxStopTicks);
            Config("EnableVolumeFilter", EnableVolumeFilter);
            Config("MinTotalVolume", MinTotalVolume);
            Config("EnableDeltaLongFilter", EnableDeltaLongFilter);
            Config("DeltaLongMinThreshold", DeltaLongMinThreshold);
            Config("EnableDeltaShortFilter", EnableDeltaShortFilter);
            Config("DeltaShortMaxThreshold", DeltaShortMaxThreshold);
            Config("FootprintFilterMode", FootprintFilterMode);
            Config("ImbalanceRatioPct", ImbalanceRatioPct);
            Config("MinImbalanceVolume", MinImbalanceVolume);
            Config("StackedImbalanceLevels", StackedImbalanceLevels);
            Config("AbsorptionEdgePct", AbsorptionEdgePct);
            Config("MinAbsorptionVolume", MinAbsorptionVolume);
            Config("AbsorptionCloseRejectPct", AbsorptionCloseRejectPct);
            Config("UseDeltaConfirmForAbsorption", UseDeltaConfirmForAbsorption);
            Config("FootprintFailOpen", FootprintFailOpen);
            Config("MarginPerContract", MarginPerContract);
            Config("SameBarFillPolicy", SameBarFillPolicy);

            // Break-evens, timeouts and session-end exits are left out of the denominator. With 6
            // wins, 4 losses and 3 break-evens, WinRatePct is 60, not 6/13.
            var decidedTrades = _wins + _losses;
            Stat("TotalTrades", _totalTrades);
            Stat("Wins", _wins);
            Stat("Losses", _losses);
            Stat("BreakEvens", _breakEvens);
            Stat("Timeouts", _timeouts);
            Stat("SessionEnds", _sessionEndExits);
            // Multiplying by 100m first keeps the division in decimal. With no wins or losses the
            // rate is 0 rather than a division by zero.
            Stat("WinRatePct", decidedTrades > 0 ? 100m * _wins / decidedTrades : 0m);
            Stat("NetUsd", _netDollarPnL);
            Stat("NetTicks", _netTicks);

            // The parameter file name uses a double underscore before "top1_params".
            var paramsPath = Path.Combine(folder, fileStem + "__top1_params.csv");
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(paramsPath, string.Join(Environment.NewLine, rows), new UTF8Encoding(true));
            return paramsPath;

            void Meta(string key, string value) => rows.Add("meta," + ParamCsv(key) + "," + ParamCsv(value));

            // Config and Stat format values identically with invariant culture and differ only in
            // the section tag.
            void Config(string key, object val) =>
                rows.Add("config," + ParamCsv(key) + "," +
                    ParamCsv(Convert.ToString(val, CultureInfo.InvariantCulture) ?? ""));

            void Stat(string key, object val) =>
                rows.Add("stats," + ParamCsv(key) + "," +
                    ParamCsv(Convert.ToString(val, CultureInfo.InvariantCulture) ?? ""));
        }

        /// <summary>
        /// The bars file has one line per readable bar. The footprint file has one line per price
        /// level per bar, linked to the bars file by BarIndex and the GMT8 timestamp. The returned
        /// counts go into the manifest.
        /// </summary>
        private (string BarsPath, string FootprintPath, int BarCount, long FootprintRows) ExportBarsAndFootprintCsv(
            string folder,
            string fileStem)
        {
            var rows = BuildReconciliationExportBarRows();
            // An empty row list throws before any file is created, so no header-only files are
            // left behind.
            if (rows.Count == 0)
                throw new InvalidOperationException("No bars available for export.");

            var barsPath = Path.Combine(folder, fileStem + "_bars.csv");
            var fpPath = Path.Combine(folder, fileStem + "_footprint_levels.csv");

            var barsSb = new StringBuilder();
            // BARS_HDR must list columns in the same order that ToReconciliationBarsLine emits
            // them.
            barsSb.AppendLine(BARS_HDR);
            foreach (var row in rows)
            {
                barsSb.AppendLine(ToReconciliationBarsLine(row));
            }

            // The bars file is written before the footprint loop runs, so a failure while building
            // footprint lines still leaves the bars file on disk.
            File.WriteAllText(barsPath, barsSb.ToString(), Encoding.UTF8);

            long fpRows = 0;
            var fpSb = new StringBuilder();
            fpSb.AppendLine(FP_HDR);
            foreach (var row in rows)
            {
                // Footprint levels are fetched again for each bar here. A bar with no levels adds
                // no lines, and the long counter tracks the total line count.
                foreach (var lvl in GetFootprintLevels(row.BarIndex))
                {
                    fpSb.AppendLine(string.Join(",",
                        row.BarIndex.ToString(CultureInfo.InvariantCulture),
                        row.DateTimeGMT8.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                        ExportFmt(lvl.Price),
                        ExportFmt(lvl.Bid),
                        ExportFmt(lvl.Ask)));
                    fpRows++;
                }
            }

            File.WriteAllText(fpPath, fpSb.ToString(), Encoding.UTF8);
            return (barsPath, fpPath, rows.Count, fpRows);
        }

        /// <summary>
        /// Walks bars from 0 up to the last completed bar and builds one row per bar whose candle
        /// can be read. A bar that throws is skipped, so BarIndex values in the result can have
        /// gaps.
        /// </summary>
        private List<ReconciliationExportBarRow> BuildReconciliationExportBarRows()
        {
            var rows = new List<ReconciliationExportBarRow>();

            // Normally CurrentBar - 1, to skip the bar still forming: CurrentBar 500 exports bars
            // 0..499. When that gives 0, CurrentBar itself is used, so CurrentBar 1 exports bars
            // 0..1.
            var completedBar = Math.Max(0, CurrentBar - 1);
            if (completedBar <= 0 && CurrentBar >= 0)
                completedBar = CurrentBar;

            // Any time that fails to parse falls back to 21:30–04:00, an overnight window that
            // crosses midnight. This applies to both the export session and the VWAP session.
            if (!TryParseHHmm(_session1Start, out var sessionStart))
                sessionStart = new TimeSpan(21, 30, 0);
            if (!TryParseHHmm(_session1End, out var sessionEnd))
                sessionEnd = new TimeSpan(4, 0, 0);
            if (!TryParseHHmm(_vwapSessionStart, out var vwapStart))
                vwapStart = new TimeSpan(21, 30, 0);
            if (!TryParseHHmm(_vwapSessionEnd, out var vwapEnd))
                vwapEnd = new TimeSpan(4, 0, 0);

            // The upper bound is inclusive, so completedBar itself is exported.
            for (var bar = 0; bar <= completedBar; bar++)
            {
                try
                {
                    var candle = GetCandle(bar);
                    // The wall time drives both session-segment lookups and the DateTimeGMT8
                    // column.
                    var dtWall = ToSessionWallTime(candle.Time);
                    // Utc times pass through and Local times are converted. Unspecified times are
                    // relabelled as UTC without shifting the clock value.
                    var dtUtc = candle.Time.Kind switch
                    {
                        DateTimeKind.Utc => candle.Time,
                        DateTimeKind.Local => TimeZoneInfo.ConvertTimeToUtc(candle.Time, TimeZoneInfo.Local),
                        _ => DateTime.SpecifyKind(candle.Time, DateTimeKind.Utc)
                    };

                    // A segment id of 0 or more means the bar falls inside that window. A negative
                    // id means it does not, as the two flags below show.
                    var exportSessionSegmentId = GetSessionSegmentId(dtWall, sessionStart, sessionEnd);
                    var vwapSessionSegmentId = GetSessionSegmentId(dtWall, vwapStart, vwapEnd);
                    var isInExportSession = exportSessionSegmentId >= 0;
                    var isInVwapSession = vwapSessionSegmentId >= 0;

                    var footprintLevels = GetFootprintLevels(bar);
                    // A negative candle volume is clamped to 0.
                    var barVolume = Math.Max(0, candle.Volume);
                    var barDelta = candle.Delta;
                    var ohlcSource = "Candle";
                    // When footprint levels exist but the candle volume is 0 or its delta is
                    // exactly 0, volume and delta are rebuilt from the levels. For levels (bid 3,
                    // ask 5) and (bid 4, ask 1), delta is 2 + (-3) = -1. OHLC still comes from the
                    // candle, and OhlcSource records the substitution.
                    if (footprintLevels.Count > 0 && (barVolume <= 0 || barDelta == 0m))
                    {
                        barVolume = footprintLevels.Sum(x => x.Volume);
                        barDelta = footprintLevels.Sum(x => x.Ask - x.Bid);
                        ohlcSource = "CandleWithFootprintVolDelta";
                    }

                    // These defaults remain when the VWAP series cannot be read or its deviation
                    // is 0 or below, which gives zone "NoVwap" and zero values.
                    var vwap = 0m;
                    var vwapSd = 0m;
                    var vwapZ = 0m;
                    var vwapZone = "NoVwap";
                    // Read errors are swallowed per bar. A failure on the deviation series can
                    // leave vwap set while the deviation and z-score stay 0.
                    try
                    {
                        vwap = _vwapPlot[bar];
                        vwapSd = _vwapSdPlot[bar];
                        if (vwapSd > 0m)
                        {
                            // Z-score in deviations from VWAP: close 105, VWAP 100 and SD 2 give z
                            // = 2.5.
                            vwapZ = (candle.Close - vwap) / vwapSd;
                            GetOrderedVwapLevels(out var l1, out var l2, out var l3);
                            vwapZone = ClassifyVwapZoneForExport(vwapZ, l1, l2, l3);
                        }
                    }
                    catch
                    {
                    }

                    rows.Add(new ReconciliationExportBarRow
                    {
                        BarIndex = bar,
                        DateTimeUtc = dtUtc,
                        DateTimeGMT8 = dtWall,
                        Open = candle.Open,
                        High = candle.High,
                        Low = candle.Low,
                        Close = candle.Close,
                        Volume = barVolume,
                        Delta = barDelta,
                        OhlcSource = ohlcSource,
                        FootprintLevelCount = footprintLevels.Count,
                        ExportSessionSegmentId = exportSessionSegmentId,
                        VwapSessionSegmentId = vwapSessionSegmentId,
                        IsInExportSession = isInExportSession,
                        IsInVwapSession = isInVwapSession,
                        VWAP = vwap,
                        VWAP_SD = vwapSd,
                        VWAP_Z = vwapZ,
                        VWAP_Zone = vwapZone
                    });
                }
                catch
                {
                    // Skip bars that cannot be read.
                }
            }

            return rows;
        }

        /// <summary>
        /// The field order matches BARS_HDR, and booleans are written as 1 or 0. OhlcSource and
        /// VWAP_Zone are written unquoted because the code only assigns them fixed tokens without
        /// commas.
        /// </summary>
        private static string ToReconciliationBarsLine(ReconciliationExportBarRow row)
        {
            return string.Join(",",
                row.BarIndex.ToString(CultureInfo.InvariantCulture),
                row.DateTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                row.DateTimeGMT8.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                ExportFmt(row.Open),
                ExportFmt(row.High),
                ExportFmt(row.Low),
                ExportFmt(row.Close),
                ExportFmt(row.Volume),
                ExportFmt(row.Delta),
                row.OhlcSource,
                row.FootprintLevelCount.ToString(CultureInfo.InvariantCulture),
                row.ExportSessionSegmentId.ToString(CultureInfo.InvariantCulture),
                row.VwapSessionSegmentId.ToString(CultureInfo.InvariantCulture),
                row.IsInExportSession ? "1" : "0",
                row.IsInVwapSession ? "1" : "0",
                ExportFmt(row.VWAP),
                ExportFmt(row.VWAP_SD),
                ExportFmt(row.VWAP_Z),
                row.VWAP_Zone);
        }

        /// <summary>
        /// Assumes level1 &lt;= level2 &lt;= level3, as GetOrderedVwapLevels names suggest, and
        /// tests bands from inner to outer. With levels 1, 2 and 3: z 0.4 gives PlusInner, -1.5
        /// gives Minus12, 2.5 gives Plus23 and -3.2 gives MinusBeyond. A z of exactly 0 lands in
        /// PlusInner.
        /// </summary>
        private static string ClassifyVwapZoneForExport(decimal z, decimal level1, decimal level2, decimal level3)
        {
            var absZ = Math.Abs(z);
            if (z >= 0 && absZ <= level1) return "PlusInner";
            if (z < 0 && absZ <= level1) return "MinusInner";
            if (z > 0 && absZ <= level2) return "Plus12";
            if (z < 0 && absZ <= level2) return "Minus12";
            if (z > 0 && absZ <= level3) return "Plus23";
            if (z < 0 && absZ <= level3) return "Minus23";
            if (z > 0) return "PlusBeyond";
            return "MinusBeyond";
        }

        // Header lines of the exported bar and footprint files
        private const string BARS_HDR = "BarIndex,DateTimeUtc,DateTimeGMT8,Open,High,Low,Close,Volume,Delta,OhlcSource,FootprintLevelCount,ExportSessionSegmentId,VwapSessionSegmentId,IsInExportSession,IsInVwapSession,VWAP,VWAP_SD,VWAP_Z,VWAP_Zone";
        /// <summary>
        /// FP_HDR must match the five fields joined for each footprint line in
        /// ExportBarsAndFootprintCsv.
        /// </summary>
        private const string FP_HDR = "BarIndex,DateTimeGMT8,Price,Bid,Ask";

        /// <summary>
        /// When neither side is enabled, the result is still "LongShort", the same as when both are
        /// enabled.
        /// </summary>
        private string GetCurrentSideMode()
        {
            if (_enableLong && _enableShort) return "LongShort";
            if (_enableLong) return "LongOnly";
            if (_enableShort) return "ShortOnly";
            return "LongShort";
        }

        /// <summary>
        /// Blank inputs become "Unknown" or "Unknown chart", and days are clamped to at least 1, so
        /// periodDays 0 produces "1D" in the stem.
        /// </summary>
        private static string BuildReconciliationFileStem(string symbol, string chartType, int periodDays)
        {
            var safeSymbol = string.IsNullOrWhiteSpace(symbol) ? "Unknown" : symbol.Trim();
            var safeChartType = string.IsNullOrWhiteSpace(chartType) ? "Unknown chart" : chartType.Trim();
            var safeDays = Math.Max(1, periodDays);
            return SanitizeReconciliationFileStem($"{safeSymbol} {safeChartType} {safeDays}D BackTest Result");
        }

        /// <summary>
        /// Each character that is invalid in a file name, and each forward or back slash, is
        /// replaced with '-', and the result is trimmed. "X A/B 30D BackTest Result" becomes "X A-B
        /// 30D BackTest Result". A blank stem becomes "export".
        /// </summary>
        private static string SanitizeReconciliationFileStem(string stem)
        {
            if (string.IsNullOrWhiteSpace(stem))
                return "export";

            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(stem.Length);
            foreach (var ch in stem)
            {
                if (Array.IndexOf(invalid, ch) >= 0 || ch == '/' || ch == '\\')
                    sb.Append('-');
                else
                    sb.Append(ch);
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Prefers the text of ChartInfo.TimeFrame. If that is blank, it reads the Periodicity,
        /// Period and Interval properties by reflection and joins whichever are non-blank with
        /// spaces. Any exception, or no usable text, yields "Unknown chart".
        /// </summary>
        private string DetectChartTypeTagForExport()
        {
            try
            {
                var timeFrame = ChartInfo?.TimeFrame;
                var raw = timeFrame?.ToString();
                if (!string.IsNullOrWhiteSpace(raw))
                    return raw.Trim();

                if (timeFrame == null)
                    return "Unknown chart";

                var t = timeFrame.GetType();
                var pd = t.GetProperty("Periodicity")?.GetValue(timeFrame)?.ToString();
                var p = t.GetProperty("Period")?.GetValue(timeFrame)?.ToString();
                var i = t.GetProperty("Interval")?.GetValue(timeFrame)?.ToString();
                var joined = string.Join(" ", new[] { pd, p, i }.Where(x => !string.IsNullOrWhiteSpace(x)));
                return string.IsNullOrWhiteSpace(joined) ? "Unknown chart" : joined.Trim();
            }
            catch
            {
                return "Unknown chart";
            }
        }

        /// <summary>One CSV cell: numbers in invariant culture, then quoted as ParamCsv does.</summary>
        private static string Csv(object? value)
            => ParamCsv(value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "");

        /// <summary>
        /// Quotes are doubled first, then the value is wrapped only when it holds a comma, quote or
        /// line break; null becomes an empty quoted field.
        /// </summary>
        private static string ParamCsv(string value)
        {
            if (value == null)
                return "\"\"";
            if (value.Contains('"'))
                value = value.Replace("\"", "\"\"");
            // Quotes are doubled before this check, so a"b,c becomes "a""b,c" with the outer
            // quotes added here.
            if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
                return "\"" + value + "\"";
            return value;
        }

        private static string ExportFmt(decimal value)
        {
            // Up to eight decimal places, trailing zeros dropped, no thousands separator: 1.50000
            // becomes 1.5, and 3.0 becomes 3.
            return value.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the JSON by hand. String values go through EscapeJson and numbers are written
        /// raw. Only bare file names are stored, so the manifest refers to sibling files in its own
        /// folder.
        /// </summary>
        private static void WriteReconciliationManifest(
            string manifestPath,
            string fileStem,
            string batchId,
            string symbol,
            string chartType,
            int periodDays,
            int barCount,
            long fpRows,
            string paramsPath,
            string barsPath,
            string fpPath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            // The round-trip "O" format gives an ISO 8601 UTC timestamp.
            sb.AppendLine($"  \"exportedUtc\": \"{DateTime.UtcNow:O}\",");
            sb.AppendLine($"  \"batchId\": \"{EscapeJson(batchId)}\",");
            sb.AppendLine($"  \"fileStem\": \"{EscapeJson(fileStem)}\",");
            sb.AppendLine($"  \"instrument\": \"{EscapeJson(symbol)}\",");
            sb.AppendLine($"  \"chartType\": \"{EscapeJson(chartType)}\",");
            sb.AppendLine($"  \"periodDays\": {periodDays},");
            sb.AppendLine($"  \"barCount\": {barCount},");
            sb.AppendLine($"  \"footprintLevelRows\": {fpRows},");
            sb.AppendLine($"  \"paramsFile\": \"{EscapeJson(Path.GetFileName(paramsPath))}\",");
            sb.AppendLine($"  \"barsFile\": \"{EscapeJson(Path.GetFileName(barsPath))}\",");
            sb.AppendLine($"  \"footprintLevelsFile\": \"{EscapeJson(Path.GetFileName(fpPath))}\"");
            sb.AppendLine("}");
            File.WriteAllText(manifestPath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again. A null input becomes an empty string.
        /// </summary>
        private static string EscapeJson(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
