/*
 * Moves pixels between WPF bitmaps, files and byte arrays. Decode and DecodeBytes load a frozen
 * BitmapImage and return null on any exception, StraightBgra copies Bgra32 pixels into a flat
 * array, and EncodePng encodes a SkiaSharp bitmap as PNG.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace JallaVo.Core {
  /// <summary>WPF 位图与 Rust 侧像素字节数组（BGRA）之间的转换。</summary>
  internal static class PixelIo {
    public static BitmapSource? Decode(string path) {
      try {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return DecodeStream(stream);
      } catch {
        return null;
      }
    }

    public static BitmapSource? DecodeBytes(byte[] bytes) {
      try {
        using var stream = new MemoryStream(bytes);
        return DecodeStream(stream);
      } catch {
        return null;
      }
    }

    private static BitmapSource DecodeStream(Stream stream) {
      var bmp = new BitmapImage();
      bmp.BeginInit();
      bmp.CacheOption = BitmapCacheOption.OnLoad;
      bmp.StreamSource = stream; // OnLoad：EndInit 时即读完流
      bmp.EndInit();
      // Freezing makes the decoded image read-only and usable from threads other than the one that
      // created it.
      bmp.Freeze();
      return bmp;
    }

    /// <summary>取非预乘 BGRA32 像素，送入 Rust 侧。</summary>
    public static byte[] StraightBgra(BitmapSource source, out int w, out int h) {
      w = source.PixelWidth;
      h = source.PixelHeight;
      BitmapSource s = source;
      // Other formats are converted to Bgra32 first, so the buffer always holds four bytes per
      // pixel.
      if (source.Format != PixelFormats.Bgra32) {
        var conv = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        conv.Freeze();
        s = conv;
      }

      // Rows are packed with a stride of w*4; e.g. 10x2 pixels need 80 bytes and a 40-byte stride.
      byte[] px = new byte[w * h * 4];
      s.CopyPixels(px, w * 4, 0);
      return px;
    }

    /// <summary>由 Rust 返回的 PBGRA 像素构造 WPF 位图。</summary>
    public static BitmapSource FromPbgra(byte[] pixels, int width, int height)
      => BitmapTools.FromPbgra(pixels, width, height);

    /// <summary>用 SkiaSharp 编码 PNG。</summary>
    public static byte[] EncodePng(SKBitmap bitmap) {
      using var image = SKImage.FromBitmap(bitmap);
      using var data = image.Encode(SKEncodedImageFormat.Png, 100);
      return data.ToArray();
    }

    public static void WriteAllBytes(string path, byte[] bytes) {
      File.WriteAllBytes(path, bytes);
    }
  }
}
