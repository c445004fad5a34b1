/*
 * Hosts an image cutout tool that separates the kept part of a picture from its background and
 * shows the result over a transparent, black, white or custom backdrop. A loaded file is decoded
 * twice: once as an SKBitmap that ImageCutout processes, and once as a BitmapSource for display.
 * Auto mode works from threshold and minimum-area sliders. Click mode also needs background seed
 * points, which are stored in source pixel coordinates and mapped to the screen through _scale.
 * OnProcess builds a preview into _result, OnSave recomputes the cutout with a true last argument
 * and writes its PNG bytes, and OnUseResult turns the cutout into the new source while pushing the
 * old one onto _undoStack for OnUndoStep and OnResetCut.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JallaVo.Controls;
using JallaVo.Core;
using SkiaSharp;

namespace JallaVo.Tools;

/// <summary>图片抠图：从一张图里剪出要的部分，背景换成透明 / 黑色 / 纯白 / 自定义颜色。</summary>
public partial class ImageCutoutControl : UserControl
{
    /// <summary>
    /// Pairs a processing bitmap with its matching display image, so an undo restores both
    /// together.
    /// </summary>
    sealed record SourceState(SKBitmap Bitmap, BitmapSource Display);

    /// <summary>
    /// Lowercase extensions accepted by both the drop filter and LoadImage; callers lowercase the
    /// path's extension before comparing.
    /// </summary>
    static readonly string[] _exts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };

    // —— 状态 ——
    SKBitmap? _src;
    /// <summary>
    /// Display copy of _src shown in SourceImage and ThumbImage; it is replaced together with _src
    /// on every load, use-result, undo and reset.
    /// </summary>
    BitmapSource? _srcDisplay;
    /// <summary>
    /// Path of the last loaded file; it keeps pointing there after a result becomes the new source,
    /// so save dialogs and labels still use the original name.
    /// </summary>
    string? _srcPath;
    /// <summary>
    /// Cached size of _src, refreshed whenever _src is replaced; coordinate checks and layout read
    /// these instead of the bitmap.
    /// </summary>
    int _srcW, _srcH;

    /// <summary>
    /// Starts in Auto, so StatusText and UpdateOverlay assume auto until a mode toggle is checked.
    /// </summary>
    ImageCutout.CutMode _mode = ImageCutout.CutMode.Auto;
    // 背景手动点选的种子点（原图坐标，整数）
    readonly List<(int X, int Y)> _seeds = new();

    /// <summary>
    /// Cleared to null whenever the source or seeds are reset; several handlers only re-run the
    /// cutout when this is non-null.
    /// </summary>
    ImageCutout.Result? _result;          // 抠好图的缓存（预览用分辨率）
    /// <summary>
    /// Display pixels per source pixel. For example, a 4000-pixel-wide image shown 800 wide gives
    /// 0.2, and click positions are divided by it.
    /// </summary>
    double _scale = 1.0;                  // 原图 → 显示区的缩放

    // 「设为新原图」的撤回历史：每次把当前原图压栈
    readonly List<SourceState> _undoStack = new();

    /// <summary>
    /// Stays false until the constructor has set the slider defaults, so the change handlers fired
    /// by those assignments return early.
    /// </summary>
    bool _uiReady;
    /// <summary>
    /// Last layout applied by SetPaneMode: true means the two panes sit side by side in columns,
    /// false means they are stacked in rows.
    /// </summary>
    bool _sideBySide;

    /// <summary>
    /// Side-by-side needs room for two panes of this width plus PaneGap, so the grid must be at
    /// least 526 wide.
    /// </summary>
    const double MinPaneWidth = 258;
    const double PaneGap = 10;
    /// <summary>
    /// Bounds used by PreviewSide to clamp the preview's longer side.
    /// </summary>
    const int PreviewMinSide = 1280;
    const int PreviewMaxSide = 2048;

    public ImageCutoutControl()
    {
        // Must run first, since every named element used below is created by it.
        InitializeComponent();

        // 滑块初值：阈值 240 / 最小块 150 / 容差 30
        ThresholdSlider.Value = 240;
        MinAreaSlider.Value = 150;
        ToleranceSlider.Value = 30;

        // Set only after the sliders have their values, then texts are filled in one explicit
        // pass.
        _uiReady = true;
        UpdateSliderTexts();

        // 原图区大小变化 → 等比缩放 + 重绘高亮
        SrcHost.SizeChanged += (_, _) => UpdateDisplay();
        // Only re-fits an existing result; it does nothing while _result is null.
        ResultBox.SizeChanged += (_, _) => FitResult();

        UpdateUiState();
        BackdropSetting.Attach(BackdropCtl, this);

        // 回退：保存页来过就沿用；否则载入入口上次选中的图
        SelectionRestore.Attach(this, () => _src != null, RestoreLastSelection);
    }

    /// <summary>
    /// Reuses only the first image from the last selection; any others are ignored.
    /// </summary>
    void RestoreLastSelection()
    {
        var prev = LastSelection.GetImages();
        if (prev.Count > 0) LoadImage(prev[0]);
    }

    // —— 上传 ——
    void OnPick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择图片",
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|所有文件|*.*"
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog both count as
        // not true.
        if (dlg.ShowDialog() != true) return;
        LoadImage(dlg.FileName);
    }

    void OnDragOver(object sender, DragEventArgs e)
    {
        // Advertises a copy only when files are being dragged, so other data shows the no-drop
        // cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        // Takes the first dropped path that exists and has a supported extension; later files are
        // skipped.
        var f = files.FirstOrDefault(p => File.Exists(p) &&
                   _exts.Contains(Path.GetExtension(p).ToLowerInvariant()));
        if (f != null) LoadImage(f);
    }

    void LoadImage(string path)
    {
        // The extension check comes before any disposal, so an unsupported or undecodable file
        // leaves the current image and history untouched.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (!_exts.Contains(ext))
        {
            StatusText.Text = "只支持 PNG / JPG / BMP / GIF / WEBP / TIFF";
            return;
        }

        var bmp = SKBitmap.Decode(path);
        if (bmp == null)
        {
            StatusText.Text = "打不开这张图：" + Path.GetFileName(path);
            return;
        }

        // A new file starts a fresh history, so the current bitmap and every stacked bitmap are
        // disposed here.
        _src?.Dispose();
        foreach (var prev in _undoStack) prev.Bitmap.Dispose();
        _undoStack.Clear();
        _src = bmp;
        _srcPath = path;
        LastSelection.SetImages(new[] { path });
        _srcW = bmp.Width;
        _srcH = bmp.Height;

        // The display copy comes from a separate decode of the same path, independent of the Skia
        // bitmap above.
        var display = PixelIo.Decode(path);
        _srcDisplay = display;
        SourceImage.Source = display;
        ThumbImage.Source = display;
        FileName.Text = $"{Path.GetFileName(path)} · {_srcW}×{_srcH}";
        FileChip.Visibility = Visibility.Visible;
        ImageHost.Visibility = Visibility.Visible;
        SrcEmpty.Visibility = Visibility.Collapsed;

        // Seeds from the previous image would point at wrong pixels, so they are dropped along
        // with any stale result.
        ClearSeeds();
        ResultImage.Source = null;
        ResultHost.Visibility = Visibility.Collapsed;
        OutEmpty.Visibility = Visibility.Visible;
        _result = null;

        StatusText.Text = _mode == ImageCutout.CutMode.Auto
            ? "点「开始抠图」自动识别白底"
            : "在原图上点击背景处加种子点（或点「四角自动取色」）";
        // Recomputes _scale for the new size before UpdateUiState reads the state.
        UpdateDisplay();
        UpdateUiState();
    }

    void OnRemoveFile(object sender, RoutedEventArgs e)
    {
        // Releases the same bitmaps as LoadImage, then returns every pane to its empty state.
        _src?.Dispose();
        foreach (var prev in _undoStack) prev.Bitmap.Dispose();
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

        ClearSeeds();
        StatusText.Text = "先上传图片";
        // With no image, ApplyPaneLayout falls back to the stacked layout.
        ApplyPaneLayout();
        UpdateUiState();
    }

    // —— 抠图方式 ——
    bool _syncingMode; // 防止两个备选互相触发

    void OnModeChecked(object sender, RoutedEventArgs e)
    {
        // The guard returns early when the handler is re-entered by the IsChecked assignments
        // below, since checking the other toggle raises Checked again.
        if (!_uiReady || _syncingMode) return;
        if (sender is not System.Windows.Controls.Primitives.ToggleButton tb) return;
        _syncingMode = true;
        // The toggle's Tag decides the mode; any tag other than "auto" selects click mode.
        bool auto = tb.Tag as string == "auto";
        ModeAuto.IsChecked = auto;
        ModeClick.IsChecked = !auto;
        _syncingMode = false;
        _mode = auto ? ImageCutout.CutMode.Auto : ImageCutout.CutMode.Click;

        AutoPanel.Visibility = auto ? Visibility.Visible : Visibility.Collapsed;
        ClickPanel.Visibility = auto ? Visibility.Collapsed : Visibility.Visible;
        SrcCaption.Text = auto ? "原图 · 白底自动识别" : "原图 · 点击背景处加种子点";

        // Seeds only make sense in click mode, so switching either way discards them.
        ClearSeeds();
        StatusText.Text = auto
            ? "点「开始抠图」自动识别白底"
            : "在原图上点击背景处加种子点（或点「四角自动取色」）";
        UpdateUiState();
    }

    void OnBgChecked(object sender, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        if (sender is not System.Windows.Controls.Primitives.ToggleButton tb) return;
        // 单选组
        foreach (var b in new[] { BgTransparent, BgBlack, BgWhite, BgCustom })
            if (b != tb) b.IsChecked = false;
        CustomBgSwatch.Visibility = tb == BgCustom ? Visibility.Visible : Visibility.Collapsed;
        // The preview is rebuilt only if one already exists; otherwise the new backdrop is just
        // read on the next run.
        if (_result != null) OnProcess(this, new RoutedEventArgs()); // 改背景后重出预览
    }

    void OnPickCustomBg(object sender, MouseButtonEventArgs e)
    {
        // The wheel always opens on this fixed colour rather than on the swatch's current colour.
        var cur = NumIcon.ParseColor("#5F3EF8").Value;
        var picked = ColorWheelDialog.Pick(Window.GetWindow(this),
            System.Windows.Media.Color.FromRgb(cur.Red, cur.Green, cur.Blue));
        // A null return means the dialog was cancelled, and the swatch keeps its previous brush.
        if (picked == null) return;
        CustomBgSwatch.Background = new SolidColorBrush(picked.Value);
        if (_result != null) OnProcess(this, new RoutedEventArgs());
    }

    // 滑块改了就刷新旁边的数值
    void OnThresholdChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateSliderTexts();
    void OnMinAreaChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateSliderTexts();
    void OnToleranceChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateSliderTexts();

    void UpdateSliderTexts()
    {
        if (!_uiReady) return;
        // Values are rounded the same way as in ReadOptions, so the label matches what the cutout
        // uses.
        ThresholdText.Text = ((int)Math.Round(ThresholdSlider.Value)).ToString();
        MinAreaText.Text = ((int)Math.Round(MinAreaSlider.Value)).ToString();
        ToleranceText.Text = ((int)Math.Round(ToleranceSlider.Value)).ToString();
    }

    // —— 手动种子点 ——
    void OnCanvasDown(object sender, MouseButtonEventArgs e)
    {
        if (_src == null || _mode != ImageCutout.CutMode.Click) return;
        if (e.ChangedButton != MouseButton.Left) return;
        // Overlay is laid out at the same size as ImageHost, so this position is in scaled display
        // pixels.
        var p = e.GetPosition(Overlay);                  // 显示区像素（= Image 像素）
        // Maps back to source pixels. For example, with _scale 0.5 a click at (100, 40) becomes
        // seed (200, 80).
        int ix = (int)(p.X / _scale);
        int iy = (int)(p.Y / _scale);
        // Ignores clicks outside the image and the case where no valid scale has been computed
        // yet.
        if (_scale <= 0 || ix < 0 || iy < 0 || ix >= _srcW || iy >= _srcH) return;
        _seeds.Add((ix, iy));
        UpdateOverlay();
        OnProcess(this, new RoutedEventArgs());          // 加一个点就重分割
    }

    void OnUndoSeed(object sender, RoutedEventArgs e)
    {
        // Pops the most recent seed, and re-runs the cutout only if a result is already showing.
        if (_seeds.Count == 0) return;
        _seeds.RemoveAt(_seeds.Count - 1);
        UpdateOverlay();
        if (_result != null) OnProcess(this, new RoutedEventArgs());
    }

    void OnClearSeeds(object sender, RoutedEventArgs e)
    {
        ClearSeeds();
        UpdateUiState();
    }

    void ClearSeeds()
    {
        _seeds.Clear();
        UpdateOverlay();
    }

    void OnAutoSeeds(object sender, RoutedEventArgs e)
    {
        if (_src == null) { StatusText.Text = "请先上传图片"; return; }
        // Margin is 2% of the shorter side, but at least 2. A 1000×600 image gives round(12) = 12,
        // so the corners are (12,12), (987,12), (12,587) and (987,587).
        int margin = Math.Max(2, (int)Math.Round(Math.Min(_srcW, _srcH) * 0.02));
        // 四角采样点（避开边缘 2%）
        var coords = new (int x, int y)[]
        {
            (margin, margin), (_srcW - 1 - margin, margin),
            (margin, _srcH - 1 - margin), (_srcW - 1 - margin, _srcH - 1 - margin)
        };
        var cols = new (int r, int g, int b)[coords.Length];
        for (int i = 0; i < coords.Length; i++)
        {
            var c = _src.GetPixel(coords[i].x, coords[i].y);
            cols[i] = (c.Red, c.Green, c.Blue);
        }
        // 均值
        double ar = 0, ag = 0, ab = 0;
        foreach (var (r, g, b) in cols) { ar += r; ag += g; ab += b; }
        // The mean of the four corner colours is used as the background estimate.
        ar /= cols.Length; ag /= cols.Length; ab /= cols.Length;
        // 只保留与均值差异不超过容差*2 的角落
        int tolLimit = (int)Math.Round(ToleranceSlider.Value) * 2;
        // Bails out before touching the existing seeds if no corner falls within the limit.
        if (!cols.Any(c => Math.Max(Math.Max(Math.Abs(c.r - ar), Math.Abs(c.g - ag)), Math.Abs(c.b - ab)) <= tolLimit))
        {
            StatusText.Text = "未识别到统一背景的角落，请手动点击背景区域";
            return;
        }
        // Replaces any hand-placed seeds with the corners that passed the same test.
        _seeds.Clear();
        for (int i = 0; i < coords.Length; i++)
            if (Math.Max(Math.Max(Math.Abs(cols[i].r - ar), Math.Abs(cols[i].g - ag)), Math.Abs(cols[i].b - ab)) <= tolLimit)
                _seeds.Add(coords[i]);
        UpdateOverlay();
        OnProcess(this, new RoutedEventArgs());
    }

    // —— 标记叠加层 ——
    void UpdateOverlay()
    {
        Overlay.Children.Clear();
        // The count label is shown only in click mode with at least one seed.
        PointCount.Text = _mode == ImageCutout.CutMode.Click && _seeds.Count > 0 ? $"种子 {_seeds.Count} 个" : "";

        // Seeds are drawn only when an image is present and _scale is meaningful.
        if (_src == null) return;
        var accent = (Brush)FindResource("AccentBrush");
        foreach (var (x, y) in _seeds)
        {
            // Seeds are stored in source pixels and scaled to display pixels each time, so a
            // resize only needs this redraw.
            double cx = x * _scale;
            double cy = y * _scale;

            // 外圈空心环
            Overlay.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 13, Height = 13,
                Margin = new Thickness(cx - 6.5, cy - 6.5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Stroke = accent, StrokeThickness = 2, Opacity = 0.9,
                IsHitTestVisible = false
            });
            // 中心点
            Overlay.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 5, Height = 5,
                Margin = new Thickness(cx - 2.5, cy - 2.5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Fill = accent, IsHitTestVisible = false
            });
        }
    }

    // —— 显示缩放 ——
    /// <summary>高图左右并排、宽图上下排（面板太窄时也上下排）。没图时归纵向。</summary>
    void ApplyPaneLayout()
    {
        if (_src == null || _srcW <= 0 || _srcH <= 0)
        {
            SetPaneMode(side: false);
            return;
        }
        // Square images count as wide, so they stack vertically.
        bool side = _srcH > _srcW;                          // 高图→并排；宽图（含方图）→上下
        if (side)
        {
            // 面板真宽还不够两栏时退回上下
            double wGrid = PaneGrid.ActualWidth;
            // ActualWidth is 0 or 1 before layout, so the width check only applies once the grid
            // has a real size; until then a tall image keeps side-by-side.
            if (wGrid > 1 && (wGrid - PaneGap) / 2 < MinPaneWidth) side = false;
        }
        SetPaneMode(side);
    }

    void SetPaneMode(bool side)
    {
        // Skips the rebuild only if the mode is unchanged and the grid already has three
        // definitions on the matching axis; the second check forces the first build, since
        // _sideBySide starts false on an empty grid.
        if (_sideBySide == side && IsPaneModeBuilt(side)) return;
        _sideBySide = side;

        // Both collections are cleared, so each layout rebuilds from scratch with a star, a fixed
        // gap and a star.
        PaneGrid.RowDefinitions.Clear();
        PaneGrid.ColumnDefinitions.Clear();
        var star = new GridLength(1, GridUnitType.Star);
        var gap = new GridLength(PaneGap);

        if (side)
        {
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = gap });
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = star });
            Grid.SetRow(SrcPane, 0);
            Grid.SetColumn(SrcPane, 0);
            Grid.SetColumnSpan(SrcPane, 1);
            Grid.SetRow(ResultPane, 0);
            Grid.SetColumn(ResultPane, 2);
            Grid.SetColumnSpan(ResultPane, 1);
        }
        else
        {
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = star });
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = gap });
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = star });
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
            Grid.SetRow(SrcPane, 0);
            Grid.SetColumn(SrcPane, 0);
            Grid.SetColumnSpan(SrcPane, 1);
            Grid.SetRow(ResultPane, 2);
            Grid.SetColumn(ResultPane, 0);
            Grid.SetColumnSpan(ResultPane, 1);
        }
        // The action buttons follow the pane mode, compact when side by side.
        SetActionsCompact(side);
    }

    /// <summary>
    /// Three columns mean side-by-side is built, and three rows mean stacked is built.
    /// </summary>
    bool IsPaneModeBuilt(bool side) =>
        side ? PaneGrid.ColumnDefinitions.Count == 3 : PaneGrid.RowDefinitions.Count == 3;

    /// <summary>并排时操作按钮挪到表头下一行，并缩小一点。</summary>
    void SetActionsCompact(bool compact)
    {
        if (compact)
        {
            // 放结果区表头下方那一行，自己从左边开始铺开，不压在图上
            Grid.SetRow(ResultActions, 1);
            Grid.SetColumn(ResultActions, 0);
            Grid.SetColumnSpan(ResultActions, 2);
            ResultActions.HorizontalAlignment = HorizontalAlignment.Left;
            ResultActions.Margin = new Thickness(0, 5, 0, 0);
        }
        else
        {
            Grid.SetRow(ResultActions, 0);
            Grid.SetColumn(ResultActions, 1);
            Grid.SetColumnSpan(ResultActions, 1);
            ResultActions.HorizontalAlignment = HorizontalAlignment.Right;
            ResultActions.Margin = new Thickness(0);
        }
        double fs = compact ? 11 : 11.5;
        var pad = new Thickness(compact ? 7 : 9, 0, compact ? 7 : 9, 0);
        // All three buttons share one font, padding and height, so the row stays even in both
        // modes.
        foreach (var b in new[] { UseResultBtn, UndoStepBtn, ResetCutBtn })
        {
            b.FontSize = fs;
            b.Padding = pad;
            b.Height = compact ? 24 : 26;
        }
        // 并排时按钮之间挨近一点
        var m = new Thickness(compact ? 5 : 6, 0, 0, 0);
        UndoStepBtn.Margin = m;
        ResetCutBtn.Margin = m;
    }

    void OnPaneGridSizeChanged(object sender, SizeChangedEventArgs e) => ApplyPaneLayout();

    void UpdateDisplay()
    {
        // Layout runs before the null check, so removing the image also resets the panes.
        ApplyPaneLayout();
        if (_src == null) return;
        double w = SrcHost.ActualWidth;
        double h = SrcHost.ActualHeight;
        // Returns while the host has no real size, leaving _scale at its last value.
        if (w <= 2 || h <= 2) return;                 // 还没排版出来
        // Fits the whole image inside the host without distortion. For example, an 800×600 host
        // and a 4000×2000 image give min(0.2, 0.3) = 0.2, so the image is shown at 800×400.
        _scale = Math.Min(w / _srcW, h / _srcH);
        // Host size is rounded and kept at least 1 so the image and overlay share the same box.
        ImageHost.Width = Math.Max(1, Math.Round(_srcW * _scale));
        ImageHost.Height = Math.Max(1, Math.Round(_srcH * _scale));
        UpdateOverlay();
    }

    /// <summary>结果区实际像素大小，用来决定预览图分辨率（限制在合理范围）。</summary>
    int PreviewSide()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Converts the result box to device pixels and clamps its longer side. For example, a
        // 700×500 box at 150% scaling gives 1050, which is raised to 1280; a 1600-wide box at 150%
        // gives 2400, which is capped at 2048.
        return (int)Math.Clamp(
            Math.Ceiling(Math.Max(ResultBox.ActualWidth * dpi.DpiScaleX,
                                  ResultBox.ActualHeight * dpi.DpiScaleY)),
            PreviewMinSide, PreviewMaxSide);
    }

    void FitResult()
    {
        if (_result == null) return;
        double w = ResultBox.ActualWidth;
        double h = ResultBox.ActualHeight;
        if (w <= 2 || h <= 2) return;
        // Uses the same uniform fit as UpdateDisplay, applied to the result's own width and
        // height.
        double s = Math.Min(w / _result.Width, h / _result.Height);
        ResultHost.Width = Math.Max(1, Math.Round(_result.Width * s));
        ResultHost.Height = Math.Max(1, Math.Round(_result.Height * s));
    }

    // —— 抠图 ——
    ImageCutout.Options ReadOptions() => new()
    {
        Mode = _mode,
        Threshold = (int)Math.Round(ThresholdSlider.Value),
        MinArea = Math.Round(MinAreaSlider.Value),
        Dilate = DilateCheck.IsChecked == true,
        Tolerance = (int)Math.Round(ToleranceSlider.Value),
        Bg = BgBlack.IsChecked == true ? ImageCutout.Backdrop.Black
           : BgWhite.IsChecked == true ? ImageCutout.Backdrop.White
           : BgCustom.IsChecked == true ? ImageCutout.Backdrop.Custom
           : ImageCutout.Backdrop.Transparent,
        CustomBg = (CustomBgSwatch.Background as System.Windows.Media.SolidColorBrush)?.Color is { } cb ? $"#{cb.R:x2}{cb.G:x2}{cb.B:x2}{cb.A:x2}" : "#5F3EF8"
    };

    void OnProcess(object sender, RoutedEventArgs e)
    {
        if (_src == null) { StatusText.Text = "请先上传图片"; return; }
        // Auto mode passes null seeds; click mode passes the live list without copying it.
        List<(int X, int Y)>? seeds = _mode == ImageCutout.CutMode.Click ? _seeds : null;
        if (_mode == ImageCutout.CutMode.Click && (seeds == null || seeds.Count == 0))
        {
            StatusText.Text = "请先在原图上点击背景区域（或点「四角自动取色」）";
            return;
        }

        ImageCutout.Result r;
        // The last argument is false here and the preview image is shown; OnSave passes true and
        // writes the PNG instead.
        try { r = ImageCutout.Compose(_src, ReadOptions(), seeds, false); }
        catch (InvalidOperationException) { throw; }   // 自动识别失败 → 走统一错误页
        catch (Exception ex) { StatusText.Text = "抠图失败：" + ex.Message; return; }

        _result = r;
        ResultImage.Source = _result.Preview;
        ResultHost.Visibility = Visibility.Visible;
        OutEmpty.Visibility = Visibility.Collapsed;
        FitResult();
        StatusText.Text = $"抠图完成 · 保留 {_result.KeptPercent}%";
        UpdateUiState();
    }

    void OnSave(object sender, RoutedEventArgs e)
    {
        // Saving needs a preview first, but the file is written from a fresh Compose run with the
        // current options rather than from _result.
        if (_src == null || _result == null) return;

        ImageCutout.Result full;
        try { full = ImageCutout.Compose(_src, ReadOptions(), _mode == ImageCutout.CutMode.Click ? _seeds : null, true); }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex) { StatusText.Text = "抠图失败：" + ex.Message; return; }

        // File name combines a fixed prefix with the current backdrop label from
        // ImageCutout.BgLabel.
        var baseName = "抠图_" + ImageCutout.BgLabel(ReadOptions()) + "背景";
        var path = ExportTarget.SinglePath(_srcPath, baseName, ".png", "保存抠图结果", "PNG 图片|*.png");
        // A null path means the user cancelled the save dialog.
        if (path == null) return;

        try
        {
            PixelIo.WriteAllBytes(path, full.Png);
            StatusText.Text = "已保存：" + Path.GetFileName(path);
        }
        catch (Exception ex) { StatusText.Text = "保存失败：" + ex.Message; }
    }

    void OnUseResult(object sender, RoutedEventArgs e)
    {
        if (_src == null || _result == null) return;

        // 背景用现在选的
        (byte[] bgra, int w, int h, double keptPercent) face;
        // Computes raw BGRA pixels with the current backdrop, so a coloured backdrop becomes part
        // of the new source.
        try { face = ImageCutout.ComposeBgra(_src, ReadOptions(), _mode == ImageCutout.CutMode.Click ? _seeds : null); }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex) { StatusText.Text = "抠图失败：" + ex.Message; return; }

        // Unpremultiplied BGRA matches the byte layout returned above, so the bytes can be copied
        // in without conversion.
        var out0 = new SKBitmap(new SKImageInfo(face.w, face.h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        Marshal.Copy(face.bgra, 0, out0.GetPixels(), face.bgra.Length);

        // The same bytes build the display copy, with a stride of 4 bytes per pixel per row;
        // freezing makes it immutable as required for sharing in WPF.
        var wpf = BitmapSource.Create(face.w, face.h, 96, 96, PixelFormats.Bgra32, null, face.bgra, face.w * 4);
        wpf.Freeze();

        // 把当前原图压给撤回栈
        if (_srcDisplay != null) _undoStack.Add(new SourceState(_src, _srcDisplay));

        _src = out0;
        _srcDisplay = wpf;
        _srcW = out0.Width;
        _srcH = out0.Height;

        ApplySourceToView();
        // The layer number in the status is the stack depth after the push.
        StatusText.Text = $"已把结果设为新原图（第 {_undoStack.Count} 层），可以继续抠图";
    }

    void OnUndoStep(object sender, RoutedEventArgs e)
    {
        if (_undoStack.Count == 0) return;
        var last = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        // The current bitmap is not on the stack, so it is disposed before the popped state
        // replaces it.
        _src?.Dispose();
        _src = last.Bitmap;
        _srcDisplay = last.Display;
        _srcW = last.Bitmap.Width;
        _srcH = last.Bitmap.Height;

        ApplySourceToView();
        StatusText.Text = _undoStack.Count == 0 ? "已退回最初上传的图" : $"已退回到第 {_undoStack.Count} 层";
    }

    void OnResetCut(object sender, RoutedEventArgs e)
    {
        if (_src == null) return;
        if (_undoStack.Count > 0)
        {
            // Index 0 holds the first uploaded image; it is kept while every later layer and the
            // current bitmap are disposed.
            var first = _undoStack[0];
            for (int i = 1; i < _undoStack.Count; i++) _undoStack[i].Bitmap.Dispose();
            _undoStack.Clear();
            _src?.Dispose();
            _src = first.Bitmap;
            _srcDisplay = first.Display;
            _srcW = first.Bitmap.Width;
            _srcH = first.Bitmap.Height;
            StatusText.Text = "已重置为最初上传的图";
        }
        else StatusText.Text = "已经是原图了";
        // Runs in both branches, so reset also clears seeds and any result even when there was no
        // history.
        ApplySourceToView();
    }

    void ApplySourceToView()
    {
        SourceImage.Source = _srcDisplay;
        ThumbImage.Source = _srcDisplay;
        FileChip.Visibility = Visibility.Visible;
        ImageHost.Visibility = Visibility.Visible;
        SrcEmpty.Visibility = Visibility.Collapsed;
        // The label shows the size only when there is no path, and adds the number of cutout
        // rounds once any are stacked.
        FileName.Text = _srcPath is null
            ? $"{_srcW}×{_srcH}"
            : _undoStack.Count == 0
                ? $"{Path.GetFileName(_srcPath)} · {_srcW}×{_srcH}"
                : $"{Path.GetFileName(_srcPath)} · 已抠 {_undoStack.Count} 次 · {_srcW}×{_srcH}";
        // A new source invalidates seeds and the preview, so both are cleared before re-measuring.
        ClearSeeds();
        _result = null;
        ResultImage.Source = null;
        ResultHost.Visibility = Visibility.Collapsed;
        OutEmpty.Visibility = Visibility.Visible;
        UpdateDisplay();
        UpdateUiState();
    }

    // —— 辅助 ——
    string ModeLabel => _mode == ImageCutout.CutMode.Click ? "背景取色" : "白底自动";

    string BgLabelText => BgBlack.IsChecked == true ? "黑色"
                     : BgWhite.IsChecked == true ? "白色"
                     : BgCustom.IsChecked == true ? "自定义"
                     : "透明";
    void UpdateUiState()
    {
        bool has = _src != null;
        ProcessBtn.IsEnabled = has;
        SaveBtn.IsEnabled = has && _result != null;
        UseResultBtn.IsEnabled = has && _result != null;
        UndoStepBtn.IsEnabled = _undoStack.Count > 0;
        // Reset is offered whenever there is something to undo: history, a result or seeds.
        ResetCutBtn.IsEnabled = has && (_undoStack.Count > 0 || _result != null || _seeds.Count > 0);

        if (!has)
        {
            InfoText.Text = "就绪";
            return;
        }

        // Without a result the line shows the file and mode; with a result it shows the backdrop
        // and kept share instead.
        string extra = _undoStack.Count > 0 ? $" · 已继续 {_undoStack.Count} 次" : "";
        InfoText.Text = _result == null
            ? $"{Path.GetFileName(_srcPath)} · {_srcW}×{_srcH} · {ModeLabel}{extra}"
            : $"{_srcW}×{_srcH} · 背景 {BgLabelText} · 保留占比 {_result.KeptPercent}% · {ModeLabel}{extra}";
    }

    /// <summary>
    /// Loads, lays out and runs the cutout in one pass.
    /// </summary>
    internal void PrepareForSnapshot(string path)
    {
        LoadImage(path);
        // Forces a synchronous layout so UpdateDisplay reads real host sizes instead of the zero
        // sizes of an unmeasured control.
        UpdateLayout();
        UpdateDisplay();
        OnProcess(this, new RoutedEventArgs());
        // A second pass sizes the result area after OnProcess has made it visible.
        UpdateLayout();
    }
}
