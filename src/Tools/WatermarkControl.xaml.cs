/*
 * Loads images, applies a text watermark and exports the results as PNG. Every way in (picker,
 * drag-drop, restored last selection) goes through AddFiles, which checks, decodes and naturally
 * sorts images into _files. OnGenerate rebuilds _results from every file, making a small preview
 * with the options read at that moment. EnsureDetail renders a larger image on demand for the
 * single view and the lightbox and caches only one. Saving finds the original in _files by path
 * and renders it at full size, so a result whose source chip was removed can no longer be saved.
 */
using System;
using System.Collections.ObjectModel;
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
using static JallaVo.Core.Watermark;
using static JallaVo.Controls.VisualTree;
using SkBitmap = SkiaSharp.SKBitmap;
using SkColor = SkiaSharp.SKColor;
using SkImageInfo = SkiaSharp.SKImageInfo;

namespace JallaVo.Tools;

public partial class WatermarkControl : UserControl
{
    /// <summary>
    /// Lowercase on purpose: AddFiles and folder drops lower-case the extension before looking it
    /// up here. The OnPick dialog filter repeats this list on its own, so keep the two in step.
    /// </summary>
    private static readonly string[] _exts =
    {
        ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".bmp", ".gif", ".webp", ".tif", ".tiff", ".heic", ".heif", ".avif"
    };

    /// <summary>
    /// Loaded images, kept in natural order by display name, with no two paths equal when case is
    /// ignored.
    /// </summary>
    private readonly ObservableCollection<WmFile> _files = new();

    /// <summary>
    /// Output of the last generation only; adding or removing files leaves it untouched until
    /// OnGenerate clears and rebuilds it.
    /// </summary>
    private readonly ObservableCollection<WmResult> _results = new();

    /// <summary>
    /// Index into _files for the chip described in InfoText; -1 when the list is empty.
    /// </summary>
    private int _active = -1;

    /// <summary>
    /// Index into _results; stays -1 until a generation yields at least one result.
    /// </summary>
    private int _activeResult = -1;

    /// <summary>
    /// Setting slider values and color text in the constructor raises the change handlers; this
    /// flag keeps them from running until every default is in place.
    /// </summary>
    private bool _uiReady;

    // 派生图只用来看，导出按原图无损；预览开滑块不用每次都重生成整张原图
    private const int PreviewMaxSide = 720;

    /// <summary>
    /// Long-side cap for the detail image shown in the single view and the lightbox. Exports pass 0
    /// to Compose instead.
    /// </summary>
    private const int DetailMaxSide = 1600;

    private readonly ZoomPan _singleZoom;

    private readonly ZoomPan _lightboxZoom;

    /// <summary>
    /// Result currently in the lightbox, null when it is closed; the lightbox save button reads it.
    /// </summary>
    private WmResult? _lightboxItem;

    public WatermarkControl()
    {
        InitializeComponent();
        FileList.ItemsSource = _files;
        PreviewList.ItemsSource = _results;
        TextColorBox.Text = "#ffffff";
        StrokeColorBox.Text = "#000000";
        DensitySlider.Value = 50;
        OpacitySlider.Value = 50;
        FontSlider.Value = 24;
        AngleSlider.Value = 30;
        // Set only after all defaults, so the handlers fired above returned early, and the labels
        // are then filled once below.
        _uiReady = true;

        UpdateSliderLabels();
        UpdateState();
        BackdropSetting.Attach(BackdropCtl, this, false, null);

        // A click on the single-view image opens the lightbox only while exactly one result
        // exists.
        _singleZoom = new ZoomPan(SingleStage, SingleImage, SingleScale, SinglePan);
        _singleZoom.Clicked += () =>
        {
            if (_results.Count == 1)
                OpenLightbox(_results[0]);
        };
        _singleZoom.ZoomChanged += OnSingleZoomChanged;
        // Only the lightbox resets zoom on double-click.
        _lightboxZoom = new ZoomPan(LightboxStage, LightboxImage, LightboxScale, LightboxPan)
        {
            DoubleClickToReset = true
        };
        _lightboxZoom.ZoomChanged += z => LightboxZoomText.Text = $"{z * 100:0}%";
        // PreviewKeyDown tunnels from the root, so Enter arrives here even when a focused child
        // swallows it.
        PreviewKeyDown += OnPageKeyDown;
        // Gets a check for whether any files are loaded and the callback that reloads the saved
        // selection.
        SelectionRestore.Attach(this, () => _files.Count > 0, RestoreLastSelection);
    }

