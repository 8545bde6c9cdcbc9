/*
 * A card showing one sizing mode's equity curve, a line of stats, a best-result line and optional
 * Stage 2, Apply and Save buttons. The constructor builds the layout and stores the callbacks.
 * `BindPreview` is then called with each new preview and stage-2 result to refresh the curve, the
 * text and which buttons are enabled. Until the first `BindPreview` call the buttons keep WPF's
 * default enabled state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ATAS.Strategies;

namespace ATAS.Indicators;

/// <summary>Fixed / Kelly / Martingale 并排资金曲线卡片。</summary>
public sealed class SizingCurveCard : Border
{
    private readonly EquityCurvePanel _curve;
    private readonly TextBlock _bestText;
    /// <summary>
    /// These three are null when `showStage2Actions` is false, so `BindPreview` null-checks each of
    /// them before use.
    /// </summary>
    private readonly Button? _stage2Btn;
    private readonly Button? _applyBtn;
    private readonly Button? _saveBtn;
    private readonly Action? _onStage2;
    private readonly Action? _onApply;
    private readonly Action? _onSave;

    public SizingCurveCard(string title, string lineColor, bool showStage2Actions,
        Action? onStage2 = null, Action? onApply = null, Action? onSave = null)
    {
        _onStage2 = onStage2;
        _onApply = onApply;
        _onSave = onSave;

        Background = Bg;
        BorderBrush = BorderBrushMuted;
        BorderThickness = new Thickness(1);
        Margin = new Thickness(2);
        Padding = new Thickness(6);

        var panel = new Grid();
        // Row 0 takes all remaining height for the curve. The best-result text and the button row
        // size to their content.
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _curve = new EquityCurvePanel { MinHeight = 100 };
        _curve.SetTitle(title);
        _curve.SetLineColor(lineColor);
        Grid.SetRow(_curve, 0);
        panel.Children.Add(_curve);

        _bestText = new TextBlock
        {
            Foreground = LabelBrush,
            FontSize = 9,
            FontFamily = new FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 4)
        };
        Grid.SetRow(_bestText, 1);
        panel.Children.Add(_bestText);

        if (showStage2Actions)
        {
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The click handlers read the stored callback fields at click time, and a null
            // callback makes the button do nothing.
            _stage2Btn = MkBtn("Stage 2 search", AccentBrush, () => _onStage2?.Invoke());
            _applyBtn = MkBtn("Apply", ValueBrush, () => _onApply?.Invoke());
            _saveBtn = MkBtn("Save", ValueBrush, () => _onSave?.Invoke());
            actions.Children.Add(_stage2Btn);
            actions.Children.Add(_applyBtn);
            actions.Children.Add(_saveBtn);
            Grid.SetRow(actions, 2);
            panel.Children.Add(actions);
        }
        else
        {
            _stage2Btn = null;
            _applyBtn = null;
            _saveBtn = null;
        }

        Child = panel;
    }

    public void BindPreview(SizingModePreview? preview, SizingStage2ResultBundle? stage2,
        bool canRunStage2, bool marginConfigured = true)
    {
        // A null preview clears the curve and text and disables only Stage 2. Apply and Save keep
        // whatever state the previous bind left them in.
        if (preview == null)
        {
            _curve.SetCurve(Array.Empty<EquityCurvePoint>(), 0m);
            _curve.SetStatsLine("");
            _bestText.Text = "";
            if (_stage2Btn != null)
                _stage2Btn.IsEnabled = false;
            return;
        }

        _curve.SetCurve(preview.Equity, preview.InitialCapital);
        var line = $"Net ${preview.NetUsd:F0} · DD ${preview.MaxDrawdownUsd:F0} · WR {preview.WinRatePct:F0}% · {preview.TotalTrades} trades";
        // Peak lots, margin and blocked entries are appended only for Kelly and Martingale. Fixed
        // sizing shows just the base stats.
        if (preview.Mode is SizingMode.Kelly or SizingMode.Martingale)
        {
            line += $" · Peak {preview.PeakLots} lots · Margin ${preview.PeakMarginUsd:F0} · Blocked {preview.MarginBlockedEntries}";
        }
        _curve.SetStatsLine(line);

        // Apply and Save are enabled only when the stage-2 bundle has a `Best` result, and then
        // its `Summary` replaces the preview label.
        if (stage2?.Best != null)
        {
            _bestText.Text = stage2.Summary;
            if (_applyBtn != null)
                _applyBtn.IsEnabled = true;
            if (_saveBtn != null)
                _saveBtn.IsEnabled = true;
        }
        else
        {
            _bestText.Text = preview.IsOptimized ? "Optimized" : "Default preview";
            if (_applyBtn != null)
                _applyBtn.IsEnabled = false;
            if (_saveBtn != null)
                _saveBtn.IsEnabled = false;
        }

        if (_stage2Btn != null)
        {
            _stage2Btn.IsEnabled = canRunStage2;
            // Enablement comes from `canRunStage2` alone. `marginConfigured` only controls whether
            // the hint tooltip appears.
            _stage2Btn.ToolTip = !marginConfigured
                ? "Set Margin per contract ($) first"
                : null;
        }
    }

    /// <summary>
    /// Builds a compact themed button whose `Click` handler calls `click` and ignores the event
    /// arguments.
    /// </summary>
    private static Button MkBtn(string text, Brush fg, Action click)
    {
        var b = new Button
        {
            Content = text,
            Height = 22,
            Margin = new Thickness(0, 0, 4, 0),
            Padding = new Thickness(6, 0, 6, 0),
            FontSize = 9,
            Background = Bg,
            Foreground = fg,
            BorderBrush = BorderBrushMuted,
            Cursor = Cursors.Hand
        };
        b.Click += (_, _) => click();
        return b;
    }

    private static readonly Brush Bg = BrushFrom("#161B22");
    private static readonly Brush LabelBrush = BrushFrom("#8B949E");
    private static readonly Brush ValueBrush = BrushFrom("#E6EDF3");
    private static readonly Brush AccentBrush = BrushFrom("#58A6FF");
    private static readonly Brush BorderBrushMuted = BrushFrom("#30363D");

    /// <summary>
    /// Parses a hex color into a new solid brush. Unlike the radar panel's helper, this one returns
    /// it unfrozen.
    /// </summary>
    private static Brush BrushFrom(string hex) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
}
