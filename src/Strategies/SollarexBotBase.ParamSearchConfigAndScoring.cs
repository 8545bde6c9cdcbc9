/*
 * Turns parameter-search settings into strategy state, and scores the trials that result.
 * BuildSearchSpace expands comma-separated lane strings into a Cartesian grid of
 * ParamSearchTrialConfig, and SampleTrials trims that grid to a budget with a seeded random draw.
 * Each config is applied through ApplyConfigDictionarySilent, which writes parsed and clamped
 * values onto the strategy properties inside a recalculation-suppressing scope.
 * CalcStabilityBreakdown scores lists of SilentTrialTrade records of the kind
 * RecordSilentTrialTrade collects. ScoreAndGateTrials then min-max normalizes each metric across
 * the batch, weights the metrics, and sinks trials with too few trades to negative infinity.
 */
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using ATAS.Indicators.Filters;
using Microsoft.Extensions.Options;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using OFT.Rendering.Settings;
using System;
using System.Collections.Generic;

using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ATAS.Strategies;

namespace ATAS.Strategies
{
	public abstract partial class SollarexBotBase : Indicator
	{
		#region Parameter Search: Config / Sweep / Scoring

		/// <summary>
		/// Writes each recognised key onto its strategy property and returns how many keys were
		/// taken; keys it does not recognise are ignored. A key that is present counts even when
		/// its text does not parse, because the current property value is passed to the parse
		/// helper as its second argument. Enum keys are the exception: they count only when
		/// Enum.TryParse succeeds, so an unknown ExitMode name leaves ExitMode untouched and adds
		/// nothing to the count.
		/// </summary>
		private int ApplyConfigDictionarySilent(IReadOnlyDictionary<string, string> cfg)
		{
			var appliedCount = 0;

			if (cfg.TryGetValue(nameof(RiskRewardRatio), out var rrText))
			{
				RiskRewardRatio = ParseDecimal(rrText, RiskRewardRatio);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(MaxLookaheadBars), out var lookText))
			{
				MaxLookaheadBars = Math.Max(1, ParseInt(lookText, MaxLookaheadBars));
				appliedCount++;
			}
			// SideMode "ShortOnly" turns long entries off and "LongOnly" turns short entries off,
			// ignoring case. Any other text, including an empty one, enables both sides.
			if (cfg.TryGetValue(nameof(ParamSearchTrialConfig.SideMode), out var sideModeText))
			{
				var sideMode = sideModeText.Trim();
				EnableLong = !sideMode.Equals("ShortOnly", StringComparison.OrdinalIgnoreCase);
				EnableShort = !sideMode.Equals("LongOnly", StringComparison.OrdinalIgnoreCase);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(ParamSearchTrialConfig.VwapMode), out var vwapModeText))
			{
				ApplyVwapMode(vwapModeText);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(EnableVwapFilter), out var enableVwapText))
			{
				EnableVwapFilter = ParseBool(enableVwapText, EnableVwapFilter);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(EnableVolumeFilter), out var enableVolText))
			{
				EnableVolumeFilter = ParseBool(enableVolText, EnableVolumeFilter);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(MinTotalVolume), out var minVolText))
			{
				MinTotalVolume = ParseDecimal(minVolText, MinTotalVolume);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(EnableDeltaLongFilter), out var enableDeltaLongText))
			{
				EnableDeltaLongFilter = ParseBool(enableDeltaLongText, EnableDeltaLongFilter);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(DeltaLongMinThreshold), out var deltaLongText))
			{
				DeltaLongMinThreshold = ParseDecimal(deltaLongText, DeltaLongMinThreshold);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(EnableDeltaShortFilter), out var enableDeltaShortText))
			{
				EnableDeltaShortFilter = ParseBool(enableDeltaShortText, EnableDeltaShortFilter);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(DeltaShortMaxThreshold), out var deltaShortText))
			{
				DeltaShortMaxThreshold = ParseDecimal(deltaShortText, DeltaShortMaxThreshold);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(FootprintFilterMode), out var fpModeText) && Enum.TryParse<FootprintFilterMode>(fpModeText, true, out var parsedFpMode))
			{
				FootprintFilterMode = parsedFpMode;
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(ImbalanceRatioPct), out var imbRatioText))
			{
				// Ratios below 100 percent are raised to 100.
				ImbalanceRatioPct = Math.Max(100m, ParseDecimal(imbRatioText, ImbalanceRatioPct));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(MinImbalanceVolume), out var minImbVolText))
			{
				MinImbalanceVolume = Math.Max(0m, ParseDecimal(minImbVolText, MinImbalanceVolume));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(StackedImbalanceLevels), out var stackText))
			{
				// Clamped to the range 1..20, so for example 0 becomes 1 and 35 becomes 20.
				StackedImbalanceLevels = Math.Max(1, Math.Min(20, ParseInt(stackText, StackedImbalanceLevels)));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(AbsorptionEdgePct), out var absEdgeText))
			{
				AbsorptionEdgePct = Math.Max(0m, Math.Min(50m, ParseDecimal(absEdgeText, AbsorptionEdgePct)));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(MinAbsorptionVolume), out var absVolText))
			{
				MinAbsorptionVolume = Math.Max(0m, ParseDecimal(absVolText, MinAbsorptionVolume));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(AbsorptionCloseRejectPct), out var absCloseRejectText))
			{
				AbsorptionCloseRejectPct = Math.Max(0m, Math.Min(100m, ParseDecimal(absCloseRejectText, AbsorptionCloseRejectPct)));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(UseDeltaConfirmForAbsorption), out var absDeltaText))
			{
				UseDeltaConfirmForAbsorption = ParseBool(absDeltaText, UseDeltaConfirmForAbsorption);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(FootprintFailOpen), out var failOpenText))
			{
				FootprintFailOpen = ParseBool(failOpenText, FootprintFailOpen);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(ExitMode), out var exitText) && Enum.TryParse<ExitMode>(exitText, true, out var parsedExit))
			{
				ExitMode = parsedExit;
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(ReversalCandlesRequired), out var rcrText))
			{
				ReversalCandlesRequired = Math.Max(1, ParseInt(rcrText, ReversalCandlesRequired));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(TrailingStopTicks), out var tstText))
			{
				TrailingStopTicks = Math.Max(1, ParseInt(tstText, TrailingStopTicks));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(EntryBarBuffer), out var ebbText))
			{
				EntryBarBuffer = Math.Max(0, ParseInt(ebbText, EntryBarBuffer));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(SizingMode), out var smText) && Enum.TryParse<SizingMode>(smText, true, out var parsedSizingMode))
			{
				SizingMode = parsedSizingMode;
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(LotSize), out var lotText))
			{
				LotSize = Math.Max(1, ParseInt(lotText, LotSize));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(MaxPositionLots), out var mplText))
			{
				MaxPositionLots = Math.Max(0, ParseInt(mplText, MaxPositionLots));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(BreakEvenTicks), out var betText))
			{
				BreakEvenTicks = Math.Max(0, ParseInt(betText, BreakEvenTicks));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(BreakEvenTicksAddition), out var betAddText))
			{
				BreakEvenTicksAddition = Math.Max(0, ParseInt(betAddText, BreakEvenTicksAddition));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(BreakEvenMinStopDistanceTicks), out var bemsText))
			{
				BreakEvenMinStopDistanceTicks = Math.Max(0, ParseInt(bemsText, BreakEvenMinStopDistanceTicks));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(MinBarsBetweenEntries), out var mbbText))
			{
				MinBarsBetweenEntries = Math.Max(0, ParseInt(mbbText, MinBarsBetweenEntries));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(DailyMaxLoss), out var dmlText))
			{
				DailyMaxLoss = Math.Max(0m, ParseDecimal(dmlText, DailyMaxLoss));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(InitialCapital), out var icText))
			{
				InitialCapital = Math.Max(0m, ParseDecimal(icText, InitialCapital));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(PricePerTick), out var pptText))
			{
				// Floor of 0.01 keeps the tick value positive.
				PricePerTick = Math.Max(0.01m, ParseDecimal(pptText, PricePerTick));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(KellyLookbackTrades), out var klText))
			{
				// A lookback of at least 2 trades is enforced.
				KellyLookbackTrades = Math.Max(2, ParseInt(klText, KellyLookbackTrades));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(KellyMaxRiskPct), out var kmrText))
			{
				KellyMaxRiskPct = Math.Max(0.1m, ParseDecimal(kmrText, KellyMaxRiskPct));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(MaxMartingaleLots), out var mmlText))
			{
				MaxMartingaleLots = Math.Max(1, ParseInt(mmlText, MaxMartingaleLots));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(MaxMartingaleDebtUsd), out var mmdText))
			{
				MaxMartingaleDebtUsd = Math.Max(0m, ParseDecimal(mmdText, MaxMartingaleDebtUsd));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(KellyCanSkipTrade), out var kcsText))
			{
				KellyCanSkipTrade = ParseBool(kcsText, KellyCanSkipTrade);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(Session1Enabled), out var s1EnabledText))
			{
				Session1Enabled = ParseBool(s1EnabledText, Session1Enabled);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(Session1Start), out var s1StartText))
			{
				// A blank or whitespace-only session time keeps the existing value instead of
				// clearing it; other text is stored trimmed but not validated here.
				Session1Start = string.IsNullOrWhiteSpace(s1StartText) ? Session1Start : s1StartText.Trim();
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(Session1End), out var s1EndText))
			{
				Session1End = string.IsNullOrWhiteSpace(s1EndText) ? Session1End : s1EndText.Trim();
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(Session2Enabled), out var s2EnabledText))
			{
				Session2Enabled = ParseBool(s2EnabledText, Session2Enabled);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(Session2Start), out var s2StartText))
			{
				Session2Start = string.IsNullOrWhiteSpace(s2StartText) ? Session2Start : s2StartText.Trim();
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(Session2End), out var s2EndText))
			{
				Session2End = string.IsNullOrWhiteSpace(s2EndText) ? Session2End : s2EndText.Trim();
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(Session3Enabled), out var s3EnabledText))
			{
				Session3Enabled = ParseBool(s3EnabledText, Session3Enabled);
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(Session3Start), out var s3StartText))
			{
				Session3Start = string.IsNullOrWhiteSpace(s3StartText) ? Session3Start : s3StartText.Trim();
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(Session3End), out var s3EndText))
			{
				Session3End = string.IsNullOrWhiteSpace(s3EndText) ? Session3End : s3EndText.Trim();
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(MinStopTicks), out var minStopText))
			{
				MinStopTicks = Math.Max(0, ParseInt(minStopText, MinStopTicks));
				appliedCount++;
			}
			if (cfg.TryGetValue(nameof(MaxStopTicks), out var maxStopText))
			{
				MaxStopTicks = Math.Max(0, ParseInt(maxStopText, MaxStopTicks));
				appliedCount++;
			}

			// Session windows and VWAP series visibility are rebuilt after every call, even when
			// no key matched, so they reflect the final values of all the session and VWAP
			// settings together.
			RebuildSessions();
			ApplyVwapSeriesVisibility();
			return appliedCount;
		}

		/// <summary>
		/// Applies a whole dictionary with recalculation suppressed, then recalculates once at the
		/// end, so a batch of N settings costs one recalculation instead of up to N.
		/// </summary>
		private int ApplyConfigBatchAndRecalculateOnce(IReadOnlyDictionary<string, string> cfg)
		{
			int applied;
			using (SuppressRecalculateScope())
			{
				// The flag is cleared before applying, so a footprint visual reset is done
				// afterwards only if it was requested during this batch.
				_deferredFootprintVisualReset = false;
				applied = ApplyConfigDictionarySilent(cfg);
			}

			// This check runs after the using block has disposed the suppression scope, so the
			// reset and RecalculateValues below are not suppressed.
			if (_deferredFootprintVisualReset)
				ResetFootprintVisualsOnly();

			_deferredFootprintVisualReset = false;
			RecalculateValues();
			return applied;
		}

		/// <summary>
		/// Same suppressed apply as the batch method, but with no recalculation and no visual
		/// reset: any deferred reset request is simply discarded. The caller is responsible for
		/// recalculating when the trial runs.
		/// </summary>
		private void ApplyTrialConfigSilent(ParamSearchTrialConfig cfg)
		{
			using (SuppressRecalculateScope())
			{
				_deferredFootprintVisualReset = false;
				ApplyConfigDictionarySilent(cfg.ToConfigDictionary());
			}
			_deferredFootprintVisualReset = false;
		}

		/// <summary>
		/// Splits on commas, trims each entry and drops empty ones. Entries that fail
		/// invariant-culture parsing are skipped without error, so "2, 3.5,x,," yields [2, 3.5],
		/// and null yields an empty list.
		/// </summary>
		private static List<decimal> ParseDecimalList(string text)
		{
			var result = new List<decimal>();
			foreach (var item in (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				if (decimal.TryParse(item, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
					result.Add(value);
			}
			return result;
		}

		/// <summary>
		/// Integer version of the list parser: "1, 2.5, 3" yields [1, 3], because "2.5" is not an
		/// integer and is dropped.
		/// </summary>
		private static List<int> ParseIntList(string text)
		{
			var result = new List<int>();
			foreach (var item in (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				if (int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
					result.Add(value);
			}
			return result;
		}

		private static List<string> ParseStrList(string text)
		{
			return (text ?? string.Empty)
				.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.ToList();
		}

		/// <summary>
		/// Accepts true/1/yes/y and false/0/no/n, ignoring case except for the digits. Any other
		/// token is dropped, so "yes,maybe,0" yields [true, false].
		/// </summary>
		private static List<bool> ParseBoolList(string text)
		{
			var result = new List<bool>();
			foreach (var item in ParseStrList(text))
			{
				if (item.Equals("true", StringComparison.OrdinalIgnoreCase) ||
					item == "1" || item.Equals("yes", StringComparison.OrdinalIgnoreCase) || item.Equals("y", StringComparison.OrdinalIgnoreCase))
					result.Add(true);
				else if (item.Equals("false", StringComparison.OrdinalIgnoreCase) ||
						 item == "0" || item.Equals("no", StringComparison.OrdinalIgnoreCase) || item.Equals("n", StringComparison.OrdinalIgnoreCase))
					result.Add(false);
			}
			return result;
		}

		/// <summary>
		/// Builds the full Cartesian product of every search lane. The volume and delta filter
		/// enable flags come from fixed fields rather than lanes, so every trial shares them.
		/// </summary>
		private List<ParamSearchTrialConfig> BuildSearchSpace(out long gridSize)
		{
			var rrList = ParseDecimalList(_aiSearchRrList);
			var lookaheadList = ParseIntList(_aiSearchLookaheadList);
			var sideModeList = ParseStrList(_aiSearchSideModes);
			var vwapModeList = ParseStrList(_aiSearchVwapModes);
			var footprintModeList = ParseStrList(_aiSearchFpModes);
			var imbalanceRatioList = ParseDecimalList(_aiSearchImbalanceRatioList);
			var minImbalanceVolList = ParseDecimalList(_aiSearchMinImbalanceVolumeList);
			var stackedLevelsList = ParseIntList(_aiSearchStackedLevelsList);
			var absorptionEdgeList = ParseDecimalList(_aiSearchAbsorptionEdgePctList);
			var minAbsorptionVolList = ParseDecimalList(_aiSearchMinAbsorptionVolumeList);
			var absorptionCloseRejectList = ParseDecimalList(_aiSearchAbsorptionCloseRejectPctList);
			var useDeltaConfirmList = ParseBoolList(_aiSearchUseDeltaConfirmList);
			var minVolumeList = ParseDecimalList(_aiSearchMinVolumeList);
			var deltaLongList = ParseDecimalList(_aiSearchDeltaLongList);
			var deltaShortList = ParseDecimalList(_aiSearchDeltaShortList);

			var laneSizes = new[]
			{
				rrList.Count, lookaheadList.Count, sideModeList.Count, vwapModeList.Count, footprintModeList.Count,
				imbalanceRatioList.Count, minImbalanceVolList.Count, stackedLevelsList.Count, absorptionEdgeList.Count,
				minAbsorptionVolList.Count, absorptionCloseRejectList.Count, useDeltaConfirmList.Count, minVolumeList.Count,
				deltaLongList.Count, deltaShortList.Count
			};

			// If any lane parses to nothing, the product would be empty, so the method returns no
			// trials and a grid size of 0.
			if (laneSizes.Any(n => n <= 0))
			{
				gridSize = 0;
				return new List<ParamSearchTrialConfig>();
			}

			// Theoretical grid size, for example 3 RR × 2 lookahead × 1 for the rest = 6. It is
			// replaced below by the real count.
			gridSize = 1L;
			foreach (var n in laneSizes)
				gridSize *= n;

			var all = new List<ParamSearchTrialConfig>();
			foreach (var rr in rrList)
			foreach (var lookahead in lookaheadList)
			foreach (var sideMode in sideModeList)
			foreach (var vwapMode in vwapModeList)
			foreach (var fpMode in footprintModeList)
			{
				// An unrecognised footprint mode name skips its whole inner subtree, so the real
				// trial count can be smaller than the lane product.
				if (!Enum.TryParse<FootprintFilterMode>(fpMode, true, out var parsedMode))
					continue;

				foreach (var imbRatio in imbalanceRatioList)
				foreach (var minImbVol in minImbalanceVolList)
				foreach (var stackedLevels in stackedLevelsList)
				foreach (var absEdge in absorptionEdgeList)
				foreach (var minAbsVol in minAbsorptionVolList)
				foreach (var absCloseRej in absorptionCloseRejectList)
				foreach (var useDelta in useDeltaConfirmList)
				foreach (var minVol in minVolumeList)
				foreach (var dLong in deltaLongList)
				foreach (var dShort in deltaShortList)
				{
					all.Add(new ParamSearchTrialConfig
					{
						RiskRewardRatio = rr,
						MaxLookaheadBars = lookahead,
						SideMode = sideMode,
						VwapMode = vwapMode,
						FootprintFilterMode = parsedMode,
						ImbalanceRatioPct = imbRatio,
						MinImbalanceVolume = minImbVol,
						StackedImbalanceLevels = stackedLevels,
						AbsorptionEdgePct = absEdge,
						MinAbsorptionVolume = minAbsVol,
						AbsorptionCloseRejectPct = absCloseRej,
						UseDeltaConfirmForAbsorption = useDelta,
						EnableVolumeFilter = _enableVolumeFilterForSearch,
						MinTotalVolume = minVol,
						EnableDeltaLongFilter = _enableDeltaLongFilterForSearch,
						DeltaLongMinThreshold = dLong,
						EnableDeltaShortFilter = _enableDeltaShortFilterForSearch,
						DeltaShortMaxThreshold = dShort
					});
				}
			}

			// gridSize is overwritten with the number of configs actually built, which excludes
			// the skipped footprint modes.
			gridSize = all.Count;
			return all;
		}

		/// <summary>
		/// When the space fits the budget every config is returned, as a copy. Otherwise configs
		/// are drawn at random without repeats, keyed by all their settings, and the same seed
		/// gives the same sample.
		/// </summary>
		private List<ParamSearchTrialConfig> SampleTrials(List<ParamSearchTrialConfig> space, int budget, int seed)
		{
			// The copy holds the same config objects as the space; only the list is new.
			if (space.Count <= budget)
				return space.ToList();

			var rng = new Random(seed);
			var result = new List<ParamSearchTrialConfig>();
			var seen = new HashSet<string>();
			var guard = 0;
			// Caps the number of random draws: a budget of 50 allows 1000 draws, and a budget of
			// 200 allows 4000. Once the cap is hit, the result may hold fewer than budget configs
			// when duplicate signatures keep being drawn.
			var maxGuard = Math.Max(budget * 20, 1000);

			while (result.Count < budget && guard < maxGuard)
			{
				guard++;
				var cfg = space[rng.Next(space.Count)];
				// The signature joins all dictionary values with "|"; two distinct space entries
				// with identical values count as one.
				var sig = string.Join("|", cfg.ToConfigDictionary().Values);
				if (seen.Add(sig))
					result.Add(cfg);
			}

			return result;
		}

		/// <summary>
		/// Confirmed weights take precedence and are returned as a clone, so a caller that changes
		/// the result cannot alter the stored confirmed set. Otherwise the weights come from the
		/// JSON text, or stay at the ScoreWeights defaults.
		/// </summary>
		private ScoreWeights ParseScoreWeights()
		{
			if (_confirmedScoreWeights != null)
				return CloneScoreWeights(_confirmedScoreWeights);

			var weights = new ScoreWeights();
			if (string.IsNullOrWhiteSpace(_aiSearchScoreWeightsJson))
				return weights;
			try
			{
				// Keys are snake_case and each is optional. GetInt32 throws on a non-integer value
				// such as 1.5, and the catch then keeps the fields already set from earlier keys,
				// while the remaining fields keep their defaults.
				using var json = JsonDocument.Parse(_aiSearchScoreWeightsJson);
				var root = json.RootElement;
				if (root.TryGetProperty("win_rate", out var v)) weights.WinRate = v.GetInt32();
				if (root.TryGetProperty("trade_count", out v)) weights.TradeCount = v.GetInt32();
				if (root.TryGetProperty("net_profit", out v)) weights.NetProfit = v.GetInt32();
				if (root.TryGetProperty("drawdown", out v)) weights.Drawdown = v.GetInt32();
				if (root.TryGetProperty("ev", out v)) weights.Ev = v.GetInt32();
				if (root.TryGetProperty("stability", out v)) weights.Stability = v.GetInt32();
			}
			catch
			{
				// fallback to default weights
			}
			return weights;
		}

		private static ScoreWeights CloneScoreWeights(ScoreWeights src)
		{
			return new ScoreWeights
			{
				WinRate = src.WinRate,
				TradeCount = src.TradeCount,
				NetProfit = src.NetProfit,
				Drawdown = src.Drawdown,
				Ev = src.Ev,
				Stability = src.Stability
			};
		}

		/// <summary>
		/// Maps a value into 0..1 within [min, max], with 1 being best. For min 10 and max 30, a
		/// value of 25 gives 0.75 when higher is better and 0.25 when lower is better. A range
		/// narrower than 1e-9 gives every result a neutral 0.5.
		/// </summary>
		private static double NormalizeMetric(double value, double min, double max, bool higherIsBetter)
		{
			if (max - min < 1e-9)
				return 0.5;
			if (!higherIsBetter)
				return (max - value) / (max - min);
			return (value - min) / (max - min);
		}

		/// <summary>
		/// Collects trades only while a silent backtest is running; outside that mode the call does
		/// nothing.
		/// </summary>
		private void RecordSilentTrialTrade(int entryBar, decimal dollarPnL, bool isWin)
		{
			if (!_silentBacktestMode)
				return;

			_silentTrialTrades.Add(new SilentTrialTrade
			{
				EntryBar = entryBar,
				DollarPnL = dollarPnL,
				IsWin = isWin
			});
		}

		/// <summary>
		/// Returns the population standard deviation divided by the absolute mean, with the divisor
		/// floored at 1 so that means near zero do not blow the ratio up. An empty list scores the
		/// worst value of 1 and a single value scores 0. For example, [10, 30] has mean 20,
		/// standard deviation 10 and a ratio of 0.5.
		/// </summary>
		private static double CoefficientOfVariation(IReadOnlyList<double> values)
		{
			if (values.Count == 0)
				return 1d;

			var mean = values.Average();
			var denom = Math.Max(Math.Abs(mean), 1d);
			if (values.Count == 1)
				return 0d;

			var variance = values.Sum(v => Math.Pow(v - mean, 2)) / values.Count;
			var stdDev = Math.Sqrt(variance);
			return stdDev / denom;
		}

		/// <summary>
		/// Needs at least segments × 5 trades, which is 25 by default. With fewer trades the score
		/// is 0 and the segment arrays are left unset.
		/// </summary>
		private static StabilityBreakdown CalcStabilityBreakdown(IReadOnlyList<SilentTrialTrade> trades, int segments = 5)
		{
			var result = new StabilityBreakdown();
			if (trades.Count < segments * 5)
			{
				result.Score = 0d;
				return result;
			}

			// Splits the trades in their given order into equal segments, and the last segment
			// also takes the remainder: 27 trades give segments of 5, 5, 5, 5 and 7.
			var segmentSize = trades.Count / segments;
			var pnlSegments = new double[segments];
			var winRateSegments = new double[segments];

			for (var i = 0; i < segments; i++)
			{
				var start = i * segmentSize;
				var take = i == segments - 1 ? trades.Count - start : segmentSize;
				var slice = trades.Skip(start).Take(take).ToList();
				var net = (double)slice.Sum(t => t.DollarPnL);
				// Win rate per segment is on a 0..100 scale, as is WinRatePct elsewhere.
				var win = slice.Count > 0 ? slice.Average(t => t.IsWin ? 100d : 0d) : 0d;
				pnlSegments[i] = net;
				winRateSegments[i] = win;
			}

			var pnlCv = CoefficientOfVariation(pnlSegments);
			var winCv = CoefficientOfVariation(winRateSegments);
			result.SegmentNetUsd = pnlSegments;
			result.SegmentWinRatePct = winRateSegments;
			// The score is 1 minus the mean of the two variation ratios, clamped to 0..1, so
			// segments that are more even in PnL and win rate score closer to 1.
			result.Score = Math.Max(0d, Math.Min(1d, 1d - (pnlCv + winCv) / 2d));
			return result;
		}

		/// <summary>
		/// A Gaussian bell centred on the target trade count, with sigma floored at 10. Counts
		/// under 30 are scaled down linearly as well: with target 20 and sigma 10, 20 trades score
		/// 1 × 20/30 ≈ 0.67, while 100 trades against target 100 score 1.
		/// </summary>
		private static double CalcTradeCountSweetSpotScore(int trades, double target, double sigma)
		{
			if (trades <= 0)
				return 0d;
			sigma = Math.Max(10d, sigma);
			var score = Math.Exp(-Math.Pow(trades - target, 2) / (2d * sigma * sigma));
			if (trades < 30)
				score *= (trades / 30d);
			return score;
		}

		/// <summary>
		/// For an even count it averages the two middle values, so [1, 3, 5, 7] gives 4. An empty
		/// list gives 0.
		/// </summary>
		private static double Median(IReadOnlyList<double> values)
		{
			if (values.Count == 0)
				return 0d;
			var sorted = values.OrderBy(v => v).ToList();
			var mid = sorted.Count / 2;
			return sorted.Count % 2 == 0 ? (sorted[mid - 1] + sorted[mid]) / 2d : sorted[mid];
		}

		/// <summary>
		/// Composite scores are relative to this batch, because each metric is min-max normalized
		/// across the results passed in; the same trial can score differently in a different batch.
		/// </summary>
		private void AssignCompositeScores(List<ParamSearchTrialResult> results, ScoreWeights weights)
		{
			if (results.Count == 0)
				return;

			double total = weights.Sum;
			// With no positive total weight, a raw fallback is used: net USD plus five times the
			// win-rate percent. For example, 200 USD at 55% gives 475.
			if (total <= 0)
			{
				foreach (var r in results)
					r.CompositeScore = (double)r.NetUsd + (double)r.WinRatePct * 5d;
				return;
			}

			// Weights are rescaled to sum to 100, so with non-negative weights every composite
			// lands in 0..100. For example, weights 2, 1, 1, 0, 0, 0 become 50, 25, 25, 0, 0, 0.
			var wWr = weights.WinRate / total * 100d;
			var wTc = weights.TradeCount / total * 100d;
			var wNp = weights.NetProfit / total * 100d;
			var wDd = weights.Drawdown / total * 100d;
			var wEv = weights.Ev / total * 100d;
			var wSt = weights.Stability / total * 100d;

			var netList = results.Select(r => (double)r.NetUsd).ToList();
			var wrList = results.Select(r => (double)r.WinRatePct).ToList();
			var ddList = results.Select(r => (double)r.MaxDrawdownUsd).ToList();
			var evList = results.Select(r => (double)r.EvAllTicks).ToList();
			var stList = results.Select(r => r.StabilityScore).ToList();
			var tradeList = results.Select(r => (double)r.TotalTrades).ToList();

			// The target trade count is the batch median, and sigma is 35% of it with a floor of
			// 10. With a median of 100 trades, sigma is 35, so a trial with 135 trades gets
			// exp(-0.5) ≈ 0.61 before normalization.
			var tradeTarget = Median(tradeList);
			var tradeSigma = Math.Max(10d, tradeTarget * 0.35);
			var tradeSweetScores = tradeList
				.Select(tc => CalcTradeCountSweetSpotScore((int)Math.Round(tc), tradeTarget, tradeSigma))
				.ToList();

			for (var i = 0; i < results.Count; i++)
			{
				var score = 0d;
				score += NormalizeMetric(wrList[i], wrList.Min(), wrList.Max(), true) * wWr;
				score += NormalizeMetric(tradeSweetScores[i], tradeSweetScores.Min(), tradeSweetScores.Max(), true) * wTc;
				score += NormalizeMetric(netList[i], netList.Min(), netList.Max(), true) * wNp;
				// Drawdown is the only metric where lower is better, so it is normalized with
				// higherIsBetter false.
				score += NormalizeMetric(ddList[i], ddList.Min(), ddList.Max(), false) * wDd;
				score += NormalizeMetric(evList[i], evList.Min(), evList.Max(), true) * wEv;
				score += NormalizeMetric(stList[i], stList.Min(), stList.Max(), true) * wSt;
				results[i].CompositeScore = score;
			}
		}

		/// <summary>
		/// When the trials ran over fewer bars than the full range, the required minimum shrinks in
		/// proportion. A minimum of 100 trades with barLimit 300 of endBar 1000 needs ceil(30) = 30
		/// trades, and the result is never less than 1 while the gate is on.
		/// </summary>
		private int EffectiveMinTrades(int barLimit, int endBar)
		{
			if (_aiSearchMinTotalTrades <= 0)
				return 0;
			if (barLimit >= endBar)
				return _aiSearchMinTotalTrades;
			var min = (int)Math.Ceiling((double)_aiSearchMinTotalTrades * barLimit / Math.Max(1, endBar));
			return Math.Max(1, min);
		}

		/// <summary>
		/// A minimum of 0 or less turns the gate off, so every result passes.
		/// </summary>
		private bool MeetsMinTradeThreshold(ParamSearchTrialResult r, int barLimit, int endBar)
		{
			if (_aiSearchMinTotalTrades <= 0)
				return true;
			var need = EffectiveMinTrades(barLimit, endBar);
			return r.TotalTrades >= need;
		}

		/// <summary>
		/// Log text for the minimum-trades setting: "0 (off)" when disabled, otherwise the
		/// invariant-culture number.
		/// </summary>
		private string FormatMinTradesForLog()
		{
			return _aiSearchMinTotalTrades <= 0
				? "0 (off)"
				: _aiSearchMinTotalTrades.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>未达到最少交易数的试验不参与比较（-Infinity）。</summary>
		private void ApplyMinTradeGate(ParamSearchTrialResult r, int barLimit, int endBar)
		{
			if (_aiSearchMinTotalTrades <= 0)
				return;
			if (!MeetsMinTradeThreshold(r, barLimit, endBar))
				r.CompositeScore = double.NegativeInfinity;
		}

		/// <summary>
		/// Scoring runs before gating, so a negative infinity set by the gate is not overwritten.
		/// Gated trials still feed the batch min and max, and so they still shift the normalized
		/// scores of the trials that pass.
		/// </summary>
		private void ScoreAndGateTrials(List<ParamSearchTrialResult> results, ScoreWeights weights, int barLimit, int endBar)
		{
			AssignCompositeScores(results, weights);
			foreach (var r in results)
				ApplyMinTradeGate(r, barLimit, endBar);
		}

		#endregion
	}
}
