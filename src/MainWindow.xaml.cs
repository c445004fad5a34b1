using System.Windows;
using System.Windows.Media;
using JallaVo.Controls;
using JallaVo.Core;
using JallaVo.Tools;

namespace JallaVo;

/// <summary>主窗口：左侧列出工具页，右侧显示选中的页；每页都先过授权闸门。</summary>
public partial class MainWindow : Window, IModalOverlayHost
{
    private sealed record PageEntry(string Title, Func<FrameworkElement> Create)
    {
        public FrameworkElement? Page { get; set; }
    }

    private readonly List<PageEntry> _pages = new()
    {
        new("格式转换", () => new ImageFormatTransferControl()),
        new("图片压缩", () => new ImageCompressControl()),
        new("动图合成", () => new WebpApngControl()),
        new("纯色图生成", () => new ImageGenerateControl()),
        new("智能抠图", () => new ImageCutoutControl()),
        new("手动抠图", () => new ImageCutoutManualControl()),
        new("图片裁剪", () => new ImageClipControl()),
        new("图片编辑", () => new ImageEditControl()),
        new("加水印", () => new WatermarkControl()),
        new("批量重命名", () => new ImageRenameControl()),
        new("数字图标", () => new MakeNumIconControl()),
        new("调整图片大小", () => new ImageResizeControl()),
        new("图片转 PDF", () => new ImageToPdfControl()),
        new("图像改色", () => new ImageRecolorControl()),
        new("亮度检测", () => new ImageBrightnessControl()),
        new("透明区域检测", () => new ImageTransparentControl()),
        new("视频压缩", () => new VideoCompressControl()),
        new("视频信息", () => new VideoInfoControl()),
        new("视频截取", () => new VideoClipControl()),
        new("音频剪辑", () => new AudioClipControl()),
        new("音频格式转换", () => new AudioFormatTransferControl()),
        new("序列帧播放器", () => new FramePlayerControl()),
        new("图片生成字体", () => new PngToTtfControl()),
        new("点9图", () => new Image9PatchControl()),
        new("批量点9图", () => new Image9PatchBatchControl()),
        new("点9规则拷贝", () => new Image9PatchCopyControl()),
        new("添加内边距", () => new AddPaddingControl()),
        new("图标加背景", () => new AddToBgControl()),
    };

    public MainWindow()
    {
        InitializeComponent();
        PageList.ItemsSource = _pages;
        LicenseRuntime.StateChanged += () => Dispatcher.Invoke(ShowLicenseStatus);
        ShowLicenseStatus();
        Loaded += async (_, _) =>
        {
            await LicenseRuntime.InitializeAsync();
            UpdateRuntime.Start(this);
        };
    }

    private void ShowLicenseStatus() => LicenseText.Text = LicenseRuntime.StatusText;

    private void OnPageSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (PageList.SelectedItem is not PageEntry entry)
        {
            return;
        }
        if (!LicenseRuntime.EnsureUsable() && !(ActivateDialog.Show(this) && LicenseRuntime.EnsureUsable()))
        {
            PageList.SelectedItem = null;
            PageHost.Content = null;
            return;
        }
        if (entry.Page is null)
        {
            var page = entry.Create();
            RoutedEventHandler? attach = null;
            attach = (_, _) =>
            {
                page.Loaded -= attach;
                ScrollRail.Attach(page);
            };
            page.Loaded += attach;
            entry.Page = page;
        }
        if (entry.Page is IThemeAwarePage themed)
        {
            themed.ApplySystemTheme(Theme.IsDark);
        }
        PageHost.Content = entry.Page;
    }

    private void OnLicense(object sender, RoutedEventArgs e) => ActivateDialog.Show(this);

    private async void OnCheckUpdate(object sender, RoutedEventArgs e) => await UpdateRuntime.CheckManualAsync(this);

    public void ShowModalOverlay() => ModalOverlayFx.Show(OverlayLayer);

    public void HideModalOverlay() => ModalOverlayFx.Hide(OverlayLayer);

    public Rect? ModalAnchorRect
    {
        get
        {
            if (!IsLoaded)
            {
                return null;
            }
            // PointToScreen gives device pixels; the dialog places itself in device-independent units.
            var toDip = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var topLeft = toDip.Transform(PageHost.PointToScreen(new Point(0, 0)));
            return new Rect(topLeft.X, topLeft.Y, PageHost.ActualWidth, PageHost.ActualHeight);
        }
    }
}
