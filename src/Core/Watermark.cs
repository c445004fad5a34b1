/*
 * Draws a repeated, rotated text watermark over a bitmap with SkiaSharp. Compose may shrink the
 * target size to fit maxSide. It then asks RustApi.WatermarkPoints for grid points and a 0..1
 * opacity, and draws the source stretched to that size. Next it draws the text at each point,
 * moved there and rotated by AngleDeg, in fill or stroke style. Font size and stroke width shrink
 * by the same ratio as the image. The text is scanned for CJK characters to choose between two
 * typefaces, each resolved on first use and kept in static fields. The drawing is encoded to PNG
 * and that PNG is decoded again to give the preview.
 */
using SkiaSharp;

namespace JallaVo.Core;

/// <summary>
/// 数字水印：在整张图片上按网格铺一层旋转的重复文字。
/// 网格点与不透明度由 Rust 核心 wm_plan 计算；先画原图，再在每个网格点画字。
/// </summary>
internal static class Watermark
{
    /// <summary>填充（文字颜色）或描边（边框颜色）。</summary>
    internal enum FillKind
    {
        Fill,    // 0 填充
        Stroke,  // 1 描边
    }

    /// <summary>排版参数。密度、不透明度是 0~100 的百分比，不是 0~1。</summary>
    internal sealed class Options
    {
        /// <summary>填充或描边</summary>
        public FillKind Kind { get; init; } = FillKind.Fill;

        /// <summary>水印文字</summary>
        public string Text { get; init; } = "青禾工作室";

        /// <summary>密度百分比，默认 50</summary>
        public double DensityPercent { get; init; } = 50;

        /// <summary>不透明度百分比，默认 50</summary>
        public double OpacityPercent { get; init; } = 50;

        /// <summary>文字尺寸，默认 24</summary>
        public double FontSize { get; init; } = 24;

        /// <summary>角度（度），默认 30</summary>
        public double AngleDeg { get; init; } = 30;

        /// <summary>文字颜色，默认白</summary>
        public string TextColor { get; init; } = "#ffffff";

        /// <summary>边框颜色，默认黑</summary>
        public string StrokeColor { get; init; } = "#000000";
    }

    /// <summary>合成结果：编码后的 PNG 字节（导出用）+ 预览位图 + 实际尺寸（可能被 maxSide 缩过）。</summary>
    internal sealed class Result
    {
        /// <summary>
        /// Png is the full encoded output; Preview is decoded from these same bytes.
        /// </summary>
        public required byte[] Png { get; init; }
        public required System.Windows.Media.Imaging.BitmapSource Preview { get; init; }
        /// <summary>
        /// Width and Height are the drawn size after any maxSide scaling, not the source size.
        /// </summary>
        public required int Width { get; init; }
        public required int Height { get; init; }
    }

    // ===== 拉丁 / CJK 字体 =====

    // 含 CJK 字符的文字用带 CJK 字形的字族，其余用拉丁字体。
    private static SKTypeface? _latin;
    /// <summary>
    /// A null _cjk means the CJK lookup has not run yet; every lookup path leaves it non-null.
    /// </summary>
    private static SKTypeface? _cjk;
    /// <summary>
    /// Marks the Latin lookup as done; it is set before the lookup so later calls return the cached
    /// face without looking again.
    /// </summary>
    private static bool _latinReady;

    /// <summary>
    /// Tried in this order; the first family whose resolved name matches a known CJK family is
    /// kept.
    /// </summary>
    private static readonly string[] CjkFamilies =
        ["Microsoft YaHei UI", "Microsoft YaHei", "微软雅黑", "SimHei", "黑体", "SimSun", "宋体"];

    private static SKTypeface ResolveLatin()
    {
        if (_latinReady)
        {
            return _latin!;
        }

        _latinReady = true;
        var named = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal);
        // FromFamilyName can return a substitute face, so the resolved name is compared to confirm
        // that Arial itself was found.
        if (named != null && named.FamilyName.Equals("Arial", StringComparison.OrdinalIgnoreCase))
        {
            _latin = named;
        }
        else
        {
            // The substitute is disposed before the default is loaded, so only one Latin face is
            // kept.
            named?.Dispose();
            _latin = SKTypeface.FromFamilyName(null, SKFontStyle.Normal) ?? SKTypeface.Default; // 没有 Arial：落平台默认字体
        }

