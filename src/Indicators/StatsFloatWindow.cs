/*
 * Shows trading statistics in a borderless, always-on-top WPF window: a scrollable list of
 * label/value rows above a hand-drawn equity curve. Callers push data only through UpdateStats,
 * which stores the latest inputs, rebuilds the row list and redraws the chart from scratch each
 * time. The title bar drags the window unless the press lands on one of its three buttons, which
 * call the compact, full and off-and-close callbacks given to the constructor. All layout is built
 * in code in the constructor, and the chart draws on a canvas of fixed size, so resizing the
 * window does not rescale the curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ATAS.Indicators
{
    /// <summary>
    /// NorriRel 统计浮窗：统计行与权益曲线，主题色调为 NorriRel 蓝（#58A6FF）。
    /// </summary>
    public sealed class StatsFloatWindow : Window
    {
        /// <summary>
        /// Static brushes are shared by every instance; BrushFrom freezes each one, which makes it
        /// read-only and usable from any thread.
        /// </summary>
        private static readonly Brush Bg = BrushFrom("#0D1117");
        private static readonly Brush TitleBg = BrushFrom("#161B22");
        private static readonly Brush LabelBrush = BrushFrom("#8B949E");
        private static readonly Brush ValueBrush = BrushFrom("#E6EDF3");
        private static readonly Brush AccentBrush = BrushFrom("#58A6FF");
        private static readonly Brush DownBrush = BrushFrom("#FF5252");
        private static readonly Brush SeparatorBrush = BrushFrom("#21262D");
        private static readonly Brush BaselineBrush = BrushFrom("#30363D");

        /// <summary>
        /// Never null after construction, because the constructor swaps in fallbacks, so the title
        /// buttons can call them without checks.
        /// </summary>
        private readonly Action _requestCompact;
        private readonly Action _requestFull;
        private readonly Action _requestOffAndClose;

        private readonly TextBlock _titleText;
        private readonly StackPanel _rowsHost;
        private readonly Canvas _equityCanvas;
        private readonly TextBlock _footerLeftText;
        private readonly TextBlock _timeSpanText;
        private readonly TextBlock _currentEquityText;

        /// <summary>
        /// Latest values passed to UpdateStats; the list field keeps the caller's list reference
        /// rather than a copy.
        /// </summary>
        private int _lastTotalTrades = 0;
        private double _lastCurrentPnl = 0;
        private double _lastInitialCapital = 0;
        private List<double> _lastEquityPoints = new List<double>();
        private string _lastTimeSpan = "";

        public StatsFloatWindow(string title, Action requestCompact, Action requestFull, Action requestOffAndClose)
        {
            // A null compact or full callback becomes a no-op, while a null close callback falls
            // back to closing this window, so the × button always has an effect.
            _requestCompact = requestCompact ?? (() => { });
            _requestFull = requestFull ?? (() => { });
            _requestOffAndClose = requestOffAndClose ?? (() => Close());

            Title = title;
            Width = 340;
            Height = 560;
            // WPF allows AllowsTransparency only together with WindowStyle.None, so these two
            // settings must stay paired; without the system chrome, the custom title bar below is
            // the only way to move or close the window.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Bg;
            Topmost = true;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            ShowInTaskbar = false;

            // Four rows: a 32 px title bar, the stats list taking all remaining height, a 1 px
            // divider, and a fixed 160 px equity area.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(160) });

            // ---------- 标题栏 ----------
            var titleBar = new Border
            {
                Background = TitleBg,
                Height = 32
            };
            // Moves the borderless window. Presses that start inside a title button are skipped so
            // the button gets its click, and DragMove is only called while the left button is
            // down, because WPF throws otherwise.
            titleBar.MouseLeftButtonDown += (_, e) =>
            {
                if (IsFromButton(e.OriginalSource as DependencyObject)) return;
                if (e.LeftButton == MouseButtonState.Pressed) DragMove();
            };

            var dockPanel = new DockPanel
            {
                LastChildFill = true,
                Margin = new Thickness(8, 0, 6, 0)
            };
            _titleText = new TextBlock
            {
                Text = title,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = AccentBrush,
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI, sans-serif")
            };
            DockPanel.SetDock(_titleText, Dock.Left);
            dockPanel.Children.Add(_titleText);

            var titleButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(titleButtons, Dock.Right);
            // The right margins of 6, 8 and 0 px space out the C, F and × buttons; each lambda
            // reads the callback field when clicked.
            titleButtons.Children.Add(MakeTitleButton("C", () => _requestCompact(), 6));
            titleButtons.Children.Add(MakeTitleButton("F", () => _requestFull(), 8));
            titleButtons.Children.Add(MakeTitleButton("×", () => _requestOffAndClose(), 0, fore: ValueBrush, fontSize: 12));
            dockPanel.Children.Add(titleButtons);

            titleBar.Child = dockPanel;
            Grid.SetRow(titleBar, 0);
            root.Children.Add(titleBar);

            // ---------- 行区 ----------
            _rowsHost = new StackPanel
            {
                Margin = new Thickness(10, 8, 10, 8)
            };
            // Horizontal scrolling is disabled so each row grid is sized to the viewport width; a
            // vertical bar appears only when the rows overflow.
            var scroller = new ScrollViewer
            {
                Background = Bg,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _rowsHost
            };
            Grid.SetRow(scroller, 1);
            root.Children.Add(scroller);

            // ---------- 分隔线 ----------
            var divider = new Border
            {
                Background = SeparatorBrush,
                Height = 1
            };
            Grid.SetRow(divider, 2);
            root.Children.Add(divider);

            // ---------- 权益曲线区 ----------
            var equityPanel = new Grid
            {
                Background = Bg,
                Margin = new Thickness(10, 8, 10, 8)
            };
            equityPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            equityPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            equityPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });

            var equityHeader = new DockPanel();
            var equityLabel = new TextBlock
            {
                Text = "权益曲线",
                Foreground = LabelBrush,
                FontSize = 10,
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI, sans-serif"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(equityLabel, Dock.Left);
            equityHeader.Children.Add(equityLabel);
            _currentEquityText = new TextBlock
            {
                Text = "",
                Foreground = AccentBrush,
                FontSize = 10,
                FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(_currentEquityText, Dock.Right);
            equityHeader.Children.Add(_currentEquityText);
            Grid.SetRow(equityHeader, 0);
            equityPanel.Children.Add(equityHeader);

            // RedrawEquityCurve computes every coordinate from these fixed Width and Height
            // values, not from ActualWidth or ActualHeight, so changing them changes the chart
            // geometry.
            _equityCanvas = new Canvas
            {
                Background = Bg,
                Width = 316,
                Height = 140,
                ClipToBounds = true
            };
            Grid.SetRow(_equityCanvas, 1);
            equityPanel.Children.Add(_equityCanvas);

            var equityFooter = new DockPanel();
            _footerLeftText = new TextBlock
            {
                Foreground = LabelBrush,
                FontSize = 9,
                FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(_footerLeftText, Dock.Left);
            equityFooter.Children.Add(_footerLeftText);
            _timeSpanText = new TextBlock
            {
                Foreground = LabelBrush,
                FontSize = 9,
                FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(_timeSpanText, Dock.Right);
            equityFooter.Children.Add(_timeSpanText);
            Grid.SetRow(equityFooter, 2);
            equityPanel.Children.Add(equityFooter);

            Grid.SetRow(equityPanel, 3);
            root.Children.Add(equityPanel);

            Content = root;
        }

        /// <summary>
        /// Walks up the visual tree from the element that was hit and reports whether any ancestor
        /// is a Button; reaching the root, where GetParent returns null, ends the loop with false.
        /// </summary>
        private static bool IsFromButton(DependencyObject source)
        {
            while (source != null)
            {
                if (source is Button) return true;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        /// <summary>
        /// The only entry point for new data: it normalizes null inputs, remembers them, then
        /// rebuilds rows and redraws the curve in that order. A null point list becomes an empty
        /// list and a null time span becomes an empty string, which RedrawEquityCurve relies on
        /// when it measures timeSpan.Length.
        /// </summary>
        public void UpdateStats(List<(string label, string value)> rows, List<double> equityPoints,
            int totalTrades, string timeSpan, double currentPnL, double initialCapital)
        {
            _lastEquityPoints = equityPoints ?? new List<double>();
            _lastTotalTrades = totalTrades;
            _lastTimeSpan = timeSpan ?? "";
            _lastCurrentPnl = currentPnL;
            _lastInitialCapital = initialCapital;

            RebuildRows(rows ?? new List<(string, string)>());
            RedrawEquityCurve(_lastEquityPoints, _lastTotalTrades, _lastTimeSpan, _lastInitialCapital);
        }

        /// <summary>
        /// Builds a 26×20 title button; fore defaults to the label brush, and marginRight sets the
        /// gap to the next button.
        /// </summary>
        private Button MakeTitleButton(string text, Action onClick, double marginRight, Brush fore = null, double fontSize = 11)
        {
            var btn = new Button
            {
                Width = 26,
                Height = 20,
                Content = text,
                Background = Bg,
                Foreground = fore ?? LabelBrush,
                BorderBrush = SeparatorBrush,
                FontFamily = new FontFamily("Consolas"),
                FontSize = fontSize,
                Margin = new Thickness(0, 0, marginRight, 0)
            };
            btn.Click += (_, __) => onClick();
            return btn;
        }

        /// <summary>
        /// Discards all previous row elements and rebuilds them from the list, so each update fully
        /// replaces the displayed rows.
        /// </summary>
        private void RebuildRows(List<(string label, string value)> rows)
        {
            _rowsHost.Children.Clear();
            // The placeholder is appended to the list passed in, so a caller's empty list gains
            // this entry; because its value is empty, it renders as a section header.
            if (rows.Count == 0)
            {
                rows.Add(("Loading...", ""));
            }

            foreach (var row in rows)
            {
                // A row becomes a section header when its value is blank, its value starts with
                // "---", or its label starts with "──". For example ("PnL", "$120") is a normal
                // row, ("Performance", "") is a header showing "Performance", and ("", "--- Risk
                // ---") is a header showing the value. The header text is the label when it is not
                // blank, otherwise the value.
                if (string.IsNullOrWhiteSpace(row.value) || row.value.StartsWith("---", StringComparison.OrdinalIgnoreCase) ||
                    (row.label?.StartsWith("──", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    // A header is a rounded accent-colored box followed by a 1 px separator line,
                    // then the loop moves to the next row.
                    var titleBox = new Border
                    {
                        Background = TitleBg,
                        Padding = new Thickness(6, 3, 6, 3),
                        Margin = new Thickness(0, 8, 0, 4),
                        CornerRadius = new CornerRadius(3),
                        Child = new TextBlock
                        {
                            Text = !string.IsNullOrWhiteSpace(row.label) ? (row.label ?? "") : (row.value ?? ""),
                            Foreground = AccentBrush,
                            FontWeight = FontWeights.Bold,
                            FontFamily = new FontFamily("Consolas"),
                            FontSize = 11
                        }
                    };
                    _rowsHost.Children.Add(titleBox);
                    _rowsHost.Children.Add(new Border
                    {
                        Height = 1,
                        Background = SeparatorBrush,
                        Margin = new Thickness(0, 0, 0, 6)
                    });
                    continue;
                }

                // A normal row is 18 px high and has two equal columns: the label on the left and
                // the value right-aligned on the right.
                var g = new Grid { Height = 18 };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var lbl = new TextBlock
                {
                    Text = row.label ?? "",
                    Foreground = LabelBrush,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(lbl, 0);
                g.Children.Add(lbl);

                var val = new TextBlock
                {
                    Text = row.value ?? "",
                    Foreground = ValueBrush,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Right
                };
                Grid.SetColumn(val, 1);
                g.Children.Add(val);

                _rowsHost.Children.Add(g);
            }
        }

        /// <summary>
        /// Draws the curve by clearing the canvas and adding lines and labels at absolute
        /// positions. Canvas children are painted in the order they are added, so the baseline sits
        /// under the polyline and the text labels sit on top.
        /// </summary>
        private void RedrawEquityCurve(List<double> points, int totalTrades, string timeSpan, double initialCapital)
        {
            _equityCanvas.Children.Clear();
            // The fallbacks matter only if Width or Height is unset or zero; with the constructor
            // values, w = 316 and h = 140.
            double w = _equityCanvas.Width > 0 ? _equityCanvas.Width : 316;
            double h = _equityCanvas.Height > 0 ? _equityCanvas.Height : 140;
            // Plot area: a 44 px left gutter for the value labels, 8 px on the right, 14 px on top
            // and an 18 px bottom strip for the footer labels. With the defaults, chartW = 316 −
            // 52 = 264 and chartH = 140 − 32 = 108.
            double chartW = w - 44 - 8;
            double chartH = h - 14 - 18;

            // At least two points are needed because MapX divides by Count − 1; with fewer points,
            // the footer and header texts are cleared and a message is shown instead.
            if (points == null || points.Count < 2)
            {
                _footerLeftText.Text = "";
                _timeSpanText.Text = "";
                _currentEquityText.Text = "";
                var tb = new TextBlock
                {
                    Text = "No trades yet",
                    Foreground = LabelBrush,
                    FontSize = 10,
                    FontFamily = new FontFamily("Consolas")
                };
                Canvas.SetLeft(tb, 44);
                Canvas.SetTop(tb, h / 2 - 8);
                _equityCanvas.Children.Add(tb);
                return;
            }

            var minEq = points.Min();
            var maxEq = points.Max();
            // A flat or nearly flat series would give yRange close to zero, and MapY divides by
            // it. Widening the range by 1 on each side avoids that: all points at 10000 give min
            // 9999 and max 10001, and those widened values also appear in the min and max labels.
            if (Math.Abs(maxEq - minEq) < 0.01)
            {
                minEq -= 1;
                maxEq += 1;
            }

            // Adds 8% headroom above and below the data. Example: min 9000 and max 11000 give
            // padding 160, yMin 8840, yMax 11160 and yRange 2320.
            double padding = (maxEq - minEq) * 0.08;
            double yMin = minEq - padding;
            double yMax = maxEq + padding;
            double yRange = yMax - yMin;

            // Screen y grows downward, so the mapping is inverted: yMax maps to 14 and yMin to 14
            // + chartH = 122. With the range above, 10000 maps to 122 − (1160 / 2320) × 108 = 68.
            double MapY(double val) => 14 + chartH - ((val - yMin) / yRange) * chartH;
            // Spreads the points evenly by index, not by time: point 0 sits at x = 44 and the last
            // point at 44 + 264 = 308.
            double MapX(int i) => 44 + ((double)i / (points.Count - 1)) * chartW;

            // The dashed initial-capital line (4 px on, 3 px off) is drawn only when that value
            // falls within the padded y range; otherwise it would be placed outside the plot area.
            if (initialCapital >= yMin && initialCapital <= yMax)
            {
                var level = new Line
                {
                    X1 = 44,
                    X2 = 44 + chartW,
                    Y1 = MapY(initialCapital),
                    Y2 = MapY(initialCapital),
                    Stroke = BaselineBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 3 }
                };
                _equityCanvas.Children.Add(level);
            }

            var polyline = new Polyline
            {
                Stroke = AccentBrush,
                StrokeThickness = 1.5,
                Fill = Brushes.Transparent,
                StrokeLineJoin = PenLineJoin.Round
            };
            for (int i = 0; i < points.Count; i++)
            {
                polyline.Points.Add(new Point(MapX(i), MapY(points[i])));
            }
            _equityCanvas.Children.Add(polyline);

            // Values of 1000 or more are formatted with N0 to add group separators, while smaller
            // and negative values use F0; both follow the current culture.
            var maxTb = new TextBlock
            {
                Text = maxEq >= 1000 ? $"${maxEq:N0}" : $"${maxEq:F0}",
                Foreground = LabelBrush,
                FontSize = 9,
                FontFamily = new FontFamily("Consolas")
            };
            Canvas.SetLeft(maxTb, 2);
            Canvas.SetTop(maxTb, 14);
            _equityCanvas.Children.Add(maxTb);

            var minTb = new TextBlock
            {
                Text = minEq >= 1000 ? $"${minEq:N0}" : $"${minEq:F0}",
                Foreground = LabelBrush,
                FontSize = 9,
                FontFamily = new FontFamily("Consolas")
            };
            Canvas.SetLeft(minTb, 2);
            // The min label's top edge sits 12 px above the plot bottom (y = 110 with the
            // defaults), so the 9 pt text ends near the lowest plotted value.
            Canvas.SetTop(minTb, 14 + chartH - 12);
            _equityCanvas.Children.Add(minTb);

            var startTb = new TextBlock
            {
                Text = "trade #1",
                Foreground = LabelBrush,
                FontSize = 9,
                FontFamily = new FontFamily("Consolas")
            };
            Canvas.SetLeft(startTb, 44);
            Canvas.SetTop(startTb, h - 18 + 2);
            _equityCanvas.Children.Add(startTb);

            var endTb = new TextBlock
            {
                Text = $"#{totalTrades}",
                Foreground = LabelBrush,
                FontSize = 9,
                FontFamily = new FontFamily("Consolas")
            };
            // Right-aligns the trade-count label by estimating about 6 px per character; "#125" (4
            // characters) starts 24 px left of the plot's right edge.
            Canvas.SetLeft(endTb, 44 + chartW - endTb.Text.Length * 6);
            Canvas.SetTop(endTb, h - 18 + 2);
            _equityCanvas.Children.Add(endTb);

            var midTb = new TextBlock
            {
                Text = timeSpan,
                Foreground = BrushFrom("#586E8A"),
                FontSize = 9,
                FontFamily = new FontFamily("Consolas")
            };
            // Centers the time span under the plot by estimating half of each character as 3 px;
            // timeSpan is never null here because UpdateStats has already normalized it.
            Canvas.SetLeft(midTb, 44 + chartW / 2 - (timeSpan.Length * 3));
            Canvas.SetTop(midTb, h - 18 + 2);
            _equityCanvas.Children.Add(midTb);

            double lastEq = points.Last();
            // The final equity counts as up when it is at least the initial capital, so equal
            // values use the accent brush and only a loss uses the down brush.
            bool isUp = lastEq >= initialCapital;
            string lastText = lastEq >= 1000 ? $"${lastEq:N0}" : $"${lastEq:F0}";
            var curTb = new TextBlock
            {
                Text = lastText,
                Foreground = isUp ? AccentBrush : DownBrush,
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Consolas")
            };
            Canvas.SetLeft(curTb, 44 + chartW - lastText.Length * 6);
            Canvas.SetTop(curTb, 14);
            _equityCanvas.Children.Add(curTb);

            // The header text in the equity area repeats the final equity in the same up or down
            // color, and the footer shows the time span.
            _footerLeftText.Text = "";
            _timeSpanText.Text = timeSpan;
            _currentEquityText.Text = lastText;
            _currentEquityText.Foreground = isUp ? AccentBrush : DownBrush;
        }

        /// <summary>
        /// Parses a "#RRGGBB" string through ColorConverter, which throws on malformed input, then
        /// freezes the brush so the shared static instances cannot be changed.
        /// </summary>
        private static Brush BrushFrom(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
    }
}
