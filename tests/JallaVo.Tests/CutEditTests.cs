/*
 * Exercises the image-editing core on small synthetic pictures. RustApi.ApplyClipChain crops a
 * straight BGRA buffer and cuts bands out of it. ImageCutout and ManualCut turn a decoded SKBitmap
 * into BGRA with the background made transparent, plus a kept-area percentage.
 * RustApi.WatermarkPoints plans tile positions. Inputs come from WhiteWithSquare, so the red
 * square's pixel count is known, and Px reads one pixel back as a (B, G, R, A) tuple.
 */
using JallaVo.Core;
using SkiaSharp;
using Xunit;

namespace JallaVo.Tests;

public class CutEditTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jallavo-cut-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>White w×h picture with an opaque red square at (x0..x1, y0..y1), saved as PNG and decoded as the pages do.</summary>
    private SKBitmap WhiteWithSquare(int w, int h, int x0, int y0, int x1, int y1, SKColor? bg = null)
    {
        using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                bmp.SetPixel(x, y, x >= x0 && x < x1 && y >= y0 && y < y1 ? SKColors.Red : bg ?? SKColors.White);
        string path = Path.Combine(_dir, Guid.NewGuid() + ".png");
        using (var data = bmp.Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(path, data.ToArray());
        return SKBitmap.Decode(path);
    }

    private static (int B, int G, int R, int A) Px(byte[] bgra, int w, int x, int y)
    {
        // On a 60-wide result, pixel (5, 20) starts at (20 × 60 + 5) × 4 = byte 4820.
        int i = (y * w + x) * 4;
        return (bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]);
    }

    [Fact]
    public void ClipChainKeepsThenRemovesBandsAndRoundsTheChosenCorner()
    {
        // Straight BGRA: B = x, G = y, R = 200, opaque.
        int w = 100, h = 80;
        var src = new byte[w * h * 4];
        // Each pixel stores its own column in B and its row in G, so any output pixel names the
        // source pixel it came from.
        for (int i = 0; i < w * h; i++) { src[i * 4] = (byte)(i % w); src[i * 4 + 1] = (byte)(i / w); src[i * 4 + 2] = 200; src[i * 4 + 3] = 255; }
        // Fractions apply to the image left by the previous step. The second step's 0.25 and 0.5
        // of 64 rows remove rows 16..48, and the third's 0.5 and 0.25 of 80 columns remove columns
        // 40..60.
        RustApi.IcStep[] steps =
        [
            new() { X = 0.1f, Y = 0.1f, W = 0.8f, H = 0.8f },            // keep x 10..90, y 8..72 → 80×64
            new() { X = 0, Y = 0.25f, W = 1, H = 0.5f, Remove = 1 },      // drop rows 16..48 → 80×32
            new() { X = 0.5f, Y = 0, W = 0.25f, H = 1, Remove = 1 },      // drop columns 40..60 → 60×32
        ];

        // With 8 and 1, the asserts below expect only the top-left corner to be rounded.
        var px = RustApi.ApplyClipChain(src, w, h, steps, 8, 1, out int nw, out int nh);

        Assert.NotNull(px);
        Assert.Equal((60, 32), (nw, nh));
        // Output row 20 lies past the 16 rows kept above the removed band, so it is kept row 52,
        // which is source row 8 + 52 = 60; column 5 is source column 15.
        Assert.Equal((15, 60, 200, 255), Px(px, nw, 5, 20));   // source (15, 8 + 48 + 4)
        Assert.Equal((70, 9, 200, 255), Px(px, nw, 40, 1));    // source (10 + 60, 9)
        // A fully masked pixel is all zeros because the output is premultiplied, so its colour
        // drops to zero with its alpha.
        Assert.Equal((0, 0, 0, 0), Px(px, nw, 0, 0));          // rounded top-left, premultiplied
        Assert.Equal(255, Px(px, nw, 59, 0).A);                // top-right not in the mask
        var edge = Px(px, nw, 2, 2);
        Assert.InRange(edge.A, 1, 254);
        // At a partly covered edge, R must equal 200 × A / 255 within one, which again shows
        // premultiplied colour.
        Assert.Equal(Math.Round(200 * edge.A / 255.0), edge.R, 1.0);
    }

    [Fact]
    public void ClipChainThatRemovesEverythingGivesNothing()
    {
        RustApi.IcStep[] all = [new() { X = 0, Y = 0, W = 1, H = 1, Remove = 1 }];
        // When every pixel is removed, the result is null, and the output sizes are ignored.
        Assert.Null(RustApi.ApplyClipChain(new byte[4 * 4 * 4], 4, 4, all, 0, 0, out _, out _));
    }

    [Fact]
    public void AutoCutoutRemovesTheWhiteBackgroundAndSmallSpecks()
    {
        using var src = WhiteWithSquare(40, 30, 10, 10, 30, 20);
        src.SetPixel(2, 2, SKColors.Black); // a 1-pixel speck, below the minimum area
        var opt = new ImageCutout.Options { Mode = ImageCutout.CutMode.Auto, MinArea = 20, Dilate = false };

        var (bgra, w, h, kept) = ImageCutout.ComposeBgra(src, opt);

        Assert.Equal((40, 30), (w, h));
        Assert.Equal(0, Px(bgra, w, 0, 0).A);
        Assert.Equal(0, Px(bgra, w, 2, 2).A);
        Assert.Equal((0, 0, 255, 255), Px(bgra, w, 15, 15));
        // Only the 20×10 square survives: 200 of 1200 pixels, which is 16.666… rounded to 16.7
        // percent.
        Assert.Equal(Math.Round(200 * 100.0 / 1200, 1), kept);
    }

    [Fact]
    public void AutoCutoutDilateKeepsOneRingAroundTheSubject()
    {
        using var src = WhiteWithSquare(40, 30, 10, 10, 30, 20);
        var opt = new ImageCutout.Options { Mode = ImageCutout.CutMode.Auto, MinArea = 0, Dilate = true };

        var (bgra, w, _, kept) = ImageCutout.ComposeBgra(src, opt);

        // Dilation grows the square by one pixel on each side to 22×12, starting at x 9. The pixel
        // at x 8 stays transparent, and 264 / 1200 gives 22 percent.
        Assert.Equal(255, Px(bgra, w, 9, 9).A);
        Assert.Equal(0, Px(bgra, w, 8, 9).A);
        Assert.Equal(Math.Round(22 * 12 * 100.0 / 1200, 1), kept);
    }

    [Fact]
    public void ClickCutoutFloodsFromTheSeedWithinTolerance()
    {
        // A green background means the removed colour must come from the seed at (0, 0).
        using var src = WhiteWithSquare(40, 30, 10, 10, 30, 20, new SKColor(90, 140, 90));
        src.SetPixel(39, 29, new SKColor(100, 150, 100)); // within tolerance 20 of the seed colour
        var opt = new ImageCutout.Options { Mode = ImageCutout.CutMode.Click, Tolerance = 20 };

        // The second seed, (500, 500), lies outside the 40×30 image and is expected to cause no
        // error.
        var (bgra, w, _, kept) = ImageCutout.ComposeBgra(src, opt, [(0, 0), (500, 500)]);

        Assert.Equal(0, Px(bgra, w, 0, 0).A);
        Assert.Equal(0, Px(bgra, w, 39, 29).A);
        Assert.Equal((0, 0, 255, 255), Px(bgra, w, 20, 15));
        Assert.Equal(Math.Round(200 * 100.0 / 1200, 1), kept);
    }

    [Fact]
    public void CutoutTakesAGreyJpegAsColour()
    {
        // The source is single-channel Gray8 saved as JPEG, so both cutouts must still produce
        // four-byte BGRA.
        using var grey = new SKBitmap(new SKImageInfo(40, 30, SKColorType.Gray8, SKAlphaType.Opaque));
        for (int y = 0; y < 30; y++)
            for (int x = 0; x < 40; x++)
                grey.SetPixel(x, y, x >= 10 && x < 30 && y >= 10 && y < 20 ? new SKColor(60, 60, 60) : SKColors.White);
        string path = Path.Combine(_dir, "grey.jpg");
        using (var data = grey.Encode(SKEncodedImageFormat.Jpeg, 100)) File.WriteAllBytes(path, data.ToArray());
        using var src = SKBitmap.Decode(path);

        var (bgra, w, h, _) = ImageCutout.ComposeBgra(src, new ImageCutout.Options { Dilate = false });
        var (cut, _, _, _) = ManualCut.ComposeBgra(src, new ManualCut.Options { Mode = ManualCut.CutMode.Color });

        Assert.Equal(40 * 30 * 4, bgra.Length);
        Assert.Equal(0, Px(bgra, w, 0, 0).A);
        // JPEG compression shifts the grey 60 slightly, hence the 50..70 range for green.
        Assert.InRange(Px(bgra, w, 20, 15).G, 50, 70);
        // ManualCut's colour mode with default options also clears the white corner and keeps the
        // grey square.
        Assert.Equal(0, Px(cut, w, 0, 0).A);
        Assert.Equal(255, Px(cut, w, 20, 15).A);
    }

    [Fact]
    public void CutoutsReadHalfTransparentPixelsAsStraightColour()
    {
        using var src = WhiteWithSquare(40, 30, 10, 10, 30, 20);
        for (int y = 10; y < 20; y++)
            for (int x = 10; x < 30; x++)
                src.SetPixel(x, y, new SKColor(200, 100, 50, 128));
        string path = Path.Combine(_dir, "half.png");
        using (var data = src.Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(path, data.ToArray());
        using var half = SKBitmap.Decode(path);

        var (auto, w, _, _) = ImageCutout.ComposeBgra(half, new ImageCutout.Options { Dilate = false });
        // #c86432 is the straight colour 200, 100, 50, so the key only matches if the
        // half-transparent pixels are read unpremultiplied.
        var (keyed, _, _, kept) = ManualCut.ComposeBgra(half,
            new ManualCut.Options { Mode = ManualCut.CutMode.Color, Color = "#c86432", Tolerance = 10 });

        var (b, g, r, a) = Px(auto, w, 20, 15);
        // Halving each channel's difference with integer division accepts errors of one. The auto
        // cutout must therefore return the straight 200, 100, 50 at alpha 128, not colour
        // premultiplied to about half.
        Assert.Equal((128, 0, 0, 0), (a, Math.Abs(r - 200) / 2, Math.Abs(g - 100) / 2, Math.Abs(b - 50) / 2));
        Assert.Equal(0, Px(keyed, w, 20, 15).A);
        Assert.True(kept < 100);
    }

    [Fact]
    public void LassoPathIsSmoothedAndKeepsOnlyItsInside()
    {
        // The second (35, 5) repeats a corner, and the path builder is expected to drop it.
        var pts = new List<(float X, float Y)> { (5, 5), (35, 5), (35, 5), (35, 25), (5, 25) };
        using var path = ManualCut.BuildPath(pts, true);
        using var src = WhiteWithSquare(40, 30, 0, 0, 40, 30);

        var (bgra, w, h, kept) = ManualCut.ComposeBgra(src, new ManualCut.Options { Mode = ManualCut.CutMode.Select }, pts);

        // The repeated point is dropped: move, two quads (control + end each) and a line make 6 points.
        Assert.Equal(6, path.PointCount);
        // Each of the two interior points becomes a quad control, and its quad ends halfway to the
        // next point: (35, 15) is midway between (35, 5) and (35, 25).
        Assert.Equal(new SKPoint(35, 5), path.GetPoint(1));
        Assert.Equal(new SKPoint(35, 15), path.GetPoint(2));
        Assert.Equal(new SKPoint(5, 25), path.GetPoint(5));
        Assert.Equal((40, 30), (w, h));
        Assert.Equal(255, Px(bgra, w, 20, 15).A);
        Assert.Equal(0, Px(bgra, w, 2, 2).A);
        Assert.Equal(0, Px(bgra, w, 38, 28).A);
        // The lasso encloses the 30×20 rectangle, which is 600 of 1200 pixels or 50 percent, less
        // what the smoothed corners cut off; hence the range.
        Assert.InRange(kept, 30, 60);
    }

    [Fact]
    public void ColourCutKeysOutTheColourWithinTolerance()
    {
        using var src = WhiteWithSquare(40, 30, 10, 10, 30, 20);
        // Grey 235 is 20 below white in each channel, inside tolerance 30, so it is keyed out with
        // the background.
        src.SetPixel(0, 0, new SKColor(235, 235, 235));
        var opt = new ManualCut.Options { Mode = ManualCut.CutMode.Color, Color = "#ffffff", Tolerance = 30 };

        var (bgra, w, _, kept) = ManualCut.ComposeBgra(src, opt);

        Assert.Equal(0, Px(bgra, w, 0, 0).A);
        Assert.Equal(0, Px(bgra, w, 39, 29).A);
        Assert.Equal((0, 0, 255, 255), Px(bgra, w, 20, 15));
        Assert.Equal(Math.Round(200 * 100.0 / 1200, 1), kept);
    }

    [Fact]
    public void WatermarkPlanTilesTheImageAtTheDensitySpacing()
    {
        var half = RustApi.WatermarkPoints(200, 100, 50, 40, out double alpha);
        var full = RustApi.WatermarkPoints(200, 100, 100, 40, out _);

        Assert.NotNull(half);
        Assert.NotNull(full);
        // The last argument, 40, comes back as alpha 0.4.
        Assert.Equal(0.4, alpha, 1e-6);
        // At 50 the spacing is 40, starting at 20. Columns at x 20, 60, 100, 140, 180 and rows at
        // y 20, 60, 100 make 5 × 3 = 15 points, the last on the bottom edge.
        Assert.Equal(15, half.Count);
        Assert.Equal((20f, 20f), half[0]);
        Assert.Equal((60f, 20f), half[1]);
        Assert.Equal((180f, 100f), half[^1]);
        // At 100 the spacing halves to 20, starting at 10. Ten columns (10..190) by five rows
        // (10..90) give 50 points.
        Assert.Equal(50, full.Count);
        Assert.Equal((10f, 10f), full[0]);
    }
}
