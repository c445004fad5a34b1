/*
 * Covers the layout tools' pure helpers. RustApi.Compose places a scaled straight BGRA image on a
 * canvas and returns premultiplied BGRA, and ApplyNameRule and HasInvalidFileNameChar drive
 * renaming. SolidGenerate draws a solid image with rounded corners, and LayoutNumIcon and
 * NumIconFileName lay out number icons and name their files. PdfConvert, with its RustApi helpers,
 * turns images into PDF pages and renders pages back to bitmaps. Bgra builds one-colour inputs,
 * Pixel slices the four bytes of one pixel, and MakePng writes a one-colour PNG into the temp
 * directory.
 */
using JallaVo.Core;
using SkiaSharp;
using Xunit;

namespace JallaVo.Tests;

public class LayoutToolTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jallavo-layout-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A w×h straight BGRA buffer of one colour, as NativeImage.Bgra holds it.</summary>
    private static byte[] Bgra(int w, int h, byte b, byte g, byte r, byte a) =>
        Enumerable.Range(0, w * h).SelectMany(_ => new[] { b, g, r, a }).ToArray();

    /// <summary>
    /// On a 10-wide canvas, pixel (2, 3) is bytes (3 × 10 + 2) × 4 = 128 up to 131.
    /// </summary>
    private static byte[] Pixel(byte[] pbgra, int canvasW, int x, int y) => pbgra[((y * canvasW + x) * 4)..((y * canvasW + x) * 4 + 4)];

    private string MakePng(string name, int w, int h, SKColor color)
    {
        using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        bmp.Erase(color);
        string path = Path.Combine(_dir, name);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    // ── 调整大小 ──

    [Fact]
    public void ComposePlacesTheScaledImageOnTheBackground()
    {
        // An opaque red 2×1 source is drawn at (2, 3), sized 4×2, on a 10×8 canvas. The background
        // comes last as R, G, B, A = 0, 0, 255, 128, which is half-transparent blue.
        byte[]? pbgra = RustApi.Compose(Bgra(2, 1, 0, 0, 255, 255), 2, 1, 10, 8, 2, 3, 4, 2, 0, 0, 255, 128);

        Assert.NotNull(pbgra);
        Assert.Equal(10 * 8 * 4, pbgra.Length);
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pbgra, 10, 2, 3));
        // The image covers x 2..5 and y 3..4, so (5, 4) is its last pixel and (6, 3) is
        // background.
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pbgra, 10, 5, 4));
        // Half-transparent blue in premultiplied BGRA is B = 255 × 128 / 255 = 128, with alpha
        // 128.
        Assert.Equal(new byte[] { 128, 0, 0, 128 }, Pixel(pbgra, 10, 6, 3));
        Assert.Equal(new byte[] { 128, 0, 0, 128 }, Pixel(pbgra, 10, 0, 0));
    }

    [Theory]
    [InlineData(0, 0, 10, 8, 9, 7, 0, 0)]   // fill: the stretched image covers the whole canvas
    [InlineData(8, 6, 4, 4, 9, 7, 7, 5)]    // custom past the right/bottom edge: clipped, no overrun
    public void ComposeLayouts(int x, int y, int w, int h, int inX, int inY, int outX, int outY)
    {
        // An opaque green 3×3 source on a transparent background, with alpha 0.
        byte[]? pbgra = RustApi.Compose(Bgra(3, 3, 0, 255, 0, 255), 3, 3, 10, 8, x, y, w, h, 255, 255, 255, 0);

        Assert.NotNull(pbgra);
        Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(pbgra, 10, inX, inY));
        // When filling, (0, 0) is covered by the image too. In the custom case at (8, 6) with 4×4,
        // only x 8..9 and y 6..7 fit, so (7, 5) stays transparent.
        Assert.Equal(x == 0 ? new byte[] { 0, 255, 0, 255 } : new byte[] { 0, 0, 0, 0 }, Pixel(pbgra, 10, outX, outY));
    }

    [Fact]
    public void ComposeBlendsAHalfTransparentSource()
    {
        byte[]? pbgra = RustApi.Compose(Bgra(1, 1, 0, 0, 255, 128), 1, 1, 2, 2, 0, 0, 2, 2, 0, 0, 0, 255);

        // Red at alpha 128 over opaque black gives R = 255 × 128 / 255 = 128, with alpha 255.
        Assert.Equal(new byte[] { 0, 0, 128, 255 }, Pixel(pbgra!, 2, 1, 1));
    }

    // ── 重命名 ──

    [Fact]
    public void RenameRuleAddsPrefixAndSuffixAndFlagsInvalidNames()
    {
        // After the op come the count, prefix, suffix, find and replace; add wraps the name in the
        // prefix and suffix.
        Assert.Equal("icon_cat_48", RustApi.ApplyNameRule("cat", "add", 0, "icon_", "_48", "", ""));
        Assert.True(RustApi.HasInvalidFileNameChar("a?b.png"));
        // Spaces and CJK characters are allowed, while ? makes a name invalid.
        Assert.False(RustApi.HasInvalidFileNameChar("图 片 1.png"));
    }

    [Theory]
    [InlineData("remove-start", 2, "", "", "otoshop")]
    [InlineData("remove-end", 3, "", "", "photos")]
    [InlineData("keep-start", 5, "", "", "photo")]
    [InlineData("keep-end", 4, "", "", "shop")]
    [InlineData("replace-text", 0, "o", "0", "ph0t0sh0p")]
    [InlineData("replace-text", 0, "", "x", "photoshop")]
    [InlineData("replace-start", 5, "", "img", "imgshop")]
    [InlineData("replace-end", 4, "", "_v2", "photo_v2")]
    [InlineData("remove-start", 99, "", "", "")]
    public void RenameOps(string op, int n, string find, string replace, string expected)
    {
        // On photoshop, remove-start 2 drops ph and keep-end 4 keeps shop. replace-start 5 swaps
        // photo for img, an empty find changes nothing, and a count past the length leaves an
        // empty name.
        Assert.Equal(expected, RustApi.ApplyNameRule("photoshop", op, n, "", "", find, replace));
    }

    [Fact]
    public void RenameCountsCharactersNotUtf16Units()
    {
        // 🙂 is two UTF-16 units but one character, so removing one character from the start drops
        // only the a.
        Assert.Equal("🙂b", RustApi.ApplyNameRule("a🙂b", "remove-start", 1, "", "", "", ""));
    }

    [Theory]
    [InlineData("a:b.png", true)]
    [InlineData("tab\there.png", true)]
    public void InvalidNames(string name, bool invalid)
    {
        // Colons and control characters such as tab are flagged.
        Assert.Equal(invalid, RustApi.HasInvalidFileNameChar(name));
    }

    // ── 纯色图 ──

    [Fact]
    public void SolidImageHasTransparentRoundedCorners()
    {
        // A 40×30 opaque red image with radius 10 at all four corners, on a fully transparent
        // background.
        var np = RustApi.SolidGenerate(40, 30, 255, 0, 0, 255, 10, 10, 10, 10, 0, 0, 0, 0);

        Assert.NotNull(np);
        Assert.Equal((40, 30), (np.Width, np.Height));
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(np.PremultipliedBgra, 40, 0, 0));
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(np.PremultipliedBgra, 40, 39, 29));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(np.PremultipliedBgra, 40, 20, 15));
    }

    [Fact]
    public void SolidImageKeepsSquareCornersAndFillsTheBackground()
    {
        // Half-transparent blue with only the second radius set, to 8, on opaque white.
        var np = RustApi.SolidGenerate(20, 20, 0, 0, 255, 128, 0, 8, 0, 0, 255, 255, 255, 255)!;

        // At the square corner, blue at alpha 128 over white gives B = 128 + 127 = 255, and G and
        // R = 0 + 127 = 127.
        Assert.Equal(new byte[] { 255, 127, 127, 255 }, Pixel(np.PremultipliedBgra, 20, 0, 0));
        // The top-right pixel is pure background, so the second radius rounds that corner.
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(np.PremultipliedBgra, 20, 19, 0));
    }

    // ── 数字图标 ──

    [Fact]
    public void NumIconCentresADigitAndNamesItsFile()
    {
        var lay = RustApi.LayoutNumIcon('5', 100, 80, 60, 30, false, -56f, 14f);

        Assert.NotNull(lay);
        Assert.Equal(0, lay.Value.Kind);
        Assert.Equal(50f, lay.Value.Cx);
        // The expected baseline fits centring a span from −56 to 14 within height 80: (80 − 70) /
        // 2 + 56 = 61. Cx is half of width 100.
        Assert.Equal(61f, lay.Value.Baseline);
        // A fully transparent background adds nothing to the name, while the normalised white adds
        // _bgffffffff.
        Assert.Equal("5", RustApi.NumIconFileName('5', false, 30, NumIcon.NormalizeHex("#00000000")));
        Assert.Equal("5_bgffffffff", RustApi.NumIconFileName('5', false, 30, NumIcon.NormalizeHex("#FFFFFF")));
    }

    [Theory]
    [InlineData(false, 1, 50f, 35f, 6f, 65f, "colon_circle_30")]  // dot centres, radius = size × 0.1
    [InlineData(true, 2, 44f, 29f, 12f, 59f, "colon_square_30")]  // square top-left corners, side = size × 0.2
    public void NumIconColonStyles(bool square, int kind, float ax, float ay, float ar, float by, string name)
    {
        // Both dots share x 50 and sit at y 35 and 65, 15 either side of the middle of 100. The
        // square's top-left corners are those centres minus half the side of 12, so 44, 29 and 59.
        var lay = RustApi.LayoutNumIcon(':', 100, 100, 60, 30, square, -56f, 14f)!.Value;

        // The expected tuple repeats ar, so both dots get the same radius or side.
        Assert.Equal((kind, ax, ay, ar, by, ar), (lay.Kind, lay.AX, lay.AY, lay.AR, lay.BY, lay.BR), new FloatTupleComparer());
        Assert.Equal(name, RustApi.NumIconFileName(':', square, 30, "#00000000"));
    }

    private sealed class FloatTupleComparer : IEqualityComparer<(int, float, float, float, float, float)>
    {
        /// <summary>
        /// The kind must match exactly, while each float may differ by less than 1e-3.
        /// </summary>
        public bool Equals((int, float, float, float, float, float) a, (int, float, float, float, float, float) b) =>
            a.Item1 == b.Item1 && new[] { a.Item2 - b.Item2, a.Item3 - b.Item3, a.Item4 - b.Item4, a.Item5 - b.Item5, a.Item6 - b.Item6 }.All(d => Math.Abs(d) < 1e-3);

        /// <summary>
        /// Hashing only the kind gives tuples that are equal within tolerance the same hash, which
        /// hashing the floats could not promise.
        /// </summary>
        public int GetHashCode((int, float, float, float, float, float) v) => v.Item1;
    }

    // ── 图片 ↔ PDF ──

    [Fact]
    public void ImagesToPdfMakesOneA4PageEachAndRendersThem()
    {
        string wide = MakePng("wide.png", 100, 50, SKColors.Red);
        string tall = MakePng("tall.png", 50, 100, SKColors.Blue);

        // A 100×50 red image and a 50×100 blue image, one page each.
        byte[] pdf = PdfConvert.ImagesToPdf([wide, tall]);

        Assert.Equal(2, PdfConvert.PageCount(pdf));
        using (var page1 = PdfConvert.RenderPage(pdf, 1))
        {
            Assert.Equal(RustApi.PdfRasterSize(PdfConvert.PageSizes(pdf)[0].W, PdfConvert.PageSizes(pdf)[0].H, PdfConvert.RasterScale), (page1.Width, page1.Height));
            // Red near the top. Near the bottom the wide image has ended, and the white page
            // passes the blue check too.
            Assert.True(page1.GetPixel(page1.Width / 2, page1.Height / 10).Red > 200);
            Assert.True(page1.GetPixel(page1.Width / 2, page1.Height * 9 / 10).Blue > 200);  // below the image: white page
        }
        using (var page2 = PdfConvert.RenderPage(pdf, 2))
        {
            var c = page2.GetPixel(page2.Width / 2, page2.Height * 9 / 10);
            // The tall image reaches the lower part of page 2, so the sample is blue, not white.
            Assert.True(c.Blue > 200 && c.Red < 60, c.ToString());
        }
        // Names sort by their numbers, so img2 comes before img10.
        Assert.Equal([1, 0], RustApi.OrderPdfImages([("img10.png", 5), ("img2.png", 5)]));
        // Two images add _2. A single file only has its extension replaced. Page names pad to
        // three digits.
        Assert.Equal("images_2.pdf", RustApi.PdfOutputName("images", 2));
        Assert.Equal("wide.pdf", RustApi.PdfOutputName("wide.png", 1));
        Assert.Equal("doc_003.png", RustApi.PdfPageName("doc", 3));
    }

    [Fact]
    public void PdfOrderDropsAFileAddedTwiceButKeepsSameNamesOfOtherSizes()
    {
        // b.png and B.png of size 7 count as one file, while b.png of size 9 is kept. The order is
        // a, then b, then the second b.
        Assert.Equal([2, 0, 3], RustApi.OrderPdfImages([("b.png", 7), ("B.png", 7), ("a.png", 3), ("b.png", 9)]));
    }

    [Fact]
    public void PdfPageHeightFollowsTheAspectRatio()
    {
        // The 2:1 image gets a page half as tall as it is wide.
        Assert.Equal(105f, RustApi.PdfPageHeightMm(100, 50, PdfConvert.PageWidthMm));
        // A zero width yields 0 rather than an error.
        Assert.Equal(0f, RustApi.PdfPageHeightMm(0, 50, PdfConvert.PageWidthMm));
    }
}
