/*
 * Shows a borderless, always-on-top WPF window that compares the bid and ask sides of an order
 * book. The left side is a mirrored depth chart and the right side is a panel of text statistics.
 * The constructor builds the whole visual tree once and keeps references to the value text blocks
 * that change. UpdateData is the only entry point for new data: it rewrites those text blocks and
 * then redraws the canvas from scratch. Closing through the custom button runs the caller's cancel
 * callback before the window closes.
 */
namespace ATAS.Indicators;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Linq;
using ATAS.Strategies;

/// <summary>
/// Float window for DOM Strength Compare.
/// Left: DOM depth chart (Bid/Ask volume curves).
/// Right: real-time stats panel (Imbalance, Large Orders, Top-3 Concentration).
/// </summary>
public sealed class DomStrengthFloatWindow : Window
{
    // Colors
    private static readonly Brush Bg             = BrushFrom("#0D1117");
    /// <summary>
    /// Every brush comes from BrushFrom, so each one is frozen and can be shared as a static across
    /// all instances of the window.
    /// </summary>
    private static readonly Brush TitleBg        = BrushFrom("#161B22");
    private static readonly Brush LabelBrush     = BrushFrom("#8B949E");
    private static readonly Brush ValueBrush     = BrushFrom("#E6EDF3");
    private static readonly Brush AccentBrush    = BrushFrom("#58A6FF");
    private static readonly Brush BidBrush       = BrushFrom("#3FB950");
    private static readonly Brush AskBrush       = BrushFrom("#FF5252");
    private static readonly Brush SeparatorBrush = BrushFrom("#21262D");
    private static readonly Brush GridLineBrush  = BrushFrom("#1C232C");
    private static readonly FontFamily UiFont    = new FontFamily("Segoe UI, Microsoft YaHei UI");
    private static readonly FontFamily MonoFont  = new FontFamily("Consolas");

    /// <summary>
    /// These UI references are assigned only in the parameterless constructor, which the other
    /// constructor chains to before it sets the title.
    /// </summary>
    private readonly TextBlock _titleText;
    private readonly Canvas    _domCanvas;
    private readonly StackPanel _statsHost;

    // Stat row labels.
    private readonly TextBlock _bidTotalLabel;
    /// <summary>
    /// Each of these is the right-hand value text block that MakeStatRow returns, so changing its
    /// Text changes only the number shown beside the fixed caption.
    /// </summary>
    private readonly TextBlock _askTotalLabel;
    private readonly TextBlock _ratioLabel;
    private readonly TextBlock _largeBidLabel;
    private readonly TextBlock _largeAskLabel;
    private readonly TextBlock _bidTop3Label;
    private readonly TextBlock _askTop3Label;
    private readonly TextBlock _statusLabel;

    /// <summary>
    /// Holds the data from the last UpdateData call, with a null argument already replaced by a
    /// default instance.
    /// </summary>
    private DomStrengthData? _lastData;
    /// <summary>
    /// Stays null when the parameterless constructor is used alone; the close handler calls it
    /// through ?.Invoke, so that case only closes the window.
    /// </summary>
    private readonly Action? _onCancel;

    public DomStrengthFloatWindow(string title, Action? onCancel) : this()
    {
        _titleText.Text = title;
        // A null callback is swapped for a no-op here, so the close handler never has to tell "no
        // callback" apart from "empty callback".
        _onCancel = onCancel ?? (() => { });
    }

