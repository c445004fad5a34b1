/*
 * Replaces the built-in vertical scroll bars of the named column ScrollViewers with thin
 * ScrollBars set in one strip over their shared Grid. Attach walks the logical tree through
 * Collect and requires every match to share one host Grid found by FindHostGrid. It marks that
 * Grid with the Done attached property so that a second call adds nothing, then adds one bar per
 * viewer from CreateBar. Event handlers keep each bar in step with its viewer: Sync copies range
 * and offset, Place aligns top and height, and moving the bar scrolls the viewer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace JallaVo.Controls;

/// <summary>全局纵向滚动轨：给一组列滚 ScrollViewer 在共同父 Grid 上叠一排细滚动条，
/// 每根细条与所跟随的 ScrollViewer 顶端对齐、等高，并与其滚动位置双向同步。
/// 覆盖：列滚 LeftScroll/MiddleScroll/RightScroll。</summary>
public static class ScrollRail
{
    private static readonly string[] ColumnScrollNames = { "LeftScroll", "MiddleScroll", "RightScroll" };
    /// <summary>
    /// A private attached flag on the host Grid, set once its rail has been added.
    /// </summary>
    private static readonly DependencyProperty DoneProperty =
        DependencyProperty.RegisterAttached("Done", typeof(bool), typeof(ScrollRail), new PropertyMetadata(false));

    private const double BarWidth = 4;
    private const double BarGap = 2;    // 滚动条右侧留出的间距
    private const double BarOutdent = 9; // 轨道向右超出宿主 Grid 边缘的宽度

    /// <summary>在页面加载时调用：收集列滚 ScrollViewer，为它们共同父 Grid 叠轨。同一 Grid 只叠一次（Done 标记）。</summary>
    public static void Attach(FrameworkElement page)
    {
        var found = new List<ScrollViewer>();
        Collect(page, found);
        if (found.Count == 0) return;

        // 所有列滚须位于同一宿主 Grid 内
        Grid? host = null;
        foreach (var sv in found)
        {
            var g = FindHostGrid(sv);
            if (g == null) return;
            if (host == null) host = g;
            else if (!ReferenceEquals(host, g)) return;  // 非同一 Grid → 放弃
        }
        // Done makes Attach run once per Grid, even if it is called again for the same page.
        if (host == null || (bool)host.GetValue(DoneProperty)) return;
        host.SetValue(DoneProperty, true);

        // The negative right margin pushes the strip 9 px past the Grid's right edge.
        var rail = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsHitTestVisible = true,
            Margin = new Thickness(0, 0, -BarOutdent, 0),
        };
        Grid.SetColumn(rail, 0);
        // Spanning every row and column lets the strip cover the whole Grid. Max(1, …) covers a
        // Grid with no row or column definitions.
        Grid.SetColumnSpan(rail, Math.Max(1, host.ColumnDefinitions.Count));
        Grid.SetRowSpan(rail, Math.Max(1, host.RowDefinitions.Count));
        host.Children.Add(rail);

        // Bars are ordered by each viewer's Grid.Column value so they sit left to right like their
        // columns.
        foreach (var sv in found.OrderBy(Grid.GetColumn))
            rail.Children.Add(CreateBar(sv, host, rail));
    }

    private static void Collect(DependencyObject node, List<ScrollViewer> found)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is not DependencyObject d) continue;
            if (d is ScrollViewer sv)
            {
                if (IsColumnScroll(sv)) found.Add(sv);
                continue;  // 不再钻入 ScrollViewer 内部，避免嵌套的 ScrollViewer 也叠轨
            }
            Collect(d, found);
        }
    }

    /// <summary>列滚 ScrollViewer：名字在固定覆盖列表内，且纵向滚动条可见性为 Auto 或 Visible。</summary>
    private static bool IsColumnScroll(ScrollViewer sv)
    {
        // Both name and visibility must match. A viewer whose vertical bar is Disabled or Hidden
        // is left alone.
        if (!ColumnScrollNames.Contains(sv.Name)) return false;
        return sv.VerticalScrollBarVisibility is ScrollBarVisibility.Auto or ScrollBarVisibility.Visible;
    }

    private static Grid? FindHostGrid(DependencyObject node)
    {
        for (var p = LogicalTreeHelper.GetParent(node); p != null; p = LogicalTreeHelper.GetParent(p))
            if (p is Grid g && g.ColumnDefinitions.Count >= 2) return g;
        return null;
    }

    private static ScrollBar CreateBar(ScrollViewer sv, Grid host, Panel rail)
    {
        var bar = new ScrollBar
        {
            Orientation = Orientation.Vertical,
            Width = BarWidth,
            MinWidth = 0,
            Minimum = 0,
            SmallChange = 40,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right,
            Focusable = false,
            Visibility = Visibility.Collapsed,
        };
        bar.Style = Application.Current.TryFindResource("RailScrollBar") as Style;

        // 内容区自身的滚动条由 RailScrollViewer 样式去掉，改由轨上的细条代替
        if (Application.Current.TryFindResource("RailScrollViewer") is Style rs)
            sv.Style = rs;

        // One flag per bar. While Sync writes bar values, ValueChanged must not scroll the viewer
        // back, and a nested Sync call is ignored.
        var syncing = false;

        // 把 ScrollViewer 的滚动范围与位置同步到细条；不可见或无可滚动内容时隐藏
        void Sync()
        {
            if (syncing) return;
            syncing = true;
            try
            {
                var max = Math.Max(0, sv.ScrollableHeight);
                bar.Maximum = max;
                bar.ViewportSize = sv.ViewportHeight;
                // With viewport 600 and scrollable height 800, this gives Maximum 800,
                // ViewportSize 600 and a page step of 540.
                bar.LargeChange = Math.Max(1, sv.ViewportHeight * 0.9);
                bar.Value = Math.Clamp(sv.VerticalOffset, 0, max);
                // Hidden when the viewer is not visible or has less than half a pixel to scroll.
                bar.Visibility = sv.IsVisible && max > 0.5 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                syncing = false;
            }
        }

        // 细条与所跟随的 ScrollViewer 顶端对齐、等高
        void Place()
        {
            if (bar.Visibility != Visibility.Visible) return;
            try
            {
                // TranslatePoint throws InvalidOperationException when the two elements share no
                // visual ancestor. Placement is then skipped until a later event.
                var origin = sv.TranslatePoint(new Point(0, 0), host);
                bar.Margin = new Thickness(0, Math.Max(0, origin.Y), BarGap, 0);
                bar.Height = Math.Max(0, sv.ActualHeight);
            }
            catch (InvalidOperationException)
            {
            }
        }

        sv.ScrollChanged += (_, _) => { Sync(); Place(); };
        sv.SizeChanged += (_, _) => { Sync(); Place(); };
        sv.IsVisibleChanged += (_, _) => Sync();
        host.SizeChanged += (_, _) => Place();
        bar.ValueChanged += (_, _) =>
        {
            if (syncing) return;
            sv.ScrollToVerticalOffset(bar.Value);
        };

        // Loaded priority defers the first sync until layout has given the viewer real sizes.
        sv.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => { Sync(); Place(); }));

        return bar;
    }
}
