/*
 * Holds a profile confirmation dialog's outcome in public mutable fields; the list and models
 * start as empty instances rather than null.
 */
using System.Collections.Generic;
using ATAS.Strategies.Chart;
using System.Windows;
using System.Windows.Controls;

namespace ATAS.Indicators
{
    public sealed class ProfileConfirmDialogResult
    {
        public bool Confirmed;
        public bool StartSearch;
        public bool ReprofileRequested;
        public bool WorkloadAcknowledged;
        public List<ProfileDimensionRowModel> Rows = new();
        public ProfileScoreWeightsModel Weights = new();
        public ProfileModeSelectionModel Modes = new();
        /// <summary>
        /// Stays 10000 unless the caller assigns another amount.
        /// </summary>
        public decimal InitialCapital = 10000m;
    }
}
