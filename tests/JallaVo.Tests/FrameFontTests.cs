/*
 * Covers frame-sequence handling and building a font from glyph images. FramePlay.Build sorts
 * image paths into frames by the number in their names, and RustApi.AnalyzeFrames and the playback
 * helpers work on those numbers and indices. FramePlay.SaveAll copies an edited list out under new
 * sequential names. MakeFile writes each file's own name as its content, so reading a saved copy
 * shows which frame it came from. PngToTtf.Build traces ink from images into a TrueType font and
 * reports the images it skipped.
 */
using JallaVo.Core;
using SkiaSharp;
using Xunit;

namespace JallaVo.Tests;

public class FrameFontTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jallavo-framefont-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A file in the temp dir whose bytes name it, so a copy can be traced back to its source.</summary>
    private string MakeFile(string name)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, name);
        return path;
    }

    /// <summary>A 40×40 glyph image: draw paints the ink on a transparent or an opaque white canvas.</summary>
    private string MakeGlyph(string name, bool opaque, Action<SKCanvas, SKPaint> draw, SKEncodedImageFormat format = SKEncodedImageFormat.Png)
    {
        using var bmp = new SKBitmap(new SKImageInfo(40, 40, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using (var canvas = new SKCanvas(bmp))
        using (var paint = new SKPaint { Color = SKColors.Black })
        {
            canvas.Clear(opaque ? SKColors.White : SKColors.Transparent);
            draw(canvas, paint);
        }
        string path = Path.Combine(_dir, name);
        using var data = bmp.Encode(format, 95);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void BuildOrdersANumberedSequenceAndReportsItsGaps()
    {
        var paths = new[] { "walk_0005.png", "cover.png", "walk_0001.png", "walk_0007.png", "walk_0002.png" }
            .Select(MakeFile).ToArray();

        // Numbered frames come first in numeric order; cover.png has no number, so it goes last
        // with FramePlay.Unnumbered.
        var (frames, _) = FramePlay.Build(paths);
        var stats = RustApi.AnalyzeFrames(frames.Select(f => f.Number).ToList());

        Assert.Equal(new[] { "walk_0001.png", "walk_0002.png", "walk_0005.png", "walk_0007.png", "cover.png" },
            frames.Select(f => f.Name));
        Assert.Equal(new[] { 1, 2, 5, 7, FramePlay.Unnumbered }, frames.Select(f => f.Number));
        Assert.Equal(Path.Combine(_dir, "cover.png"), frames[4].Path);
        // Numbers 1, 2, 5 and 7 miss 3, 4 and 6: three numbers in all, in two gaps.
        Assert.Equal((1, 7, 3, 1), (stats.Min, stats.Max, stats.Missing, stats.Unnumbered));
        // FrameGap(2, 5, 2) means two numbers are missing between 2 and 5.
        Assert.Equal(new[] { new RustApi.FrameGap(2, 5, 2), new RustApi.FrameGap(5, 7, 1) }, stats.Gaps);
        // FormatGaps pads to 3 digits, writes a run as first~last and separates gaps with 、.
        Assert.Equal("003~004、006", FramePlay.FormatGaps(stats.Gaps, 3));
    }

    [Fact]
    public void StatsCountInsertedFramesNeitherAsUnnumberedNorAsGaps()
    {
        // Inserted sits between 1 and 2 yet adds no gap, and only the real Unnumbered entry is
        // counted; 2 to 4 still misses 3.
        var stats = RustApi.AnalyzeFrames(new[] { 1, FramePlay.Inserted, 2, FramePlay.Unnumbered, 4 });

        Assert.Equal(1, stats.Unnumbered);
        Assert.Equal(new[] { new RustApi.FrameGap(2, 4, 1) }, stats.Gaps);
    }

    [Fact]
    public void PlaybackStepsSeeksAndCountsShownFrames()
    {
        // From 3, a step of 5 reaches 8. Past the end of 24 frames, looping play wraps to 0 and
        // non-looping play returns -1.
        Assert.Equal(8, RustApi.NextFrame(3, 24, 5, loop: false));
        Assert.Equal(0, RustApi.NextFrame(23, 24, 1, loop: true));
        Assert.Equal(-1, RustApi.NextFrame(23, 24, 1, loop: false));
        Assert.Equal(8, RustApi.StepFrame(3, 24, 5, 1));
        // StepFrame clamps instead of wrapping: 3 − 5 stops at 0, and 22 + 5 stops at the last
        // index, 23.
        Assert.Equal(0, RustApi.StepFrame(3, 24, 5, -1));
        Assert.Equal(23, RustApi.StepFrame(22, 24, 5, 1));
        // With 11 frames, 50 maps to index 5, and 130 clamps to the last index, 10.
        Assert.Equal(5, RustApi.SeekFrame(50, 11));
        Assert.Equal(10, RustApi.SeekFrame(130, 11));
        // At step 5, index 20 is shown frame 4 (20 / 5) of 5 (24 / 5 rounded up).
        Assert.Equal((4, 5), RustApi.ShownFrame(20, 24, 5));
    }

    [Fact]
    public void SaveAllRenumbersTheEditedSequenceFromZero()
    {
        var (frames, _) = FramePlay.Build(new[] { "a_01.png", "a_02.png", "a_03.png" }.Select(MakeFile).ToList());
        // After extra.jpg is inserted at 1 and a_02 is removed, the list is a_01, extra, a_03.
        frames.InsertRange(1, FramePlay.BuildInserted(new[] { MakeFile("extra.jpg") }));
        frames.RemoveAt(2);
        // NamingRule on a_01.png keeps the prefix a_ and two digits.
        var (prefix, pad, _) = FramePlay.NamingRule(frames[0].Name, frames.Count);
        var outDir = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;

        int saved = FramePlay.SaveAll(frames, outDir, prefix, pad, out int failed, out string? firstError);

        Assert.Equal((3, 0, null), (saved, failed, firstError));
        // Numbering restarts at 0 and each copy keeps its own extension, so extra.jpg becomes
        // a_01.jpg.
        Assert.Equal(new[] { "a_00.png", "a_01.jpg", "a_02.png" },
            Directory.GetFiles(outDir).Select(Path.GetFileName).Order());
        Assert.Equal(new[] { "a_01.png", "extra.jpg", "a_03.png" },
            new[] { "a_00.png", "a_01.jpg", "a_02.png" }.Select(n => File.ReadAllText(Path.Combine(outDir, n))));
    }

    [Fact]
    public void SaveAllIntoTheFramesOwnFolderReadsEveryFrameBeforeWriting()
    {
        var (frames, _) = FramePlay.Build(new[] { "s_0.png", "s_1.png", "s_2.png" }.Select(MakeFile).ToList());
        frames.InsertRange(0, FramePlay.BuildInserted(new[] { MakeFile("x.png") }));

        // The output names s_0..s_3 overlap the sources s_0..s_2. The expected contents show that
        // each original still reaches its new slot, so no source may be overwritten before it is
        // read.
        int saved = FramePlay.SaveAll(frames, _dir, "s_", 1, out int failed, out _);

        Assert.Equal((4, 0), (saved, failed));
        Assert.Equal(new[] { "x.png", "s_0.png", "s_1.png", "s_2.png" },
            Enumerable.Range(0, 4).Select(i => File.ReadAllText(Path.Combine(_dir, $"s_{i}.png"))));
    }

    [Fact]
    public void SaveAllCountsAFrameThatCannotBeCopied()
    {
        // f2.png is only a path; no file is written for it, so its copy fails.
        var (frames, _) = FramePlay.Build(new[] { MakeFile("f1.png"), Path.Combine(_dir, "f2.png") });

        int saved = FramePlay.SaveAll(frames, _dir, "s", 2, out int failed, out string? firstError);

        Assert.Equal((1, 1), (saved, failed));
        // The first error starts with the failing frame's name.
        Assert.StartsWith("f2.png", firstError);
    }

    [Theory]
    [InlineData("walk_0003.png", 24, "walk_", 4)]
    [InlineData("walk_3.png", 120, "walk_", 3)]
    [InlineData("hero.png", 24, "hero_", 2)]
    public void NamingRuleKeepsThePrefixAndWidensThePad(string name, int count, string prefix, int pad)
    {
        // walk_0003 keeps its 4-digit pad. walk_3 widens to 3 digits for 120 frames. hero.png has
        // no number, so it gets the prefix hero_ with 2 digits for 24 frames.
        var (n, p, _) = FramePlay.NamingRule(name, count);

        Assert.Equal((prefix, pad), (n, p));
    }

    [Fact]
    public void BuildTracesGlyphImagesIntoAFontThatMapsThem()
    {
        var items = new List<PngToTtf.Item>
        {
            new() { Char = 'O', Name = "O.png", Path = MakeGlyph("O.png", false, (c, p) =>
            {
                p.Style = SKPaintStyle.Stroke;
                p.StrokeWidth = 6;
                c.DrawRect(8, 8, 24, 24, p);
            }) },
            new() { Char = 'I', Name = "I.jpg", Path = MakeGlyph("I.jpg", true, (c, p) => c.DrawRect(16, 4, 8, 32, p), SKEncodedImageFormat.Jpeg) },
        };

        var result = PngToTtf.Build(items, new PngToTtf.Options { Family = "Test Glyphs" });

        Assert.Equal(2, result.Used);
        Assert.Empty(result.Missed);
        using var typeface = SKTypeface.FromData(SKData.CreateCopy(result.Ttf));
        Assert.NotNull(typeface);
        Assert.Equal("Test Glyphs", typeface.FamilyName);
        // Glyph id 0 is a TrueType font's missing-glyph slot, so non-zero ids mean both characters
        // are mapped.
        var ids = typeface.GetGlyphs("OI");
        Assert.All(ids, id => Assert.NotEqual(0, id));
        using var font = new SKFont(typeface, 100);
        using var ring = font.GetGlyphPath(ids[0]);
        using var bar = font.GetGlyphPath(ids[1]);
        // Glyph outlines place ink above the baseline at negative y. The test expects (20, −30)
        // inside the O and (50, −30) outside it, which a filled shape would fail.
        Assert.True(ring.Contains(20, -30) && !ring.Contains(50, -30), "the O keeps its hole");
        Assert.True(bar.Bounds.Width < bar.Bounds.Height / 3, $"the I is a tall bar: {bar.Bounds}");
    }

    [Theory]
    [InlineData("blank")]
    [InlineData("speck")]
    [InlineData("light")]
    public void BuildSkipsImagesWithNoInkOverTheLimits(string kind)
    {
        // Each variant leaves B without enough ink: nothing drawn, a single pixel, or light grey
        // on opaque white.
        Action<SKCanvas, SKPaint> draw = kind switch
        {
            "speck" => (c, p) => c.DrawRect(10, 10, 1, 1, p),
            "light" => (c, p) => { p.Color = new SKColor(200, 200, 200); c.DrawRect(5, 5, 30, 30, p); },
            _ => (_, _) => { },
        };
        var items = new List<PngToTtf.Item>
        {
            new() { Char = 'A', Name = "A.png", Path = MakeGlyph("A.png", false, (c, p) => c.DrawRect(10, 10, 20, 20, p)) },
            new() { Char = 'B', Name = "B.png", Path = MakeGlyph("B.png", kind == "light", draw) },
        };

        var result = PngToTtf.Build(items, new PngToTtf.Options());

        // A still yields a glyph, and the skipped image is reported by name in Missed.
        Assert.Equal(1, result.Used);
        Assert.Equal(new[] { "B.png" }, result.Missed);
    }

    [Fact]
    public void BuildRefusesWhenNoGlyphIsLeft()
    {
        var items = new List<PngToTtf.Item> { new() { Char = 'A', Name = "A.png", Path = Path.Combine(_dir, "none.png") } };

        // A path with no file behind it leaves no glyph, and Build throws instead of returning an
        // empty font.
        var ex = Assert.Throws<InvalidOperationException>(() => PngToTtf.Build(items, new PngToTtf.Options()));
        Assert.Contains("没有描出任何字形", ex.Message);
    }
}
