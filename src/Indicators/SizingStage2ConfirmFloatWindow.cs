/*
 * Builds a borderless, always-on-top dialog where the user confirms or edits the candidate values
 * for a second-stage sizing sweep in Martingale or Kelly mode. The constructor lays out
 * mode-specific text fields, prefilled from SizingStage2Defaults and the preset context, and wires
 * their edits to UpdateGridSizeDisplay, which rebuilds a SizingStage2Dimensions through
 * TryBuildDims and shows its trial count. The OK handler runs the same TryBuildDims, rejects a
 * null or oversized grid, and only then fills Result. Cancelling leaves Result at its unconfirmed
 * defaults. Because it sets DialogResult, the window must be opened with ShowDialog.
 */
namespace ATAS.Indicators;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ATAS.Strategies;

public sealed class SizingStage2ConfirmFloatWindow : Window
{
    /// <summary>
    /// Decides which fields are shown, which parser each field feeds and how GridSize is counted.
    /// </summary>
    private readonly SizingMode _mode;
    /// <summary>
    /// The three fields change meaning with the mode: Martingale uses debt and lots, and Kelly uses
    /// max risk %, lookbacks and skip flags. The unused field is a hidden placeholder, so every
    /// field is non-null.
    /// </summary>
    private readonly TextBox _field1;
    private readonly TextBox _field2;
    private readonly TextBox _field3;
    private readonly TextBox _wNet;
    private readonly TextBox _wDd;
    private readonly TextBlock _gridSizeText;
    /// <summary>
    /// Lookbacks from the preset context; when the list is non-empty, TryBuildDims uses it instead
    /// of the text in _field2.
    /// </summary>
    private readonly IReadOnlyList<int> _kellyLookbacks;
    private static readonly Brush Bg = BrushFrom("#0D1117");
    private static readonly Brush TitleBg = BrushFrom("#161B22");
    private static readonly Brush LabelBrush = BrushFrom("#8B949E");
    private static readonly Brush ValueBrush = BrushFrom("#E6EDF3");
    private static readonly Brush AccentBrush = BrushFrom("#58A6FF");
    private static readonly Brush BorderBrushMuted = BrushFrom("#30363D");
    /// <summary>
    /// Written only by the OK handler after validation, so callers should check Confirmed before
    /// using Dimensions.
    /// </summary>
    public SizingStage2ConfirmResult Result { get; }

