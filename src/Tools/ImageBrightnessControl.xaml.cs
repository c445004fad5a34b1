/*
 * Lists image files chosen by dialog or drag and drop, measures each one's brightness off the UI
 * thread and shows a preview, two threshold verdicts, three progress bars and a histogram chart.
 * Every path into a result goes through AnalyzeAsync, which tags each run with a version number so
 * a slower earlier run cannot overwrite a newer one. _currentPath, _lastCircle, _result and
 * _histogram are shared state: the async analysis, the theme handler and the chart resize logic
 * all read them. Chart shapes are built once and then only repositioned. Reset and error paths
 * clear that state so the next request is not skipped as a repeat.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace JallaVo.Tools
{
    public partial class ImageBrightnessControl : UserControl, JallaVo.Core.IThemeAwarePage
    {
        /// <summary>
        /// Static brushes are shared by every instance of the control. Frozen ones from Solid and
        /// Grad never change, while the unfrozen Mutable brushes and GridLineBrush are recoloured
        /// in place by ApplySystemTheme, so every element already using them picks up the new
        /// colour.
        /// </summary>
        private static readonly SolidColorBrush FgWhite = Solid(255, 255, 255);
        private static readonly SolidColorBrush FgPlaceholder = Mutable(0x66, 0x70, 0x85);
        private static readonly SolidColorBrush FgTitle = Mutable(0x1D, 0x29, 0x39);
        private static readonly SolidColorBrush Veil = Solid(0x33, 255, 255, 255);
        private static readonly SolidColorBrush ChipOkBg = Solid(0xDC, 0xFC, 0xE7);
        private static readonly SolidColorBrush ChipOkFg = Solid(0x03, 0x70, 0x3C);
        private static readonly SolidColorBrush ChipWarnBg = Solid(0xFF, 0xF4, 0xE6);
        private static readonly SolidColorBrush ChipWarnFg = Solid(0xB4, 0x53, 0x09);
        private static readonly SolidColorBrush ChipBadBg = Solid(0xFE, 0xE2, 0xE2);
        private static readonly SolidColorBrush ChipBadFg = Solid(0xB4, 0x23, 0x18);
        private static readonly SolidColorBrush ChipWaitBg = Mutable(0xF2, 0xF4, 0xF7);
        private static readonly SolidColorBrush CardSurface = Mutable(255, 255, 255);
        private static readonly LinearGradientBrush VerdictSuccess = Grad(0x03, 0x98, 0x55, 0x27, 0xAE, 0x60, false);
        private static readonly LinearGradientBrush VerdictWarning = Grad(0xD9, 0x77, 0x06, 0xF5, 0x9E, 0x0B, false);
        private static readonly LinearGradientBrush VerdictDanger = Grad(0xD9, 0x2D, 0x20, 0xEF, 0x44, 0x44, false);
        /// <summary>
        /// Not readonly, because a frozen gradient cannot be retinted; ApplySystemTheme swaps in a
        /// new brush instead.
        /// </summary>
        private static LinearGradientBrush VerdictPlaceholder = Grad(0xEA, 0xEC, 0xF0, 0xF2, 0xF4, 0xF7, false);
        private static readonly LinearGradientBrush BarBrand = Grad(0x63, 0x66, 0xF1, 0x8B, 0x5C, 0xF6, true);
        private static readonly LinearGradientBrush BarOk = Grad(0x03, 0x98, 0x55, 0x27, 0xAE, 0x60, true);
        private static readonly LinearGradientBrush BarWarn = Grad(0xD9, 0x77, 0x06, 0xF5, 0x9E, 0x0B, true);
        private static readonly LinearGradientBrush BarDanger = Grad(0xD9, 0x2D, 0x20, 0xEF, 0x44, 0x44, true);
        private static readonly SolidColorBrush GridLineBrush = new SolidColorBrush(Color.FromArgb(0x10, 0x00, 0x00, 0x00));
        private static readonly SolidColorBrush ChartLineBrush = Solid(0x63, 0x66, 0xF1);
        private static readonly SolidColorBrush AvgLineBrush = Solid(0xBF, 0xF9, 0x73, 0x16);
        private static readonly LinearGradientBrush AreaBrush = MakeAreaBrush();

        /// <summary>
        /// Owns the Files collection bound to the chip list; the code-behind reads and edits it
        /// directly rather than through commands.
        /// </summary>
        private readonly ImageBrightnessViewModel _vm = new ImageBrightnessViewModel();
        /// <summary>
        /// Decoded previews keyed by path without regard to case. The dictionary is filled from
        /// Task.Run threads, so every access is under a lock on the dictionary itself.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, BitmapSource> _previewCache
            = new System.Collections.Generic.Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Path of the image last requested for analysis. It is set before the analysis finishes,
        /// so it also names an image whose analysis failed.
        /// </summary>
        private string _currentPath;
        private JallaVo.Core.BrightnessResult _result;
        private int[] _histogram;
        /// <summary>
        /// Incremented by each AnalyzeAsync call; a run whose captured value no longer matches
        /// drops its result.
        /// </summary>
        private int _analysisVersion;
        /// <summary>
        /// Circle-mode setting used for the last analysis; null means nothing has been analyzed
        /// since the last reset.
        /// </summary>
        private bool? _lastCircle;

        /// <summary>
        /// Chart elements created lazily by EnsureChartBuilt and reused on every redraw; _chartW
        /// and _chartH record the area size of the last successful draw.
        /// </summary>
        private bool _chartBuilt;
        private readonly Line[] _gridLines = new Line[5];
        private readonly TextBlock[] _gridLabels = new TextBlock[5];
        private Polygon _areaShape;
        private Polyline _lineShape;
        private Line _avgLine;
        private TextBlock _xTitle;
        private TextBlock _yTitle;
        private double _chartW, _chartH;
        /// <summary>
        /// Set while a redraw is waiting on the dispatcher, so bursts of resize events collapse
        /// into one draw.
        /// </summary>
        private bool _chartRedrawQueued;

        /// <summary>
        /// Binds the view model, keeps the empty-list hint in step with every change to Files, and
        /// hands SelectionRestore a check for whether files are already listed plus the callback
        /// that reloads the stored selection.
        /// </summary>
        public ImageBrightnessControl()
        {
            InitializeComponent();
            DataContext = _vm;
            FileChips.ItemsSource = _vm.Files;
            _vm.Files.CollectionChanged += delegate { UpdateFilesEmpty(); };
            UpdateFilesEmpty();
            ResetChartHint();
            JallaVo.Core.SelectionRestore.Attach(this, () => _vm.Files.Count > 0, RestoreLastSelection);
        }

        /// <summary>
        /// Re-adds each stored path as it is and analyzes the first one; nothing happens when no
        /// selection was stored.
        /// </summary>
        private async void RestoreLastSelection()
        {
            var last = JallaVo.Core.LastSelection.GetImages();
            if (last.Count == 0) return;
            foreach (var p in last)
                _vm.Files.Add(new ImageFileItem { FilePath = p, FileName = Path.GetFileName(p) });
            UpdateFilesEmpty();
            await AnalyzeAsync(last[0]);
        }

        /// <summary>
        /// Shows the empty hint only while the file list has no entries.
        /// </summary>
        private void UpdateFilesEmpty()
        {
            FilesEmpty.Visibility = _vm.Files.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Retints the mutable brushes in place and replaces the placeholder gradient. With no
        /// result on screen the placeholder is redrawn, passing the current subtitle so an error
        /// message stays visible. Result colours are fixed and are not touched.
        /// </summary>
        public void ApplySystemTheme(bool isDark)
        {
            FgPlaceholder.Color = Hex(isDark ? "#D0D0D0" : "#667085");
            FgTitle.Color = Hex(isDark ? "#FFFFFF" : "#1D2939");
            ChipWaitBg.Color = Hex(isDark ? "#26262B" : "#F2F4F7");
            CardSurface.Color = Hex(isDark ? "#1B1B1F" : "#FFFFFF");
            GridLineBrush.Color = isDark ? Color.FromArgb(0x1C, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x10, 0x00, 0x00, 0x00);
            VerdictPlaceholder = isDark ? Grad(0x26, 0x26, 0x2B, 0x1B, 0x1B, 0x1F, false) : Grad(0xEA, 0xEC, 0xF0, 0xF2, 0xF4, 0xF7, false);
            if (_result == null) ShowVerdictPlaceholder(VerdictSub.Text);
        }

        /// <summary>
        /// Parses a "#RRGGBB" string through WPF's ColorConverter.
        /// </summary>
        private static Color Hex(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        /// <summary>
        /// Frozen brushes are immutable and can be used from any thread.
        /// </summary>
        private static SolidColorBrush Solid(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static SolidColorBrush Solid(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// horizontal=true runs the gradient left to right for the bars; otherwise it runs
        /// diagonally for the verdict card.
        /// </summary>
        private static LinearGradientBrush Grad(byte r1, byte g1, byte b1, byte r2, byte g2, byte b2, bool horizontal)
        {
            var brush = new LinearGradientBrush(Color.FromRgb(r1, g1, b1), Color.FromRgb(r2, g2, b2),
                new Point(0, 0), horizontal ? new Point(1, 0) : new Point(1, 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Left unfrozen on purpose so its Color can be changed at runtime.
        /// </summary>
        private static SolidColorBrush Mutable(byte r, byte g, byte b)
        {
            return new SolidColorBrush(Color.FromRgb(r, g, b));
        }

        /// <summary>
        /// Fades top to bottom from a faint to an almost transparent tint, for the fill under the
        /// histogram line.
        /// </summary>
        private static LinearGradientBrush MakeAreaBrush()
        {
            var b = new LinearGradientBrush(Color.FromArgb(0x38, 0x63, 0x66, 0xF1), Color.FromArgb(0x03, 0x8B, 0x5C, 0xF6), new Point(0, 0), new Point(0, 1));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Adds every selected file that exists and is not yet listed (paths compared ignoring
        /// case). Then it saves the whole list and analyzes the first file that was newly added.
        /// </summary>
        private async void OnPick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择图片",
                Multiselect = true,
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp|所有文件|*.*"
            };
            if (dialog.ShowDialog() != true) return;

            string firstNew = null;
            foreach (string p in dialog.FileNames)
            {
                if (!File.Exists(p)) continue;
                if (_vm.Files.Any(f => string.Equals(f.FilePath, p, StringComparison.OrdinalIgnoreCase))) continue;
                _vm.Files.Add(new ImageFileItem { FilePath = p, FileName = Path.GetFileName(p) });
                if (firstNew == null) firstNew = p;
            }
            // When every pick was a duplicate or missing, an error is shown instead, which also
            // clears the preview and chart.
            if (firstNew == null) { ShowError("没有新增图片（可能已添加过，或文件不存在）"); return; }

            JallaVo.Core.LastSelection.SetImages(_vm.Files.Select(f => f.FilePath));
            await AnalyzeAsync(firstNew);
        }

        private void OnDragEnter(object sender, System.Windows.DragEventArgs e) { OnDragOver(sender, e); }

        /// <summary>
        /// Advertises Copy only for file drops so other drag data shows the no-drop cursor. Marking
        /// the event handled stops default handling from overriding the effect.
        /// </summary>
        private void OnDragOver(object sender, System.Windows.DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Accepts dropped files and folders. A folder adds only its own files with a listed image
        /// extension, matched in lower case; subfolders are not searched. Duplicates are skipped
        /// just as in OnPick.
        /// </summary>
        private async void OnDrop(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
            var items = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
            if (items == null) return;

            string firstNew = null;
            try
            {
                foreach (string raw in items)
                {
                    if (File.Exists(raw))
                    {
                        if (!_vm.Files.Any(f => string.Equals(f.FilePath, raw, StringComparison.OrdinalIgnoreCase)))
                        {
                            _vm.Files.Add(new ImageFileItem { FilePath = raw, FileName = Path.GetFileName(raw) });
                            if (firstNew == null) firstNew = raw;
                        }
                    }
                    else if (Directory.Exists(raw))
                    {
                        var exts = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tiff", ".webp" };
                        foreach (var f in Directory.GetFiles(raw).Where(x => exts.Contains(Path.GetExtension(x).ToLowerInvariant())))
                        {
                            if (!_vm.Files.Any(i => string.Equals(i.FilePath, f, StringComparison.OrdinalIgnoreCase)))
                            {
                                _vm.Files.Add(new ImageFileItem { FilePath = f, FileName = Path.GetFileName(f) });
                                if (firstNew == null) firstNew = f;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError("读取拖入的内容失败：" + ex.Message);
                return;
            }

            // Unlike OnPick, a drop that adds nothing new changes nothing and shows no message.
            if (firstNew != null)
            {
                JallaVo.Core.LastSelection.SetImages(_vm.Files.Select(f => f.FilePath));
                await AnalyzeAsync(firstNew);
            }
        }

        /// <summary>
        /// Re-runs the current image with the new circle setting; AnalyzeAsync itself returns early
        /// if the setting is unchanged.
        /// </summary>
        private async void OnToggleChanged(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_currentPath))
                await AnalyzeAsync(_currentPath);
        }

        /// <summary>
        /// The chip's DataContext is the ImageFileItem it was generated for by the ItemsControl.
        /// </summary>
        private async void OnChipSelect(object sender, RoutedEventArgs e)
        {
            var el = sender as FrameworkElement;
            if (el == null) return;
            var item = el.DataContext as ImageFileItem;
            if (item == null) return;
            await AnalyzeAsync(item.FilePath);
        }

        /// <summary>
        /// Marks the click handled so it does not bubble on to handlers further up the tree.
        /// </summary>
        private async void OnChipRemove(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var el = sender as FrameworkElement;
            if (el == null) return;
            var item = el.DataContext as ImageFileItem;
            if (item == null) return;

            bool removedCurrent = string.Equals(_currentPath, item.FilePath, StringComparison.OrdinalIgnoreCase);
            _vm.Files.Remove(item);

            // Removing the last file resets the whole page. Removing the image on screen moves
            // analysis to the first remaining file; removing any other file leaves the display as
            // it is.
            if (_vm.Files.Count == 0)
            {
                ResetAll();
                return;
            }
            if (removedCurrent)
                await AnalyzeAsync(_vm.Files[0].FilePath);
        }

        /// <summary>
        /// Returns early when the same path, ignoring case, was already analyzed successfully with
        /// the same circle setting. Otherwise it claims a new version, records the request, and
        /// runs the analysis and preview load one after another on pool threads.
        /// </summary>
        private async Task AnalyzeAsync(string path)
        {
            bool circle = CircleToggle.IsChecked == true;
            if (_result != null && _lastCircle == circle && string.Equals(_currentPath, path, StringComparison.OrdinalIgnoreCase)) return;

            int version = ++_analysisVersion;
            _currentPath = path;
            _lastCircle = circle;

            var analyzed = await Task.Run(() => JallaVo.Core.BrightnessAnalyzer.Analyze(path, circle));
            var preview = await Task.Run(() => GetPreview(path));

            // Another call started while this one awaited; its newer result wins, so this one is
            // dropped. Example: A gets version 5, then B gets version 6; when A resumes, 5 != 6
            // and A exits without rendering.
            if (version != _analysisVersion) return;

            // A non-empty Error clears the stored result, so the next request for this path is
            // analyzed again instead of being skipped.
            if (analyzed.Error.Length > 0)
            {
                _result = null;
                _histogram = null;
                ShowError(analyzed.Error);
                return;
            }

            _result = analyzed;
            _histogram = analyzed.Histogram;
            RenderResult(analyzed, preview);
        }

        /// <summary>
        /// Runs on a pool thread. The lock is released while decoding, so two threads can decode
        /// the same path at once; the later store simply replaces the earlier one.
        /// </summary>
        private BitmapSource GetPreview(string path)
        {
            BitmapSource cached;
            lock (_previewCache)
            {
                if (_previewCache.TryGetValue(path, out cached)) return cached;
            }
            var bmp = LoadPreview(path);
            lock (_previewCache)
            {
                // Simple bound: once 24 entries exist the whole cache is emptied before the new
                // entry is added.
                if (_previewCache.Count >= 24) _previewCache.Clear();
                _previewCache[path] = bmp;
            }
            return bmp;
        }

        /// <summary>
        /// OnLoad caching decodes fully before EndInit returns, so the stream can be closed by the
        /// using block. DecodePixelWidth 520 keeps memory small, and Freeze lets the bitmap cross
        /// from the worker thread to the UI thread. Any failure yields null, which RenderResult
        /// shows as a placeholder.
        /// </summary>
        private static BitmapSource LoadPreview(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = fs;
                    bmp.DecodePixelWidth = 520;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch { return null; }
        }

        private void RenderResult(JallaVo.Core.BrightnessResult r, BitmapSource preview)
        {
            if (preview != null)
            {
                // Skipping a reassignment of the same cached bitmap avoids a needless visual
                // update.
                if (!ReferenceEquals(PreviewImage.Source, preview))
                    PreviewImage.Source = preview;
                PreviewImage.Visibility = Visibility.Visible;
                PreviewPlaceholder.Visibility = Visibility.Collapsed;
                PreviewInfo.Text = r.SourceWidth + " × " + r.SourceHeight + " 像素";
            }
            else
            {
                ShowPreviewPlaceholder();
                PreviewInfo.Text = "无法预览该图片";
            }

            AvgValue.Text = r.Average.ToString(CultureInfo.InvariantCulture);
            // Maps the 0–255 average onto a percentage, e.g. 128 gives 128/255×100 ≈ 50.2%.
            SetBar(AvgBar, Math.Min(100, r.Average / 255.0 * 100), "brand");

            BrightValue.Text = r.BrightRatio.ToString("F2") + "%";
            NonBlackValue.Text = r.NonBlackRatio.ToString("F2") + "%";

            // Day mode fails only above 50% bright pixels; exactly 50.00 still counts as normal.
            string daylight = r.BrightRatio > 50 ? "过量" : "正常";
            SetStatusChip(DaylightChipStatus, DaylightResult, daylight == "正常" ? "ok" : "bad", "白天模式 · " + daylight);
            SetBar(BrightBar, Math.Min(100, r.BrightRatio), daylight == "正常" ? "ok" : "danger");

            string night;
            string nightKind;
            // Night bands by non-black share: up to 10 is normal, above 10 up to 20 is slightly
            // bright, above 20 is too bright. For example, 15.3 falls in the middle band.
            if (r.NonBlackRatio <= 10) { night = "正常"; nightKind = "ok"; }
            else if (r.NonBlackRatio <= 20) { night = "略亮"; nightKind = "warn"; }
            else { night = "过亮"; nightKind = "bad"; }
            SetStatusChip(NightChipStatus, NightResult, nightKind, "夜晚模式 · " + night);
            SetBar(NonBlackBar, Math.Min(100, r.NonBlackRatio), nightKind);

            DaylightChip.Text = "白天 · " + daylight;
            NightChip.Text = "夜晚 · " + night;

            string kind;
            string icon;
            string title;
            string sub;
            // Checked in order, so day excess outranks any night result. The last branch is
            // reached only when day is normal and night is too bright.
            if (daylight == "正常" && night == "正常") { kind = "success"; icon = "✓"; title = "检测结果正常"; sub = "亮度分布均衡，适合作为界面背景"; }
            else if (daylight == "过量") { kind = "danger"; icon = "!"; title = "画面亮度过高"; sub = "建议调暗画面，避免刺眼与耗电"; }
            else if (night == "略亮") { kind = "warning"; icon = "!"; title = "画面轻微偏亮"; sub = "建议适当调暗后再使用"; }
            else { kind = "warning"; icon = "!"; title = "画面整体偏亮"; sub = "较浅的底色可能导致前景内容不突出"; }
            SetBrush(Verdict, kind == "success" ? VerdictSuccess : kind == "warning" ? VerdictWarning : VerdictDanger);
            VerdictIcon.Text = icon;
            VerdictTitle.Text = title;
            VerdictSub.Text = sub;

            // Result gradients are saturated, so all verdict text turns white and the icon and
            // chips sit on a translucent white veil.
            SetVerdictForeground(FgWhite);
            VerdictIconBox.Background = Veil;
            DaylightChipBox.Background = Veil;
            NightChipBox.Background = Veil;

            DrawChart(r.Histogram, r.Average);
        }

        /// <summary>
        /// Reference check avoids reassigning an identical brush.
        /// </summary>
        private static void SetBrush(Border border, Brush brush)
        {
            if (!ReferenceEquals(border.Background, brush)) border.Background = brush;
        }

        /// <summary>
        /// Restores the neutral card using theme-dependent brushes. The title gets its own darker
        /// brush after the shared foreground is applied, so the order of these two calls matters.
        /// </summary>
        private void ShowVerdictPlaceholder(string sub = "导入图片后，这里会显示亮度判定结果")
        {
            SetBrush(Verdict, VerdictPlaceholder);
            VerdictIcon.Text = "☀";
            VerdictTitle.Text = "等待分析";
            VerdictSub.Text = sub;
            SetVerdictForeground(FgPlaceholder);
            VerdictTitle.Foreground = FgTitle;
            VerdictIconBox.Background = CardSurface;
            DaylightChipBox.Background = CardSurface;
            NightChipBox.Background = CardSurface;
            DaylightChip.Text = "白天 · 待检测";
            NightChip.Text = "夜晚 · 待检测";
        }

        private void SetVerdictForeground(Brush fg)
        {
            VerdictIcon.Foreground = fg;
            VerdictTitle.Foreground = fg;
            VerdictSub.Foreground = fg;
            DaylightChip.Foreground = fg;
            NightChip.Foreground = fg;
        }

        /// <summary>
        /// Kinds "ok", "warn" and "bad" pick a colour pair; any other kind, such as "wait", uses
        /// the neutral theme-aware pair.
        /// </summary>
        private static void SetStatusChip(Border chip, TextBlock text, string kind, string label)
        {
            text.Text = label;
            switch (kind)
            {
                case "ok":
                    chip.Background = ChipOkBg;
                    text.Foreground = ChipOkFg;
                    break;
                case "warn":
                    chip.Background = ChipWarnBg;
                    text.Foreground = ChipWarnFg;
                    break;
                case "bad":
                    chip.Background = ChipBadBg;
                    text.Foreground = ChipBadFg;
                    break;
                default:
                    chip.Background = ChipWaitBg;
                    text.Foreground = FgPlaceholder;
                    break;
            }
        }

        /// <summary>
        /// Kinds "ok", "warn" and "danger" pick a matching gradient; anything else falls back to
        /// the brand gradient.
        /// </summary>
        private static void SetBar(Border bar, double percent, string kind)
        {
            SetBarWidth(bar, percent);
            LinearGradientBrush brush;
            switch (kind)
            {
                case "ok": brush = BarOk; break;
                case "warn": brush = BarWarn; break;
                case "danger": brush = BarDanger; break;
                default: brush = BarBrand; break;
            }
            if (!ReferenceEquals(bar.Background, brush)) bar.Background = brush;
        }

        /// <summary>
        /// The percentage is kept in Tag so the width can be computed again when the track is
        /// resized.
        /// </summary>
        private static void SetBarWidth(Border bar, double percent)
        {
            bar.Tag = percent;
            ApplyBarWidth(bar);
        }

        /// <summary>
        /// Sizes the bar as a share of its parent track's current width, clamped to 0–100%.
        /// Example: a 200-pixel track at 37.5% gives 75 pixels. Before layout the width is 0, so
        /// nothing is set yet; OnBarTrackSizeChanged applies the value once the track is measured.
        /// </summary>
        private static void ApplyBarWidth(Border bar)
        {
            if (!(bar.Tag is double)) return;
            double percent = (double)bar.Tag;
            var track = bar.Parent as FrameworkElement;
            if (track == null) return;
            double width = track.ActualWidth;
            if (width <= 0) return;
            bar.Width = Math.Max(0, width * Math.Max(0, Math.Min(100, percent)) / 100.0);
        }

        /// <summary>
        /// Expects each track to be a Border whose Child is the bar Border.
        /// </summary>
        private void OnBarTrackSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var track = sender as Border;
            if (track == null) return;
            var bar = track.Child as Border;
            if (bar == null) return;
            ApplyBarWidth(bar);
        }

        /// <summary>
        /// Adds children in drawing order: grid lines and labels at the back, then the filled area,
        /// the histogram line, the dashed average marker and the axis titles on top. Later draws
        /// only move these shapes.
        /// </summary>
        private void EnsureChartBuilt()
        {
            if (_chartBuilt) return;
            _chartBuilt = true;

            for (int i = 0; i < 5; i++)
            {
                var line = new Line { Stroke = GridLineBrush, StrokeThickness = 1.0, SnapsToDevicePixels = true };
                ChartCanvas.Children.Add(line);
                _gridLines[i] = line;

                var label = new TextBlock { FontSize = 10.0, Foreground = FgPlaceholder };
                ChartCanvas.Children.Add(label);
                _gridLabels[i] = label;
            }

            _areaShape = new Polygon { Fill = AreaBrush, StrokeThickness = 0 };
            ChartCanvas.Children.Add(_areaShape);

            _lineShape = new Polyline { Stroke = ChartLineBrush, StrokeThickness = 2.0, StrokeLineJoin = PenLineJoin.Round };
            ChartCanvas.Children.Add(_lineShape);

            _avgLine = new Line { Stroke = AvgLineBrush, StrokeThickness = 2.0, StrokeDashArray = new DoubleCollection { 6, 4 } };
            ChartCanvas.Children.Add(_avgLine);

            _xTitle = new TextBlock { Text = "亮度值 (0-255)", FontSize = 11.0, FontWeight = FontWeights.SemiBold, Foreground = FgTitle };
            ChartCanvas.Children.Add(_xTitle);
            _yTitle = new TextBlock { Text = "像素数量", FontSize = 11.0, FontWeight = FontWeights.SemiBold, Foreground = FgTitle };
            ChartCanvas.Children.Add(_yTitle);
        }

        /// <summary>
        /// Plot margins are 52 px left for the count labels, 12 px right, 10 px top and 34 px
        /// bottom for the x title. Too small an area returns without recording its size, so a later
        /// resize still triggers a draw.
        /// </summary>
        private void DrawChart(int[] hist, int average)
        {
            // A missing histogram or one with fewer than 256 bins hides the chart and shows the
            // hint.
            if (hist == null || hist.Length < 256) { HideChart(); return; }
            double w = ChartArea.ActualWidth;
            double h = ChartArea.ActualHeight;
            if (w <= 60 || h <= 60) return;

            double plotW = w - 52.0 - 12.0;
            double plotH = h - 10.0 - 34.0;
            if (plotW <= 10 || plotH <= 10) return;

            EnsureChartBuilt();

            long max = 0;
            for (int i = 0; i < 256; i++) if (hist[i] > max) max = hist[i];
            // An all-zero histogram would divide by zero below; a max of 1 keeps every point on
            // the baseline instead.
            if (max <= 0) max = 1;

            // Five evenly spaced lines from top to bottom. Labels use integer division, so a max
            // of 1000 reads 1000, 750, 500, 250, 0 and a max of 3 reads 3, 2, 1, 0, 0.
            for (int i = 0; i < 5; i++)
            {
                double y = 10.0 + plotH * i / 4.0;
                var line = _gridLines[i];
                line.X1 = 52.0; line.X2 = 52.0 + plotW;
                line.Y1 = y; line.Y2 = y;

                var label = _gridLabels[i];
                label.Text = (max * (4 - i) / 4).ToString(CultureInfo.InvariantCulture);
                Canvas.SetLeft(label, 6.0);
                Canvas.SetTop(label, y - 7.0);
            }

            // Bin i runs from the left edge (i=0) to the right edge (i=255); y is flipped so
            // larger counts rise toward the top margin.
            var points = new PointCollection(256);
            for (int i = 0; i < 256; i++)
            {
                double x = 52.0 + plotW * i / 255.0;
                double y = 10.0 + plotH - (double)hist[i] / max * plotH;
                points.Add(new Point(x, y));
            }
            _lineShape.Points = points;

            // The area reuses the 256 curve points and closes the shape along the baseline, right
            // corner then left, giving 258 points.
            var area = new PointCollection(258);
            foreach (var p in points) area.Add(p);
            area.Add(new Point(52.0 + plotW, 10.0 + plotH));
            area.Add(new Point(52.0, 10.0 + plotH));
            _areaShape.Points = area;

            // Uses the same 0–255 scale as the bins, so the marker lines up with the bin equal to
            // the average.
            double ax = 52.0 + plotW * (average / 255.0);
            _avgLine.X1 = ax; _avgLine.X2 = ax;
            _avgLine.Y1 = 10.0; _avgLine.Y2 = 10.0 + plotH;

            // The 40-pixel shift roughly centres the x title under the plot.
            Canvas.SetLeft(_xTitle, 52.0 + plotW / 2.0 - 40.0);
            Canvas.SetTop(_xTitle, 10.0 + plotH + 14.0);
            Canvas.SetLeft(_yTitle, 4.0);
            Canvas.SetTop(_yTitle, 0.0);

            // Stored so OnChartSizeChanged can ignore size events that do not change the drawn
            // size.
            _chartW = w; _chartH = h;
            if (ChartCanvas.Visibility != Visibility.Visible) ChartCanvas.Visibility = Visibility.Visible;
            if (ChartHint.Visibility != Visibility.Collapsed) ChartHint.Visibility = Visibility.Collapsed;
        }

        private void HideChart()
        {
            if (ChartCanvas.Visibility != Visibility.Collapsed) ChartCanvas.Visibility = Visibility.Collapsed;
            if (ChartHint.Visibility != Visibility.Visible) ChartHint.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clears the stored result as well as the chart, so every caller, ShowError included, also
        /// forgets the last analysis.
        /// </summary>
        private void ResetChartHint()
        {
            _result = null;
            _histogram = null;
            HideChart();
            ChartHint.Text = "选择图片后自动显示亮度分布";
        }

        /// <summary>
        /// Ignores resizes with nothing to draw and changes under half a pixel from the last drawn
        /// size.
        /// </summary>
        private void OnChartSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_result == null || _histogram == null) return;
            if (Math.Abs(e.NewSize.Width - _chartW) < 0.5 && Math.Abs(e.NewSize.Height - _chartH) < 0.5) return;
            QueueChartRedraw();
        }

        /// <summary>
        /// Loaded priority runs after the layout pass, so ChartArea's ActualWidth and ActualHeight
        /// already hold the new size. The result is checked again because a reset may happen while
        /// the redraw is waiting.
        /// </summary>
        private void QueueChartRedraw()
        {
            if (_chartRedrawQueued) return;
            _chartRedrawQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
            {
                _chartRedrawQueued = false;
                if (_result != null) DrawChart(_histogram, _result.Average);
            }));
        }

        /// <summary>
        /// The message is shown as the verdict subtitle; the preview and chart revert to their
        /// empty state.
        /// </summary>
        private void ShowError(string message)
        {
            ShowPreviewPlaceholder();
            ShowVerdictPlaceholder(message);
            ResetChartHint();
        }

        private void ShowPreviewPlaceholder()
        {
            PreviewImage.Source = null;
            PreviewImage.Visibility = Visibility.Collapsed;
            PreviewPlaceholder.Visibility = Visibility.Visible;
            PreviewInfo.Text = "";
        }

        /// <summary>
        /// Clears the file list, cached previews, stored result and circle toggle, then redraws
        /// every panel in its empty state.
        /// </summary>
        public void ResetPage()
        {
            _vm.Files.Clear();
            lock (_previewCache) _previewCache.Clear();
            _result = null;
            _histogram = null;
            CircleToggle.IsChecked = false;
            ResetAll();
            UpdateFilesEmpty();
        }

        /// <summary>
        /// Runs the analysis and preview load synchronously on the calling thread. It does not use
        /// the version counter or the repeat check, and adds the path to the list only when the
        /// list is empty.
        /// </summary>
        internal void PrepareForSnapshot(string path)
        {
            if (_vm.Files.Count == 0)
                _vm.Files.Add(new ImageFileItem { FilePath = path, FileName = Path.GetFileName(path) });
            UpdateFilesEmpty();

            _currentPath = path;
            _lastCircle = CircleToggle.IsChecked == true;
            var analyzed = JallaVo.Core.BrightnessAnalyzer.Analyze(path, _lastCircle.Value);
            var preview = GetPreview(path);
            _result = analyzed;
            _histogram = analyzed.Histogram;
            RenderResult(analyzed, preview);
        }

        /// <summary>
        /// Clearing _currentPath and _lastCircle ensures the next AnalyzeAsync call runs even for a
        /// path shown before. Bars are set to zero width but keep their last gradient.
        /// </summary>
        private void ResetAll()
        {
            _currentPath = null;
            _lastCircle = null;

            ShowPreviewPlaceholder();
            ShowVerdictPlaceholder("导入图片后，这里会显示亮度判定结果");
            ResetChartHint();
            ChartHint.Text = "选择图片后自动显示亮度分布";

            AvgValue.Text = "--";
            BrightValue.Text = "--";
            NonBlackValue.Text = "--";
            SetBarWidth(AvgBar, 0);
            SetBarWidth(BrightBar, 0);
            SetBarWidth(NonBlackBar, 0);
            SetStatusChip(DaylightChipStatus, DaylightResult, "wait", "等待分析");
            SetStatusChip(NightChipStatus, NightResult, "wait", "等待分析");
        }
    }
}