    public DomStrengthFloatWindow()
    {
        Title = "DOM 力量对比";
        Width  = 480;
        Height = 420;
        // WPF accepts AllowsTransparency only with WindowStyle.None, so the window has no system
        // chrome, and the custom title bar below provides both dragging and closing.
        WindowStyle  = WindowStyle.None;
        AllowsTransparency = true;
        Background   = Bg;
        Topmost      = true;
        ResizeMode   = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new Grid();
        // The first row holds the 32 px title bar and the second takes all remaining height for
        // the chart and stats.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Title bar
        var titleBar = new Border { Background = TitleBg, Height = 32 };
        // DragMove is valid only while the left button is down, hence the check; clicks whose
        // original source is a Button are skipped so the close button keeps its own click.
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is Button) return;
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        };

        var titlePanel = new DockPanel { Margin = new Thickness(10, 0, 10, 0) };
        _titleText = new TextBlock
        {
            Text = "DOM 力量对比",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = AccentBrush,
            FontSize   = 12,
            FontWeight = FontWeights.SemiBold,
            FontFamily = UiFont
        };
        DockPanel.SetDock(_titleText, Dock.Left);
        titlePanel.Children.Add(_titleText);

        var closeBtn = new Button
        {
            Width  = 26, Height = 20,
            Content = "×",
            Background  = Bg,
            Foreground  = ValueBrush,
            BorderBrush = SeparatorBrush,
            FontFamily  = MonoFont,
            FontSize    = 12,
            Margin = new Thickness(0, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The callback runs before Close, so the owner is told about the cancellation while the
        // window still exists.
        closeBtn.Click += (_, _) => { _onCancel?.Invoke(); Close(); };
        DockPanel.SetDock(closeBtn, Dock.Right);
        titlePanel.Children.Add(closeBtn);

        titleBar.Child = titlePanel;
        Grid.SetRow(titleBar, 0);
        root.Children.Add(titleBar);

        // Content row: split canvas (left) + stats panel (right).
        var contentGrid = new Grid { Margin = new Thickness(0) };
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The stats panel has a fixed 180 px width and the chart canvas takes whatever width is
        // left.
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });

        // ClipToBounds stops polylines from level volumes near the maximum from drawing outside
        // the canvas.
        _domCanvas = new Canvas
        {
            Background  = Bg,
            ClipToBounds = true,
            Margin = new Thickness(8, 8, 4, 8)
        };
        Grid.SetColumn(_domCanvas, 0);
        contentGrid.Children.Add(_domCanvas);

        var statsBorder = new Border
        {
            Background = TitleBg,
            Margin     = new Thickness(4, 8, 8, 8),
            CornerRadius = new CornerRadius(4),
            Padding    = new Thickness(10, 8, 10, 8)
        };

        _statsHost = new StackPanel();
        _statsHost.Children.Add(MakeSectionHeader("盘口统计"));

        // Rows appear in the order of these calls, because MakeStatRow appends to the panel it is
        // given; inserting a row means placing the call at the wanted position.
        _bidTotalLabel    = MakeStatRow(_statsHost, "买盘总量", "—", BidBrush);
        _askTotalLabel    = MakeStatRow(_statsHost, "卖盘总量", "—", AskBrush);
        _statsHost.Children.Add(new Border { Height = 1, Background = SeparatorBrush, Margin = new Thickness(0, 6, 0, 6) });

        _ratioLabel       = MakeStatRow(_statsHost, "买卖比", "—", AccentBrush);
        _statsHost.Children.Add(new Border { Height = 1, Background = SeparatorBrush, Margin = new Thickness(0, 6, 0, 6) });

        _statsHost.Children.Add(MakeSectionHeader("大单分析"));
        _largeBidLabel    = MakeStatRow(_statsHost, "买盘大单", "—", BidBrush);
        _largeAskLabel    = MakeStatRow(_statsHost, "卖盘大单", "—", AskBrush);
        _statsHost.Children.Add(new Border { Height = 1, Background = SeparatorBrush, Margin = new Thickness(0, 6, 0, 6) });

        _statsHost.Children.Add(MakeSectionHeader("前3档集中度"));
        _bidTop3Label     = MakeStatRow(_statsHost, "买盘", "—", BidBrush);
        _askTop3Label     = MakeStatRow(_statsHost, "卖盘", "—", AskBrush);

        _statsHost.Children.Add(new Border { Height = 1, Background = SeparatorBrush, Margin = new Thickness(0, 8, 0, 8) });

        // The status line doubles as an error display: UpdateData sets it to the ask colour when
        // data is unavailable and back to the label colour otherwise.
        _statusLabel = new TextBlock
        {
            Text = "等待数据…",
            Foreground = LabelBrush,
            FontSize   = 10,
            FontFamily = UiFont,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        _statsHost.Children.Add(_statusLabel);

        statsBorder.Child = _statsHost;
        Grid.SetColumn(statsBorder, 1);
        contentGrid.Children.Add(statsBorder);

        Grid.SetRow(contentGrid, 1);
        root.Children.Add(contentGrid);

        Content = root;

        // Layout has not run yet, so ActualWidth and ActualHeight are zero and the hint is placed
        // using the 280 by 360 fallback size.
        DrawEmptyCanvas();
    }

    /// <summary>Update with new DOM data. Redraws the depth chart + stats.</summary>
    public void UpdateData(DomStrengthData data)
    {
        // WPF elements have thread affinity, so this method has to run on the window's dispatcher
        // thread.
        _lastData = data ?? new DomStrengthData();

        // When data is unavailable, every value goes back to a dash, so no stale numbers from an
        // earlier update stay on screen.
        if (!_lastData.IsDataAvailable)
        {
            _bidTotalLabel.Text   = "—";
            _askTotalLabel.Text   = "—";
            _ratioLabel.Text      = "—";
            _largeBidLabel.Text   = "—";
            _largeAskLabel.Text   = "—";
            _bidTop3Label.Text    = "—";
            _askTop3Label.Text    = "—";
            _statusLabel.Text     = "DOM 数据不可用";
            _statusLabel.Foreground = AskBrush;
            DrawEmptyCanvas();
            return;
        }

        _bidTotalLabel.Text   = FormatVolume(_lastData.TotalBidVolume);
        _askTotalLabel.Text   = FormatVolume(_lastData.TotalAskVolume);
        _ratioLabel.Text      = _lastData.BuySellRatioText;
        _largeBidLabel.Text   = $"{_lastData.LargeBidCount} 笔 / {FormatVolume(_lastData.LargeBidVolume)}";
        _largeAskLabel.Text   = $"{_lastData.LargeAskCount} 笔 / {FormatVolume(_lastData.LargeAskVolume)}";
        // Concentrations are treated as fractions; a value of 0.4235 prints as "42.4%".
        _bidTop3Label.Text    = $"{_lastData.BidTop3Concentration * 100:F1}%";
        _askTop3Label.Text    = $"{_lastData.AskTop3Concentration * 100:F1}%";
        _statusLabel.Text     = $"阈值: {_lastData.LargeOrderThreshold:F0}";
        _statusLabel.Foreground = LabelBrush;

        // The chart is rebuilt from the canvas's current ActualWidth and ActualHeight; with
        // ResizeMode.NoResize these stay constant after the first layout.
        DrawDepthChart(_lastData);
    }

    // ─── Drawing ───

    private void DrawEmptyCanvas()
    {
        // Clearing first means this can be called after a partial chart draw, including the centre
        // line that DrawDepthChart has already added.
        _domCanvas.Children.Clear();
        var w = _domCanvas.ActualWidth  > 0 ? _domCanvas.ActualWidth  : 280;
        var h = _domCanvas.ActualHeight > 0 ? _domCanvas.ActualHeight : 360;

        var hint = new TextBlock
        {
            Text = "等待 DOM 数据…",
            Foreground = LabelBrush,
            FontSize   = 11,
            FontFamily = UiFont
        };
        // The offsets roughly centre a short hint; with the 280 by 360 fallback it starts at (90,
        // 170).
        Canvas.SetLeft(hint, w / 2 - 50);
        Canvas.SetTop(hint, h / 2 - 10);
        _domCanvas.Children.Add(hint);
    }

    private void DrawDepthChart(DomStrengthData data)
    {
        _domCanvas.Children.Clear();

        // The chart area leaves 8 px on each side, 12 px at the top for the BID/ASK captions and
        // 24 px at the bottom for the max and scale labels. With the 280 by 360 fallback, chartW
        // is 264, chartH is 324 and centerX is 140.
        var canvasW = _domCanvas.ActualWidth  > 0 ? _domCanvas.ActualWidth  : 280;
        var canvasH = _domCanvas.ActualHeight > 0 ? _domCanvas.ActualHeight : 360;
        var chartW  = canvasW - 8 - 8; // padding
        var chartH  = canvasH - 12 - 24; // padding top + bottom

        // Center line
        var centerX = 8 + chartW / 2;
        _domCanvas.Children.Add(new Line
        {
            X1 = centerX, X2 = centerX,
            Y1 = 12,      Y2 = 12 + chartH,
            Stroke = GridLineBrush, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 }
        });

        // Both sides share one row count, so bid level i and ask level i land on the same y. A
        // side with fewer levels simply stops higher up.
        int maxLevels = Math.Max(data.BidVolumes?.Count ?? 0, data.AskVolumes?.Count ?? 0);
        // This check and the maxVol check below keep rowH and pxPerVolume from dividing by zero.
        // DrawEmptyCanvas also clears the centre line that was already drawn.
        if (maxLevels == 0)
        {
            DrawEmptyCanvas();
            return;
        }

        // Find max volume for scaling.
        decimal maxVol = 0;
        if (data.BidVolumes?.Count > 0) maxVol = Math.Max(maxVol, data.BidVolumes.Max());
        if (data.AskVolumes?.Count > 0) maxVol = Math.Max(maxVol, data.AskVolumes.Max());

        if (maxVol <= 0)
        {
            DrawEmptyCanvas();
            return;
        }

        // For example, 10 levels in 324 px give rowH 32.4, so level 0 is centred at y 28.2 and
        // level 9 at y 319.8.
        var rowH = chartH / maxLevels;
        var pxPerVolume = chartW / 2 / (double)maxVol;

        // Bid side (left of center).
        if (data.BidVolumes is { Count: > 0 })
        {
            var bidLine = new Polyline { Stroke = BidBrush, StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round };
            var bidPoints = new PointCollection();
            // The fill polygon starts on the centre line at the chart top, runs through each level
            // point and closes on the centre line at the last level's y. The filled area therefore
            // lies between the curve and the centre.
            bidPoints.Add(new Point(centerX, 12));

            for (int i = 0; i < data.BidVolumes.Count; i++)
            {
                var y   = 12 + i * rowH + rowH / 2;
                var barW = (double)data.BidVolumes[i] * pxPerVolume;
                // Bid level i plots left of the center line at a distance proportional to its
                // volume. With chartW 264 and maxVol 500, pxPerVolume is 0.264, so a volume of 250 sits
                // 66 px left of center.
                var px   = centerX - barW;
                bidLine.Points.Add(new Point(px, y));
                bidPoints.Add(new Point(px, y));
            }
            bidPoints.Add(new Point(centerX, 12 + (data.BidVolumes.Count - 1) * rowH + rowH / 2));

            var bidShape = new Polygon { Points = bidPoints };
            // Alpha 40 out of 255 gives a faint tint of the same RGB as BidBrush, so the outline
            // drawn next stays readable on top of it.
            bidShape.Fill = new SolidColorBrush(Color.FromArgb(40, 0x3F, 0xB9, 0x50));
            bidShape.Stroke = Brushes.Transparent;
            // The polygon is added before the polyline so the line is drawn over the fill.
            _domCanvas.Children.Add(bidShape);
            _domCanvas.Children.Add(bidLine);
        }

        // Ask side (right of center).
        if (data.AskVolumes is { Count: > 0 })
        {
            var askLine = new Polyline { Stroke = AskBrush, StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round };
            var askPoints = new PointCollection();
            askPoints.Add(new Point(centerX, 12));

            for (int i = 0; i < data.AskVolumes.Count; i++)
            {
                var y    = 12 + i * rowH + rowH / 2;
                var barW = (double)data.AskVolumes[i] * pxPerVolume;
                // Ask volumes grow right of center, the mirror of the bid side. They use the same
                // pxPerVolume, so the two sides are directly comparable.
                var px   = centerX + barW;
                askLine.Points.Add(new Point(px, y));
                askPoints.Add(new Point(px, y));
            }
            // This closes the ask polygon back on the centre line at the last ask level, the same
            // way the bid side does.
            askPoints.Add(new Point(centerX, 12 + (data.AskVolumes.Count - 1) * rowH + rowH / 2));

            var askShape = new Polygon { Points = askPoints };
            askShape.Fill = new SolidColorBrush(Color.FromArgb(40, 0xFF, 0x52, 0x52));
            askShape.Stroke = Brushes.Transparent;
            _domCanvas.Children.Add(askShape);
            _domCanvas.Children.Add(askLine);
        }

        // Level grid + labels every N rows.
        var labelStep = maxLevels > 10 ? 5 : maxLevels > 5 ? 2 : 1;
        for (int i = 0; i < maxLevels; i += labelStep)
        {
            var y = 12 + i * rowH + rowH / 2;
            _domCanvas.Children.Add(new Line { X1 = 8, X2 = 8 + chartW, Y1 = y, Y2 = y, Stroke = GridLineBrush, StrokeThickness = 0.5 });

            // Labels are 1-based, so row index 0 is shown as L1, the level nearest the centre of
            // the book.
            var lbl = new TextBlock { Text = $"L{i + 1}", Foreground = LabelBrush, FontSize = 8, FontFamily = MonoFont };
            Canvas.SetLeft(lbl, 9);
            Canvas.SetTop(lbl, y - 6);
            _domCanvas.Children.Add(lbl);
        }

        // "BID" / "ASK" labels at top.
        var bidLbl = new TextBlock { Text = "BID", Foreground = BidBrush, FontSize = 10, FontWeight = FontWeights.Bold, FontFamily = UiFont };
        Canvas.SetLeft(bidLbl, 10);
        Canvas.SetTop(bidLbl, 0);
        _domCanvas.Children.Add(bidLbl);

        var askLbl = new TextBlock { Text = "ASK", Foreground = AskBrush, FontSize = 10, FontWeight = FontWeights.Bold, FontFamily = UiFont };
        // The ASK caption is placed 28 px in from the right edge of the chart area, to mirror BID
        // at the left.
        Canvas.SetLeft(askLbl, 8 + chartW - 28);
        Canvas.SetTop(askLbl, 0);
        _domCanvas.Children.Add(askLbl);

        // Max volume label.
        var maxLabel = FormatVolume(maxVol);
        var vollbl = new TextBlock { Text = $"max: {maxLabel}", Foreground = LabelBrush, FontSize = 8, FontFamily = MonoFont };
        Canvas.SetLeft(vollbl, centerX - 25);
        // Both footer labels sit in the 24 px band that chartH leaves free at the bottom, at 4 and
        // 14 px into it.
        Canvas.SetTop(vollbl, canvasH - 24 + 4);
        _domCanvas.Children.Add(vollbl);

        var scaleLbl = new TextBlock { Text = "深度 (近→远)", Foreground = LabelBrush, FontSize = 8, FontFamily = UiFont };
        Canvas.SetLeft(scaleLbl, 8 + chartW / 2 - 30);
        Canvas.SetTop(scaleLbl, canvasH - 24 + 14);
        _domCanvas.Children.Add(scaleLbl);
    }

    private TextBlock MakeSectionHeader(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = AccentBrush,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            FontFamily = UiFont,
            Margin = new Thickness(0, 0, 0, 4)
        };
    }

    /// <summary>
    /// Builds a two-column row, with a star column for the caption and an auto column for the value
    /// so it stays right-aligned. It appends the row to host and returns only the value block,
    /// which the caller keeps to update later.
    /// </summary>
    private TextBlock MakeStatRow(Panel host, string label, string value, Brush valueBrush)
    {
        var grid = new Grid { Height = 20, Margin = new Thickness(0, 1, 0, 1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

        var labelTb = new TextBlock
        {
            Text = label,
            Foreground = LabelBrush,
            FontSize = 10,
            FontFamily = UiFont,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(labelTb, 0);
        grid.Children.Add(labelTb);

        var valueTb = new TextBlock
        {
            Text = value,
            Foreground = valueBrush,
            FontSize = 10,
            FontFamily = MonoFont,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(valueTb, 1);
        grid.Children.Add(valueTb);

        host.Children.Add(grid);
        return valueTb;
    }

    private static string FormatVolume(decimal vol)
    {
        // Values of 1000 and up are shown in thousands with one decimal, so 12345 becomes "12.3K".
        // Smaller values are rounded to whole numbers, so 999 stays "999".
        if (vol >= 1000) return $"{vol / 1000:F1}K";
        return $"{vol:F0}";
    }

    private static SolidColorBrush BrushFrom(string hex)
    {
        // Freezing makes the brush immutable, which lets the static instances be shared between
        // windows and threads without change notifications.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
