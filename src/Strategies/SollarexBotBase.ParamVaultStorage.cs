/*
 * Saves, lists, renames, deletes and applies parameter presets from a parameter search, and also
 * holds helpers that flatten a position at market and track submitted entry bars. Each preset is a
 * CSV file under a "presets" subfolder of the vault folder, and a JSON index beside it lists the
 * entries. To save, the code builds a context (symbol, chart, period, buckets), picks a free file
 * name, writes the CSV, then reloads the index from disk, appends the entry and writes the index
 * back. Every load prunes index entries whose files are gone, so the files on disk decide what the
 * index keeps. Index file names are relative paths with forward slashes, turned into platform
 * separators when resolved against the vault folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;
using SolidBrush = System.Drawing.SolidBrush;


namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Does nothing unless a portfolio and security are attached. Active orders are cancelled
        /// first, and only then is the market order sized and sent. When the reported position is
        /// flat but a live trade is still tracked, the order is built from that trade instead.
        /// </summary>
        void ClosePositionMarket(string reason = "")
        {
            if (!IsStrategyRunning())
                return;
            CancelAllActiveOrders($"close market {reason}");
            var pos = GetActualPosition();
            // Nothing to close: no real position and no tracked trade.
            if (pos == 0m && _liveTrade == null)
                return;
            // The order opposes the real position when there is one (long gives Sell, short gives
            // Buy). If the reported position is flat, it opposes the tracked trade: Long gives
            // Sell, and any other direction gives Buy.
            var dir = pos != 0m
                ? (pos > 0m ? OrderDirections.Sell : OrderDirections.Buy)
                : (_liveTrade?.Direction == TradeDirection.Long
                    ? OrderDirections.Sell
                    : OrderDirections.Buy);
            // Quantity is the absolute position truncated to an int and raised to at least 1, so
            // -2.7 gives 2 and 0.4 gives 1. With no position, the tracked trade's lots are used,
            // also at least 1.
            var qty = pos != 0m
                ? Math.Max(1, (int)Math.Abs(pos))
                : Math.Max(1, _liveTrade?.Lots ?? 1);
            // The comment packs trade id, OCO group id, quantity and reason into pipe-separated
            // fields. "UNKNOWN" and "OCO-NA" stand in when the ids are null.
            var flattenOrder = new Order
            {
                Portfolio = Portfolio,
                Security = Security,
                Direction = dir,
                Type = OrderTypes.Market,
                QuantityToFill = qty,
                Comment = $"3+2|{_currentTradeId ?? "UNKNOWN"}|CLOSE|{_currentOcoGroupId ?? "OCO-NA"}|Q{qty}|{reason}"
            };
            // State is forced to ExitSubmitted, the pending flag is set and the entry lock is
            // pushed 5 seconds ahead, all before the order is handed to SubmitOrderExact.
            SetRuntimeState(TradeRuntimeState.ExitSubmitted, "close market", force: true);
            _liveOrderPending = true;
            _entryLockUntilUtc = DateTime.UtcNow.AddSeconds(5);
            AddAudit($"FLATTEN_SUBMITTED | reason={reason} | qty={qty} | retry={_flattenRetryCount}");
            SubmitOrderExact(flattenOrder, qty);
        }

        /// <summary>
        /// A null TradingManager, or one missing either the portfolio or the security, counts as
        /// not running.
        /// </summary>
        bool IsStrategyRunning()
        {
            return TradingManager?.Portfolio != null && TradingManager.Security != null;
        }

        /// <summary>
        /// The set answers "already submitted on this bar?" and the queue remembers insertion
        /// order. A duplicate bar is rejected by Add and not queued again, so each bar sits in the
        /// queue at most once.
        /// </summary>
        void RegisterSubmittedEntryBar(int bar)
        {
            if (_submittedEntryBars.Add(bar))
                _submittedEntryBarQueue.Enqueue(bar);
            // Keeps at most 2000 bars. The oldest registered bars are evicted first from both the
            // queue and the set, keeping the two in step.
            while (_submittedEntryBarQueue.Count > 2000)
            {
                var stale = _submittedEntryBarQueue.Dequeue();
                _submittedEntryBars.Remove(stale);
            }
        }

        /// <summary>
        /// Uses the configured folder with whitespace and surrounding double quotes trimmed, so a
        /// pasted quoted path works. Otherwise it uses "sollarex_param_vault" under Documents. The
        /// folder is not created here.
        /// </summary>
        string ResolveParamVaultFolder()
        {
            var baseFolder = !string.IsNullOrWhiteSpace(_paramVaultFolder)
                ? _paramVaultFolder.Trim().Trim('"')
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "sollarex_param_vault");
            try
            {
                // Normalises to an absolute path. If the text is not a valid path and this throws,
                // the raw string is returned instead.
                return Path.GetFullPath(baseFolder);
            }
            catch
            {
                return baseFolder;
            }
        }

        /// <summary>
        /// Creates the presets subfolder, if needed, on every call.
        /// </summary>
        string GetVaultPresetsFolder()
        {
            var folder = Path.Combine(ResolveParamVaultFolder(), "presets");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Only builds the path. The index file may not exist yet, and LoadVaultIndex handles that
        /// case.
        /// </summary>
        string GetVaultIndexPath() => Path.Combine(ResolveParamVaultFolder(), "vault_index.json");

        /// <summary>
        /// Matches case-insensitively anywhere in the symbol, trying prefixes in the listed order
        /// and returning the first hit. Because "MES" and "MNQ" come before "ES" and "NQ", "MESH5"
        /// gives MES and "MNQH5" gives MNQ, while "ESH5" gives ES. Blank or null input gives
        /// "Others".
        /// </summary>
        static string ClassifySymbolBucket(string? symbol)
        {
            var upper = (symbol ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(upper))
                return "Others";
            foreach (var prefix in new[] { "MES", "MNQ", "ES", "NQ", "6E", "CL", "GC" })
            {
                if (upper.Contains(prefix, StringComparison.Ordinal))
                    return prefix;
            }

            return "Others";
        }

        /// <summary>
        /// The range flag wins over any text. The text checks then run in order: range or renko,
        /// then volume, then delta, then time words. For example, "5 MIN" gives "time chart". These
        /// bucket strings are stored in the index and matched by QueryVaultEntries, so entries
        /// saved under one spelling only match filters using the same text.
        /// </summary>
        string ClassifyChartTypeBucket(string? chartTypeText)
        {
            var upper = (chartTypeText ?? "").ToUpperInvariant();
            if (_isRangeChart || upper.Contains("RANGE") || upper.Contains("RENKO") || upper.Contains("RNG"))
                return "range US chart";
            if (upper.Contains("VOLUME") || upper.Contains("VOL"))
                return "volume chart";
            if (upper.Contains("DELTA"))
                return "delta chart";
            if (upper.Contains("MIN") || upper.Contains("HOUR") || upper.Contains("DAY") || upper.Contains("TIME"))
                return "time chart";

            // As a last resort, any chart with a time frame counts as a time chart. Exceptions
            // from reading chart info are swallowed, giving "others".
            try
            {
                if (base.ChartInfo?.TimeFrame != null)
                    return "time chart";
            }
            catch
            {
            }

            return "others";
        }

        /// <summary>
        /// Returns null when there is no search result bundle, when the index is out of range, or
        /// when the candidate is unavailable or has an empty config. A reconciliation override wins
        /// for symbol, chart type and period. Otherwise the instrument, the detected chart tag and
        /// the period inferred from annotations are used.
        /// </summary>
        ParamVaultSaveContext? BuildVaultSaveContext(int candidateIndex)
        {
            var bundle = _lastParamSearchResultBundle;
            if (bundle?.Candidates == null || candidateIndex < 0 || candidateIndex >= bundle.Candidates.Length)
                return null;

            var candidate = bundle.Candidates[candidateIndex];
            if (!candidate.IsAvailable || candidate.Config.Count == 0)
                return null;

            var symbol = !string.IsNullOrWhiteSpace(_reconciliationSymbol)
                ? _reconciliationSymbol.Trim()
                : InstrumentInfo?.Instrument ?? "";
            var chartType = string.IsNullOrWhiteSpace(_reconciliationChartType)
                ? DetectChartTypeTagForExport()
                : _reconciliationChartType.Trim();
            // The chart parameter starts as the chart type and is replaced by the time frame text
            // when that is non-blank. Failures reading chart info keep the chart type.
            var chartParam = chartType;
            try
            {
                var tf = base.ChartInfo?.TimeFrame?.ToString();
                if (!string.IsNullOrWhiteSpace(tf))
                    chartParam = tf.Trim();
            }
            catch
            {
            }

            var period = _reconciliationPeriodDays > 0
                ? _reconciliationPeriodDays
                : InferPeriodDaysFromAnnotations();

            return new ParamVaultSaveContext
            {
                Candidate = candidate,
                Symbol = symbol,
                ChartType = chartType,
                ChartParameter = chartParam,
                ChartTypeBucket = ClassifyChartTypeBucket(chartType),
                SymbolBucket = ClassifySymbolBucket(symbol),
                PeriodDays = Math.Max(1, period),
                TestedAtLocal = DateTime.Now
            };
        }

        /// <summary>
        /// With symbol "MNQ", parameter "M5", 30 days, win rate 55.4, net 1234.6, score 7.26 and
        /// title "Best", the name is "MNQ M5 30D WR55 Net1235 Score7.3 Best" followed by a
        /// yyyyMMdd_HHmm stamp. Only the stamp is formatted with the invariant culture.
        /// </summary>
        static string BuildDefaultDisplayName(ParamVaultSaveContext ctx)
        {
            var cand = ctx.Candidate;
            var s = cand.Summary;
            var stamp = ctx.TestedAtLocal.ToString("yyyyMMdd_HHmm", System.Globalization.CultureInfo.InvariantCulture);
            return $"{ctx.Symbol} {ctx.ChartParameter} {ctx.PeriodDays}D WR{s.WinRatePct:F0} Net{s.NetUsd:F0} Score{s.CompositeScore:F1} {cand.Title} {stamp}";
        }

        /// <summary>
        /// A missing file gives an empty index, and so does any read or parse failure; it never
        /// throws. A null entry list is replaced, and missing-file entries are pruned in memory
        /// only.
        /// </summary>
        ParamVaultIndex LoadVaultIndex()
        {
            var path = GetVaultIndexPath();
            if (!File.Exists(path))
                return new ParamVaultIndex();
            try
            {
                var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                var index = JsonSerializer.Deserialize<ParamVaultIndex>(json) ??
                            new ParamVaultIndex();
                if (index.Entries == null)
                    index.Entries = new List<ParamVaultEntry>();
                PruneVaultIndex(index);
                return index;
            }
            catch
            {
                return new ParamVaultIndex();
            }
        }

        /// <summary>
        /// Creates the vault folder, then overwrites the whole index file with indented UTF-8 JSON.
        /// </summary>
        void SaveVaultIndex(ParamVaultIndex index)
        {
            Directory.CreateDirectory(ResolveParamVaultFolder());
            var path = GetVaultIndexPath();
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(index, options);
            File.WriteAllText(path, json, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Drops entries with a blank file name or whose file no longer exists. This changes only
        /// the passed object; callers must save the index to make it stick.
        /// </summary>
        void PruneVaultIndex(ParamVaultIndex index)
        {
            var folder = ResolveParamVaultFolder();
            var kept = new List<ParamVaultEntry>();
            foreach (var entry in index.Entries)
            {
                if (string.IsNullOrWhiteSpace(entry.FileName))
                    continue;
                var filePath = Path.Combine(folder, entry.FileName.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(filePath))
                    kept.Add(entry);
            }

            index.Entries = kept;
        }

        /// <summary>
        /// Checks the disk only, not the index. It returns "presets/stem.csv" if that file is free,
        /// else the first free "stem_2" through "stem_999", else a stem with a GUID suffix. For
        /// example, if "a.csv" and "a_2.csv" exist, the result is "presets/a_3.csv". Calling this
        /// also creates the presets folder.
        /// </summary>
        string AllocateUniquePresetFileName(string displayName)
        {
            var stem = SanitizeReconciliationFileStem(displayName);
            var dir = GetVaultPresetsFolder();
            var candidate = "presets/" + stem + ".csv";
            var full = Path.Combine(dir, stem + ".csv");
            if (!File.Exists(full))
                return candidate;
            for (var suffix = 2; suffix < 1000; suffix++)
            {
                var alt = $"{stem}_{suffix}";
                var altFull = Path.Combine(dir, alt + ".csv");
                if (!File.Exists(altFull))
                    return "presets/" + alt + ".csv";
            }

            return $"presets/{stem}_{Guid.NewGuid():N}.csv";
        }

        /// <summary>
        /// Writes a three-column CSV with the header "section,key,value", followed by meta rows,
        /// stats rows and one config row per parameter. Keys and values are escaped through
        /// ParamCsv. Stats are converted with the invariant culture, so decimals always use '.'.
        /// </summary>
        void WriteVaultPresetCsv(string fullPath, ParamVaultSaveContext ctx, string displayName, string fileId)
        {
            var cand = ctx.Candidate;
            var s = cand.Summary;
            var rows = new List<string> { "section,key,value" };

            void Meta(string key, string value) => rows.Add("meta," + ParamCsv(key) + "," + ParamCsv(value));
            void Stat(string key, object? value) => rows.Add("stats," + ParamCsv(key) + "," +
                                                             ParamCsv(
                                                                 Convert.ToString(value,
                                                                     System.Globalization.CultureInfo
                                                                         .InvariantCulture) ?? ""));

            Meta("display_name", displayName);
            Meta("symbol", ctx.Symbol);
            Meta("symbol_bucket", ctx.SymbolBucket);
            Meta("chart_type", ctx.ChartType);
            Meta("chart_type_bucket", ctx.ChartTypeBucket);
            Meta("chart_parameter", ctx.ChartParameter);
            Meta("period_days", ctx.PeriodDays.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Meta("pick_category", cand.Title);
            // Plain saves are always marked stage 1 with Fixed sizing; QueryVaultEntries filters
            // on these.
            Meta("search_stage", "1");
            Meta("sizing_mode", "Fixed");
            Meta("tested_at", ctx.TestedAtLocal.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            Meta("file_id", fileId);
            Stat("composite_score", s.CompositeScore);
            Stat("win_rate_pct", s.WinRatePct);
            Stat("net_usd", s.NetUsd);
            Stat("total_trades", s.TotalTrades);
            // Initial capital is written only when positive.
            if (s.InitialCapital > 0m)
                Stat("initial_capital", s.InitialCapital);
            foreach (var kv in cand.Config)
                rows.Add("config," + ParamCsv(kv.Key) + "," + ParamCsv(kv.Value));

            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // Rows are joined with the platform newline and written as UTF-8, with no trailing
            // newline.
            File.WriteAllText(fullPath, string.Join(Environment.NewLine, rows), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// A null context records a failure in ParamVaultLastResult, raises an alert and saves
        /// nothing. A blank or missing display name falls back to the default name.
        /// </summary>
        void SaveParamVaultFromCandidate(int candidateIndex, string? displayName = null)
        {
            var ctx = BuildVaultSaveContext(candidateIndex);
            if (ctx == null)
            {
                ParamVaultLastResult = "保存失败：无可用搜索方案。";
                AddAlert(ParamVaultLastResult);
                return;
            }

            var name = string.IsNullOrWhiteSpace(displayName)
                ? BuildDefaultDisplayName(ctx)
                : displayName.Trim();
            if (string.IsNullOrWhiteSpace(name))
                name = BuildDefaultDisplayName(ctx);

            try
            {
                // The 32-hex-digit id goes into both the CSV and the index entry. Rename and
                // delete later find entries by it.
                var id = Guid.NewGuid().ToString("N");
                var relativePath = AllocateUniquePresetFileName(name);
                var fullPath = Path.Combine(
                    ResolveParamVaultFolder(),
                    relativePath.Replace('/', Path.DirectorySeparatorChar));
                // The CSV is written before the index is touched. An exception at any step lands
                // in the catch and is reported as a save failure.
                WriteVaultPresetCsv(fullPath, ctx, name, id);

                var entry = new ParamVaultEntry
                {
                    Id = id,
                    FileName = relativePath.Replace('\\', '/'),
                    DisplayName = name,
                    Symbol = ctx.Symbol,
                    SymbolBucket = ctx.SymbolBucket,
                    ChartType = ctx.ChartType,
                    ChartTypeBucket = ctx.ChartTypeBucket,
                    ChartParameter = ctx.ChartParameter,
                    PeriodDays = ctx.PeriodDays,
                    WinRatePct = ctx.Candidate.Summary.WinRatePct,
                    NetUsd = ctx.Candidate.Summary.NetUsd,
                    CompositeScore = ctx.Candidate.Summary.CompositeScore,
                    PickCategory = ctx.Candidate.Title,
                    TestedAtLocal = ctx.TestedAtLocal,
                    TotalTrades = ctx.Candidate.Summary.TotalTrades,
                    SearchStage = 1,
                    SizingModeLabel = "Fixed"
                };

                // The index is reloaded and pruned right before appending, so entries written by
                // other saves since the last load are kept.
                var index = LoadVaultIndex();
                index.Entries.Add(entry);
                SaveVaultIndex(index);

                ParamVaultLastResult = $"已保存：{name}";
                AddAlert($"参数档案已保存：{name}");
            }
            catch (Exception ex)
            {
                ParamVaultLastResult = $"保存失败：{ex.Message}";
                AddAlert(ParamVaultLastResult);
            }
        }

        /// <summary>
        /// Each call reads the index fresh from disk. The search text matches, case-insensitively,
        /// any of display name, symbol, chart parameter or pick category. Each bucket, category and
        /// stage filter is skipped when blank or "All".
        /// </summary>
        IReadOnlyList<ParamVaultEntry> QueryVaultEntries(ParamVaultListFilter filter)
        {
            var all = LoadVaultIndex().Entries.AsEnumerable();
            var search = (filter.SearchText ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(search))
            {
                all = all.Where(e =>
                    ContainsIgnoreCase(e.DisplayName, search)
                    || ContainsIgnoreCase(e.Symbol, search)
                    || ContainsIgnoreCase(e.ChartParameter, search)
                    || ContainsIgnoreCase(e.PickCategory, search));
            }

            if (!string.IsNullOrWhiteSpace(filter.SymbolBucket)
                && !filter.SymbolBucket.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                all = all.Where(e =>
                    string.Equals(e.SymbolBucket, filter.SymbolBucket, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(filter.ChartTypeBucket)
                && !filter.ChartTypeBucket.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                all = all.Where(e =>
                    string.Equals(e.ChartTypeBucket, filter.ChartTypeBucket, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(filter.PickCategory)
                && !filter.PickCategory.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                all = all.Where(e => string.Equals(e.PickCategory, filter.PickCategory, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(filter.SearchStageFilter)
                && !filter.SearchStageFilter.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                // The first label keeps stage 1 entries. The other two keep stage 2 entries whose
                // sizing label is "Martingale" or "Kelly" respectively, ignoring case. Labels must
                // match exactly; any other label keeps everything.
                all = filter.SearchStageFilter switch
                {
                    "一阶" => all.Where(e => e.SearchStage == 1),
                    "二阶马丁" => all.Where(e =>
                        e.SearchStage == 2 && e.SizingModeLabel.Equals("Martingale", StringComparison.OrdinalIgnoreCase)),
                    "二阶凯利" => all.Where(e =>
                        e.SearchStage == 2 && e.SizingModeLabel.Equals("Kelly", StringComparison.OrdinalIgnoreCase)),
                    _ => all
                };
            }

            // Defaults to highest composite score first. LINQ ordering is stable, so ties keep
            // their index order.
            all = filter.Sort switch
            {
                ParamVaultSortMode.ScoreAsc => all.OrderBy(e => e.CompositeScore),
                ParamVaultSortMode.PeriodDesc => all.OrderByDescending(e => e.PeriodDays),
                ParamVaultSortMode.PeriodAsc => all.OrderBy(e => e.PeriodDays),
                _ => all.OrderByDescending(e => e.CompositeScore)
            };

            // Filters are deferred until here, where the result is materialised into a list.
            return all.ToList();
        }

        /// <summary>
        /// A null field is treated as empty, so it matches only an empty needle, which callers
        /// never pass.
        /// </summary>
        static bool ContainsIgnoreCase(string? haystack, string needle)
        {
            return (haystack ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The message is reset first because it is an out parameter. Reading and applying the CSV
        /// is left to TryApplyParameterDocumentCsv, and its message is returned as is. On success,
        /// the floating stats window is refreshed only when that window mode is active.
        /// </summary>
        bool ApplyVaultEntry(ParamVaultEntry? entry, out string message)
        {
            message = "";
            if (entry == null || string.IsNullOrWhiteSpace(entry.FileName))
            {
                message = "无效的参数库条目。";
                return false;
            }

            var path = Path.Combine(ResolveParamVaultFolder(), entry.FileName.Replace('/', Path.DirectorySeparatorChar));
            var ok = TryApplyParameterDocumentCsv(path, out message);
            if (ok)
            {
                if (_statsWindowMode == StatsWindowMode.Floating)
                    PushToFloatWindow();
                ParamVaultLastResult = $"已应用：{entry.DisplayName}";
                AddAlert($"已应用参数档案：{entry.DisplayName}");
            }
            else
            {
                ParamVaultLastResult = $"应用失败：{message}";
                AddAlert(ParamVaultLastResult);
            }

            return ok;
        }

        /// <summary>
        /// The new name is trimmed and must be non-blank. The entry is looked up by id in a freshly
        /// loaded index.
        /// </summary>
        bool RenameVaultEntry(string id, string? newDisplayName, out string message)
        {
            message = "";
            newDisplayName = (newDisplayName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(newDisplayName))
            {
                message = "名称不能为空。";
                return false;
            }

            var index = LoadVaultIndex();
            var entry = index.Entries.FirstOrDefault(e => e.Id == id);
            if (entry == null)
            {
                message = "未找到档案。";
                return false;
            }

            try
            {
                var folder = ResolveParamVaultFolder();
                var oldPath = Path.Combine(folder, entry.FileName.Replace('/', Path.DirectorySeparatorChar));
                // If the preset file is gone, the index is pruned and saved so the stale entry
                // disappears, and the rename fails.
                if (!File.Exists(oldPath))
                {
                    message = "档案文件缺失。";
                    PruneVaultIndex(index);
                    SaveVaultIndex(index);
                    return false;
                }

                // The file moves only when the sanitized new stem differs, ignoring case, from the
                // current stem. Renaming "Alpha_2.csv" to "Alpha" moves it to "Alpha.csv" if that
                // is free, while "alpha" to "Alpha" only changes the display name.
                var newStem = SanitizeReconciliationFileStem(newDisplayName);
                var oldStem = Path.GetFileNameWithoutExtension(oldPath);
                var newPath = oldPath;
                if (!string.Equals(oldStem, newStem, StringComparison.OrdinalIgnoreCase))
                {
                    var newRelative = AllocateUniquePresetFileName(newDisplayName);
                    newPath = Path.Combine(folder, newRelative.Replace('/', Path.DirectorySeparatorChar));
                    // The allocated path can equal the old one only in odd cases; skipping the
                    // move then avoids moving a file onto itself.
                    if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Move(oldPath, newPath);
                        entry.FileName = newRelative.Replace('\\', '/');
                    }
                }

                entry.DisplayName = newDisplayName;
                // The CSV's display_name row is rewritten even when the file did not move, and the
                // index is saved last.
                UpdateVaultCsvDisplayName(newPath, newDisplayName);
                SaveVaultIndex(index);
                message = $"已重命名为：{newDisplayName}";
                ParamVaultLastResult = message;
                AddAlert(message);
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ParamVaultLastResult = $"重命名失败：{message}";
                return false;
            }
        }

        /// <summary>
        /// Does nothing if the file is missing. Lines are parsed with SplitCsvLine so quoted cells
        /// are handled. The first meta/display_name row with at least three cells is replaced; if
        /// there is none, the row is appended at the end. The whole file is then rewritten.
        /// </summary>
        static void UpdateVaultCsvDisplayName(string csvPath, string displayName)
        {
            if (!File.Exists(csvPath))
                return;
            var lines = File.ReadAllLines(csvPath, System.Text.Encoding.UTF8).ToList();
            var updated = false;
            for (var i = 0; i < lines.Count; i++)
            {
                var cells = SplitCsvLine(lines[i]);
                if (cells.Count >= 3
                    && cells[0].Trim().Equals("meta", StringComparison.OrdinalIgnoreCase)
                    && cells[1].Trim().Equals("display_name", StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = "meta,display_name," + ParamCsv(displayName);
                    updated = true;
                    break;
                }
            }

            if (!updated)
                lines.Add("meta,display_name," + ParamCsv(displayName));

            File.WriteAllLines(csvPath, lines, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// A missing preset file is not an error: the entry is still removed and the index saved.
        /// Failures set the message without an alert.
        /// </summary>
        bool DeleteVaultEntry(string id, out string message)
        {
            message = "";
            var index = LoadVaultIndex();
            var entry = index.Entries.FirstOrDefault(e => e.Id == id);
            if (entry == null)
            {
                message = "未找到档案。";
                return false;
            }

            try
            {
                var path = Path.Combine(
                    ResolveParamVaultFolder(),
                    entry.FileName.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(path))
                    File.Delete(path);
                index.Entries.Remove(entry);
                SaveVaultIndex(index);
                message = $"已删除：{entry.DisplayName}";
                ParamVaultLastResult = message;
                AddAlert(message);
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ParamVaultLastResult = $"删除失败：{message}";
                return false;
            }
        }

        /// <summary>
        /// The folder is created first so the shell has something to open. Quotes are stripped from
        /// the path and the whole path is wrapped in quotes, so paths with spaces pass as one
        /// argument.
        /// </summary>
        void OpenParamVaultFolderInExplorer()
        {
            try
            {
                var folder = ResolveParamVaultFolder();
                Directory.CreateDirectory(folder);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + folder.Replace("\"", "") + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ParamVaultLastResult = $"打开文件夹失败：{ex.Message}";
                AddAlert(ParamVaultLastResult);
            }
        }

        /// <summary>
        /// The context comes straight from the given candidate, and the save fails when it is null
        /// or the stage-2 bundle has no best result. The CSV is written by WriteVaultStage2Csv. The
        /// index entry takes its stats from the best result and its timestamp from the stage-2
        /// completion time.
        /// </summary>
        void SaveParamVaultFromStage2(
            ParamSearchCandidateResult candidate,
            SizingStage2ResultBundle stage2,
            SizingMode mode)
        {
            var ctx = BuildVaultSaveContextFromCandidate(candidate);
            if (ctx == null || stage2.Best == null)
            {
                ParamVaultLastResult = "保存失败：无二阶结果。";
                AddAlert(ParamVaultLastResult);
                return;
            }

            // Any mode other than Martingale gets the Kelly tag.
            var modeTag = mode == SizingMode.Martingale ? "马丁二阶" : "凯利二阶";
            // The stamp in the name comes from the context's creation time, while the index entry
            // stores the stage-2 completion time.
            var name = BuildDefaultDisplayName(ctx) + " " + modeTag;
            try
            {
                var id = Guid.NewGuid().ToString("N");
                var relativePath = AllocateUniquePresetFileName(name);
                var fullPath = Path.Combine(
                    ResolveParamVaultFolder(),
                    relativePath.Replace('/', Path.DirectorySeparatorChar));
                WriteVaultStage2Csv(fullPath, ctx, candidate, stage2, name, id, mode, modeTag);

                var best = stage2.Best;
                var entry = new ParamVaultEntry
                {
                    Id = id,
                    FileName = relativePath.Replace('\\', '/'),
                    DisplayName = name,
                    Symbol = ctx.Symbol,
                    SymbolBucket = ctx.SymbolBucket,
                    ChartType = ctx.ChartType,
                    ChartTypeBucket = ctx.ChartTypeBucket,
                    ChartParameter = ctx.ChartParameter,
                    PeriodDays = ctx.PeriodDays,
                    WinRatePct = best.WinRatePct,
                    NetUsd = best.NetUsd,
                    CompositeScore = best.Score,
                    PickCategory = candidate.Title,
                    TestedAtLocal = stage2.CompletedAtLocal,
                    TotalTrades = best.TotalTrades,
                    SearchStage = 2,
                    SizingModeLabel = mode.ToString(),
                    Stage2ModeLabel = modeTag,
                    ParentPickCategory = candidate.Title
                };

                var index = LoadVaultIndex();
                index.Entries.Add(entry);
                SaveVaultIndex(index);

                ParamVaultLastResult = $"已保存：{name}";
                AddAlert($"二阶参数档案已保存：{name}");
            }
            catch (Exception ex)
            {
                ParamVaultLastResult = $"保存失败：{ex.Message}";
                AddAlert(ParamVaultLastResult);
            }
        }

        /// <summary>
        /// Builds the same context as BuildVaultSaveContext, but for a candidate passed in
        /// directly. It rejects only unavailable candidates and does not require a non-empty
        /// config.
        /// </summary>
        ParamVaultSaveContext? BuildVaultSaveContextFromCandidate(ParamSearchCandidateResult candidate)
        {
            if (!candidate.IsAvailable)
                return null;

            var symbol = !string.IsNullOrWhiteSpace(_reconciliationSymbol)
                ? _reconciliationSymbol.Trim()
                : InstrumentInfo?.Instrument ?? "";
            var chartType = string.IsNullOrWhiteSpace(_reconciliationChartType)
                ? DetectChartTypeTagForExport()
                : _reconciliationChartType.Trim();
            var chartParam = chartType;
            try
            {
                var tf = base.ChartInfo?.TimeFrame?.ToString();
                if (!string.IsNullOrWhiteSpace(tf))
                    chartParam = tf.Trim();
            }
            catch
            {
            }

            var period = _reconciliationPeriodDays > 0
                ? _reconciliationPeriodDays
                : InferPeriodDaysFromAnnotations();

            return new ParamVaultSaveContext
            {
                Candidate = candidate,
                Symbol = symbol,
                ChartType = chartType,
                ChartParameter = chartParam,
                ChartTypeBucket = ClassifyChartTypeBucket(chartType),
                SymbolBucket = ClassifySymbolBucket(symbol),
                PeriodDays = Math.Max(1, period),
                TestedAtLocal = DateTime.Now
            };
        }

    }
}
