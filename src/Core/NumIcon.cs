/*
 * Produces a single-glyph or two-shape icon as PNG bytes, together with a preview bitmap and a
 * file name. Generate parses the hex colours, resolves a bold typeface once and caches it in
 * static fields, and passes the font's ascent and descent to RustApi.LayoutNumIcon for geometry.
 * It then rasterises that layout with SkiaSharp. The PNG is decoded back through PixelIo for the
 * preview, and RustApi.NumIconFileName builds the name from the character, style, rounded gap and
 * normalised background colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace JallaVo.Core {
  /// <summary>数字图标：单个字符，或两个圆点 / 方块，渲染为 PNG。</summary>
  internal static class NumIcon {

    /// <summary>常用可选字符。</summary>
    public static IReadOnlyList<string> DefaultChars { get; } =
      new[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", ":", "%", "-" };

    internal sealed class Options {
      public bool SquareStyle { get; init; }
      public int Width { get; init; } = 100;
      public int Height { get; init; } = 100;
      /// <summary>字体大小（像素）。</summary>
      public double FontSize { get; init; } = 60;
      public double GapPercent { get; init; } = 30;
      public string TextColor { get; init; } = "#000000ff";
      public string BgColor { get; init; } = "#00000000";
      public string FontFamily { get; init; } = "Inter";
    }

    internal sealed class Result {
      public required byte[] Png { get; init; }
      public required BitmapSource Preview { get; init; }
      public required string FileName { get; init; }
    }

    private static SKTypeface _typeface = SKTypeface.Default;
    private static bool _typefaceReady;

    /// <summary>解析用户指定的字体族（粗体），缺失时回退 Arial，再回退系统默认字体。
    /// 结果只解析一次并缓存。</summary>
    private static SKTypeface ResolveTypeface(string family) {
      if (_typefaceReady) return _typeface;
      _typefaceReady = true;
      foreach (var name in new[] { family, "Arial" }) {
        if (string.IsNullOrWhiteSpace(name)) continue;
        // FromFamilyName can hand back a substitute family, so a typeface is kept only when its
        // FamilyName matches the requested name. A substitute is disposed and the next candidate
        // is tried.
        var tf = SKTypeface.FromFamilyName(name, SKFontStyle.Bold);
        if (tf != null) {
          if (tf.FamilyName.Equals(name, StringComparison.OrdinalIgnoreCase)) {
            _typeface = tf;
            return _typeface;
          }
          tf.Dispose();
        }
      }
      // A null family name asks for the default family in bold.
      _typeface = SKTypeface.FromFamilyName(null, SKFontStyle.Bold) ?? SKTypeface.Default;
      return _typeface;
    }

    public static SKColor? ParseColor(string text) {
      if (string.IsNullOrWhiteSpace(text)) return null;
      string h = text.Trim().TrimStart('#');
      // Six digits are read as RRGGBB with full alpha and eight as RRGGBBAA; e.g. "#ff8000"
      // becomes (255, 128, 0, 255), while "12345" or non-hex text gives null.
      if (h.Length != 6 && h.Length != 8) return null;
      if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return null;
      return h.Length == 6
        ? new SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v, 0xff)
        : new SKColor((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>规范化为 #rrggbbaa。不是合法 hex 就原样返回。</summary>
    public static string NormalizeHex(string text) {
      var c = ParseColor(text);
      // e.g. "#FF8000" becomes "#ff8000ff"; unparsable text comes back trimmed, and null becomes
      // an empty string.
      return c is null ? (text?.Trim() ?? "")
        : $"#{c.Value.Red:x2}{c.Value.Green:x2}{c.Value.Blue:x2}{c.Value.Alpha:x2}";
    }

    /// <summary>生成字符图标（Rust 计算布局，这里栅格化），不写文件。只取第一个字符。</summary>
    public static Result Generate(string ch, Options opt) {
      if (string.IsNullOrEmpty(ch)) throw new ArgumentException("字符不能为空", nameof(ch));
      char cc = ch[0];
      SKColor textColor = ParseColor(opt.TextColor) ?? new SKColor(0, 0, 0, 255);
      SKColor bgColor = ParseColor(opt.BgColor) ?? new SKColor(0, 0, 0, 0);
      // Dimensions below 1 are raised to 1 so the bitmap can be created. Unparsable colours fall
      // back to opaque black text on a transparent background.
      int width = Math.Max(1, opt.Width), height = Math.Max(1, opt.Height);

      var tf = ResolveTypeface(opt.FontFamily);
      using var font = new SKPaint { Typeface = tf, TextSize = (float)opt.FontSize, IsAntialias = true };
      var fm = font.FontMetrics;

      // A null layout is turned into the exception built by RustApi.CoreMissing.
      var lay = RustApi.LayoutNumIcon(cc, width, height, opt.FontSize, opt.GapPercent,
                                     opt.SquareStyle, fm.Ascent, fm.Descent)
        ?? throw RustApi.CoreMissing("ni_layout");

      using var bmp = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
      using (var canvas = new SKCanvas(bmp)) {
        canvas.Clear(bgColor);
        using var paint = new SKPaint {
          Color = textColor,
          IsAntialias = true,
          Typeface = tf,
          TextSize = (float)opt.FontSize,
          TextAlign = SKTextAlign.Center,
          Style = SKPaintStyle.Fill
        };
        // Kind 0 draws the text centred horizontally on Cx at the given baseline, and kind 1 draws
        // two circles from their centres and radii. Any other kind draws two squares, with AX/AY
        // and BX/BY as top-left corners and AR/BR as side lengths.
        switch (lay.Kind) {
          case 0: // Text
            canvas.DrawText(ch, lay.Cx, lay.Baseline, paint); break;
          case 1: { // Circles
            canvas.DrawCircle(lay.AX, lay.AY, lay.AR, paint);
            canvas.DrawCircle(lay.BX, lay.BY, lay.BR, paint);
            break;
          }
          default: { // Squares
            canvas.DrawRect(SKRect.Create(lay.AX, lay.AY, lay.AR, lay.AR), paint);
            canvas.DrawRect(SKRect.Create(lay.BX, lay.BY, lay.BR, lay.BR), paint);
            break;
          }
        }
      }

      var png = PixelIo.EncodePng(bmp);
      var name = RustApi.NumIconFileName(cc, opt.SquareStyle, (int)Math.Round(opt.GapPercent),
                                         NormalizeHex(opt.BgColor))
        ?? throw RustApi.CoreMissing("ni_filename");
      return new Result {
        Png = png,
        Preview = PixelIo.DecodeBytes(png) ?? throw new InvalidOperationException("PNG 回读失败"),
        FileName = name
      };
    }
  }
}
