/*
 * Checks that an empty or refused licence key halts initialisation. The licence status becomes
 * InvalidKey, the plot colour set beforehand is never applied, and rendering draws only a fill and
 * four lines of text ending in the machine id.
 */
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
        // Cleared so that only faults raised by Initialize are counted.
        host.Exceptions.Clear();

        host.Initialize();
        var ctx = host.Render();

        Assert.Equal(LicenseStatus.InvalidKey, Harness.Get<LicenseResult>(bot, "_license").Status);
        // The set-up after the check never ran: it colours the series and hooks the WPF dispatcher.
        Assert.Empty(host.Exceptions);
        Assert.NotEqual(Color.Red, Harness.Get<ValueDataSeries>(bot, "_vwapPlot").RenderColor);
        Assert.Equal(new[] { "fill", "text", "text", "text", "text" }, ctx.Records.Select(r => r.Kind));
        // Skip(1) passes over the fill record.
        Assert.Equal(new[] { "Unauthorized", "Please enter a valid License Key in settings", message, "Machine ID: " + MachineFingerprint.Get() },
            ctx.Records.Skip(1).Select(r => r.Text));
    }
}
