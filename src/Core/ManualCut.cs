using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using JallaVo.Core;
using SkiaSharp;

namespace JallaVo.Core;

/// <summary>
/// Manual cutout compositing: keeps the region inside a drawn path or keys out a color,
/// then renders the result onto the chosen backdrop.
/// </summary>
internal static class ManualCut
{
    /// <summary>Build the selection path from the core's path commands (move / line / quad / close).</summary>
    public static SKPath BuildPath(IReadOnlyList<(float X, float Y)> points, bool close)
    {
        // A null result means the core function is missing and becomes the core's error.
        var cmds = RustApi.BuildCutPath(points, close) ?? throw RustApi.CoreMissing("mc_path");
        var path = new SKPath();
        // Command types: 0 move, 1 line, 2 quad (X1/Y1 control, X2/Y2 end), 3 close; other codes
        // are ignored.
        foreach (var cmd in cmds)
        {
            switch (cmd.Type)
            {
                case RustApi.McMove:
                    path.MoveTo(cmd.X1, cmd.Y1);
                    break;
                case RustApi.McLine:
                    path.LineTo(cmd.X1, cmd.Y1);
                    break;
                case RustApi.McQuad:
                    path.QuadTo(cmd.X1, cmd.Y1, cmd.X2, cmd.Y2);
                    break;
                case RustApi.McClose:
                    path.Close();
                    break;
            }
        }

        return path;
    }

    internal enum CutMode
    {
        Select,
        Color
    }

    /// <summary>Backdrop: transparent, black, white or a custom color.</summary>
    internal enum Backdrop
    {
        Transparent,
        Black,
        White,
        Custom
    }

    internal sealed class Options
    {
        public CutMode Mode { get; init; }
        public string Color { get; init; } = "#ffffff";
        public double Tolerance { get; init; } = 30;
        public Backdrop Bg { get; init; } = Backdrop.Transparent;
        public string CustomBg { get; init; } = "#ffffff";
    }

    internal sealed class Result
    {
        public required byte[] Png { get; init; }
        public required BitmapSource Preview { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        public required double KeptPercent { get; init; }
    }

