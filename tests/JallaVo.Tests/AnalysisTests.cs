using JallaVo.Core;
using SkiaSharp;
using Xunit;

namespace JallaVo.Tests;

public class AnalysisTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jallavo-analysis-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Straight BGRA bytes from (r, g, b, a) pixels.</summary>
    private static byte[] Bgra(params (byte r, byte g, byte b, byte a)[] px) =>
        px.SelectMany(p => new[] { p.b, p.g, p.r, p.a }).ToArray();

    /// <summary>
    /// Pixel i of a BGRA buffer, reordered to (r, g, b, a) so the asserts read in the order Bgra
    /// takes.
    /// </summary>
    private static (int r, int g, int b, int a) At(byte[] bgra, int i) => (bgra[i * 4 + 2], bgra[i * 4 + 1], bgra[i * 4], bgra[i * 4 + 3]);

    /// <summary>
    /// All bytes except pixel's four, so a test can show that a mapping changed that one pixel and
    /// left the rest byte for byte.
    /// </summary>
    private static IEnumerable<byte> Except(byte[] bgra, int pixel) => bgra.Where((_, i) => i / 4 != pixel);

    // Brand blue, a darker blue, half-transparent white, fully transparent.
    private static readonly byte[] Icon = Bgra((0x16, 0x5D, 0xFF, 255), (0x0B, 0x2E, 0x80, 255), (255, 255, 255, 128), (0, 0, 0, 0));

    /// <summary>
    /// Every expected colour below comes from this fixed target (200, 100, 50); alpha scales the
    /// alpha of recoloured pixels.
    /// </summary>
    private static Recolor.Options Opts(RecolorMode mode, double alpha = 1, params RecolorMapping[] maps) =>
        new() { Mode = mode, Target = new SKColor(200, 100, 50), Alpha = alpha, Mappings = [.. maps] };

    /// <summary>A w×h PNG drawn pixel by pixel.</summary>
    private string MakePng(string name, int w, int h, Func<int, int, SKColor> color)
    {
        using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                bmp.SetPixel(x, y, color(x, y));
        string path = Path.Combine(_dir, name);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void RecolorFlatShadeAndMappingKeepAlpha()
    {
        // Flat paints the target over every pixel but keeps each pixel's own alpha; only the alpha
        // of the fully transparent pixel is checked.
        var flat = Recolor.RecolorPixels(Icon, 2, 2, Opts(RecolorMode.Flat));
        Assert.Equal([(200, 100, 50, 255), (200, 100, 50, 255), (200, 100, 50, 128)], Enumerable.Range(0, 3).Select(i => At(flat, i)));
        Assert.Equal(0, At(flat, 3).a);

        var shade = Recolor.RecolorPixels(Icon, 2, 2, Opts(RecolorMode.Shade));
        var (dark, light) = (At(shade, 1), At(shade, 2));
        // The darker blue gives a darker target that keeps its 2:1 red-to-green ratio, within one
        // step of rounding.
        Assert.True(dark.r < 200 && Math.Abs(dark.r - 2 * dark.g) <= 1, $"dark {dark}");
        Assert.True(light.r > 200 && light.b > 50, $"light {light}");
        Assert.Equal([255, 255, 128, 0], Enumerable.Range(0, 4).Select(i => At(shade, i).a));

        // Only the darker blue is within tolerance 5 of the source. The unset target channels come
        // back as 0, giving pure green.
        var row = new RecolorMapping { SrcR = 0x0B, SrcG = 0x2E, SrcB = 0x80, FollowMain = false, TgtG = 255, Tolerance = 5 };
        var mapped = Recolor.RecolorPixels(Icon, 2, 2, Opts(RecolorMode.Mapping, 1, row));
        Assert.Equal((0, 255, 0, 255), At(mapped, 1));
        Assert.Equal(Except(Icon, 1), Except(mapped, 1));
    }

    [Fact]
    public void MappingRowsFollowTheMainColourShadeAndTakeTheAlphaSlider()
    {
        var follow = new RecolorMapping { SrcR = 0x0B, SrcG = 0x2E, SrcB = 0x80, Tolerance = 5 };
        // A row that follows the main colour takes the target, and alpha 0.5 gives 255 × 0.5 =
        // 127.5, asserted as 128.
        Assert.Equal((200, 100, 50, 128), At(Recolor.RecolorPixels(Icon, 2, 2, Opts(RecolorMode.Mapping, 0.5, follow)), 1));

        // A wide row with shading: the sampled source colour itself becomes the target, a darker pixel a darker target.
        var shaded = new RecolorMapping { Shade = true, Tolerance = 40 };
        var px = Recolor.RecolorPixels(Icon, 2, 2, Opts(RecolorMode.Mapping, 1, shaded));
        Assert.Equal((200, 100, 50, 255), At(px, 0));
        Assert.True(At(px, 1).r < 200, $"{At(px, 1)}");
    }

    [Fact]
    public void PaletteListsTheMainColourFirstAndNothingForScatteredColours()
    {
        // 10×10 in BGRA byte order: 70 pixels of one colour, 25 of another, 5 transparent. The
        // palette comes back in RGB, most frequent first, without the transparent pixels.
        byte[] icon = Enumerable.Range(0, 100).SelectMany(i => i < 70 ? new byte[] { 0xFF, 0x5D, 0x16, 255 }
            : i < 95 ? new byte[] { 0x10, 0x80, 0xF0, 255 } : new byte[] { 0, 0, 0, 0 }).ToArray();
        Assert.Equal(new (byte, byte, byte)[] { (0x16, 0x5D, 0xFF), (0xF0, 0x80, 0x10) }, Recolor.Palette(icon, 10, 10));

        // B is fixed at 128, G steps with the row and R with the column, so all 4096 pixels differ
        // and no colour is frequent enough to list.
        byte[] gradient = Enumerable.Range(0, 64 * 64).SelectMany(i => new byte[] { 128, (byte)(i / 64 * 4), (byte)(i % 64 * 4), 255 }).ToArray();
        Assert.Empty(Recolor.Palette(gradient, 64, 64));
    }

    [Theory]
    [InlineData(0, 0, 0, 0, 255, 0, 0, 128)]
    [InlineData(1, 0, 0, 0, 255, 127, 127, 255)]
    [InlineData(3, 10, 20, 30, 133, 10, 15, 255)]
    public void ComposeFlattensOntoTheBackdrop(int backdrop, byte cr, byte cg, byte cb, int r, int g, int b, int a)
    {
        // Half-transparent red (alpha 128). Backdrop 0 leaves it as is. Backdrop 1 gives white
        // showing through: 255 × 127 / 255 = 127 in G and B. Backdrop 3 mixes the given colour: R
        // = (255 × 128 + 10 × 127) / 255 ≈ 133.
        byte[] outPx = Recolor.Compose(Bgra((255, 0, 0, 128)), 1, 1, (RecolorBackdrop)backdrop, new SKColor(cr, cg, cb));
        Assert.Equal((r, g, b, a), At(outPx, 0));
    }

    [Theory]
    [InlineData(false, 16, 6.25, 100)]
    [InlineData(true, 0, 0.0, 0)]
    public void BrightnessAnalyzerCountsTheWholeImageOrTheInscribedCircle(bool circle, int average, double ratio, int white)
    {
        // Black 40×40 with white 5×5 corners, all outside the inscribed circle.
        string path = MakePng("corners.png", 40, 40, (x, y) => (x < 5 || x >= 35) && (y < 5 || y >= 35) ? SKColors.White : SKColors.Black);

        var r = BrightnessAnalyzer.Analyze(path, circle);

        Assert.Equal("", r.Error);
        Assert.Equal((40, 40), (r.SourceWidth, r.SourceHeight));
        Assert.Equal(average, r.Average);
        Assert.Equal(ratio, r.BrightRatio, 3);
        Assert.Equal(ratio, r.NonBlackRatio, 3);
        Assert.Equal(256, r.Histogram.Length);
        Assert.Equal(white, r.Histogram[255]);
        Assert.InRange(r.Histogram.Sum(), circle ? 1200 : 1600, circle ? 1300 : 1600);
    }

    [Fact]
    public void BrightnessSplitsWhiteAndNonBlackAndWeighsAlpha()
    {
        // Per pixel: mean of R, G, B times alpha. 201 counts as white, 200, 17 and half-transparent white (128) only as non-black, 16 as black.
        var cols = new[] { new SKColor(201, 201, 201), new SKColor(200, 200, 200), new SKColor(17, 17, 17), new SKColor(16, 16, 16), new SKColor(255, 255, 255, 128) };
        string path = MakePng("levels.png", 5, 1, (x, _) => cols[x]);

        var r = BrightnessAnalyzer.Analyze(path, false);

        // One pixel of five above 200 gives 20 %, four of five above 16 give 80 %. The average is
        // (201 + 200 + 17 + 16 + 128) / 5 ≈ 112.
        Assert.Equal(20.0, r.BrightRatio, 3);
        Assert.Equal(80.0, r.NonBlackRatio, 3);
        Assert.Equal(1, r.Histogram[128]);
        Assert.Equal(112, r.Average);
    }

    [Fact]
    public void BrightnessReportsAnUnreadableFileInError()
    {
        string path = Path.Combine(_dir, "not-an-image.png");
        File.WriteAllText(path, "hello");

        var r = BrightnessAnalyzer.Analyze(path, false);

        // A file that does not decode is reported in Error, not thrown.
        Assert.NotEqual("", r.Error);
    }

    /// <summary>Opaque red 20×10 with a fully transparent 4×4 block at (2,2) and one pixel of alpha 100 at (15,5).</summary>
    private static byte[] Sheet()
    {
        // At threshold 255 the 16 fully transparent pixels plus the alpha-100 pixel make 17
        // transparent ones.
        var px = new (byte, byte, byte, byte)[200];
        for (int i = 0; i < 200; i++)
        {
            int x = i % 20, y = i / 20;
            px[i] = (200, 30, 30, x is >= 2 and < 6 && y is >= 2 and < 6 ? (byte)0 : i == 5 * 20 + 15 ? (byte)100 : (byte)255);
        }
        return Bgra(px);
    }

    [Fact]
    public void AnalyzeTransparentMarksTheKeptBlockAndCountsRegions()
    {
        var r = RustApi.AnalyzeTransparent(Sheet(), 20, 10, 255, 4, 1, false, 2, false, false, 0, 0, 0, 1);

        Assert.NotNull(r);
        // The single alpha-100 pixel forms a region of area 1. That is under the minimum area 4,
        // so it is ignored and only the 16-pixel block is marked kept.
        Assert.Equal((20, 10, 17L, 16L, 1, 1, true), (r.Width, r.Height, r.TransCount, r.FullCount, r.RegionCount, r.IgnoredRegions, r.HasAlpha));
        Assert.Equal(16, r.Kept.Count(k => k == 1));
        Assert.Equal(1, r.Kept[3 * 20 + 3]);
        Assert.Equal(0, r.Kept[5 * 20 + 15]);
        // Outside the kept block, base kind 2 gives opaque white, including the ignored pixel.
        Assert.Equal((255, 255, 255, 255), At(r.Bgra, 0));
        Assert.Equal((255, 255, 255, 255), At(r.Bgra, 5 * 20 + 15));
        var mark = At(r.Bgra, 3 * 20 + 3);
        Assert.True(mark.b > mark.g && mark.g > mark.r && mark.a == 255, $"{mark}");
    }

    [Theory]
    [InlineData(255, 4, 17, 1, 1)]
    [InlineData(100, 4, 16, 1, 0)]
    [InlineData(255, 0, 17, 2, 0)]
    [InlineData(255, 17, 17, 0, 2)]
    public void TransparentThresholdAndMinimumAreaDecideRegions(int threshold, int minArea, long trans, int regions, int ignored)
    {
        // These rows show a region is ignored when its area is below the minimum: 16 ≥ 4 kept, 1 <
        // 4 ignored, both < 17 ignored. Threshold 100 no longer counts the alpha-100 pixel.
        var r = RustApi.AnalyzeTransparent(Sheet(), 20, 10, threshold, minArea, 0, false, 0, false, false, 0, 0, 0, 1)!;

        Assert.Equal((trans, regions, ignored), (r.TransCount, r.RegionCount, r.IgnoredRegions));
        // No region keeps nothing, one keeps the 16-pixel block, and two also keep the single
        // pixel.
        Assert.Equal(regions == 0 ? 0 : regions == 1 ? 16 : 17, r.Kept.Count(k => k == 1));
    }

    [Theory]
    [InlineData(0, false, 200, 30, 30, 255)]
    [InlineData(0, true, 200, 30, 30, 89)]
    [InlineData(3, false, 0, 0, 0, 255)]
    public void TransparentBaseIsTheOriginalDimmedOrAPlainColour(int baseKind, bool dim, int r, int g, int b, int a)
    {
        // Pixel 0 is opaque red of the sheet, so base 0 without dimming returns it unchanged.
        var res = RustApi.AnalyzeTransparent(Sheet(), 20, 10, 255, 0, 0, false, baseKind, dim, false, 0, 0, 0, 1)!;

        Assert.Equal((r, g, b, a), At(res.Bgra, 0));
    }

    [Fact]
    public void TransparentStrokeOutlinesTheKeptBlock()
    {
        // The stroke in (0, 255, 0) lies on the block's own border pixels, (2,2) and (4,5). The
        // interior (3,3) and the white pixel just above the block, (2,1), stay as they were.
        var r = RustApi.AnalyzeTransparent(Sheet(), 20, 10, 255, 4, 0, false, 2, false, true, 0, 255, 0, 1)!;

        Assert.Equal((0, 255, 0, 255), At(r.Bgra, 2 * 20 + 2));
        Assert.Equal((0, 255, 0, 255), At(r.Bgra, 5 * 20 + 4));
        Assert.NotEqual((0, 255, 0, 255), At(r.Bgra, 3 * 20 + 3));
        Assert.Equal((255, 255, 255, 255), At(r.Bgra, 1 * 20 + 2));
    }

    [Fact]
    public void OpaqueImageHasNoAlphaAndNoRegions()
    {
        var r = RustApi.AnalyzeTransparent(Bgra((1, 2, 3, 255), (4, 5, 6, 255)), 2, 1, 255, 0, 0, false, 0, false, false, 0, 0, 0, 1)!;

        Assert.Equal((false, 0L, 0), (r.HasAlpha, r.TransCount, r.RegionCount));
        // With no transparency the original bytes come back unchanged.
        Assert.Equal(Bgra((1, 2, 3, 255), (4, 5, 6, 255)), r.Bgra);
    }

    [Fact]
    public void LegendDeepensTowardsFullTransparencyOnlyWhenAsked()
    {
        byte[] deep = RustApi.BuildLegend(10, 2, 0, true), flat = RustApi.BuildLegend(10, 2, 0, false);

        Assert.True(At(deep, 0).a < At(deep, 9).a, $"{At(deep, 0)} {At(deep, 9)}");
        Assert.Equal(At(flat, 0), At(flat, 9));
        // A 10×2 legend is 40 bytes per row; both rows must be identical.
        Assert.Equal(deep[..40], deep[40..]);
    }
}
