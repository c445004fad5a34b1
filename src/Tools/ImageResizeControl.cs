/*
 * Loads picked, dropped or restored image files into a list, lets the user set a canvas size and
 * an image size and position, then redraws every loaded image onto that canvas through
 * RustApi.Compose and saves the results as PNG. Add seeds all four size boxes and both aspect
 * ratios from the first listed image. The TextChanged handlers keep width and height in step while
 * a lock is checked, using _sync so their own writes do not bounce back. OnProcess fills _results,
 * and OnSave only works from those results, so processing must run before saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JallaVo.Core;

namespace JallaVo.Tools;

/// <summary>
/// One loaded image: decoded pixels, whose Bgra buffer is passed to Compose, plus a preview bitmap,
/// an 80-pixel thumbnail for the list and the source size in pixels.
/// </summary>
internal sealed class ResizeSource
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public NativeImage Pixel { get; set; } = null!;
    public BitmapSource Bitmap { get; set; } = null!;
    public BitmapSource Thumbnail { get; set; } = null!;
    public int Width { get; set; }
    public int Height { get; set; }
    public string Dimension => $"{Width} × {Height} px";
}

/// <summary>
/// One composed output; Path is the source path, used when picking where to save, and Dimension is
/// always the canvas size.
/// </summary>
internal sealed class ResizeResult
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public BitmapSource Bitmap { get; set; } = null!;
    public string Dimension { get; set; } = "";
}

/// <summary>
/// 调整图片大小工具：参考 imgzoom 的「上传 → 自定义/填充 → 背景色 → 调整大小 → 下载」流程。
/// </summary>
public partial class ImageResizeControl : UserControl
{
    private readonly ObservableCollection<ResizeSource> _files = new();
    private readonly ObservableCollection<ResizeResult> _results = new();
    /// <summary>
    /// False means fill mode: the image is stretched over the whole canvas and the typed position
    /// and image size are ignored.
    /// </summary>
    private bool _custom;
    /// <summary>
    /// Set while code writes a size box, so the partner box's TextChanged handler skips instead of
    /// recomputing and writing back.
    /// </summary>
    private bool _sync;
    /// <summary>
    /// Stays false until the lists are bound, because XAML can raise Checked and TextChanged during
    /// InitializeComponent.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Width divided by height, e.g. a 1920 × 1080 image gives 1.777…
    /// </summary>
    private double _canvasRatio = 1;
    private double _imageRatio = 1;

    public ImageResizeControl()
    {
        InitializeComponent();
        Files.ItemsSource = _files;
        Previews.ItemsSource = _results;
        _ready = true;
        Refresh();
        // 仅在工具内切换时恢复（上次工具 / 当前工具标题点击），不随应用启动。
        SelectionRestore.Attach(
            this,
            () => _files.Count > 0,
            RestoreLastSelection);
    }

    private void RestoreLastSelection()
    {
        var images = LastSelection.GetImages();
        if (images.Count > 0) Add(images);
    }

    /// <summary>重置本页：清空图片与选项，返回未导入状态。</summary>
    public void ResetPage()
    {
        _files.Clear();
        _results.Clear();
        _custom = false;
        CustomPanel.Visibility = Visibility.Collapsed;
        FillBtn.Style = (Style)FindResource("BtnPrimary");
        CustomBtn.Style = (Style)FindResource("BtnGhost");
        CanvasW.Text = CanvasH.Text = ImageW.Text = ImageH.Text = "";
        ImageX.Text = "0";
        ImageY.Text = "0";
        LockCanvas.IsChecked = true;
        LockImage.IsChecked = true;
        OpacitySlider.Value = 0;
        ColorPicker.SelectedColor = "#FFFFFF";
        _canvasRatio = _imageRatio = 1;
        SaveBtn.IsEnabled = false;
        Refresh();
    }

    // ---------------- 模块 01：上传 ----------------

    private void OnPick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要调整尺寸的图片",
            Multiselect = true,
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.ico;*.webp"
        };
        // ShowDialog returns a nullable bool, so Cancel and closing the dialog both skip Add.
        if (dialog.ShowDialog() == true) Add(dialog.FileNames);
    }

    private void Add(IEnumerable<string> paths)
    {
        // Skips missing paths and paths already listed, compared case-insensitively; _files is
        // queried again for each path, so a path repeated within one call is also added only once.
        foreach (var path in paths.Where(File.Exists)
                                  .Where(p => !_files.Any(x => x.Path.Equals(p, StringComparison.OrdinalIgnoreCase))))
        {
            try
            {
                var pixel = NativeImage.Load(path);
                var info = new FileInfo(path);
                _files.Add(new ResizeSource
                {
                    Path = path,
                    Name = info.Name,
                    Pixel = pixel,
                    Bitmap = pixel.Preview,
                    Thumbnail = BitmapTools.Thumbnail(pixel.Preview, 80),
                    Width = pixel.Width,
                    Height = pixel.Height
                });
            }
            catch { /* 无法读取的文件直接跳过 */ }
        }

        // Every call reseeds the size boxes from the first listed file, replacing user edits;
        // _sync stops the lock handlers from rescaling while they are rewritten, e.g. 800 × 600
        // gives all boxes 800/600 and both ratios 1.333.
        if (_files.Count > 0)
        {
            var first = _files[0];
            _sync = true;
            CanvasW.Text = first.Width.ToString();
            CanvasH.Text = first.Height.ToString();
            ImageW.Text = first.Width.ToString();
            ImageH.Text = first.Height.ToString();
            _sync = false;
            _canvasRatio = _imageRatio = (double)first.Width / first.Height;
        }
        // Stores the whole current list, not only the newly added paths.
        LastSelection.SetImages(_files.Select(f => f.Path));
        Refresh();
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag holds the ResizeSource it belongs to.
        if ((sender as FrameworkElement)?.Tag is ResizeSource source) _files.Remove(source);
        Refresh();
    }

    private void Refresh()
    {
        EmptyFiles.Visibility = _files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyPreview.Visibility = _results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------- 模块 02：画布尺寸 ----------------

    private void OnFill(object sender, RoutedEventArgs e)
    {
        _custom = false;
        CustomPanel.Visibility = Visibility.Collapsed;
        FillBtn.Style = (Style)FindResource("BtnPrimary");
        CustomBtn.Style = (Style)FindResource("BtnGhost");
    }

    private void OnCustom(object sender, RoutedEventArgs e)
    {
        _custom = true;
        CustomPanel.Visibility = Visibility.Visible;
        CustomBtn.Style = (Style)FindResource("BtnPrimary");
        FillBtn.Style = (Style)FindResource("BtnGhost");
    }

    // ---------------- 模块 03：画布大小 ----------------

    private static int N(TextBox box) => int.TryParse(box.Text, out var v) ? v : 0;

    private void OnCanvasLock(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // The ratio is taken from the current boxes only when the lock is switched on; switching
        // it off keeps the old ratio, and a zero height is skipped to avoid dividing by zero.
        if (LockCanvas.IsChecked == true && N(CanvasH) > 0) _canvasRatio = (double)N(CanvasW) / N(CanvasH);
    }

    private void OnImageLock(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        if (LockImage.IsChecked == true && N(ImageH) > 0) _imageRatio = (double)N(ImageW) / N(ImageH);
    }

    private void OnCanvasW(object sender, TextChangedEventArgs e)
    {
        // With ratio 1.5, typing width 300 sets height to Round(300 / 1.5) = 200; Math.Max keeps
        // the result at least 1, and Math.Round rounds halves to even.
        if (!_ready || _sync || LockCanvas.IsChecked != true || N(CanvasW) < 1) return;
        _sync = true;
        CanvasH.Text = Math.Max(1, Math.Round(N(CanvasW) / _canvasRatio)).ToString();
        _sync = false;
    }

    private void OnCanvasH(object sender, TextChangedEventArgs e)
    {
        if (!_ready || _sync || LockCanvas.IsChecked != true || N(CanvasH) < 1) return;
        _sync = true;
        // Inverse of OnCanvasW: with ratio 1.5, height 200 gives width 300.
        CanvasW.Text = Math.Max(1, Math.Round(N(CanvasH) * _canvasRatio)).ToString();
        _sync = false;
    }

    // ---------------- 模块 04：图片大小 ----------------

    private void OnImageW(object sender, TextChangedEventArgs e)
    {
        if (!_ready || _sync || LockImage.IsChecked != true || N(ImageW) < 1) return;
        _sync = true;
        // Same rule as the canvas boxes but using _imageRatio.
        ImageH.Text = Math.Max(1, Math.Round(N(ImageW) / _imageRatio)).ToString();
        _sync = false;
    }

    private void OnImageH(object sender, TextChangedEventArgs e)
    {
        if (!_ready || _sync || LockImage.IsChecked != true || N(ImageH) < 1) return;
        _sync = true;
        ImageW.Text = Math.Max(1, Math.Round(N(ImageH) * _imageRatio)).ToString();
        _sync = false;
    }

    private void OnPosition(object sender, RoutedEventArgs e)
    {
        // The button Tag picks a preset: "fill" stretches the image to the canvas, "left"/"right"
        // set only x and "top"/"bottom" set only y, and the axis a tag doesn't name is centred.
        var pos = (sender as FrameworkElement)?.Tag as string;
        if (pos == null) return;
        int canvasW = N(CanvasW), canvasH = N(CanvasH), imageW = N(ImageW), imageH = N(ImageH);
        if (canvasW < 1 || canvasH < 1) return;

        if (pos == "fill")
        {
            // Writes the sizes under _sync so the image lock does not rescale one side from the
            // other.
            ImageX.Text = ImageY.Text = "0";
            _sync = true;
            ImageW.Text = canvasW.ToString();
            ImageH.Text = canvasH.ToString();
            _sync = false;
            return;
        }

        // Canvas width 1000 and image width 600 give centre x = Round(400 / 2) = 200 and right x =
        // 400; an image wider than the canvas gives a negative x, which OnProcess rejects in
        // custom mode.
        int x = pos switch { "left" => 0, "right" => canvasW - imageW, _ => (int)Math.Round((canvasW - imageW) / 2.0) };
        int y = pos switch { "top" => 0, "bottom" => canvasH - imageH, _ => (int)Math.Round((canvasH - imageH) / 2.0) };
        ImageX.Text = x.ToString();
        ImageY.Text = y.ToString();
    }

    // ---------------- 模块 06：调整大小 ----------------

    private void OnProcess(object sender, RoutedEventArgs e)
    {
        int canvasW = N(CanvasW), canvasH = N(CanvasH);
        if (_files.Count == 0 || canvasW < 1 || canvasH < 1)
        {
            MessageBox.Show("请先上传图片并填写有效的画布尺寸。", "提示");
            return;
        }

        int imageX = N(ImageX), imageY = N(ImageY), imageW = N(ImageW), imageH = N(ImageH);
        int opacity = (int)OpacitySlider.Value;

        if (_custom)
        {
            // Position and image size are checked only in custom mode, since fill mode replaces
            // them.
            if (imageX < 0 || imageY < 0 || imageW < 1 || imageH < 1)
            {
                MessageBox.Show("请输入有效的图片位置和尺寸。", "提示");
                return;
            }
        }

        Color color;
        // Any text the WPF ColorConverter cannot parse throws, and is reported as a format hint.
        try { color = (Color)ColorConverter.ConvertFromString(ColorPicker.SelectedColor); }
        catch { MessageBox.Show("背景色请使用 #FFFFFF 格式。", "提示"); return; }

        // Slider 0 gives alpha 255, 25 gives Round(191.25) = 191, and 100 or more gives 0; fill
        // mode always uses alpha 0.
        byte bgAlpha = (_custom && opacity < 100) ? (byte)Math.Round(255 * (100 - opacity) / 100.0) : (byte)0;
        // Fill mode draws the image at 0,0 at full canvas size.
        int dstX = _custom ? imageX : 0, dstY = _custom ? imageY : 0;
        int dstW = _custom ? imageW : canvasW, dstH = _custom ? imageH : canvasH;

        _results.Clear();
        foreach (var src in _files)
        {
            // Compose gets the source BGRA and its size, the canvas size, the target rectangle and
            // the background RGB plus alpha; its returned buffer is turned into a canvasW ×
            // canvasH bitmap by FromPbgra.
            var pbgra = RustApi.Compose(
                src.Pixel.Bgra, src.Width, src.Height,
                canvasW, canvasH, dstX, dstY, dstW, dstH,
                color.R, color.G, color.B, bgAlpha);
            // A null buffer ends the whole run at this file, with the message saying the Rust core
            // is unavailable.
            if (pbgra == null)
            {
                MessageBox.Show("Rust 核心不可用，无法处理图片。", "提示");
                return;
            }
            _results.Add(new ResizeResult
            {
                Name = src.Name,
                Path = src.Path,
                Bitmap = BitmapTools.FromPbgra(pbgra, canvasW, canvasH),
                Dimension = $"{canvasW} × {canvasH} px"
            });
        }
        // Saving stays disabled until at least one result exists.
        SaveBtn.IsEnabled = _results.Count > 0;
        Refresh();
    }

    // ---------------- 模块 08：下载 ----------------

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (_results.Count == 0) return;
        if (_results.Count == 1)
        {
            // Returns null when the user cancels the save dialog.
            var target = ExportTarget.SinglePath(_results[0].Path, _results[0].Name, ".png", "保存调整后的图片", "PNG 图片|*.png");
            if (target == null) return;
            BitmapTools.SavePng(_results[0].Bitmap, target);
            return;
        }

        // Returns one folder per result, matched by index, or null on cancel; each file name is
        // the source name with .png, passed through UniqueFilePath.
        var folders = ExportTarget.BatchDirectories(_results.Select(r => r.Path).ToList(), "选择保存图片的文件夹");
        if (folders == null) return;
        for (int i = 0; i < _results.Count; i++)
            BitmapTools.SavePng(_results[i].Bitmap, ExportTarget.UniqueFilePath(folders[i], ExportTarget.BuildFileName(_results[i].Name, ".png")));
    }

    // ---------------- 拖放 ----------------

    /// <summary>截图时使用演示图自动处理。</summary>
    internal void PrepareForSnapshot(string path)
    {
        // Because Add seeds the canvas from the image, processing here uses the image's own size
        // unless other options are already set.
        Add(new[] { path });
        OnProcess(this, new RoutedEventArgs());
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Offers Copy only for file drops; marking it handled keeps the control's default drag
        // handling from replacing the effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Data that is not a string array becomes an empty list, so Add then only rewrites the
        // saved selection and refreshes.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            Add(e.Data.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>());
    }
}
