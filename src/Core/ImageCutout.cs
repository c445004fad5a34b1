/*
 * Runs background cutout on an SKBitmap and lays the result over a chosen backdrop. Compose and
 * ComposeBgra copy the source into straight-alpha BGRA bytes and pass them to RustApi. Auto mode
 * sends the threshold settings and Click mode sends seed points with a tolerance. When that call
 * returns null, they throw the error from RustApi.CoreMissing. Compose then turns the returned
 * BGRA into an optional PNG and a frozen WPF preview, while ComposeBgra returns the raw bytes with
 * a transparent backdrop; both report the share of pixels kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace JallaVo.Core;

/// <summary>
/// 透明底 / 指定底色合成（抠图基础能力），自动 / 点选抠图由 Synera 完成。
/// </summary>
internal static class ImageCutout
{
    internal enum Backdrop
    {
        Transparent,
        Black,
        White,
        Custom
    }

    internal enum CutMode
    {
        Auto,
        Click
    }

    internal sealed class Options
    {
        public CutMode Mode { get; init; }
        public int Threshold { get; init; } = 240;
        public double MinArea { get; init; } = 150;
        public bool Dilate { get; init; } = true;
        public int Tolerance { get; init; } = 30;
        public Backdrop Bg { get; init; } = Backdrop.Black;
        public string CustomBg { get; init; } = "#5F3EF8";
    }

    internal sealed class Result
    {
        public required byte[] Png { get; init; }
        public required BitmapSource Preview { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        public required double KeptPercent { get; init; }
    }

    /// <summary>
    /// Custom shows the stored colour string itself rather than a fixed label.
    /// </summary>
    public static string BgLabel(Options opt)
    {
        return opt.Bg switch
        {
            Backdrop.Transparent => "透明",
            Backdrop.Black => "黑色",
            Backdrop.White => "白色",
            _ => opt.CustomBg
        };
    }

    public static Result Compose(SKBitmap src, Options opt, IReadOnlyList<(int X, int Y)>? seeds = null,
        bool needPng = true)
    {
        // Rejects an empty image before the kept-pixel share divides by width times height.
        if (src.Width <= 0 || src.Height <= 0)
            throw new ArgumentException("图片尺寸非法", nameof(src));
        var w = src.Width;
        var h = src.Height;
        var (bgMode, r, g, b) = ResolveBgRaw(opt);
        byte[] bgra;
        int kept;
        if (opt.Mode == CutMode.Auto)
        {
            bgra = RustApi.CutoutAuto(BgraBytes(src), w, h, opt.Threshold, opt.MinArea, opt.Dilate, bgMode, r, g, b,
                       out kept)
                   ?? throw RustApi.CoreMissing("icu_auto");
        }
        else
        {
            var pts = seeds ?? Array.Empty<(int X, int Y)>();
            bgra = RustApi.CutoutClick(BgraBytes(src), w, h, pts, opt.Tolerance, bgMode, r, g, b, out kept)
                   ?? throw RustApi.CoreMissing("icu_click");
        }

        // When needPng is false, Png is an empty array rather than null.
        var png = Array.Empty<byte>();
        if (needPng)
        {
            using var encoded = FromBgra(bgra, w, h);
            png = PixelIo.EncodePng(encoded);
        }

        // A second bitmap is built from the same bytes for the preview, because the one used for
        // encoding is disposed at the end of its block.
        using var bmp = FromBgra(bgra, w, h);
        var preview = ToBitmapSource(bmp);
        // KeptPercent is kept pixels over all pixels, rounded to one decimal: 5,000 kept in a
        // 100×100 image gives 50.0.
        return new Result
        {
            Png = png,
            Preview = preview,
            Width = w,
            Height = h,
            KeptPercent = Math.Round(kept * 100d / (w * h), 1)
        };
    }

    public static (byte[] Bgra, int Width, int Height, double KeptPercent) ComposeBgra(SKBitmap src, Options opt,
        IReadOnlyList<(int X, int Y)>? seeds = null)
    {
        // Copies the options with Bg forced to Transparent. The core calls below also pass
        // backdrop mode 0 with zero colour, so the caller's backdrop never reaches this output.
        var t = new Options
        {
            Mode = opt.Mode,
            Threshold = opt.Threshold,
            MinArea = opt.MinArea,
            Dilate = opt.Dilate,
            Tolerance = opt.Tolerance,
            Bg = Backdrop.Transparent,
            CustomBg = opt.CustomBg
        };
        var w = src.Width;
        var h = src.Height;
        byte[] bgra;
        int kept;
        if (opt.Mode == CutMode.Auto)
        {
            bgra = RustApi.CutoutAuto(BgraBytes(src), w, h, t.Threshold, t.MinArea, t.Dilate, 0, 0, 0, 0, out kept)
                   ?? throw RustApi.CoreMissing("icu_auto");
        }
        else
        {
            var pts = seeds ?? Array.Empty<(int X, int Y)>();
            bgra = RustApi.CutoutClick(BgraBytes(src), w, h, pts, t.Tolerance, 0, 0, 0, 0, out kept)
                   ?? throw RustApi.CoreMissing("icu_click");
        }

        return (bgra, w, h, Math.Round(kept * 100d / (w * h), 1));
    }

    /// <summary>
    /// The core reads BGRA32 bytes, but SKBitmap.Decode keeps for example a grey JPEG as Gray8, so
    /// any other colour type is copied to Bgra8888 first.
    /// </summary>
    internal static byte[] BgraBytes(SKBitmap src)
    {
        // BGRA that is already straight or opaque is read directly through Bytes. Premultiplied
        // BGRA and every other colour type go through ReadPixels, which converts both the layout
        // and the alpha type.
        if (src.ColorType == SKColorType.Bgra8888 && src.AlphaType != SKAlphaType.Premul) return src.Bytes;
        // The cores read straight BGRA, so premultiplied pixels are unpremultiplied on the way.
        using var copy = new SKBitmap(new SKImageInfo(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using var from = src.PeekPixels();
        using var to = copy.PeekPixels();
        from.ReadPixels(to);
        return copy.Bytes;
    }

    /// <summary>
    /// Maps the backdrop to the numeric mode the core takes: 0 transparent, 1 black, 2 white, and 3
    /// custom with its RGB. A custom string that ParseColor cannot read falls back to black.
    /// </summary>
    private static (int Mode, int R, int G, int B) ResolveBgRaw(Options opt)
    {
        switch (opt.Bg)
        {
            case Backdrop.Black:
                return (1, 0, 0, 0);
            case Backdrop.White:
                return (2, 0, 0, 0);
            case Backdrop.Custom:
                var c = NumIcon.ParseColor(opt.CustomBg) ?? SKColors.Black;
                return (3, c.Red, c.Green, c.Blue);
            default:
                return (0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Copies bgra.Length bytes into a fresh w×h straight-alpha bitmap, so the buffer must not be
    /// longer than w×h×4.
    /// </summary>
    private static SKBitmap FromBgra(byte[] bgra, int w, int h)
    {
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        Marshal.Copy(bgra, 0, bmp.GetPixels(), bgra.Length);
        return bmp;
    }

    /// <summary>
    /// Assumes rows are packed at width×4 bytes. WPF's Bgra32 is non-premultiplied, matching the
    /// Unpremul pixels, and Freeze lets the result be used from other threads.
    /// </summary>
    private static BitmapSource ToBitmapSource(SKBitmap bmp)
    {
        var info = bmp.Info;
        var stride = info.Width * 4;
        var px = new byte[stride * info.Height];
        Marshal.Copy(bmp.GetPixels(), px, 0, px.Length);
        var bs = BitmapSource.Create(info.Width, info.Height, 96, 96, PixelFormats.Bgra32, null, px, stride);
        bs.Freeze();
        return bs;
    }
}
