/*
 * Plain data holders for a profile confirmation preview request: dimension rows, plus the
 * available and chosen VWAP and footprint modes and the filter toggles.
 */
using System.Collections.Generic;

namespace ATAS.Indicators;

public sealed class ProfileModeSelectionModel
{
    public List<string> AllVwapModes { get; set; } = new();
    public List<string> SelectedVwapModes { get; set; } = new();
    public List<string> AllFootprintModes { get; set; } = new();
    public List<string> SelectedFootprintModes { get; set; } = new();
    /// <summary>
    /// The volume filter and both delta-side filters start on; delta confirmation starts off.
    /// </summary>
    public bool EnableVolumeFilter { get; set; } = true;
    public bool UseDeltaConfirm { get; set; }
    public bool EnableDeltaLongFilter { get; set; } = true;
    public bool EnableDeltaShortFilter { get; set; } = true;
}

public sealed class ProfileConfirmPreviewRequest
{
    public List<ProfileDimensionRowModel> Rows { get; set; } = new();
    public ProfileModeSelectionModel Modes { get; set; } = new();
}
