/*
 * Keeps running trade statistics as each trade closes: win, loss, breakeven and exit-type
 * counters, per-direction tick sums, loss-streak drawdown and equity doublings. It closes the
 * chart annotation of the live trade, and writes the closed annotations to a reconciliation CSV
 * whose header and row layout must stay column-for-column aligned. In the other direction it reads
 * a section,key,value parameter CSV and turns VWAP mode names into the zone flags. It also runs
 * sizing-mode equity previews inside a captured runtime snapshot. All of these methods work
 * through the instance fields of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ATAS.Indicators;
using OFT.Attributes;
using Color = System.Drawing.Color;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Tracks dollar loss over the current losing streak and, once the streak ends, records the
        /// worst streak drawdown as a percent of the equity at the streak's start. It branches on
        /// _curConsecLosses, so that counter must already count this trade when this runs.
        /// </summary>
        private void UpdateLossStreakDrawdown(TradeExit exit, decimal dollarPl, int plTicksPerLot = 0)
        {
            if (IsLossExit(exit, plTicksPerLot) && dollarPl < 0m)
            {
                if (_curConsecLosses == 1)
                {
                    // first loss of the new streak: anchor to the equity level at the streak's start
                    _curLossStreakStartEquity = (_initialCapital > 0m ? _initialCapital : 0m) + (_netDollarPnL - dollarPl);
                    _curLossStreakLossUsd = 0m;
                }
                // dollarPl is negative here, so the streak total grows by its absolute value.
                _curLossStreakLossUsd += -dollarPl;
            }
            else if (_curConsecLosses == 0 && _curLossStreakLossUsd > 0m)
            {
                // streak just ended (a win or breakeven closed it) - finalise its drawdown and histogram
                _totalLossStreaks++;
                // Counts the streak in a length histogram, with length clamped to at least 1.
                var lenKey = Math.Max(1, _lastClosedLossStreakLength);
                _lossStreakLenCounts[lenKey] = _lossStreakLenCounts.TryGetValue(lenKey, out var c) ? c + 1 : 1;
                // With no positive start equity no percentage is computed, but the streak is still
                // counted.
                if (_curLossStreakStartEquity > 0m)
                {
                    // Example: losses of 300 and 200 from a start of 10700 give 100 * 500 / 10700,
                    // about 4.67 percent.
                    var dd = 100m * _curLossStreakLossUsd / _curLossStreakStartEquity;
                    if (dd > _maxLossStreakDrawdownPct) _maxLossStreakDrawdownPct = dd;
                }
                // Reset so the next loss with _curConsecLosses == 1 starts a fresh anchor.
                _curLossStreakStartEquity = 0m;
                _curLossStreakLossUsd = 0m;
            }
        }

        /// <summary>
        /// Records each time equity reaches the next power-of-two multiple of initial capital; with
        /// no positive initial capital nothing is tracked.
        /// </summary>
        private void UpdateDoubling(int exitBar)
        {
            if (_initialCapital <= 0m) return;
            var equity = _initialCapital + _netDollarPnL;
            // Threshold doubles per step: capital 10000 gives 20000 while the count is 0, then
            // 40000, then 80000.
            var threshold = _initialCapital * (decimal)Math.Pow(2, _doublingCount + 1);
            // At most one doubling is recorded per call, even when equity jumps past several
            // thresholds at once.
            if (equity >= threshold)
            {
                _doublingCount++;
                var candle = GetCandleSafe(exitBar);
                // The date is added only when the candle is found, so _doublingDates can hold
                // fewer entries than _doublingBars.
                if (candle != null)
                    _doublingDates.Add(ToSessionWallTime(candle.Time));
                _doublingBars.Add(exitBar);
            }
        }

        /// <summary>
        /// Updates the all-trade counters for one closed trade; _netTicks uses total ticks across
        /// lots, while the win and loss sums use per-lot ticks.
        /// </summary>
        private void UpdateCounters(TradeExit exit, int plTicksPerLot, int plTicksTotal, decimal dollarPl)
        {
            _totalTrades++;
            _netTicks += plTicksTotal;
            var isWin = IsWinExit(exit, plTicksPerLot);
            var isLoss = IsLossExit(exit, plTicksPerLot);
            // Sums only take ticks whose sign agrees with the outcome, so a win with zero or
            // negative ticks adds nothing.
            if (isWin && plTicksPerLot > 0) _sumWinTicks += plTicksPerLot;
            if (isLoss && plTicksPerLot < 0) _sumLossTicks += plTicksPerLot;
            // Timeout and SessionEnd exits are counted here whatever their result, before the
            // outcome split below.
            if (exit == TradeExit.Timeout) _timeouts++;
            if (exit == TradeExit.SessionEnd) _sessionEndExits++;
            // Win is tested before loss and breakeven, so each trade goes into at most one of the
            // three outcome counters.
            if (isWin) { _wins++; return; }
            if (isLoss) { _losses++; return; }
            if (IsBreakEvenExit(exit, plTicksPerLot)) { _breakEvens++; return; }
            // An exit that is not a win, loss or breakeven falls through; Timeout and SessionEnd
            // were counted above, and any other exit type also increments _timeouts.
            switch (exit)
            {
                case TradeExit.Timeout:
                case TradeExit.SessionEnd:
                    break;
                default:
                    _timeouts++;
                    break;
            }
        }

        /// <summary>
        /// Same sign rules as UpdateCounters, split by side; any direction other than Long goes to
        /// the short counters.
        /// </summary>
        private void UpdateDirectionStats(TradeDirection dir, TradeExit exit, int plTicksPerLot)
        {
            var isWin = IsWinExit(exit, plTicksPerLot);
            var isLoss = IsLossExit(exit, plTicksPerLot);
            if (dir == TradeDirection.Long)
            {
                if (isWin && plTicksPerLot > 0) { _longWins++; _longSumWinTicks += plTicksPerLot; }
                if (isLoss && plTicksPerLot < 0) { _longLosses++; _longSumLossTicks += plTicksPerLot; }
            }
            else
            {
                if (isWin && plTicksPerLot > 0) { _shortWins++; _shortSumWinTicks += plTicksPerLot; }
                if (isLoss && plTicksPerLot < 0) { _shortLosses++; _shortSumLossTicks += plTicksPerLot; }
            }
        }

        /// <summary>
        /// Computes expectancy in ticks from wins and losses only, since breakevens are not among
        /// the inputs. sumLossTicks is negative, so avgLoss is negative. Example: 6 wins summing
        /// 120 and 4 losses summing -60 give wr 0.6, avgWin 20, avgLoss -15, ev 0.6*20 + 0.4*(-15)
        /// = 6. The returned win rate is a percentage (60), but ev uses the fraction.
        /// </summary>
        private (decimal ev, decimal wr, decimal avgWin, decimal avgLoss, int total) CalcEvStats(int wins, int losses, long sumWinTicks, long sumLossTicks)
        {
            var total = wins + losses;
            // No wins or losses returns all zeros instead of dividing by zero.
            if (total == 0) return (0m, 0m, 0m, 0m, 0);
            var wr = (decimal)wins / total;
            var avgWin = wins > 0 ? (decimal)sumWinTicks / wins : 0m;
            var avgLoss = losses > 0 ? (decimal)sumLossTicks / losses : 0m;
            var ev = wr * avgWin + (1m - wr) * avgLoss;
            return (ev, wr * 100m, avgWin, avgLoss, total);
        }

        /// <summary>
        /// Closes the open annotation of the live trade. Nothing happens when there is no live
        /// trade or no open annotation for it.
        /// </summary>
        private void UpdateAnnotation(int exitBar, TradeExit exit, int plTicksPerLot, int plTicksTotal, decimal dollarPl)
        {
            if (_liveTrade == null) return;
            var ann = FindOpenAnnotationForTrade(_liveTrade);
            if (ann == null) return;

            var resolvedExitBar = ResolveExitBarForAnnotation(exitBar, _liveTrade);
            DateTime? chartExitTime = null;
            // Candle fallback order is the resolved exit bar, then CurrentBar (which also becomes
            // the exit bar), then the entry bar, which supplies only the time.
            var candle = GetCandleSafe(resolvedExitBar);
            if (candle == null && IsValidBarIndex(CurrentBar))
            {
                candle = GetCandleSafe(CurrentBar);
                if (candle != null)
                    resolvedExitBar = CurrentBar;
            }
            if (candle == null)
                candle = GetCandleSafe(_liveTrade.EntryBar);
            if (candle != null)
            {
                // Never shrink duration to within-bar (e.g. bar opened at 11:00:03 but SL filled at 11:45:59).
                // Chart row must match CompareTrade ExitBarTime (signal bar open + duration), not intrabar fill.
                resolvedExitBar = resolvedExitBar >= 0 ? resolvedExitBar : _liveTrade.EntryBar;
                // Uses the candle's bar time, not the fill time; when no candle is found at all,
                // chartExitTime stays null when passed on.
                chartExitTime = candle.Time;
            }
            AgentDebugLog("H9", "UpdateAnnotation", new
            {
                annotationExitBar = resolvedExitBar,
                exit = exit.ToString(),
                candleFound = candle != null,
                annTradeId = ann.TradeId,
                netTicks = plTicksPerLot
            }, "trade-card-close");

            ApplyAnnotationClose(ann, _liveTrade, resolvedExitBar, exit, plTicksPerLot, plTicksTotal, dollarPl, chartExitTime);
        }



        /// <summary>
        /// Writes closed trades to "&lt;stem&gt;_atas_compare_trades.csv" and then to the optional
        /// data bundle. Automatic calls export once, and only when the compare-trades option is on;
        /// forceManual skips both checks and leaves the done flag unset, so manual exports can
        /// repeat. Parameter-search and silent backtest runs never export.
        /// </summary>
        private void RunReconciliationExport(bool forceManual = false)
        {
            if (_paramSearchActive || _silentBacktestMode) return;
            if (!forceManual && (!_exportCompareTradesCsv || _reconciliationExportDone))
                return;

            var folder = ResolveReconciliationExportFolder();
            try
            {
                // Creating the folder is inside the try, so a failure here is reported through the
                // status, alert and audit paths below.
                Directory.CreateDirectory(folder);

                // Without a configured batch id, one is made from the local clock to the second.
                var batchId = string.IsNullOrWhiteSpace(_reconciliationBatchId)
                    ? $"BATCH_{DateTime.Now:yyyyMMdd_HHmmss}"
                    : _reconciliationBatchId.Trim();
                var symbol = !string.IsNullOrWhiteSpace(_reconciliationSymbol)
                    ? _reconciliationSymbol.Trim()
                    : (InstrumentInfo?.Instrument ?? "");
                var chartTag = string.IsNullOrWhiteSpace(_reconciliationChartType)
                    ? DetectChartTypeTagForExport()
                    : _reconciliationChartType.Trim();
                // A configured period of 0 or less falls back to the span of dates seen in the
                // historical annotations.
                var periodDays = _reconciliationPeriodDays > 0 ? _reconciliationPeriodDays : InferPeriodDaysFromAnnotations();

                var fileStem = BuildReconciliationFileStem(symbol, chartTag, periodDays);

                // The header has 50 columns, and the values array below fills them in this exact
                // order; adding or moving a column means changing both.
                var lines = new List<string>
                {
                    "BatchId,Symbol,ChartType,PeriodDays,Timezone,DataSource,Platform,StrategyVersion,TemplateName,RunMode,RiskRewardRatio,MaxLookaheadBars,VwapMode,FootprintMode,ImbalanceRatioPct,MinImbalanceVolume,StackedImbalanceLevels,AbsorptionEdgePct,MinAbsorptionVolume,AbsorptionCloseRejectPct,UseDeltaConfirm,MinTotalVolume,DeltaLongMin,DeltaShortMax,Session1,Session2,Session3,AllowSameBarEntry,EntryModel,ExitModel,OrderFillModel,TradeId,Direction,SignalBarTime,EntryBarTime,ExitBarTime,EntryPrice,StopPrice,TakeProfitPrice,ExitPrice,ExitReason,NetTicks,NetUsd,RawSignals,AfterVolume,AfterDelta,AfterVwap,AfterFootprint,AfterStopFilter,Notes"
                };

                // Match visual order of the "Historical signal cards" panel (oldest signal bar first), not entry order.
                var closed = _historicalAnnotations
                    .Where(a => a.IsClosed && a.ExitBar.HasValue)
                    .OrderBy(a => a.EntryTime)
                    .ToList();
                // Live annotations are used only when no historical annotation is closed; the two
                // sets are never merged.
                if (closed.Count == 0)
                {
                    closed = _liveAnnotations
                        .Where(a => a.IsClosed && a.ExitBar.HasValue)
                        .OrderBy(a => a.EntryTime)
                        .ToList();
                }

                var session1 = $"{_session1Start}-{_session1End}";
                var session2 = $"{_session2Start}-{_session2End}";
                var session3 = $"{_session3Start}-{_session3End}";

                var strategyVersion = nameof(SollarexBotBase);

                for (var idx = 0; idx < closed.Count; idx++)
                {
                    var a = closed[idx];
                    // Exit price is the close of the exit bar, not the fill; if reading the candle
                    // throws, it is written as 0.
                    decimal exitPrice = 0m;
                    if (a.ExitBar.HasValue)
                    {
                        try { exitPrice = GetCandle(a.ExitBar.Value).Close; }
                        catch { exitPrice = 0m; }
                    }

                    // Many columns are fixed text or left empty; times are converted to session
                    // wall time and written as yyyy-MM-dd HH:mm:ss.
                    var values = new[]
                    {
                        Csv(batchId),
                        Csv(symbol),
                        Csv(chartTag),
                        Csv(periodDays),
                        Csv(TradingSessionPresets.FormatUtcOffsetLabel(_sessionWallUtcOffset)),
                        Csv("ATASBacktest"),
                        Csv("ATAS"),
                        Csv(strategyVersion),
                        Csv(""),
                        Csv(GetEffectiveRunMode().ToString()),
                        Csv(_riskRewardRatio),
                        Csv(_maxLookaheadBars),
                        Csv(GetCurrentVwapModeName()),
                        Csv(_footprintFilterMode.ToString()),
                        Csv(_imbalanceRatioPct),
                        Csv(_minImbalanceVolume),
                        Csv(_stackedImbalanceLevels),
                        Csv(_absorptionEdgePct),
                        Csv(_minAbsorptionVolume),
                        Csv(_absorptionCloseRejectPct),
                        Csv(_useDeltaConfirmForAbsorption),
                        Csv(_minTotalVolume),
                        Csv(_deltaLongMinThreshold),
                        Csv(_deltaShortMaxThreshold),
                        Csv(session1),
                        Csv(session2),
                        Csv(session3),
                        Csv("false"),
                        Csv("C6Open"),
                        Csv("TP/SL"),
                        Csv("BacktestFill"),
                        Csv(a.TradeNo > 0 ? a.TradeNo : idx + 1),
                        Csv(ReconciliationDirectionLabel(a.Direction)),
                        Csv(""),
                        Csv(ToSessionWallTime(a.EntryTime).ToString("yyyy-MM-dd HH:mm:ss")),
                        Csv(a.ExitTime.HasValue ? ToSessionWallTime(a.ExitTime.Value).ToString("yyyy-MM-dd HH:mm:ss") : ""),
                        Csv(a.EntryPrice),
                        Csv(a.StopLoss),
                        Csv(a.TakeProfit),
                        Csv(exitPrice),
                        Csv(ReconciliationExitReasonLabel(a.ExitType)),
                        Csv(a.ProfitLossTicksPerLot ?? 0),
                        Csv(a.DollarProfit ?? 0m),
                        Csv(""),
                        Csv(""),
                        Csv(""),
                        Csv(""),
                        Csv(""),
                        Csv(""),
                        Csv("auto-exported from sollarexBot.CN")
                    };

                    lines.Add(string.Join(",", values));
                }

                var tradesFileName = fileStem + "_atas_compare_trades.csv";
                var tradesPath = Path.Combine(folder, tradesFileName);
                // Overwrites any earlier file of the same name, written as UTF-8 with a byte-order
                // mark and no newline after the last row.
                File.WriteAllText(tradesPath, string.Join(Environment.NewLine, lines), new UTF8Encoding(true));
                TryExportReconciliationBundle(folder, fileStem, batchId, symbol, chartTag, periodDays);

                var bundleNote = _exportReconciliationDataBundle
                    ? $" | bundle: {fileStem}__top1_params.csv + _bars.csv + _footprint_levels.csv"
                    : "";
                var ok = $"OK | trades={closed.Count} | {tradesPath}{bundleNote}";
                WriteReconciliationExportStatus(folder, ok);
                _reconciliationExportLastResult = $"{DateTime.Now:HH:mm:ss} | {ok}";

                AddAlert($"Reconciliation exported to {folder} | trades={closed.Count}{bundleNote}");
                AddAudit($"RECON_EXPORT_OK | {tradesPath} | trades={closed.Count}");
                // Set only on success, so a failed automatic export is tried again on the next
                // call.
                if (!forceManual)
                    _reconciliationExportDone = true;
            }
            catch (Exception ex)
            {
                var fail = $"FAIL | {ex.Message}";
                WriteReconciliationExportStatus(folder, fail);
                _reconciliationExportLastResult = $"{DateTime.Now:HH:mm:ss} | {fail}";
                AddAlert($"Reconciliation export failed: {ex.Message} | folder={folder}");
                AddAudit($"RECON_EXPORT_FAIL | {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the inclusive day span, at least 1, over entry and exit dates of closed
        /// historical annotations; earliest day D and latest D+2 give 3. Live annotations are
        /// ignored.
        /// </summary>
        private int InferPeriodDaysFromAnnotations()
        {
            var dates = _historicalAnnotations
                .Where(a => a.IsClosed && a.ExitTime.HasValue)
                .SelectMany(a => new[] { ToSessionWallTime(a.EntryTime).Date, ToSessionWallTime(a.ExitTime!.Value).Date })
                .OrderBy(d => d)
                .ToList();
            if (dates.Count == 0) return 1;
            return Math.Max(1, (dates[^1] - dates[0]).Days + 1);
        }

        /// <summary>
        /// Can only return "VwapOff" or "Custom": a disabled filter or no zone flags gives VwapOff,
        /// and any enabled flag gives Custom, even after ApplyVwapMode set a named preset.
        /// </summary>
        private string GetCurrentVwapModeName()
        {
            var longFlags = _vwapPlusInnerLong || _vwapMinusInnerLong || _vwapPlus12Long || _vwapMinus12Long ||
                            _vwapPlus23Long || _vwapMinus23Long || _vwapPlusBeyondLong || _vwapMinusBeyondLong;
            var shortFlags = _vwapPlusInnerShort || _vwapMinusInnerShort || _vwapPlus12Short || _vwapMinus12Short ||
                             _vwapPlus23Short || _vwapMinus23Short || _vwapPlusBeyondShort || _vwapMinusBeyondShort;
            if (!_enableVwapFilter) return "VwapOff";
            if (longFlags && shortFlags) return "Custom";
            if (!longFlags && !shortFlags) return "VwapOff";
            return "Custom";
        }

        /// <summary>
        /// Loads parameters from a CSV file, or from the newest suitable CSV in a folder, and
        /// applies them in one batch. It returns false with a message on every failure instead of
        /// throwing.
        /// </summary>
        private bool TryApplyParameterDocumentCsv(string path, out string message)
        {
            message = "";
            // Strips whitespace and surrounding double quotes, as left by a pasted Windows path.
            path = (path ?? "").Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(path))
            {
                message = "CSV path is empty.";
                return false;
            }

            try
            {
                // If the path cannot be made absolute, the trimmed text is kept and used for the
                // checks below.
                path = System.IO.Path.GetFullPath(path);
            }
            catch
            {
                // keep original path text for message
            }

            if (Directory.Exists(path))
            {
                var dir = new DirectoryInfo(path);
                // Searches only the top level: the newest file by write time whose name contains
                // "params" wins, otherwise the newest CSV of any name.
                var candidate = dir.GetFiles("*params*.csv", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault()
                    ?? dir.GetFiles("*.csv", SearchOption.TopDirectoryOnly)
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .FirstOrDefault();
                if (candidate == null)
                {
                    message = "No CSV file found in directory: " + path;
                    return false;
                }

                path = candidate.FullName;
            }

            if (!File.Exists(path))
            {
                message = "File not found: " + path;
                return false;
            }

            try
            {
                var config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using var reader = new StreamReader(path, Encoding.UTF8, true);
                // The first line is read as a header and skipped without being checked.
                var header = reader.ReadLine();
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var cells = SplitCsvLine(line);
                    // Rows with fewer than three cells, with a section other than "config", or
                    // with a blank key are skipped; keys match case-insensitively and a later
                    // duplicate key overwrites an earlier one.
                    if (cells.Count < 3) continue;

                    var section = cells[0].Trim();
                    var key = cells[1].Trim();
                    var val = cells[2].Trim();
                    if (!section.Equals("config", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    config[key] = val;
                }

                if (config.Count == 0)
                {
                    message = "No config rows found. Expected section,key,value with section=config.";
                    return false;
                }

                // All keys go in one batch call, so the recalculation it names runs once and not
                // once per key.
                var applied = ApplyConfigBatchAndRecalculateOnce(config);
                message = $"Loaded config rows={config.Count}, applied={applied}, path={path}";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Maps a mode name to the VWAP zone flags. "Custom" changes only the enable flag and keeps
        /// existing zone flags. "VwapOff", "VwapAllAllowed" and any unrecognised name allow every
        /// zone both ways; only "VwapOff" turns the filter off.
        /// </summary>
        private void ApplyVwapMode(string modeRaw)
        {
            var mode = (modeRaw ?? "").Trim();
            var allAllowed = mode.Equals("VwapAllAllowed", StringComparison.OrdinalIgnoreCase);
            var trend = mode.Equals("VwapTrend", StringComparison.OrdinalIgnoreCase);
            var meanReversion = mode.Equals("VwapMeanReversion", StringComparison.OrdinalIgnoreCase);
            var innerOnly = mode.Equals("VwapInnerOnly", StringComparison.OrdinalIgnoreCase);
            var custom = mode.Equals("Custom", StringComparison.OrdinalIgnoreCase);
            _enableVwapFilter = !mode.Equals("VwapOff", StringComparison.OrdinalIgnoreCase);
            if (custom)
                return;

            var plusInnerLong = true;
            var plusInnerShort = true;
            var minusInnerLong = true;
            var minusInnerShort = true;

            if (!_enableVwapFilter || allAllowed)
            {
                plusInnerLong = plusInnerShort = minusInnerLong = minusInnerShort = true;
            }
            else if (trend)
            {
                plusInnerLong = true;
                plusInnerShort = false;
                minusInnerLong = false;
                minusInnerShort = true;
            }
            else if (meanReversion)
            {
                plusInnerLong = false;
                plusInnerShort = true;
                minusInnerLong = true;
                minusInnerShort = false;
            }
            else if (innerOnly)
            {
                plusInnerLong = plusInnerShort = minusInnerLong = minusInnerShort = true;
                _vwapPlus12Long = _vwapPlus12Short = _vwapMinus12Long = _vwapMinus12Short = false;
                _vwapPlus23Long = _vwapPlus23Short = _vwapMinus23Long = _vwapMinus23Short = false;
                _vwapPlusBeyondLong = _vwapPlusBeyondShort = _vwapMinusBeyondLong = _vwapMinusBeyondShort = false;
            }

            _vwapPlusInnerLong = plusInnerLong;
            _vwapPlusInnerShort = plusInnerShort;
            _vwapMinusInnerLong = minusInnerLong;
            _vwapMinusInnerShort = minusInnerShort;
            // For mean reversion the inner zones are then closed in both directions, while the
            // outer bands below still get the mean-reversion pattern.
            if (meanReversion)
            {
                _vwapPlusInnerLong = false;
                _vwapPlusInnerShort = false;
                _vwapMinusInnerLong = false;
                _vwapMinusInnerShort = false;
            }

            // The outer bands copy the inner choice computed above, not the inner fields, so the
            // mean-reversion override above does not reach them.
            if (!innerOnly)
            {
                _vwapPlus12Long = plusInnerLong;
                _vwapPlus12Short = plusInnerShort;
                _vwapMinus12Long = minusInnerLong;
                _vwapMinus12Short = minusInnerShort;

                _vwapPlus23Long = plusInnerLong;
                _vwapPlus23Short = plusInnerShort;
                _vwapMinus23Long = minusInnerLong;
                _vwapMinus23Short = minusInnerShort;

                _vwapPlusBeyondLong = plusInnerLong;
                _vwapPlusBeyondShort = plusInnerShort;
                _vwapMinusBeyondLong = minusInnerLong;
                _vwapMinusBeyondShort = minusInnerShort;
            }
        }

        /// <summary>
        /// Accepts true/false in any letter case plus "1" and "0"; any other text returns the
        /// fallback.
        /// </summary>
        private static bool ParseBool(string? s, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            var t = s.Trim();
            if (bool.TryParse(t, out var parsed)) return parsed;
            if (t == "1") return true;
            if (t == "0") return false;
            return fallback;
        }

        private static int ParseInt(string? s, int fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return v;
            // Non-integer text is parsed as a decimal and rounded with Math.Round's default
            // banker's rounding, so "2.5" gives 2 and "3.5" gives 4.
            if (decimal.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var dv)) return (int)Math.Round(dv);
            return fallback;
        }

        private static decimal ParseDecimal(string? s, decimal fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            if (decimal.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) return v;
            return fallback;
        }

        /// <summary>
        /// Splits one CSV line by commas, honouring double quotes: a quote toggles quoted mode and
        /// is not kept, a doubled quote inside quotes becomes one quote, and commas inside quotes
        /// stay in the cell. Example: a,"b,c","d""e" gives a, b,c and d"e. Empty text gives one
        /// empty cell, and a trailing comma adds an empty final cell.
        /// </summary>
        private static List<string> SplitCsvLine(string? line)
        {
            var output = new List<string>();
            if (line == null) return output;
            var sb = new StringBuilder();
            var inQuotes = false;
            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                if (ch == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                        continue;
                    }

                    inQuotes = !inQuotes;
                    continue;
                }

                if (ch == ',' && !inQuotes)
                {
                    output.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }

                sb.Append(ch);
            }

            output.Add(sb.ToString());
            return output;
        }

        /// <summary>
        /// Runs a silent backtest of the trial config under one sizing mode and capital, and
        /// returns its equity curve and risk numbers. The runtime snapshot is restored in finally,
        /// so live settings come back even if the trial throws.
        /// </summary>
        private SizingModePreview RunSizingEquityPreview(ParamSearchTrialConfig phase1Cfg, int endBar, decimal capital, SizingMode mode,
            IReadOnlyDictionary<string, string>? sizingOverrides = null)
        {
            var snapshot = CaptureRuntimeSnapshot();
            try
            {
                _initialCapital = capital;
                _sizingMode = mode;
                ApplyTrialConfigSilent(phase1Cfg);
                if (sizingOverrides is { Count: > 0 })
                {
                    // Overrides are applied while recalculation is suppressed, after the trial
                    // config, so they take precedence over it.
                    using (SuppressRecalculateScope())
                        ApplyConfigDictionarySilent(sizingOverrides);
                }

                var result = RunSilentBacktestTrial(phase1Cfg, endBar);
                var equity = BuildEquityCurveFromSilentTrades(capital, result.NetUsd);
                return new SizingModePreview
                {
                    Mode = mode,
                    Equity = equity,
                    NetUsd = result.NetUsd,
                    MaxDrawdownUsd = result.MaxDrawdownUsd,
                    WinRatePct = result.WinRatePct,
                    TotalTrades = result.TotalTrades,
                    InitialCapital = capital,
                    IsOptimized = sizingOverrides is { Count: > 0 },
                    PeakLots = result.PeakLots,
                    PeakMarginUsd = result.PeakMarginUsd,
                    MarginBlockedEntries = result.MarginBlockedEntries
                };
            }
            finally
            {
                RestoreRuntimeSnapshot(snapshot);
            }
        }

        /// <summary>
        /// The fixed-lot preview always runs and supplies the candidate's main equity curve.
        /// Martingale and Kelly previews are simulated only when the candidate had trades;
        /// otherwise empty previews are stored and those two backtests are skipped.
        /// </summary>
        private void PopulateCandidateSizingPreviews(ParamSearchCandidateResult candidate,
            ParamSearchTrialConfig phase1Cfg, int endBar, decimal capital)
        {
            var fixPreview = RunSizingEquityPreview(phase1Cfg, endBar, capital, SizingMode.Fixed);
            candidate.FixLotPreview = fixPreview;
            candidate.Equity = fixPreview.Equity;
            if (candidate.Summary.TotalTrades > 0)
            {
                candidate.MartingalePreview = RunSizingEquityPreview(phase1Cfg, endBar, capital, SizingMode.Martingale);
                candidate.KellyPreview = RunSizingEquityPreview(phase1Cfg, endBar, capital, SizingMode.Kelly);
            }
            else
            {
                candidate.MartingalePreview = EmptySizingPreview(SizingMode.Martingale, capital);
                candidate.KellyPreview = EmptySizingPreview(SizingMode.Kelly, capital);
            }
        }
    }
}