    public SizingStage2ConfirmFloatWindow(SizingMode mode, SizingStage2PresetContext? preset = null)
    {
        Result = new SizingStage2ConfirmResult();
        _mode = mode;
        // A null preset becomes an empty context, so Kelly mode then shows an empty read-only
        // lookback field.
        preset ??= new SizingStage2PresetContext();
        _kellyLookbacks = preset.KellyLookbacks;

        Title = mode == SizingMode.Martingale
            ? "马丁模式 — 二阶扫参"
            : "Kelly模式 — 二阶扫参";
        Width = 460;
        Height = mode == SizingMode.Martingale ? 320 : 360;
        // WPF accepts AllowsTransparency only with WindowStyle.None, so there is no system title
        // bar and the Border below provides dragging instead.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Bg;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new StackPanel { Margin = new Thickness(16) };

        var titleBar = new Border
        {
            Background = TitleBg,
            Height = 32,
            Margin = new Thickness(-16, -16, -16, 12)
        };
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is not Button) DragMove();
        };
        titleBar.Child = new TextBlock
        {
            Text = Title,
            Foreground = ValueBrush,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        root.Children.Add(titleBar);

        if (mode == SizingMode.Martingale)
        {
            root.Children.Add(MkLabel("Max Martingale Debt $ (default preset, editable)"));
            _field1 = MkBox(SizingStage2Defaults.JoinDecimals(SizingStage2Defaults.MartingaleDebtUsd));
            root.Children.Add(_field1);

            root.Children.Add(MkLabel("Max Martingale Lots (default preset, editable)"));
            _field2 = MkBox(SizingStage2Defaults.JoinInts(SizingStage2Defaults.MartingaleLots));
            root.Children.Add(_field2);

            // Martingale has no third dimension. A collapsed box keeps _field3 assigned, and
            // because it is not Visible it gets no TextChanged handler later.
            _field3 = new TextBox { Visibility = Visibility.Collapsed };

            root.Children.Add(MkLabel("Score weights Net / DD (default 60/40)"));
            var wRow = new Grid();
            wRow.ColumnDefinitions.Add(new ColumnDefinition());
            wRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            wRow.ColumnDefinitions.Add(new ColumnDefinition());
            // Starts at 60/40, the same as the SizingStage2Dimensions defaults, which also stay in
            // place if these boxes don't parse as integers.
            _wNet = MkBox("60");
            _wDd = MkBox("40");
            Grid.SetColumn(_wNet, 0);
            Grid.SetColumn(_wDd, 2);
            wRow.Children.Add(_wNet);
            wRow.Children.Add(_wDd);
            root.Children.Add(wRow);
        }
        else
        {
            // Kelly mode has no score weights, so hidden boxes keep these readonly fields
            // assigned.
            _wNet = new TextBox { Visibility = Visibility.Collapsed };
            _wDd = new TextBox { Visibility = Visibility.Collapsed };

            root.Children.Add(MkLabel("Kelly Max Risk % (default preset, editable)"));
            _field1 = MkBox(SizingStage2Defaults.JoinDecimals(SizingStage2Defaults.KellyMaxRiskPct));
            root.Children.Add(_field1);

            // With no preset lookbacks the box is empty. TryBuildDims then parses it to an empty
            // list, which GridSize counts as one candidate.
            var autoLookbacks = _kellyLookbacks.Count > 0
                ? SizingStage2Defaults.JoinInts(_kellyLookbacks)
                : "";
            root.Children.Add(MkLabel("Kelly Lookback Trades (auto-generated, read-only)"));
            _field2 = MkBox(autoLookbacks);
            // Read-only because any preset lookbacks are taken directly from _kellyLookbacks, not
            // from this text.
            _field2.IsReadOnly = true;
            _field2.Opacity = 0.85;
            root.Children.Add(_field2);
            if (!string.IsNullOrWhiteSpace(preset.KellyLookbackNote))
            {
                root.Children.Add(new TextBlock
                {
                    Text = preset.KellyLookbackNote,
                    Foreground = LabelBrush,
                    FontSize = 9,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }

            root.Children.Add(MkLabel("Kelly Can Skip Trade（true,false）"));
            _field3 = MkBox(SizingStage2Defaults.JoinBools(SizingStage2Defaults.KellyCanSkipTrade));
            root.Children.Add(_field3);
        }

        _gridSizeText = new TextBlock
        {
            Foreground = LabelBrush,
            FontSize = 10,
            Margin = new Thickness(0, 8, 0, 8)
        };
        root.Children.Add(_gridSizeText);

        // Only editable, visible fields trigger a recount, so the read-only Kelly lookback box and
        // the collapsed Martingale placeholder are skipped.
        _field1.TextChanged += (_, _) => UpdateGridSizeDisplay();
        if (!_field2.IsReadOnly)
            _field2.TextChanged += (_, _) => UpdateGridSizeDisplay();
        if (_field3.Visibility == Visibility.Visible)
            _field3.TextChanged += (_, _) => UpdateGridSizeDisplay();
        // Shows the estimate before any edit, e.g. 25 for the Martingale defaults (5 debt values ×
        // 5 lot values).
        UpdateGridSizeDisplay();

        var btnRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        btnRow.ColumnDefinitions.Add(new ColumnDefinition());
        btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        btnRow.ColumnDefinitions.Add(new ColumnDefinition());
        var btnOk = new Button
        {
            Content = "开始扫参",
            Height = 28,
            Background = TitleBg,
            Foreground = AccentBrush,
            BorderBrush = BorderBrushMuted,
            Cursor = Cursors.Hand
        };
        btnOk.Click += (_, _) =>
        {
            var dims = TryBuildDims();
            // TryBuildDims returns null only when GridSize is 0 or less. For Martingale and Kelly,
            // GridSize counts each empty list as one candidate.
            if (dims == null || dims.GridSize == 0)
            {
                MessageBox.Show("Check input format.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // 500 is the cap also shown in the estimate text. For example, 7 risk values, 40
            // lookbacks and 2 skip flags give 560, so the grid is rejected and the dialog stays
            // open.
            if (dims.GridSize > 500)
            {
                MessageBox.Show("Grid exceeds 500; narrow candidates.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Result is written only here, after both checks pass, so a cancelled or otherwise
            // closed dialog leaves Confirmed false.
            Result.Confirmed = true;
            Result.Dimensions = dims;
            // WPF throws if DialogResult is set on a window not shown with ShowDialog.
            DialogResult = true;
            Close();
        };
        Grid.SetColumn(btnOk, 0);
        btnRow.Children.Add(btnOk);
        var btnCancel = new Button
        {
            Content = "取消",
            Height = 28,
            Background = TitleBg,
            Foreground = ValueBrush,
            BorderBrush = BorderBrushMuted,
            Cursor = Cursors.Hand
        };
        btnCancel.Click += (_, _) => { DialogResult = false; Close(); };
        Grid.SetColumn(btnCancel, 2);
        btnRow.Children.Add(btnCancel);
        root.Children.Add(btnRow);

        Content = root;
    }

    /// <summary>
    /// Reads the current text of the mode's fields into a new SizingStage2Dimensions. The live
    /// estimate and the OK button both call it, so the count shown matches what would be confirmed.
    /// </summary>
    private SizingStage2Dimensions? TryBuildDims()
    {
        var dims = new SizingStage2Dimensions { Mode = _mode };
        if (_mode == SizingMode.Martingale)
        {
            dims.MaxMartingaleDebtUsd = ParseDecimals(_field1.Text);
            dims.MaxMartingaleLots = ParseInts(_field2.Text);
            // A non-integer weight leaves the model default in place and does not fail.
            if (int.TryParse(_wNet.Text, out var wn)) dims.WeightNet = wn;
            if (int.TryParse(_wDd.Text, out var wd)) dims.WeightDrawdown = wd;
        }
        else
        {
            dims.KellyMaxRiskPct = ParseDecimals(_field1.Text);
            // ToList copies the preset lookbacks into a new list owned by the dimensions.
            dims.KellyLookbackTrades = _kellyLookbacks.Count > 0
                ? _kellyLookbacks.ToList()
                : ParseInts(_field2.Text);
            dims.KellyCanSkipTrade = ParseBools(_field3.Text);
        }

        // For the two handled modes GridSize is at least 1, so an object is returned even when
        // every list is empty.
        return dims.GridSize <= 0 ? null : dims;
    }

    /// <summary>
    /// Splits on commas, trims and drops empty pieces, then silently skips tokens that don't parse,
    /// so 10, x,,20 gives [10, 20]. The invariant culture fixes the dot as the decimal point.
    /// Duplicates are kept and each one adds to the grid size.
    /// </summary>
    private static List<decimal> ParseDecimals(string? text)
    {
        return (text ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? (decimal?)d : null)
            .Where(d => d.HasValue)
            .Select(d => d!.Value)
            .ToList();
    }

    /// <summary>
    /// Uses the same split-and-skip rule as ParseDecimals, but only whole numbers parse, so 8.5 is
    /// dropped.
    /// </summary>
    private static List<int> ParseInts(string? text)
    {
        return (text ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? (int?)i : null)
            .Where(i => i.HasValue)
            .Select(i => i!.Value)
            .ToList();
    }

    /// <summary>
    /// bool.TryParse ignores case, so True and false are accepted, while tokens such as 1 or yes
    /// are dropped.
    /// </summary>
    private static List<bool> ParseBools(string? text)
    {
        return (text ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => bool.TryParse(s, out var b) ? (bool?)b : null)
            .Where(b => b.HasValue)
            .Select(b => b!.Value)
            .ToList();
    }

    private static TextBlock MkLabel(string t) => new()
    {
        Text = t,
        Foreground = LabelBrush,
        FontSize = 10,
        Margin = new Thickness(0, 4, 0, 2)
    };

    private static TextBox MkBox(string text) => new()
    {
        Text = text,
        Height = 26,
        Foreground = ValueBrush,
        Background = TitleBg,
        BorderBrush = BorderBrushMuted,
        FontSize = 11,
        Padding = new Thickness(6, 2, 6, 2),
        Margin = new Thickness(0, 0, 0, 4)
    };

    /// <summary>
    /// ColorConverter throws on a string it cannot read. Only the hex literals in the fields above
    /// are passed here.
    /// </summary>
    private static Brush BrushFrom(string hex) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Runs on each edit of a wired field and shows 0 when TryBuildDims returns null.
    /// </summary>
    private void UpdateGridSizeDisplay()
    {
        var size = TryBuildDims()?.GridSize ?? 0;
        _gridSizeText.Text = $"预估 trial 数：{size}（上限 500）";
    }
}
