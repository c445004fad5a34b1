/*
 * Renders each checked character into an icon image with the chosen colours, size and colon style,
 * previews the results and saves them as PNG bytes. The constructor builds one toggle chip per
 * entry in NumIcon.DefaultChars, fills in default colours and gap, and only then sets _uiReady so
 * that handlers fired during setup return early. OnGenerate reads the checked chips and the
 * clamped options, calls NumIcon.Generate once per character, and refills _items, which is bound
 * to PreviewList. Saving writes each item's Png bytes, to a single chosen file or across batch
 * directories. _syncing keeps the gap slider and the gap text box from echoing each other's
 * updates.
 */
using Microsoft.Win32;
using JallaVo.Controls;
using JallaVo.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JallaVo.Tools
{
    /// <summary>
    /// 字符图标生成：把选中的数字 / 符号按指定颜色、尺寸与冒号样式渲染成图标，
    /// 预览后按 PNG 单张或批量保存。
    /// </summary>
    public partial class MakeNumIconControl : UserControl
    {
        /// <summary>
        /// Stays false until the constructor ends, so handlers triggered by the initial text and
        /// slider assignments do nothing.
        /// </summary>
        private bool _uiReady;
        private bool _syncing;   // 防止滑杆与数字框互相回调
        /// <summary>
        /// Cleared and refilled on every generate, and bound to PreviewList as its item source.
        /// </summary>
        private readonly ObservableCollection<IconItem> _items = new();

        public MakeNumIconControl()
        {
            InitializeComponent();
            PreviewList.ItemsSource = _items;
            BuildChips();
            TextColorBox.Text = "#000000ff";
            BgColorBox.Text = "#00000000";
            GapSlider.Value = 30;
            GapBox.Text = "30";
            // Set only after the defaults are assigned, so RefreshSwatches and ApplyGapToSlider
            // are called by hand once here.
            _uiReady = true;
            RefreshSwatches();
            ApplyGapToSlider();
            BackdropSetting.Attach(BackdropCtl, this, false, null);
        }

        // ---- 字符集合（内置预设） ----
        private void BuildChips()
        {
            var style = (Style)FindResource("CharChip");
            foreach (string ch in NumIcon.DefaultChars)
            {
                var chip = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Content = ch,
                    Style = style,
                    IsChecked = ch.Length == 1 && char.IsDigit(ch[0])   // 默认只勾数字
                };
                // Any toggle re-evaluates whether the Generate button is enabled.
                chip.Checked += (_, _) => UpdateState();
                chip.Unchecked += (_, _) => UpdateState();
                ChipPanel.Children.Add(chip);
            }
        }

        /// <summary>
        /// The result keeps ChipPanel order, and children whose content is not a string are
        /// skipped.
        /// </summary>
        private List<string> SelectedChars()
        {
            var list = new List<string>();
            foreach (object obj in ChipPanel.Children)
                if (obj is System.Windows.Controls.Primitives.ToggleButton t && t.IsChecked == true
                    && t.Content is string s)
                    list.Add(s);
            return list;
        }

        // ---- 颜色区（色块 + 文本框双向联动） ----
        private void OnPickTextColor(object sender, MouseButtonEventArgs e)
        {
            // Text that cannot be parsed starts the wheel at opaque black.
            Color cur = ToWpf(NumIcon.ParseColor(TextColorBox.Text) ?? new SKColor(0, 0, 0, 255));
            Color? picked = ColorWheelDialog.Pick(Window.GetWindow(this), cur);
            if (picked is null) return;
            // The alpha already in the box is kept and written last in #RRGGBBAA order, so picking
            // red over "#000000ff" gives "#ff0000ff".
            byte a = (NumIcon.ParseColor(TextColorBox.Text) ?? new SKColor(0, 0, 0, 255)).Alpha;
            TextColorBox.Text = $"#{picked.Value.R:x2}{picked.Value.G:x2}{picked.Value.B:x2}{a:x2}";
        }

        private void OnPickBgColor(object sender, MouseButtonEventArgs e)
        {
            // The background falls back to fully transparent when its text cannot be parsed.
            Color cur = ToWpf(NumIcon.ParseColor(BgColorBox.Text) ?? new SKColor(0, 0, 0, 0));
            Color? picked = ColorWheelDialog.Pick(Window.GetWindow(this), cur);
            if (picked is null) return;
            byte a = (NumIcon.ParseColor(BgColorBox.Text) ?? new SKColor(0, 0, 0, 0)).Alpha;
            BgColorBox.Text = $"#{picked.Value.R:x2}{picked.Value.G:x2}{picked.Value.B:x2}{a:x2}";
        }

        private void OnColorTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_uiReady) return;
            RefreshSwatches();
        }

        private void RefreshSwatches()
        {
            SetSwatch(TextColorSwatch, NumIcon.ParseColor(TextColorBox.Text));
            SetSwatch(BgColorSwatch, NumIcon.ParseColor(BgColorBox.Text));
        }

        private static void SetSwatch(Border target, SKColor? color)
        {
            // Unparsable text leaves the swatch showing its previous colour.
            if (color is not { } c) return;
            target.Background = new SolidColorBrush(ToWpf(c));
        }

        /// <summary>
        /// Reorders the separate SKColor channels into the alpha-first argument order that WPF
        /// expects.
        /// </summary>
        private static Color ToWpf(SKColor c) => Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);

        // ---- 冒号间距（滑杆 + 数字框） ----
        private void OnGapSliderChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_uiReady || _syncing) return;
            // Guards the write to GapBox so that its TextChanged handler does not push the value
            // back into the slider.
            _syncing = true;
            // A slider value of 42.6 shows as "43".
            GapBox.Text = ((int)Math.Round(e.NewValue)).ToString();
            _syncing = false;
        }

        private void OnGapTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_uiReady || _syncing) return;
            ApplyGapToSlider();
        }

        private void ApplyGapToSlider()
        {
            // Non-numeric text is ignored, so the slider stays where it was.
            if (!int.TryParse(GapBox.Text.Trim(), out int v)) return;
            _syncing = true;
            // Typing 120 moves the slider to 80, but the box keeps showing 120 until ReadClamped
            // rewrites it at generate time.
            GapSlider.Value = Math.Clamp(v, 10, 80);
            _syncing = false;
        }

        // ---- 生成 ----
        private void OnGenerate(object sender, RoutedEventArgs e)
        {
            List<string> chars = SelectedChars();
            if (chars.Count == 0)
            {
                StatusText.Text = "请至少选择一个字符！";
                return;
            }

            // Options are read once for all characters, and clamping may rewrite the boxes and add
            // notes.
            NumIcon.Options opt = ReadOptions(out List<string> notes);
            // Earlier results are discarded even if every new generation then fails.
            _items.Clear();
            int failed = 0;
            string? lastError = null;
            // A character that throws is skipped and counted, and only the last exception message
            // is reported.
            foreach (string ch in chars)
            {
                try
                {
                    NumIcon.Result res = NumIcon.Generate(ch, opt);
                    string displayName = ExportTarget.BuildFileName(res.FileName, ".png");
                    _items.Add(new IconItem
                    {
                        Char = ch,
                        BaseName = res.FileName,
                        DisplayName = displayName,
                        Preview = res.Preview,
                        Png = res.Png
                    });
                }
                catch (Exception ex)
                {
                    failed++;
                    lastError = ex.Message;
                }
            }

            UpdateState();
            // When any character failed, the clamp notes are not shown.
            if (failed > 0)
                StatusText.Text = $"已生成 {_items.Count} 张，{failed} 张失败：{lastError}";
            else
            {
                string note = notes.Count > 0 ? $"（{string.Join("；", notes)}）" : "";
                StatusText.Text = $"已生成 {_items.Count} 张{note}";
            }
        }

        private NumIcon.Options ReadOptions(out List<string> notes)
        {
            notes = new List<string>();
            // Width "5000" becomes 2000 with a note, while "abc" becomes the fallback 100 with no
            // note, because the fallback is already within range.
            int w = ReadClamped(WidthBox, 10, 2000, 100, "宽度", notes);
            int h = ReadClamped(HeightBox, 10, 2000, 100, "高度", notes);
            int fs = ReadClamped(FontSizeBox, 1, 500, 60, "图形大小", notes);
            int gap = ReadClamped(GapBox, 10, 80, 30, "冒号间距", notes);
            return new NumIcon.Options
            {
                Width = w,
                Height = h,
                FontSize = fs,
                GapPercent = gap,
                SquareStyle = ColonStyleBox.SelectedIndex == 1,
                TextColor = TextColorBox.Text.Trim(),
                BgColor = BgColorBox.Text.Trim()
            };
        }

        /// <summary>读取数字框，越界时夹到范围内并回写，同时记下提示。</summary>
        private static int ReadClamped(TextBox box, int min, int max, int fallback, string label, List<string> notes)
        {
            // Every caller's fallback lies inside its range, so unparsable text produces no note
            // and leaves the box unchanged.
            if (!int.TryParse(box.Text.Trim(), out int v)) v = fallback;
            int clamped = Math.Clamp(v, min, max);
            if (clamped != v)
            {
                box.Text = clamped.ToString();
                notes.Add($"{label}已夹到 {clamped}");
            }
            return clamped;
        }

        // ---- 保存（单张直出 PNG、多张弹文件夹） ----
        private void OnDownloadOne(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag carries the item to save.
            if ((sender as FrameworkElement)?.Tag is IconItem item) DownloadOne(item);
        }

        private void DownloadOne(IconItem item)
        {
            string? path = ExportTarget.SinglePath(null, item.BaseName, ".png",
                "保存图标", "PNG 图片|*.png|所有文件|*.*");
            // A null path means no file was chosen, so nothing is written.
            if (path is null) return;
            try
            {
                PixelIo.WriteAllBytes(path, item.Png);
                SummaryText.Text = "已保存 " + Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                StatusText.Text = "保存失败：" + ex.Message;
            }
        }

        private void OnDownloadAll(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0) return;
            // A single item goes through the single-file dialog instead of the folder picker.
            if (_items.Count == 1) { DownloadOne(_items[0]); return; }
            string[]? dirs = ExportTarget.BatchDirectories(
                _items.Select(_ => (string?)null).ToList(), "选择保存图标的文件夹");
            if (dirs is null) return;
            int saved = 0;
            foreach ((IconItem item, string dir) in _items.Zip(dirs))
            {
                string name = ExportTarget.BuildFileName(item.BaseName, ".png");
                try
                {
                    // A failed write is swallowed and shows up only as a lower saved count.
                    PixelIo.WriteAllBytes(ExportTarget.UniqueFilePath(dir, name), item.Png);
                    saved++;
                }
                catch { }
            }
            SummaryText.Text = $"已保存 {saved} / {_items.Count} 张";
        }

        // ---- 状态管理 ----
        private void UpdateState()
        {
            if (!_uiReady) return;
            bool has = _items.Count > 0;
            EmptyState.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            PreviewScroll.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            DownloadAllBtn.IsEnabled = has;
            // Whether Generate is enabled depends on the chip selection, not on existing results.
            GenerateBtn.IsEnabled = SelectedChars().Count > 0;
            TotalCount.Text = has ? $"共 {_items.Count} 张" : "";
        }

        internal void PrepareForSnapshot(string? helpFile)
        {
            // Fills the previews from the current selection, and UpdateLayout forces layout to
            // finish before the method returns.
            OnGenerate(this, new RoutedEventArgs());
            UpdateLayout();
        }
    }

    /// <summary>一张生成结果。</summary>
    public class IconItem
    {
        /// <summary>
        /// Char is the source character, and BaseName, the name without extension, is what both
        /// save paths build file names from.
        /// </summary>
        public required string Char { get; init; }
        public required string BaseName { get; init; }
        public required string DisplayName { get; init; }
        public required BitmapSource Preview { get; init; }
        public required byte[] Png { get; init; }
    }
}
