/*
 * Holds the model and the pure helper logic for an image editor whose canvas is a bitmap board
 * with text and image objects on top. Each EditObject stores a top-left position and a size in
 * board pixels, plus an angle applied about its centre. DrawObject renders objects that way, and
 * ApplyResize, ApplyRotate and ToLocal do their geometry in the same rotated frame. Compose
 * flattens the board and objects into a new frozen Pbgra32 bitmap, ApplyErase edits board pixels
 * inside a selection geometry, and Snapshot and FromSnapshot turn boards into raw byte arrays for
 * undo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace JallaVo.Core;

/// <summary>
/// A mutable text or image layer. IsImage chooses which fields DrawObject uses, and an image object
/// whose bitmap is null is drawn as text.
/// </summary>
public sealed class EditObject
{
    public bool IsImage;
    public string Text = "";
    public double FontSize = 32;
    public bool Bold;
    public Color TextColor = Colors.Black;
    public BitmapSource? Image;
    /// <summary>
    /// A smaller copy that is drawn only when DrawObject is called with preview set; when it is
    /// null, Image is drawn instead.
    /// </summary>
    public BitmapSource? PreviewImage;
    public double X, Y, W, H; // 画布像素坐标，角度绕中心
    public double Angle;

    public double CenterX => X + W / 2;
    public double CenterY => Y + H / 2;
}

/// <summary>
/// 图像编辑对话框的纯合成/几何/历史/选区逻辑。
/// </summary>
public static class ImageEditorCore
{
    /// <summary>
    /// At 96 DPI one WPF unit equals one pixel, so board pixel sizes serve directly as drawing
    /// rectangles.
    /// </summary>
    public const int Dpi = 96;
    public const int MaxUndoSteps = 20;
    /// <summary>
    /// Twelve million pixels is 48,000,000 bytes per Pbgra32 snapshot; UndoAllowed compares against
    /// this limit.
    /// </summary>
    public const long MaxUndoPixels = 12_000_000L;
    /// <summary>
    /// A text box is this many font sizes tall, so 32 px text gets a 44.8 px box; ApplyResize
    /// divides by this factor to get the font size back.
    /// </summary>
    public const double TextHeightFactor = 1.4;
    public const double TextWidthPadFactor = 0.4;
    public const double MinObjectSize = 10;
    public const int MinBoardSize = 5;
    public const int MaxBoardSize = 4096;
    public const int LargeImagePixels = 2_500_000;
    public const int PreviewMaxSide = 1600;

    public static double Clamp(double v, double min, double max) => Math.Min(max, Math.Max(min, v));

    /// <summary>二次贝塞尔平滑：以点列为控制点、相邻点中点为端点。</summary>
    public static Geometry? BuildSmoothPath(IReadOnlyList<Point> pts, bool close)
    {
        // Consecutive points within 0.0001 on both axes are merged, and fewer than two distinct
        // points give null. For points A, B, C, D the figure starts at A, curves through control B
        // to the midpoint of B and C, curves through control C to the midpoint of C and D, then
        // runs straight to D.
        var clean = new List<Point>(pts.Count);
        for (var i = 0; i < pts.Count; i++)
        {
            if (i > 0 && Same(pts[i], pts[i - 1])) continue;
            clean.Add(pts[i]);
        }

        if (clean.Count < 2) return null;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // The close flag sets both filling and closing of the figure, so open strokes stay
            // unfilled.
            ctx.BeginFigure(clean[0], close, close);
            if (clean.Count == 2)
                ctx.LineTo(clean[1], true, false);
            else
            {
                for (var i = 1; i < clean.Count - 1; i++)
                {
                    var mid = new Point((clean[i].X + clean[i + 1].X) / 2, (clean[i].Y + clean[i + 1].Y) / 2);
                    ctx.QuadraticBezierTo(clean[i], mid, true, false);
                }

                ctx.LineTo(clean[^1], true, false);
            }
        }

        g.Freeze();
        return g;
    }

    /// <summary>
    /// Uses the same duplicate-point cleanup and null rule as BuildSmoothPath, but joins the points
    /// with straight segments.
    /// </summary>
    public static Geometry? BuildPolygonPath(IReadOnlyList<Point> pts, bool close)
    {
        var clean = new List<Point>(pts.Count);
        for (var i = 0; i < pts.Count; i++)
        {
            if (i > 0 && Same(pts[i], pts[i - 1])) continue;
            clean.Add(pts[i]);
        }

        if (clean.Count < 2) return null;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(clean[0], close, close);
            for (var i = 1; i < clean.Count; i++)
                ctx.LineTo(clean[i], true, false);
        }

        g.Freeze();
        return g;
    }

    private static bool Same(Point a, Point b) => Math.Abs(a.X - b.X) < 0.0001 && Math.Abs(a.Y - b.Y) < 0.0001;

    private static readonly FontFamily UiFamily = new("Microsoft YaHei UI");
    public static readonly Typeface Face = new(UiFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    public static readonly Typeface BoldFace = new(UiFamily, FontStyles.Normal, FontWeights.Bold,
        FontStretches.Normal);

    /// <summary>
    /// Null text draws as empty, and the font size is held at 1 or more so FormattedText gets a
    /// positive size.
    /// </summary>
    public static FormattedText MakeText(string text, double fontSize, bool bold, Color color,
        double pixelsPerDip = 1.0)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return new FormattedText(text ?? "", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            bold ? BoldFace : Face,
            Math.Max(1.0, fontSize), brush, pixelsPerDip);
    }

    public static Size MeasureTextSize(string text, double fontSize, bool bold)
    {
        var ft = MakeText(text, fontSize, bold, Colors.Black, 1.0);
        // Width adds 0.4 of the font size as padding, with a floor of MinObjectSize: text
        // measuring 100 at size 32 gets a box 112.8 wide and 44.8 tall.
        double width = Math.Max(MinObjectSize, ft.Width + fontSize * TextWidthPadFactor);
        double height = fontSize * TextHeightFactor;
        return new Size(width, height);
    }

    public static EditObject CreateTextObject(string text, double fontSize, bool bold, Color color, int boardW,
        int boardH)
    {
        // Font size is held to 8–300 and the box is centred on the board, so a box wider than the
        // board gets a negative X.
        var fs = Clamp(fontSize, 8, 300);
        var size = MeasureTextSize(text, fs, bold);
        return new EditObject
        {
            IsImage = false, Text = text, FontSize = fs, Bold = bold, TextColor = color,
            W = size.Width, H = size.Height,
            X = (boardW - size.Width) / 2, Y = (boardH - size.Height) / 2, Angle = 0
        };
    }

    public static void DrawObject(DrawingContext dc, EditObject o, double scale, double pixelsPerDip = 1.0,
        bool preview = false)
    {
        // Moves the origin to the object's scaled centre and rotates about it, then draws the box
        // around that origin. The rotation is pushed only for a non-zero angle, and the Pop at the
        // end uses the same test, which keeps pushes and pops paired.
        dc.PushTransform(new TranslateTransform(o.CenterX * scale, o.CenterY * scale));
        if (Math.Abs(o.Angle) > 0.0001) dc.PushTransform(new RotateTransform(o.Angle));
        var w = o.W * scale;
        var h = o.H * scale;
        var src = preview ? o.PreviewImage ?? o.Image : o.Image;
        if (o.IsImage && src is not null)
        {
            dc.DrawImage(src, new Rect(-w / 2, -h / 2, w, h));
        }
        else
        {
            var ft = MakeText(o.Text, o.FontSize * scale, o.Bold, o.TextColor, pixelsPerDip);
            // Text starts at the box's left edge and is centred vertically on its own measured
            // height, not on H.
            dc.DrawText(ft, new Point(-w / 2, -ft.Height / 2));
        }

        if (Math.Abs(o.Angle) > 0.0001) dc.Pop();
        dc.Pop();
    }

    /// <summary>生成编辑画布预览源：超大图只缓存 PreviewMaxSide 量级副本，最终导出仍读原图。</summary>
    public static BitmapSource? MakePreview(BitmapSource src)
    {
        // Returns null when the longer side is at most 1600, so callers draw Image itself. A
        // 4000×3000 image scales by 0.4 to 1600×1200.
        var w = src.PixelWidth;
        var h = src.PixelHeight;
        var max = Math.Max(w, h);
        if (max <= PreviewMaxSide) return null;
        var scale = (double)PreviewMaxSide / max;
        var tw = Math.Max(1, (int)Math.Round(w * scale));
        var th = Math.Max(1, (int)Math.Round(h * scale));
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
            dc.DrawImage(src, new Rect(0, 0, tw, th));
        var rtb = new RenderTargetBitmap(tw, th, Dpi, Dpi, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    public static BitmapSource Compose(BitmapSource board, IReadOnlyList<EditObject> objs, double opacity)
    {
        var w = board.PixelWidth;
        var h = board.PixelHeight;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            // Opacity is pushed only below 0.999 and then covers the board and all objects
            // together. Objects are drawn at scale 1 in list order, so later ones land on top.
            var f = opacity < 0.999;
            if (f) dc.PushOpacity(Clamp(opacity, 0, 1));
            dc.DrawImage(board, new Rect(0, 0, w, h));
            foreach (var o in objs)
                DrawObject(dc, o, 1, 1, false);
            if (f) dc.Pop();
        }

        var rtb = new RenderTargetBitmap(w, h, Dpi, Dpi, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    public static BitmapSource CreateSolidBoard(int w, int h, Color color, double alpha)
    {
        // Each side is at least MinBoardSize. Colour channels are premultiplied by the clamped
        // alpha, as Pbgra32 requires: R 200, G 100, B 50 at alpha 0.5 gives B 25, G 50, R 100, A
        // 128.
        var width = Math.Max(MinBoardSize, w);
        var height = Math.Max(MinBoardSize, h);
        var stride = width * 4;
        var px = new byte[stride * height];
        var opacity = Clamp(alpha, 0, 1);
        var b = (byte)Math.Round(color.B * opacity);
        var g = (byte)Math.Round(color.G * opacity);
        var r = (byte)Math.Round(color.R * opacity);
        var a = (byte)Math.Round(255 * opacity);
        for (var i = 0; i < px.Length; i += 4)
        {
            px[i] = b;
            px[i + 1] = g;
            px[i + 2] = r;
            px[i + 3] = a;
        }

        var wb = new WriteableBitmap(width, height, Dpi, Dpi, PixelFormats.Pbgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, width, height), px, stride, 0);
        wb.Freeze();
        return wb;
    }

    public static BitmapSource Downscale(BitmapSource src, int targetW, int targetH)
    {
        // Target sides below 1 become 1. The source is stretched to exactly the target rectangle,
        // so a target with a different aspect ratio distorts it.
        var w = Math.Max(1, targetW);
        var h = Math.Max(1, targetH);
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
            dc.DrawImage(src, new Rect(0, 0, w, h));
        var rtb = new RenderTargetBitmap(w, h, Dpi, Dpi, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    public static BitmapSource ToPbgra32(BitmapSource src)
    {
        // An image already in Pbgra32 is returned as the same instance; any other image gets a
        // frozen converted view.
        if (src.Format == PixelFormats.Pbgra32) return src;
        var fc = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);
        fc.Freeze();
        return fc;
    }

    /// <summary>橡皮：Transparent=擦除（保留底图 RGB），Color=仿修复（计算色块，弱选区内的 alpha 按 alpha 比例混合）。返回新画布。</summary>
    public static BitmapSource ApplyErase(BitmapSource board, Geometry sel, EraseFillKind mode, Color fillColor, double alpha)
    {
        // The selection is filled white into a board-sized bitmap, so that bitmap's alpha gives
        // each pixel's coverage, partial on antialiased edges. Pixels with zero coverage are
        // copied unchanged.
        var w = board.PixelWidth;
        var h = board.PixelHeight;
        var stride = w * 4;
        var mdv = new DrawingVisual();
        using (var dc = mdv.RenderOpen()) dc.DrawGeometry(Brushes.White, null, sel);
        var maskRtb = new RenderTargetBitmap(w, h, Dpi, Dpi, PixelFormats.Pbgra32);
        maskRtb.Render(mdv);
        var boardPx = ToPbgra32(board);
        var dst = new byte[stride * h];
        boardPx.CopyPixels(dst, stride, 0);
        var alphaMask = new byte[stride * h];
        maskRtb.CopyPixels(alphaMask, stride, 0);
        var res = new byte[stride * h];
        var opacity = Clamp(alpha, 0, 1);
        var fr = fillColor.R * opacity;
        var fg = fillColor.G * opacity;
        var fb = fillColor.B * opacity;
        for (var i = 0; i < res.Length; i += 4)
        {
            var a = alphaMask[i + 3] / 255.0;
            if (a <= 0) { res[i] = dst[i]; res[i + 1] = dst[i + 1]; res[i + 2] = dst[i + 2]; res[i + 3] = dst[i + 3]; continue; }
            // In premultiplied pixels, scaling all four channels by 1 − coverage lowers alpha and
            // keeps the colour: coverage 0.5 turns (100, 80, 60, 200) into (50, 40, 30, 100).
            if (mode == EraseFillKind.Transparent)
            {
                // 擦除：保留原图 RGB，目标选区内 alpha 按选区覆盖度缩小（0=保留原 alpha，1=完全透明）
                var k = 1 - a;
                res[i] = (byte)Math.Round(dst[i] * k);
                res[i + 1] = (byte)Math.Round(dst[i + 1] * k);
                res[i + 2] = (byte)Math.Round(dst[i + 2] * k);
                res[i + 3] = (byte)Math.Round(dst[i + 3] * k);
            }
            else
            {
                // 仿修复：选区内 alpha 按 alpha 比例混入计算色块
                var outA = opacity * a;
                // The fill, already premultiplied by opacity, is laid over the board with
                // source-over blending at alpha opacity × coverage. At full opacity and full
                // coverage the pixel becomes the fill colour with alpha 255.
                var inv = 1 - outA;
                res[i] = (byte)Math.Min(255, Math.Round(fb * a + dst[i] * inv));
                res[i + 1] = (byte)Math.Min(255, Math.Round(fg * a + dst[i + 1] * inv));
                res[i + 2] = (byte)Math.Min(255, Math.Round(fr * a + dst[i + 2] * inv));
                res[i + 3] = (byte)Math.Min(255, Math.Round(255 * outA + dst[i + 3] * inv));
            }
        }

        var wb = new WriteableBitmap(w, h, Dpi, Dpi, PixelFormats.Pbgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, w, h), res, stride, 0);
        wb.Freeze();
        return wb;
    }

    /// <summary>吸色：返回画布上指定像素的颜色（null=越界）。</summary>
    public static (Color Color, double Alpha)? PickPixel(BitmapSource board, int x, int y)
    {
        // Out-of-range coordinates give null. The premultiplied channels are divided by alpha to
        // recover the colour, so a red of 64 with alpha byte 128 reads as 128, and a fully
        // transparent pixel reads as black with alpha 0.
        if (x < 0 || y < 0 || x >= board.PixelWidth || y >= board.PixelHeight) return null;
        var src = ToPbgra32(board);
        var px = new byte[4];
        src.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
        var a = px[3] / 255.0;
        var r = a <= 0 ? (byte)0 : (byte)Math.Min(255, Math.Round(px[2] / a));
        var g = a <= 0 ? (byte)0 : (byte)Math.Min(255, Math.Round(px[1] / a));
        var b = a <= 0 ? (byte)0 : (byte)Math.Min(255, Math.Round(px[0] / a));
        return (Color.FromRgb(r, g, b), a);
    }

    /// <summary>对象缩放的纯几何重算。</summary>
    public static void ApplyResize(EditObject o, string mode, Point startLocal, Point mouse,
        double origX, double origY, double origW, double origH, int boardW, int boardH)
    {
        // The mouse is turned into the frame of the unrotated box around its original centre, and
        // dx, dy are measured from the local start point. Mode is tested for the letters e, w, s
        // and n, so a corner such as "se" changes both sides.
        var cx = origX + origW / 2;
        var cy = origY + origH / 2;
        var ar = -o.Angle * Math.PI / 180;
        var cos = Math.Cos(ar);
        var sin = Math.Sin(ar);
        var ml = cos * (mouse.X - cx) - sin * (mouse.Y - cy);
        var mt = sin * (mouse.X - cx) + cos * (mouse.Y - cy);
        var dx = ml - startLocal.X;
        var dy = mt - startLocal.Y;
        var nw = origW;
        var nh = origH;
        if (mode.Contains("e")) nw = origW + dx;
        if (mode.Contains("w")) nw = origW - dx;
        if (mode.Contains("s")) nh = origH + dy;
        if (mode.Contains("n")) nh = origH - dy;
        // Height is held between MinObjectSize and the board height, and images clamp width the
        // same way. Text ignores the horizontal drag and scales its width by the height ratio,
        // then sets FontSize to H / 1.4 so the text fills the new box.
        nh = Clamp(nh, MinObjectSize, boardH);

        if (o.IsImage)
            nw = Clamp(nw, MinObjectSize, boardW);
        else
            // 文字按高度等比缩放宽度
            nw = Clamp(origW * (origH <= 0 ? 1 : nh / origH), MinObjectSize, boardW);
        var changeW = nw - origW;
        var changeH = nh - origH;
        o.W = nw;
        o.H = nh;
        if (!o.IsImage) o.FontSize = o.H / TextHeightFactor;
        double ox = changeW / 2, oy = changeH / 2;
        // The centre moves by half the size change toward the dragged side, turned by the angle so
        // the opposite edge stays in place.
        if (mode.Contains("w")) ox = -changeW / 2;
        if (mode.Contains("n")) oy = -changeH / 2;
        var ang = o.Angle * Math.PI / 180;
        // Converting back to top-left: an "e" drag that widens an unrotated box by 20 moves the
        // centre 10 to the right, so X stays put.
        o.X = cx + (ox * Math.Cos(ang) - oy * Math.Sin(ang)) - nw / 2;
        o.Y = cy + (ox * Math.Sin(ang) + oy * Math.Cos(ang)) - nh / 2;
    }

    public static void ApplyRotate(EditObject o, Point mouse)
    {
        var cx = o.CenterX;
        var cy = o.CenterY;
        // Adding 90° makes a mouse straight above the centre give 0° and one to the right give
        // 90°; the result is kept in [0, 360).
        var a = Math.Atan2(mouse.Y - cy, mouse.X - cx) * 180 / Math.PI + 90;
        a %= 360;
        if (a < 0) a += 360;
        o.Angle = a;
    }

    /// <summary>
    /// Gives the same result as BoardToObjectLocal: the point relative to the centre, turned back
    /// by the object's angle so it can be compared with ±W/2 and ±H/2.
    /// </summary>
    public static Point ToLocal(EditObject o, Point mouse)
    {
        var cx = o.CenterX;
        var cy = o.CenterY;
        var a = -o.Angle * Math.PI / 180;
        var c = Math.Cos(a);
        var s = Math.Sin(a);
        return new Point(c * (mouse.X - cx) - s * (mouse.Y - cy), s * (mouse.X - cx) + c * (mouse.Y - cy));
    }

    public static Point BoardToObjectLocal(EditObject o, Point boardPoint)
    {
        var a = -o.Angle * Math.PI / 180;
        var c = Math.Cos(a);
        var s = Math.Sin(a);
        var dx = boardPoint.X - o.CenterX;
        var dy = boardPoint.Y - o.CenterY;
        return new Point(c * dx - s * dy, s * dx + c * dy);
    }

    /// <summary>
    /// The product is taken in long so that large sizes cannot overflow int.
    /// </summary>
    public static bool UndoAllowed(int w, int h) => (long)w * h <= MaxUndoPixels;

    /// <summary>
    /// The snapshot holds raw Pbgra32 bytes, width × height × 4, and FromSnapshot needs the same
    /// width and height to rebuild it.
    /// </summary>
    public static byte[] Snapshot(BitmapSource board)
    {
        var w = board.PixelWidth;
        var h = board.PixelHeight;
        var stride = w * 4;
        var px = new byte[stride * h];
        ToPbgra32(board).CopyPixels(px, stride, 0);
        return px;
    }

    public static BitmapSource FromSnapshot(byte[] px, int w, int h)
    {
        var stride = w * 4;
        var wb = new WriteableBitmap(w, h, Dpi, Dpi, PixelFormats.Pbgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, w, h), px, stride, 0);
        wb.Freeze();
        return wb;
    }

    public static BitmapSource LoadBitmap(string path)
    {
        // OnLoad makes EndInit read the whole stream, so the file can be closed when the method
        // returns.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = fs;
        bmp.EndInit();
        bmp.Freeze();
        return ToPbgra32(bmp);
    }

    public static void SavePng(BitmapSource bmp, string path)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // FileMode.Create overwrites an existing file.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        enc.Save(fs);
    }

    /// <summary>
    /// Alpha is dropped.
    /// </summary>
    public static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    public static Color ParseHex(string? hex, Color fallback)
    {
        // Any exception from the conversion, such as one from an unreadable string, gives
        // fallback, and so does a null result.
        try
        {
            return (Color)(ColorConverter.ConvertFromString(hex) ?? fallback);
        }
        catch
        {
            return fallback;
        }
    }
}
