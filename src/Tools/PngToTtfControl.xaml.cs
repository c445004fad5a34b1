/*
 * Turns a set of character images into a TrueType font and previews it. Images come from a
 * drag-and-drop, a file dialog or the shared last selection, and each becomes a row whose
 * character is taken from its file name. The rows live in _rows, are shown by RefreshList and can
 * be edited or removed. OnBuild reads the option boxes, checks the rows and passes them in list
 * order to PngToTtf.Build. It keeps the resulting bytes in _ttf and the family name in _family,
 * and OnSave later writes those bytes. PrepareForSnapshot fills the rows itself and then calls
 * OnBuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JallaVo.Controls;
using JallaVo.Core;

namespace JallaVo.Tools
{
    public partial class PngToTtfControl : UserControl
    {
        public PngToTtfControl()
        {
            InitializeComponent();
            BackdropSetting.Attach(BackdropCtl, this);
            SelectionRestore.Attach(this, () => _rows.Count > 0, RestoreLastSelection);
        }

        /// <summary>工具之间共用上一次的图片——回来再做不用从头再选。</summary>
        void RestoreLastSelection()
        {
            var images = LastSelection.GetImages();
            // AddFiles appends to the list, so restored images are added after any rows already
            // present.
            if (images.Count > 0) AddFiles(images);
        }

        // ---- 字符-图片 对照表 ----

        public sealed class CharRow
        {
            public string Char { get; set; } = "?";
            public string Name { get; set; } = "";
            public string Path { get; set; } = "";
            public long Size { get; set; }
            public BitmapSource? Thumb { get; set; }
            /// <summary>
            /// OnBuild sets this for each row it checks, even when a later row stops the build.
            /// </summary>
            public uint CodePoint;          // 构建时填
        }

        // 顺序和 PngToTtf.Build 收到的一致
        readonly List<CharRow> _rows = new();
        /// <summary>
        /// Stays null until a build succeeds and is reset to null when a build throws, and OnSave
        /// does nothing while it is null.
        /// </summary>
        byte[]? _ttf;
        /// <summary>
        /// Captured at build time, so saving uses the name from the last build rather than whatever
        /// is now in the name box.
        /// </summary>
        string _family = "MyImageFont";

        // ---------- 取片 ----------

        void OnDragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        void OnDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
            // File.Exists is false for directories, so dropped folders are skipped rather than
            // expanded.
            AddFiles(files.Where(File.Exists));
        }

        void OnPickImages(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择字符图片（可多选，文件名即字符）",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.webp|所有文件|*.*",
                Multiselect = true
            };
            if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;
            AddFiles(dlg.FileNames);
        }

        void AddFiles(IEnumerable<string> paths)
        {
            var added = 0;
            // Each batch is sorted by name ignoring case and appended after the existing rows, and
            // the same path can be added twice.
            foreach (var path in paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                // GetExtension keeps the dot, so Exts is compared in lower case with the dot
                // included.
                if (!PngToTtf.Exts.Contains(ext)) continue;
                var fileName = System.IO.Path.GetFileName(path);
                // 文件名 = 字符。带后缀的去掉后缀。
                var ch = FirstChar(StripExt(fileName));
                // For a file named ".png" the stem is empty, so the row gets "?" and the user must
                // edit it before building.
                if (ch.Length == 0) ch = "?";
                _rows.Add(new CharRow
                {
                    Char = ch,
                    Name = fileName,
                    Path = path,
                    Size = new FileInfo(path).Length,
                    Thumb = ThumbOf(path)
                });
                added++;
            }
            // When nothing is usable, the list and the shared selection are left as they were.
            if (added == 0) { PickStatus.Text = "没有可用的图片（支持 png / jpg / bmp / webp）"; return; }
            PickStatus.Text = $"已加入 {added} 张，文件名已作为字符，可直接改";
            // Records every row's path, not just this batch.
            LastSelection.SetImages(_rows.Select(r => r.Path));
            RefreshList();
        }

        // 文件名去后缀，先试认得的这几个
        static string StripExt(string fileName)
        {
            var low = fileName.ToLowerInvariant();
            foreach (var ext in PngToTtf.Exts)
                if (low.EndsWith(ext, StringComparison.Ordinal))
                    return fileName[..^ext.Length];
            return System.IO.Path.GetFileNameWithoutExtension(fileName);
        }

        /// <summary>取开头那一个字形 —— 但 "😀" 不会被截成半个。之后的都丢掉。</summary>
        static string FirstChar(string stem)
        {
            if (string.IsNullOrEmpty(stem)) return "";
            // Text elements keep surrogate pairs and combining sequences together, so a stem such
            // as "😀abc" yields the whole emoji.
            var en = System.Globalization.StringInfo.GetTextElementEnumerator(stem);
            if (!en.MoveNext()) return "";
            return (string)en.Current;
        }

        /// <summary>小缩略图——长宽都不超过 26px。</summary>
        static BitmapSource? ThumbOf(string path)
        {
            try
            {
                var src = PixelIo.Decode(path);
                if (src is null) return null;
                // For a 100x50 image the scale is min(0.26, 0.52) = 0.26, giving 26x13; images
                // that already fit are returned at their own size.
                var scale = Math.Min(26.0 / src.PixelWidth, 26.0 / src.PixelHeight);
                if (scale >= 1) return src;
                return new TransformedBitmap(src, new ScaleTransform(scale, scale));
            }
            catch (Exception) { return null; }
        }

        void OnRemoveChar(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag holds the row it belongs to.
            if (sender is not FrameworkElement fe || fe.Tag is not CharRow row) return;
            _rows.Remove(row);
            RefreshList();
            PickStatus.Text = _rows.Count == 0 ? "列表空了，重新选图片" : $"剩 {_rows.Count} 张";
        }

        void RefreshList()
        {
            // A List raises no change events, so the source is cleared and set again to make the
            // list redraw.
            CharList.ItemsSource = null;
            CharList.ItemsSource = _rows;
            CharListPanel.Visibility = _rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CharCount.Text = _rows.Count > 0 ? $"{_rows.Count} 个字符" : "";
            BuildBtn.IsEnabled = _rows.Count > 0;
        }

        // ---------- 构建 ----------

        PngToTtf.Options ReadOptions() => new()
        {
            Upm = Num(UpmBox, 1000),
            Ascent = Num(AscentBox, 800),
            Descent = Num(DescentBox, -200),
            Margin = Num(MarginBox, 40),
            Threshold = Num(ThresholdBox, 128),
            Approx = Flt(ApproxBox, 0.6f),
            MinArea = Flt(MinAreaBox, 4f),
            Family = string.IsNullOrWhiteSpace(FontNameBox.Text) ? "MyImageFont" : FontNameBox.Text.Trim()
        };

        void OnBuild(object sender, RoutedEventArgs e)
        {
            // The button is disabled while the build runs synchronously. "finally" turns it back
            // on from the row count, which also covers the early returns below.
            BuildBtn.IsEnabled = false;
            try
            {
                var opt = ReadOptions();

                // 字符列表：每行一个字符（单字形）。重复的不收。
                var seen = new HashSet<uint>();
                var glyphs = new List<PngToTtf.Item>();
                foreach (var row in _rows)
                {
                    var ch = (row.Char ?? "").Trim();
                    // Validation returns leave _ttf and the save button from the previous build as
                    // they were.
                    if (ch.Length == 0) { BuildStatus.Text = $"「{row.Name}」还没填字符"; return; }
                    // Only the first code point counts: "e" plus a combining accent builds as
                    // plain "e", and a lone surrogate throws and is reported by the catch.
                    var cp = (uint)char.ConvertToUtf32(ch, 0);   // 取行首一个码点，别整串算
                    row.CodePoint = cp;
                    // A duplicate stops the whole build rather than skipping that row.
                    if (!seen.Add(cp)) { BuildStatus.Text = $"字符「{ch}」重复了，改掉其中一个"; return; }
                    glyphs.Add(new PngToTtf.Item { Char = cp, Path = row.Path, Name = row.Name });
                }

                var result = PngToTtf.Build(glyphs, opt);
                _ttf = result.Ttf;
                _family = opt.Family;

                // 预览
                var font = PngToTtf.Register(_ttf, opt.Family, "preview");
                if (font is not null) PreviewText.FontFamily = font;

                // The preview sample lists every accepted character in row order.
                var sample = string.Concat(glyphs.Select(i => char.ConvertFromUtf32((int)i.Char)));
                PreviewTextBox.IsEnabled = true;
                PreviewTextBox.Text = sample;
                EmptyState.Visibility = Visibility.Collapsed;
                PreviewScroll.Visibility = Visibility.Visible;
                SaveBtn.IsEnabled = true;
                PreviewInfo.Text = $"{opt.Family} · {result.Used} 字形";
                // With five skipped files the status shows three names followed by " 等 5 张".
                BuildStatus.Text = result.Missed.Count == 0
                    ? $"已生成 {result.Used} 个字形，{_ttf.Length / 1024.0:0.0} KB"
                    : $"已生成 {result.Used} 个字形；跳过：{string.Join("、", result.Missed.Take(3))}" +
                      $"{(result.Missed.Count > 3 ? $" 等 {result.Missed.Count} 张" : "")}";
                // This replaces the success text, but saving stays enabled because _ttf is already
                // set.
                if (font is null) BuildStatus.Text = "字体生成了，但预览加载失败（仍可保存）";
                SaveHint.Text = RustApi.FontFileName(opt.Family);
            }
            catch (Exception ex)
            {
                _ttf = null;
                SaveBtn.IsEnabled = false;
                BuildStatus.Text = "生成失败：" + ex.Message;
            }
            finally
            {
                BuildBtn.IsEnabled = _rows.Count > 0;
            }
        }

        void OnPreviewTextChanged(object sender, TextChangedEventArgs e)
        {
            var t = PreviewTextBox.Text;
            // An empty box still gives the preview a single space, while the empty-state panel
            // takes its place on screen.
            PreviewText.Text = t.Length > 0 ? t : " ";
            var has = t.Length > 0;
            EmptyState.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            PreviewScroll.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        }

        void OnSave(object sender, RoutedEventArgs e)
        {
            if (_ttf is null) return;
            var fileName = RustApi.FontFileName(_family);
            var path = ExportTarget.SinglePath(null, fileName, ".ttf", "保存 TTF 字体", "TrueType 字体|*.ttf");
            // A null or empty path ends the save without writing anything.
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // Overwrites an existing file, and on failure _ttf is kept so the save can be
                // tried again.
                File.WriteAllBytes(path, _ttf);
                SaveHint.Text = "已保存到 " + path;
                BuildStatus.Text = "字体已保存：" + System.IO.Path.GetFileName(path);
            }
            catch (Exception ex) { BuildStatus.Text = "保存失败：" + ex.Message; }
        }

        // ---------- 界面快照 ----------

        /// <summary>
        /// 界面快照用：从 samplePath 所在文件夹取几张图填进来再构建一次，
        /// 不用人点按钮就看到"生成后"的样子。
        /// </summary>
        internal void PrepareForSnapshot(string samplePath)
        {
            var dir = System.IO.Path.GetDirectoryName(samplePath);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            var files = Directory.GetFiles(dir)
                .Where(p => PngToTtf.Exts.Contains(System.IO.Path.GetExtension(p).ToLowerInvariant()))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .Take(4).ToArray();
            if (files.Length == 0) return;
            // Replaces all rows and numbers the characters "1" to "4", in name order, instead of
            // using file names.
            _rows.Clear();
            for (var i = 0; i < files.Length; i++)
                _rows.Add(new CharRow
                {
                    Char = (i + 1).ToString(),
                    Name = System.IO.Path.GetFileName(files[i]),
                    Path = files[i],
                    Size = new FileInfo(files[i]).Length,
                    Thumb = ThumbOf(files[i])
                });
            RefreshList();
            PickStatus.Text = $"样例：{files.Length} 张字符图，字符按顺序编号";
            // Builds at once with the sample rows, with the same validation as a button click.
            OnBuild(this, new RoutedEventArgs());
        }

        // ---------- 小工具 ----------

        internal static int Num(TextBox box, int fallback)
        {
            // Parses with the current culture and no range check, so negative or huge values pass,
            // and only text that won't parse falls back.
            return int.TryParse(box.Text.Trim(), out var n) ? n : fallback;
        }

        internal static float Flt(TextBox box, float fallback)
        {
            // The decimal separator follows the current culture, so "0.6" may not parse and then
            // falls back to the default.
            return float.TryParse(box.Text.Trim(), out var n) ? n : fallback;
        }
    }
}
