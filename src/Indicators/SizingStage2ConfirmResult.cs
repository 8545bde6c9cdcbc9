/*
 * Carries the dialog's outcome: whether it was confirmed, and the chosen dimensions.
 */
namespace ATAS.Indicators;

/// <summary>
/// 弹窗确认结果容器。
/// </summary>
public sealed class SizingStage2ConfirmResult
{
    public bool Confirmed { get; set; }
    public SizingStage2Dimensions Dimensions { get; set; } = new();
}
