/*
 * Loads raster images from a file dialog, from drag-and-drop or from the remembered last
 * selection, and decodes each one once into straight BGRA pixels held in _files, with at most one
 * entry active. Any change to the target colour, alpha, mode, backdrop, tolerance or mapping rows
 * ends in RenderActive. RenderActive recolours the active image's cached pixels, composes them
 * over the chosen backdrop, shows the result and keeps its PNG bytes for saving. In mapping mode
 * one row of _rows is active, and palette swatches or clicks on the preview set that row's source
 * colour. _uiReady and the two _syncing flags keep handlers quiet during construction and while a
 * toggle group is being reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using  System.Windows;
using  System.Windows.Controls;
using  System.Windows.Controls.Primitives;
using  System.Windows.Input;
using  System.Windows.Media;
using  System.Windows.Media.Imaging;
using JallaVo.Core;
using static JallaVo.Controls.VisualTree;
namespace JallaVo.Tools;

/// <summary>图像改色。</summary>
public partial class ImageRecolorControl
{
    /// <summary>
    /// Compared against lower-cased extensions; used both to filter folder contents in OnDrop and
    /// to accept paths in AddFiles, and .svg is absent so AddFiles can report it on its own.
    /// </summary>
    private static readonly string[] _exts = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff", ".ico"];

    /// <summary>
    /// A plain List bound as ItemsSource does not raise change notifications, so every add or
    /// remove is followed by FileList.Items.Refresh().
    /// </summary>
    private readonly List<RecolorFile> _files = [];
    /// <summary>
    /// Observable, so the mapping list updates itself when rows are added or removed.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<MappingRowVm> _rows = [];
    /// <summary>
    /// Index into _files, or -1 when nothing is loaded; every method that indexes _files checks it
    /// first.
    /// </summary>
    private int _active = -1;
    /// <summary>
    /// _uiReady stays false until the constructor has set its defaults, so change handlers raised
    /// by InitializeComponent or by those assignments return without rendering; the _syncing flags
    /// block re-entry while a toggle group is rewritten.
    /// </summary>
    private bool _uiReady, _syncingMode, _syncingBackdrop;
    /// <summary>
    /// Index of the active row in _rows; it can go stale or stay 0 with no rows, so callers clamp
    /// it before indexing.
    /// </summary>
    private int _activeMapping;
    /// <summary>
    /// Size the preview is drawn at, set by UpdatePreviewLayout and used to map clicks back to
    /// pixels; starting at 1 avoids a zero divisor.
    /// </summary>
    private int _displayW = 1, _displayH = 1;
    /// <summary>
    /// PNG bytes of the last successful render; null when nothing is shown or rendering failed, so
    /// OnSave writes exactly what the preview shows.
    /// </summary>
    private byte[]? _activePng;
    public ImageRecolorControl()
    {
        // Sources and defaults are set while _uiReady is still false, so the text and slider
        // change handlers skip work; the flag is then raised and swatch, mode panel and buttons
        // are refreshed by hand.
        InitializeComponent();
        FileList.ItemsSource = _files;
        MappingList.ItemsSource = _rows;
        TargetColorBox.Text = "#165DFF";
        AlphaSlider.Value = 100;
        _uiReady = true;
        RefreshTargetSwatch();
        UpdateModeUi();
        UpdateState();
        Controls.BackdropSetting.Attach(BackdropCtl, this);
        SelectionRestore.Attach(this, () => _files.Count > 0, RestoreLastSelection);
    }

    private void RestoreLastSelection()
    {
        // Paths stored by AddFiles; they pass through AddFiles again, so files that no longer
        // exist are dropped there.
        var paths = LastSelection.GetImages();
        if (paths.Count > 0) AddFiles([.. paths]);
    }

    // ---------- 载入 ----------
    private void OnPick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "选择图标", Multiselect = true, Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff;*.ico|所有文件|*.*" };
        if (dlg.ShowDialog() != true) return;
        AddFiles(dlg.FileNames);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only when the drag carries files, which tells the user anything
        // else will be ignored.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Dropped folders are expanded one level only, keeping supported extensions, while dropped
        // files go through unfiltered and are checked in AddFiles.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        var acc = new List<string>();
        foreach (var p in paths)
        {
            if (File.Exists(p)) acc.Add(p);
            else if (Directory.Exists(p))
                acc.AddRange(Directory.GetFiles(p).Where(x => _exts.Contains(Path.GetExtension(x).ToLowerInvariant())));
        }
        if (acc.Count > 0) AddFiles([.. acc]);
    }

    private void AddFiles(string[] paths)
    {
        int n = 0;
        string? skippedSvg = null;
        // Files are taken in case-insensitive name order; paths already loaded (compared ignoring
        // case) are skipped, so adding the same file twice is a no-op.
        foreach (var p in paths.Where(File.Exists).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            if (_files.Any(f => string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase))) continue;
            var ext = Path.GetExtension(p);
            // Only the last skipped .svg is remembered, so several skipped SVGs produce a message
            // naming one of them.
            if (ext.Equals(".svg", StringComparison.OrdinalIgnoreCase)) { skippedSvg = Path.GetFileName(p); continue; }
            if (!_exts.Contains(ext.ToLowerInvariant())) continue;
            // Undecodable images are dropped without a message; pixels are converted once here and
            // every later render reuses them.
            var src = PixelIo.Decode(p);
            if (src == null) continue;
            var bgra = PixelIo.StraightBgra(src, out var w, out var h);
            _files.Add(new RecolorFile { Path = p, DisplayName = Path.GetFileName(p), Source = src, Bgra = bgra, Width = w, Height = h });
            n++;
        }
        if (n > 0) FileList.Items.Refresh();
        // Selects the first file only when nothing is active yet, so adding more files keeps the
        // current selection.
        if (_files.Count > 0 && _active < 0) SetActive(0);
        // Stores the whole loaded list, not just the new paths, for RestoreLastSelection.
        if (n > 0) LastSelection.SetImages(_files.Select(f => f.Path));
        // The SVG notice takes priority; otherwise the hint replaces only the initial upload
        // prompt, leaving other status messages alone.
        if (skippedSvg != null)
            StatusText.Text = $"已跳过 {skippedSvg}：桌面端不支持 SVG，请先转成 PNG";
        else if (n > 0 && StatusText.Text.StartsWith("先上传", StringComparison.Ordinal))
            StatusText.Text = "调好颜色后点「保存当前」";
        UpdateState();
        RenderActive();
    }

    private void OnFileChipClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not RecolorFile f) return;
        // 关闭按钮自己处理，不能再冒泡切换。
        if (e.OriginalSource is DependencyObject d && FindAncestor<Button>(d) != null) return;
        // The chip's Tag holds the RecolorFile itself, so its position is found in _files.
        var idx = _files.IndexOf(f);
        if (idx >= 0) SetActive(idx);
    }

    private void OnRemoveFile(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not RecolorFile f) return;
        var idx = _files.IndexOf(f);
        if (idx < 0) return;
        _files.RemoveAt(idx);
        FileList.Items.Refresh();
        // After removal the file now at the same index becomes active, or the last one if the
        // removed file was last: removing index 2 of three activates index 1.
        if (_files.Count == 0) { _active = -1; PreviewImage.Source = null; }
        else SetActive(Math.Min(idx, _files.Count - 1));
        UpdateState();
        RenderActive();
    }

    private void SetActive(int idx)
    {
        _active = idx;
        // Exactly one file is marked active. This method does not render, so callers follow it
        // with RenderActive.
        foreach (var f in _files) f.IsActive = ReferenceEquals(f, _files[idx]);
        RefreshPalette();
        ApplyMappingDefault();
    }

    // ---------- 目标色 ----------
    private void OnPickTargetColor(object sender, MouseButtonEventArgs e)
    {
        // Fallback when the text does not parse; 22, 93, 255 is the same colour as the "#165DFF"
        // default.
        var cur = ParseTarget() ?? new SkiaSharp.SKColor(22, 93, 255);
        var c = Controls.ColorWheelDialog.Pick(Window.GetWindow(this), System.Windows.Media.Color.FromRgb(cur.Red, cur.Green, cur.Blue));
        if (c == null) return;
        // Writing the box raises OnTargetColorTextChanged, which refreshes the swatch and the
        // rows.
        TargetColorBox.Text = $"#{c.Value.R:x2}{c.Value.G:x2}{c.Value.B:x2}";
        RenderActive();
    }

    private void OnTargetColorTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_uiReady) return;
        RefreshTargetSwatch();
        // Rows read the target through the CurrentTargetHex delegate, so each one only needs to
        // re-read it.
        foreach (var r in _rows) r.RefreshTarget();
        RenderActive();
    }

    private void RefreshTargetSwatch()
    {
        // Text that does not parse leaves the previous swatch colour showing.
        if (ParseTarget() is { } c)
            TargetSwatch.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue));
    }

    private SkiaSharp.SKColor? ParseTarget() => NumIcon.ParseColor(TargetColorBox.Text);

    private string CurrentTargetHex()
    {
        var c = ParseTarget();
        // Returns lower-case hex, or the default when the box does not parse.
        return c == null ? "#165DFF" : $"#{c.Value.Red:x2}{c.Value.Green:x2}{c.Value.Blue:x2}";
    }

    private void OnAlphaChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_uiReady) return;
        // Shows the rounded percentage; RenderActive divides the slider value by 100, so 75
        // becomes an alpha of 0.75.
        AlphaText.Text = $"{(int)Math.Round(e.NewValue)}%";
        RenderActive();
    }

    // ---------- 模式 ----------
    private void OnModeChecked(object sender, RoutedEventArgs e)
    {
        // The three toggles act as one radio group: setting IsChecked on the others raises Checked
        // again, and _syncingMode makes those nested calls return at once.
        if (!_uiReady || _syncingMode) return;
        _syncingMode = true;
        var src = (ToggleButton)sender;
        ToggleButton[] all = [ModeFlat, ModeShade, ModeMapping];
        foreach (var t in all) t.IsChecked = ReferenceEquals(t, src);
        _syncingMode = false;
        UpdateModeUi();
        RenderActive();
    }

    /// <summary>
    /// Shade is tested before Mapping, and Flat is the result when neither is checked.
    /// </summary>
    private RecolorMode CurrentMode => ModeShade.IsChecked == true ? RecolorMode.Shade
        : ModeMapping.IsChecked == true ? RecolorMode.Mapping : RecolorMode.Flat;

    private void UpdateModeUi()
    {
        MappingCard.Visibility = CurrentMode == RecolorMode.Mapping ? Visibility.Visible : Visibility.Collapsed;
        // Entering mapping mode with no rows creates one, so there is always a row to receive a
        // source colour.
        if (CurrentMode == RecolorMode.Mapping && _rows.Count == 0) AddMappingRow();
    }

    // ---------- 背景 ----------
    private void OnBackdropChecked(object sender, RoutedEventArgs e)
    {
        // Same radio-group pattern as the mode toggles, guarded by its own flag.
        if (!_uiReady || _syncingBackdrop) return;
        _syncingBackdrop = true;
        var src = (ToggleButton)sender;
        ToggleButton[] all = [BgTransparent, BgWhite, BgBlack, BgCustom];
        foreach (var t in all) t.IsChecked = ReferenceEquals(t, src);
        _syncingBackdrop = false;
        CustomColorSwatch.Visibility = ReferenceEquals(src, BgCustom) ? Visibility.Visible : Visibility.Collapsed;
        RenderActive();
    }

    /// <summary>
    /// Transparent is the result when no other backdrop toggle is checked.
    /// </summary>
    private RecolorBackdrop CurrentBackdrop => BgWhite.IsChecked == true ? RecolorBackdrop.White
        : BgBlack.IsChecked == true ? RecolorBackdrop.Black
        : BgCustom.IsChecked == true ? RecolorBackdrop.Custom : RecolorBackdrop.Transparent;

    private void OnPickBackdropColor(object sender, MouseButtonEventArgs e)
    {
        var def = CustomBackdropDefault;
        // The dialog always opens on white rather than on the current custom colour.
        var c = Controls.ColorWheelDialog.Pick(Window.GetWindow(this), System.Windows.Media.Color.FromRgb(def.Red, def.Green, def.Blue));
        if (c == null) return;
        CustomColorSwatch.Background = new SolidColorBrush(c.Value);
        RenderActive();
    }

    private static readonly SkiaSharp.SKColor CustomBackdropDefault = SkiaSharp.SKColors.White;
    /// <summary>
    /// The swatch brush is the only store of the custom colour; the brush's alpha is ignored.
    /// </summary>
    private SkiaSharp.SKColor CustomBackdrop => CustomColorSwatch.Background is SolidColorBrush b
        ? new SkiaSharp.SKColor(b.Color.R, b.Color.G, b.Color.B) : CustomBackdropDefault;

    // ---------- 映射 ----------
    private void OnAddMapping(object sender, RoutedEventArgs e) { AddMappingRow(); RenderActive(); }

    private void AddMappingRow()
    {
        // The row must exist as a variable before the activation callback can capture it, hence
        // the null start; the callback makes this row active when it reports being selected.
        MappingRowVm? row = null;
        row = new MappingRowVm(new RecolorMapping(), () => RenderActive(), () => { _activeMapping = _rows.IndexOf(row!); UpdateMappingActive(); })
        {
            // Passed as a method group, so the row re-reads the current target each time rather
            // than keeping a copy.
            MainHex = CurrentTargetHex
        };
        _rows.Add(row);
        // 首条映射默认走当前图主色。
        if (_rows.Count == 1 && _active >= 0 && _files[_active].Palette.Count > 0)
        {
            var s = _files[_active].Palette[0];
            row.SetSource(s.Item1, s.Item2, s.Item3);
        }
        // A newly added row always becomes the active one.
        _activeMapping = _rows.Count - 1;
        UpdateMappingActive();
    }

    private void OnRemoveMapping(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not MappingRowVm vm) return;
        _rows.Remove(vm);
        // Keeps the index in range: with three rows and index 2 active, removing one gives min(2,
        // 1) = 1; with no rows left it becomes 0.
        _activeMapping = Math.Min(_activeMapping, Math.Max(0, _rows.Count - 1));
        UpdateMappingActive();
        RenderActive();
    }

    private void OnMappingRowClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not MappingRowVm vm) return;
        _activeMapping = _rows.IndexOf(vm);
        UpdateMappingActive();
    }

    private void UpdateMappingActive()
    {
        // Exactly one row is marked active, or none when the index is out of range.
        for (int i = 0; i < _rows.Count; i++) _rows[i].IsActive = i == _activeMapping;
    }

    private void OnToleranceChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_uiReady) return;
        // Only re-renders; the slider value is not read here.
        RenderActive();
    }

    private void ApplyMappingDefault()
    {
        if (_rows.Count == 0 || _active < 0) return;
        var f = _files[_active];
        if (f.Palette.Count == 0) return;
        var first = _rows[0];
        // Only the first row is retargeted, and only while it is still an untouched default, so a
        // source the user chose survives switching images.
        if (!first.IsUntouchedDefault) return;
        var p = f.Palette[0];
        first.SetSource(p.Item1, p.Item2, p.Item3);
    }

    // ---------- 调色板 ----------
    private void RefreshPalette()
    {
        PalettePanel.Children.Clear();
        if (_active < 0) { PaletteHint.Text = "点预览图取源色；主色块可直接设为源色"; return; }
        var f = _files[_active];
        // The palette is computed on first view and cached on the file; a file whose extraction
        // yields nothing is computed again on each visit.
        if (f.Palette.Count == 0) f.Palette.AddRange(Recolor.Palette(f.Bgra, f.Width, f.Height));
        PaletteHint.Text = f.Palette.Count == 0 ? "该图颜色过于分散，没提取到主色；直接点预览图取源色" : "点预览图取源色；主色块可直接设为源色";
        foreach (var (r, g, b) in f.Palette)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            // The swatch Tag carries the (r, g, b) tuple that OnPaletteClick reads back; the brush
            // is frozen before use.
            var sw = new Button
            {
                Width = 24, Height = 24, Margin = new Thickness(0, 0, 6, 6),
                Tag = (r, g, b), ToolTip = $"#{r:x2}{g:x2}{b:x2}（点击设为源色）", Cursor = Cursors.Hand,
                Background = brush,
                BorderBrush = (Brush)FindResource("BorderStrongBrush"), BorderThickness = new Thickness(1)
            };
            sw.Click += OnPaletteClick;
            PalettePanel.Children.Add(sw);
        }
    }

    private void OnPaletteClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ValueTuple<byte, byte, byte> c) return;
        // Creates a row if none exists and clamps the index, which may be stale, before writing
        // the source colour.
        if (_rows.Count == 0) AddMappingRow();
        _activeMapping = Math.Clamp(_activeMapping, 0, _rows.Count - 1);
        _rows[_activeMapping].SetSource(c.Item1, c.Item2, c.Item3);
        UpdateMappingActive();
        RenderActive();
    }

    // ---------- 预览 ----------
    private void RenderActive()
    {
        if (!_uiReady) return;
        if (_active < 0 || _active >= _files.Count)
        {
            PreviewImage.Source = null;
            _activePng = null;
            return;
        }
        var f = _files[_active];
        // Options are rebuilt from the controls on every call, taking the model of every mapping
        // row in list order.
        var target = ParseTarget() ?? new SkiaSharp.SKColor(22, 93, 255);
        double alpha = Math.Clamp(AlphaSlider.Value / 100.0, 0, 1);
        var opts = new Recolor.Options
        {
            Mode = CurrentMode,
            Target = target,
            Alpha = alpha,
            Mappings = _rows.Select(r => r.Model).ToList(),
            Backdrop = CurrentBackdrop,
            CustomBackdrop = CustomBackdrop
        };
        try
        {
            // Pipeline: recolour the cached straight BGRA pixels, compose over the backdrop, build
            // the bitmap, then encode the PNG that OnSave writes.
            var colored = Recolor.RecolorPixels(f.Bgra, f.Width, f.Height, opts);
            var composed = Recolor.Compose(colored, f.Width, f.Height, opts.Backdrop, opts.CustomBackdrop);
            var bmp = Recolor.ToBitmap(composed, f.Width, f.Height);
            PreviewImage.Source = bmp;
            _activePng = Recolor.EncodePng(bmp);
            ImageHost.Visibility = Visibility.Visible;
            EmptyState.Visibility = Visibility.Collapsed;
            UpdatePreviewLayout();
            // The size shown is that of the encoded PNG, not of the source file.
            InfoText.Text = $"{f.Width} × {f.Height} px · {f.DisplayName} · {BitmapTools.FormatSize(_activePng.Length)} · 模式：{ModeName(CurrentMode)}"
                + (_activeMapping >= 0 && CurrentMode == RecolorMode.Mapping ? "（点击预览图取当前映射的源色）" : "");
            SaveBtn.IsEnabled = true;
            SaveAllBtn.IsEnabled = _files.Count > 0;
        }
        catch (Exception ex) { PreviewImage.Source = null; _activePng = null; StatusText.Text = "改色失败：" + ex.Message; }
    }

    private static string ModeName(RecolorMode m) => m switch
    {
        RecolorMode.Shade => "保留明暗", RecolorMode.Mapping => "指定颜色替换", _ => "纯色替换"
    };

    private void UpdatePreviewLayout()
    {
        // Fits the bitmap inside the host minus a 20-unit margin without enlarging it: 512×256 in
        // a 300×300 host gives s = min(1, 280/512, 280/256) ≈ 0.547, so 280×140.
        if (_active < 0 || PreviewImage.Source is not BitmapSource bmp) return;
        double maxW = Math.Max(1, PreviewHost.ActualWidth - 20);
        double maxH = Math.Max(1, PreviewHost.ActualHeight - 20);
        double s = Math.Min(1.0, Math.Min(maxW / bmp.PixelWidth, maxH / bmp.PixelHeight));
        _displayW = Math.Max(1, (int)Math.Round(bmp.PixelWidth * s));
        _displayH = Math.Max(1, (int)Math.Round(bmp.PixelHeight * s));
        ImageHost.Width = _displayW;
        ImageHost.Height = _displayH;
        PreviewImage.Width = _displayW;
        PreviewImage.Height = _displayH;
    }

    private void OnPreviewClick(object sender, MouseButtonEventArgs e)
    {
        if (_active < 0 || _rows.Count == 0 || CurrentMode != RecolorMode.Mapping) return;
        if (PreviewImage.Source is not BitmapSource bmp) return;
        var p = e.GetPosition(PreviewImage);
        if (_displayW <= 0 || _displayH <= 0) return;
        // Maps the click from display units to pixels; with 512 pixels shown 280 wide, a click at
        // x = 140 reads column 256, clamped to the last column.
        int sx = (int)Math.Clamp(p.X * bmp.PixelWidth / _displayW, 0, bmp.PixelWidth - 1);
        int sy = (int)Math.Clamp(p.Y * bmp.PixelHeight / _displayH, 0, bmp.PixelHeight - 1);
        var f = _files[_active];
        // Four bytes per pixel in B, G, R, A order; the colour comes from the original pixels, not
        // from the recoloured preview.
        int ptr = (sy * f.Width + sx) * 4;
        byte b = f.Bgra[ptr], g = f.Bgra[ptr + 1], r = f.Bgra[ptr + 2];
        _activeMapping = Math.Clamp(_activeMapping, 0, _rows.Count - 1);
        _rows[_activeMapping].SetSource(r, g, b);
        StatusText.Text = $"已拾取源色 #{r:x2}{g:x2}{b:x2}";
        RenderActive();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // The preview is re-fitted whenever the control is resized.
        UpdatePreviewLayout();
    }

    // ---------- 导出 ----------
    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Saves the cached render, so the file matches the preview exactly.
        if (_active < 0 || _activePng == null) return;
        var f = _files[_active];
        var path = ExportTarget.SinglePath(f.Path, f.DisplayName, ".png", "保存改色结果",
            "PNG 图片|*.png|所有文件|*.*");
        if (path == null) return;
        try { PixelIo.WriteAllBytes(path, _activePng); StatusText.Text = "已保存 " + Path.GetFileName(path); }
        catch (Exception ex) { StatusText.Text = "保存失败：" + ex.Message; }
    }

    private void OnSaveAll(object sender, RoutedEventArgs e)
    {
        if (_files.Count == 0) return;
        // One set of options is read from the controls and applied to every image.
        var target = ParseTarget() ?? new SkiaSharp.SKColor(22, 93, 255);
        double alpha = Math.Clamp(AlphaSlider.Value / 100.0, 0, 1);
        var opts = new Recolor.Options
        {
            Mode = CurrentMode, Target = target, Alpha = alpha,
            Mappings = _rows.Select(r => r.Model).ToList(),
            Backdrop = CurrentBackdrop, CustomBackdrop = CustomBackdrop
        };
        // 先全部算好，再统一选文件夹落盘。
        var blobs = new List<byte[]>();
        foreach (var f in _files)
        {
            try
            {
                var colored = Recolor.RecolorPixels(f.Bgra, f.Width, f.Height, opts);
                var composed = Recolor.Compose(colored, f.Width, f.Height, opts.Backdrop, opts.CustomBackdrop);
                blobs.Add(Recolor.EncodePng(Recolor.ToBitmap(composed, f.Width, f.Height)));
            }
            catch { blobs.Add([]); }
        }
        var dirs = ExportTarget.BatchDirectories(_files.Select(f => f.Path).ToList(), "选择保存改色结果的文件夹");
        if (dirs == null) return;
        int saved = 0;
        for (int i = 0; i < _files.Count; i++)
        {
            if (blobs[i].Length == 0) continue;
            var name = ExportTarget.BuildFileName(_files[i].DisplayName, ".png");
            // Write failures are not reported one by one; the final count shows how many
            // succeeded.
            try { PixelIo.WriteAllBytes(ExportTarget.UniqueFilePath(dirs[i], name), blobs[i]); saved++; }
            catch { }
        }
        StatusText.Text = $"已保存 {saved} / {_files.Count} 张";
    }

    private void UpdateState()
    {
        // Follows only whether any file is loaded; RenderActive later adjusts the buttons after a
        // successful render.
        if (!_uiReady) return;
        bool hasFiles = _files.Count > 0;
        ImageHost.Visibility = hasFiles ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = hasFiles ? Visibility.Collapsed : Visibility.Visible;
        SaveBtn.IsEnabled = hasFiles;
        SaveAllBtn.IsEnabled = hasFiles;
    }

    // 生成文档用：上传图片 → 切到映射模式。
    internal void PrepareForSnapshot(string path)
    {
        AddFiles([path]);
        ModeMapping.IsChecked = true;
        OnModeChecked(ModeMapping, new RoutedEventArgs());
        // Forces a layout pass so the preview host has real sizes before RenderActive fits the
        // image.
        UpdateLayout();
        RenderActive();
    }
}
