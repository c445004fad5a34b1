/*
 * Loads a single image (picked in a dialog, dropped, or restored from the last selection) and
 * passes its BGRA pixels to RustApi.AnalyzeTransparent together with the current slider, combo and
 * checkbox settings. The overlay bitmap and statistics it returns are then displayed. Every
 * parameter handler reruns Analyze, which replaces _result and _bitmap. Preview sizing and the
 * hover readout read _result, while the hover alpha comes from the original pixels in _map. The
 * _ready flag keeps change events raised during construction from doing work, and the download
 * button saves the latest overlay as PNG.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JallaVo.Controls;
using JallaVo.Core;

namespace JallaVo.Tools;

public partial class ImageTransparentControl : UserControl
{
    /// <summary>
    /// Source image; hover reads its alpha at byte offset 3 of each 4-byte pixel, indexed with the
    /// result's width, so the two are treated as the same size.
    /// </summary>
    private NativeImage? _map;
    /// <summary>
    /// Last successful analysis; it keeps its old value when the analyzer returns null.
    /// </summary>
    private RustApi.TransparentResult? _result;
    /// <summary>
    /// Frozen overlay that OnDownload saves.
    /// </summary>
    private BitmapSource? _bitmap;
    private string? _sourcePath;
    /// <summary>
    /// Set only after InitializeComponent and the first legend, so change handlers fired while XAML
    /// applies initial values return early.
    /// </summary>
    private bool _ready;
    private Color _strokeColor = Color.FromRgb(220, 38, 38);
    /// <summary>
    /// Zoom percentage; 100 means the image exactly fits the preview area.
    /// </summary>
    private int _zoom = 100;

    public ImageTransparentControl()
    {
        InitializeComponent();
        BuildLegend();
        _ready = true;
        // The attach call receives a check for whether an image is already loaded, plus the
        // callback that restores one.
        SelectionRestore.Attach(this, () => _map != null, RestoreLastSelection);
    }

    private void RestoreLastSelection()
    {
        var list = LastSelection.GetImages();
        // Only the first remembered image is reloaded.
        if (list.Count > 0)
        {
            LoadImage(list[0]);
        }
    }

    // ---------------------------------------------------------------- 选择与拖放

    private void OnPick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要检测透明区域的图片",
            Multiselect = false,
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.webp|所有文件|*.*"
        };
        // ShowDialog returns a nullable bool; a cancel or a null result loads nothing.
        if (dialog.ShowDialog() == true)
        {
            LoadImage(dialog.FileName);
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // The Copy cursor appears only for file drops; other data shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return;
        }
        // When several files are dropped, only the first is loaded.
        LoadImage(files[0]);
    }

    private void LoadImage(string path)
    {
        var map = NativeImage.Load(path);
        _map = map;
        _sourcePath = path;
        // Remembers the path so RestoreLastSelection can reload it later.
        LastSelection.SetImages(new[] { path });

        FileNameText.Text = Path.GetFileName(path);
        FileMetaText.Text = $"{map.Width}×{map.Height} | {BitmapTools.FormatSize(new FileInfo(path).Length)}";
        ImgSize.Text = $"{map.Width} × {map.Height}";
        EmptyPreview.Visibility = Visibility.Collapsed;
        FilesEmpty.Visibility = Visibility.Collapsed;
        FileRow.Visibility = Visibility.Visible;

        // Shows the plain image first; Analyze replaces it with the overlay if a result comes
        // back.
        PreviewImage.Source = map.Preview;

        Analyze();
    }

    // 当前参数
    private int Threshold => (int)Math.Clamp(ThresholdSlider.Value, 1, 255);
    private int MinArea => (int)Math.Clamp(MinAreaSlider.Value, 0, 50000);
    private int StrokeWidth => (int)Math.Clamp(StrokeWidthSlider.Value, 1, 6);

    /// <summary>
    /// Maps the selected item's Tag to the scheme index passed to the analyzer; no selection or an
    /// unknown tag gives 0.
    /// </summary>
    private int Scheme => (SchemeCombo.SelectedItem as ComboBoxItem)?.Tag as string switch
    {
        "Blue" => 1,
        "Green" => 2,
        "Orange" => 3,
        "Rainbow" => 4,
        _ => 0
    };

    /// <summary>
    /// A missing or unknown tag gives 0, the only base for which Analyze allows dimming.
    /// </summary>
    private int BaseKind => (BaseCombo.SelectedItem as ComboBoxItem)?.Tag as string switch
    {
        "Checker" => 1,
        "White" => 2,
        "Black" => 3,
        _ => 0
    };

    private void Analyze()
    {
        // Nothing runs during construction or before an image is loaded.
        if (!_ready || _map is null)
        {
            return;
        }

        var result = RustApi.AnalyzeTransparent(
            _map.Bgra,
            _map.Width,
            _map.Height,
            Threshold,
            MinArea,
            Scheme,
            DeepTrans.IsChecked == true,
            BaseKind,
            BaseKind == 0 && DimBase.IsChecked == true,
            StrokeCheck.IsChecked == true,
            _strokeColor.R,
            _strokeColor.G,
            _strokeColor.B,
            StrokeWidth);
        // A null result leaves the previous preview, statistics and export bitmap untouched.
        if (result is null)
        {
            return;
        }
        _result = result;

        // Stride is width × 4 bytes; a 300-pixel-wide result needs 1200 bytes per row.
        var bitmap = new WriteableBitmap(result.Width, result.Height, 96, 96, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, result.Width, result.Height), result.Bgra, result.Width * 4, 0);
        bitmap.Freeze();
        _bitmap = bitmap;
        PreviewImage.Source = bitmap;

        // Computed as a double so large images cannot overflow; 50000×50000 is 2.5e9, which is
        // above int.MaxValue. Example: 1500 transparent pixels out of 200×100 = 20000 shows 7.50.
        double total = (double)result.Width * result.Height;
        StatTransPct.Text = total > 0 ? (result.TransCount / total * 100).ToString("F2") : "--";
        StatFullPct.Text = total > 0 ? (result.FullCount / total * 100).ToString("F2") : "--";
        StatRegions.Text = result.RegionCount.ToString();
        StatIgnored.Text = result.IgnoredRegions.ToString();
        // The hint is visible only when the analyzer reports that the image has no alpha channel.
        NoAlphaHint.Visibility = result.HasAlpha ? Visibility.Collapsed : Visibility.Visible;
        DownloadBtn.IsEnabled = true;

        // Rebuilt after each analysis because the scheme and deep-transparency settings change the
        // legend colors.
        BuildLegend();
        UpdatePreviewLayout();
    }

    private void BuildLegend()
    {
        // A 200×16 strip, read with an 800-byte row stride.
        byte[] legend = RustApi.BuildLegend(200, 16, Scheme, DeepTrans.IsChecked == true);
        var bitmap = new WriteableBitmap(200, 16, 96, 96, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, 200, 16), legend, 200 * 4, 0);
        bitmap.Freeze();
        LegendImage.Source = bitmap;
    }

    // ---------------------------------------------------------------- 参数变化

    private void OnThresholdChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready)
        {
            return;
        }
        ThresholdVal.Text = $"α < {Threshold}";
        Analyze();
    }

    private void OnMinAreaChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready)
        {
            return;
        }
        MinAreaVal.Text = $"{MinArea} px";
        Analyze();
    }

    private void OnSchemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        Analyze();
    }

    private void OnDeepTransChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        Analyze();
    }

    private void OnDeepTransLabel(object sender, MouseButtonEventArgs e)
    {
        DeepTrans.IsChecked = !DeepTrans.IsChecked;
    }

    private void OnBaseChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        // Dimming applies only with base 0, which matches the condition passed to the analyzer.
        DimBase.IsEnabled = BaseKind == 0;
        Analyze();
    }

    private void OnDimChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        Analyze();
    }

    private void OnDimLabel(object sender, MouseButtonEventArgs e)
    {
        // Label clicks are ignored while the checkbox is disabled, so the label cannot toggle an
        // option that is switched off.
        if (!DimBase.IsEnabled)
        {
            return;
        }
        DimBase.IsChecked = !DimBase.IsChecked;
    }

    private void OnStrokeChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        Analyze();
    }

    private void OnStrokeLabel(object sender, MouseButtonEventArgs e)
    {
        StrokeCheck.IsChecked = !StrokeCheck.IsChecked;
    }

    private void OnStrokeWidthChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready)
        {
            return;
        }
        StrokeWidthVal.Text = $"{StrokeWidth} px";
        Analyze();
    }

    private void OnPickStrokeColor(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // A null value means the picker was cancelled, and the current color is kept.
        Color? picked = ColorWheelDialog.Pick(owner, _strokeColor);
        if (!picked.HasValue)
        {
            return;
        }
        _strokeColor = picked.Value;
        StrokeSwatch.Background = new SolidColorBrush(_strokeColor);
        Analyze();
    }

    // ---------------------------------------------------------------- 预览显示

    private void OnPreviewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdatePreviewLayout();
    }

    /// <summary>
    /// 预览缩放：在预览区能完整容纳的最大比例基础上再乘缩放滑块的比例。
    /// </summary>
    private void UpdatePreviewLayout()
    {
        if (_result is null)
        {
            return;
        }
        double viewportW = PreviewHost.ActualWidth;
        double viewportH = PreviewHost.ActualHeight;
        // Skipped until the host has been measured, because a zero size would give a zero scale.
        if (viewportW <= 0 || viewportH <= 0)
        {
            return;
        }
        // Example: an 800×600 viewport and a 1600×900 result give min(0.5, 0.667) = 0.5; at 150%
        // zoom the scale is 0.75, so the image is shown at 1200×675.
        double scale = Math.Min(viewportW / _result.Width, viewportH / _result.Height) * (_zoom / 100.0);
        // The lower bound of 1 keeps the image from collapsing to zero size at tiny scales.
        PreviewImage.Width = Math.Max(1, _result.Width * scale);
        PreviewImage.Height = Math.Max(1, _result.Height * scale);
    }

    private void OnZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready)
        {
            return;
        }
        _zoom = (int)ZoomSlider.Value;
        ZoomVal.Text = $"{_zoom}%";
        UpdatePreviewLayout();
    }

    private void OnFit(object sender, RoutedEventArgs e)
    {
        // 100% is the fit-to-viewport scale used by UpdatePreviewLayout.
        ZoomSlider.Value = 100;
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_result is null || _map is null || PreviewImage.ActualWidth <= 0 || PreviewImage.ActualHeight <= 0)
        {
            return;
        }
        // The position is in the image's rendered units, which TryMapToPixel scales back to source
        // pixels.
        Point p = e.GetPosition(PreviewImage);
        if (!TryMapToPixel(p.X, p.Y, PreviewImage.ActualWidth, PreviewImage.ActualHeight,
            _result.Width, _result.Height, out int x, out int y))
        {
            return;
        }

        // 用原图的 α 报告透明度
        byte a = _map.Bgra[(y * _result.Width + x) * 4 + 3];
        // Converts alpha to a transparency percentage: a=64 gives 191/255 ≈ 74.9, shown as 75%.
        int pct = (int)Math.Round((255 - a) / 255.0 * 100);
        string status;
        // Pixels at or above the threshold count as opaque, matching the "α < threshold" label.
        if (a >= Threshold)
        {
            status = "不透明";
        }
        else
        {
            // Below the threshold, a Kept value of 1 marks the pixel as highlighted; any other
            // value means its region was ignored.
            status = _result.Kept[y * _result.Width + x] == 1 ? "透明区域（已高亮）" : "微小透明区域（被忽略）";
        }
        HoverInfo.Text = $"坐标 ({x}, {y})　|　α={a}（透明度 {pct}%）　|　{status}";
    }

    private void OnPreviewMouseLeave(object sender, MouseEventArgs e)
    {
        HoverInfo.Text = "将鼠标移动到图片上，可查看该像素的透明度";
    }

    /// <summary>
    /// 坐标映射：把画布坐标（渲染尺寸）反算回原图像素。
    /// </summary>
    private static bool TryMapToPixel(double px, double py, double renderWidth, double renderHeight,
        int imageWidth, int imageHeight, out int x, out int y)
    {
        x = y = 0;
        // Degenerate sizes cannot be mapped, so the call reports failure with (0, 0).
        if (renderWidth <= 0 || renderHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
        {
            return false;
        }
        // The right and bottom edges are exclusive.
        if (px < 0 || py < 0 || px >= renderWidth || py >= renderHeight)
        {
            return false;
        }
        // Example: render width 400 and image width 1000 map px = 399.9 to floor(999.75) = 999;
        // Min guards against rounding up to the width.
        x = Math.Min(imageWidth - 1, (int)Math.Floor(px * imageWidth / renderWidth));
        y = Math.Min(imageHeight - 1, (int)Math.Floor(py * imageHeight / renderHeight));
        if (x < 0)
        {
            x = 0;
        }
        if (y < 0)
        {
            y = 0;
        }
        return true;
    }

    // ---------------------------------------------------------------- 保存

    private void OnDownload(object sender, RoutedEventArgs e)
    {
        if (_bitmap is null || _sourcePath is null)
        {
            return;
        }
        // A null target means the user cancelled, and nothing is saved.
        string? target = ExportTarget.SinglePath(_sourcePath,
            Path.GetFileNameWithoutExtension(_sourcePath), ".png", "保存检测结果图", "PNG 图片|*.png");
        if (target is null)
        {
            return;
        }
        // Saves the overlay, not the original image.
        BitmapTools.SavePng(_bitmap, target);
    }

    internal void PrepareForSnapshot(string path)
    {
        // LoadImage analyzes the image but may size the preview before layout has run; forcing
        // layout gives PreviewHost a real size, so the second call can fit the image.
        LoadImage(path);
        UpdateLayout();
        UpdatePreviewLayout();
    }
}
