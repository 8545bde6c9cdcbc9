using System;
using ATAS.Indicators;
using Xunit;

namespace Bot.Tests;

public class SessionPresetTests
{
    [Fact]
    public void EsPresetsConvertEasternSessionsToTheChosenOffset()
    {
        // US RTH 09:30-16:00 Eastern is 13:30/14:30 UTC depending on DST; shown at UTC+8 it starts at 21:30 or 22:30.
        var (s1Start, _, _, _, s3Start, s3End) = TradingSessionPresets.ApplyEsPresets(8);
        Assert.Matches(@"^\d\d:\d\d$", s1Start);
        Assert.Contains(s3Start, new[] { "21:30", "22:30" });
        Assert.Contains(s3End, new[] { "04:00", "05:00" });
    }
}
