/*
 * Adds fit-to-stage, wheel zoom and drag panning to an Image inside a stage element by driving the
 * ScaleTransform and TranslateTransform passed in; the image keeps its fitted layout size, and
 * only those transforms change. SetSource records the pixel size and calls Fit, which sizes and
 * centers the image and resets zoom to 1. Wheel events go through ZoomAt, and press, move and
 * release either pan or raise Clicked. ClampOffset keeps the image centered or covering the stage,
 * and Apply pushes _zoom and _offset into the transforms. Resizing the stage refits and discards
 * the current zoom.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JallaVo.Controls;

/// <summary>
/// 影像 / 截图预览的放大、平移。<see cref="Fit"/> 按舞台等比自适应并居中，
/// 滚轮缩放（以指针为中心，上限 800%）、按住拖动平移、可选双击回到适应大小。
/// <para>
/// 实现以 <c>Image</c> 自身为 <b>左上角</b> 坐标系（HorizontalAlignment / VerticalAlignment 固定
/// 为 Left / Top，RenderTransformOrigin 固定 (0,0)）：渲染点 = 布局点 × Scale + Pan。
/// 不依赖 ScrollViewer，舞台尺寸变化时重新 <see cref="Fit"/>。
/// </para>
/// </summary>
internal sealed class ZoomPan
{
    public const double MinZoom = 1.0;
    public const double MaxZoom = 8.0;

    /// <summary>滚轮每格的缩放倍率。</summary>
    private const double WheelStep = 1.18;

    /// <summary>区分"单击"与"拖动"的阈值（像素）。</summary>
    private const double DragThreshold = 3;

    private readonly FrameworkElement _stage;
    private readonly Image _image;
    private readonly ScaleTransform _scale;
    private readonly TranslateTransform _pan;

    // 当前源分辨率与当前 Fit 下的布局尺寸
    private double _pxW, _pxH;
    /// <summary>
    /// Layout size chosen by Fit; the rendered size is this times _zoom, and ClampOffset works from
    /// it.
    /// </summary>
    private double _fitW, _fitH;

    // 以下按「Image 坐标系的左上角」理解：渲染点 = 布局点 × _scale + _offset
    private double _zoom = MinZoom;
    private Vector _offset;
    /// <summary>
    /// False until a source with positive width and height is set; Fit, ZoomAt and wheel and press
    /// handling do nothing while it is false.
    /// </summary>
    private bool _hasSource;

    // 拖动状态
    private bool _pressing;
    private bool _dragged;
    private Point _pressAt;
    /// <summary>
    /// Offset at the moment of the press. A drag adds the total pointer movement to it instead of
    /// adding per-move steps, so clamping during the drag does not lose movement.
    /// </summary>
    private Vector _pressOffset;

    public ZoomPan(FrameworkElement stage, Image image, ScaleTransform scale, TranslateTransform pan)
    {
        _stage = stage;
        _image = image;
        _scale = scale;
        _pan = pan;

        // 以左上角为变换/定位原点：平移直接作用在图片自己的坐标上，
        // 不受布局对齐方式的拉伸与居中影响。
        _image.HorizontalAlignment = HorizontalAlignment.Left;
        _image.VerticalAlignment = VerticalAlignment.Top;
        _image.RenderTransformOrigin = new Point(0, 0);
        // Fill is enough because Fit already sets Width and Height in the source's aspect ratio.
        _image.Stretch = System.Windows.Media.Stretch.Fill;

        _stage.MouseWheel += OnWheel;
        _stage.MouseLeftButtonDown += OnDown;
        _stage.MouseMove += OnMove;
        _stage.MouseLeftButtonUp += OnUp;
        // If capture is lost mid-press, the press ends without raising Clicked.
        _stage.LostMouseCapture += (_, _) => _pressing = false;
        _stage.SizeChanged += (_, _) =>
        {
            // Fit recomputes the layout for the new stage size and resets zoom and pan.
            if (_hasSource) Fit();
        };
    }

    /// <summary>双击是否重置到适应大小。</summary>
    public bool DoubleClickToReset { get; init; }

    /// <summary>一次"点按但没有拖动"时触发。</summary>
    public event Action? Clicked;

    /// <summary>当前倍数变化时触发。</summary>
    public event Action<double>? ZoomChanged;

    /// <summary>
    /// The tolerance keeps a zoom that is 1 up to rounding from counting as zoomed.
    /// </summary>
    public bool IsZoomed => _hasSource && _zoom > 1.000001;
    public double Zoom => _zoom;

    // ------------------------------------------------------------- 对外

    /// <summary>记录源分辨率并按当前舞台自适应放置。</summary>
    public void SetSource(int pixelWidth, int pixelHeight)
    {
        _hasSource = pixelWidth > 0 && pixelHeight > 0;
        _pxW = pixelWidth;
        _pxH = pixelHeight;
        if (_hasSource) Fit();
        else Clear();
    }

    public void Clear()
    {
        _hasSource = false;
        _pressing = false;
        _dragged = false;
        _zoom = MinZoom;
        _offset = default;
        _image.Source = null;
        // NaN restores automatic sizing.
        _image.Width = double.NaN;
        _image.Height = double.NaN;
        Apply();
    }

    /// <summary>按当前舞台尺寸把图片等比缩放到刚好放下并居中，同时重置倍数与平移。</summary>
    public void Fit()
    {
        if (!_hasSource) return;
        double stageW = _stage.ActualWidth, stageH = _stage.ActualHeight;
        // Before layout the stage can be 0×0; Fit then does nothing, and the SizeChanged handler
        // fits once a real size arrives.
        if (stageW <= 1 || stageH <= 1) return;

        // Example: a stage of 800×600 and a source of 1600×900 give s = min(0.5, 0.667) = 0.5, a
        // layout of 800×450 and an offset of (0, 75).
        var s = Math.Min(stageW / _pxW, stageH / _pxH);
        _fitW = _pxW * s;
        _fitH = _pxH * s;
        _image.Width = _fitW;
        _image.Height = _fitH;
        _zoom = MinZoom;
        _offset = new Vector((stageW - _fitW) / 2, (stageH - _fitH) / 2);
        Apply();
    }

    /// <summary>以指针位置为锚点缩放到给定倍数（已夹到 [MinZoom, MaxZoom]）。</summary>
    public void ZoomAt(Point at, double target)
    {
        if (!_hasSource) return;
        var nz = Math.Clamp(target, MinZoom, MaxZoom);
        // A target equal to the current zoom, including one clamped back to a limit, returns
        // without moving the offset or raising ZoomChanged.
        if (Math.Abs(nz - _zoom) < 1e-6) return;

        // 保持锚点下的图片坐标不变
        var imgX = (at.X - _offset.X) / _zoom;
        var imgY = (at.Y - _offset.Y) / _zoom;
        _zoom = nz;
        _offset = new Vector(at.X - imgX * nz, at.Y - imgY * nz);
        ClampOffset();
        Apply();
    }

    // ------------------------------------------------------------- 其它

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_hasSource) return;
        e.Handled = true;
        // Only the sign of Delta is used, so each wheel event is one 1.18× step; going from 1 to 8
        // takes 13 steps, with the last one clamped.
        var target = e.Delta > 0 ? _zoom * WheelStep : _zoom / WheelStep;
        ZoomAt(e.GetPosition(_stage), target);
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (!_hasSource) return;
        // When DoubleClickToReset is set, the second press of a double-click refits instead of
        // starting a press.
        if (DoubleClickToReset && e.ClickCount >= 2)
        {
            Fit();
            e.Handled = true;
            return;
        }
        _pressing = true;
        _dragged = false;
        _pressAt = e.GetPosition(_stage);
        _pressOffset = _offset;
        // Capturing keeps move and release events coming even after the pointer leaves the stage.
        _stage.CaptureMouse();
        e.Handled = true;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!_pressing) return;
        var d = e.GetPosition(_stage) - _pressAt;
        // More than 3 pixels on either axis turns the press into a drag; smaller jitter still
        // counts as a click.
        if (!_dragged && (Math.Abs(d.X) > DragThreshold || Math.Abs(d.Y) > DragThreshold))
        {
            _dragged = true;
        }
        if (!_dragged) return;
        _offset = _pressOffset + d;
        ClampOffset();
        Apply();
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (!_pressing) return;
        _pressing = false;
        if (_stage.IsMouseCaptured) _stage.ReleaseMouseCapture();
        e.Handled = true;
        // Clicked fires only when the release ends a press that never became a drag.
        if (!_dragged) Clicked?.Invoke();
    }

    /// <summary>平移只在两个方向上各自有效：图大于舞台则夹到"始终盖满"；否则钉死在正中。</summary>
    private void ClampOffset()
    {
        double stageW = _stage.ActualWidth, stageH = _stage.ActualHeight;
        var w = _fitW * _zoom;
        var h = _fitH * _zoom;
        // Each axis is handled on its own. An image no wider than the stage is centered; a wider
        // one may move only between stageW − w and 0, so no gap shows at its edges. Example: w =
        // 1600 on an 800 stage limits X to [−800, 0].
        _offset.X = w <= stageW ? (stageW - w) / 2 : Math.Min(0, Math.Max(stageW - w, _offset.X));
        _offset.Y = h <= stageH ? (stageH - h) / 2 : Math.Min(0, Math.Max(stageH - h, _offset.Y));
    }

    private void Apply()
    {
        _scale.ScaleX = _zoom;
        _scale.ScaleY = _zoom;
        _pan.X = _offset.X;
        _pan.Y = _offset.Y;
        // ZoomChanged is raised on every Apply, including from Fit, Clear and each drag move, even
        // when the zoom value has not changed.
        _stage.Cursor = IsZoomed ? Cursors.SizeAll : Cursors.Hand;
        ZoomChanged?.Invoke(_zoom);
    }
}
