/*
 * Three enums; each one's default value is its first member, such as Top1, Ok or Raw.
 */
namespace ATAS.Indicators;

public enum ParamSearchPickRole { Top1, AlternativeA, AlternativeB }
public enum SearchWorkloadLevel { Ok, Warn, ConfirmRequired, HardBlock }
public enum FunnelStageLevel
{
    Raw,
    AfterVolume,
    AfterDelta,
    AfterVwap,
    AfterFootprint,
    AfterStop,
    Trades,
}
