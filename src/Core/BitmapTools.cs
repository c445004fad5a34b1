using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JallaVo.Core;

/// <summary>WPF 位图的小工具：由 PBGRA 像素构造、缩略图、存 PNG；文件大小文字见 BitmapTools.FormatSize.cs。</summary>
internal static partial class BitmapTools
{
    /// <summary>由预乘 BGRA 像素（行宽 w*4、无填充）构造冻结的 96 DPI 位图。</summary>
    public static BitmapSource FromPbgra(byte[] pbgra, int w, int h)
    {
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, pbgra, w * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>等比缩小到最长边不超过 <paramref name="maxSide"/>；已经够小时原样返回（不放大）。</summary>
    public static BitmapSource Thumbnail(BitmapSource source, int maxSide)
    {
        int longest = Math.Max(source.PixelWidth, source.PixelHeight);
        if (longest <= maxSide || longest == 0) return source;
        double s = (double)maxSide / longest;
        var thumb = new TransformedBitmap(source, new ScaleTransform(s, s));
        thumb.Freeze();
        return thumb;
    }

    /// <summary>把位图编码为 PNG 写到 <paramref name="path"/>（覆盖已有文件）。</summary>
    public static void SavePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(fs);
    }
}
