/*
 * Recolors straight BGRA32 pixel arrays by handing them, with the options converted to RustApi
 * mapping structs, to RustApi; the palette of main colors comes from RustApi too. Compose can then
 * flatten the result onto an opaque backdrop. ToBitmap wraps the bytes in a frozen WPF
 * BitmapSource, and EncodePng turns such a bitmap into PNG bytes. RecolorMapping describes one
 * source-to-target color rule, and Options bundles the mode, target color, opacity, mappings and
 * backdrop for a run.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace JallaVo.Core
{
    internal enum RecolorMode { Flat, Shade, Mapping }
    internal enum RecolorBackdrop { Transparent, White, Black, Custom }

    /// <summary>一行颜色映射：源色 → 目标色（FollowMain 时跟随主目标色），容差 0–100，Shade 时保留明暗。</summary>
    public class RecolorMapping
    {
        public byte SrcR { get; set; } = 0x16;
        public byte SrcG { get; set; } = 0x5D;
        public byte SrcB { get; set; } = 0xFF;
        public byte TgtR { get; set; }
        public byte TgtG { get; set; }
        public byte TgtB { get; set; }
        public bool FollowMain { get; set; } = true;
        public double Tolerance { get; set; } = 30;
        public bool Shade { get; set; }
    }

    /// <summary>图标改色：改色与取主色走 Rust 核心（rc_*），铺背景、转位图、编码 PNG 在这里。像素均为直通 BGRA32。</summary>
    internal static class Recolor
    {
        internal sealed class Options
        {
            public RecolorMode Mode { get; init; }
            public SKColor Target { get; init; }
            /// <summary>目标色不透明度，0–1，乘到原 alpha 上。</summary>
            public double Alpha { get; init; } = 1;
            public List<RecolorMapping> Mappings { get; init; } = [];
            /// <summary>
            /// RecolorPixels does not read the backdrop settings; they take effect only when passed
            /// to Compose.
            /// </summary>
            public RecolorBackdrop Backdrop { get; init; }
            public SKColor CustomBackdrop { get; init; }
        }

        /// <summary>主色，像素多的在前；核心缺失时为空。</summary>
        public static List<(byte r, byte g, byte b)> Palette(byte[] bgra, int w, int h)
            => RustApi.RecolorPalette(bgra, w, h) ?? [];

        public static byte[] RecolorPixels(byte[] bgra, int w, int h, Options opts)
        {
            // Every mapping gets the shared opts.Alpha as its TgtA, not a value of its own; the
            // bool flags become 1 or 0 and the tolerance a float for the native struct.
            var maps = opts.Mappings.Select(m => new RustApi.RcMap
            {
                SrcR = m.SrcR, SrcG = m.SrcG, SrcB = m.SrcB, Tol = (float)m.Tolerance,
                Shade = m.Shade ? 1 : 0, FollowMain = m.FollowMain ? 1 : 0,
                TgtR = m.TgtR, TgtG = m.TgtG, TgtB = m.TgtB, TgtA = (float)opts.Alpha
            }).ToArray();
            // The mode is passed as its enum ordinal (Flat 0, Shade 1, Mapping 2). A null result
            // from the core becomes an InvalidOperationException.
            return RustApi.Recolor(bgra, w, h, (int)opts.Mode, opts.Target.Red, opts.Target.Green, opts.Target.Blue,
                (float)opts.Alpha, maps) ?? throw new InvalidOperationException("改色核心缺失，或图片尺寸无效");
        }

        /// <summary>铺到背景上（结果不透明）；透明背景原样返回。</summary>
        public static byte[] Compose(byte[] bgra, int w, int h, RecolorBackdrop backdrop, SKColor custom)
        {
            // Returns the same array instance, not a copy, so changes to the result also change
            // the input.
            if (backdrop == RecolorBackdrop.Transparent) return bgra;
            var bg = backdrop switch { RecolorBackdrop.White => SKColors.White, RecolorBackdrop.Black => SKColors.Black, _ => custom };
            // Ordered blue, green, red to match the byte layout of each pixel.
            byte[] bgr = [bg.Blue, bg.Green, bg.Red];
            // The input must hold at least w*h*4 bytes, because the loop indexes it over the full
            // output length.
            var result = new byte[w * h * 4];
            for (int i = 0; i < result.Length; i += 4)
            {
                int a = bgra[i + 3];
                // Straight-alpha blend with rounding. For example, channel 200 at alpha 128 over
                // 255 gives (25600 + 32385 + 127) / 255 = 227.
                for (int c = 0; c < 3; c++) result[i + c] = (byte)((bgra[i + c] * a + bgr[c] * (255 - a) + 127) / 255);
                result[i + 3] = 255;
            }
            return result;
        }

        public static BitmapSource ToBitmap(byte[] bgra, int w, int h)
        {
            // Stride is w*4 bytes per row at 96 DPI, matching tightly packed BGRA data.
            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, bgra, w * 4);
            // Freezing makes the bitmap read-only, which lets threads other than its creator use
            // it.
            bmp.Freeze();
            return bmp;
        }

        public static byte[] EncodePng(BitmapSource bitmap)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            // The PNG holds a single frame built from the given bitmap.
            return ms.ToArray();
        }
    }
}
