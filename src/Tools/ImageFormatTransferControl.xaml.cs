/*
 * Implements a WPF page that batch-converts image files to a chosen target format and saves the
 * results. Files arrive from the picker, from drag and drop or from the restored last selection,
 * and all three routes pass through AddFiles, which filters, de-duplicates and decodes them into
 * FormatItem rows. One collection of FormatItem rows feeds both the file list and the preview
 * list. OnConvert fills each row's result fields, and OnDownload writes them out. Any change to
 * the file set or the format calls ResetResults, which clears those fields so that stale output is
 * never offered for saving.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JallaVo.Core;

namespace JallaVo.Tools
{
    /// <summary>
    /// One input file plus its conversion result; only the result properties raise PropertyChanged,
    /// and they pass an empty property name, which WPF treats as "all properties changed".
    /// </summary>
    public class FormatItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string SizeText { get; set; } = "";
        public BitmapSource Thumbnail { get; set; }

        private byte[] _output;
        public byte[] Output { get => _output; set { _output = value; OnChanged(); } }
        private BitmapSource _preview;
        public BitmapSource Preview { get => _preview; set { _preview = value; OnChanged(); } }
        private string _newName = "";
        public string NewName { get => _newName; set { _newName = value; OnChanged(); } }
        private string _outSizeText = "";
        public string OutSizeText { get => _outSizeText; set { _outSizeText = value; OnChanged(); } }
        private string _status = "";
        public string Status { get => _status; set { _status = value; OnChanged(); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnChanged() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(""));
    }

    public partial class ImageFormatTransferControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Lower-case extensions accepted on input; AddFiles and OnDrop compare against them after
        /// ToLowerInvariant, so ".PNG" also matches.
        /// </summary>
        private static readonly string[] _exts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tiff", ".ico" };
        private readonly ObservableCollection<FormatItem> _items = new ObservableCollection<FormatItem>();
        private TargetFormat _format = TargetFormat.Jpg;
        private double _quality = 0.7;
        private bool _hasResults;
        /// <summary>
        /// Stays false until the constructor has wired the lists, so selection and slider events
        /// raised during InitializeComponent are ignored by the handlers.
        /// </summary>
        private bool _uiReady;

        public ImageFormatTransferControl()
        {
            InitializeComponent();
            FileList.ItemsSource = _items;
            PreviewList.ItemsSource = _items;
            _items.CollectionChanged += (_, _) => UpdateEmpty();
            _uiReady = true;
            UpdateEmpty();
            UpdateQualityLabel();
            SyncConvertEnabled();
            SelectionRestore.Attach(this, () => _items.Count > 0, RestoreLastSelection);
        }

        private void RestoreLastSelection()
        {
            var imgs = LastSelection.GetImages();
            if (imgs.Count > 0) AddFiles(imgs.ToArray());
        }

        /// <summary>
        /// Loads a whole image from disk, or returns null on any failure. OnLoad caching reads all
        /// pixels before the using block closes the stream, and Freeze makes the bitmap immutable.
        /// </summary>
        private static BitmapSource Decode(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = fs;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch { return null; }
        }

        /// <summary>
        /// Same decoding as Decode but from bytes in memory; null or undecodable bytes end in the
        /// catch and give null.
        /// </summary>
        private static BitmapSource BytesToBitmap(byte[] bytes)
        {
            try
            {
                var bi = new BitmapImage();
                using var ms = new MemoryStream(bytes);
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch { return null; }
        }

        /// <summary>
        /// Divides by 1024 while at least 1024 remain, stopping at GB. For example, 1536 gives "1.5
        /// KB" and 5,242,880 gives "5.0 MB"; zero or negative gives "0 B".
        /// </summary>
        private static string FmtSize(long bytes)
        {
            if (bytes <= 0) return "0 B";
            double size = bytes;
            string[] units = { "B", "KB", "MB", "GB" };
            int i = 0;
            while (size >= 1024 && i < units.Length - 1) { size /= 1024; i++; }
            return $"{size:F1} {units[i]}";
        }

        private void OnPick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择图片",
                Multiselect = true,
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tiff;*.ico|所有文件|*.*"
            };
            if (dlg.ShowDialog() != true) return;
            AddFiles(dlg.FileNames);
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // GetData can still return something other than a string array, so the cast is checked
            // before use.
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] dropped)) return;
            var paths = new System.Collections.Generic.List<string>();
            foreach (var p in dropped)
            {
                if (File.Exists(p)) paths.Add(p);
                else if (Directory.Exists(p))
                {
                    // Only the folder's top level is scanned, because GetFiles is called without a
                    // recursive option. Files dropped directly are not filtered here, since
                    // AddFiles applies the extension check to every path.
                    foreach (var f in Directory.GetFiles(p).Where(x => _exts.Contains(Path.GetExtension(x).ToLowerInvariant())))
                        paths.Add(f);
                }
            }
            if (paths.Count > 0) AddFiles(paths.ToArray());
        }

        private void AddFiles(string[] paths)
        {
            // Keeps only existing files with an accepted extension and sorts them by file name, so
            // rows appear in name order within each batch.
            var valid = paths.Where(x => File.Exists(x) && _exts.Contains(Path.GetExtension(x).ToLowerInvariant()))
                .OrderBy(Path.GetFileName);

            int added = 0;
            foreach (var path in valid)
            {
                // The duplicate test runs against rows already added in this same loop, so a path
                // repeated in one batch, even with different letter case, is added once.
                if (_items.Any(f => string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase))) continue;
                var thumb = Decode(path);
                // Files that pass the extension filter but cannot be decoded are skipped silently.
                if (thumb == null) continue;
                var info = new FileInfo(path);
                _items.Add(new FormatItem
                {
                    FilePath = path,
                    FileName = Path.GetFileName(path),
                    SizeText = $"{thumb.PixelWidth}×{thumb.PixelHeight} | {FmtSize(info.Length)}",
                    Thumbnail = thumb,
                });
                added++;
            }
            // Results are cleared only when the set really grew; a batch of duplicates leaves
            // existing conversions in place.
            if (added > 0) ResetResults();
            if (added > 0) LastSelection.SetImages(_items.Select(f => f.FilePath));
            UpdateEmpty();
            SyncConvertEnabled();
        }

        private void OnRemoveOne(object sender, RoutedEventArgs e)
        {
            // The remove button carries its row in Tag, and the row is removed by identity.
            if (!(sender is FrameworkElement fe && fe.Tag is FormatItem item)) return;
            _items.Remove(item);
            ResetResults();
            UpdateEmpty();
            SyncConvertEnabled();
        }

        private void OnFormatChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady) return;
            // When the selected item's Tag does not parse as a TargetFormat, the previous format
            // is kept, but results are still reset below.
            if (FormatBox.SelectedItem is ComboBoxItem cbi
                && Enum.TryParse(cbi.Tag?.ToString(), out TargetFormat f))
                _format = f;
            ResetResults();
            SyncConvertEnabled();
        }

        private void OnQualityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_uiReady) return;
            _quality = QualitySlider.Value;
            UpdateQualityLabel();
        }

        /// <summary>截图自检：添加文件 → 编码转换 → 刷新布局。无对话框。</summary>
        internal void PrepareForSnapshot(string path)
        {
            // Runs the same steps a user would, synchronously, so the page has results before the
            // layout is refreshed.
            AddFiles(new[] { path });
            OnConvert(this, new RoutedEventArgs());
            UpdateLayout();
        }

        /// <summary>重置回刚加载时的空白状态（不跳转功能）。</summary>
        private void ResetPage()
        {
            _items.Clear();
            _format = TargetFormat.Jpg;
            // Changing the index raises OnFormatChanged, because _uiReady is already true, and
            // that handler resets any results.
            FormatBox.SelectedIndex = 0;
            _quality = 0.7;
            QualitySlider.Value = 0.7;
            UpdateQualityLabel();
            UpdateEmpty();
            SyncConvertEnabled();
        }

        private void UpdateQualityLabel()
        {
            // QualityValue can be null when this runs before the named element exists. The label
            // is the quality as a percentage: 0.7 shows "70%".
            if (QualityValue != null) QualityValue.Text = $"{Math.Round(_quality * 100)}%";
        }

        private void OnConvert(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0) return;
            int ok = 0;
            foreach (var item in _items)
            {
                try
                {
                    // Each file is decoded again from disk rather than reusing the thumbnail, so
                    // the current file contents are converted.
                    var img = Decode(item.FilePath);
                    // A failed row records its reason in Status, and the loop goes on with the
                    // rest.
                    if (img == null) { item.Status = "无法解码（可能是不支持的格式）"; continue; }
                    var bytes = FormatPipeline.Convert(img, _format, _quality);
                    item.Output = bytes;
                    item.Preview = BytesToBitmap(bytes);
                    item.NewName = Path.GetFileNameWithoutExtension(item.FileName) + "." + FormatCodec.Ext(_format);
                    item.OutSizeText = FmtSize(bytes.Length);
                    item.Status = "";
                    ok++;
                }
                catch (Exception ex)
                {
                    item.Status = "转换失败：" + ex.Message;
                }
            }
            // Saving is allowed when at least one row succeeded. Failed rows have no new output,
            // and OnDownload selects rows by non-null Output.
            _hasResults = ok > 0;
            RefreshPreview();
            DownloadBtn.IsEnabled = ok > 0;
            SummaryText.Text = $"成功转换 {ok} / {_items.Count} 张";
            // For example, with 3 rows of which 2 succeed, the page reports 2 converted and 1
            // failed.
            StatusText.Text = ok == _items.Count ? $"转换完成，共 {ok} 张" : $"转换完成 {ok} 张，{_items.Count - ok} 张失败（见预览中的说明）";
        }

        private void OnDownload(object sender, RoutedEventArgs e)
        {
            if (!_hasResults) return;
            var ready = _items.Where(x => x.Output != null).ToList();
            if (ready.Count == 0) return;
            // The extension comes from the current _format. This matches the outputs because any
            // format change clears them through ResetResults.
            var ext = FormatCodec.Ext(_format);

            // A single result gets a save-file dialog; several results go through the batch folder
            // path below.
            if (ready.Count == 1)
            {
                var item = ready[0];
                var savePath = ExportTarget.SinglePath(item.FilePath, item.FileName, "." + ext, "保存转换结果", FilterFor(ext));
                // A null path means no destination was chosen, so nothing is written.
                if (savePath == null) return;
                try { File.WriteAllBytes(savePath, item.Output); SummaryText.Text = "已保存 1 张"; }
                catch (Exception ex) { StatusText.Text = "保存失败：" + ex.Message; }
                return;
            }

            // The directory list is indexed in parallel with ready: outDirs[i] receives ready[i].
            var outDirs = ExportTarget.BatchDirectories(ready.Select(x => x.FilePath).ToList(), "选择保存转换结果的文件夹");
            if (outDirs == null) return;
            int saved = 0;
            for (int i = 0; i < ready.Count; i++)
            {
                var item = ready[i];
                var baseName = ExportTarget.BuildFileName(item.FileName, "." + ext);
                // UniqueFilePath is used per file so names that collide in one folder do not
                // overwrite each other.
                var savePath = ExportTarget.UniqueFilePath(outDirs[i], baseName);
                try { File.WriteAllBytes(savePath, item.Output); saved++; }
                catch { }
            }
            SummaryText.Text = $"已保存 {saved} 张";
        }

        private static string FilterFor(string ext)
        {
            // Any extension other than jpg, png or webp falls through to the SVG filter.
            return ext.ToLowerInvariant() switch
            {
                "jpg" => "JPEG 图片|*.jpg|所有文件|*.*",
                "png" => "PNG 图片|*.png|所有文件|*.*",
                "webp" => "WEBP 图片|*.webp|所有文件|*.*",
                _ => "SVG 矢量图|*.svg|所有文件|*.*",
            };
        }

        private void UpdateEmpty()
        {
            FilesEmpty.Visibility = _items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SyncConvertEnabled()
        {
            ConvertBtn.IsEnabled = _items.Count > 0;
        }

        /// <summary>
        /// Clears every row's output and disables saving. It is called whenever the input set or
        /// the target format changes, so a saved file always matches the current settings.
        /// </summary>
        private void ResetResults()
        {
            foreach (var item in _items)
            {
                item.Output = null;
                item.Preview = null;
                item.NewName = "";
                item.OutSizeText = "";
                item.Status = "";
            }
            _hasResults = false;
            DownloadBtn.IsEnabled = false;
            RefreshPreview();
            SummaryText.Text = "就绪";
            // The prompt depends on whether any files remain after the change.
            StatusText.Text = _items.Count > 0 ? "点击「开始转换」生成预览" : "请先选择图片";
        }

        /// <summary>
        /// The preview is shown only when a conversion succeeded and rows exist. Items.Refresh
        /// re-renders the rows, because the collection itself has not changed.
        /// </summary>
        private void RefreshPreview()
        {
            bool show = _hasResults && _items.Count > 0;
            EmptyPreview.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            PreviewScroll.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            PreviewList.Items.Refresh();
        }
    }
}
