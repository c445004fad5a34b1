/*
 * Shows a modal preview of a bitmap, scaled down to fit within 900×640 and never enlarged. The
 * image sits on a checkerboard so transparent areas stay visible. A caption shows the file name,
 * and a line below joins the dimensions and any extra info. The whole UI tree is built in the
 * constructor and placed in Content, so the base class can find its animation root before the
 * window is shown. The close glyph, the bottom button and Escape all go through the base class's
 * animated close, which ignores repeated calls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JallaVo.Controls;

/// <summary>
/// 图片小预览。
/// 棋盘格为静态整格两色（无噪点），显示尺寸不超过 900×640，小图按原始大小显示。
/// </summary>
internal sealed class ImagePeekDialog : ModalDialogBase
{
    /// <summary>
    /// Upper bounds for the displayed image, in device-independent units; only downscaling is
    /// applied to reach them.
    /// </summary>
    private const double MaxW = 900;
    private const double MaxH = 640;

    public ImagePeekDialog(System.Windows.Media.Imaging.BitmapSource source, string fileName,
        string dimensions, string info)
    {
        Title = "预览";
        // min(1, min(900/w, 640/h))，小图按原始大小显示
        double scale = Math.Min(1, Math.Min(MaxW / source.PixelWidth, MaxH / source.PixelHeight));
        // Example: a 1800×800 bitmap gives min(1, min(0.5, 0.8)) = 0.5, so it shows at 900×400. A
        // 300×200 bitmap gives min(1, 3) = 1 and keeps its size. The Max(1, …) keeps a very thin
        // image from rounding to zero, so a 10000×1 bitmap shows at 900×1.
        double dispW = Math.Max(1, Math.Round(source.PixelWidth * scale));
        double dispH = Math.Max(1, Math.Round(source.PixelHeight * scale));

        // 静态棋盘格：白底 + 浅灰格
        var checker = new DrawingBrush
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 20, 20),
            ViewportUnits = BrushMappingMode.Absolute,
            Drawing = new DrawingGroup
            {
                Children =
                {
                    new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 20, 20))),
                    new GeometryDrawing(
                        new SolidColorBrush(Color.FromRgb(237, 237, 239)), null,
                        new GeometryGroup
                        {
                            Children =
                            {
                                new RectangleGeometry(new Rect(0, 0, 10, 10)),
                                new RectangleGeometry(new Rect(10, 10, 10, 10))
                            }
                        })
                }
            }
        };

        // The checker brush tiles a 20-unit square: a white base with two light-gray 10-unit
        // squares on the diagonal, which gives 10-unit cells. ClipToBounds keeps the image inside
        // the rounded corners.
        var imageBorder = new Border
        {
            Background = checker,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            BorderThickness = new Thickness(1)
        };
        // These are dynamic resource references, so a theme brush swapped at runtime restyles the
        // dialog without rebuilding it.
        imageBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        // Stretch.Fill with an explicit size is safe here because dispW and dispH keep the source
        // aspect ratio up to rounding.
        imageBorder.Child = new System.Windows.Controls.Image
        {
            Source = source,
            Width = dispW,
            Height = dispH,
            Stretch = Stretch.Fill
        };

        // The star column takes the leftover width, so a long file name is cut off with an
        // ellipsis and never pushes the close glyph out.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock
        {
            Text = fileName,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        header.Children.Add(title);
        // FindResource throws if the style key is missing from application resources, so this
        // dialog depends on the "IconXBtn" key existing there.
        var close = new Button
        {
            Content = "×",
            Width = 26,
            Height = 26,
            Style = (Style)Application.Current.FindResource("IconXBtn"),
            ToolTip = "关闭"
        };
        close.Click += (_, _) => CloseWithAnimation();
        Grid.SetColumn(close, 1);
        header.Children.Add(close);

        // When info is null or empty, only the dimensions are shown, with no dangling separator.
        var spec = new TextBlock
        {
            Text = string.IsNullOrEmpty(info) ? dimensions : dimensions + "　·　" + info,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        spec.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var closeBtn = new Button
        {
            Content = "关闭",
            Height = 32,
            MinWidth = 88,
            HorizontalAlignment = HorizontalAlignment.Right,
            Style = (Style)Application.Current.FindResource("BtnGhost")
        };
        closeBtn.Click += (_, _) => CloseWithAnimation();

        // The empty Border and TextBlock children act only as fixed-height vertical spacers
        // between the sections.
        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(new Border { Height = 10 });
        stack.Children.Add(imageBorder);
        stack.Children.Add(new TextBlock { Height = 10 });
        stack.Children.Add(spec);
        stack.Children.Add(new TextBlock { Height = 12 });
        stack.Children.Add(closeBtn);

        var root = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            Child = stack
        };
        root.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        root.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        Content = root;

        // PreviewKeyDown tunnels, so Escape is caught even when a child such as a button has
        // focus.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                CloseWithAnimation();
            }
        };
    }

    /// <summary>以 Owner 为宿主模态显示。</summary>
    public void ShowPeek() => RunModal(Owner);
}
