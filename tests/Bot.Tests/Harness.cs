/*
 * Gives the tests a bot attached to a test chart host, plus reflective access to members the bot
 * keeps private. Candles are built a minute apart from a fixed UTC start, and Create pairs a new
 * bot with a host on ES-style settings. Call, Get and Set search the target's own type and then
 * each base type, so members a base class declares private are still found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ATAS.Indicators;
using ATAS.Strategies;

namespace Bot.Tests;

/// <summary>Builds a chart the way the host does and reaches the indicator's private members.</summary>
internal static class Harness
{
    /// <summary>
    /// DeclaredOnly is added at each lookup, so every type in the chain is searched for its own
    /// members only, including private ones that a derived type does not expose.
    /// </summary>
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static readonly DateTime T0 = new(2026, 3, 2, 14, 30, 0, DateTimeKind.Utc);

    public static IndicatorCandle Candle(int minute, decimal open, decimal high, decimal low, decimal close, decimal volume = 100m, decimal delta = 0m) =>
        new() { Time = T0.AddMinutes(minute), Open = open, High = high, Low = low, Close = close, Volume = volume, Delta = delta };

    /// <summary>A SollaRex_CN attached to a host chart of the given candles (ES, tick 0.25, M1).</summary>
    public static (SollaRex_CN Bot, ChartHost Host) Create(IEnumerable<IndicatorCandle> candles, string instrument = "ES")
    {
        var bot = new SollaRex_CN();
        var host = new ChartHost(bot, candles, instrument, 0.25m, "M1");
        return (bot, host);
    }

    /// <summary>Tests start behind the licence check: the test itself marks the licence active.</summary>
    public static void Licensed(SollarexBotBase bot) =>
        Set(bot, "_license", new LicenseResult { Status = LicenseStatus.Valid, Message = "test" });

    /// <summary>
    /// Picks the one overload whose parameter count matches args, and Single throws if none or
    /// several match. Passing a Type calls a static method with no instance, and any out or ref
    /// values are written back into args.
    /// </summary>
    public static object? Call(object target, string name, params object?[] args)
    {
        var type = target as Type ?? target.GetType();
        var method = FindMethods(type, name).Single(m => m.GetParameters().Length == args.Length);
        try
        {
            return method.Invoke(target is Type ? null : target, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Rethrows the bot's own exception with its original stack trace instead of the
            // reflection wrapper, so tests can assert its type; the bare throw after it is never
            // reached.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    public static T Get<T>(object target, string name) => (T)Member(target.GetType(), name).get(target)!;

    public static void Set(object target, string name, object? value) => Member(target.GetType(), name).set(target, value);

    private static IEnumerable<MethodInfo> FindMethods(Type? type, string name)
    {
        for (; type != null; type = type.BaseType)
            foreach (var m in type.GetMethods(All | BindingFlags.DeclaredOnly).Where(m => m.Name == name))
                yield return m;
    }

    /// <summary>
    /// At each level a field is tried before a property, and the walk stops at the first type
    /// declaring the name, so a derived member hides a base one of the same name.
    /// </summary>
    private static (Func<object, object?> get, Action<object, object?> set) Member(Type? type, string name)
    {
        for (; type != null; type = type.BaseType)
        {
            if (type.GetField(name, All | BindingFlags.DeclaredOnly) is { } f)
                return (f.GetValue, f.SetValue);
            if (type.GetProperty(name, All | BindingFlags.DeclaredOnly) is { } p)
                return (p.GetValue, (o, v) => p.SetValue(o, v));
        }
        throw new MissingMemberException(name);
    }
}
