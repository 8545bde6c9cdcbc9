/*
 * Sort orders by score or period, each ascending or descending; default is ScoreDesc.
 */
namespace ATAS.Indicators;

public enum ParamVaultSortMode { ScoreDesc, ScoreAsc, PeriodDesc, PeriodAsc }
