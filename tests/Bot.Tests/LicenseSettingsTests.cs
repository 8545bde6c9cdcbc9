using System.Drawing;
using System.Linq;
using ATAS.Indicators;
using ATAS.Strategies;
using Xunit;

namespace Bot.Tests;

public class LicenseSettingsTests
{
    private static (SollaRex_CN Bot, ChartHost Host) Chart() =>
        Harness.Create(Enumerable.Range(0, 5).Select(i => Harness.Candle(i, 100, 101, 99, 100.5m)));

    [Theory]
    [InlineData("", "❌ License key is empty.")]
    [InlineData(" KEY-123 ", "❌ License activation failed: the licence server refused the key")]
    public void RefusedKeyStopsInitialiseAndRendersOnlyTheOverlayWithTheMachineId(string key, string message)
    {
        var (bot, host) = Chart();
        bot.LicenseKey = key;
        bot.VwapLineColor = Color.Red;
        host.Exceptions.Clear();

        host.Initialize();
        var ctx = host.Render();

        Assert.Equal(LicenseStatus.InvalidKey, Harness.Get<LicenseResult>(bot, "_license").Status);
        // The set-up after the check never ran: it colours the series and hooks the WPF dispatcher.
        Assert.Empty(host.Exceptions);
        Assert.NotEqual(Color.Red, Harness.Get<ValueDataSeries>(bot, "_vwapPlot").RenderColor);
        Assert.Equal(new[] { "fill", "text", "text", "text", "text" }, ctx.Records.Select(r => r.Kind));
        Assert.Equal(new[] { "Unauthorized", "Please enter a valid License Key in settings", message, "Machine ID: " + MachineFingerprint.Get() },
            ctx.Records.Skip(1).Select(r => r.Text));
    }

    [Theory]
    [InlineData(nameof(SollaRex_CN.MaxDelayedEntryDeviationTicks), -5, 0)]
    [InlineData(nameof(SollaRex_CN.MaxDelayedEntryDeviationTicks), 250, 100)]
    [InlineData(nameof(SollaRex_CN.TradeLineWidth), 0, 1)]
    [InlineData(nameof(SollaRex_CN.TradeLineWidth), 9, 5)]
    [InlineData(nameof(SollaRex_CN.MaxVisibleTradeCards), -3, 0)]
    [InlineData(nameof(SollaRex_CN.AiSearchMaxTrials), 2, 10)]
    [InlineData(nameof(SollaRex_CN.AiSearchMaxTrials), 9000, 5000)]
    [InlineData(nameof(SollaRex_CN.AiSearchMaxBars), 300000, 200000)]
    [InlineData(nameof(SollaRex_CN.AiSearchTrimPercent), 55, 40)]
    [InlineData(nameof(SollaRex_CN.AiSearchTrimPercent), -5, 0)]
    [InlineData(nameof(SollaRex_CN.DomDepthLevels), 1, 3)]
    [InlineData(nameof(SollaRex_CN.DomDepthLevels), 30, 20)]
    [InlineData(nameof(SollaRex_CN.KellyLookbackTrades), 1, 2)]
    [InlineData(nameof(SollaRex_CN.MaxMartingaleLots), 0, 1)]
    [InlineData(nameof(SollaRex_CN.StackedImbalanceLevels), 25, 20)]
    [InlineData(nameof(SollaRex_CN.FootprintRetryIntervalMs), 10, 50)]
    [InlineData(nameof(SollaRex_CN.FootprintRetryIntervalMs), 9000, 5000)]
    [InlineData(nameof(SollaRex_CN.PredictiveOrderExpiryBars), 0, 1)]
    public void IntSettersClampToTheirStatedRange(string name, int value, int expected)
    {
        var (bot, _) = Chart();
        var p = typeof(SollaRex_CN).GetProperty(name)!;
        p.SetValue(bot, value);
        Assert.Equal(expected, p.GetValue(bot));
    }

    [Theory]
    [InlineData(nameof(SollaRex_CN.RiskRewardRatio), 0, 1.0)]
    [InlineData(nameof(SollaRex_CN.DomLargeOrderThreshold), 0, 50)]
    [InlineData(nameof(SollaRex_CN.DomImbalanceRatio), -1, 2.0)]
    [InlineData(nameof(SollaRex_CN.KellyMaxRiskPct), -5, 0.1)]
    [InlineData(nameof(SollaRex_CN.PricePerTick), 0, 0.01)]
    [InlineData(nameof(SollaRex_CN.InitialCapital), -100, 0)]
    [InlineData(nameof(SollaRex_CN.VwapStdLevel1), 0, 0.01)]
    [InlineData(nameof(SollaRex_CN.ImbalanceRatioPct), 50, 100)]
    [InlineData(nameof(SollaRex_CN.AbsorptionEdgePct), -3, 25)]
    [InlineData(nameof(SollaRex_CN.AbsorptionEdgePct), 80, 50)]
    [InlineData(nameof(SollaRex_CN.AbsorptionCloseRejectPct), 150, 100)]
    [InlineData(nameof(SollaRex_CN.CommissionPerContractPerSideUsd), -2, 0)]
    public void DecimalSettersReplaceValuesOutsideTheirRule(string name, double value, double expected)
    {
        var (bot, _) = Chart();
        var p = typeof(SollaRex_CN).GetProperty(name)!;
        p.SetValue(bot, (decimal)value);
        Assert.Equal((decimal)expected, p.GetValue(bot));
    }

    [Theory]
    [InlineData(nameof(SollaRex_CN.Session1Start), "21:30")]
    [InlineData(nameof(SollaRex_CN.Session1End), "04:00")]
    [InlineData(nameof(SollaRex_CN.Session2Start), "09:30")]
    [InlineData(nameof(SollaRex_CN.Session2End), "16:00")]
    [InlineData(nameof(SollaRex_CN.Session3Start), "00:00")]
    [InlineData(nameof(SollaRex_CN.Session3End), "08:00")]
    [InlineData(nameof(SollaRex_CN.VwapSessionStart), "06:00")]
    [InlineData(nameof(SollaRex_CN.VwapSessionEnd), "05:00")]
    [InlineData(nameof(SollaRex_CN.LicenseKey), "")]
    [InlineData(nameof(SollaRex_CN.ParamVaultFolder), "")]
    public void StringSettersRestoreTheirDefaultOnNull(string name, string expected)
    {
        var (bot, _) = Chart();
        var p = typeof(SollaRex_CN).GetProperty(name)!;
        p.SetValue(bot, "12:15");
        p.SetValue(bot, null);
        Assert.Equal(expected, p.GetValue(bot));
    }

    [Theory]
    [InlineData(nameof(SollaRex_CN.AiParamSearchExportTopCsv))]
    [InlineData(nameof(SollaRex_CN.ApplyParameterDocumentCsvNow))]
    public void OneShotButtonsResetAtOnce(string name)
    {
        var (bot, host) = Chart();
        var p = typeof(SollaRex_CN).GetProperty(name)!;
        p.SetValue(bot, true);
        Assert.Equal(false, p.GetValue(bot));
        Assert.Empty(host.Exceptions);
    }
}