        return _latin;
    }

    private static SKTypeface ResolveCjk()
    {
        if (_cjk != null)
        {
            return _cjk;
        }

        foreach (var family in CjkFamilies)
        {
            var tf = SKTypeface.FromFamilyName(family, SKFontStyle.Normal);
            if (tf != null)
            {
                // 只接受实际解析到的中文字族，回退到其他字族时跳过
                if (tf.FamilyName.Contains("YaHei", StringComparison.OrdinalIgnoreCase)
                    || tf.FamilyName.Contains("SimHei", StringComparison.OrdinalIgnoreCase)
                    || tf.FamilyName.Contains("SimSun", StringComparison.OrdinalIgnoreCase)
                    || tf.FamilyName.Contains("黑体", StringComparison.Ordinal)
                    || tf.FamilyName.Contains("宋体", StringComparison.Ordinal)
                    || tf.FamilyName.Contains("雅黑", StringComparison.Ordinal))
                {
                    _cjk = tf;
                    return tf;
                }

                // A substitute from another family is disposed so that only the cached face stays
                // alive.
                tf.Dispose();
            }
        }

        _cjk = SKTypeface.Default; // 这台机器既没有雅黑也没有黑体/宋体，退到平台默认
        return _cjk;
    }

    private static bool NeedsCjk(string text)
    {
        // The scan runs over UTF-16 units, and one matching unit switches the whole text to the
        // CJK face; e.g. "ABC" stays Latin while "AB标" uses CJK. Characters outside the Basic
        // Multilingual Plane arrive as surrogate halves, which fall in none of these ranges.
        foreach (var ch in text)
        {
            // CJK 部首、假名、统一汉字等 2E80..9FFF，韩文音节 AC00..D7AF，兼容汉字 F900..FAFF，
            // 竖排兼容标点 FE30..FE4F，全角字符 FF00..FFEF。
            if (ch is >= '\u2E80' and <= '\u9FFF' or >= '\uAC00' and <= '\uD7AF' or >= '\uF900' and <= '\uFAFF' or
                >= '\uFE30' and <= '\uFE4F' or >= '\uFF00' and <= '\uFFEF')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// One typeface is used for the whole string; there is no per-character fallback.
    /// </summary>
    private static SKTypeface ResolveTypeface(string text) => NeedsCjk(text) ? ResolveCjk() : ResolveLatin();

    /// <summary>网格点与不透明度在 Rust 核心 wm_plan 里算。
    /// maxSide &gt; 0 时按最长边缩小输出尺寸（用于预览）。</summary>
    public static Result Compose(SKBitmap src, Options opt, int maxSide = 0)
    {
        if (src.Width <= 0 || src.Height <= 0)
        {
            throw new ArgumentException("图片尺寸非法", nameof(src));
        }

        var w = src.Width;
        var h = src.Height;
        var ratio = 1.0;
        // Clamping the ratio to at most 1 means maxSide only ever shrinks the output; e.g.
        // 4000x3000 with maxSide 800 gives ratio 0.2 and 800x600, while 500x400 keeps ratio 1.
        if (maxSide > 0)
        {
            ratio = Math.Min(1, (double)maxSide / Math.Max(w, h));
            // Math.Max keeps each side at least one pixel; e.g. 4000x2 at maxSide 800 gives a
            // height of 0.4, which rounds to 0 and is raised to 1.
            w = Math.Max(1, (int)Math.Round(w * ratio));
            h = Math.Max(1, (int)Math.Round(h * ratio));
        }

        // Points are planned for the scaled size, so density is measured in output pixels.
        var points = RustApi.WatermarkPoints(w, h, opt.DensityPercent, opt.OpacityPercent, out var opacity)
                     ?? throw RustApi.CoreMissing("wm_plan");

        // Colors that NumIcon cannot parse fall back to white text and a black outline.
        var fill = NumIcon.ParseColor(opt.TextColor) ?? SKColors.White;
        var stroke = NumIcon.ParseColor(opt.StrokeColor) ?? SKColors.Black;
        // Core opacity is 0..1 and is mapped to an 8-bit alpha; e.g. 0.5 becomes 128 (127.5 rounds
        // to the even neighbour under banker's rounding).
        var alpha = (byte)Math.Clamp(Math.Round(opacity * 255), 0, 255);

        // Cleared to transparent so transparent areas of the source stay transparent in the
        // output.
        using var surface = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using (var canvas = new SKCanvas(surface))
        {
            canvas.Clear(SKColors.Transparent);
            using var underlay = new SKPaint
            {
                IsAntialias = true,
                FilterQuality = SKFilterQuality.High,
            };
            // The whole source is stretched into w×h with high-quality filtering; this is where
            // any maxSide scaling takes effect.
            canvas.DrawBitmap(src, SKRect.Create(0, 0, w, h), underlay);
            // Empty text or an empty point list leaves just the resized source.
            if (!string.IsNullOrEmpty(opt.Text) && points.Count > 0)
            {
                // Only one color is used: the stroke color for stroke style and the text color for
                // fill. StrokeWidth affects only stroke style; it is 2 px at ratio 1 and never
                // drops below 1 px.
                var stroked = opt.Kind == FillKind.Stroke;
                using var paint = new SKPaint
                {
                    IsAntialias = true,
                    Typeface = ResolveTypeface(opt.Text),
                    TextSize = (float)(opt.FontSize * ratio), // 字号/描边宽随缩放等比缩
                    Color = (stroked ? stroke : fill).WithAlpha(alpha),
                    Style = stroked ? SKPaintStyle.Stroke : SKPaintStyle.Fill,
                    StrokeWidth = (float)Math.Max(1, 2 * ratio),
                    StrokeJoin = SKStrokeJoin.Miter,
                };
                foreach (var (x, y) in points)
                {
                    // Save and Restore keep each move and rotation local, so rotations do not
                    // build up from one point to the next.
                    canvas.Save();
                    canvas.Translate(x, y);
                    canvas.RotateDegrees((float)opt.AngleDeg);
                    // Drawing at (0, 0) after the move puts the start of the text's baseline on
                    // the grid point, and the rotation turns around that point.
                    canvas.DrawText(opt.Text, 0, 0, paint);
                    canvas.Restore();
                }
            }
        }

        // Encoding happens after the canvas block ends, so every draw call has been made on the
        // surface before it is read.
        var png = PixelIo.EncodePng(surface);
        // Decoding the encoded PNG makes the preview show exactly the bytes that will be exported.
        var preview = PixelIo.DecodeBytes(png)
                      ?? throw new InvalidOperationException("PNG 回读失败");
        return new Result { Png = png, Preview = preview, Width = w, Height = h };
    }
}
