/*
 * Lets the user pick the backdrop behind a page's content and writes the chosen brush into that
 * page's "PageBackdrop" resource. The choices are a theme default, a preset or wheel-picked color,
 * or a checkerboard. Attach sets the initial mode once and subscribes to BrushChanged, so later
 * picks replace the page resource. Each control registers itself in a static weak-reference list
 * that RefreshThemeDefaults walks on a theme change, swapping in the new default only for controls
 * still following the theme. SetBrush freezes the brush and updates the dot, the swatch and the
 * listeners.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;

namespace JallaVo.Controls;

/// <summary>
/// 内容区底色设置卡：底栏常驻小按钮 → 弹出面板。
/// 页面引用 "PageBackdrop"（Rectangle 的 Fill / Grid 的 Background）；换肤时系统色
/// （白/近白/暗）跟随主题，棋盘格与自选色保持不变。
/// </summary>
public partial class BackdropSetting : UserControl
{
    /// <summary>
    /// Weak references keep the registry from holding controls alive; dead entries are removed in
    /// RefreshThemeDefaults.
    /// </summary>
    private static readonly List<WeakReference<BackdropSetting>> Instances = new();

    private bool _attached;
    private bool _followTheme = true;            // 选了系统色（白/近白/暗）→ 跟随主题；自选色 / 棋盘格不跟随
    private Brush _brush = Brushes.White;

    public BackdropSetting()
    {
        InitializeComponent();
        Instances.Add(new WeakReference<BackdropSetting>(this));
        // Replaces the white field initializer with the current theme default before any Attach
        // call.
        _brush = ThemeDefaultBrush();
        _brush.Freeze();
    }

    public Brush CurrentBrush => _brush;
    public bool IsChecker { get; private set; }

    public event EventHandler? BrushChanged;

    /// <summary>注入到页面的控件上调用一次：绑定 PageBackdrop 资源 + 安装变色刷新</summary>
    public static void Attach(BackdropSetting ctl, FrameworkElement page,
        bool defaultChecker = false, Brush? defaultBrush = null)
    {
        // Repeated calls are ignored, so a control binds only to the first page passed in.
        if (ctl._attached) return;
        ctl._attached = true;

        // These setters pass notify false because the page handler isn't subscribed yet, which is
        // why the resource is written directly below.
        if (defaultChecker)
            ctl.UseChecker();
        else if (defaultBrush != null)
        {
            ctl.IsChecker = false;
            ctl._followTheme = false;    // 页级别例外的底色属固定设计，保持不变
            ctl.SetBrush(defaultBrush, notify: false);
        }
        else
            ctl.ResetToTheme();

        page.Resources["PageBackdrop"] = ctl._brush;
        // The handler captures the page, so each later SetBrush with notify replaces that page's
        // resource.
        ctl.BrushChanged += (_, _) => page.Resources["PageBackdrop"] = ctl._brush;
    }

    /// <summary>当前主题的「默认底色」：使用系统色的页面读这个（跟随浅色/深色/品牌色）；
    /// 主题里没有就回退到经典浅/深默认。</summary>
    private static Brush ThemeDefaultBrush() =>
        System.Windows.Application.Current?.TryFindResource("PreviewBrush") as Brush
        ?? new SolidColorBrush(Theme.IsDark
            ? WpfColor.FromRgb(0x13, 0x13, 0x16)
            : WpfColor.FromRgb(0xF2, 0xF3, 0xF5));

    /// <summary>恢复为跟随当前主题的默认底色。</summary>
    public void ResetToTheme()
    {
        IsChecker = false;
        _followTheme = true;
        SetBrush(ThemeDefaultBrush(), notify: false);
    }

    /// <summary>换肤时调用：所有设置卡中仍在使用「跟随系统」的 → 替换为新主题的默认底色。</summary>
    public static void RefreshThemeDefaults()
    {
        // Walking backwards lets RemoveAt drop collected entries without skipping the next one.
        for (int i = Instances.Count - 1; i >= 0; i--)
        {
            if (!Instances[i].TryGetTarget(out var bs)) { Instances.RemoveAt(i); continue; }
            // Unattached controls, checkerboards and fixed colors keep their brush. notify is true
            // so attached pages get the new brush.
            if (bs._attached && bs._followTheme && !bs.IsChecker)
                bs.SetBrush(ThemeDefaultBrush(), notify: true);
        }
    }

    public void UseChecker()
    {
        IsChecker = true;
        _followTheme = false;
        // Uses notify false because Attach calls it before subscribing; OnChecker does notify.
        SetBrush((Brush)FindResource("BdChecker"), notify: false);
    }

    private void OnToggle(object sender, RoutedEventArgs e)
    {
        if (Pop.IsOpen)
        {
            Pop.IsOpen = false;
            return;
        }
        // Theme brushes are read again on each open so the panel matches the current theme. A
        // missing resource leaves the previous value.
        ApplyPanelResources();
        Pop.IsOpen = true;
    }

    private void ApplyPanelResources()
    {
        if (System.Windows.Application.Current == null) return;
        if (System.Windows.Application.Current.TryFindResource("SurfaceBrush") is Brush s)
            Panel.Background = s;
        if (System.Windows.Application.Current.TryFindResource("BorderBrush") is Brush b)
            Panel.BorderBrush = b;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Pop.IsOpen = false;

    private void OnChecker(object sender, RoutedEventArgs e)
    {
        IsChecker = true;
        _followTheme = false;
        SetBrush((Brush)FindResource("BdChecker"));
    }

    private void OnPreset(object sender, RoutedEventArgs e)
    {
        // Presets carry their color as a string Tag, which ColorConverter parses; any other sender
        // is ignored.
        if (sender is not Button { Tag: string hex }) return;
        IsChecker = false;
        _followTheme = false;
        SetBrush(new SolidColorBrush((WpfColor)System.Windows.Media.ColorConverter
            .ConvertFromString(hex)));
    }

    private void OnSwatchDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => PickCustom();

    private void OnCustomClick(object sender, RoutedEventArgs e) => PickCustom();

    /// <summary>自定义颜色：色环取色，确定即生效</summary>
    private void PickCustom()
    {
        // A brush that is not a SolidColorBrush starts the picker at white.
        var initial = _brush is SolidColorBrush s ? s.Color : WpfColors.White;
        var picked = ColorWheelDialog.Pick(System.Windows.Window.GetWindow(this), initial);
        // Null means the picker was cancelled, and the current mode and brush stay.
        if (picked == null) return;
        IsChecker = false;
        _followTheme = false;
        SetBrush(new SolidColorBrush(picked.Value));
    }

    private void SetBrush(Brush brush, bool notify = true)
    {
        // Freeze is attempted only when CanFreeze is true; the same brush then goes to the dot,
        // the swatch and the page resource.
        if (brush.CanFreeze) brush.Freeze();
        _brush = brush;
        Dot.Background = brush;
        Swatch.Background = brush;
        if (notify) BrushChanged?.Invoke(this, EventArgs.Empty);
    }
}
