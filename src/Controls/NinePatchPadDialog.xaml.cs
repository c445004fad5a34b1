/*
 * Asks for the nine-patch padding: either a content ratio in percent or a fixed pixel margin. The
 * mode comes from the Tag of the selected ModeBox item, and the value from ValueBox. The hint line
 * and unit label update live as either one changes. Show returns the clamped (mode, value) only
 * when OK was pressed, and null otherwise.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;

namespace JallaVo.Controls;

/// <summary>
/// 九宫格留白设置：按比例（ratio）或固定像素（abs）。
/// 缺失/无效时使用各类型默认（比例 80%、固定 10 px）。
/// </summary>
public partial class NinePatchPadDialog
{
    /// <summary>
    /// An unknown mode is not in this table, so GetValueOrDefault yields 0 for it.
    /// </summary>
    private static readonly Dictionary<string, double> Defaults = new()
    {
        ["ratio"] = 80.0, // 比例：内容缩至 80%，四周各留 10%
        ["abs"] = 10.0    // 固定：左右各留 10 px
    };

    public NinePatchPadDialog()
    {
        InitializeComponent();
        // The hint is filled once after InitializeComponent, because change events may fire before
        // all named elements exist.
        UpdateHint();
    }

    /// <summary>确认时的 (mode, value)；未确认为 null。</summary>
    public (string Mode, double Value)? Result { get; private set; }

    public static (string Mode, double Value)? Show(System.Windows.Window owner)
    {
        var dlg = new NinePatchPadDialog();
        // RunModal returns true only through OnOk's CloseWithAnimation(true). Cancel, Escape or
        // closing the window all give null.
        if (dlg.RunModal(owner) != true)
        {
            return null;
        }
        return dlg.Result;
    }

    /// <summary>
    /// A missing selection or Tag falls back to "ratio".
    /// </summary>
    private string CurrentMode => ModeBox.SelectedItem is ComboBoxItem item
        ? item.Tag?.ToString() ?? "ratio"
        : "ratio";

    private void OnModeChanged(object s, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent before ValueBox is assigned, so
        // that call is skipped.
        if (ModeBox == null || ValueBox == null)
        {
            return;
        }
        // 切换类型时把数值重置为该类型默认值
        ValueBox.Text = Defaults.TryGetValue(CurrentMode, out var d) ? d.ToString() : "";
        UpdateHint();
    }

    private void OnValueChanged(object s, TextChangedEventArgs e) => UpdateHint();

    private void UpdateHint()
    {
        if (HintText == null || ValueBox == null || UnitText == null)
        {
            return;
        }
        string mode = CurrentMode;
        UnitText.Text = mode == "ratio" ? "%" : "px";
        // Unparsable text falls back to the mode default. Parsing uses the current culture.
        double v = double.TryParse(ValueBox.Text, out var pv) ? pv : Defaults.GetValueOrDefault(mode);
        if (mode == "ratio")
        {
            // Example: 80 keeps p at 80, and m = (100 − 80) / 2 = 10. An input of 150 clamps to 99
            // with m = 0.5, and 0.5 rounds to 1.
            double p = Math.Min(99, Math.Max(1, Math.Round(v, MidpointRounding.AwayFromZero)));
            double m = (100 - p) / 2;
            HintText.Text = $"内容缩至 {p:0.##}%，四周各留 {m:0.##}%（横向 {m:0.##}% 宽、纵向 {m:0.##}% 高）";
        }
        else
        {
            // Negative pixel input is shown as 0, and fractions round half away from zero.
            double px = Math.Max(0, Math.Round(v, MidpointRounding.AwayFromZero));
            HintText.Text = $"左右各留 {px:0.##}px，上下边距按内容缩放比例自动计算（保持原图比例）";
        }
    }

    private (string Mode, double Value)? GetCfg()
    {
        string mode = CurrentMode;
        // This must apply the same rules as UpdateHint so that the returned value matches the hint
        // the user saw.
        double v = double.TryParse(ValueBox.Text, out var pv) ? pv : Defaults.GetValueOrDefault(mode);
        // double.TryParse accepts "NaN", and Round, Min and Max all pass NaN through, so it has to
        // be replaced explicitly.
        if (double.IsNaN(v))
        {
            v = Defaults.GetValueOrDefault(mode);
        }
        v = mode == "ratio"
            ? Math.Min(99, Math.Max(1, Math.Round(v, MidpointRounding.AwayFromZero)))
            : Math.Max(0, Math.Round(v, MidpointRounding.AwayFromZero));
        return (mode, v);
    }

    private void OnOk(object s, System.Windows.RoutedEventArgs e)
    {
        // Result is stored before closing because Show reads it only after RunModal returns.
        Result = GetCfg();
        CloseWithAnimation(true);
    }

    private void OnCancel(object s, System.Windows.RoutedEventArgs e) => CloseWithAnimation(false);

    private void OnHeaderDrag(object s, MouseButtonEventArgs e)
    {
        // DragMove requires a held mouse button, so it is only called on a press.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