    /// <summary>Composite the cut; returns the PNG bytes (when requested) and a frozen preview drawn on the backdrop.</summary>
    /// <param name="points">落点（切片坐标系，与 src 同尺寸）。</param>
    public static Result Compose(SKBitmap src, Options opt, IReadOnlyList<(float X, float Y)>? points = null,
        int maxSide = 0, bool needPng = true)
    {
        // The preview always uses the same cut pixels as the PNG, so the two match in size and
        // content.
        var (bgra, outW, outH, kept) = ComputeCut(src, opt, points, maxSide);
        var png = Array.Empty<byte>();
        if (needPng)
        {
            using var target = FromBgra(bgra, outW, outH);
            png = PixelIo.EncodePng(target);
        }

        // Cleared to the backdrop first, then the cut drawn over it, so transparent pixels show
        // the backdrop only in the preview; the PNG stays transparent.
        using var preview = new SKBitmap(new SKImageInfo(outW, outH, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using (var pc = new SKCanvas(preview))
        {
            pc.Clear(ResolveBg(opt));
            using var produced = FromBgra(bgra, outW, outH);
            using var pp = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
            pc.DrawBitmap(produced, 0, 0, pp);
        }

        var bs = ToBitmapSource(preview);
        return new Result
        {
            Png = png, Preview = bs, Width = outW, Height = outH,
            KeptPercent = Math.Round(kept * 100.0 / (outW * outH), 1)
        };
    }

    /// <summary>Copy a BGRA bitmap into a frozen BitmapSource.</summary>
    static BitmapSource ToBitmapSource(SKBitmap bmp)
    {
        var info = bmp.Info;
        // Assumes a tightly packed 4-byte-per-pixel buffer with no row padding.
        var stride = info.Width * 4;
        var bytes = new byte[stride * info.Height];
        System.Runtime.InteropServices.Marshal.Copy(bmp.GetPixels(), bytes, 0, bytes.Length);
        var source = BitmapSource.Create(info.Width, info.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, bytes, stride);
        // Frozen so the preview can be handed to the WPF UI thread from a worker.
        source.Freeze();
        return source;
    }

    /// <summary>Composite to raw BGRA bytes without encoding.</summary>
    public static (byte[] Bgra, int Width, int Height, double KeptPercent) ComposeBgra(
        SKBitmap src, Options opt, IReadOnlyList<(float X, float Y)>? points = null, int maxSide = 0)
    {
        var (bgra, outW, outH, kept) = ComputeCut(src, opt, points, maxSide);
        return (bgra, outW, outH, Math.Round(kept * 100.0 / (outW * outH), 1));
    }

    /// <summary>Compositing core (without encoding): color keying or path selection into BGRA bytes.</summary>
    /// <remarks>Points are in slice coordinates; if maxSide &gt; 0 the image is first scaled down so its longer
    /// side fits maxSide, and the points are scaled by the same ratio. Color keying runs in the core and
    /// throws when the core is missing.</remarks>
    static (byte[] Bgra, int Width, int Height, int Kept) ComputeCut(
        SKBitmap src, Options opt, IReadOnlyList<(float X, float Y)>? points, int maxSide)
    {
        if (src.Width <= 0 || src.Height <= 0)
        {
            throw new ArgumentException("图片尺寸非法", nameof(src));
        }

        var sw = src.Width;
        var sh = src.Height;
        var ratio = 1.0;
        if (maxSide > 0)
        {
            // Capped at 1.0 so images are only ever shrunk; example 4000×2000 with maxSide 1000
            // gives ratio 0.25 and 1000×500.
            ratio = Math.Min(1.0, maxSide / (double)Math.Max(sw, sh));
            // Clamped to at least 1 so extreme aspect ratios never give a zero dimension.
            sw = Math.Max(1, (int)Math.Round(sw * ratio));
            sh = Math.Max(1, (int)Math.Round(sh * ratio));
        }

        // True only when the size actually changed, so a maxSide at least the longer side reuses
        // src without copying.
        var scaled = sw != src.Width || sh != src.Height;
        using var scaledBmp = scaled ? new SKBitmap(new SKImageInfo(sw, sh, SKColorType.Bgra8888, SKAlphaType.Unpremul)) : null;
        if (scaled)
        {
            using var sc = new SKCanvas(scaledBmp);
            sc.Clear(SKColors.Transparent);
            using var sp = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
            sc.DrawBitmap(src, SKRect.Create(0, 0, sw, sh), sp);
        }

        var baseBmp = scaledBmp ?? src;

        if (opt.Mode == CutMode.Color)
        {
            // Color keying in the core.
            var key = NumIcon.ParseColor(opt.Color) ?? SKColors.White;
            var cutBgra = RustApi.ColorCut(ImageCutout.BgraBytes(baseBmp), sw, sh, key.Red, key.Green, key.Blue,
                opt.Tolerance, out var kept) ?? throw RustApi.CoreMissing("mc_color_cut");
            return (cutBgra, sw, sh, kept);
        }

        // Checked only for path selection; colour mode ignores points.
        if (points is null || points.Count < 3)
        {
            throw new ArgumentException("选区至少需要 3 个落点", nameof(points));
        }

        // Scale the points with the image.
        var scaledPts = new List<(float X, float Y)>(points.Count);
        foreach (var (x, y) in points)
        {
            // Points share the image's ratio so the path stays aligned with the scaled bitmap.
            scaledPts.Add(((float)(x * ratio), (float)(y * ratio)));
        }

        // Composite: draw image in path clip (antialias).
        using var produced = new SKBitmap(new SKImageInfo(sw, sh, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using (var c = new SKCanvas(produced))
        {
            c.Clear(SKColors.Transparent);
            using var path = BuildPath(scaledPts, true);
            c.Save();
            // Antialiased clip gives soft edges, so kept counts may include partly transparent
            // border pixels.
            c.ClipPath(path, SKClipOperation.Intersect, true);
            using var p = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
            c.DrawBitmap(baseBmp, SKRect.Create(0, 0, sw, sh), p);
            c.Restore();
        }

        var outBgra = produced.Bytes;
        // Pixel count is passed, not byte length.
        var keptSum = RustApi.AlphaKept(outBgra, sw * sh);
        return (outBgra, sw, sh, keptSum);
    }

    static SKColor ResolveBg(Options opt) => opt.Bg switch
    {
        Backdrop.Black => SKColors.Black,
        Backdrop.White => SKColors.White,
        Backdrop.Custom => NumIcon.ParseColor(opt.CustomBg) ?? SKColors.White,
        _ => SKColors.Transparent
    };

    static SKBitmap FromBgra(byte[] bgra, int w, int h)
    {
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        // Copies bgra.Length bytes, so the array must be exactly w*h*4.
        Marshal.Copy(bgra, 0, bmp.GetPixels(), bgra.Length);
        return bmp;
    }
}
