/*
 * A WPF panel for manual image cutouts. It loads one picture two ways: as an SKBitmap, which the
 * cut runs on and which is sampled for colours, and as a BitmapSource, which is shown on screen.
 * In Select mode a left-button drag over the Overlay records a trail of points in image pixels,
 * and releasing the button runs ManualCut.Compose to build a preview. In Color mode an eyedropper
 * click fills the colour box and runs the cut at once. OnUseResult swaps the
 * transparent-background result in as the new source and pushes the old one onto _undoStack, so
 * cuts can be chained; OnUndoStep and OnResetCut walk that stack back. _scale, set in
 * UpdateDisplay, links the pixel space used by the trail, hit tests and geometry to the on-screen
 * overlay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SkiaSharp;
using JallaVo.Controls;
using JallaVo.Core;
using static JallaVo.Core.ManualCut;

namespace JallaVo.Tools;

public partial class ImageCutoutManualControl : UserControl
{
    /// <summary>
    /// Lower-case file extensions accepted by LoadImage and OnDrop; Path.GetExtension output is
    /// lower-cased before the lookup, so ".PNG" also matches.
    /// </summary>
    private static readonly string[] _exts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };

    /// <summary>
    /// Bitmap the cut runs on; ToImagePoint also samples eyedropper colours from it. This control
    /// owns it and disposes it when it is replaced, unless it was pushed onto _undoStack.
    /// </summary>
    private SKBitmap? _src;
    /// <summary>
    /// The WPF image shown for the current source, kept with the bitmap so an undo step can restore
    /// both together.
    /// </summary>
    private BitmapSource? _srcDisplay;
    private string? _srcPath;
    /// <summary>
    /// Pixel size of _src, cached for the display scaling and for the bounds check in ToImagePoint.
    /// </summary>
    private int _srcW, _srcH;

    private CutMode _mode = CutMode.Select;
    /// <summary>
    /// Latest preview from Compose; null means no result, which hides the result pane and disables
    /// saving and "use result".
    /// </summary>
    private Result? _result;

    /// <summary>画布显示缩放，等于视图里原图边长 ÷ 图片像素数。</summary>
    private double _scale = 1;
    /// <summary>按住左键拖出的选区点（图片像素坐标）。</summary>
    private readonly List<(float X, float Y)> _trail = new();
    /// <summary>保留最初原图，支持连续继续抠图后整体重置。</summary>
    private readonly List<SourceState> _undoStack = new();
    /// <summary>
    /// One earlier source: the SkiaSharp bitmap and its matching display image, restored as a pair.
    /// </summary>
    private sealed record SourceState(SKBitmap Bitmap, BitmapSource Display);
    /// <summary>
    /// True only between a left press in Select mode and its release or lost capture.
    /// </summary>
    private bool _drawing;
    /// <summary>
    /// Stays false until the constructor has set its defaults, so handlers raised during
    /// InitializeComponent or that setup return early.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// Set while OnModeChecked flips the two mode buttons itself, so the Checked events those
    /// changes raise are ignored.
    /// </summary>
    private bool _syncingMode;
    private bool _sideBySide;
    /// <summary>
    /// Narrowest width each pane may have side by side; below it ApplyPaneLayout stacks the panes.
    /// </summary>
    private const double MinPaneWidth = 258;
    private const double PaneGap = 10;
    /// <summary>
    /// Clamp range, in device pixels, for the preview size PreviewSide passes to Compose.
    /// </summary>
    private const int PreviewMinSide = 1280;
    private const int PreviewMaxSide = 2048;
    /// <summary>选区面积闸值：按住点按一下不算作圈选，避免误触就开抠。</summary>
    private const double MinSelectionArea = 25;

    public ImageCutoutManualControl()
    {
        // Defaults are set after InitializeComponent, while _uiReady is still false;
        // UpdateToleranceText is then called explicitly so the label shows the starting value.
        InitializeComponent();
        ColorBox.Text = "#ffffff";          // 只动文字源，色块自动跟随
        ToleranceSlider.Value = 30;         // 现在 RangeBase.Value 是 double，直接传 30
        _uiReady = true;
        UpdateToleranceText();
        // Resizing the source host recomputes _scale and the overlay; resizing the result box
        // refits the preview.
        SrcHost.SizeChanged += (_, _) => UpdateDisplay();
        ResultBox.SizeChanged += (_, _) => FitResult();
        // If capture is lost in mid-drag (focus change, another capture), drawing stops so a later
        // move adds no points to the old trail.
        Overlay.LostMouseCapture += (_, _) => _drawing = false;
        UpdateUiState();
        // 背景换色：量器只挂在导入页与主窗口，这里手动挂一份。
        BackdropSetting.Attach(BackdropCtl, this);
        // Passes a check for whether an image is loaded, plus RestoreLastSelection as the callback
        // that reloads the remembered file.
        SelectionRestore.Attach(this,
            () => _src != null,
            RestoreLastSelection);
    }

    /// <summary>切到这个面板时，如果上个抠图任务留下了主页图库选择，把那张
    /// 图放进编辑区。</summary>
    private void RestoreLastSelection()
    {
        // Only the first remembered image is used, because this panel edits one picture at a time.
        var sel = LastSelection.GetImages();
        if (sel.Count > 0) LoadImage(sel[0]);
    }

    // -------------------------------------------------------------------
    // 载入原图
    // -------------------------------------------------------------------

    private void OnPick(object? sender, RoutedEventArgs e)
    {
        // The filter lists the same extensions as _exts; the "all files" choice still goes through
        // the extension check in LoadImage.
        var dialog = new OpenFileDialog
        {
            Title = "选择图片",
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|所有文件|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        LoadImage(dialog.FileName);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; the extension check waits until the drop.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        // Takes the first dropped path that exists and has a supported extension; the other
        // dropped files are ignored.
        var first = files.FirstOrDefault(p => File.Exists(p) &&
            _exts.Contains(Path.GetExtension(p).ToLowerInvariant()));
        if (first != null) LoadImage(first);
    }

    private void LoadImage(string path)
    {
        // Checks the extension before decoding, so an unsupported file leaves the current image
        // and undo layers untouched.
        if (!_exts.Contains(Path.GetExtension(path).ToLowerInvariant()))
        {
            StatusText.Text = "只支持 PNG / JPG / BMP / GIF / WEBP / TIFF";
            return;
        }
        // SKBitmap.Decode returns null when it cannot decode the file; in that case the previous
        // image also stays loaded.
        var bmp = SKBitmap.Decode(path);
        if (bmp == null)
        {
            StatusText.Text = "打不开这张图：" + Path.GetFileName(path);
            return;
        }
        // A new image starts a new chain: the current bitmap and every stacked layer are disposed
        // before the stack is emptied.
        _src?.Dispose();
        foreach (var state in _undoStack) state.Bitmap.Dispose();
        _undoStack.Clear();
        _src = bmp;
        _srcPath = path;
        // 记住本次选中的文件；每次载入都会替换。
        LastSelection.SetImages(new[] { path });
        _srcW = bmp.Width;
        _srcH = bmp.Height;

        // The on-screen copy comes from a separate decode through PixelIo, so SourceImage shows
        // its own BitmapSource, not a conversion of _src.
        var display = PixelIo.Decode(path);
        _srcDisplay = display;
        SourceImage.Source = display;
        ThumbImage.Source = display;
        UpdateSourceLabel();
        FileChip.Visibility = Visibility.Visible;
        ImageHost.Visibility = Visibility.Visible;
        SrcEmpty.Visibility = Visibility.Collapsed;

        // The selection and any earlier result belong to the old image and are cleared before the
        // view is rebuilt.
        ClearSelection();
        ResultImage.Source = null;
        ResultHost.Visibility = Visibility.Collapsed;
        OutEmpty.Visibility = Visibility.Visible;
        _result = null;

        StatusText.Text = _mode == CutMode.Select
            ? "在原图上按住左键拖动圈选，松开即完成"
            : "点「吸管」在原图上取色，或直接填颜色后点「开始抠图」";
        // UpdateDisplay comes before UpdateUiState so _scale matches the new image before anything
        // draws on the overlay.
        UpdateDisplay();
        UpdateUiState();
    }

    private void OnRemoveFile(object? sender, RoutedEventArgs e)
    {
        // Same disposal as LoadImage, but the control then returns to its empty state;
        // ApplyPaneLayout falls back to stacked panes when _src is null.
        _src?.Dispose();
        foreach (var state in _undoStack) state.Bitmap.Dispose();
        _undoStack.Clear();
        _src = null;
        _srcDisplay = null;
        _srcPath = null;
        SourceImage.Source = null;
        ThumbImage.Source = null;
        FileChip.Visibility = Visibility.Collapsed;
        ImageHost.Visibility = Visibility.Collapsed;
        SrcEmpty.Visibility = Visibility.Visible;
        ResultImage.Source = null;
        ResultHost.Visibility = Visibility.Collapsed;
        OutEmpty.Visibility = Visibility.Visible;
        _result = null;
        ClearSelection();
        StatusText.Text = "先上传图片";
        ApplyPaneLayout();
        UpdateUiState();
    }

    private void UpdateSourceLabel()
    {
        if (_srcPath == null) { FileName.Text = ""; return; }
        var name = Path.GetFileName(_srcPath);
        // After one or more cuts the label shows the layer count; the size shown is that of the
        // current layer.
        FileName.Text = _undoStack.Count == 0
            ? $"{name} · {_srcW}×{_srcH}"
            : $"{name} · 已抠 {_undoStack.Count} 次 · {_srcW}×{_srcH}";
    }

    // -------------------------------------------------------------------
    // 模式切换与背景
    // -------------------------------------------------------------------

    private void OnModeChecked(object? sender, RoutedEventArgs e)
    {
        // Both mode buttons share this handler; the Tag "select" decides the mode and any other
        // Tag means Color.
        if (!_uiReady || _syncingMode) return;
        if (sender is not ToggleButton source) return;
        _syncingMode = true;
        var isSelect = source.Tag as string == "select";
        // Sets the pair by hand so exactly one stays checked; _syncingMode makes the events this
        // raises return early.
        ModeSelect.IsChecked = isSelect;
        ModeColor.IsChecked = !isSelect;
        _syncingMode = false;
        _mode = isSelect ? CutMode.Select : CutMode.Color;
        SelectPanel.Visibility = isSelect ? Visibility.Visible : Visibility.Collapsed;
        ColorPanel.Visibility = isSelect ? Visibility.Collapsed : Visibility.Visible;
        // The eyedropper is switched off on every mode change, so an old eyedropper state never
        // makes a click in Color mode cut at once.
        EyedropperSwitch.IsChecked = false;
        // Leaving Select drops the trail, so Color mode never passes stale points to Compose;
        // entering Select just redraws.
        if (!isSelect) ClearSelection();
        else UpdateOverlay();
        StatusText.Text = isSelect
            ? "在原图上按住左键拖动圈选，松开即完成"
            : "点「吸管」在原图上取色，或直接填颜色后点「开始抠图」";
        UpdateUiState();
    }

    private void OnBgChecked(object? sender, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        if (sender is not ToggleButton source) return;
        // The four backdrop toggles behave like radio buttons: the clicked one stays and the other
        // three are unchecked here.
        foreach (var radio in new[] { BgTransparent, BgBlack, BgWhite, BgCustom })
            if (!ReferenceEquals(radio, source)) radio.IsChecked = false;
        CustomBgSwatch.Visibility = ReferenceEquals(source, BgCustom) ? Visibility.Visible : Visibility.Collapsed;
        // 已有结果时改背景，立刻重做一遍方便直接看效果。
        if (_result != null) OnProcess(this, new RoutedEventArgs());
    }

    /// <summary>抠图用到的色值：点击色块和输入框同步。</summary>
    private void OnPickColor(object? sender, MouseButtonEventArgs e)
    {
        // 打开色轮当前值：取文本框里的颜色；文本框非法就退回白色
        var current = NumIcon.ParseColor(ColorBox.Text) ?? SKColors.White;
        // The wheel starts from the colour in the text box; writing the pick back to ColorBox
        // updates the swatch through OnColorTextChanged.
        var picked = Controls.ColorWheelDialog.Pick(Window.GetWindow(this),
            System.Windows.Media.Color.FromRgb(current.Red, current.Green, current.Blue));
        if (!picked.HasValue) return;
        ColorBox.Text = $"#{picked.Value.R:x2}{picked.Value.G:x2}{picked.Value.B:x2}";
    }

    private void OnPickCustomBg(object? sender, MouseButtonEventArgs e)
    {
        // 色轮总从白色开始
        var current = NumIcon.ParseColor("#ffffff")!.Value;
        // The pick only changes the swatch brush; ReadOptions later reads the backdrop colour back
        // from that brush.
        var picked = Controls.ColorWheelDialog.Pick(Window.GetWindow(this),
            System.Windows.Media.Color.FromRgb(current.Red, current.Green, current.Blue));
        if (!picked.HasValue) return;
        CustomBgSwatch.Background = new SolidColorBrush(picked.Value);
        if (_result != null) OnProcess(this, new RoutedEventArgs());
    }

    private void OnColorTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!_uiReady) return;
        // Text that does not parse leaves the swatch as it was, so half-typed colours do not
        // flicker.
        if (NumIcon.ParseColor(ColorBox.Text) is { } c)
            ColorSwatch.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue));
    }

    private void OnToleranceChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateToleranceText();

    private void UpdateToleranceText()
    {
        if (!_uiReady) return;
        // The slider value is a double and is rounded only for display; ReadOptions passes the raw
        // value.
        ToleranceText.Text = Math.Round(ToleranceSlider.Value).ToString();
    }

    private void OnEyedropperToggled(object? sender, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        StatusText.Text = EyedropperSwitch.IsChecked == true
            ? "吸管已启用：在原图上单击取色并立即抠图"
            : "可直接填颜色后点「开始抠图」";
    }

    // 单击：Select 下按住左键就是开始圈选、松开就是算完成，这里只记起点。
    // Color 且吸管打开时取色并立即抠图；吸管没开时属于无效点击，一律丢掉。
    private void OnCanvasDown(object sender, MouseButtonEventArgs e)
    {
        if (_src == null || e.ChangedButton != MouseButton.Left) return;
        // ToImagePoint returns null outside the image, such as the spare space around it, so those
        // clicks do nothing.
        var point = ToImagePoint(e);
        if (point == null) return;

        if (_mode == CutMode.Color)
        {
            if (EyedropperSwitch.IsChecked != true) return;   // 没开吸管就是误点
            // The sampled pixel becomes a lower-case "#rrggbb" string, and the cut runs right away
            // with it.
            var (_, r, g, b) = point.Value;
            ColorBox.Text = $"#{r:x2}{g:x2}{b:x2}";
            OnProcess(this, new RoutedEventArgs());
            return;
        }

        _drawing = true;
        // A new press always starts a new trail; any earlier selection is dropped.
        _trail.Clear();
        _trail.Add(point.Value.Pos);
        // Capturing the mouse keeps move and up events coming to the overlay even when the pointer
        // leaves it, so a drag off the image still ends in OnCanvasUp.
        Overlay.CaptureMouse();
        e.Handled = true;
        UpdateOverlay();
        UpdateUiState();
    }

    // Select：按住左键拖过的点都记下来当成选区，松开就是圈好了。
    // Color 模式下拖动什么也不做。
    private void OnCanvasMove(object sender, MouseEventArgs e)
    {
        if (_src == null || !_drawing || _mode != CutMode.Select) return;
        var point = ToImagePoint(e);
        if (point == null) return;

        // 离上一个点不到 2 像素就不补点。
        var (pos, _, _, _) = point.Value;
        // Distances are compared in image pixels, not screen pixels: a move of dx=1, dy=1 gives 2
        // < 4 and is skipped, while dx=2, dy=0 gives 4 and is kept.
        var (lx, ly) = _trail[^1];
        var dx = pos.X - lx;
        var dy = pos.Y - ly;
        if (dx * dx + dy * dy < 4) return;                // 两个采样点非常近，不值得为此重绘一遍蚂蚁线
        _trail.Add(pos);
        UpdateOverlay();
    }

    // 释放：只拖了一点点（闸值以下）就当成误触，选区清空，保持「圈出来才生效」的契约。
    private void OnCanvasUp(object sender, MouseButtonEventArgs e)
    {
        if (!_drawing) return;
        _drawing = false;
        // Capture is released after _drawing is cleared, so the LostMouseCapture handler this
        // triggers finds nothing left to reset.
        if (Overlay.IsMouseCaptured) Overlay.ReleaseMouseCapture();
        e.Handled = true;

        // A press with almost no drag is rejected. A 4×4 square traced at its corners has an area
        // of 16 square image pixels, which is under 25, so the trail is cleared and no cut runs.
        if (_trail.Count < 3 || SelectionArea() < MinSelectionArea)
        {
            _trail.Clear();
            UpdateOverlay();
            UpdateUiState();
            StatusText.Text = "圈选范围太小了：按住左键拖出一个圈再松开";
            return;
        }

        // A valid selection runs the cut straight away; the trail is kept so later backdrop
        // changes can re-run with it.
        OnProcess(this, new RoutedEventArgs());
    }

    /// <summary>选区面积的无符号值，用来判定误触。鞋带公式：多边形向量叉积累加除以 2 就是面积。</summary>
    private double SelectionArea()
    {
        if (_trail.Count < 3) return 0;
        double sum = 0;
        for (var i = 0; i < _trail.Count; i++)
        {
            var (ax, ay) = _trail[i];
            // The modulo wraps the last point back to the first, so the open trail is measured as
            // a closed polygon. Example: (0,0),(10,0),(10,10),(0,10) gives terms 0+100+100+0=200,
            // so the area is 100.
            var (bx, by) = _trail[(i + 1) % _trail.Count];
            sum += (double)ax * by - (double)bx * ay;
        }
        return Math.Abs(sum) / 2;
    }

    private void OnClearSelection(object sender, RoutedEventArgs e)
    {
        ClearSelection();
        UpdateUiState();
    }

    private void ClearSelection()
    {
        _drawing = false;
        _trail.Clear();
        UpdateOverlay();
    }

    /// <summary>
    /// Returns the live trail list, not a copy, so changes to the list also show up in what the
    /// caller holds.
    /// </summary>
    private List<(float X, float Y)> OpenPoints() => _trail;

    /// <summary>鼠标位置（Overlay 坐标）按显示缩放换算成图片像素坐标，并取该像素的颜色。
    /// SkiaSharp 的 X 轴朝右、Y 轴朝下，和 WPF 画布同向，不用翻转。</summary>
    private (
        (float X, float Y) Pos,
        byte ColorR,
        byte ColorG,
        byte ColorB)? ToImagePoint(MouseEventArgs e)
    {
        // _scale is 1 until UpdateDisplay has measured the host; the check also covers a scale of
        // zero or less.
        if (_src == null || _scale <= 0) return null;
        var pos = e.GetPosition(Overlay);
        // Example: with _scale 0.2, an overlay position of (100, 50) maps to image pixel (500,
        // 250).
        var x = (float)(pos.X / _scale);
        var y = (float)(pos.Y / _scale);
        // The upper bounds are exclusive, so a point at exactly x = _srcW is refused before
        // GetPixel gets an out-of-range index.
        if (x < 0 || y < 0 || x >= _srcW || y >= _srcH) return null;
        // The colour comes from the pixel that contains the point; the int casts drop the
        // fraction.
        var pixel = _src.GetPixel((int)x, (int)y);
        return ((x, y), pixel.Red, pixel.Green, pixel.Blue);
    }

    private void ApplyPaneLayout()
    {
        if (_src == null || _srcW <= 0 || _srcH <= 0) { SetPaneMode(false); return; }

        // Portrait images get side-by-side panes and landscape or square ones get stacked panes.
        // The width test applies only once the grid has been measured (ActualWidth > 1). Example:
        // a width of 500 gives (500−10)/2 = 245 < 258, so the panes stack.
        var side = _srcH > _srcW;
        if (side)
        {
            var width = PaneGrid.ActualWidth;
            if (width > 1 && (width - PaneGap) / 2 < MinPaneWidth) side = false;
        }
        SetPaneMode(side);
    }

    private void SetPaneMode(bool side)
    {
        // Rebuilds only when the mode changes or the grid does not yet hold three definitions for
        // it; the count check covers the first call, when _sideBySide's default false has never
        // been built.
        if (_sideBySide == side && IsPaneModeBuilt(side)) return;
        _sideBySide = side;
        PaneGrid.RowDefinitions.Clear();
        PaneGrid.ColumnDefinitions.Clear();
        var one = new GridLength(1, GridUnitType.Star);
        var gap = new GridLength(PaneGap);
        if (side)
        {
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = one });
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = gap });
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = one });
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = one });
            // Column span is reset along with row and column so a span left over from the other
            // layout cannot carry across.
            Grid.SetRow(SrcPane, 0); Grid.SetColumn(SrcPane, 0); Grid.SetColumnSpan(SrcPane, 1);
            Grid.SetRow(ResultPane, 0); Grid.SetColumn(ResultPane, 2); Grid.SetColumnSpan(ResultPane, 1);
        }
        else
        {
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = one });
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = gap });
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = one });
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = one });
            Grid.SetRow(SrcPane, 0); Grid.SetColumn(SrcPane, 0); Grid.SetColumnSpan(SrcPane, 1);
            Grid.SetRow(ResultPane, 2); Grid.SetColumn(ResultPane, 0); Grid.SetColumnSpan(ResultPane, 1);
        }
        // Side-by-side panes are narrower, so the result actions switch to the compact arrangement
        // too.
        SetActionsCompact(side);
    }

    private bool IsPaneModeBuilt(bool side) => side ? PaneGrid.ColumnDefinitions.Count == 3 : PaneGrid.RowDefinitions.Count == 3;

    private void SetActionsCompact(bool compact)
    {
        if (compact)
        {
            // Compact mode puts the action buttons on their own row below the header, spanning
            // both columns and left-aligned, with smaller buttons.
            Grid.SetRow(ResultActions, 1); Grid.SetColumn(ResultActions, 0); Grid.SetColumnSpan(ResultActions, 2);
            ResultActions.HorizontalAlignment = HorizontalAlignment.Left;
            ResultActions.Margin = new Thickness(0, 5, 0, 0);
        }
        else
        {
            Grid.SetRow(ResultActions, 0); Grid.SetColumn(ResultActions, 1); Grid.SetColumnSpan(ResultActions, 1);
            ResultActions.HorizontalAlignment = HorizontalAlignment.Right;
            ResultActions.Margin = new Thickness(0);
        }
        var fs = compact ? 11.0 : 11.5;
        var padding = new Thickness(compact ? 7 : 9, 0, compact ? 7 : 9, 0);
        foreach (var button in new[] { UseResultBtn, UndoStepBtn, ResetCutBtn })
        {
            button.FontSize = fs; button.Padding = padding; button.Height = compact ? 24 : 26;
        }
        var gap = new Thickness(compact ? 5 : 6, 0, 0, 0);
        UndoStepBtn.Margin = gap; ResetCutBtn.Margin = gap;
    }

    private void OnPaneGridSizeChanged(object sender, SizeChangedEventArgs e) => ApplyPaneLayout();

    private void UpdateDisplay()
    {
        // Pane layout is chosen first, even with no image, because the split changes the size of
        // SrcHost measured next.
        ApplyPaneLayout();
        if (_src == null) return;
        var availW = SrcHost.ActualWidth;
        var availH = SrcHost.ActualHeight;
        // A host only a couple of pixels wide has not been laid out yet; scaling then would give a
        // tiny _scale, so it waits for the next SizeChanged.
        if (availW <= 2 || availH <= 2) return;

        // Fits the whole image into the host with no crop. Example: a 4000×3000 image in an
        // 800×800 host gives min(0.2, 0.267) = 0.2, so ImageHost becomes 800×600.
        _scale = Math.Min(availW / _srcW, availH / _srcH);
        ImageHost.Width = Math.Max(1, Math.Round(_srcW * _scale));
        ImageHost.Height = Math.Max(1, Math.Round(_srcH * _scale));
        UpdateOverlay();
    }

    /// <summary>抠图结果预览边长（传给 ManualCut.Compose）：取结果框宽、高按屏幕 DPI
    /// 换算成像素后的较大值，夹在 1280 到 2048 之间。</summary>
    private int PreviewSide()
    {
        // The result box size is in device-independent units; multiplying by the DPI scale gives
        // device pixels. Example: 600×400 at 1.5 gives 900, which clamps up to 1280.
        var dpi = VisualTreeHelper.GetDpi(this);
        var w = ResultBox.ActualWidth * dpi.DpiScaleX;
        var h = ResultBox.ActualHeight * dpi.DpiScaleY;
        return (int)Math.Clamp(Math.Ceiling(Math.Max(w, h)), PreviewMinSide, PreviewMaxSide);
    }

    private void FitResult()
    {
        if (_result == null) return;
        var availW = ResultBox.ActualWidth;
        var availH = ResultBox.ActualHeight;
        if (availW <= 2 || availH <= 2) return;
        // Same fit-inside rule as UpdateDisplay, using the preview's own pixel size, so it holds
        // whatever side length Compose picked.
        var scale = Math.Min(availW / _result.Width, availH / _result.Height);
        ResultHost.Width = Math.Max(1, Math.Round(_result.Width * scale));
        ResultHost.Height = Math.Max(1, Math.Round(_result.Height * scale));
    }

    // -------------------------------------------------------------------
    // 画布叠加层（选区）
    // -------------------------------------------------------------------

    private void UpdateOverlay()
    {
        // The overlay is rebuilt from nothing on every call: first the fill, then the outline,
        // then the dashed closing line.
        Overlay.Children.Clear();
        // The cut counter is written before the null check so it also clears when no image is
        // loaded.
        PointCount.Text = _undoStack.Count > 0 ? $"已抠 {_undoStack.Count} 次" : "";
        if (_src == null) return;

        var pts = _trail;
        // A single point has nothing to draw, and in Color mode no selection is drawn at all.
        if (pts.Count >= 2 && _mode == CutMode.Select)
        {
            // 圈出来的区域铺一层柔和高亮，让用户看得到「会保留哪一块」；就一条开口折线时没有面可铺
            if (pts.Count >= 3)
            {
                // The fill uses the closed geometry, so the shaded area matches the region the cut
                // keeps once the trail is closed.
                var fill = GeometryFrom(pts, true);
                if (fill != null)
                {
                    Overlay.Children.Add(new System.Windows.Shapes.Path
                    {
                        Data = fill,
                        Fill = (Brush)FindResource("AccentSoftBrush"),
                        Opacity = 0.55,
                        IsHitTestVisible = false,
                    });
                }
            }
            // The outline is left open; the closing edge is drawn separately as the dashed line
            // below.
            var outline = GeometryFrom(pts);
            if (outline != null)
            {
                Overlay.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = outline,
                    Stroke = (Brush)FindResource("AccentBrush"),
                    StrokeThickness = 2.5f,
                    StrokeLineJoin = PenLineJoin.Round,
                    IsHitTestVisible = false,
                });
            }
            // 从终点拉一条虚线回起点，提示「松开就会自动闭合」——画成闭合路径的话那条边就是
            // 路径里本来的直线边，用户反而看不出哪里是免费加出来的。终点和起点重合时跳过。
            var start = pts[0];
            var end = pts[^1];
            if (pts.Count >= 3 &&
                (start.X != end.X || start.Y != end.Y))
            {
                // Line has no transform, so the image-pixel points are multiplied by _scale here,
                // whereas the paths get theirs from GeometryFrom.
                Overlay.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = end.X * _scale,
                    Y1 = end.Y * _scale,
                    X2 = start.X * _scale,
                    Y2 = start.Y * _scale,
                    Stroke = (Brush)FindResource("AccentBrush"),
                    StrokeThickness = 2.5f,
                    StrokeDashArray = new DoubleCollection { 3, 2 },
                    IsHitTestVisible = false,
                });
            }
        }

        PointHint.Text = _drawing
            ? "正在圈选…松开左键即完成"
            : "按住左键在原图上拖动圈选，松开即完成抠图";
    }

    /// <summary>把选区点生成 Overlay 坐标下的几何。<paramref name="close"/> 为真时图形闭合并填充。
    /// 路径命令由 <see cref="RustApi.BuildCutPath"/> 生成，再按显示缩放放大。</summary>
    private Geometry? GeometryFrom(List<(float X, float Y)> pts, bool close = false)
    {
        // BuildCutPath receives image-pixel points and returns commands in the same space; no
        // commands means no figure is drawn.
        var cmds = RustApi.BuildCutPath(pts, close);
        if (cmds == null || cmds.Count == 0) return null;
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            var inFigure = false;
            foreach (var c in cmds)
            {
                switch (c.Type)
                {
                    // Command types are 0 move, 1 line, 2 quadratic, 3 close; BeginFigure's
                    // isFilled and isClosed both follow the close flag.
                    case 0: // move
                        ctx.BeginFigure(new System.Windows.Point(c.X1, c.Y1), close, close);
                        inFigure = true;
                        break;
                    case 1: // line
                        // Segments that come before any move have no figure to join and are
                        // skipped, as is a close command.
                        if (inFigure) ctx.LineTo(new System.Windows.Point(c.X1, c.Y1), true, false);
                        break;
                    case 2: // quad
                        if (inFigure) ctx.QuadraticBezierTo(new System.Windows.Point(c.X1, c.Y1), new System.Windows.Point(c.X2, c.Y2), true, false);
                        break;
                    case 3: // close
                        if (inFigure) ctx.Close();
                        break;
                }
            }
        }
        // One ScaleTransform maps the whole geometry from image pixels to overlay units, so the
        // points themselves are never rescaled.
        geometry.Transform = new ScaleTransform(_scale, _scale);
        // Frozen geometry cannot change after it is added to a Path.
        geometry.Freeze();
        return geometry;
    }

    // -------------------------------------------------------------------
    // 执行 / 保存
    // -------------------------------------------------------------------

    private Options ReadOptions() => new()
    {
        Mode = _mode,
        Color = ColorBox.Text,
        Tolerance = ToleranceSlider.Value,
        Bg = BgBlack.IsChecked == true ? Backdrop.Black
             : BgWhite.IsChecked == true ? Backdrop.White
             : BgCustom.IsChecked == true ? Backdrop.Custom
             : Backdrop.Transparent,
        CustomBg = (CustomBgSwatch.Background as SolidColorBrush)?.Color is { } cb ? $"#{cb.R:x2}{cb.G:x2}{cb.B:x2}{cb.A:x2}" : "#ffffff",
    };

    /// <summary>
    /// Shared by the button, mouse release, eyedropper, backdrop changes and the snapshot helper;
    /// each sets _result or explains in the status line why it did not.
    /// </summary>
    private void OnProcess(object? sender, RoutedEventArgs e)
    {
        if (_src == null) { StatusText.Text = "请先上传图片"; return; }
        var pts = OpenPoints();
        // Select mode needs at least three points to enclose an area. In Color mode the trail is
        // passed as it is, and it is empty after a switch to Color.
        if (_mode == CutMode.Select && pts.Count < 3)
        {
            StatusText.Text = "请先按住左键在原图上拖出要保留的区域";
            return;
        }
        try
        {
            // The preview size comes from PreviewSide, so previews stay between 1280 and 2048
            // pixels on their longer side.
            _result = ManualCut.Compose(_src, ReadOptions(), pts, PreviewSide(), false);
        }
        catch (InvalidOperationException)
        {
            throw;        // Rust 核不可用属代码缺陷，照出来
        }
        catch (Exception ex)          // 路径无效 / 色值不合法 / 选区点不够等临界失败
        {
            StatusText.Text = "抠图失败：" + ex.Message;
            return;
        }

        ResultImage.Source = _result.Preview;
        ResultHost.Visibility = Visibility.Visible;
        OutEmpty.Visibility = Visibility.Collapsed;
        FitResult();
        StatusText.Text = $"抠图完成 · 保留 {_result.KeptPercent}%";
        UpdateUiState();
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (_src == null || _result == null) return;
        // 保存时预览边长传 0，按原图尺寸出结果（不像预览那样夹到 2048）。
        Result result;
        try
        {
            // The last argument is true here and false for the preview; Save reads the PNG bytes
            // from this result.
            result = ManualCut.Compose(_src, ReadOptions(), OpenPoints(), 0, true);
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex) { StatusText.Text = "抠图失败：" + ex.Message; return; }
        // The default file name follows the source path; with no path it is "image.png".
        var fileName = Path.GetFileName(_srcPath ?? "image.png");
        var target = ExportTarget.SinglePath(_srcPath, fileName, ".png",
            "保存抠图结果", "PNG 图片|*.png");
        // A null target means no file was chosen, so nothing is written.
        if (target == null) return;
        try
        {
            PixelIo.WriteAllBytes(target, result.Png);
            StatusText.Text = "已保存：" + Path.GetFileName(target);
        }
        catch (Exception ex)
        {
            StatusText.Text = "保存失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Copies the current options but forces a transparent backdrop, so a new layer keeps real
    /// alpha whatever backdrop the preview uses.
    /// </summary>
    private Options CutOptionsTransparent()
    {
        var opts = ReadOptions();
        return new Options
        {
            Mode = opts.Mode,
            Color = opts.Color,
            Tolerance = opts.Tolerance,
            Bg = Backdrop.Transparent,
            CustomBg = opts.CustomBg,
        };
    }

    private void OnUseResult(object? sender, RoutedEventArgs e)
    {
        if (_src == null || _result == null) return;

        // 用透明背景重跑一遍抠图，得到的像素直接转 BitmapSource 当成新原图，
        // 不经过 PNG 编码/解码。
        (byte[] pixels, int width, int height, double keptPercent) composed;
        try
        {
            // Full size (0) BGRA bytes; the same buffer fills both the SkiaSharp bitmap and the
            // WPF image below.
            composed = ManualCut.ComposeBgra(_src, CutOptionsTransparent(), OpenPoints(), 0);
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex)
        {
            StatusText.Text = "抠图失败：" + ex.Message;
            return;
        }

        // Unpremultiplied BGRA8888 matches the layout copied in; the buffer must hold width ×
        // height × 4 bytes.
        var skBitmap = new SKBitmap(new SKImageInfo(composed.width, composed.height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        Marshal.Copy(composed.pixels, 0, skBitmap.GetPixels(), composed.pixels.Length);
        // The stride is width × 4 bytes per BGRA row; the WPF copy is built from the same bytes
        // and frozen.
        var bitmapSource = BitmapSource.Create(
            composed.width, composed.height, 96, 96,
            PixelFormats.Bgra32, null, composed.pixels, composed.width * 4);
        bitmapSource.Freeze();

        // 把当前原图列入可撤销运行栈，再把结果当成新原图
        if (_srcDisplay != null)
            _undoStack.Add(new SourceState(_src, _srcDisplay));
        _src = skBitmap;
        _srcDisplay = bitmapSource;
        _srcW = skBitmap.Width;
        _srcH = skBitmap.Height;
        ApplySourceToView();
        StatusText.Text = $"已把结果设为新原图（第 {_undoStack.Count} 层），可以继续圈选";
    }

    private void OnUndoStep(object? sender, RoutedEventArgs e)
    {
        if (_undoStack.Count == 0) return;
        // Pops the newest layer; the current bitmap is disposed because nothing else refers to it.
        var previous = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        _src?.Dispose();
        _src = previous.Bitmap;
        _srcDisplay = previous.Display;
        _srcW = previous.Bitmap.Width;
        _srcH = previous.Bitmap.Height;
        ApplySourceToView();
        StatusText.Text = _undoStack.Count == 0
            ? "已退回最初上传的图"
            : $"已退回到第 {_undoStack.Count} 层";
    }

    private void OnResetCut(object? sender, RoutedEventArgs e)
    {
        if (_src == null) return;
        if (_undoStack.Count > 0)
        {
            var first = _undoStack[0];
            // Index 0 is the loaded image and is kept; every later layer and the current bitmap
            // are disposed.
            for (var state = 1; state < _undoStack.Count; state++)
                _undoStack[state].Bitmap.Dispose();
            _undoStack.Clear();
            _src?.Dispose();
            _src = first.Bitmap;
            _srcDisplay = first.Display;
            _srcW = first.Bitmap.Width;
            _srcH = first.Bitmap.Height;
            StatusText.Text = "已重置为最初上传的图";
        }
        else StatusText.Text = "已经是原图了";
        // Runs even with no layers, so a reset still clears the selection and the result.
        ApplySourceToView();
    }

    private void ApplySourceToView()
    {
        // Each source swap (use result, undo, reset) passes through here: it clears the selection
        // and the result, then rescales to the new size.
        SourceImage.Source = _srcDisplay;
        ThumbImage.Source = _srcDisplay;
        FileChip.Visibility = Visibility.Visible;
        ImageHost.Visibility = Visibility.Visible;
        SrcEmpty.Visibility = Visibility.Collapsed;
        UpdateSourceLabel();
        ClearSelection();
        _result = null;
        ResultImage.Source = null;
        ResultHost.Visibility = Visibility.Collapsed;
        OutEmpty.Visibility = Visibility.Visible;
        UpdateDisplay();
        UpdateUiState();
    }

    private void UpdateUiState()
    {
        var hasSource = _src != null;
        // The cut can always be started once an image is loaded; OnProcess reports a missing
        // selection itself.
        ProcessBtn.IsEnabled = hasSource;
        SaveBtn.IsEnabled = hasSource && _result != null;
        ClearSelBtn.IsEnabled = _trail.Count > 0;
        UseResultBtn.IsEnabled = hasSource && _result != null;
        UndoStepBtn.IsEnabled = _undoStack.Count > 0;
        // Reset is enabled whenever there is anything to discard: stacked layers, a result or a
        // trail.
        ResetCutBtn.IsEnabled = hasSource && (_undoStack.Count > 0 || _result != null || _trail.Count > 0);

        if (!hasSource) { InfoText.Text = "就绪"; return; }
        var bg = BgBlack.IsChecked == true ? "黑色"
            : BgWhite.IsChecked == true ? "白色"
            : BgCustom.IsChecked == true ? "自定义" : "透明";
        var ledger = _undoStack.Count > 0 ? $" · 已继续 {_undoStack.Count} 次" : "";
        // A colour that fails to parse leaves the #rrggbb placeholders empty in the summary.
        var cutColor = NumIcon.ParseColor(ColorBox.Text);
        InfoText.Text = _result != null
            ? $"{_srcW}×{_srcH} · 背景 {bg} · 保留占比 {_result.KeptPercent}% · " +
              $"{(_mode == CutMode.Select ? "选区抠图" : $"指定颜色 #{cutColor?.Red:x2}{cutColor?.Green:x2}{cutColor?.Blue:x2}")}{ledger}"
            : $"{Path.GetFileName(_srcPath)} · {_srcW}×{_srcH} · {(_mode == CutMode.Select ? "选区抠图" : "指定颜色")}{ledger}";
    }

    /// <summary>量器截图专用：载入 <paramref name="path"/>，摆四个点做选区并直接抠一遍。</summary>
    internal void PrepareForSnapshot(string path)
    {
        LoadImage(path);
        // The layout pass gives SrcHost real sizes, so UpdateDisplay can set _scale before the
        // overlay is drawn.
        UpdateLayout();
        UpdateDisplay();
        // 四个点在原图像素坐标系里算：选区外面的内容会整块抠掉，截图里才看得出这页是干什么的。
        var w = (float)_srcW;
        var h = (float)_srcH;
        _trail.Clear();
        _trail.Add((w * 0.22f, h * 0.18f));
        _trail.Add((w * 0.78f, h * 0.26f));
        _trail.Add((w * 0.72f, h * 0.82f));
        _trail.Add((w * 0.28f, h * 0.76f));
        UpdateOverlay();
        UpdateUiState();
        // This calls OnProcess directly, bypassing OnCanvasUp and its minimum-area check.
        OnProcess(this, new RoutedEventArgs());
    }
}
