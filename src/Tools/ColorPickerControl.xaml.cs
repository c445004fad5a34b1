/*
 * Lets the user edit a color as text in the hex box or choose one from a color wheel dialog. The
 * preview swatch follows the text. Every text change updates the swatch and raises ColorChanged
 * only when ColorConverter can parse the text. Picking from the wheel just rewrites the text, so
 * it follows the same path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JallaVo.Controls;

namespace JallaVo.Tools;

/// <summary>颜色选择器：左侧色块预览 + 右侧 HEX 文本框</summary>
public partial class ColorPickerControl : UserControl
{
    public event EventHandler? ColorChanged;

    /// <summary>
    /// Setting this goes through the text box, so it triggers the same swatch update and change
    /// event as typing.
    /// </summary>
    public string SelectedColor
    {
        get => HexBox.Text;
        set { HexBox.Text = value; }
    }

    public ColorPickerControl()
    {
        InitializeComponent();
        UpdateSwatch();
    }

    private void OnTextChanged(object s, TextChangedEventArgs e)
    {
        UpdateSwatch();
        if (IsValid()) ColorChanged?.Invoke(this, EventArgs.Empty);
    }

    private bool IsValid()
    {
        try
        {
            _ = (Color)ColorConverter.ConvertFromString(HexBox.Text);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// 更新色块预览：有效时填充该色并使用常规描边 BorderStrongBrush，无效时描边标红。
    /// </summary>
    private void UpdateSwatch()
    {
        if (Swatch is null) return;   // InitializeComponent 期间可能先于 Swatch 赋值触发
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(HexBox.Text);
            Swatch.Background = new SolidColorBrush(c);
            Root.SetResourceReference(Border.BorderBrushProperty, "BorderStrongBrush");
        }
        catch
        {
            // Only the border turns red on invalid text. The swatch keeps its last valid fill.
            Root.BorderBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        }
    }

    private void OnPick(object s, RoutedEventArgs e)
    {
        // When the textbox holds an invalid hex (mid-edit), preselect white so the
        // wheel / default-hex / reset / recents all agree on a defined color.
        Color seed = Colors.White;
        try { seed = (Color)ColorConverter.ConvertFromString(HexBox.Text); } catch { }

        // 弹出颜色环窗口
        var picked = ColorWheelDialog.Pick(Window.GetWindow(this), seed);

        if (picked is Color col)
            HexBox.Text = $"#{col.R:X2}{col.G:X2}{col.B:X2}";
    }
}
