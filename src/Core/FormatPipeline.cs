using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace JallaVo.Core;

/// <summary>格式转换页的编码：位图 → JPG / PNG / WEBP / SVG 的文件字节。</summary>
internal static class FormatPipeline
{
    /// <summary>quality 取 0..1，JPG 与 WEBP 用；PNG、SVG 无损。</summary>
    public static byte[] Convert(BitmapSource src, TargetFormat format, double quality)
    {
        var bgra = src.Format == PixelFormats.Bgra32 ? src : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        byte[] Pixels()
        {
            var px = new byte[w * h * 4];
            bgra.CopyPixels(px, w * 4, 0);
            return px;
        }
        switch (format)
        {
            case TargetFormat.Jpg:
                var flat = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, RustApi.FlattenBlack(Pixels(), w, h), w * 4);
                return Encode(new JpegBitmapEncoder { QualityLevel = RustApi.QualityLevel(quality) ?? (int)Math.Round(quality * 100) }, flat);
            case TargetFormat.Webp:
                using (var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul)))
                {
                    var px = Pixels();
                    System.Runtime.InteropServices.Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
                    using var data = bmp.Encode(SKEncodedImageFormat.Webp, (int)Math.Round(quality * 100));
                    return data.ToArray();
                }
            case TargetFormat.Svg:
                return RustApi.SvgWrap(Encode(new PngBitmapEncoder(), bgra), w, h);
            default:
                return Encode(new PngBitmapEncoder(), bgra);
        }
    }

    private static byte[] Encode(BitmapEncoder encoder, BitmapSource src)
    {
        encoder.Frames.Add(BitmapFrame.Create(src));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}

/// <summary>目标格式的文件扩展名（不带点）。</summary>
internal static class FormatCodec
{
    public static string Ext(TargetFormat format) => format switch
    {
        TargetFormat.Jpg => "jpg",
        TargetFormat.Webp => "webp",
        TargetFormat.Svg => "svg",
        _ => "png"
    };
}
