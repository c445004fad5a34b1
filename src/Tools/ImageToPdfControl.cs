/*
 * Merges dropped or picked images into an ordered list and writes them as an A4 PDF with one page
 * per image. It also holds a loaded PDF in memory as bytes, previews it one page at a time and
 * exports every page as a PNG. Both halves share the status texts and the PDF preview state.
 * Converting images ends by loading the saved file into the preview, so the new PDF can be checked
 * or exported right away. ShowPage and OnConvertToImages do nothing until LoadPdf has succeeded,
 * because both return early while the bytes are null or the page count is zero.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JallaVo.Core;
using SkiaSharp;
using static JallaVo.Core.PdfConvert;

namespace JallaVo.Tools
{
    public partial class ImageToPdfControl : UserControl
    {
        /// <summary>
        /// Entries are lower-case and callers lower-case the extension before Contains, so
        /// "PHOTO.JPG" matches.
        /// </summary>
        private static readonly string[] _imageExts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };
        /// <summary>
        /// Current selection in display order. AddImages replaces it wholesale, and it is bound
        /// directly as the list's ItemsSource.
        /// </summary>
        private readonly List<ImageEntry> _images = new();

        // PDF 预览状态（PDF 本身是字节不是路径，渲染/缓存的入口都吃字节）
        private string _pdfPath;
        /// <summary>
        /// Set together with _pdfPath and _pageCount only after a PDF fully loads, and nulled when
        /// a load fails; null means nothing is previewable.
        /// </summary>
        private byte[] _pdfBytes;
        private int _pageCount;
        private int _pageIndex;
        /// <summary>
        /// Keyed by zero-based page index only, so it must be emptied whenever _pdfBytes changes.
        /// </summary>
        private readonly Dictionary<int, BitmapSource> _pageCache = new();
        /// <summary>
        /// Filled in the order PageSizes yields; ShowPage checks Count &gt; index, so a shorter
        /// list just leaves the size text blank.
        /// </summary>
        private readonly List<(double Width, double Height)> _pageSizes = new(); // 每页 pt，给尺寸显示用
        /// <summary>
        /// With a limit of 8, rendering a ninth distinct page drops all eight cached pages and
        /// keeps only the new one.
        /// </summary>
        private const int PageCacheMax = 8; // 只缓存最近几页；翻页先取缓存，没有才现渲染

        public ImageToPdfControl()
        {
            InitializeComponent();
            Controls.BackdropSetting.Attach(BackdropCtl, this, false, null);
            // Passes a check for whether any image is already selected, plus the method that
            // re-adds the saved selection.
            SelectionRestore.Attach(
                this,
                () => _images.Count > 0,
                RestoreLastSelection);
        }

        // ---------- 图片转 PDF ----------

        private void RestoreLastSelection()
        {
            // Going through AddImages merges restored paths with current ones and reorders them
            // like new picks; an empty saved list changes nothing.
            IReadOnlyList<string> imgs = LastSelection.GetImages();
            if (imgs.Count > 0) AddImages(imgs);
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only file drops show the copy effect; Handled stops the event from bubbling further.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;

            // Paths that no longer exist are dropped, and the PDF test ignores case, so "A.PDF"
            // qualifies.
            var pdfPaths = files.Where(p => File.Exists(p)
                && Path.GetExtension(p).Equals(".pdf", StringComparison.OrdinalIgnoreCase)).ToArray();
            var imgs = files.Where(p => File.Exists(p)
                && _imageExts.Contains(Path.GetExtension(p).ToLowerInvariant())).ToArray();

            if (imgs.Length > 0) AddImages(imgs);
            // Images are added before the PDF loads; with several PDFs dropped, only the first in
            // drop order is opened.
            if (pdfPaths.Length > 0) LoadPdf(pdfPaths[0]); // 一次只预览一个 PDF
        }

        private void OnPickImages(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择图片（可多选）",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|所有文件|*.*",
                Multiselect = true
            };
            // Cancel or an empty selection leaves the current list untouched.
            if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;
            AddImages(dlg.FileNames);
        }

        /// <summary>把新图片并入已选列表并重新排序。</summary>
        private void AddImages(IEnumerable<string> paths)
        {
            // Existing paths come first, then new ones; this method does no de-duplication.
            List<string> merged = _images.Select(i => i.Path).Concat(paths).ToList();
            try
            {
                // _images is cleared only after ordering succeeds, so a failure keeps the previous
                // selection and skips the refresh and save.
                var ordered = OrderImages(merged);
                _images.Clear();
                _images.AddRange(ordered);
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException messages are shown as-is; other exceptions get the
                // read-failure prefix.
                PdfStatus.Text = ex.Message;
                return;
            }
            catch (Exception ex)
            {
                PdfStatus.Text = "读取图片失败：" + ex.Message;
                return;
            }

            RefreshImageList();
            // An empty result is not saved, so a stored selection is never overwritten with
            // nothing.
            if (_images.Count > 0)
                LastSelection.SetImages(_images.Select(i => i.Path));
            // Page count equals image count, e.g. 3 images → 3 A4 pages.
            PdfStatus.Text = _images.Count == 0
                ? "先选择图片（每张一页，A4 页面）"
                : $"已选 {_images.Count} 张 · 将生成 {_images.Count} 页 A4 PDF";
        }

        private void RefreshImageList()
        {
            // Nulling first forces a re-read, since a plain List raises no change notifications
            // and setting the same instance again would not refresh.
            ImageList.ItemsSource = null;
            ImageList.ItemsSource = _images;
            ImageListPanel.Visibility = _images.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ToPdfBtn.IsEnabled = _images.Count > 0;
        }

        private void OnRemoveImage(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag carries the ImageEntry to remove; anything else is
            // ignored. Unlike AddImages, removal does not call LastSelection.SetImages.
            if (sender is not FrameworkElement el || el.Tag is not ImageEntry img) return;
            _images.Remove(img);
            RefreshImageList();
            PdfStatus.Text = _images.Count == 0
                ? "先选择图片（每张一页，A4 页面）"
                : $"已选 {_images.Count} 张 · 将生成 {_images.Count} 页 A4 PDF";
        }

        private void OnConvertToPdf(object sender, RoutedEventArgs e)
        {
            if (_images.Count == 0) return;

            byte[] pdf;
            string outName;
            try
            {
                // Paths go in the list's current order, which sets the page order.
                pdf = ImagesToPdf(_images.Select(i => i.Path).ToList());
            }
            catch (InvalidOperationException ex)
            {
                PdfStatus.Text = ex.Message;
                return;
            }
            catch (Exception ex)
            {
                PdfStatus.Text = "生成 PDF 失败：" + ex.Message;
                return;
            }
            try
            {
                // One image names the output after that image; several pass "images" with the
                // count, e.g. PdfOutputName("images", 5).
                outName = RustApi.PdfOutputName(_images.Count == 1 ? _images[0].Name : "images", _images.Count);
            }
            catch (Exception ex)
            {
                PdfStatus.Text = ex.Message;
                return;
            }

            // The first image's path is the reference source; null means the save was cancelled
            // and nothing is written.
            string dest = ExportTarget.SinglePath(_images[0].Path, outName, ".pdf", "保存 PDF", "PDF 文件|*.pdf");
            if (dest == null) return;
            try
            {
                File.WriteAllBytes(dest, pdf);
                // Whole kilobytes by integer division, e.g. 150000 bytes → 146 KB.
                PdfStatus.Text = $"已保存：{Path.GetFileName(dest)} · {pdf.Length / 1024} KB";

                // 产物直接进右侧预览——像看文件一样看自己生成的结果
                LoadPdf(dest);
            }
            catch (Exception ex)
            {
                // A failed write leaves the previous preview in place.
                PdfStatus.Text = "保存失败：" + ex.Message;
            }
        }

        // ---------- PDF 转图片 ----------

        private void OnPickPdf(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择 PDF",
                Filter = "PDF 文件|*.pdf|所有文件|*.*"
            };
            if (dlg.ShowDialog() == true) LoadPdf(dlg.FileName);
        }

        // 截图用：取样例同目录的几张图，合成一份 PDF 写到临时目录，再加载预览。
        internal void PrepareForSnapshot(string samplePath)
        {
            // 把同目录几张图当"素材"加进去，让壳截图里多选/缩略图/可删图都有真数据
            string dir = Path.GetDirectoryName(samplePath);
            // A bare file name has no directory, so nothing is prepared.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

            // Takes at most four images, sorted by name ignoring case, so the choice doesn't
            // depend on the file system's listing order.
            var imgs = Directory.GetFiles(dir)
                .Where(p => _imageExts.Contains(Path.GetExtension(p).ToLowerInvariant()))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .Take(4)
                .ToArray();
            if (imgs.Length == 0) return;
            // AddImages merges with any images already selected, so the sample PDF may hold more
            // than these four.
            AddImages(imgs);
            try
            {
                // 用引擎真把同目录的图合成一份 PDF（和 OnConvertToPdf 同一条路）
                var srcImgs = _images.Select(i => i.Path).ToList();
                byte[] pdf = ImagesToPdf(srcImgs);
                // A fixed temp name means each call overwrites the previous sample.
                string tmp = Path.Combine(Path.GetTempPath(), "rustlab-imageToPdf-sample.pdf");
                File.WriteAllBytes(tmp, pdf);
                PdfStatus.Text = $"样例：{_images.Count} 张 → {pdf.Length / 1024} KB PDF";
                LoadPdf(tmp);
            }
            catch (Exception ex)
            {
                PdfStatus.Text = "样例生成失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Reads the file once; all later rendering and export work from these bytes, so changes on
        /// disk after loading are not seen.
        /// </summary>
        internal void LoadPdf(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                int count = PdfConvert.PageCount(bytes);
                // A page-less PDF is turned into an error so the catch resets state as for an
                // unreadable file.
                if (count <= 0) throw new InvalidOperationException("这个 PDF 没有页面");

                // 尺寸在这里一次算齐：每页只是 pt 级读数（免渲染），翻页就不用再算。
                _pageSizes.Clear();
                foreach (var s in PageSizes(bytes))
                    _pageSizes.Add(s);

                // Preview fields are committed only after the page count and sizes are read.
                _pdfPath = path;
                _pdfBytes = bytes;
                _pageCount = count;
                _pageIndex = 0;
                _pageCache.Clear();

                PdfInfoPanel.Visibility = Visibility.Visible;
                PdfName.Text = Path.GetFileName(path);
                string size = FormatSize(new FileInfo(path).Length);
                PdfMeta.Text = $"{count} 页 · {size}";
                ToImgBtn.IsEnabled = true;
                ImgStatus.Text = $"已加载 {count} 页，可转换为 PNG 或直接预览";

                ShowPage(0);
            }
            catch (Exception ex)
            {
                // Resetting these makes ShowPage and OnConvertToImages return early; the cache and
                // the image already shown are left as they were.
                _pdfPath = null;
                _pdfBytes = null;
                _pageCount = 0;
                ToImgBtn.IsEnabled = false;
                PdfInfoPanel.Visibility = Visibility.Collapsed;
                ImgStatus.Text = "打不开这个 PDF：" + ex.Message;
            }
        }

        /// <summary>渲染第 index 页（0 起）并显示；已渲染过的走缓存。</summary>
        private void ShowPage(int index)
        {
            if (_pdfBytes == null || _pageCount == 0) return;
            // Clamping absorbs out-of-range steps: on a 5-page PDF, -1 shows page 0 and 5 shows
            // page 4.
            index = Math.Clamp(index, 0, _pageCount - 1);
            _pageIndex = index;

            if (!_pageCache.TryGetValue(index, out BitmapSource bmp))
            {
                try
                {
                    using SKBitmap sk = PdfConvert.RenderPage(_pdfBytes, index + 1);
                    // RenderPage takes a one-based page number, hence index + 1.
                    bmp = PdfConvert.ToBitmapSource(sk);
                }
                catch (Exception ex)
                {
                    ImgStatus.Text = $"渲染第 {index + 1} 页失败：{ex.Message}";
                    return; // 保持当前图与按钮状态，不改翻页计数
                }
                if (_pageCache.Count >= PageCacheMax) _pageCache.Clear(); // 满了就整体清空
                _pageCache[index] = bmp;
            }

            PageImage.Source = bmp;
            PageImage.Visibility = Visibility.Visible;
            EmptyState.Visibility = Visibility.Collapsed;
            // The pixel size comes from the rendered bitmap, while the pt size below comes from
            // _pageSizes.
            PageLabel.Text = $"第 {index + 1} / {_pageCount} 页 · {bmp.PixelWidth}×{bmp.PixelHeight}";
            // 页面尺寸（pt）
            PreviewInfo.Text = _pageSizes.Count > index
                ? $"{_pageSizes[index].Width:0}×{_pageSizes[index].Height:0} pt"
                : "";
            // Buttons follow the clamped index; on a 1-page PDF both are disabled.
            PrevPageBtn.IsEnabled = index > 0;
            NextPageBtn.IsEnabled = index < _pageCount - 1;
        }

        /// <summary>
        /// Stepping past either end relies on ShowPage's clamp and redisplays the edge page.
        /// </summary>
        private void OnPrevPage(object sender, RoutedEventArgs e) => ShowPage(_pageIndex - 1);
        private void OnNextPage(object sender, RoutedEventArgs e) => ShowPage(_pageIndex + 1);

        private void OnConvertToImages(object sender, RoutedEventArgs e)
        {
            if (_pdfBytes == null || _pageCount == 0) return;

            // Gets one entry per page, all the same PDF path. Only the first returned directory is
            // used, and null means cancelled.
            var srcDest = ExportTarget.BatchDirectories(
                Enumerable.Repeat(_pdfPath, _pageCount).ToList(), "选择导出目录");
            if (srcDest == null) return;
            string outDir = srcDest[0];
            string stem = Path.GetFileNameWithoutExtension(_pdfPath) ?? "file";

            int written = 0;
            var failed = new List<string>();
            // Numbered from 1 to match RenderPage and the file naming.
            for (int pageNo = 1; pageNo <= _pageCount; pageNo++)
            {
                try
                {
                    using SKBitmap bitmap = PdfConvert.RenderPage(_pdfBytes, pageNo);
                    using SKImage img = SKImage.FromBitmap(bitmap);
                    using SKData data = img.Encode(SKEncodedImageFormat.Png, 100);
                    // The name is built from the PDF's stem and the one-based page number, then
                    // passed through ExportTarget.UniqueFilePath before writing.
                    string targetName = RustApi.PdfPageName(stem, pageNo);
                    File.WriteAllBytes(ExportTarget.UniqueFilePath(outDir, targetName), data.ToArray());
                    written++;
                }
                catch (Exception ex)
                {
                    // A failing page is recorded and the loop continues: 10 pages with page 4
                    // failing give 9 written and one failure.
                    failed.Add($"第 {pageNo} 页：{ex.Message}");
                }
            }
            // 全部成功：「已导出 N 页到 …」；有失败时附上首条失败信息，便于排查。
            ImgStatus.Text = failed.Count == 0
                ? $"已导出 {written} 页到 {outDir}"
                : $"导出 {written} 页，{failed.Count} 页失败（{failed[0]}）";

            // 不新开窗——产物就在预览里，直接看第一页（这才是"拿来对比/确认"的地方）
            ShowPage(0);
        }
    }
}
