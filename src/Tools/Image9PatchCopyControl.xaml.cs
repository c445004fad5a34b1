/*
 * Loads one source .9.png, has RustApi parse its stretch rules (stretch segments per axis,
 * padding, base size), and applies the same rules to one or more target images exported as .9.png
 * files. A source arrives by drop or dialog through HandleSource, which stores the bitmap and the
 * parsed NinePatchStretch. Targets go through HandleTargets, which removes duplicates, sorts them
 * naturally and persists them with LastSelection. Every change to the source, targets, scale or
 * backdrop re-renders the previews and refreshes the download button. The preview shows only the
 * first target, while download writes either one PNG or a zip holding every target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JallaVo.Controls;
using JallaVo.Core;
using Microsoft.Win32;

namespace JallaVo.Tools;

/// <summary>taget 图集 - 相同的 9 图拉伸规则拷贝到目标图</summary>
public partial class Image9PatchCopyControl : UserControl, IThemeAwarePage
{
    /// <summary>
    /// Kept in natural name order after each add; index 0 is the previewed target, and row buttons
    /// hold indices that stay valid only because UpdateTargetList rebuilds the rows after every
    /// change.
    /// </summary>
    private List<ImageItem> _targets = new();
    /// <summary>
    /// Null means no source is loaded; together with a non-empty target list it gates both the
    /// target preview and the download.
    /// </summary>
    private NinePatchStretch? _srcStretch;
    /// <summary>
    /// Scale handed to BuildNinePatch; both input handlers clamp it to at least 0.01.
    /// </summary>
    private double _exportScale = 1;
    private BitmapSource? _sourceBmp;
    private bool _uiReady;

    /// <summary>
    /// Size is the file length in bytes and is paired with Name when HandleTargets checks for
    /// duplicates; W and H repeat the bitmap's pixel size for display.
    /// </summary>
    private record ImageItem(string Name, string Path, long Size, BitmapSource Image, int W, int H);

    private System.Windows.Media.Color _backdrop = Theme.PreviewColor;
    /// <summary>
    /// Stays true until the user picks a colour by hand, after which ApplySystemTheme no longer
    /// resets the backdrop.
    /// </summary>
    private bool _followTheme = true;

    public Image9PatchCopyControl()
    {
        InitializeComponent();
        MiddlePane.SizeChanged += (_, _) => ApplyMiddleLayout();
        // Set only after InitializeComponent and the resize hookup, so event handlers that check
        // it do nothing before then.
        _uiReady = true;
        // Sets the preview surfaces' backdrop at start-up; no preview renders yet because no
        // source is loaded.
        ApplySystemTheme(Theme.IsDark);
        SelectionRestore.Attach(this, () => _targets.Count > 0, RestoreLastSelection);
    }

    private void RestoreLastSelection()
    {
        var x = JallaVo.Core.LastSelection.GetImages();
        // An empty stored selection is skipped, so HandleTargets never shows its "no valid file"
        // message at start-up.
        if (x.Count > 0) HandleTargets(x);
    }

    // ── 中栏布局：横向两卡并排放不下时改为纵向堆叠 ──
    private bool _middleStacked;
    private void ApplyMiddleLayout()
    {
        if (MiddlePane == null) return;
        double w = MiddlePane.ActualWidth;
        if (w <= 0) return;
        // Below 520 px the cards stack: e.g. a width of 500 gives two rows, while 600 keeps them
        // side by side.
        bool stack = w < 520;
        // Rows and columns are rebuilt only when the orientation actually flips, not on every
        // resize.
        if (stack == _middleStacked) return;
        _middleStacked = stack;
        MiddlePane.RowDefinitions.Clear();
        MiddlePane.ColumnDefinitions.Clear();
        var cards = new[] { SrcCard, TgtCard };
        if (stack)
        {
            // Stacked layout: two equal star rows in one column, with a 10 px bottom margin on the
            // first card as the gap.
            for (int i = 0; i < cards.Length; i++) MiddlePane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            MiddlePane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < cards.Length; i++)
            {
                Grid.SetRow(cards[i], i);
                Grid.SetColumn(cards[i], 0);
                cards[i].Margin = i == 0 ? new Thickness(0, 0, 0, 10) : new Thickness(0);
            }
        }
        else
        {
            MiddlePane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            MiddlePane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Side-by-side layout uses a fixed 10 px spacer column, which is why the cards go into
            // columns 0 and 2.
            MiddlePane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            MiddlePane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < cards.Length; i++)
            {
                Grid.SetRow(cards[i], 0);
                Grid.SetColumn(cards[i], i == 0 ? 0 : 2);
                cards[i].Margin = new Thickness(0);
            }
        }
    }

    private void ApplyBackdrop(System.Windows.Media.Color c)
    {
        _backdrop = c;
        // One brush is shared by the colour dot and both preview surfaces.
        var b = new SolidColorBrush(c);
        BackdropDot.Background = b;
        SrcPreviewSurface.Background = b;
        TgtPreviewSurface.Background = b;
        // Previews are redrawn because NinePatchUi receives the backdrop colour as an argument, so
        // already rendered images still carry the old colour.
        if (_srcStretch != null) RenderSourcePreview();
        if (_srcStretch != null && _targets.Count > 0) RenderTargetPreview();
    }

    /// <summary>跟随系统主题时≈中性浅（深色方格会把 9 图描边吃掉）</summary>
    public void ApplySystemTheme(bool isDark)
    {
        // The colour comes from Theme.PreviewColor rather than from isDark, and only while the
        // backdrop still follows the theme.
        if (_followTheme) ApplyBackdrop(Theme.PreviewColor);
    }

    // ─────────────────────── 拖拽 ───────────────────────
    private static BitmapSource LoadImage(string path) { using var fs = File.OpenRead(path); var f = BitmapFrame.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad); f.Freeze(); return f; }
    /// <summary>
    /// Lower-cases the extension so ".PNG" also matches; only these seven extensions count as
    /// images.
    /// </summary>
    private static bool IsImage(string p) => Path.GetExtension(p).ToLower() is ".png" or ".jpg" or ".bmp" or ".gif" or ".jpeg" or ".tiff" or ".webp";
    /// <summary>
    /// The unit index is floor(log base 1024 of b), capped at GB; e.g. 1536 gives 1.06, so index 1
    /// and "1.50 KB". Zero is handled first because Log(0) is negative infinity.
    /// </summary>
    private static string FormatSize(long b) { if (b == 0) return "0 B"; double k = 1024; string[] s = { "B", "KB", "MB", "GB" }; int i = (int)Math.Min(s.Length - 1, Math.Floor(Math.Log(b) / Math.Log(k))); return $"{b / Math.Pow(k, i):F2} {s[i]}"; }

    /// <summary>
    /// Compares runs of digits by numeric value and other characters by char code (case-sensitive).
    /// For example, "img2.png" vs "img10.png" match up to index 3, then 2 &lt; 10, so img2 sorts
    /// first. A digit run too long for a long parses as 0.
    /// </summary>
    private static int NaturalCompare(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int si = i; while (i < a.Length && char.IsDigit(a[i])) i++;
                int sj = j; while (j < b.Length && char.IsDigit(b[j])) j++;
                long na = long.TryParse(a.Substring(si, i - si), out var x) ? x : 0;
                long nb = long.TryParse(b.Substring(sj, j - sj), out var y) ? y : 0;
                // Equal numeric runs such as "01" and "1" do not decide the order; the scan
                // continues past them.
                if (na != nb) return na.CompareTo(nb);
            }
            else { if (a[i] != b[j]) return a[i].CompareTo(b[j]); i++; j++; }
        }
        // Reached when one string runs out; the shorter one sorts first, and equal lengths compare
        // as 0.
        return a.Length.CompareTo(b.Length);
    }

    private void OnDropDragOver(object s, DragEventArgs e)
    {
        // Only file drops are accepted, and they are shown as a copy.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnSrcDrop(object s, DragEventArgs e)
    {
        if (!_uiReady) return;
        // Only the first dropped file becomes the source.
        if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            HandleSource(files[0]);
    }

    private void OnTgtDrop(object s, DragEventArgs e)
    {
        if (!_uiReady) return;
        if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            HandleTargets(files);
    }

    private void OnPickSrc(object s, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        var ofd = new OpenFileDialog { Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp", Title = "选择点9图（.9.png）" };
        if (ofd.ShowDialog() == true) HandleSource(ofd.FileName);
    }

    private void HandleSource(string path)
    {
        try
        {
            if (!File.Exists(path) || !IsImage(path)) { MessageBox.Show("请选择有效的图片文件。", "提示"); return; }
            var img = LoadImage(path);
            // Three pixels per side is the minimum: a 1 px marker border on each edge plus one
            // pixel of content.
            if (img.PixelWidth < 3 || img.PixelHeight < 3) { MessageBox.Show("源 .9 图至少需要 3×3 像素（含 1px 边框）。", "提示"); return; }

            _sourceBmp = img;
            // ParseSource throws when the native parse returns null; the catch below reports that
            // in a message box.
            _srcStretch = ParseSource(img);
            SrcName.Text = Path.GetFileName(path);
            SrcMeta.Text = $"{img.PixelWidth} × {img.PixelHeight} | {FormatSize(new FileInfo(path).Length)}";
            SrcInfo.Visibility = Visibility.Visible;
            RenderParams();
            RenderAll();
            UpdateDownloadState();
        }
        catch (Exception ex) { MessageBox.Show("读取源图失败：" + ex.Message, "提示"); }
    }

    private void OnSrcRemove(object s, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        _srcStretch = null;
        _sourceBmp = null;
        SrcInfo.Visibility = Visibility.Collapsed;
        RenderParams();
        RenderAll();
        UpdateDownloadState();
    }

    private void OnPickTgt(object s, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        var ofd = new OpenFileDialog { Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp", Title = "选择图片（可多选）", Multiselect = true };
        if (ofd.ShowDialog() == true) HandleTargets(ofd.FileNames);
    }

    private void HandleTargets(IEnumerable<string> paths)
    {
        var valid = paths.Where(p => File.Exists(p) && IsImage(p)).ToList();
        if (valid.Count == 0) { MessageBox.Show("请选择有效的图片文件。", "提示"); return; }

        // Duplicates are judged by file name and byte size, not full path, so an equal-sized file
        // with the same name from another folder is treated as already present.
        var newItems = valid.Where(p => !_targets.Any(t => t.Name == Path.GetFileName(p) && t.Size == new FileInfo(p).Length)).ToList();
        if (newItems.Count == 0) { MessageBox.Show("所有文件已存在。", "提示"); return; }

        int before = _targets.Count;
        foreach (var p in newItems)
        {
            try
            {
                var img = LoadImage(p);
                if (img.PixelWidth < 1 || img.PixelHeight < 1) continue;   // 空文件/无法解析，别入队（否则源图为空时能下载、产出全空）
                var fi = new FileInfo(p);
                _targets.Add(new ImageItem(Path.GetFileName(p), p, fi.Length, img, img.PixelWidth, img.PixelHeight));
            }
            catch { /* 单个文件失败不影响其他 */ }
        }

        if (_targets.Count == before) return;   // 全部读取失败，选中面板保持与列表一致
        // Sorting after the add interleaves new files into the existing order, which can change
        // which target sits at index 0 and is previewed.
        _targets.Sort((a, b) => NaturalCompare(a.Name, b.Name));
        // The whole sorted list is stored, so RestoreLastSelection reloads every target, not just
        // the latest batch.
        LastSelection.SetImages(_targets.Select(t => t.Path));
        UpdateTargetList();
        RenderAll();
        UpdateDownloadState();
    }

    private void UpdateTargetList()
    {
        TgtList.Children.Clear();
        if (_targets.Count == 0)
        {
            var hint = new TextBlock { Text = "尚未选择目标图", TextAlignment = TextAlignment.Center, Padding = new Thickness(0, 12, 0, 0) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            TgtList.Children.Add(hint);
            return;
        }
        for (int i = 0; i < _targets.Count; i++)
        {
            // A per-iteration copy, so each remove button's closure keeps its own row index.
            int idx = i;
            var l = _targets[i];
            var row = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6) };
            row.SetResourceReference(Border.BackgroundProperty, "ListRowBrush");

            var g = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var fileIcon = new TextBlock { Text = "🖼", Margin = new Thickness(0, 0, 8, 0) };
            fileIcon.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            g.Children.Add(fileIcon);

            var info = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            var nm = new TextBlock { Text = l.Name, FontSize = 13, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
            nm.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            var mt = new TextBlock { Text = $"{l.W} × {l.H} | {FormatSize(l.Size)}", FontSize = 11 };
            mt.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            info.Children.Add(nm);
            info.Children.Add(mt);
            g.Children.Add(info);

            var rm = new Button { Content = "✕", Style = (Style)FindResource("BtnGhost"), Padding = new Thickness(8, 4, 8, 4) };
            rm.Click += (_, _) => RemoveTarget(idx);
            g.Children.Add(rm);

            row.Child = g;
            TgtList.Children.Add(row);
        }
    }

    private void RemoveTarget(int index)
    {
        // Rejects stale or out-of-range indices before RemoveAt.
        if (!_uiReady || index < 0 || index >= _targets.Count) return;
        _targets.RemoveAt(index);
        UpdateTargetList();
        RenderAll();
        UpdateDownloadState();
    }

    private void OnExportInput(object s, TextChangedEventArgs e)
    {
        if (!_uiReady) return;
        // Unparsable or blank text leaves the previous scale in place; a parsed 0 becomes 0.01.
        // Parsing uses the current culture.
        if (double.TryParse(ExportInput.Text, out var v) && !string.IsNullOrWhiteSpace(ExportInput.Text))
        {
            _exportScale = Math.Max(0.01, v);
            ExportLabel.Text = $"×{_exportScale}";
            if (_srcStretch != null && _targets.Count > 0) RenderTargetPreview();
        }
    }

    private void OnExportPreset(object s, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        _exportScale = Math.Max(0.01, double.Parse(((Button)s).Tag.ToString()!));
        // Changing ExportInput.Text raises TextChanged, so OnExportInput also runs with the same
        // value.
        ExportInput.Text = _exportScale.ToString();
        ExportLabel.Text = $"×{_exportScale}";
        if (_srcStretch != null && _targets.Count > 0) RenderTargetPreview();
    }

    // 切到手动配色后不再被系统主题覆盖
    private void OnBackdrop(object s, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        var picked = ColorWheelDialog.Pick(Window.GetWindow(this), _backdrop);
        if (picked == null) return;
        // From now on, theme changes no longer replace the user's colour.
        _followTheme = false;
        // Only RGB comes from the picker; the current backdrop's alpha is kept.
        ApplyBackdrop(System.Windows.Media.Color.FromArgb(_backdrop.A, picked.Value.R, picked.Value.G, picked.Value.B));
    }

    // ─────────────────────── 参数面板 ───────────────────────
    private void RenderParams()
    {
        if (_srcStretch == null) { ParamEmpty.Visibility = Visibility.Visible; ParamContent.Visibility = Visibility.Collapsed; return; }
        ParamEmpty.Visibility = Visibility.Collapsed; ParamContent.Visibility = Visibility.Visible;
        var st = _srcStretch;
        // Segments are listed as pixel ranges A-B, numbered from 1; an empty list means the whole
        // axis stretches.
        ParamHSeg.Text = st.HSegs.Count > 0 ? string.Join(" · ", st.HSegs.Select((seg, i) => $"段{i + 1}: {seg.A}-{seg.B}px")) : "无（整图横向拉伸）";
        ParamVSeg.Text = st.VSegs.Count > 0 ? string.Join(" · ", st.VSegs.Select((seg, i) => $"段{i + 1}: {seg.A}-{seg.B}px")) : "无（整图纵向拉伸）";
        ParamPL.Text = st.Pad.Left.ToString(); ParamPR.Text = st.Pad.Right.ToString(); ParamPT.Text = st.Pad.Top.ToString(); ParamPB.Text = st.Pad.Bottom.ToString();
    }

    private void RenderAll()
    {
        if (!_uiReady) return;
        RenderSourcePreview();
        RenderTargetPreview();
    }

    private void RenderSourcePreview()
    {
        if (_sourceBmp == null || _srcStretch == null) { SrcPreview.Source = null; SrcPreviewEmpty.Visibility = Visibility.Visible; return; }
        SrcPreview.Source = NinePatchUi.RenderSourcePreview(_sourceBmp, _srcStretch, _backdrop);
        SrcPreviewEmpty.Visibility = Visibility.Collapsed;
    }

    private void RenderTargetPreview()
    {
        // The name is cleared too, so no stale label stays under an empty preview.
        if (_srcStretch == null || _targets.Count == 0) { TgtPreview.Source = null; TgtPreviewEmpty.Visibility = Visibility.Visible; TgtPreviewName.Text = ""; return; }
        var first = _targets[0];
        TgtPreviewName.Text = $"{first.Name}（{first.W} × {first.H}）";
        // Rebuilds the nine-patch for the first target on every call, e.g. after each scale or
        // backdrop change.
        var result = BuildNinePatch(first.Image, _srcStretch, _exportScale);
        TgtPreview.Source = NinePatchUi.RenderTargetPreview(result, _backdrop);
        TgtPreviewEmpty.Visibility = Visibility.Collapsed;
    }

    private void UpdateDownloadState()
    {
        // Download needs both parsed rules and at least one target.
        bool ok = _srcStretch != null && _targets.Count > 0;
        DownloadBtn.IsEnabled = ok;
    }

    private void OnDownload(object s, RoutedEventArgs e)
    {
        if (!_uiReady || _srcStretch == null || _targets.Count == 0) return;
        try
        {
            // One target is saved directly as .9.png; two or more go into a single zip.
            if (_targets.Count == 1)
            {
                var path = ExportTarget.SinglePath(_targets[0].Path, _targets[0].Name, ".9.png", "保存 .9.png", "PNG 图片|*.png");
                if (path == null) return;
                SavePng(BuildNinePatch(_targets[0].Image, _srcStretch, _exportScale), path);
            }
            else
            {
                var path = ExportTarget.SinglePath(_targets[0].Path, "9patch_copy", ".zip", "保存压缩包", "ZIP 压缩包|*.zip");
                if (path == null) return;
                // File.Create overwrites any existing file; the archive is finished when the using
                // scope ends.
                using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
                foreach (var t in _targets)
                {
                    var result = BuildNinePatch(t.Image, _srcStretch, _exportScale);
                    // Each target becomes its own entry, named by ExportTarget.BuildFileName with
                    // a .9.png suffix.
                    var entry = zip.CreateEntry(ExportTarget.BuildFileName(t.Name, ".9.png"));
                    using var es = entry.Open();
                    var bytes = EncodePng(result);
                    es.Write(bytes, 0, bytes.Length);
                }
            }
        }
        catch (Exception ex) { MessageBox.Show("处理出错：" + ex.Message, "提示"); }
    }

    private static byte[] StraightBgra(BitmapSource src)
    {
        // Converts any input format to 32-bit straight-alpha BGRA, the layout handed to RustApi;
        // the stride is width × 4 with no row padding.
        var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        conv.Freeze();
        var pixels = new byte[src.PixelWidth * src.PixelHeight * 4];
        conv.CopyPixels(pixels, src.PixelWidth * 4, 0);
        return pixels;
    }

    private static BitmapSource ToBitmap(RustApi.NpPixels px)
    {
        // The returned bytes are premultiplied, so they are wrapped as Pbgra32 at 96 DPI.
        var bmp = BitmapSource.Create(px.Width, px.Height, 96, 96, PixelFormats.Pbgra32, null, px.PremultipliedBgra, px.Width * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// A null result from the native parse becomes the exception built by
    /// RustApi.CoreMissing("np_parse").
    /// </summary>
    private static NinePatchStretch ParseSource(BitmapSource img)
        => RustApi.ParseNinePatchSource(StraightBgra(img), img.PixelWidth, img.PixelHeight) ?? throw RustApi.CoreMissing("np_parse");

    /// <summary>
    /// Pairs the target's pixels with the source rules (base size, segments, padding) and the
    /// export scale; a null result throws via CoreMissing("np_build").
    /// </summary>
    private static BitmapSource BuildNinePatch(BitmapSource img, NinePatchStretch st, double exportScale)
        => ToBitmap(RustApi.BuildNinePatch(StraightBgra(img), img.PixelWidth, img.PixelHeight,
               st.BaseW, st.BaseH, st.HSegs, st.VSegs, st.Pad, exportScale, 0, 0) ?? throw RustApi.CoreMissing("np_build"));

    /// <summary>
    /// Uses the same file as both source and target, then forces a synchronous layout pass so the
    /// loaded previews are measured and arranged.
    /// </summary>
    internal void PrepareForSnapshot(string path)
    {
        HandleSource(path);
        HandleTargets(new[] { path });
        UpdateLayout();
    }

    /// <summary>
    /// Encodes to a file; EncodePng below produces the same PNG bytes in memory for zip entries.
    /// </summary>
    private static void SavePng(BitmapSource b, string path)
    {
        using var fs = File.Create(path);
        var enc = new PngBitmapEncoder { Frames = { BitmapFrame.Create(b) } };
        enc.Save(fs);
    }

    private static byte[] EncodePng(BitmapSource b)
    {
        var enc = new PngBitmapEncoder { Frames = { BitmapFrame.Create(b) } };
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
