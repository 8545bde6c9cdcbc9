/*
 * Shows a borderless WPF dialog where the user reviews profile dimension rows, edits candidate
 * lists, picks search modes, sets six score weights and an initial capital, and records the
 * choices in Result. The constructor builds the whole visual tree in code, copies the incoming
 * rows into Result.Rows and wires the edit events. Edits to candidate text and mode check boxes
 * restart a 400 ms debounce timer. When it fires, the tick copies box text into the rows, asks the
 * optional grid-size callback for a combination count and redraws the workload line. The confirm
 * buttons run TryConfirm, which validates weights, candidate lists and capital, may ask the user
 * to approve a heavy search, then sets the flags and closes with DialogResult true. Reprofile and
 * cancel close with false, so the window has to be opened with ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ATAS.Indicators;

public sealed class ProfileConfirmFloatWindow : Window
{
    /// <summary>
    /// Created once and filled in while the user works; the caller reads it after the dialog
    /// closes. Confirmed and StartSearch are set only by TryConfirm, and ReprofileRequested only by
    /// the reprofile button.
    /// </summary>
    public ProfileConfirmDialogResult Result { get; } = new();

    /// <summary>
    /// Holds one box per editable row, in the same order as the editable entries of Result.Rows.
    /// SyncRowsFromBoxes and TryConfirm pair boxes with rows by counting editable rows, so the two
    /// orders must stay aligned.
    /// </summary>
    private readonly List<TextBox> _candidateBoxes = new();
    private readonly TextBox _wWinRate;
    private readonly TextBox _wTradeCount;
    private readonly TextBox _wNetProfit;
    private readonly TextBox _wDrawdown;
    private readonly TextBox _wEv;
    private readonly TextBox _wStability;
    private readonly TextBox _capitalBox;
    private readonly TextBlock _weightSumText;
    private readonly TextBlock _summaryText;
    private readonly TextBlock _gridSizeText;
    private readonly ProfileModeSelectionModel _modes;
    /// <summary>
    /// Optional callback that turns the current rows and modes into a combination count. When it is
    /// null, the workload line keeps its initial text and TryConfirm uses a size of 0.
    /// </summary>
    private readonly Func<ProfileConfirmPreviewRequest, long>? _gridSizeCalc;
    /// <summary>
    /// Turns a burst of keystrokes or check-box clicks into a single callback call, made 400 ms
    /// after the last change.
    /// </summary>
    private readonly DispatcherTimer _gridDebounce;
    private readonly bool _searchMode;
    private readonly int _maxTrials;
    private readonly int _currentBar;
    /// <summary>
    /// Null until the constructor adds it in search mode; ApplyWorkloadUi checks for null because
    /// it first runs before the button exists.
    /// </summary>
    private Button? _startSearchButton;

    private static readonly Brush BlockBrush = BrushFrom("#F85149");

    public ProfileConfirmFloatWindow(
        int signalCount,
        int longCount,
        int shortCount,
        string flags,
        IReadOnlyList<ProfileDimensionRowModel> rows,
        ProfileScoreWeightsModel weights,
        bool searchMode,
        string candidateModeLabel,
        int trimPercent,
        ProfileModeSelectionModel modes,
        long initialGridSize,
        int maxTrials,
        int currentBar,
        decimal initialCapital,
        Func<ProfileConfirmPreviewRequest, long>? gridSizeCalc)
    {
        _searchMode = searchMode;
        _modes = modes;
        _gridSizeCalc = gridSizeCalc;
        _maxTrials = maxTrials;
        // Negative bar indices are clamped to 0 before they reach the workload estimate.
        _currentBar = Math.Max(0, currentBar);
        // Result shares the same modes object that the check boxes edit, so every toggle shows up
        // in Result.Modes without copying.
        Result.Modes = modes;

        Title = "AI 扫参 — 画像确认";
        Width = 820;
        Height = 900;
        // WPF accepts AllowsTransparency only together with WindowStyle.None, so these two
        // settings go together; the custom title bar below replaces the system one.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Bg;
        Topmost = true;
        ResizeMode = ResizeMode.CanResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var title = new Border
        {
            Background = TitleBg,
            Height = 36
        };
        // With no system chrome, the title border is the only place the window can be dragged
        // from.
        title.MouseLeftButtonDown += (_, e) =>
        {
            // A press that starts on a button is left to the button, so a drag does not swallow
            // its click.
            if (e.OriginalSource is Button)
                return;
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };
        title.Child = new TextBlock
        {
            Text = "AI 扫参 — 画像确认（检查候选与权重）",
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = AccentBrush,
            FontWeight = FontWeights.SemiBold,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12
        };
        Grid.SetRow(title, 0);
        root.Children.Add(title);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(12, 8, 12, 8)
        };

        var content = new StackPanel();

        // Flags are appended after a separator only when they are non-empty; for example, 12
        // signals with 7 long, 5 short and no flags give "Signals=12 (Long=7, Short=5)".
        _summaryText = new TextBlock
        {
            Text = $"Signals={signalCount} (Long={longCount}, Short={shortCount})" +
                   (string.IsNullOrEmpty(flags) ? "" : " | " + flags),
            Foreground = ValueBrush,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        content.Children.Add(_summaryText);

        content.Children.Add(MakeLabel($"模式：{candidateModeLabel}；去尾 {trimPercent}% 后取经验分位；失衡(Imbalance) 100–500% 档位；锚点最小成交量比率。"));
        content.Children.Add(MakeLabel("极值样例 = 图表上原始 3+2 信号的最小/最大（C5 bar）。通过率 = 该阈值下通过过滤的比例。"));
        content.Children.Add(MakeLabel("此处不显示分阶段漏斗；扫参完成后进度浮窗显示 Top1 全窗口漏斗（最优 trial 配置）。"));

        _gridSizeText = new TextBlock
        {
            Foreground = LabelBrush,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 8),
            Text = FormatSearchSpaceLine(initialGridSize, maxTrials),
            TextWrapping = TextWrapping.Wrap
        };
        content.Children.Add(_gridSizeText);
        // Sets the text and colour from the initial size. The start button does not exist yet, so
        // its tooltip comes from the second call further down.
        ApplyWorkloadUi(initialGridSize, maxTrials);

        content.Children.Add(MakeLabel("搜索模式（多选进入搜索空间）"));
        content.Children.Add(BuildModePanel());

        // Each row is copied into a new model, and SourceValues into a new list, so edits here
        // change only Result.Rows and leave the caller's rows alone.
        Result.Rows = rows.Select(r => new ProfileDimensionRowModel
        {
            Key = r.Key,
            DisplayName = r.DisplayName,
            StatsLine = r.StatsLine,
            AnchorNote = r.AnchorNote,
            MinSampleText = r.MinSampleText,
            MaxSampleText = r.MaxSampleText,
            CandidatesText = r.CandidatesText,
            PassRateNotes = r.PassRateNotes,
            StrictHigher = r.StrictHigher,
            SourceValues = r.SourceValues.ToList(),
            Editable = r.Editable
        }).ToList();

        var rowsPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        foreach (var row in Result.Rows)
        {
            var section = new Border
            {
                Background = BrushFrom("#161B22"),
                BorderBrush = BrushFrom("#30363D"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(10)
            };

            var col = new StackPanel();
            col.Children.Add(new TextBlock
            {
                Text = row.DisplayName + "  |  " + row.AnchorNote,
                Foreground = AccentBrush,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 4)
            });
            col.Children.Add(MakeLabel(row.StatsLine));
            col.Children.Add(MakeLabel("最小样例： " + row.MinSampleText));
            col.Children.Add(MakeLabel("最大样例： " + row.MaxSampleText));
            col.Children.Add(MakeLabel("候选列表（逗号分隔）："));

            var passLabel = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(row.PassRateNotes) ? "" : "通过率: " + row.PassRateNotes,
                Foreground = LabelBrush,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            };
            col.Children.Add(passLabel);

            var box = new TextBox
            {
                Text = row.CandidatesText,
                IsReadOnly = !row.Editable,
                Background = BrushFrom("#0D1117"),
                Foreground = ValueBrush,
                BorderBrush = BrushFrom("#30363D"),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            // Editable rows with source values recompute their pass-rate notes on every keystroke;
            // editable rows without values only store the text, and read-only rows get no handler.
            // Both handlers restart the debounce timer instead of recomputing the grid size
            // directly.
            if (row.Editable && row.SourceValues.Count > 0)
            {
                box.TextChanged += (_, _) =>
                {
                    // Writing the model at once keeps Result.Rows current before the debounced
                    // refresh, which reads the boxes again anyway.
                    row.CandidatesText = box.Text ?? "";
                    var pass = ProfileDimensionRowModel.ComputePassRateNotes(
                        row.CandidatesText, row.SourceValues, row.StrictHigher);
                    row.PassRateNotes = pass;
                    passLabel.Text = string.IsNullOrWhiteSpace(pass) ? "" : "通过率: " + pass;
                    ScheduleGridRefresh();
                };
            }
            else if (row.Editable)
            {
                box.TextChanged += (_, _) =>
                {
                    row.CandidatesText = box.Text ?? "";
                    ScheduleGridRefresh();
                };
            }
            col.Children.Add(box);
            // Only editable rows are tracked, which is what the index pairing in SyncRowsFromBoxes
            // relies on.
            if (row.Editable)
                _candidateBoxes.Add(box);

            section.Child = col;
            rowsPanel.Children.Add(section);
        }

        content.Children.Add(rowsPanel);

        var weightsPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        weightsPanel.Children.Add(MakeLabel("综合评分权重（合计须 = 100）"));

        var weightGrid = new Grid();
        weightGrid.ColumnDefinitions.Add(new ColumnDefinition());
        weightGrid.ColumnDefinitions.Add(new ColumnDefinition());
        weightGrid.ColumnDefinitions.Add(new ColumnDefinition());

        // Indices 0 to 5 lay the six boxes out as two rows of three columns.
        _wWinRate = AddWeightBox(weightGrid, 0, "WinRate", weights.WinRate);
        _wTradeCount = AddWeightBox(weightGrid, 1, "TradeCount", weights.TradeCount);
        _wNetProfit = AddWeightBox(weightGrid, 2, "NetProfit", weights.NetProfit);
        _wDrawdown = AddWeightBox(weightGrid, 3, "Drawdown", weights.Drawdown);
        _wEv = AddWeightBox(weightGrid, 4, "EV", weights.Ev);
        _wStability = AddWeightBox(weightGrid, 5, "Stability", weights.Stability);

        weightsPanel.Children.Add(weightGrid);

        _weightSumText = new TextBlock
        {
            Foreground = LabelBrush,
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // The total is shown once here, and each weight-box edit recomputes it. The handlers are
        // attached after the text is set, so building the boxes raises none.
        UpdateWeightSum();
        foreach (var box in new[] { _wWinRate, _wTradeCount, _wNetProfit, _wDrawdown, _wEv, _wStability })
            box.TextChanged += (_, _) => UpdateWeightSum();
        weightsPanel.Children.Add(_weightSumText);

        content.Children.Add(weightsPanel);

        var capitalPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        capitalPanel.Children.Add(MakeLabel("初始本金（USD）— 用于扫参回测与权益曲线"));
        // Shown without decimals in invariant formatting; TryConfirm parses it back with the same
        // culture.
        _capitalBox = new TextBox
        {
            Text = initialCapital.ToString("F0", CultureInfo.InvariantCulture),
            Background = BrushFrom("#161B22"),
            Foreground = ValueBrush,
            BorderBrush = BrushFrom("#30363D"),
            Padding = new Thickness(6, 4, 6, 4),
            FontFamily = new FontFamily("Consolas"),
            Width = 140,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        capitalPanel.Children.Add(_capitalBox);
        content.Children.Add(capitalPanel);

        scroll.Content = content;
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        var buttonBar = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 12, 12)
        };
        // Reprofile and cancel both close with DialogResult false; the caller tells them apart by
        // ReprofileRequested. Setting DialogResult works only for a window opened with ShowDialog.
        buttonBar.Children.Add(MakeButton("重新画像", () =>
        {
            Result.ReprofileRequested = true;
            DialogResult = false;
            Close();
        }));
        buttonBar.Children.Add(MakeButton("取消", () =>
        {
            DialogResult = false;
            Close();
        }));
        // Runs the same validation as the start-search button but skips the workload check and
        // leaves StartSearch false.
        buttonBar.Children.Add(MakeButton("确认并保存", () => TryConfirm(false)));
        if (_searchMode)
        {
            _startSearchButton = MakeButton("确认并开始扫参", () => TryConfirm(true), accent: true);
            buttonBar.Children.Add(_startSearchButton);
            // Run again now the button exists, so an initial heavy workload gets its tooltip.
            ApplyWorkloadUi(initialGridSize, maxTrials);
        }
        Grid.SetRow(buttonBar, 2);
        root.Children.Add(buttonBar);

        Content = root;

        // The timer is created last. Every handler that calls ScheduleGridRefresh fires only on
        // user edits, which come after construction, so the timer exists by then.
        _gridDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _gridDebounce.Tick += (_, _) =>
        {
            // Stopping inside the tick makes the timer fire once per burst of edits instead of
            // every 400 ms.
            _gridDebounce.Stop();
            RefreshGridSize(maxTrials);
        };
    }

    /// <summary>
    /// Builds one panel with the VWAP and footprint mode boxes, the UseDeltaConfirm box and three
    /// scalar filter toggles. Each box gets its IsChecked value in its initializer, before any
    /// handler is attached, so building the panel triggers no sync.
    /// </summary>
    private StackPanel BuildModePanel()
    {
        var panel = new StackPanel { Background = BrushFrom("#161B22"), Margin = new Thickness(0, 0, 0, 8) };

        panel.Children.Add(MakeLabel("VWAP:"));
        // Distinct avoids two boxes for one mode name, which would otherwise add that name twice
        // during a sync.
        foreach (var mode in _modes.AllVwapModes.Distinct())
        {
            var cb = new CheckBox
            {
                Content = mode,
                IsChecked = _modes.SelectedVwapModes.Contains(mode),
                Foreground = ValueBrush,
                Margin = new Thickness(0, 2, 0, 2)
            };
            // List-based boxes rebuild every selection from the whole panel rather than adding or
            // removing a single name.
            cb.Checked += (_, _) => { SyncModesFromUi(panel); ScheduleGridRefresh(); };
            cb.Unchecked += (_, _) => { SyncModesFromUi(panel); ScheduleGridRefresh(); };
            panel.Children.Add(cb);
        }

        panel.Children.Add(MakeLabel("Footprint:"));
        foreach (var mode in _modes.AllFootprintModes.Distinct())
        {
            var cb = new CheckBox
            {
                Content = mode,
                IsChecked = _modes.SelectedFootprintModes.Contains(mode),
                Foreground = ValueBrush,
                Margin = new Thickness(0, 2, 0, 2)
            };
            cb.Checked += (_, _) => { SyncModesFromUi(panel); ScheduleGridRefresh(); };
            cb.Unchecked += (_, _) => { SyncModesFromUi(panel); ScheduleGridRefresh(); };
            panel.Children.Add(cb);
        }

        var cbDelta = new CheckBox
        {
            Content = "UseDeltaConfirm",
            IsChecked = _modes.UseDeltaConfirm,
            Foreground = ValueBrush,
            Margin = new Thickness(0, 4, 0, 2)
        };
        cbDelta.Checked += (_, _) => { SyncModesFromUi(panel); ScheduleGridRefresh(); };
        cbDelta.Unchecked += (_, _) => { SyncModesFromUi(panel); ScheduleGridRefresh(); };
        panel.Children.Add(cbDelta);

        // These toggles write straight to their model flag through a setter, so they need no pass
        // through SyncModesFromUi.
        var scalarMembers = new (string Name, Func<bool> Get, Action<bool> Set)[]
        {
            ("Enable Volume", () => _modes.EnableVolumeFilter, v => _modes.EnableVolumeFilter = v),
            ("Enable Delta Long", () => _modes.EnableDeltaLongFilter, v => _modes.EnableDeltaLongFilter = v),
            ("Enable Delta Short", () => _modes.EnableDeltaShortFilter, v => _modes.EnableDeltaShortFilter = v)
        };
        foreach (var (name, get, set) in scalarMembers)
        {
            var cb = new CheckBox
            {
                Content = name,
                IsChecked = get(),
                Foreground = ValueBrush,
                Margin = new Thickness(0, 2, 0, 2)
            };
            cb.Checked += (_, _) => { set(true); ScheduleGridRefresh(); };
            cb.Unchecked += (_, _) => { set(false); ScheduleGridRefresh(); };
            panel.Children.Add(cb);
        }

        return panel;
    }

    /// <summary>
    /// Rebuilds the selected VWAP and footprint lists from the checked boxes, in panel order. A
    /// checked name found in both full lists goes only into the VWAP selection, because that branch
    /// is tested first.
    /// </summary>
    private void SyncModesFromUi(StackPanel panel)
    {
        _modes.SelectedVwapModes.Clear();
        _modes.SelectedFootprintModes.Clear();
        foreach (var child in panel.Children)
        {
            if (child is not CheckBox cb || cb.Content is not string name)
                continue;
            if (cb.IsChecked != true)
                continue;
            if (_modes.AllVwapModes.Contains(name))
                _modes.SelectedVwapModes.Add(name);
            else if (_modes.AllFootprintModes.Contains(name))
                _modes.SelectedFootprintModes.Add(name);
            else if (name == "UseDeltaConfirm")
                _modes.UseDeltaConfirm = true;
        }

        // The loop can only switch UseDeltaConfirm on, so this lookup applies the unchecked state
        // as well.
        var delta = panel.Children.OfType<CheckBox>().FirstOrDefault(c => c.Content as string == "UseDeltaConfirm");
        if (delta is not null)
            _modes.UseDeltaConfirm = delta.IsChecked == true;

        Result.Modes = _modes;
    }

    private void ScheduleGridRefresh()
    {
        // Start alone leaves a running timer's due time unchanged; Stop first so each edit restarts it.
        _gridDebounce.Stop();
        _gridDebounce.Start();
    }

    /// <summary>
    /// Runs from the debounce tick. It copies box text into the rows, builds a preview request and,
    /// when a callback is present, redraws the workload line from the returned count; without a
    /// callback the preview is built and then dropped.
    /// </summary>
    private void RefreshGridSize(int maxTrials)
    {
        SyncRowsFromBoxes();
        var preview = new ProfileConfirmPreviewRequest
        {
            Rows = Result.Rows,
            Modes = _modes
        };
        if (_gridSizeCalc is null)
            return;

        var size = _gridSizeCalc(preview);
        ApplyWorkloadUi(size, maxTrials);
    }

    /// <summary>
    /// Computes the estimate with the two-stage flag on. The line is the search-space text followed
    /// by the estimate's time and status text, plus the detail text on a new line when it is not
    /// blank. ConfirmRequired and Warn share the warning colour, and every other level uses the
    /// label colour.
    /// </summary>
    private void ApplyWorkloadUi(long gridSize, int maxTrials)
    {
        var estimate = SearchWorkloadEstimate.Compute(gridSize, maxTrials, _currentBar, useTwoStage: true);
        var text = FormatSearchSpaceLine(gridSize, maxTrials);
        text += estimate.TimeEstimateLine;
        text += estimate.StatusLine;
        if (!string.IsNullOrWhiteSpace(estimate.DetailLine))
            text += $"\n{estimate.DetailLine}";
        _gridSizeText.Text = text;
        _gridSizeText.Foreground = estimate.Level switch
        {
            SearchWorkloadLevel.ConfirmRequired => WarnBrush,
            SearchWorkloadLevel.Warn => WarnBrush,
            _ => LabelBrush
        };

        // The button stays enabled at every level; a heavy workload only adds a tooltip, and the
        // real gate is the Yes/No prompt in TryConfirm.
        if (_startSearchButton is not null)
        {
            _startSearchButton.IsEnabled = true;
            _startSearchButton.Opacity = 1;
            _startSearchButton.ToolTip = estimate.Level == SearchWorkloadLevel.ConfirmRequired
                ? "工作量较大，点击「确认并开始扫参」后将弹出确认框。"
                : null;
        }
    }

    /// <summary>
    /// Copies each candidate box's text into the matching editable row, walking rows and boxes in
    /// step. It stops when the boxes run out, leaving any later editable rows as they were.
    /// </summary>
    private void SyncRowsFromBoxes()
    {
        var idx = 0;
        foreach (var row in Result.Rows)
        {
            if (!row.Editable)
                continue;
            if (idx >= _candidateBoxes.Count)
                break;
            row.CandidatesText = _candidateBoxes[idx].Text ?? "";
            idx++;
        }
    }

    /// <summary>
    /// Validates the weights first, then each editable candidate list, then the capital. On the
    /// first failure it shows a warning and returns, so the window stays open for correction.
    /// </summary>
    private void TryConfirm(bool startSearch)
    {
        if (!TryReadWeights(out var weights, out var weightError))
        {
            System.Windows.MessageBox.Show(this, weightError, "权重错误",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var idx = 0;
        foreach (var row in Result.Rows)
        {
            if (!row.Editable)
                continue;
            if (idx >= _candidateBoxes.Count)
                break;
            row.CandidatesText = _candidateBoxes[idx].Text ?? "";
            // A list holding only whitespace counts as empty.
            if (string.IsNullOrWhiteSpace(row.CandidatesText))
            {
                System.Windows.MessageBox.Show(this, $"{row.DisplayName} 候选列表不能为空", "校验失败",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            idx++;
        }

        // Weights and modes are written before the capital check, so a rejected capital leaves
        // them in Result while Confirmed stays false.
        Result.Weights = weights;
        Result.Modes = _modes;

        // NumberStyles.Any with the invariant culture accepts thousands separators and exponents,
        // so "10,000" and "1e4" both parse to 10000. Zero and negative values are rejected.
        if (!decimal.TryParse(_capitalBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var capital)
            || capital <= 0)
        {
            System.Windows.MessageBox.Show(this, "初始本金须为大于 0 的数字", "校验失败",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Result.InitialCapital = capital;

        if (startSearch)
        {
            // The count is recomputed from the current boxes rather than taken from the debounced
            // line, which can be stale if the click comes within 400 ms of an edit.
            SyncRowsFromBoxes();
            var preview = new ProfileConfirmPreviewRequest { Rows = Result.Rows, Modes = _modes };
            // Without a callback the size is 0, and that is what the estimate receives.
            var size = _gridSizeCalc?.Invoke(preview) ?? 0;
            var workload = SearchWorkloadEstimate.Compute(size, _maxTrials, _currentBar, useTwoStage: true);

            // Only ConfirmRequired prompts, and any answer other than Yes returns with the dialog
            // still open. Short-circuit evaluation keeps the message box from appearing at lower
            // levels.
            if (workload.Level == SearchWorkloadLevel.ConfirmRequired
                && System.Windows.MessageBox.Show(this,
                    $"{workload.Summary}\n\n{workload.DetailLine}\n\n建议：降低 MaxTrials（≤500）、缩小候选列表，或设置 AiSearchMaxBars 限制回测 K 线。",
                    "确认开始扫参",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Set for every search start that gets past the check, not only after a prompt.
            Result.WorkloadAcknowledged = true;
        }

        // These flags and DialogResult true are set only after every check has passed.
        Result.Confirmed = true;
        Result.StartSearch = startSearch;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Parses the six boxes with int.TryParse in the current culture, and the chain stops at the
    /// first box that fails. After that, the model's Sum must be exactly 100.
    /// </summary>
    private bool TryReadWeights(out ProfileScoreWeightsModel weights, out string error)
    {
        weights = new ProfileScoreWeightsModel();
        error = "";
        if (!int.TryParse(_wWinRate.Text, out var winRate)
            || !int.TryParse(_wTradeCount.Text, out var tradeCount)
            || !int.TryParse(_wNetProfit.Text, out var netProfit)
            || !int.TryParse(_wDrawdown.Text, out var drawdown)
            || !int.TryParse(_wEv.Text, out var ev)
            || !int.TryParse(_wStability.Text, out var stability))
        {
            error = "权重须为整数";
            return false;
        }

        weights.WinRate = winRate;
        weights.TradeCount = tradeCount;
        weights.NetProfit = netProfit;
        weights.Drawdown = drawdown;
        weights.Ev = ev;
        weights.Stability = stability;

        if (weights.Sum != 100)
        {
            error = $"权重合计须为 100（当前 {weights.Sum}）";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Coverage is trials as a share of combinations: 1000 combinations and 200 trials give
    /// 20.0000%, and 50 combinations with 200 trials give 400.0000%. A count of 0 or less gives 0.
    /// Above 2000 combinations the note says grid exhaustion is unavailable; otherwise a count
    /// above maxTrials gets the trial-budget warning.
    /// </summary>
    private static string FormatSearchSpaceLine(long searchSpaceCombos, int maxTrials)
    {
        var coverage = searchSpaceCombos > 0
            ? 100.0 * maxTrials / searchSpaceCombos
            : 0;
        var note = searchSpaceCombos > 2000
            ? " | Grid 穷举不可用（>2000）；使用 OptiSharp TPE/Random"
            : searchSpaceCombos > maxTrials
                ? " | 警告：搜索空间远大于 trial 预算"
                : searchSpaceCombos > 5000
                    ? " | 警告：搜索空间极大"
                    : "";

        // N0 adds group separators for the current culture; under en-US, for example, 12345 shows
        // as 12,345.
        return $"搜索空间组合数≈{searchSpaceCombos:N0}（参考）| MaxTrials={maxTrials} | 覆盖率≈{coverage:F4}%{note}";
    }

    /// <summary>
    /// TryReadWeights fails both on a non-integer box and on a total other than 100. Either case
    /// shows the question mark and keeps the previous colour, so any total that is shown is 100.
    /// </summary>
    private void UpdateWeightSum()
    {
        if (TryReadWeights(out var w, out _))
        {
            _weightSumText.Text = $"合计 = {w.Sum}";
            _weightSumText.Foreground = w.Sum == 100 ? LabelBrush : WarnBrush;
        }
        else
        {
            _weightSumText.Text = "合计 = ?";
        }
    }

    private static TextBlock MakeLabel(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = LabelBrush,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        };
    }

    /// <summary>
    /// Puts the box in column index % 3 and row index / 3, adding auto-height rows as needed; index
    /// 4, for example, goes to row 1, column 1. It returns the box so the caller can read it later.
    /// </summary>
    private static TextBox AddWeightBox(Grid grid, int index, string label, int value)
    {
        var col = index % 3;
        var row = index / 3;
        while (grid.RowDefinitions.Count <= row)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var stack = new StackPanel { Margin = new Thickness(0, 0, 8, 6) };
        stack.Children.Add(new TextBlock { Text = label, Foreground = LabelBrush, FontSize = 10 });
        var box = new TextBox
        {
            Text = value.ToString(CultureInfo.InvariantCulture),
            Background = BrushFrom("#161B22"),
            Foreground = ValueBrush,
            BorderBrush = BrushFrom("#30363D"),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11
        };
        stack.Children.Add(box);
        Grid.SetRow(stack, row);
        Grid.SetColumn(stack, col);
        grid.Children.Add(stack);
        return box;
    }

    /// <summary>
    /// Wraps the action in a Click handler; accent switches to the highlight background used for
    /// the start-search button.
    /// </summary>
    private static Button MakeButton(string text, Action onClick, bool accent = false)
    {
        var btn = new Button
        {
            Content = text,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            Background = accent ? BrushFrom("#238636") : BrushFrom("#21262D"),
            Foreground = ValueBrush,
            BorderBrush = BrushFrom("#30363D"),
            Cursor = Cursors.Hand
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Freezing makes each brush immutable, so the static brushes can be shared by every window
    /// instance and thread.
    /// </summary>
    private static SolidColorBrush BrushFrom(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Static initializers run in declaration order and finish before any instance exists, so the
    /// constructor and the static helpers can use these brushes.
    /// </summary>
    private static readonly Brush Bg = BrushFrom("#0D1117");
    private static readonly Brush TitleBg = BrushFrom("#161B22");
    private static readonly Brush LabelBrush = BrushFrom("#8B949E");
    private static readonly Brush ValueBrush = BrushFrom("#E6EDF3");
    private static readonly Brush AccentBrush = BrushFrom("#58A6FF");
    private static readonly Brush WarnBrush = BrushFrom("#D29922");
}
