/*
 * Builds an A4 PDF from image files and renders PDF pages back for preview. OrderImages drops
 * missing files, lets RustApi choose the order from names and sizes, and loads 160-pixel
 * thumbnails. ImagesToPdf then places each image, flattened and JPEG-compressed, at the top of its
 * own page. Page counts, sizes and rasters come from PDFtoImage's Conversion, and ToBitmapSource
 * turns a raster into a WPF image through a PNG round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PDFtoImage;
using SkiaSharp;

namespace JallaVo.Core {

  /// <summary>图片合成 A4 PDF（SkiaSharp），以及 PDF 页面预览（PDFtoImage）。</summary>
  internal static class PdfConvert {
    /// <summary>A4（210 x 297）mm。</summary>
    public const float PageWidthMm = 210f;
    public const float PageHeightMm = 297f;
    /// <summary>JPEG 质量。</summary>
    public const int JpegQuality = 80;
    /// <summary>栅格化缩放倍数。</summary>
    public const double RasterScale = 1.5;
    /// <summary>页面栅格化分辨率。</summary>
    public const int RasterDpi = (int)(72 * RasterScale); // 108

    /// <summary>
    /// Points per millimetre, about 2.835, so an A4 page is roughly 595 x 842 pt.
    /// </summary>
    private const float PtPerMm = 72f / 25.4f;

    /// <summary>图片条目：路径、文件名、大小与缩略图。</summary>
    internal sealed class ImageEntry {
      public required string Path { get; init; }
      public required string Name { get; init; }
      public required long Size { get; init; }
      public System.Windows.Media.Imaging.BitmapSource? Thumb { get; init; }
    }

    // ===== 图片排序 ============================================================

    /// <summary>由 RustApi 决定图片顺序（跳过不存在的文件），附带缩略图。</summary>
    public static List<ImageEntry> OrderImages(IEnumerable<string> paths) {
      var existing = new List<(string Path, string Name, long Size)>();
      foreach (var p in paths) {
        var fi = new FileInfo(p);
        if (fi.Exists) existing.Add((p, fi.Name, fi.Length));
      }
      if (existing.Count == 0) return new List<ImageEntry>();

      // The returned indices point into existing after missing files are dropped, not into the
      // original paths.
      int[] order = RustApi.OrderPdfImages(existing.Select(r => (r.Name, r.Size)).ToList());
      var entries = new List<ImageEntry>(order.Length);
      foreach (int i in order) {
        // Out-of-range indices are skipped rather than thrown.
        if (i < 0 || i >= existing.Count) continue;
        var item = existing[i];
        entries.Add(new ImageEntry {
          Path = item.Path,
          Name = item.Name,
          Size = item.Size,
          Thumb = FramePlay.LoadScaled(item.Path, 160)
        });
      }
      return entries;
    }

    // ===== 图片合成 PDF =============================================================

    /// <summary>按给定顺序把图片合成 A4 PDF 字节数组。</summary>
    public static byte[] ImagesToPdf(IReadOnlyList<string> orderedPaths) {
      // An empty list throws instead of producing a PDF with no pages.
      if (orderedPaths.Count == 0) throw new ArgumentException("没有可转换的图片", nameof(orderedPaths));

      using var ms = new MemoryStream();
      using (var doc = SKDocument.CreatePdf(ms)) {
        // A4 页面尺寸（pt）
        const float pageW = PageWidthMm * PtPerMm;
        const float pageH = PageHeightMm * PtPerMm;

        foreach (string path in orderedPaths) {
          using var src = SKBitmap.Decode(path)
            ?? throw new InvalidOperationException("打不开这张图：" + Path.GetFileName(path));
          int w = src.Width, h = src.Height;
          // 在黑底上合成 alpha，再编码 JPEG。
          using var flat = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
          using (var canvas = new SKCanvas(flat)) {
            canvas.Clear(SKColors.Black);
            using var p = new SKPaint { FilterQuality = SKFilterQuality.High };
            canvas.DrawBitmap(src, 0, 0, p);
          }
          using var jpegImg = SKImage.FromBitmap(flat);
          using var jpegData = jpegImg.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
          // The re-read JPEG is drawn instead of the source pixels, so the page shows the
          // quality-80 compression.
          using var jpeg = SKImage.FromEncodedData(jpegData.ToArray())
            ?? throw new InvalidOperationException("JPEG 回读失败");

          // The image spans the full page width, and its height in millimetres comes from RustApi
          // and is converted to points. It is drawn from the top-left corner, and the rest of the
          // page stays blank.
          float imgH = RustApi.PdfPageHeightMm(w, h, PageWidthMm) * PtPerMm;
          if (imgH <= 0) throw new InvalidOperationException("图片尺寸非法");

          var page = doc.BeginPage(pageW, pageH);
          using var p2 = new SKPaint { FilterQuality = SKFilterQuality.High };
          page.DrawImage(jpeg, SKRect.Create(0, 0, pageW, imgH), p2);
          doc.EndPage();
        }
        // Closing the document finishes writing the PDF into the stream before the inner using
        // ends and ms is copied out.
        doc.Close();
      }
      return ms.ToArray();
    }

    // ===== PDF 预览 ==================================================================

    /// <summary>PDF 的页数。</summary>
    public static int PageCount(byte[] pdf)
      => Conversion.GetPageCount(pdf);

    /// <summary>取出所有页面的大小。</summary>
    public static IReadOnlyList<(double W, double H)> PageSizes(byte[] pdf)
      => Conversion.GetPageSizes(pdf)
        .Select(s => ((double)s.Width, (double)s.Height))
        .ToList();

    /// <summary>渲染第 <paramref name="page1"/> 页（从 1 开始）为 <see cref="SKBitmap"/>。
    /// 由调用方负责 <see cref="SKBitmap.Dispose"/>。</summary>
    public static SKBitmap RenderPage(byte[] pdf, int page1) {
      if (page1 < 1) throw new ArgumentOutOfRangeException(nameof(page1));

      var opt = new RenderOptions(Dpi: RasterDpi);
      // Conversion takes a zero-based page index, so page 1 maps to index 0.
      return Conversion.ToImage(pdf, page1 - 1, options: opt);
    }

    /// <summary>封装为可显示的 WPF图片（页面预览用）。</summary>
    public static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(SKBitmap bmp) {
      using var img = SKImage.FromBitmap(bmp);
      // The bitmap is encoded as PNG and decoded by PixelIo to get a frozen WPF image.
      using var data = img.Encode(SKEncodedImageFormat.Png, 100);
      return PixelIo.DecodeBytes(data.ToArray()) ?? throw new InvalidOperationException("PNG 回读失败");
    }

    public static string FormatSize(long bytes) {
      if (bytes <= 0) return "0 B";
      string[] units = { "B", "KB", "MB", "GB" };
      // The unit is the floor of the base-1024 logarithm, clamped to GB; e.g. 1536 bytes gives u =
      // 1 and "1.5 KB", 5 bytes gives "5 B", and 2 TB shows as "2048 GB".
      int u = (int)Math.Floor(Math.Log(bytes) / Math.Log(1024));
      u = Math.Clamp(u, 0, units.Length - 1);
      double v = bytes / Math.Pow(1024, u);
      return $"{v:0.##} {units[u]}";
    }
  }
}
