/*
 * Gives borderless, transparent, content-sized modal windows an enter and exit animation. They are
 * also centered over an owner that implements IModalOverlayHost, and that owner's overlay is shown
 * for as long as the dialog is open. RunModal prepares the hidden start state, shows the overlay
 * and blocks in ShowDialog. Loaded then measures the window, centers it and plays the enter
 * animation. Every close path sets _exitStarted first. CloseWithAnimation plays the exit animation
 * and then sets DialogResult or calls Close. OnClosing sends outside close requests, such as
 * Alt+F4, through the same path, and lets the second, real close pass.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using JallaVo.Core;

namespace JallaVo.Controls;

/// <summary>
/// 弹层 UI 的公共底座：无边框透明窗口。
/// 动画：
///   - 入场：从 0.965 缩放 + 16px 下沿淡入 + 回正，200ms，ease-out-cubic；
///   - 退场：淡出 + 轻微缩小 + 下移，160ms，ease-in-cubic；
///   - 按内容定尺寸，不进入任务栏。
/// </summary>
public abstract class ModalDialogBase : Window
{
    /// <summary>
    /// The exit animation reuses the enter scale and offset, so the content leaves the way it came
    /// in.
    /// </summary>
    private const double EnterScale = 0.965;
    private const double EnterOffsetY = 16d;
    private const int EnterDurationMs = 200;
    private const int ExitDurationMs = 160;

    /// <summary>
    /// Non-null only while RunModal is blocked in ShowDialog; it is cleared in the finally block.
    /// </summary>
    private IModalOverlayHost? _host;
    private ScaleTransform? _scale;
    private TranslateTransform? _translate;
    /// <summary>
    /// These three flags make PrepareMotion, the enter animation and the exit each run at most once
    /// per window.
    /// </summary>
    private bool _motionPrepared;
    private bool _enterPlayed;
    private bool _exitStarted;

    protected ModalDialogBase()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        // CenterOwner gives only a first position; CenterOnHostContent replaces it once the real
        // size is known.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        Loaded += OnLoadedInternal;
        SizeChanged += OnSizeChangedInternal;
    }

    /// <summary>装入/重排完成后，按 <see cref="IModalOverlayHost.ModalAnchorRect"/> 重新修正外窗中心（只影响外窗起点，不影响内容动画）。</summary>
    private void CenterOnHostContent()
    {
        // No anchor, or an empty anchor rectangle, leaves the window where CenterOwner put it.
        if (_host?.ModalAnchorRect is not { } r || r.Width <= 0 || r.Height <= 0)
        {
            return;
        }
        // Example: an anchor at (100,100) sized 800×600 and a 400×300 window give left 300 and top
        // 250.
        double left = r.Left + (r.Width - ActualWidth) / 2;
        double top = r.Top + (r.Height - ActualHeight) / 2;
        double wl = SystemParameters.VirtualScreenLeft;
        double wt = SystemParameters.VirtualScreenTop;
        double wr = wl + SystemParameters.VirtualScreenWidth - ActualWidth;
        double wb = wt + SystemParameters.VirtualScreenHeight - ActualHeight;
        // The result is clamped to the virtual screen. If the window is larger than the screen,
        // the Max wins and its top-left edge is pinned on screen.
        left = Math.Max(wl, Math.Min(left, wr));
        top = Math.Max(wt, Math.Min(top, wb));
        Left = left;
        Top = top;
    }

    /// <summary>子 XAML 的内容根（例如 Border）。</summary>
    protected virtual FrameworkElement? MotionHost => Content as FrameworkElement;

    /// <summary>用模态方式显示，由 Owner 提供宿主。</summary>
    protected bool? RunModal(Window? owner)
    {
        // This sets opacity 0 before the window appears, so the first frame never flashes at full
        // opacity.
        PrepareMotion();
        if (owner != null)
        {
            Owner = owner;
        }
        // An owner that does not implement the host interface simply gets no overlay or anchor
        // centering.
        _host = owner as IModalOverlayHost;
        _host?.ShowModalOverlay();
        try
        {
            return ShowDialog();
        }
        finally
        {
            // This runs even if ShowDialog throws. After an animated close, HideModalOverlay has
            // already been called once, so it runs twice.
            _host?.HideModalOverlay();
            _host = null;
        }
    }

    /// <summary>退场后关闭；重复调用被忽略。</summary>
    protected void CloseWithAnimation(bool? result = null)
    {
        if (_exitStarted)
        {
            return;
        }
        // The flag is set before anything else so that the Close inside the callback passes
        // through OnClosing instead of starting another exit.
        _exitStarted = true;
        _host?.HideModalOverlay();
        PlayExit(() =>
        {
            try
            {
                // Setting DialogResult ends ShowDialog with that value. It throws
                // InvalidOperationException when the window was not shown modally, and the catch
                // then falls back to a plain Close.
                if (result.HasValue)
                {
                    DialogResult = result.Value;
                }
                else
                {
                    Close();
                }
            }
            catch (InvalidOperationException)
            {
                try { Close(); } catch { }
            }
        });
    }

    /// <summary>不播放退场动画，直接按结果关闭。</summary>
    protected void CloseWhileHidden(bool result)
    {
        // This shares the exit flag with CloseWithAnimation, so whichever close path runs first
        // wins.
        if (_exitStarted)
        {
            return;
        }
        _exitStarted = true;
        _host?.HideModalOverlay();
        try
        {
            DialogResult = result;
        }
        catch (InvalidOperationException)
        {
            try { Close(); } catch { }
        }
    }

    private void PrepareMotion()
    {
        // It can be called from both RunModal and Loaded. If Content is not a FrameworkElement, no
        // transforms are made and all animation steps are skipped.
        if (_motionPrepared)
        {
            return;
        }
        var host = MotionHost;
        if (host == null)
        {
            return;
        }
        _motionPrepared = true;
        // The scale comes before the translate in the group, and the origin is the center, so the
        // content shrinks about its middle and then shifts 16 units down.
        _scale = new ScaleTransform(EnterScale, EnterScale);
        _translate = new TranslateTransform(0, EnterOffsetY);
        var group = new TransformGroup();
        group.Children.Add(_scale);
        group.Children.Add(_translate);
        host.RenderTransform = group;
        host.RenderTransformOrigin = new Point(0.5, 0.5);
        host.Opacity = 0;
    }

    private void OnLoadedInternal(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again if the window is re-parented; the enter animation plays only the
        // first time.
        if (_enterPlayed)
        {
            return;
        }
        _enterPlayed = true;
        PrepareMotion();
        // UpdateLayout forces measurement so that ActualWidth and ActualHeight are real before
        // centering.
        UpdateLayout();
        CenterOnHostContent();
        PlayEnter();
    }

    private void OnSizeChangedInternal(object sender, SizeChangedEventArgs e)
    {
        // Before Loaded, centering is left to OnLoadedInternal; once the exit starts, the window
        // is not moved again.
        if (!_enterPlayed || _exitStarted)
        {
            return;
        }
        // 入场动画播放中也允许重排时重新贴回中心（内容在正常位置，坐标稳定）
        CenterOnHostContent();
    }

    private void PlayEnter()
    {
        var host = MotionHost;
        if (host == null)
        {
            return;
        }
        var duration = TimeSpan.FromMilliseconds(EnterDurationMs);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // FillBehavior.Stop hands each property back to its base value when the animation ends,
        // so the base values are set to the rest state first and the dialog stays visible.
        host.Opacity = 1;
        if (_scale != null) _scale.ScaleX = _scale.ScaleY = 1;
        if (_translate != null) _translate.Y = 0;
        // Each animation gives explicit From values, so the start state does not depend on the
        // current base values set just above.
        host.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration)
        {
            EasingFunction = ease,
            FillBehavior = FillBehavior.Stop
        });
        if (_scale != null)
        {
            _scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(EnterScale, 1, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            });
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(EnterScale, 1, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            });
        }
        if (_translate != null)
        {
            _translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(EnterOffsetY, 0, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            });
        }
    }

    /// <summary>
    /// With no motion root, done runs at once and the window closes synchronously.
    /// </summary>
    private void PlayExit(System.Action done)
    {
        var host = MotionHost;
        if (host == null)
        {
            done();
            return;
        }
        var duration = TimeSpan.FromMilliseconds(ExitDurationMs);
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // Opacity starts from its current value, so an exit started mid-enter does not jump to
        // full opacity first.
        var op = new DoubleAnimation(host.Opacity, 0, duration)
        {
            EasingFunction = ease,
            FillBehavior = FillBehavior.Stop
        };
        // Only the opacity animation's completion closes the window; the scale and offset
        // animations share its duration.
        op.Completed += (_, _) => done();
        host.BeginAnimation(OpacityProperty, op);
        if (_scale != null)
        {
            _scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, EnterScale, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            });
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, EnterScale, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            });
        }
        if (_translate != null)
        {
            _translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, EnterOffsetY, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            });
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // 以退场动画表达的关闭（已经播放过退场）不再取消关闭
        if (!_exitStarted && MotionHost != null)
        {
            // 阻止直接关闭，播放退场动画
            e.Cancel = true;
            // The cancelled close is replayed after the exit animation. Because _exitStarted is
            // then true, that second close reaches base.OnClosing.
            CloseWithAnimation();
        }
        else
        {
            base.OnClosing(e);
        }
    }
}