    private void RestoreLastSelection()
    {
        // These paths were stored by AddFiles and go through it again, so files that have since
        // vanished are counted as unreadable.
        var last = LastSelection.GetImages();
        if (last.Count > 0) AddFiles(last.ToArray());
    }

    private void OnSingleZoomChanged(double zoom)
    {
        // The small tolerance keeps the badge hidden when the zoom is 100% apart from rounding.
        SingleZoomBadge.Visibility = zoom > 1.001 ? Visibility.Visible : Visibility.Collapsed;
        SingleZoomText.Text = $"{zoom * 100:0}%";
    }

    // 选文件
    private void OnPick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择图片",
            Multiselect = true,
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.jpe;*.jfif;*.bmp;*.gif;*.webp;*.tif;*.tiff;*.heic;*.heif;*.avif|所有文件|*.*"
        };
        if (dlg.ShowDialog() == true) AddFiles(dlg.FileNames);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        var picked = new List<string>();
        foreach (string p in paths)
        {
            // Plain files go through unfiltered so AddFiles can report bad extensions. Folders are
            // read one level deep with Directory.GetFiles, and only known extensions are kept.
            if (File.Exists(p))
                picked.Add(p);
            else if (Directory.Exists(p))
                picked.AddRange(Directory.GetFiles(p).Where(
                    x => _exts.Contains(Path.GetExtension(x).ToLowerInvariant())));
        }
        if (picked.Count > 0) AddFiles(picked.ToArray());
    }

    // 统一入口：逐个确认可读，拿到宽高，自然排序后插入
    private void AddFiles(string[] paths)
    {
        // Counted per call to build the status message; bad covers missing, wrong-extension and
        // undecodable files.
        int added = 0, dup = 0, bad = 0;
        var badExt = new List<string>();
        foreach (string path in paths)
        {
            if (!File.Exists(path)) { bad++; continue; }
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (!_exts.Contains(ext))
            {
                bad++;
                // At most three non-empty extensions are kept for the message, and repeats are
                // allowed here. A missing file adds nothing because it never gets this far.
                if (badExt.Count < 3 && ext.Length > 0) badExt.Add(ext);
                continue;
            }
            // Duplicates are matched by full path with case ignored, so the same file dropped
            // twice is skipped and counted.
            if (_files.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                dup++;
                continue;
            }

            // Decoding up front means every WmFile has a Source with real pixel sizes. A null
            // decode counts as unreadable.
            BitmapSource? bs = PixelIo.Decode(path);
            if (bs == null) { bad++; if (badExt.Count < 3) badExt.Add(ext); continue; }

            _files.Add(new WmFile
            {
                Path = path,
                DisplayName = Path.GetFileName(path),
                Source = bs,
                Width = bs.PixelWidth,
                Height = bs.PixelHeight
            });
            added++;
        }

        // 按显示名自然排序
        var sorted = _files.OrderBy(f => f.DisplayName, NaturalComparer.Instance).ToList();
        // 先把新进来的 WmFile 构造留在最后一位，保持稳定排序后重新落到列表上
        for (int i = 0; i < sorted.Count; i++)
        {
            // Moving items in place keeps the same WmFile instances. Once slots 0..i-1 match
            // sorted, sorted[i] must sit at i or later. Example: [b10, a, b2] → i=0 moves a from 1
            // → [a, b10, b2]; i=1 moves b2 from 2 → [a, b2, b10].
            int cur = _files.IndexOf(sorted[i]);
            if (cur != i) _files.Move(cur, i);
        }

        // Selects the first file only when nothing was active; an existing _active index is left
        // as is.
        if (_files.Count > 0 && _active < 0) SetActive(0);
        // The whole list is saved for restore, and only when something new got in.
        if (added > 0) LastSelection.SetImages(_files.Select(f => f.Path));

        // If nothing was added and nothing was skipped (an empty paths array), the status text
        // stays as it was.
        if (added > 0)
        {
            var parts = new List<string>();
            if (dup > 0) parts.Add($"{dup} 张已在列表");
            if (bad > 0) parts.Add($"{bad} 张无法读取（{DescribeExts(badExt)}）");
            StatusText.Text = parts.Count == 0
                ? "调好参数后点「添加水印」"
                : $"已加入 {added} 张，" + string.Join("，", parts);
        }
        else if (dup > 0 || bad > 0)
        {
            var parts = new List<string>();
            if (dup > 0) parts.Add($"{dup} 张已在列表里，不用重复添加");
            if (bad > 0) parts.Add($"{bad} 张无法读取（{DescribeExts(badExt)}）");
            StatusText.Text = "这次没有加进新图：" + string.Join("；", parts);
        }

        UpdateState();
    }

    private static string DescribeExts(List<string> exts)
    {
        // An empty list means the failures came only from files that vanished or had no extension.
        // Example: [".heic", ".heic", ".xyz"] gives ".heic/.xyz" plus the codec hint, because
        // .heic is listed.
        if (exts.Count == 0) return "文件损坏或不是图片";
        string joined = string.Join("/", exts.Distinct().Take(3));
        bool needCodec = exts.Any(e => e == ".heic" || e == ".heif" || e == ".avif" || e == ".webp");
        return needCodec ? joined + "，系统可能缺该格式解码器" : joined;
    }

    // 右侧芯片
    private void OnFileChipClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not WmFile wm) return;
        // A press that began inside a Button in the chip, such as remove, is left to the button
        // and does not change the active file.
        if (e.OriginalSource is DependencyObject d && FindAncestor<Button>(d) != null) return;
        int idx = _files.IndexOf(wm);
        if (idx >= 0) SetActive(idx);
    }

    private void OnRemoveFile(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not WmFile wm) return;
        int idx = _files.IndexOf(wm);
        if (idx < 0) return;

        _files.RemoveAt(idx);
        // The selection stays at the same position, or moves to the new last one. Example:
        // removing index 4 of 5 activates index 3. Results and the saved last selection are not
        // touched.
        if (_files.Count == 0) _active = -1;
        else SetActive(Math.Min(idx, _files.Count - 1));
        UpdateState();
    }

    private void SetActive(int idx)
    {
        _active = idx;
        // Exactly one chip, or none for an out-of-range idx, ends with IsActive set.
        for (int i = 0; i < _files.Count; i++) _files[i].IsActive = i == idx;
        UpdateState();
    }

    // 滑块 & 色值
    private void OnDensityChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateSliderLabels();
    private void OnOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateSliderLabels();
    private void OnFontChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateSliderLabels();
    private void OnAngleChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateSliderLabels();

    private void UpdateSliderLabels()
    {
        // The labels round to whole numbers; UpdateState runs too because InfoText repeats the
        // slider values.
        if (!_uiReady) return;
        DensityText.Text = $"{(int)Math.Round(DensitySlider.Value)}%";
        OpacityText.Text = $"{(int)Math.Round(OpacitySlider.Value)}%";
        FontText.Text = $"{(int)Math.Round(FontSlider.Value)}px";
        AngleText.Text = $"{(int)Math.Round(AngleSlider.Value)}°";
        UpdateState();
    }

    private void OnColorTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_uiReady) return;
        // Text that does not parse leaves the swatch on its last valid color. Only RGB reaches the
        // swatch.
        if (NumIcon.ParseColor(TextColorBox.Text) is SkColor t)
            TextColorSwatch.Background = new SolidColorBrush(Color.FromRgb(t.Red, t.Green, t.Blue));
        if (NumIcon.ParseColor(StrokeColorBox.Text) is SkColor s)
            StrokeColorSwatch.Background = new SolidColorBrush(Color.FromRgb(s.Red, s.Green, s.Blue));
    }

    private void OnPickTextColor(object sender, MouseButtonEventArgs e)
    {
        // Falls back to white when the box holds no valid color. The picked color is written back
        // as lowercase #rrggbb, which raises OnColorTextChanged and repaints the swatch.
        SkColor c = NumIcon.ParseColor(TextColorBox.Text) ?? SkiaSharp.SKColors.White;
        Color? picked = ColorWheelDialog.Pick(Window.GetWindow(this), Color.FromRgb(c.Red, c.Green, c.Blue));
        if (picked == null) return;
        TextColorBox.Text = $"#{picked.Value.R:x2}{picked.Value.G:x2}{picked.Value.B:x2}";
    }

    private void OnPickStrokeColor(object sender, MouseButtonEventArgs e)
    {
        SkColor c = NumIcon.ParseColor(StrokeColorBox.Text) ?? SkiaSharp.SKColors.Black;
        Color? picked = ColorWheelDialog.Pick(Window.GetWindow(this), Color.FromRgb(c.Red, c.Green, c.Blue));
        if (picked == null) return;
        StrokeColorBox.Text = $"#{picked.Value.R:x2}{picked.Value.G:x2}{picked.Value.B:x2}";
    }

    /// <summary>
    /// A snapshot of the UI. StyleBox index 1 means stroke and any other index means fill. Colors
    /// are passed as raw text for Watermark to parse.
    /// </summary>
    private Options ReadOptions() => new()
    {
        Text = WatermarkTextBox.Text,
        DensityPercent = DensitySlider.Value,
        OpacityPercent = OpacitySlider.Value,
        FontSize = FontSlider.Value,
        Kind = StyleBox.SelectedIndex == 1 ? FillKind.Stroke : FillKind.Fill,
        AngleDeg = AngleSlider.Value,
        TextColor = TextColorBox.Text,
        StrokeColor = StrokeColorBox.Text
    };

    // 生成预览
    private void OnGenerate(object sender, RoutedEventArgs e)
    {
        if (_files.Count == 0) { StatusText.Text = "请先上传图片"; return; }
        Options opt = ReadOptions();
        // Closed first because the lightbox may be showing a result that is about to be cleared.
        CloseLightbox();
        _results.Clear();
        _activeResult = -1;

        int failed = 0;
        foreach (WmFile file in _files)
        {
            using SkBitmap? src = ToSkBitmap(file.Source);
            if (src == null) { failed++; continue; }
            try
            {
                // Previews are capped at PreviewMaxSide. The options go into Opt so EnsureDetail
                // later draws the detail with the same settings.
                Result r = Watermark.Compose(src, opt, PreviewMaxSide);
                _results.Add(new WmResult
                {
                    SourcePath = file.Path,
                    SourceName = file.DisplayName,
                    DisplayName = Path.GetFileNameWithoutExtension(file.Path) + ".png",
                    Preview = r.Preview,
                    Opt = opt
                });
            }
            catch (InvalidOperationException) { throw; }
            catch { failed++; }
        }

        // The first result becomes active, so OnSave has a default.
        if (_results.Count > 0) SetActiveResult(0);
        UpdatePreviewMode();
        StatusText.Text = _results.Count == 0
            ? "生成失败：图片都打不开"
            : failed > 0 ? $"已处理 {_results.Count} 张（{failed} 张失败）" : $"已处理 {_results.Count} 张";
        UpdateState();
    }

    // BitmapSource(Bgra32) → SKBitmap。两边布局正好一致，直接拷像素
    private static SkBitmap? ToSkBitmap(BitmapSource? src)
    {
        if (src == null) return null;
        byte[] px = PixelIo.StraightBgra(src, out int w, out int h);
        // Unpremultiplied Bgra8888 matches the straight-alpha BGRA bytes from StraightBgra. The
        // single block copy of px.Length bytes relies on the rows being packed at w*4 bytes on
        // both sides.
        var dst = new SkBitmap(new SkImageInfo(w, h, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Unpremul));
        Marshal.Copy(px, 0, dst.GetPixels(), px.Length);
        return dst;
    }

    // 结果区
    private void SetActiveResult(int idx)
    {
        // Out-of-range indexes, such as -1 from IndexOf, are ignored.
        if (idx < 0 || idx >= _results.Count) return;
        _activeResult = idx;
        for (int i = 0; i < _results.Count; i++) _results[i].IsActive = i == idx;
    }

    // 1 张 → 大图模式，多张 → 缩略列表
    private void UpdatePreviewMode()
    {
        int n = _results.Count;
        bool single = n == 1;
        // Exactly one area is shown: empty state for 0 results, the single view for 1, the
        // thumbnail list for 2 or more.
        EmptyState.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
        SingleHost.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
        PreviewScroll.Visibility = n > 1 ? Visibility.Visible : Visibility.Collapsed;
        SingleBar.Visibility = single ? Visibility.Visible : Visibility.Collapsed;

        if (single)
        {
            BitmapSource detail = EnsureDetail(_results[0]);
            SingleImage.Source = detail;
            _singleZoom.SetSource(detail.PixelWidth, detail.PixelHeight);
            SingleName.Text = _results[0].DisplayName;
        }
        else
        {
            _singleZoom.Clear();
            SingleName.Text = "";
        }
        PreviewCount.Text = n > 0 ? $"{n} 张" : "";
    }

    // 大图预览用的高清派生图，按需用原图重渲；只留当前这张的缓存，其余的 Detail 清掉
    private BitmapSource EnsureDetail(WmResult r)
    {
        // A cached detail is returned as is. Otherwise every other result's detail is dropped, so
        // at most one large image stays in memory.
        if (r.Detail != null) return r.Detail;
        foreach (WmResult o in _results)
            if (!ReferenceEquals(o, r)) o.Detail = null;
        BitmapSource detail = r.Preview;
        // The original is found by path. If its file was removed, or the render fails, the small
        // preview is used and cached as the detail instead.
        BitmapSource? source = _files.FirstOrDefault(
            f => string.Equals(f.Path, r.SourcePath, StringComparison.OrdinalIgnoreCase))?.Source;
        if (source != null)
        {
            try
            {
                using SkBitmap? full = ToSkBitmap(source);
                // Uses the options the preview was generated with, or the current UI if none were
                // stored.
                if (full != null) detail = Watermark.Compose(full, r.Opt ?? ReadOptions(), DetailMaxSide).Preview;
            }
            catch (InvalidOperationException) { throw; }
            catch { }
        }
        r.Detail = detail;
        return detail;
    }

    private void OnSelectResult(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not WmResult res) return;
        // Presses on buttons inside a thumbnail, such as its save button, do not select it or open
        // the lightbox.
        if (e.OriginalSource is DependencyObject d && FindAncestor<Button>(d) != null) return;
        SetActiveResult(_results.IndexOf(res));
        OpenLightbox(res);
    }

    // 全屏燈箱
    private void OpenLightbox(WmResult r)
    {
        BitmapSource detail = EnsureDetail(r);
        _lightboxItem = r;
        LightboxImage.Source = detail;
        LightboxName.Text = r.DisplayName;
        Lightbox.Visibility = Visibility.Visible;
        Lightbox.Focus();
        // The lightbox has just become visible, so layout is forced first; SetSource then sees the
        // stage's laid-out size.
        Lightbox.UpdateLayout();
        _lightboxZoom.SetSource(detail.PixelWidth, detail.PixelHeight);
    }

    private void CloseLightbox()
    {
        Lightbox.Visibility = Visibility.Collapsed;
        _lightboxZoom.Clear();
        _lightboxItem = null;
    }

    private void OnLightboxFit(object sender, RoutedEventArgs e) => _lightboxZoom.Fit();

    // 图片背后点击 = 关闭 click-outside（滚轮/拖拽由 ZoomPan 处理，不走这里）
    private void OnLightboxDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject d && FindAncestor<Button>(d) != null) return;
        CloseLightbox();
    }

    private void OnLightboxClose(object sender, RoutedEventArgs e) => CloseLightbox();

    /// <summary>
    /// Marks the press handled so bubbling handlers above the bar, such as OnLightboxDown, do not
    /// close the lightbox.
    /// </summary>
    private void OnLightboxBarDown(object sender, MouseButtonEventArgs e)
        => e.Handled = true;

    private void OnLightboxSave(object sender, RoutedEventArgs e)
    {
        if (_lightboxItem != null) SaveOne(_lightboxItem);
    }

    // 控件把 ENTER 吃掉不冒泡，两条路分开接才能可靠关；只在燈箱开着时关，别和「生成预览」的 Click 撞
    private void OnPageKeyDown(object sender, KeyEventArgs e)
    {
        // Acts only while the lightbox is open, so Enter elsewhere, for example on the generate
        // button, keeps its normal effect.
        if (e.Key == Key.Enter && Lightbox.Visibility == Visibility.Visible)
        {
            CloseLightbox();
            e.Handled = true;
        }
    }

    private void OnLightboxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        CloseLightbox();
        e.Handled = true;
    }

    // 保存
    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Saves the active result, or the first one if the index is out of range; does nothing
        // with no results.
        WmResult? res = _activeResult >= 0 && _activeResult < _results.Count ? _results[_activeResult] : _results.FirstOrDefault();
        if (res != null) SaveOne(res);
    }

    private void OnSaveOne(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not WmResult res) return;
        SaveOne(res);
    }

    private void OnSaveSingle(object sender, RoutedEventArgs e)
    {
        // Only meaningful in single view; with several results this does nothing.
        if (_results.Count == 1) SaveOne(_results[0]);
    }

    private void SaveOne(WmResult item)
    {
        // Renders before asking for a path, so a failed render never opens the dialog. No options
        // are passed, so the file uses the current UI settings, which may differ from the preview
        // if sliders moved.
        byte[]? png = RenderFull(item);
        if (png == null) { StatusText.Text = "生成失败，请重试"; return; }
        string? path = ExportTarget.SinglePath(item.SourcePath, item.SourceName, ".png", "保存加水印后的图片", "PNG 图片|*.png");
        if (path == null) return;

        try
        {
            PixelIo.WriteAllBytes(path, png);
            StatusText.Text = $"已保存：{Path.GetFileName(path)}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"保存失败：{ex.Message}";
        }
    }

    private void OnSaveAll(object sender, RoutedEventArgs e)
    {
        if (_results.Count == 0) return;
        // Returns one directory per result, matched by index; null means the user cancelled.
        string?[]? dirs = ExportTarget.BatchDirectories(_results.Select(r => r.SourcePath).ToList(), "选择保存目录");
        if (dirs == null) return;

        // 按现在界面上的参数重渲原图
        Options cur = ReadOptions();
        int saved = 0, failed = 0;
        for (int i = 0; i < _results.Count; i++)
        {
            byte[]? png = RenderFull(_results[i], cur);
            if (png == null) { failed++; continue; }
            try
            {
                string fileName = ExportTarget.BuildFileName(_results[i].SourceName, ".png");
                // A unique path is used so an existing file in the folder is not overwritten. A
                // write error only counts this file as failed.
                PixelIo.WriteAllBytes(ExportTarget.UniqueFilePath(dirs[i], fileName), png);
                saved++;
            }
            catch { failed++; }
        }
        StatusText.Text = failed == 0 ? $"已保存 {saved} 张" : $"已保存 {saved} 张，{failed} 张失败";
    }

    // 用原图全尺寸重渲成 PNG；没传参数就按现在界面读数
    private byte[]? RenderFull(WmResult item, Options? opt = null)
    {
        WmFile? file = _files.FirstOrDefault(f => string.Equals(f.Path, item.SourcePath, StringComparison.OrdinalIgnoreCase));
        if (file?.Source == null) return null;
        using SkBitmap? src = ToSkBitmap(file.Source);
        if (src == null) return null;
        try
        {
            // A cap of 0 is what this method's own comment calls full size. The PNG bytes come
            // straight from Compose.
            return Watermark.Compose(src, opt ?? ReadOptions(), 0).Png;
        }
        catch (InvalidOperationException) { throw; }
        catch { return null; }
    }

    // 状态
    private void UpdateState()
    {
        GenerateBtn.IsEnabled = _files.Count > 0;
        SaveBtn.IsEnabled = _results.Count > 0;
        SaveAllBtn.IsEnabled = _results.Count > 0;

        // A stale _active, past the end, shows "就绪" instead of throwing.
        WmFile? f = _active >= 0 && _active < _files.Count ? _files[_active] : null;
        InfoText.Text = f == null ? "就绪"
            : $"{f.DisplayName} · {f.Width}×{f.Height} · 字号 {(int)FontSlider.Value}px · " +
              $"密集度 {(int)DensitySlider.Value}% · 透明度 {(int)OpacitySlider.Value}% · " +
              $"{(StyleBox.SelectedIndex == 1 ? "空心描边" : "实心")} · 预览按长边 {PreviewMaxSide} 缩略";
    }

    internal void PrepareForSnapshot(string path)
    {
        // Loads one image, applies fixed size, density and opacity values, forces layout, then
        // generates the preview directly. Other settings keep their current values.
        AddFiles(new[] { path });
        FontSlider.Value = 12;
        DensitySlider.Value = 10;
        OpacitySlider.Value = 40;
        UpdateLayout();
        OnGenerate(this, new RoutedEventArgs());
    }
}
