/*
 * A borderless, always-on-top dialog that asks for a name when a parameter preset is saved. It is
 * prefilled with `defaultName`, shows `subtitle` under the text box, and reports back through
 * `DialogResult` and `ResultName`. Save copies the box text into `ResultName` and sets
 * `DialogResult` to true. Cancel sets it to false and leaves `ResultName` empty. The window has no
 * system chrome, so the custom title bar handles dragging. Because `DialogResult` is set, the
 * caller has to open the window with `ShowDialog`; WPF throws when `DialogResult` is set on a
 * window opened any other way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ATAS.Indicators;

/// <summary>保存 ParamPreset 时输入名称（WPF 暗灰主题）。</summary>
public sealed class SavePresetNameFloatWindow : Window
{
    private readonly TextBox _nameBox;

    /// <summary>
    /// Stays "" unless Save is clicked. It can also be "" after Save if the user cleared the box,
    /// so callers should check `DialogResult` before reading it.
    /// </summary>
    public string ResultName { get; private set; } = "";

    private static readonly Brush Bg = BrushFrom("#0D1117");
    private static readonly Brush TitleBg = BrushFrom("#161B22");
    private static readonly Brush LabelBrush = BrushFrom("#8B949E");
    private static readonly Brush ValueBrush = BrushFrom("#E6EDF3");
    private static readonly Brush AccentBrush = BrushFrom("#58A6FF");
    private static readonly Brush BorderBrushMuted = BrushFrom("#30363D");

    public SavePresetNameFloatWindow(string defaultName, string subtitle)
    {
        Title = "保存参数档案";
        Width = 420;
        Height = 200;
        WindowStyle = WindowStyle.None;
        // WPF only accepts `AllowsTransparency` together with `WindowStyle.None`, which is why
        // `WindowStyle` is assigned on the line above.
        AllowsTransparency = true;
        Background = Bg;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // There are five auto-height rows, top to bottom: title bar, label, name box, subtitle and
        // button row.
        var root = new Grid { Margin = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The negative margin cancels the root grid's 16 px margin on the top and sides, so the
        // bar runs edge to edge. The bottom value of 8 spaces it from the label.
        var titleBar = new Border
        {
            Background = TitleBg,
            Height = 32,
            Margin = new Thickness(-16, -16, -16, 8)
        };
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            // Clicks that come from a button are skipped, so pressing a control does not start a
            // window drag. `DragMove` is valid here because the left button is down during this
            // event.
            if (e.OriginalSource is not Button)
                DragMove();
        };
        var titleText = new TextBlock
        {
            Text = "保存参数档案",
            Foreground = ValueBrush,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        titleBar.Child = titleText;
        Grid.SetRow(titleBar, 0);
        root.Children.Add(titleBar);

        var nameLabel = new TextBlock
        {
            Text = "档案名称（留空则自动命名）",
            Foreground = LabelBrush,
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 4)
        };
        Grid.SetRow(nameLabel, 1);
        root.Children.Add(nameLabel);

        // A null `defaultName` becomes an empty box rather than failing.
        _nameBox = new TextBox
        {
            Text = defaultName ?? "",
            Foreground = ValueBrush,
            Background = TitleBg,
            BorderBrush = BorderBrushMuted,
            FontSize = 12,
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 0, 0, 6)
        };
        Grid.SetRow(_nameBox, 2);
        root.Children.Add(_nameBox);

        var subText = new TextBlock
        {
            Text = subtitle ?? "",
            Foreground = LabelBrush,
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(subText, 3);
        root.Children.Add(subText);

        // The button row has two equal star columns separated by a fixed 8 px column. Save goes in
        // column 0 and Cancel in column 2.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var saveBtn = new Button
        {
            Content = "保存",
            Height = 28,
            Background = TitleBg,
            Foreground = AccentBrush,
            BorderBrush = BorderBrushMuted,
            Cursor = Cursors.Hand
        };
        saveBtn.Click += (_, _) =>
        {
            // `ResultName` is set before `DialogResult`, so it is already filled in when the
            // dialog closes.
            ResultName = _nameBox.Text ?? "";
            DialogResult = true;
            Close();
        };
        Grid.SetColumn(saveBtn, 0);
        row.Children.Add(saveBtn);

        var cancelBtn = new Button
        {
            Content = "取消",
            Height = 28,
            Background = TitleBg,
            Foreground = ValueBrush,
            BorderBrush = BorderBrushMuted,
            Cursor = Cursors.Hand
        };
        cancelBtn.Click += (_, _) =>
        {
            DialogResult = false;
            Close();
        };
        Grid.SetColumn(cancelBtn, 2);
        row.Children.Add(cancelBtn);

        Grid.SetRow(row, 4);
        root.Children.Add(row);

        Content = root;
        // Focus and select-all run only after load, because the box cannot take focus before it is
        // in a shown visual tree. Typing then replaces the whole default name.
        Loaded += (_, _) =>
        {
            _nameBox.Focus();
            _nameBox.SelectAll();
        };
    }

    /// <summary>
    /// Parses a hex string through `ColorConverter`. The brushes are static fields, so a string it
    /// cannot parse fails the type initializer when the window is first used.
    /// </summary>
    private static Brush BrushFrom(string hex) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
}
