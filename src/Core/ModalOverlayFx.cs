using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace JallaVo.Core {

  /// <summary>模态弹层入场/退场动效（遮罩淡入 / 淡出）。</summary>
  public static class ModalOverlayFx {

    // 运行时遮罩 Border 的标签
    private const string ScrimTag = "ModalOverlayScrim";

    /// <summary>
    /// Every Show and Hide bumps this counter; a pending hide timer compares its captured value and
    /// does nothing if its own layer was shown again after it.
    /// </summary>
    private static int _generation;
    private static readonly State St = new();
    private sealed class State {
      public Grid? Layer;
      public bool Hiding;
    }


    /// <summary>显示弹层容器 <paramref name="layer"/>，遮罩淡入。</summary>
    public static void Show(Grid? layer, int durationMs = 200) {
      if (layer is null) return;
      // Incrementing here makes an earlier Hide's timer see a newer generation, so it will not
      // clear or collapse the layer that is now being shown.
      _generation++; // 打断可能在跑的退场定时器

      var st = St;
      st.Layer = layer;
      // Reset so a Hide that was in progress for this same layer cannot block the next Hide.
      st.Hiding = false;

      // 清掉上次未收尾的内容（避免旧控件残留）
      layer.Children.Clear();

      // 遮罩放在最底层
      layer.Children.Add(NewScrim());

      layer.Visibility = Visibility.Visible;

      var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
      var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(durationMs)) {
        EasingFunction = ease
      };
      // 遮罩淡入
      layer.Children[0].BeginAnimation(UIElement.OpacityProperty, anim);
    }


    /// <summary>遮罩淡出后收起弹层。若已有退场动画在跑则跳过。</summary>
    public static void Hide(Grid? layer, int durationMs = 160) {
      if (layer is null) return;

      var st = St;

      // 只处理当前持有者，避免关闭一个弹层时把正在入场的其他弹层也关掉
      if (st.Layer != layer) return;
      // A second Hide during the fade-out returns early, so only one timer is running per
      // fade-out.
      if (st.Hiding) return;
      st.Hiding = true;

      var gen = ++_generation;
      var scrim = layer.Children.OfType<Border>().FirstOrDefault(b => Equals(b.Tag, ScrimTag));
      // With no tagged scrim there is nothing to fade, so the layer is torn down at once and
      // Hiding is cleared.
      if (scrim is null) {
        // 兜底：直接清掉
        layer.Children.Clear();
        layer.Visibility = Visibility.Collapsed;
        st.Hiding = false;
        return;
      }

      var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
      var di = new DoubleAnimation(scrim.Opacity, 0, TimeSpan.FromMilliseconds(durationMs)) {
        EasingFunction = ease
      };

      scrim.BeginAnimation(UIElement.OpacityProperty, di);

      // 定时收尾（比动画稍长）
      var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs + 60) };
      // The timer fires 60 ms after the animation's nominal end, so the fade is finished before
      // the children are removed.
      timer.Tick += (_, _) => {
        timer.Stop();
        // A Show of this same layer after this Hide changed the generation, so the newly shown
        // content is left in place.
        if (gen != _generation && st.Layer == layer) return;
        layer.Children.Clear();
        layer.Visibility = Visibility.Collapsed;
        if (st.Layer == layer) st.Hiding = false;
      };
      timer.Start();
    }

    private static Border NewScrim() {
      return new Border {
        Background = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)),
        Opacity = 0,
        IsHitTestVisible = false, // 不拦截点击
        Tag = ScrimTag
      };
    }
  }
}
