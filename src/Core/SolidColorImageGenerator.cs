/*
 * Turns typed color text into a WPF Color and renders a solid rectangle with per-corner rounding
 * as both a frozen bitmap and PNG bytes. TryParseColor accepts hex, rgb()/rgba() and bare number
 * lists. It clamps every channel to 0–255 and alpha to 0–1 before scaling alpha to a byte.
 * Generate clamps the size and radii and hands the pixel work to RustApi.SolidGenerate. It wraps
 * the premultiplied BGRA buffer that comes back as a Pbgra32 bitmap and encodes it with EncodePng,
 * so Result carries the same image in both forms.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace JallaVo.Core;

/// <summary>纯色图/圆角图生成（已迁 Synera）。</summary>
public static class SolidColorImageGenerator
{
    /// <summary>
    /// Generate clamps width and height into SizeMin..SizeMax, so a request of 0 x 9000 becomes 1 x
    /// 4096.
    /// </summary>
    public const int SizeMin = 1;
    public const int SizeMax = 4096;
    public const int RadiusHintMax = 2000;

    /// <summary>
    /// Radii are in pixels and may hold any int; Generate clamps each one to 0..half the shorter
    /// side.
    /// </summary>
    public sealed class CornerRadii
    {
        public int TopLeft, TopRight, BottomRight, BottomLeft;
        public CornerRadii() { }
        public CornerRadii(int all) => TopLeft = TopRight = BottomRight = BottomLeft = all;
    }

    public readonly struct Result
    {
        public Result(BitmapSource image, byte[] pngBytes) { Image = image; PngBytes = pngBytes; }
        public BitmapSource Image { get; }
        public byte[] PngBytes { get; }
        public long FileSize => PngBytes.Length;
    }

    /// <summary>解析颜色：#hex、rgb()/rgba()、"R,G,B[,A]"。</summary>
    public static bool TryParseColor(string input, out System.Windows.Media.Color color)
    {
        // Black is the out value whenever false is returned.
        color = System.Windows.Media.Colors.Black;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var s = input.Trim().ToLowerInvariant();

        if (s[0] == '#')
        {
            var hex = s[1..];
            // Three-digit shorthand doubles each digit, so "#abc" becomes "aabbcc".
            if (hex.Length == 3) hex = string.Concat(hex.Select(c => c + "" + c));
            // Six digits are read as RRGGBB and fully opaque; "#1e90ff" gives R 30, G 144, B 255.
            if (hex.Length == 6 && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int rgb))
            {
                color = System.Windows.Media.Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
                return true;
            }
            // Eight digits put alpha last (RRGGBBAA). Any other digit count, including a bare "#",
            // returns false.
            if (hex.Length == 8 && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int rgba))
            {
                byte r = (byte)((rgba >> 24) & 0xFF), g = (byte)((rgba >> 16) & 0xFF), b = (byte)((rgba >> 8) & 0xFF), a = (byte)(rgba & 0xFF);
                color = System.Windows.Media.Color.FromArgb(a, r, g, b);
                return true;
            }
            return false;
        }

        if (s.StartsWith("rgb"))
        {
            // The alpha group is optional and may end in '%'. Channel groups allow digits only, so
            // negative or fractional channels fail the match and return false.
            var m = System.Text.RegularExpressions.Regex.Match(s, @"rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*(?:,\s*([\d.]+%?)\s*)?\)");
            if (!m.Success) return false;
            if (!int.TryParse(m.Groups[1].Value, out int r) || !int.TryParse(m.Groups[2].Value, out int g) || !int.TryParse(m.Groups[3].Value, out int b)) return false;
            double a = 1;
            // A missing alpha stays 1 (opaque). A percent such as 50% becomes 0.5, which scales to
            // 127.5 and rounds to byte 128.
            if (m.Groups[4].Value.Length > 0 && !double.TryParse(m.Groups[4].Value.TrimEnd('%'), out a)) return false;
            if (m.Groups[4].Value.EndsWith("%")) a /= 100.0;
            // Channels above 255 clamp, so 300 becomes 255; alpha outside 0..1 is clamped before
            // scaling.
            color = System.Windows.Media.Color.FromArgb((byte)Math.Round(Clamp01(a) * 255), (byte)Clamp255(r), (byte)Clamp255(g), (byte)Clamp255(b));
            return true;
        }

        // The fallback format is numbers separated by commas, spaces or tabs, e.g. "0 128 255" or
        // "0,128,255,0.5".
        var parts = s.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is >= 3 and <= 4 && parts.Take(3).All(p => double.TryParse(p, out _)))
        {
            // Fractional channels truncate toward zero, so 12.9 becomes 12.
            int r = (int)double.Parse(parts[0]), g = (int)double.Parse(parts[1]), b = (int)double.Parse(parts[2]);
            // An unparsable fourth part is ignored and leaves alpha opaque.
            double a = parts.Length >= 4 && double.TryParse(parts[3], out var av) ? av : 1.0;
            if (a > 1) a /= 100.0; // 兼容 90 表示 90%
            // Exactly 1 stays opaque, while 90 becomes 0.9, which scales to 229.5 and rounds to
            // 230.
            color = System.Windows.Media.Color.FromArgb((byte)Math.Round(Clamp01(a) * 255), (byte)Clamp255(r), (byte)Clamp255(g), (byte)Clamp255(b));
            return true;
        }
        return false;
    }

    public static Result Generate(int width, int height, System.Windows.Media.Color color, CornerRadii radii, bool compositeBackground = false, System.Windows.Media.Color? background = null)
    {
        width = Math.Max(SizeMin, Math.Min(SizeMax, width));
        height = Math.Max(SizeMin, Math.Min(SizeMax, height));
        // Each radius is capped at half the shorter side, so two corners on one edge never exceed
        // its length. For 100x60, a radius of 50 becomes 30.
        double half = Math.Min(width, height) / 2.0;
        var tl = (int)Math.Max(0, Math.Min(radii.TopLeft, half));
        var tr = (int)Math.Max(0, Math.Min(radii.TopRight, half));
        var br = (int)Math.Max(0, Math.Min(radii.BottomRight, half));
        var bl = (int)Math.Max(0, Math.Min(radii.BottomLeft, half));

        // Background bytes are sent only when compositing is requested and a background is given;
        // otherwise all four are zero. A null result throws the CoreMissing exception.
        var np = RustApi.SolidGenerate(width, height, color.R, color.G, color.B, color.A, tl, tr, br, bl,
            compositeBackground && background.HasValue ? background.Value.R : (byte)0,
            compositeBackground && background.HasValue ? background.Value.G : (byte)0,
            compositeBackground && background.HasValue ? background.Value.B : (byte)0,
            compositeBackground && background.HasValue ? background.Value.A : (byte)0)
            ?? throw RustApi.CoreMissing("sc_generate");
        // The buffer is premultiplied BGRA at 96 DPI with four bytes per pixel, hence the stride
        // of width*4.
        var bitmap = BitmapSource.Create(np.Width, np.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, np.PremultipliedBgra, np.Width * 4);
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        bitmap.Freeze();
        return new Result(bitmap, EncodePng(bitmap));
    }

    /// <summary>
    /// Encodes a single frame as PNG in memory and returns the bytes; it accepts any BitmapSource.
    /// </summary>
    public static byte[] EncodePng(BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private static int Clamp255(int v) => Math.Max(0, Math.Min(255, v));
    private static double Clamp01(double v) => Math.Max(0, Math.Min(1, v));
}
