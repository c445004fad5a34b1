/*
 * Pads images for export. Files come from the picker, a drop or the last folder selection; each is
 * decoded once and cached with a thumbnail and a preview copy. Numeric boxes and their sliders
 * mirror each other, and the shared _sync flag stops the paired handlers from echoing each other's
 * writes. OnProcess turns each image into BGRA32 bytes, parses .9.png stretch lines when present,
 * and renders it through RustApi.RenderPadded, storing the result on the item. The selected item
 * drives the before/after preview and the pane layout, and OnSave writes the results as PNG, one
 * file or a batch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JallaVo.Core;

namespace JallaVo.Tools;

/// <summary>
/// 添加内边距工具控件。
///
/// 列表里可放多张图片，选中哪一张就预览哪一张；处理时逐张生成结果，保存时单张另存、多张批量导出。
///
/// .9.png 会先解析拉伸线，再按图片正文重算内边距与拉伸线，避免拉伸线残片混进正文。
/// </summary>
public partial class AddPaddingControl : UserControl
{
    /// <summary>
    /// Padding bounds shared by the PaddingValue clamp, the commit handler and its out-of-range
    /// hint.
    /// </summary>
    private const int PaddingMin = 0;
    private const int PaddingMax = 200;
    /// <summary>
    /// Output width and height bounds; every size path clamps each side to this range on its own.
    /// </summary>
    private const int SizeMin = 10;
    private const int SizeMax = 5000;
    /// <summary>
    /// Side-by-side panes need at least this width each after the gap is taken off. At 500 px, (500
    /// - 10) / 2 = 245 is below 258, so the panes stack.
    /// </summary>
    private const double MinPaneWidth = 258;
    private const double PaneGap = 10;

    /// <summary>
    /// Lowercase extensions with the dot; dropped paths are lowercased before they are compared
    /// against this list.
    /// </summary>
    private static readonly string[] Extensions =
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tiff", ".tif", ".webp", ".ico",
    };

    /// <summary>
    /// Bound to the Files list; every add, move, remove or clear raises CollectionChanged, which
    /// reruns UpdateFileState.
    /// </summary>
    private readonly ObservableCollection<PadImageItem> _files = [];
    /// <summary>
    /// True while code writes a box or slider, so the paired TextChanged or ValueChanged handler
    /// returns instead of writing back.
    /// </summary>
    private bool _sync;
    /// <summary>
    /// Preview-only backdrop colour; null means the checkerboard shows.
    /// </summary>
    private Color? _backdrop;
    /// <summary>
    /// Stays false until the constructor finishes, so handlers that XAML raises during
    /// InitializeComponent return early.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// Last pane mode applied; SetPaneMode compares against it to skip rebuilding the grid.
    /// </summary>
    private bool _sideBySide;

    /// <summary>
    /// ItemsSource is set before the CollectionChanged subscription, and _uiReady is raised only
    /// after the first state, opacity and preview refreshes.
    /// </summary>
    public AddPaddingControl()
    {
        InitializeComponent();
        Files.ItemsSource = _files;
        _files.CollectionChanged += (_, _) => UpdateFileState();
        UpdateFileState();
        UpdateOpacityPreview();
        UpdatePreview();
        _uiReady = true;
        // Hands SelectionRestore a check for whether the list already has files, plus the callback
        // that reloads the last selection.
        SelectionRestore.Attach(
            this,
            () => _files.Count > 0,
            RestoreLastSelection);
    }

    /// <summary>首次打开工具且列表为空时，恢复文件夹页上次的图片。</summary>
    private void RestoreLastSelection()
    {
        // AddFiles skips any of these paths that no longer exist or fail to decode.
        IReadOnlyList<string> last = LastSelection.GetImages();
        if (last.Count > 0)
        {
            AddFiles(last.ToArray());
        }
    }

    // ---------- 输入工具 ----------

    private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

    /// <summary>
    /// Trims the text and parses it as an invariant integer. Null, empty, non-numeric or
    /// overflowing text gives the fallback, so " 12 " gives 12 and "abc" gives the fallback.
    /// </summary>
    private static int ParseInt(string? text, int fallback)
    {
        return int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
            ? v
            : fallback;
    }

    /// <summary>
    /// Re-parsed and clamped on every read, so text of "250" reads as 200 and unparsable text reads
    /// as 9.
    /// </summary>
    private int PaddingValue => Clamp(ParseInt(PaddingInput.Text, 9), PaddingMin, PaddingMax);

    private int WidthValue => Clamp(ParseInt(WidthInput.Text, 192), SizeMin, SizeMax);

    private int HeightValue => Clamp(ParseInt(HeightInput.Text, 192), SizeMin, SizeMax);

    /// <summary>
    /// Unparsable opacity reads as 0 here, unlike ResetPage, which writes 100.
    /// </summary>
    private int OpacityPercent => Clamp(ParseInt(OpacityInput.Text, 0), 0, 100);

    private bool KeepRatioOn => KeepRatio.IsChecked == true;

    /// <summary>
    /// Any text TryParseHex rejects makes this white.
    /// </summary>
    private Color BackgroundColor => TryParseHex(ColorHex.Text, out Color c) ? c : Colors.White;

    /// <summary>
    /// Accepts only '#' followed by exactly six hex digits, with no alpha and no three-digit form.
    /// "#1A2B3C" gives R 26, G 43, B 60, and "#FFF" is rejected.
    /// </summary>
    private static bool TryParseHex(string? text, out Color color)
    {
        color = Colors.White;
        string s = (text ?? "").Trim();
        if (s.Length != 7 || s[0] != '#')
        {
            return false;
        }

        for (int i = 1; i < 7; i++)
        {
            if (!Uri.IsHexDigit(s[i]))
            {
                return false;
            }
        }

        color = Color.FromRgb(
            byte.Parse(s.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(s.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(s.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Always writes uppercase two-digit channels, a form TryParseHex accepts.
    /// </summary>
    private static string HexText(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// SetResourceReference keeps the hint colour tied to the named theme brush, so it follows
    /// resource changes.
    /// </summary>
    private void ShowHint(string message, bool warning)
    {
        HintText.Text = message;
        HintText.SetResourceReference(TextBlock.ForegroundProperty,
            warning ? "WarningBrush" : "SuccessBrush");
    }

    private void ClearHint()
    {
        HintText.Text = "";
        HintText.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
    }

    // ---------- 同步：方框 ⇄ 滑块 ----------

    private void OnPaddingText(object? sender, TextChangedEventArgs e)
    {
        // Live mirroring only: a valid number moves the slider, clamped, but the typed text stays
        // as is until OnPaddingCommit rewrites it.
        if (!_uiReady || _sync) return;
        if (!int.TryParse(PaddingInput.Text, out int v)) return;
        _sync = true;
        PaddingSlider.Value = Clamp(v, PaddingMin, PaddingMax);
        _sync = false;
    }

    private void OnPaddingSlider(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_uiReady || _sync) return;
        _sync = true;
        // The slider's double is rounded so the box only ever shows whole pixels.
        PaddingInput.Text = ((int)Math.Round(PaddingSlider.Value)).ToString(CultureInfo.InvariantCulture);
        _sync = false;
    }

    /// <summary>内边距输入框提交：越界时提示，并夹到范围内。</summary>
    private void OnPaddingCommit(object? sender, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        // Unparsable text falls back to 9, which equals its clamped value, so the box is reset to
        // 9 without a hint.
        int raw = ParseInt(PaddingInput.Text, 9);
        int v = Clamp(raw, PaddingMin, PaddingMax);
        _sync = true;
        PaddingInput.Text = v.ToString(CultureInfo.InvariantCulture);
        PaddingSlider.Value = v;
        _sync = false;
        if (v != raw)
        {
            ShowHint($"内边距超出范围，已夹到 {v} px（{PaddingMin} ~ {PaddingMax}）", true);
        }
    }

    /// <summary>输出宽/高提交：越界提示并夹到 10 ~ 5000；开启「保持比例」时另一边随原图比例重算。</summary>
    private void OnSizeCommit(object? sender, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        // OnNumericKeyDown forwards the TextBox as sender, so Enter in the height box counts as a
        // height edit here.
        bool widthEdited = sender == WidthInput;
        int rawW = ParseInt(WidthInput.Text, 192);
        int rawH = ParseInt(HeightInput.Text, 192);
        int w = Clamp(rawW, SizeMin, SizeMax);
        int h = Clamp(rawH, SizeMin, SizeMax);

        // The ratio comes from the selected image, or the first one when nothing is selected.
        PadImageItem? src = Files.SelectedItem as PadImageItem ?? _files.FirstOrDefault();
        bool ratioApplied = false;
        if (KeepRatio.IsChecked == true && src?.Decoded is { } img)
        {
            if (widthEdited)
            {
                // For a 400 × 300 image and width 192, the height becomes round(192 × 300 / 400) =
                // 144.
                int nh = Clamp((int)Math.Round((double)w * img.PixelHeight / img.PixelWidth), SizeMin, SizeMax);
                ratioApplied = nh != h;
                h = nh;
            }
            else
            {
                int nw = Clamp((int)Math.Round((double)h * img.PixelWidth / img.PixelHeight), SizeMin, SizeMax);
                ratioApplied = nw != w;
                w = nw;
            }
        }

        _sync = true;
        WidthInput.Text = w.ToString(CultureInfo.InvariantCulture);
        HeightInput.Text = h.ToString(CultureInfo.InvariantCulture);
        _sync = false;

        // Range is judged on the raw typed values, and the range warning takes precedence over the
        // ratio notice.
        if (rawW < SizeMin || rawW > SizeMax || rawH < SizeMin || rawH > SizeMax)
        {
            ShowHint($"输出尺寸超出范围，已夹到 {w} × {h} px（{SizeMin} ~ {SizeMax}）", true);
        }
        else if (ratioApplied)
        {
            ShowHint($"已按原图比例联动为 {w} × {h} px", false);
        }
    }

    /// <summary>只把输出宽高夹到 10 ~ 5000，不做比例联动。</summary>
    private void ClampSizeOnly()
    {
        // OnProcess calls this rather than OnSizeCommit, so pressing Process never rewrites the
        // other side from the ratio.
        int rawW = ParseInt(WidthInput.Text, 192);
        int rawH = ParseInt(HeightInput.Text, 192);
        _sync = true;
        WidthInput.Text = Clamp(rawW, SizeMin, SizeMax).ToString(CultureInfo.InvariantCulture);
        HeightInput.Text = Clamp(rawH, SizeMin, SizeMax).ToString(CultureInfo.InvariantCulture);
        _sync = false;
    }

    /// <summary>开启保持原图比例后立刻按当前图片对齐输出尺寸。</summary>
    private void OnKeepRatioChecked(object? sender, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        SyncSizeFromImage();
    }

    /// <summary>把输出宽高对齐到当前图片的原始像素尺寸（夹到 10 ~ 5000）。</summary>
    private void SyncSizeFromImage()
    {
        // Output is set to the image's own pixel size, with each side clamped separately, so a
        // 6000 × 3000 image gives 5000 × 3000.
        if (KeepRatio.IsChecked != true)
        {
            return;
        }

        PadImageItem? item = Files.SelectedItem as PadImageItem ?? _files.FirstOrDefault();
        if (item?.Decoded is not { } img)
        {
            return;
        }

        _sync = true;
        WidthInput.Text = Clamp(img.PixelWidth, SizeMin, SizeMax).ToString(CultureInfo.InvariantCulture);
        HeightInput.Text = Clamp(img.PixelHeight, SizeMin, SizeMax).ToString(CultureInfo.InvariantCulture);
        _sync = false;
    }

    /// <summary>保持比例时，编辑宽/高的同时把另一边算出来（不改动用户正在输入的数字）。</summary>
    private void OnSizeText(object? sender, TextChangedEventArgs e)
    {
        // Only the opposite box is written; the edited text is left untouched and is clamped later
        // by OnSizeCommit.
        if (!_uiReady || _sync) return;
        if (KeepRatio.IsChecked != true) return;
        PadImageItem? src = Files.SelectedItem as PadImageItem ?? _files.FirstOrDefault();
        if (src?.Decoded is not { } img) return;

        bool widthEdited = sender == WidthInput;
        // A fallback of -1 makes unparsable or non-positive text a no-op instead of producing a
        // zero-based size.
        int v = ParseInt(widthEdited ? WidthInput.Text : HeightInput.Text, -1);
        if (v <= 0) return;

        _sync = true;
        if (widthEdited)
        {
            HeightInput.Text = Clamp((int)Math.Round((double)v * img.PixelHeight / img.PixelWidth), SizeMin, SizeMax)
                .ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            WidthInput.Text = Clamp((int)Math.Round((double)v * img.PixelWidth / img.PixelHeight), SizeMin, SizeMax)
                .ToString(CultureInfo.InvariantCulture);
        }
        _sync = false;
    }

    // ---------- 颜色：方框 ⇄ 色环 ----------

    private void OnColorHexText(object? sender, TextChangedEventArgs e)
    {
        // Applies the colour live without rewriting the box being typed in; there is no _sync
        // check, so code writes to ColorHex also come through here.
        if (!_uiReady) return;
        if (!TryParseHex(ColorHex.Text, out Color c)) return;
        ApplyBackgroundColor(c, syncText: false);
    }

    /// <summary>#RRGGBB 方框提交：格式不对时提示，回退到当前背景色。</summary>
    private void OnColorHexCommit(object? sender, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        if (TryParseHex(ColorHex.Text, out Color c))
        {
            ApplyBackgroundColor(c, syncText: true);
        }
        else
        {
            // BackgroundColor reads the same unparsable text, so it yields white. Setting the box
            // to "#FFFFFF" fires OnColorHexText, which applies white to the swatch and the opacity
            // preview.
            ColorHex.Text = HexText(BackgroundColor);
            ShowHint("背景颜色请使用 #RRGGBB 格式", true);
        }
    }

    /// <summary>弹色环选色，阻塞直到用户取消 / 选定。</summary>
    private void OnPickColor(object sender, RoutedEventArgs e)
    {
        // A null return is treated as a cancel and changes nothing.
        Color? picked = JallaVo.Controls.ColorWheelDialog.Pick(Window.GetWindow(this), BackgroundColor);
        if (picked == null)
        {
            return;
        }
        ApplyBackgroundColor(picked.Value, syncText: true);
    }

    /// <summary>
    /// syncText is false when called from the text handler; when it is true, writing ColorHex fires
    /// OnColorHexText, which applies the same colour a second time.
    /// </summary>
    private void ApplyBackgroundColor(Color c, bool syncText)
    {
        if (syncText)
        {
            ColorHex.Text = HexText(c);
        }
        ColorSwatch.Background = new SolidColorBrush(c);
        UpdateOpacityPreview();
    }

    // ---------- 不透明度 ----------

    private void OnOpacityText(object? sender, TextChangedEventArgs e)
    {
        // OnOpacitySlider returns early under _sync, so the preview is refreshed here directly.
        if (!_uiReady || _sync) return;
        if (!int.TryParse(OpacityInput.Text, out int v)) return;
        _sync = true;
        OpacitySlider.Value = Clamp(v, 0, 100);
        _sync = false;
        UpdateOpacityPreview();
    }

    private void OnOpacitySlider(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_uiReady || _sync) return;
        _sync = true;
        OpacityInput.Text = ((int)Math.Round(OpacitySlider.Value)).ToString(CultureInfo.InvariantCulture);
        _sync = false;
        UpdateOpacityPreview();
    }

    private void OnOpacityCommit(object? sender, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        // Unparsable text becomes 0 and matches its clamp, so it is reset without a hint.
        int raw = ParseInt(OpacityInput.Text, 0);
        int v = Clamp(raw, 0, 100);
        _sync = true;
        OpacityInput.Text = v.ToString(CultureInfo.InvariantCulture);
        OpacitySlider.Value = v;
        _sync = false;
        if (v != raw)
        {
            ShowHint($"不透明度超出范围，已夹到 {v}%", true);
        }
    }

    /// <summary>按 Enter 等同于按 Tab：触发当前输入框的提交校验。</summary>
    private void OnNumericKeyDown(object sender, KeyEventArgs e)
    {
        // PaddingInput and OpacityInput have their own commits, and any other box goes to the size
        // commit. Handled stops Enter from going any further.
        if (e.Key != Key.Enter || sender is not TextBox tb) return;
        if (tb == PaddingInput) OnPaddingCommit(sender, e);
        else if (tb == OpacityInput) OnOpacityCommit(sender, e);
        else OnSizeCommit(sender, e);
        e.Handled = true;
    }

    private void OnKeepRatioLabel(object sender, MouseButtonEventArgs e)
    {
        // A null state counts as unchecked, so the click leaves the box checked.
        KeepRatio.IsChecked = KeepRatio.IsChecked != true;
    }

    private void UpdateOpacityPreview()
    {
        Color c = BackgroundColor;
        // At 50 %, alpha is Math.Round(127.5), which is 128.
        double a = OpacityPercent / 100.0;
        // 用「背景色 × 不透明度」覆盖在格子预览区上，方便看出半透明效果。
        OpacityPreviewFill.Background = new SolidColorBrush(
            Color.FromArgb((byte)Math.Round(255 * a), c.R, c.G, c.B));
    }

    // ---------- 文件 ----------

    private void OnPick(object sender, RoutedEventArgs e)
    {
        // The filter lists *.tiff only, while dropped files are matched against the Extensions
        // list.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择图片",
            Multiselect = true,
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp;*.ico|所有文件|*.*",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        AddFiles(dialog.FileNames);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; anything else shows none.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped)
        {
            return;
        }

        var paths = new List<string>();
        foreach (string p in dropped)
        {
            // A dropped file must carry a listed extension. A dropped folder contributes only the
            // matching files directly inside it, because GetFiles is not recursive here.
            if (File.Exists(p) && Extensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
            {
                paths.Add(p);
            }
            else if (Directory.Exists(p))
            {
                paths.AddRange(Directory.GetFiles(p).Where(
                    x => Extensions.Contains(Path.GetExtension(x).ToLowerInvariant())));
            }
        }

        // Also reached when the drop held only unsupported files or empty folders.
        if (paths.Count == 0)
        {
            ShowHint("请选择有效的图片文件", true);
            return;
        }
        AddFiles(paths.ToArray());
    }

    /// <summary>增量追加，跳过已在列表中或无法解码的文件，并按图片名自然排序。</summary>
    private void AddFiles(string[] paths)
    {
        // Duplicates are detected by a case-insensitive path match, and files that fail to decode
        // are skipped without a message. Each item keeps the full decode plus a 96 px thumbnail
        // and a 1400 px preview copy.
        bool added = false;
        foreach (string path in paths)
        {
            if (!File.Exists(path) || _files.Any(f => string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            BitmapSource? decoded = Decode(path);
            if (decoded == null)
            {
                continue;
            }
            _files.Add(new PadImageItem
            {
                FilePath = path,
                FileName = Path.GetFileName(path),
                SizeText = $"{decoded.PixelWidth} × {decoded.PixelHeight} | {BitmapTools.FormatSize(new FileInfo(path).Length)}",
                Thumbnail = Downscale(decoded, 96),
                Display = Downscale(decoded, 1400),
                Decoded = decoded,
            });
            added = true;
        }

        // Reached when every path was missing, a duplicate or undecodable.
        if (!added)
        {
            ShowHint("没有可添加的新图片", true);
            return;
        }

        // Sorting uses Move on the existing collection rather than replacing it, so the binding
        // and items stay the same. After each step, slots 0..i already hold their final items, and
        // OrderBy keeps equal names in their current order.
        List<PadImageItem> ordered = _files.OrderBy(f => f.FileName, Comparer<string>.Create(NaturalCompare)).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            _files.Move(_files.IndexOf(ordered[i]), i);
        }

        // A first item is selected only when nothing was selected before, so an existing selection
        // survives the append.
        if (Files.SelectedIndex < 0)
        {
            Files.SelectedIndex = 0;
        }
        LastSelection.SetImages(_files.Select(f => f.FilePath));
        // This runs after the selection is settled, so the output size follows the selected image
        // when KeepRatio is on.
        SyncSizeFromImage();
        ClearHint();
        UpdateFileState();
        UpdatePreview();
    }

    private void OnRemoveOne(object sender, RoutedEventArgs e)
    {
        // The remove button carries its item in Tag.
        if (sender is FrameworkElement { Tag: PadImageItem item })
        {
            int index = _files.IndexOf(item);
            if (index < 0)
            {
                return;
            }
            _files.RemoveAt(index);
            // The CollectionChanged handler has already refreshed the empty state, so only the
            // hint and preview need clearing.
            if (_files.Count == 0)
            {
                ClearHint();
                UpdatePreview();
                return;
            }
            // Keeps the same slot selected, or the new last slot when the removed item was last.
            Files.SelectedIndex = Math.Min(index, _files.Count - 1);
            UpdateFileState();
            UpdatePreview();
        }
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        Files.SelectedIndex = -1;
        ClearHint();
        UpdateFileState();
        UpdatePreview();
    }

    private void OnFileSelected(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;
        // Writes IsSelected on every item so only the selected index reads true.
        RefreshSelectionFlags();
        UpdatePreview();
    }

    private void RefreshSelectionFlags()
    {
        for (int i = 0; i < _files.Count; i++)
        {
            _files[i].IsSelected = i == Files.SelectedIndex;
        }
    }

    /// <summary>根据文件列表是否为空刷新：空状态 / 清空，以及「保存」按钮。</summary>
    private void UpdateFileState()
    {
        bool any = _files.Count > 0;
        EmptyFiles.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        ClearBtn.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // Save is enabled only when at least one item holds a processed Result.
        SaveBtn.IsEnabled = _files.Any(f => f.Result != null);
    }

    // ---------- 图像工具 ----------

    private static BitmapSource? Decode(string path)
    {
        // OnLoad reads the whole stream during EndInit, so the bitmap stays usable after the using
        // block closes the file. Freeze makes it immutable. Any exception, such as an unreadable
        // or non-image file, returns null.
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = stream;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the same instance when the longest side already fits. Otherwise it scales both axes
    /// evenly, so 3000 × 2000 with a limit of 1400 uses s ≈ 0.467 and gives about 1400 × 933.
    /// </summary>
    internal static BitmapSource Downscale(BitmapSource src, int maxSide)
    {
        int side = Math.Max(src.PixelWidth, src.PixelHeight);
        if (side <= maxSide)
        {
            return src;
        }
        double s = (double)maxSide / side;
        var scaled = new TransformedBitmap(src, new System.Windows.Media.ScaleTransform(s, s));
        scaled.Freeze();
        return scaled;
    }

    /// <summary>
    /// Converts to Bgra32 only when needed, then copies tightly packed rows with a stride of w × 4.
    /// A 10 × 5 image yields 200 bytes.
    /// </summary>
    internal static byte[] ToBgra32(BitmapSource src, out int w, out int h)
    {
        BitmapSource bgra = src;
        if (bgra.Format != PixelFormats.Bgra32)
        {
            var converted = new FormatConvertedBitmap(bgra, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            bgra = converted;
        }

        w = bgra.PixelWidth;
        h = bgra.PixelHeight;
        var pixels = new byte[w * h * 4];
        bgra.CopyPixels(pixels, w * 4, 0);
        return pixels;
    }

    /// <summary>自然排序：文件名里的数字按数值比较。</summary>
    private static int NaturalCompare(string? a, string? b)
    {
        // Runs of digits compare by value: leading zeros are stripped, a longer run sorts later,
        // and equal lengths compare ordinally. So "img2" sorts before "img10". Other characters
        // compare one at a time, ignoring case.
        int i = 0, j = 0;
        while (i < a!.Length && j < b!.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                string da = a[si..i].TrimStart('0'), db = b[sj..j].TrimStart('0');
                if (da.Length != db.Length)
                {
                    return da.Length - db.Length;
                }
                int n = string.CompareOrdinal(da, db);
                if (n != 0)
                {
                    return n;
                }
            }
            else
            {
                int c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.OrdinalIgnoreCase);
                if (c != 0)
                {
                    return c;
                }
                i++;
                j++;
            }
        }
        // When all compared parts match, the shorter name sorts first, so "a1" sorts before "a01".
        return a.Length - b.Length;
    }

    // ---------- 处理（逐张） ----------

    private void OnProcess(object sender, RoutedEventArgs e)
    {
        if (_files.Count == 0)
        {
            ShowHint("请先上传图片", true);
            return;
        }

        // 点处理按钮时再统一校正一次数值框，避免用户直接点按钮跳过失焦校验导致读到越界值。
        OnPaddingCommit(sender, e);
        ClampSizeOnly();
        OnOpacityCommit(sender, e);

        int padding = PaddingValue;
        int width = WidthValue;
        int height = HeightValue;
        bool keep = KeepRatioOn;
        Color bg = BackgroundColor;
        // Converted to a 0–1 fraction for the renderer.
        double opacity = OpacityPercent / 100.0;

        // Starts at the requested padding and drops to the smallest effective padding any image
        // reports, to drive the warning below.
        int effectiveMin = padding;
        int ninePatchCount = 0;

        foreach (PadImageItem item in _files)
        {
            // .9.png 先解析拉伸线，按正文重算内边距与拉伸线；普通图走原流程。
            bool isNinePatch = item.FileName.EndsWith(".9.png", StringComparison.OrdinalIgnoreCase);
            int[]? ninePatch = null;

            // Each pass works from the full-size decode, never from the preview copies.
            byte[] pixels = ToBgra32(item.Decoded, out int w, out int h);
            if (isNinePatch)
            {
                // A null parse means no stretch lines were found, and the image is then rendered
                // as a plain image with ninePatch still null.
                ninePatch = RustApi.ParseNinePatch(pixels, w, h);
                if (ninePatch != null)
                {
                    ninePatchCount++;
                }
            }

            RustApi.PaddedResult? result = RustApi.RenderPadded(
                pixels, w, h, width, height, padding,
                keep, bg.R, bg.G, bg.B, opacity, ninePatch);

            // A null render leaves that item unchanged and moves on to the next image.
            if (result == null)
            {
                continue;
            }
            // The renderer returns premultiplied BGRA. The full result is kept for saving and a
            // copy capped at 1200 px for the preview.
            item.Result = BitmapTools.FromPbgra(result.PremultipliedBgra, result.Width, result.Height);
            item.ResultDisplay = Downscale(item.Result, 1200);
            effectiveMin = Math.Min(effectiveMin, result.EffectivePadding);
        }

        SaveBtn.IsEnabled = true;
        UpdatePreview();

        // For example, asking for 200 px when an image reports 40 produces a warning that names
        // 40.
        if (effectiveMin != padding)
        {
            ShowHint($"内边距 {padding} px 超出输出尺寸，本次按 {effectiveMin} px 处理", true);
        }
        else if (ninePatchCount > 0)
        {
            ShowHint($"已处理 {_files.Count} 张图片（.9 图拉伸线已按原图效果重算）", false);
        }
        else
        {
            ShowHint($"已处理 {_files.Count} 张图片", false);
        }
    }

    // ---------- 预览 ----------

    /// <summary>
    /// 当前图片是竖图时前后预览左右并排，否则上下堆叠；
    /// 预览区宽度放不下两个最小宽度的框时也改为上下堆叠。
    /// </summary>
    private void ApplyPaneLayout()
    {
        // Portrait images go side by side. The width > 1 test skips the narrow-width fallback
        // before layout has given the grid a real size.
        PadImageItem? current = Files.SelectedItem as PadImageItem ?? (_files.Count > 0 ? _files[0] : null);
        BitmapSource? img = current?.Decoded;
        bool side = img != null && img.PixelHeight > img.PixelWidth;
        if (side)
        {
            double width = PaneGrid.ActualWidth;
            if (width > 1 && (width - PaneGap) / 2 < MinPaneWidth)
            {
                side = false;
            }
        }
        SetPaneMode(side);
    }

    private void SetPaneMode(bool side)
    {
        // _sideBySide starts false while the grid may have no rows yet, so the track count check
        // forces the first build.
        if (_sideBySide == side && IsPaneModeBuilt(side))
        {
            return;
        }

        _sideBySide = side;
        // Both track collections are rebuilt; the middle track is the gap and the panes sit in the
        // first and third tracks.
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
            Grid.SetRow(BeforeWrap, 0);
            Grid.SetColumn(BeforeWrap, 0);
            Grid.SetRow(AfterWrap, 0);
            Grid.SetColumn(AfterWrap, 2);
        }
        else
        {
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = star });
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = gap });
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = star });
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
            Grid.SetRow(BeforeWrap, 0);
            Grid.SetColumn(BeforeWrap, 0);
            Grid.SetRow(AfterWrap, 2);
            Grid.SetColumn(AfterWrap, 0);
        }
    }

    private bool IsPaneModeBuilt(bool side)
    {
        return side
            ? PaneGrid.ColumnDefinitions.Count == 3
            : PaneGrid.RowDefinitions.Count == 3;
    }

    /// <summary>
    /// Resizing can push a portrait layout under the minimum width, so the mode is checked again.
    /// </summary>
    private void OnPaneGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyPaneLayout();
    }

    private void UpdatePreview()
    {
        // The layout is applied first so that the mode matches the image shown.
        ApplyPaneLayout();
        PadImageItem? current = Files.SelectedItem as PadImageItem ?? (_files.Count > 0 ? _files[0] : null);

        // With an empty list, both panes return to their placeholders and the default captions.
        if (current == null)
        {
            BeforeImage.Source = null;
            BeforeImage.Visibility = Visibility.Collapsed;
            BeforeEmpty.Visibility = Visibility.Visible;
            AfterImage.Source = null;
            AfterImage.Visibility = Visibility.Collapsed;
            AfterEmpty.Visibility = Visibility.Visible;
            BeforeChecker.Visibility = Visibility.Collapsed;
            AfterChecker.Visibility = Visibility.Collapsed;
            BeforeCaption.Text = "原图";
            AfterCaption.Text = "处理后";
            InfoLine.Text = "-";
            return;
        }

        // The preview shows the 1400 px copy, while the caption reports the full decoded size.
        BeforeImage.Source = current.Display;
        BeforeImage.Visibility = Visibility.Visible;
        BeforeEmpty.Visibility = Visibility.Collapsed;
        BeforeChecker.Visibility = Visibility.Visible;
        BeforeCaption.Text = $"原图 · {current.Decoded.PixelWidth} × {current.Decoded.PixelHeight}";

        if (current.Result != null)
        {
            AfterImage.Source = current.ResultDisplay;
            AfterImage.Visibility = Visibility.Visible;
            AfterEmpty.Visibility = Visibility.Collapsed;
            AfterChecker.Visibility = Visibility.Visible;
            AfterCaption.Text = $"处理后 · {current.Result.PixelWidth} × {current.Result.PixelHeight}";
        }
        else
        {
            AfterImage.Source = null;
            AfterImage.Visibility = Visibility.Collapsed;
            AfterEmpty.Visibility = Visibility.Visible;
            AfterChecker.Visibility = Visibility.Collapsed;
            AfterCaption.Text = "处理后";
        }

        // Before processing, the info line shows the size the inputs currently plan; afterwards,
        // it shows the actual result size.
        string planW = current.Result != null
            ? current.Result.PixelWidth.ToString(CultureInfo.InvariantCulture)
            : WidthValue.ToString(CultureInfo.InvariantCulture);
        string planH = current.Result != null
            ? current.Result.PixelHeight.ToString(CultureInfo.InvariantCulture)
            : HeightValue.ToString(CultureInfo.InvariantCulture);
        InfoLine.Text = $"原图 {current.Decoded.PixelWidth} × {current.Decoded.PixelHeight}  →  输出 {planW} × {planH} · " +
                        $"内边距 {PaddingValue} px · 背景 {HexText(BackgroundColor)} · 不透明度 {OpacityPercent}%";
    }

    // ---------- 保存 ----------

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Only processed items are saved; the rest are ignored.
        List<PadImageItem> processed = _files.Where(f => f.Result != null).ToList();
        if (processed.Count == 0)
        {
            ShowHint("还没有处理结果可保存", true);
            return;
        }

        if (processed.Count == 1)
        {
            PadImageItem item = processed[0];
            string? path = ExportTarget.SinglePath(item.FilePath, item.FileName, ".png", "保存处理后的图片", "PNG 图片|*.png|所有文件|*.*");
            // A null path means the save dialog was cancelled.
            if (path == null) return;
            BitmapTools.SavePng(item.Result!, path);
            ShowHint($"已保存 · {Path.GetFileName(path)}", false);
        }
        else
        {
            // One directory is returned per source path and indexed in the same order as
            // processed; a null return means cancelled.
            string[]? dirs = ExportTarget.BatchDirectories(processed.Select(f => f.FilePath).ToList(), "选择保存处理结果的文件夹");
            if (dirs == null) return;
            int saved = 0;
            for (int i = 0; i < processed.Count; i++)
            {
                PadImageItem item = processed[i];
                // The output name is built from the source name with a .png extension, passed
                // through UniqueFilePath in that item's directory.
                string path = ExportTarget.UniqueFilePath(dirs[i], ExportTarget.BuildFileName(item.FileName, ".png"));
                try
                {
                    BitmapTools.SavePng(item.Result!, path);
                    saved++;
                }
                catch
                {
                    // 单张失败不影响其余
                }
            }
            // The hint shows as a warning whenever any file failed to save.
            ShowHint($"已保存 {saved} / {processed.Count} 张", saved != processed.Count);
        }
    }

    // ---------- 预览背景色（只影响预览，不影响输出） ----------

    /// <summary>折叠/展开背景色面板。</summary>
    private void OnBackdropToggle(object sender, RoutedEventArgs e)
    {
        BackdropPanel.Visibility = BackdropPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void OnBackdropChecker(object sender, RoutedEventArgs e) => ClearBackdrop();

    private void OnBackdropPreset(object sender, RoutedEventArgs e)
    {
        // Each preset button supplies its colour through its own solid Background brush.
        if (sender is Button { Background: SolidColorBrush brush })
        {
            SetBackdrop(brush.Color);
        }
    }

    /// <summary>
    /// The custom swatch opens the same picker from both a mouse press and a click.
    /// </summary>
    private void OnBackdropCustom(object sender, MouseButtonEventArgs e) => PickBackdrop();
    private void OnBackdropCustomClick(object sender, RoutedEventArgs e) => PickBackdrop();

    /// <summary>弹自绘色环，选定后统一应用到预览。</summary>
    private void PickBackdrop()
    {
        Window? owner = Window.GetWindow(this);
        // The picker starts from the current backdrop, or white when the checkerboard is showing.
        Color? picked = JallaVo.Controls.ColorWheelDialog.Pick(owner, _backdrop ?? Colors.White);
        if (picked != null)
        {
            SetBackdrop(picked.Value);
        }
    }

    /// <summary>
    /// Only the preview overlays and indicator swatches change; output pixels and BackgroundColor
    /// are untouched.
    /// </summary>
    private void SetBackdrop(Color c)
    {
        _backdrop = c;
        BeforeOverlay.Background = new SolidColorBrush(c);
        AfterOverlay.Background = new SolidColorBrush(c);
        BeforeOverlay.Visibility = Visibility.Visible;
        AfterOverlay.Visibility = Visibility.Visible;
        BackdropDot.Background = new SolidColorBrush(c);
        BackdropSwatch.Background = new SolidColorBrush(c);
    }

    private void ClearBackdrop()
    {
        _backdrop = null;
        BeforeOverlay.Visibility = Visibility.Collapsed;
        AfterOverlay.Visibility = Visibility.Collapsed;
        // FindResource throws if the brush resource cannot be found.
        BackdropDot.Background = (System.Windows.Media.Brush)FindResource("CheckerLightBrush");
        BackdropSwatch.Background = (System.Windows.Media.Brush)FindResource("CheckerLightBrush");
    }

    // ---------- 截图支持 ----------

    internal void PrepareForSnapshot(string path)
    {
        // If the path is already listed, AddFiles skips it with a hint, but OnProcess still
        // processes the whole list.
        AddFiles([path]);
        OnProcess(this, new RoutedEventArgs());
        // Forces a synchronous layout pass so the preview is measured before the snapshot is
        // taken.
        UpdateLayout();
    }

    // ---------- 重置 ----------

    private void ResetPage()
    {
        _files.Clear();
        Files.SelectedIndex = -1;
        // These writes run under _sync, so the slider and box handlers skip them. ColorHex has no
        // _sync check, so writing "#FFFFFF" applies white and refreshes the opacity preview.
        _sync = true;
        PaddingInput.Text = "9";
        PaddingSlider.Value = 9;
        WidthInput.Text = "192";
        HeightInput.Text = "192";
        OpacityInput.Text = "100";
        OpacitySlider.Value = 100;
        ColorHex.Text = "#FFFFFF";
        _sync = false;
        // This is set after _sync is cleared; by now the list is empty, so SyncSizeFromImage would
        // find no image to copy.
        KeepRatio.IsChecked = true;
        ClearBackdrop();
        ClearHint();
        UpdateFileState();
        UpdatePreview();
    }
}
