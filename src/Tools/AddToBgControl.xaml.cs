/*
 * Composites icons onto a single background image inside a WPF control. The background file and a
 * deduplicated, sorted list of icon files come from file dialogs, drag and drop, or the last saved
 * selection. Each path is checked by extension and by a trial decode before it is kept. Generation
 * decodes every icon again, calls AddToBg.Compose against the background with the radius and size
 * read from the text boxes, and fills a grid of AddBgResult previews, one of which is marked
 * active. Saving runs Compose again for each chosen result with the values in the boxes at that
 * moment. UpdateState runs after each change to refresh the buttons and the info line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JallaVo.Controls;
using JallaVo.Core;
using SkiaSharp;

namespace JallaVo.Tools
{
    /// <summary>
    /// Icon list entry. The full path is used for duplicate checks and for decoding again, and the
    /// file name is what the list shows and sorts by.
    /// </summary>
    public class AddBgIcon
    {
        public required string Path { get; init; }
        public required string DisplayName { get; init; }
    }

    /// <summary> 一张合成结果：小预览 + 源图标信息。 </summary>
    public class AddBgResult : INotifyPropertyChanged
    {
        private bool _isActive;
        public required string SourcePath { get; init; }
        public required string SourceName { get; init; }
        public required string DisplayName { get; init; }
        public required BitmapSource Preview { get; init; }
        /// <summary> 背景原尺寸。 </summary>
        public required int OutWidth { get; init; }
        public required int OutHeight { get; init; }

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes, so SetActiveResult can
        /// assign every item in a loop and only items whose state changes notify.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value) return;
                _isActive = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// 给图标添加背景。背景图作单例放在左侧，图标可以一次上传多张；
    /// 每个图标各叠在背景中央生成一张结果，右侧出网格，可单张或整批保存。
    /// </summary>
    public partial class AddToBgControl : UserControl
    {
        /// <summary>
        /// Accepted extensions, compared against the lower-cased Path.GetExtension result, so
        /// "A.PNG" passes. Used by folder expansion, SetBackground, AddIcons and the snapshot icon
        /// search.
        /// </summary>
        private static readonly string[] _exts =
            { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff", ".ico" };

        /// <summary>
        /// Long-side value that generation passes to Compose for grid previews and that the info
        /// line shows; export passes 0 instead.
        /// </summary>
        private const int PreviewMaxSide = 480;

        private readonly ObservableCollection<AddBgIcon> _icons =
            new ObservableCollection<AddBgIcon>();
        private readonly ObservableCollection<AddBgResult> _results =
            new ObservableCollection<AddBgResult>();

        private string? _bgPath;
        private SKBitmap? _bg;
        /// <summary>
        /// Index into _results of the highlighted item, or -1 when there is none. OnGenerate resets
        /// it, and OnSave checks its range before using it.
        /// </summary>
        private int _activeResult = -1;

        /// <summary>
        /// Stays false until the constructor has written the default box texts, so slider and text
        /// handlers raised during setup return without syncing.
        /// </summary>
        private bool _uiReady;
        /// <summary> Slider 与输入框互相同步时的防回环标记。 </summary>
        private bool _syncingNumber;

        /// <summary>
        /// The boxes get 100 and 60 before _uiReady is set, so those writes do not move the
        /// sliders. The radius preview and the state are then computed once from the box text.
        /// </summary>
        public AddToBgControl()
        {
            InitializeComponent();
            IconList.ItemsSource = _icons;
            PreviewList.ItemsSource = _results;
            RadiusBox.Text = "100";
            SizeBox.Text = "60";
            _uiReady = true;
            UpdateRadiusPreview();
            UpdateState();
            BackdropSetting.Attach(BackdropCtl, this, false, null);
            SelectionRestore.Attach(this, () => _icons.Count > 0, RestoreLastSelection);
        }

        /// <summary> 把最近一次选择的图片填进图标列表。 </summary>
        private void RestoreLastSelection()
        {
            // Only adds when the stored list is non-empty; AddIcons then filters, dedupes and
            // sorts it like any other input.
            IReadOnlyList<string> images = LastSelection.GetImages();
            if (images.Count > 0) AddIcons(images.ToArray());
        }

        // ── 添加背景图（单图，再上传就替换）──

        private void OnPickBg(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择背景图",
                Multiselect = false,
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|所有文件|*.*",
            };
            // A cancelled dialog returns false or null, and either one leaves the current
            // background untouched.
            if (dlg.ShowDialog() != true) return;
            SetBackground(dlg.FileName);
        }

        // ── 上传图标（多图）──

        private void OnPickIcons(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择图标",
                Multiselect = true,
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|所有文件|*.*",
            };
            if (dlg.ShowDialog() != true) return;
            AddIcons(dlg.FileNames);
        }

        // ── 拖拽：文件 / 文件夹都接受 ──

        private void OnBgDragOver(object sender, DragEventArgs e)
        {
            // Only file drops are accepted. The icon area reuses this handler, so both areas show
            // the same copy cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnIconDragOver(object sender, DragEventArgs e)
        {
            OnBgDragOver(sender, e);
        }

        private void OnBgDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped) return;
            // Only the first image after folder expansion becomes the background, and the rest of
            // the drop is ignored.
            string? f = ExpandPaths(dropped).FirstOrDefault();
            if (f != null) SetBackground(f);
            e.Handled = true;
        }

        private void OnIconDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped) return;
            AddIcons(ExpandPaths(dropped).ToArray());
            e.Handled = true;
        }

        /// <summary> 文件夹展开成其下的图片文件。 </summary>
        private static IEnumerable<string> ExpandPaths(IEnumerable<string> dropped)
        {
            // Plain files are kept whatever their extension, which leaves the check to
            // SetBackground or AddIcons. Folders add only their top-level files with a listed
            // extension, because GetFiles is not recursive here. Paths that are neither a file nor
            // a folder are dropped.
            var list = new List<string>();
            foreach (string p in dropped)
            {
                if (File.Exists(p)) list.Add(p);
                else if (Directory.Exists(p)) list.AddRange(Directory.GetFiles(p)
                    .Where(x => _exts.Contains(Path.GetExtension(x).ToLowerInvariant())));
            }
            return list;
        }

        private void SetBackground(string path)
        {
            // Checked before decoding so an unsupported type gets its own message; a decode
            // failure afterwards keeps the previous background.
            if (!_exts.Contains(Path.GetExtension(path).ToLowerInvariant()))
            {
                StatusText.Text = "背景图只支持 PNG / JPG / BMP / GIF / WEBP / TIFF";
                return;
            }
            SKBitmap? bg = SKBitmap.Decode(path);
            if (bg == null)
            {
                StatusText.Text = "打不开这张图：" + Path.GetFileName(path);
                return;
            }
            // The old bitmap is disposed only after the new one has decoded, so a failed pick
            // never leaves _bg null.
            _bg?.Dispose();
            _bg = bg;
            _bgPath = path;
            // The 56-pixel thumbnail is only needed long enough to convert it into an image
            // source, hence the using block.
            using (SKBitmap thumb = AddToBg.Thumb(bg, 56))
                BgThumb.Source = AddToBg.ToSource(thumb);
            BgName.Text = $"{Path.GetFileName(path)} · {bg.Width}×{bg.Height}";
            BgChip.Visibility = Visibility.Visible;
            StatusText.Text = "再上传图标，然后点「生成嵌套图标」";
            UpdateState();
        }

        private void OnRemoveBg(object sender, RoutedEventArgs e)
        {
            _bg?.Dispose();
            _bg = null;
            _bgPath = null;
            BgThumb.Source = null;
            BgChip.Visibility = Visibility.Collapsed;
            StatusText.Text = "先上传一张背景图和至少一个图标";
            UpdateState();
        }

        private void AddIcons(string[] paths)
        {
            int added = 0;
            // Each path must exist, have a listed extension, not already be in the list
            // (case-insensitive path match) and decode without returning null.
            foreach (string p in paths.Where(File.Exists))
            {
                if (!_exts.Contains(Path.GetExtension(p).ToLowerInvariant())) continue;
                if (_icons.Any(x => string.Equals(x.Path, p, StringComparison.OrdinalIgnoreCase))) continue;

                SKBitmap? probe = SKBitmap.Decode(p);
                if (probe == null) continue;          // 空文件 / 已损坏的跳过
                probe.Dispose();

                _icons.Add(new AddBgIcon { Path = p, DisplayName = Path.GetFileName(p) });
                added++;
            }

            // 按文件名自然排序
            var sorted = _icons
                .OrderBy(x => x.DisplayName, NaturalComparer.Instance)
                .ToList();
            // Each pass moves the i-th sorted item to index i, so after the loop the same bound
            // collection is in sorted order without being replaced.
            for (int i = 0; i < sorted.Count; i++)
            {
                int current = _icons.IndexOf(sorted[i]);
                if (current != i) _icons.Move(current, i);
            }

            // Replaces the prompt only while it is still the one SetBackground shows, so error or
            // result messages are not overwritten.
            if (added > 0 && StatusText.Text.StartsWith("再上传图标", StringComparison.Ordinal))
                StatusText.Text = "点「生成嵌套图标」出结果";

            // Stores the paths of the whole list, not just the new ones, and only when at least
            // one icon was added.
            if (added > 0)
                LastSelection.SetImages(_icons.Select(x => x.Path));

            UpdateState();
        }

        private void OnRemoveIcon(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not AddBgIcon icon) return;
            _icons.Remove(icon);
            UpdateState();
        }

        // ── 圆角：百分数双向绑定 ──

        private void OnRadiusSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The flag wraps the write to the box, so the TextChanged event it raises returns
            // early instead of writing back to the slider.
            if (!_uiReady || _syncingNumber) return;
            _syncingNumber = true;
            RadiusBox.Text = ((int)Math.Round(e.NewValue)).ToString();
            _syncingNumber = false;
            UpdateRadiusPreview();
        }

        private void OnRadiusTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_uiReady || _syncingNumber) return;
            // Non-numeric text is ignored and the slider stays where it was. A number outside 0 to
            // 100 moves the slider to the nearest end while the box keeps the typed text.
            if (!int.TryParse(RadiusBox.Text, out int v)) return;
            _syncingNumber = true;
            RadiusSlider.Value = Math.Clamp(v, 0, 100);
            _syncingNumber = false;
            UpdateRadiusPreview();
        }

        // ── 大小：百分数双向绑定 ──

        private void OnSizeSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_uiReady || _syncingNumber) return;
            _syncingNumber = true;
            SizeBox.Text = ((int)Math.Round(e.NewValue)).ToString();
            _syncingNumber = false;
        }

        private void OnSizeTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_uiReady || _syncingNumber) return;
            if (!int.TryParse(SizeBox.Text, out int v)) return;
            _syncingNumber = true;
            // Size uses 10 to 90, the same range that ReadSize clamps to.
            SizeSlider.Value = Math.Clamp(v, 10, 90);
            _syncingNumber = false;
        }

        private void UpdateRadiusPreview()
        {
            double pct = ReadRadius();
            // 缩略框 34px，半径 0~17px
            double previewRadius = pct / 200.0 * 34.0;
            RadiusPreview.CornerRadius = new CornerRadius(previewRadius);
        }

        /// <summary>
        /// Reads the box, not the slider, so out-of-range text is clamped here: "150" gives 100,
        /// and empty or non-numeric text falls back to 100.
        /// </summary>
        private int ReadRadius() =>
            int.TryParse(RadiusBox.Text, out int v) ? Math.Clamp(v, 0, 100) : 100;

        /// <summary>
        /// Likewise, "5" gives 10 and unparsable text gives 60.
        /// </summary>
        private int ReadSize() =>
            int.TryParse(SizeBox.Text, out int v) ? Math.Clamp(v, 10, 90) : 60;

        // ── 生成嵌套图标 ──

        private void OnGenerate(object sender, RoutedEventArgs e)
        {
            if (_bg == null)
            {
                StatusText.Text = "请先上传背景图";
                return;
            }
            if (_icons.Count == 0)
            {
                StatusText.Text = "请先上传至少一个图标";
                return;
            }

            // Options are read once, so every result in one run shares the same radius and size.
            var opt = new AddToBg.Options { RadiusPercent = ReadRadius(), IconSizePercent = ReadSize() };
            // Old results are cleared before the loop, so a run where every icon fails ends with
            // an empty grid.
            _results.Clear();
            _activeResult = -1;

            int failed = 0;
            foreach (AddBgIcon ic in _icons)
            {
                using SKBitmap? icon = SKBitmap.Decode(ic.Path);
                // Icons are decoded again from disk, so a file that stopped decoding after it was
                // added counts as failed here.
                if (icon == null) { failed++; continue; }
                try
                {
                    AddToBg.Result r = AddToBg.Compose(_bg, icon, opt, PreviewMaxSide);
                    _results.Add(new AddBgResult
                    {
                        SourcePath = ic.Path,
                        SourceName = ic.DisplayName,
                        DisplayName = Path.GetFileNameWithoutExtension(ic.Path) + ".png",
                        Preview = r.Preview,
                        OutWidth = _bg.Width,
                        OutHeight = _bg.Height,
                    });
                }
                catch (InvalidOperationException)
                {
                    // InvalidOperationException leaves the handler. Any other exception from
                    // Compose counts as one failed icon, and the loop goes on.
                    throw;
                }
                catch { failed++; }
            }

            // The first result becomes active, so OnSave has a target right away.
            if (_results.Count > 0) SetActiveResult(0);

            EmptyState.Visibility = _results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            PreviewScroll.Visibility = _results.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            PreviewCount.Text = _results.Count > 0 ? $"{_results.Count} 张" : "";
            // For example, 5 icons with 1 unreadable file gives "4 张" with a note that 1 was
            // skipped.
            StatusText.Text = _results.Count == 0
                ? "生成失败：图标都打不开"
                : failed > 0
                    ? $"已生成 {_results.Count} 张（{failed} 个图标打不开，已跳过）"
                    : $"已生成 {_results.Count} 张";
            UpdateState();
        }

        private void SetActiveResult(int idx)
        {
            // Out-of-range indexes are ignored, including -1 from IndexOf on an item that is no
            // longer in the list.
            if (idx < 0 || idx >= _results.Count) return;
            _activeResult = idx;
            for (int i = 0; i < _results.Count; i++) _results[i].IsActive = i == idx;
        }

        private void OnSelectResult(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not AddBgResult r) return;
            SetActiveResult(_results.IndexOf(r));
        }

        // ── 导出 ──

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Falls back to the first result if the active index is out of range; with no results,
            // nothing happens.
            AddBgResult? target = _activeResult >= 0 && _activeResult < _results.Count
                ? _results[_activeResult]
                : _results.FirstOrDefault();
            if (target == null) return;
            SaveOne(target);
        }

        private void OnSaveOne(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not AddBgResult r) return;
            SaveOne(r);
        }

        private void SaveOne(AddBgResult item)
        {
            // Rendering runs before the path dialog, so a failed render never opens the dialog.
            byte[]? png = RenderFull(item);
            if (png == null) { StatusText.Text = "生成失败，请重试"; return; }

            string? path = ExportTarget.SinglePath(item.SourcePath, item.SourceName,
                ".png", "保存合成的图片", "PNG 图片|*.png");
            // A null path means the dialog was cancelled, and nothing is written.
            if (path == null) return;

            try
            {
                PixelIo.WriteAllBytes(path, png);
                StatusText.Text = "已保存：" + Path.GetFileName(path);
            }
            catch (Exception ex) { StatusText.Text = "保存失败：" + ex.Message; }
        }

        private void OnSaveAll(object sender, RoutedEventArgs e)
        {
            if (_results.Count == 0) return;
            // Each result is later written to dirs[i], the entry at the same index as its source
            // path in the list passed here. A null array cancels the whole batch.
            string[]? dirs = ExportTarget.BatchDirectories(
                _results.Select(r => r.SourcePath).ToList(), "选择保存目录");
            if (dirs == null) return;

            int saved = 0, failed = 0;
            for (int i = 0; i < _results.Count; i++)
            {
                AddBgResult r = _results[i];
                byte[]? png = RenderFull(r);
                if (png == null) { failed++; continue; }   // 失败计数，不中断整批
                try
                {
                    string fileName = ExportTarget.BuildFileName(r.SourceName, ".png");
                    // A write that throws counts as one failure, and the loop moves on to the next
                    // result.
                    PixelIo.WriteAllBytes(ExportTarget.UniqueFilePath(dirs[i], fileName), png);
                    saved++;
                }
                catch { failed++; }
            }
            StatusText.Text = failed == 0
                ? $"已保存 {saved} 张"
                : $"已保存 {saved} 张，{failed} 张失败";
        }

        /// <summary> 按当前参数重做整尺寸结果（导出用）。 </summary>
        private byte[]? RenderFull(AddBgResult item)
        {
            // Returns null when the background was removed or the source no longer decodes;
            // callers turn null into a message or a failure count.
            if (_bg == null) return null;
            using SKBitmap? icon = SKBitmap.Decode(item.SourcePath);
            if (icon == null) return null;
            try
            {
                // Reads the current boxes, not the values used when the previews were made, so
                // changing radius or size after generating changes the saved file. Passes 0 where
                // generation passes PreviewMaxSide, and returns the Png bytes.
                var opt = new AddToBg.Options { RadiusPercent = ReadRadius(), IconSizePercent = ReadSize() };
                return AddToBg.Compose(_bg, icon, opt, 0).Png;
            }
            catch (InvalidOperationException)
            {
                // As in OnGenerate, InvalidOperationException propagates, while any other
                // exception becomes null.
                throw;
            }
            catch { return null; }
        }

        private void UpdateState()
        {
            IconCount.Text = _icons.Count > 0 ? $"{_icons.Count} 个图标" : "";
            // Generating needs a background and at least one icon; both save buttons need at least
            // one result.
            GenerateBtn.IsEnabled = _bg != null && _icons.Count > 0;
            SaveBtn.IsEnabled = _results.Count > 0;
            SaveAllBtn.IsEnabled = _results.Count > 0;

            if (_bg != null)
            {
                InfoText.Text = $"背景 {_bg.Width}×{_bg.Height} · {_icons.Count} 个图标 · " +
                                $"圆角 {ReadRadius()}% · 大小 {ReadSize()}%（预览按长边 {PreviewMaxSide} 缩略）";
            }
            else InfoText.Text = "就绪";
        }

        /// <summary> 无头截图用：路径作背景，同目录第一张图作图标，再生成结果。 </summary>
        internal void PrepareForSnapshot(string path)
        {
            SetBackground(path);
            // Picks the first listed image in the background's folder by case-insensitive name,
            // which can be the background itself. With no folder part or no match, the background
            // path is used as the icon too.
            string? firstIcon = Path.GetDirectoryName(path) is { Length: >0 } dir && Directory.Exists(dir)
                ? Directory.GetFiles(dir).Where(x => _exts.Contains(Path.GetExtension(x).ToLowerInvariant()))
                    .OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                : null;
            AddIcons(new[] { firstIcon ?? path });
            // Forces a layout pass, then calls the generate handler directly, so the results are
            // in place when this method returns.
            UpdateLayout();
            OnGenerate(this, new RoutedEventArgs());
        }
    }
}
