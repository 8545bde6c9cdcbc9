// Does the trading platform's part for SollaRex_CN and no more: loads bars from a CSV file, creates
// the indicator, applies the settings given as Name=Value arguments, runs OnInitialize, the
// calculation over the bars and OnRender through the host stand-in (stubs/), and prints what the
// indicator handed to the host.
//
//   dotnet run --project example -- [bars.csv] [Name=Value ...]
//
// CSV columns: time (ISO 8601, UTC),open,high,low,close,volume,delta,levels where levels is
// "price:bid:ask" entries joined by '|' (may be empty).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ATAS.Indicators;
using ATAS.Strategies;
using OFT.Attributes;

var csv = args.FirstOrDefault(a => !a.Contains('=')) ?? Path.Combine(AppContext.BaseDirectory, "bars.csv");
var candles = File.ReadLines(csv).Skip(1).Where(l => l.Trim().Length > 0).Select(ParseCandle).ToList();

var indicator = new SollaRex_CN();
var host = new ChartHost(indicator, candles, "ES", 0.25m, "M1");
Console.WriteLine($"bars: {candles.Count} from {Path.GetFileName(csv)}");

foreach (var setting in args.Where(a => a.Contains('=')))
{
    var name = setting[..setting.IndexOf('=')];
    var text = setting[(setting.IndexOf('=') + 1)..];
    var property = typeof(SollaRex_CN).GetProperty(name);
    if (property?.GetCustomAttribute<ParameterAttribute>() == null || !property.CanWrite)
    {
        Console.WriteLine($"setting {name}: no such parameter");
        continue;
    }
    property.SetValue(indicator, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text));
    Console.WriteLine($"setting {name} = {text}");
}

host.Initialize();
host.Calculate();
var drawn = host.Render();

Console.WriteLine($"data series: {indicator.DataSeries.Count}");
foreach (var series in indicator.DataSeries)
{
    var last = Enumerable.Range(0, candles.Count).Reverse().Select(b => series[b]).FirstOrDefault(v => v != 0m);
    Console.WriteLine($"  {series.Name}: last value {last.ToString(CultureInfo.InvariantCulture)}");
}
Console.WriteLine("drawn text:");
foreach (var record in drawn.Records.Where(r => r.Kind == "text"))
    Console.WriteLine("  " + record.Text);
Console.WriteLine($"alerts: {host.Alerts.Count}");
host.Alerts.ForEach(a => Console.WriteLine("  " + a));
Console.WriteLine($"log: {host.Log.Count}");
host.Log.ForEach(l => Console.WriteLine("  " + l));
Console.WriteLine($"exceptions caught by the host: {host.Exceptions.Count}");
foreach (var group in host.Exceptions.GroupBy(e => $"{e.GetType().Name}: {e.Message}"))
    Console.WriteLine($"  {group.Count()} x {group.Key}");

static IndicatorCandle ParseCandle(string line)
{
    var f = line.Split(',');
    decimal D(string s) => decimal.Parse(s, CultureInfo.InvariantCulture);
    return new IndicatorCandle
    {
        Time = DateTime.Parse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
        Open = D(f[1]), High = D(f[2]), Low = D(f[3]), Close = D(f[4]), Volume = D(f[5]), Delta = D(f[6]),
        Levels = f.Length > 7 && f[7].Length > 0
            ? f[7].Split('|').Select(l => l.Split(':')).Select(p => new PriceVolumeInfo { Price = D(p[0]), Bid = D(p[1]), Ask = D(p[2]) }).ToList()
            : new List<PriceVolumeInfo>(),
    };
}
