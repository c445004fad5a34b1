/*
 * Lets the user pick a colour, a size and four corner radii, and turns them into a solid-colour
 * PNG that is shown in a preview and saved or copied on request. Most input handlers end in
 * Regenerate, which reads the text boxes, clamps them, writes corrected values back and asks
 * SolidColorImageGenerator for a new image and file size. The _ready flag holds all handlers off
 * until the constructor has finished. The _syncing flag marks writes made by the code itself, so
 * the text and slider handlers those writes raise return at once. The chosen background mode is
 * read only when saving, so it does not affect the preview or the copied image.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JallaVo.Controls;
using JallaVo.Core;

namespace JallaVo.Tools
{
    /// <summary>
    /// 「图片生成」—— 生成纯色 PNG 的工作区。
    /// 左侧参数、中央带背景预览、右侧信息面板 + 背景模式；复用 BackdropSetting、
    /// ColorWheelDialog 与 SwatchBtn / BtnGhost 等样式。
    /// </summary>
    public partial class ImageGenerateControl : UserControl
    {
        private const string ColorFormat = "#5F3EF8";
        private static readonly int[] SizePresetValues = { 16, 32, 48, 64, 128, 192, 256, 512, 1024 };
        /// <summary>
        /// Each entry becomes a swatch button with the hex string as its Tag; clicking one keeps
        /// the current alpha and takes only its red, green and blue.
        /// </summary>
        private static readonly string[] PresetColorValues =
        {
            "#5F3EF8", "#0EA5E9", "#10B981", "#14B8A6", "#F59E0B", "#F97316",
            "#EF4444", "#EC4899", "#8B5CF6", "#6B7280", "#111827", "#F3F4F6"
        };

        /// <summary>
        /// The working colour, including alpha; the hex text, alpha controls, swatches and info
        /// panel are all derived from it.
        /// </summary>
        private Color _color = Color.FromRgb(0x5F, 0x3E, 0xF8);
        /// <summary>
        /// When set, editing either dimension copies the same number into the other, so the image
        /// stays square rather than keeping an arbitrary ratio.
        /// </summary>
        private bool _lockRatio = true;
        /// <summary>
        /// One of "transparent", "white", "black" or "custom"; SelectBgMode sets it and OnDownload
        /// turns it into the fill of the saved file.
        /// </summary>
        private string _bgMode = "transparent";
        /// <summary>
        /// Kept across mode switches, so returning to custom mode reuses the last picked colour.
        /// </summary>
        private Color _customBg = Colors.White;

        /// <summary>
        /// False while the constructor runs, so events raised during initialisation do nothing and
        /// the first real generation waits for Loaded.
        /// </summary>
        private bool _ready;
        private bool _syncing;
        /// <summary>
        /// One timer serves every copy button; Flash restarts it and OnFlashTick stops it after a
        /// single tick.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _flashTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(1500)
        };
        /// <summary>
        /// The button currently showing the temporary label, and the text to put back on it; only
        /// one flash is tracked at a time.
        /// </summary>
        private Button? _flashing;
        private string? _flashRestore;

        public ImageGenerateControl()
        {
            InitializeComponent();
            BackdropSetting.Attach(BackdropCtl, this);

            BuildPresetColors();
            BuildSizePresets();

            // FromRgb forces alpha to 255, so the control starts fully opaque; Regenerate returns
            // early here because _ready is still false.
            ApplyColor(Color.FromRgb(_color.R, _color.G, _color.B), rewriteText: true);
            SelectBgMode("transparent");
            _ready = true;

            // The first image is produced on Loaded, once _ready is true.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) => Regenerate();

        /// <summary>
        /// Produces a fresh image and forces a layout pass, so the preview is current before the
        /// caller captures the control.
        /// </summary>
        internal void PrepareForSnapshot(string key)
        {
            Regenerate();
            UpdateLayout();
        }

        // ---------------- 生成 ----------------

        private void Regenerate()
        {
            if (!_ready) return;

            // Unparseable text falls back to 64 and anything outside 1..4096 is clamped, e.g.
            // "5000" becomes 4096 and an emptied box becomes 64; SetText then shows the corrected
            // value.
            int w = ParseClamp(WidthValue.Text, 64, 1, 4096);
            int h = ParseClamp(HeightValue.Text, 64, 1, 4096);
            SetText(WidthValue, w);
            SetText(HeightValue, h);

            // Radii may not exceed half the shorter side: for 100 × 40 the limit is 20, so a typed
            // 35 is written back as 20.
            int halfShort = Math.Min(w, h) / 2;
            int tl = ParseClamp(RadiusTL.Text, 0, 0, halfShort);
            int tr = ParseClamp(RadiusTR.Text, 0, 0, halfShort);
            int br = ParseClamp(RadiusBR.Text, 0, 0, halfShort);
            int bl = ParseClamp(RadiusBL.Text, 0, 0, halfShort);
            SetText(RadiusTL, tl);
            SetText(RadiusTR, tr);
            SetText(RadiusBR, br);
            SetText(RadiusBL, bl);

            var radii = new SolidColorImageGenerator.CornerRadii
            {
                TopLeft = tl,
                TopRight = tr,
                BottomRight = br,
                BottomLeft = bl
            };

            // Called without the fill flag and background colour that OnDownload passes, so the
            // background mode plays no part in the preview.
            var result = SolidColorImageGenerator.Generate(w, h, _color, radii);
            PreviewImage.Source = result.Image;
            InfoSize.Text = $"{w} × {h} px";
            InfoFilesize.Text = FormatSize(result.FileSize);
        }

        // ---------------- 颜色 ----------------

        private void ApplyColor(Color c, bool rewriteText)
        {
            _color = c;
            if (rewriteText)
                ColorValue.Text = ToHex(c);

            // Alpha is shown as a 0..100 percentage: A = 128 gives 128 × 100 / 255 ≈ 50.2, rounded
            // to 50.
            int alpha = (int)Math.Round(c.A * 100.0 / 255.0);
            // Guards the slider and alpha text writes, so OnAlphaChanged and OnAlphaText do not
            // call SetAlpha again.
            _syncing = true;
            AlphaSlider.Value = alpha;
            AlphaValue.Text = alpha.ToString();
            AlphaPercent.Text = alpha + "%";
            _syncing = false;

            // The main swatch shows the colour opaque, while the alpha swatch shows it with its
            // transparency.
            ColorSwatchBtn.Background = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
            AlphaSwatch.Background = new SolidColorBrush(c);

            UpdateColorInfo();
            Regenerate();
        }

        private void UpdateColorInfo()
        {
            InfoHex.Text = ToHex(_color);
            InfoRgb.Text = $"rgb({_color.R}, {_color.G}, {_color.B})";
            // Alpha as a fraction with three decimals: A = 128 gives round(501.96) / 1000 = 0.502.
            double rgbaAlpha = Math.Round(_color.A * 1000.0 / 255.0) / 1000.0;
            InfoRgba.Text = $"rgba({_color.R}, {_color.G}, {_color.B}, {rgbaAlpha})";
        }

        private void OnPickColor(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            // The wheel receives the colour without alpha, and the current alpha is put back onto
            // the result, so picking only changes red, green and blue.
            Color? picked = ColorWheelDialog.Pick(Window.GetWindow(this),
                Color.FromRgb(_color.R, _color.G, _color.B));
            if (picked is null) return;
            byte alpha = _color.A;
            ApplyColor(Color.FromArgb(alpha, picked.Value.R, picked.Value.G, picked.Value.B), rewriteText: true);
        }

        private void OnColorText(object sender, TextChangedEventArgs e)
        {
            if (!_ready || _syncing) return;
            // Text that TryParseColor rejects leaves the colour unchanged, so partial input is
            // ignored while typing; rewriteText false leaves the user's own text in place.
            if (SolidColorImageGenerator.TryParseColor(ColorValue.Text, out var c))
                ApplyColor(c, rewriteText: false);
        }

        private void OnAlphaChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_ready || _syncing) return;
            // The slider value is rounded to a whole percent; AlphaValue is updated under _syncing
            // so that OnAlphaText does not run for it.
            int alpha = (int)Math.Round(AlphaSlider.Value);
            _syncing = true;
            AlphaValue.Text = alpha.ToString();
            _syncing = false;
            SetAlpha(alpha);
        }

        private void OnAlphaText(object sender, TextChangedEventArgs e)
        {
            if (!_ready || _syncing) return;
            if (int.TryParse(AlphaValue.Text, out int alpha))
            {
                // Typed values outside 0..100 are clamped before the slider moves, e.g. 150
                // becomes 100; text that is not a number changes nothing.
                alpha = Math.Max(0, Math.Min(100, alpha));
                _syncing = true;
                AlphaSlider.Value = alpha;
                _syncing = false;
                SetAlpha(alpha);
            }
        }

        private void SetAlpha(int pct)
        {
            pct = Math.Max(0, Math.Min(100, pct));
            AlphaPercent.Text = pct + "%";
            // Percent to byte: 50 gives 127.5, which Math.Round's default round-half-to-even turns
            // into 128, and ApplyColor maps 128 back to 50.
            byte a = (byte)Math.Round(pct * 255.0 / 100.0);
            _color = Color.FromArgb(a, _color.R, _color.G, _color.B);
            // Rewritten because ToHex adds or drops the alpha pair depending on whether A is below
            // 255.
            ColorValue.Text = ToHex(_color);
            AlphaSwatch.Background = new SolidColorBrush(_color);
            UpdateColorInfo();
            Regenerate();
        }

        private void OnRandomColor(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            // A new Random per click; the current alpha is kept and only red, green and blue are
            // drawn from 0..255.
            var rnd = new Random();
            byte r = (byte)rnd.Next(256);
            byte g = (byte)rnd.Next(256);
            byte b = (byte)rnd.Next(256);
            ApplyColor(Color.FromArgb(_color.A, r, g, b), rewriteText: true);
        }

        private void OnPresetColor(object sender, RoutedEventArgs e)
        {
            // The hex comes from the button's Tag, set in BuildPresetColors; any other sender or
            // tag is ignored.
            if (!_ready || sender is not Button btn || btn.Tag is not string tag) return;
            if (!SolidColorImageGenerator.TryParseColor(tag, out var c)) return;
            ApplyColor(Color.FromArgb(_color.A, c.R, c.G, c.B), rewriteText: true);
        }

        private void BuildPresetColors()
        {
            var style = (Style)FindResource("SwatchBtn");
            foreach (var hex in PresetColorValues)
            {
                var btn = new Button
                {
                    Width = 30,
                    Height = 30,
                    Margin = new Thickness(0, 0, 8, 8),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = hex,
                    ToolTip = hex,
                    Style = style,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex))
                };
                btn.SetValue(Theme.SkipThemeProperty, true);
                btn.Click += OnPresetColor;
                PresetColors.Children.Add(btn);
            }
        }

        // ---------------- 尺寸 ----------------

        private void OnWidthText(object sender, TextChangedEventArgs e)
        {
            if (!_ready || _syncing) return;
            // With the lock on, a parseable width is copied into the height under _syncing so
            // OnHeightText does not echo it back; either way, Regenerate then clamps and redraws.
            if (_lockRatio && int.TryParse(WidthValue.Text, out int w))
            {
                _syncing = true;
                HeightValue.Text = w.ToString();
                _syncing = false;
            }
            Regenerate();
        }

        private void OnHeightText(object sender, TextChangedEventArgs e)
        {
            if (!_ready || _syncing) return;
            if (_lockRatio && int.TryParse(HeightValue.Text, out int h))
            {
                _syncing = true;
                WidthValue.Text = h.ToString();
                _syncing = false;
            }
            Regenerate();
        }

        private void OnLockRatioChanged(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            _lockRatio = LockRatio.IsChecked == true;
            // Turning the lock on squares the image at once by copying the width into the height;
            // turning it off changes no values.
            if (_lockRatio && int.TryParse(WidthValue.Text, out int w))
            {
                _syncing = true;
                HeightValue.Text = w.ToString();
                _syncing = false;
                Regenerate();
            }
        }

        private void OnToggleLockRatio(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_ready) return;
            // Only flips the check box; _lockRatio is updated in OnLockRatioChanged, not here.
            LockRatio.IsChecked = !LockRatio.IsChecked;
        }

        private void OnSizePreset(object sender, RoutedEventArgs e)
        {
            if (!_ready || sender is not Button btn || btn.Tag is not string tag) return;
            if (!int.TryParse(tag, out int size)) return;

            // Width, height and file name are written under _syncing so that none of their
            // handlers redraw, and one Regenerate follows; e.g. 256 gives 256 × 256 and
            // "color-256x256".
            _syncing = true;
            WidthValue.Text = size.ToString();
            HeightValue.Text = size.ToString();
            FileName.Text = $"color-{size}x{size}";
            _syncing = false;
            Regenerate();
        }

        private void BuildSizePresets()
        {
            var style = (Style)FindResource("BtnGhost");
            foreach (var size in SizePresetValues)
            {
                var btn = new Button
                {
                    Margin = new Thickness(0, 0, 8, 8),
                    Padding = new Thickness(12, 6, 12, 6),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = size.ToString(),
                    Content = new TextBlock { Text = size.ToString() },
                    Style = style
                };
                btn.Click += OnSizePreset;
                SizePresets.Children.Add(btn);
            }
        }

        // ---------------- 圆角 ----------------

        private void OnRadiusText(object sender, TextChangedEventArgs e)
        {
            // Clamping the typed radius against half the shorter side happens inside Regenerate.
            if (!_ready || _syncing) return;
            Regenerate();
        }

        private void OnUnifyRadius(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            // The top-left value is copied to the other three corners; if it is not a number they
            // become 0, and Regenerate then writes 0 into the top-left box as well.
            if (!int.TryParse(RadiusTL.Text, out int v)) v = 0;
            _syncing = true;
            RadiusTR.Text = RadiusBR.Text = RadiusBL.Text = v.ToString();
            _syncing = false;
            Regenerate();
        }

        // ---------------- 背景 ----------------

        private void OnBgMode(object sender, RoutedEventArgs e)
        {
            if (!_ready || sender is not Button btn || btn.Tag is not string tag) return;
            SelectBgMode(tag);
        }

        private void OnCustomPick(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            // Custom mode is selected before the dialog opens, so cancelling still leaves custom
            // mode active with the previous custom colour.
            SelectBgMode("custom");
            Color? picked = ColorWheelDialog.Pick(Window.GetWindow(this), _customBg);
            if (picked is null) return;
            _customBg = picked.Value;
            CustomSwatch.Background = new SolidColorBrush(_customBg);
        }

        private void SelectBgMode(string mode)
        {
            _bgMode = mode;
            // The two arrays are matched by index; a mode name not in the list leaves all four
            // buttons unhighlighted.
            Button[] btns = { BgTransparentBtn, BgWhiteBtn, BgBlackBtn, BgCustomBtn };
            string[] modes = { "transparent", "white", "black", "custom" };
            for (int i = 0; i < btns.Length; i++)
            {
                bool on = modes[i] == mode;
                // Resource references rather than fixed brushes, so the highlight follows changes
                // to those theme resources.
                btns[i].SetResourceReference(Border.BackgroundProperty, on ? "AccentSoftBrush" : "SurfaceBrush");
                btns[i].SetResourceReference(Border.BorderBrushProperty, on ? "AccentLineBrush" : "BorderStrongBrush");
            }
        }

        // ---------------- 下载 / 复制 ----------------

        private void OnDownload(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;

            // Parses and clamps as Regenerate does, but does not write corrected values back into
            // the boxes.
            int w = ParseClamp(WidthValue.Text, 64, 1, 4096);
            int h = ParseClamp(HeightValue.Text, 64, 1, 4096);
            int halfShort = Math.Min(w, h) / 2;
            var radii = new SolidColorImageGenerator.CornerRadii
            {
                TopLeft = ParseClamp(RadiusTL.Text, 0, 0, halfShort),
                TopRight = ParseClamp(RadiusTR.Text, 0, 0, halfShort),
                BottomRight = ParseClamp(RadiusBR.Text, 0, 0, halfShort),
                BottomLeft = ParseClamp(RadiusBL.Text, 0, 0, halfShort)
            };

            // Transparent mode means no fill and no background colour; white, black and custom
            // supply the matching colour, with custom using _customBg.
            bool fill = _bgMode != "transparent";
            Color? bg = fill ? (_bgMode == "white" ? Colors.White
                             : _bgMode == "black" ? Colors.Black
                             : _customBg) : null;

            var result = SolidColorImageGenerator.Generate(w, h, _color, radii, fill, bg);

            // A blank name falls back to the current size, e.g. "color-64x64". ".png" is appended
            // unless already present in any letter case, so "icon" becomes "icon.png" while
            // "Logo.PNG" stays as it is.
            string name = (FileName.Text ?? "").Trim();
            if (name.Length == 0) name = $"color-{w}x{h}";
            if (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) name += ".png";

            // When an export directory is resolved, the file is written there without asking,
            // under the path UniqueFilePath returns; otherwise a save dialog asks, and cancelling
            // ends the download.
            string? dir = ExportTarget.ResolveExportDirectory();
            string target;
            if (!string.IsNullOrEmpty(dir))
            {
                target = ExportTarget.UniqueFilePath(dir!, name);
            }
            else
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "保存 PNG 图片",
                    InitialDirectory = ExportTarget.SaveDirectory,
                    FileName = name,
                    Filter = "PNG 图片|*.png"
                };
                if (dlg.ShowDialog() != true) return;
                target = dlg.FileName;
            }

            // Write failures are reported in a message box instead of propagating.
            try { File.WriteAllBytes(target, result.PngBytes); }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void OnCopyImage(object sender, RoutedEventArgs e)
        {
            // Copies the preview bitmap, which has no background fill; does nothing if no preview
            // exists yet.
            if (PreviewImage.Source is not System.Windows.Media.Imaging.BitmapSource bmp) return;
            try
            {
                Clipboard.SetImage(bmp);
                Flash(CopyImageBtn, "已复制");
            }
            catch
            {
                MessageBox.Show("复制失败，请使用「下载 PNG 图片」。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnCopyValue(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string key) return;
            // The button's Tag picks which info line to copy; an unknown tag yields an empty
            // string, and the method returns without touching the clipboard.
            string text = key switch
            {
                "hex" => InfoHex.Text,
                "rgb" => InfoRgb.Text,
                "rgba" => InfoRgba.Text,
                _ => ""
            };
            if (string.IsNullOrEmpty(text)) return;
            if (ClipboardHelper.TrySetText(text, out var err))
                Flash(btn, "已复制");
            else
                MessageBox.Show("复制失败：" + err, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Flash(Button btn, string text)
        {
            // A flash still showing is ended first, so its button gets its label back.
            if (_flashing != null && _flashRestore != null)
                _flashing.Content = new TextBlock { Text = _flashRestore };
            // The label to restore is the TextBlock's text if the content is one, otherwise the
            // content's string form.
            _flashRestore = btn.Content is TextBlock tb ? tb.Text : btn.Content?.ToString();
            btn.Content = new TextBlock { Text = text };
            _flashing = btn;
            _flashTimer.Stop();
            // Removing before adding keeps exactly one Tick subscription, however many times Flash
            // runs.
            _flashTimer.Tick -= OnFlashTick;
            _flashTimer.Tick += OnFlashTick;
            _flashTimer.Start();
        }

        private void OnFlashTick(object? sender, EventArgs e)
        {
            // Stopping here makes the timer fire once per flash, 1.5 seconds after the latest
            // Flash call.
            _flashTimer.Stop();
            if (_flashing != null && _flashRestore != null)
                _flashing.Content = new TextBlock { Text = _flashRestore };
            _flashing = null;
        }

        // ---------------- 工具 ----------------

        private static int ParseClamp(string text, int fallback, int min, int max)
        {
            // Unparseable text takes the fallback, then the value is forced into min..max, e.g.
            // ParseClamp("-3", 0, 0, 20) gives 0.
            if (!int.TryParse(text, out int v)) v = fallback;
            return Math.Max(min, Math.Min(max, v));
        }

        /// <summary>只在数值变化时写回，避免把光标跳到末尾。</summary>
        private static void SetText(TextBox tb, int v)
        {
            string s = v.ToString();
            // Skipping equal values also means an already correct box raises no TextChanged event.
            if (tb.Text != s) tb.Text = s;
        }

        /// <summary>
        /// Six hex digits for opaque colours, otherwise eight with alpha last: A = 128 gives
        /// "#5F3EF880".
        /// </summary>
        private static string ToHex(Color c) => c.A < 255
            ? $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}"
            : $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        private static string FormatSize(long bytes)
        {
            // Sizes below 1 MB are shown in KB with one decimal, e.g. 1536 bytes is "1.5 KB"; 2
            // 097 152 bytes is 2048 KB and so shows as "2.00 MB".
            double kb = bytes / 1024.0;
            return kb < 1024 ? kb.ToString("F1") + " KB" : (kb / 1024.0).ToString("F2") + " MB";
        }
    }
}
