/*
 * Tests the nine-patch and padding helpers on small synthetic images. It covers marker detection
 * and parsing, single and batch nine-patch rendering, nine-slice preview, padded rendering,
 * icon-on-background layout, and the rules for segments, padding and target sizes. MakeImage
 * paints red, green and blue bands, so a sampled pixel shows which part of the source it came
 * from, and can add a 1-px black marker border. Load decodes the file to straight BGRA for the
 * native calls. Results come back as premultiplied BGRA and are read with Px, BlackInRow and
 * BlackInColumn.
 */
using JallaVo.Core;
using SkiaSharp;
using Xunit;

namespace JallaVo.Tests;

public class NinePatchTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jallavo-ninepatch-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// All three colours are fully opaque, so their premultiplied bytes equal the straight ones and
    /// Bgra() matches the native output.
    /// </summary>
    private static readonly SKColor Red = new(255, 0, 0), Green = new(0, 255, 0), Blue = new(0, 0, 255);

    /// <summary>
    /// Saves a PNG whose content is red left of x=3, blue from x=cw-3 and green between. With
    /// <paramref name="nine"/> the content gets a 1-px border: black runs at content columns
    /// [topA, topB) on top, all rows on the left, and the given bottom/right runs.
    /// </summary>
    private string MakeImage(string name, int cw, int ch, bool nine, (int, int) top = default, (int, int)? bottom = null, (int, int)? right = null)
    {
        // o shifts the content one pixel in from every edge when a border is drawn. A 10×8
        // nine-patch becomes a 12×10 file.
        int o = nine ? 1 : 0;
        using var bmp = new SKBitmap(new SKImageInfo(cw + 2 * o, ch + 2 * o, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        // Clearing to transparent leaves unmarked border pixels at all-zero bytes, which count as
        // no mark.
        bmp.Erase(SKColors.Transparent);
        for (int y = 0; y < ch; y++)
            for (int x = 0; x < cw; x++)
                bmp.SetPixel(x + o, y + o, x < 3 ? Red : x >= cw - 3 ? Blue : Green);
        if (nine)
        {
            // Runs are given in content columns, so (3,7) blackens file columns 4 to 7.
            for (int x = top.Item1; x < top.Item2; x++) bmp.SetPixel(x + 1, 0, SKColors.Black);
            // The left border is fully marked, so every content row is vertically stretchable.
            for (int y = 0; y < ch; y++) bmp.SetPixel(0, y + 1, SKColors.Black);
            // The "is var (b0, b1)" pattern matches only when the nullable tuple has a value.
            if (bottom is var (b0, b1)) for (int x = b0; x < b1; x++) bmp.SetPixel(x + 1, ch + 1, SKColors.Black);
            if (right is var (r0, r1)) for (int y = r0; y < r1; y++) bmp.SetPixel(cw + 1, y + 1, SKColors.Black);
        }
        string path = Path.Combine(_dir, name);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>Decodes a file to straight BGRA, as the pages' StraightBgra gives the core.</summary>
    private static (byte[] Bgra, int W, int H) Load(string path)
    {
        using var codec = SKCodec.Create(path);
        // Decoding straight into Bgra8888 Unpremul gives the byte order and alpha form the core
        // expects.
        using var bmp = SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        return (bmp.Bytes, bmp.Width, bmp.Height);
    }

    /// <summary>
    /// Pixel (x, y) sits at byte (y × w + x) × 4. For w=24, pixel (12, 5) is bytes 528 to 531.
    /// </summary>
    private static byte[] Px(byte[] pbgra, int w, int x, int y) => pbgra[((y * w + x) * 4)..((y * w + x) * 4 + 4)];

    /// <summary>
    /// Byte order blue, green, red, alpha matches the BGRA buffers.
    /// </summary>
    private static byte[] Bgra(SKColor c) => new[] { c.Blue, c.Green, c.Red, c.Alpha };

    /// <summary>
    /// Opaque black has the same bytes premultiplied or straight, so this count works on either
    /// buffer.
    /// </summary>
    private static int BlackInRow(byte[] pbgra, int w, int y) => Enumerable.Range(0, w).Count(x => Px(pbgra, w, x, y).SequenceEqual(new byte[] { 0, 0, 0, 255 }));

    private static int BlackInColumn(byte[] pbgra, int w, int h, int x) => Enumerable.Range(0, h).Count(y => Px(pbgra, w, x, y).SequenceEqual(new byte[] { 0, 0, 0, 255 }));

    // ── 单图九宫格 ──

    [Fact]
    public void DetectAndParseReadAHandMadeNinePatch()
    {
        // Content is 10×8 in a 12×10 file, with top run [3,7), bottom [1,9) and right [1,7).
        var (bgra, w, h) = Load(MakeImage("a.9.png", 10, 8, true, (3, 7), (1, 9), (1, 7)));

        var m = RustApi.DetectMarkers(bgra, w, h);
        var st = RustApi.ParseNinePatchSource(bgra, w, h);

        Assert.NotNull(m);
        // Marker arrays hold one entry per content column or row, set to 1 where the border pixel
        // is black.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 1, 1, 1, 0, 0, 0 }, m.Top);
        Assert.Equal(Enumerable.Repeat((byte)1, 8), m.Left);
        Assert.Equal(new byte[] { 0, 1, 1, 1, 1, 1, 1, 1, 1, 0 }, m.Bottom);
        Assert.Equal(new byte[] { 0, 1, 1, 1, 1, 1, 1, 0 }, m.Right);
        Assert.NotNull(st);
        Assert.Equal((10, 8), (st.BaseW, st.BaseH));
        // Stretch segments come from the top and left runs. Padding comes from the bottom and
        // right runs: left 1, right 10 − 9 = 1, top 1, bottom 8 − 7 = 1.
        Assert.Equal(new[] { (3, 7) }, st.HSegs.Select(s => (s.A, s.B)));
        Assert.Equal(new[] { (0, 8) }, st.VSegs.Select(s => (s.A, s.B)));
        Assert.Equal((1, 1, 1, 1), (st.Pad.Left, st.Pad.Right, st.Pad.Top, st.Pad.Bottom));
    }

    [Fact]
    public void DetectFindsNoMarksOnAPlainImage()
    {
        // With no border there are no marks, so detection returns null.
        var (bgra, w, h) = Load(MakeImage("plain.png", 10, 8, false));

        Assert.Null(RustApi.DetectMarkers(bgra, w, h));
    }

    [Theory]
    [InlineData(true)]   // marks stretch content columns 3..8; saved with the marker border
    [InlineData(false)]  // normal mode: 3-px fixed margins left and right
    public void RenderSingleStretchesOnlyTheMiddle(bool nine)
    {
        var (bgra, w, h) = Load(MakeImage(nine ? "s.9.png" : "s.png", 12, 10, nine, (3, 9)));
        // In normal mode the marker arrays are empty. The target is 40×20, and with nine the
        // result gains the 1-px border.
        var m = nine ? RustApi.DetectMarkers(bgra, w, h)! : new RustApi.NpMarkers { Top = [], Left = [], Bottom = [], Right = [] };

        var r = RustApi.RenderNinePatchSingle(bgra, w, h, nine, m.Top, m.Left, m.Bottom, m.Right, 3, 3, 0, 0, 40, 20, nine);

        Assert.NotNull(r);
        int o = nine ? 1 : 0;
        Assert.Equal((40 + 2 * o, 20 + 2 * o), (r.Width, r.Height));
        // At 40 wide the 3-px red and blue edges keep their size (x 0–2 and 37–39), and green
        // fills the middle. The samples at x 2, 20 and 37 fall one in each part.
        Assert.Equal(Bgra(Red), Px(r.PremultipliedBgra, r.Width, o + 2, o + 10));
        Assert.Equal(Bgra(Green), Px(r.PremultipliedBgra, r.Width, o + 20, o + 10));
        Assert.Equal(Bgra(Blue), Px(r.PremultipliedBgra, r.Width, o + 37, o + 10));
        // The top row marks the stretched span, 40 − 3 − 3 = 34 pixels.
        if (nine) Assert.Equal(34, BlackInRow(r.PremultipliedBgra, r.Width, 0));
    }

    // ── 批量九宫格 ──

    [Theory]
    [InlineData(0, 0, 10, 0, 1)]    // no margin: the whole picture, marks at the base positions
    [InlineData(1, 50, 5, 5, 2)]    // ratio: content at 50 % (10×5) centred
    [InlineData(2, 4, 6, 4, 2)]     // fixed: 4 px left and right, 12×6 content
    public void BuildNinePatchPadsAndMapsTheMarks(int padMode, double padValue, int topBlack, int contentX, int contentY)
    {
        var (bgra, w, h) = Load(MakeImage("b.png", 20, 10, false));
        var hs = new List<StretchSegment> { new() { A = 5, B = 15 } };
        var vs = new List<StretchSegment> { new() { A = 3, B = 7 } };

        // Base 20×10, stretch [5,15) across and [3,7) down, export scale 1. The canvas stays 20×10
        // plus the border, giving 22×12. With ratio 50 the content is 10×5 at offset (5, 2), and
        // the top marks scale to 5 pixels. With fixed 4 the content is 12×6 at (4, 2), and the
        // marks scale by 12/20 to 6 pixels.
        var r = RustApi.BuildNinePatch(bgra, w, h, 20, 10, hs, vs, new ContentPadding(), 1, padMode, padValue);

        Assert.NotNull(r);
        Assert.Equal((22, 12), (r.Width, r.Height));
        Assert.Equal(topBlack, BlackInRow(r.PremultipliedBgra, r.Width, 0));
        Assert.Equal(Bgra(Red), Px(r.PremultipliedBgra, r.Width, 1 + contentX, 1 + contentY));
        // With a margin, the canvas corner outside the content stays fully transparent.
        if (padMode != 0) Assert.Equal(new byte[4], Px(r.PremultipliedBgra, r.Width, 1, 1));
    }

    [Fact]
    public void NineSlicePreviewKeepsTheEdgesAndScalesByFit()
    {
        var (bgra, w, h) = Load(MakeImage("p.png", 12, 10, false));
        var seg = new List<StretchSegment> { new() { A = 3, B = 9 } };

        // The 48×20 target at fit 0.5 gives a 24×10 image. The red and blue edges reach the
        // outermost columns, and green fills the centre.
        var r = RustApi.RenderNineSlice(bgra, w, h, seg, seg, 48, 20, 0.5);

        Assert.NotNull(r);
        Assert.Equal((24, 10), (r.Width, r.Height));
        Assert.Equal(Bgra(Red), Px(r.PremultipliedBgra, 24, 0, 5));
        Assert.Equal(Bgra(Green), Px(r.PremultipliedBgra, 24, 12, 5));
        Assert.Equal(Bgra(Blue), Px(r.PremultipliedBgra, 24, 23, 5));
    }

    // ── 拷贝九宫格规则 ──

    [Fact]
    public void CopiedRulesLandOnTheTargetAtExportScale()
    {
        // Rules read from a 10×8 nine-patch are applied to a 20×16 target at export scale 2. The
        // canvas is 40×32, or 42×34 with the border.
        var (src, sw, sh) = Load(MakeImage("rule.9.png", 10, 8, true, (3, 7), (1, 9), (1, 7)));
        var (tgt, tw, th) = Load(MakeImage("target.png", 20, 16, false));
        var st = RustApi.ParseNinePatchSource(src, sw, sh)!;

        var r = RustApi.BuildNinePatch(tgt, tw, th, st.BaseW, st.BaseH, st.HSegs, st.VSegs, st.Pad, 2, 0, 0);

        Assert.NotNull(r);
        Assert.Equal((42, 34), (r.Width, r.Height));
        Assert.Equal(16, BlackInRow(r.PremultipliedBgra, 42, 0));                // [3,7) of 10 → [12,28) of 40
        // The run [12,28) starts at file column 13 because of the border offset.
        Assert.Equal(Bgra(SKColors.Black), Px(r.PremultipliedBgra, 42, 13, 0));
        // The left rule covers all 32 content rows.
        Assert.Equal(32, BlackInColumn(r.PremultipliedBgra, 42, 34, 0));        // whole height
        Assert.Equal(32, BlackInRow(r.PremultipliedBgra, 42, 33));               // pad 1/1 of 10 → 4..36
        // No margin mode, so the content starts right at (1, 1), inside the border.
        Assert.Equal(Bgra(Red), Px(r.PremultipliedBgra, 42, 1, 1));
    }

    // ── 加内边距 ──

    [Theory]
    [InlineData(false)]  // 12×10 into 44×44 with 2-px padding: 40×33 centred on white
    [InlineData(true)]   // .9.png: 12×10 content, marks [3,9) → [12,32), plus the marker border
    public void RenderPaddedCentresTheImage(bool nine)
    {
        var (bgra, w, h) = Load(MakeImage(nine ? "pad.9.png" : "pad.png", 12, 10, nine, (3, 9)));
        // For a nine-patch the parsed guides go into RenderPadded, so the marks follow the scaled
        // content.
        int[]? guides = nine ? RustApi.ParseNinePatch(bgra, w, h) : null;

        // The 12×10 image fits a 40×40 box, 44 minus 2 px on each side, and scales by 40/12 to
        // 40×33. The centring leaves white above, so (20, 3) is white, while (3, 22) and (20, 22)
        // fall in the red and green bands.
        var r = RustApi.RenderPadded(bgra, w, h, 44, 44, 2, true, 255, 255, 255, 1, guides);

        Assert.NotNull(r);
        int o = nine ? 1 : 0;
        Assert.Equal((44 + 2 * o, 44 + 2 * o, 2), (r.Width, r.Height, r.EffectivePadding));
        Assert.Equal(Bgra(SKColors.White), Px(r.PremultipliedBgra, r.Width, o + 20, o + 3));
        Assert.Equal(Bgra(Red), Px(r.PremultipliedBgra, r.Width, o + 3, o + 22));
        Assert.Equal(Bgra(Green), Px(r.PremultipliedBgra, r.Width, o + 20, o + 22));
        // The marks [3,9) scale by 40/12 to [10,30) and move 2 px right to [12,32), which is 20
        // pixels.
        if (nine) Assert.Equal(20, BlackInRow(r.PremultipliedBgra, r.Width, 0));
    }

    [Fact]
    public void RenderPaddedShrinksAPaddingThatDoesNotFit()
    {
        var (bgra, w, h) = Load(MakeImage("big.png", 12, 10, false));

        // A 20-px padding does not fit 40×30, so the result reports 14. With no fill, pixels
        // outside the image stay all zero, as at (13, 14).
        var r = RustApi.RenderPadded(bgra, w, h, 40, 30, 20, false, 0, 0, 0, 0, null);

        Assert.NotNull(r);
        Assert.Equal(14, r.EffectivePadding);
        Assert.Equal(new byte[4], Px(r.PremultipliedBgra, 40, 13, 14));
        Assert.Equal(Bgra(Green), Px(r.PremultipliedBgra, 40, 20, 14));
    }

    // ── 图标加背景 ──

    [Fact]
    public void IconIsCentredOnTheBackgroundWithRoundCorners()
    {
        using var bg = new SKBitmap(200, 100);
        bg.Erase(Blue);
        string iconPath = Path.Combine(_dir, "icon.png");
        using (var solid = new SKBitmap(50, 25))
        {
            solid.Erase(Red);
            using var data = solid.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(iconPath, data.ToArray());
        }
        using var icon = SKBitmap.Decode(iconPath);

        // The 60×30 size keeps the icon's 2:1 shape. Its position (70, 35) is ((200 − 60) / 2,
        // (100 − 30) / 2), and RadiusPercent 100 gives radius 15, half the shorter side.
        var l = RustApi.LayoutOnBackground(200, 100, 50, 25, 60, 100);
        using var full = AddToBg.Render(bg, icon, new AddToBg.Options { RadiusPercent = 100, IconSizePercent = 60 }, 0);
        using var small = AddToBg.Render(bg, icon, new AddToBg.Options { RadiusPercent = 0, IconSizePercent = 60 }, 100);

        Assert.NotNull(l);
        Assert.Equal((60f, 30f, 70f, 35f, 15f), (l.Value.IconW, l.Value.IconH, l.Value.X, l.Value.Y, l.Value.Radius));
        Assert.Equal((200, 100), (full.Width, full.Height));
        Assert.Equal(Red, full.GetPixel(100, 50));
        // (71, 36) is one pixel in from the icon's top-left corner, outside the 15-px rounding, so
        // the blue background shows there.
        Assert.Equal(Blue, full.GetPixel(71, 36));      // cut off by the rounded corner
        Assert.Equal(Blue, full.GetPixel(10, 10));
        Assert.Equal((100, 50), (small.Width, small.Height));
        // The small render is 100×50. With radius 0, the pixel just inside the icon's scaled
        // corner stays red.
        Assert.Equal(Red, small.GetPixel(36, 18));      // square corner kept
    }

    // ── 规则：拉伸段 / 内边距夹取、目标尺寸、初始段 ──

    [Theory]
    [InlineData(0, 100, 100, 1, 99)]   // kept off the outermost pixel on each side
    [InlineData(60, 40, 100, 60, 61)]  // an inverted segment keeps one pixel
    [InlineData(0, 5, 2, 0, 2)]        // too short for a fixed edge: 0..total
    public void ClampSegsKeepsSegmentsInside(int a, int b, int total, int ea, int eb)
    {
        var segs = new List<StretchSegment> { new() { A = a, B = b } };

        // Worked cases: [0,100) in 100 becomes [1,99); the inverted [60,40) becomes [60,61); in a
        // length of 2, [0,5) becomes [0,2).
        RustApi.ClampSegs(segs, total);

        Assert.Equal((ea, eb), (segs[0].A, segs[0].B));
    }

    [Fact]
    public void ClampPadLeavesAContentPixel()
    {
        var p = new ContentPadding { Left = 80, Right = 50, Top = -3, Bottom = 4 };

        // Right is cut so that one content pixel remains: 100 − 80 − 1 = 19. The negative Top
        // becomes 0, and Bottom 4 already fits within 10.
        RustApi.ClampPad(p, 100, 10);

        Assert.Equal((80, 19, 0, 4), (p.Left, p.Right, p.Top, p.Bottom));
    }

    [Theory]
    [InlineData(0, 60, 125)]   // long: height × mult
    [InlineData(1, 150, 50)]   // wide: width × mult
    [InlineData(2, 150, 125)]  // proportional
    public void TargetSizeFollowsTheMode(int mode, int ew, int eh)
    {
        // A 60×50 base with factor 2.5: mode 0 scales only the height (50 to 125), mode 1 only the
        // width (60 to 150), and mode 2 both.
        Assert.Equal((ew, eh), RustApi.TargetSize(60, 50, mode, 2.5));
    }

    [Fact]
    public void InitSegmentIsTheMiddleHalf()
    {
        // The middle half of 200 is [50,150). A length of 1 still gives the one-pixel segment
        // [0,1).
        Assert.Equal((50, 150), RustApi.InitSegment(200));
        Assert.Equal((0, 1), RustApi.InitSegment(1));
    }
}
