/*
 * Numbering starts at 1, so a default value of 0 matches no stage.
 */
namespace ATAS.Indicators;

public enum ParamSearchStage { Phase1 = 1, Phase2Martingale = 2, Phase2Kelly = 3 }
