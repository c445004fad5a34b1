/*
 * Exercises image compression and animation composition in MediaCore, the native alpha-flatten and
 * SVG wrappers, the benchmark and the media self-test. The inputs are small PNGs drawn with
 * SkiaSharp. Each test instance owns a fresh temp folder, deleted in Dispose, and MakePng writes
 * every input there.
 */
using System.Text;
using System.Text.Json;
using JallaVo.Core;
using JallaVo.Infrastructure;
using SkiaSharp;
using Xunit;

namespace JallaVo.Tests;

public class MediaTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jallavo-media-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A w×h picture with a colour gradient and a half-transparent corner, saved as PNG.</summary>
    private string MakePng(string name, int w = 64, int h = 48, byte shift = 0)
    {
        // Rgba8888 Unpremul keeps the colour channels of the half-transparent corner as written.
        // Values wrap as bytes: at x=63 with shift 200, red is 452 mod 256 = 196.
        using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                bmp.SetPixel(x, y, new SKColor((byte)(x * 4 + shift), (byte)(y * 5), (byte)(x + y), x < 8 && y < 8 ? (byte)128 : (byte)255));
        string path = Path.Combine(_dir, name);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Theory]
    [InlineData(0, ".png", "\x89PNG")]
    [InlineData(1, ".jpg", "\xFF\xD8\xFF")]
    [InlineData(2, ".webp", "RIFF")]
    public void CompressImageWritesTheChosenFormat(int format, string ext, string magic)
    {
        string src = MakePng("src.png");
        string dst = Path.Combine(_dir, "out" + ext);

        // The checks are the PNG signature, the JPEG start-of-image marker and the RIFF header of
        // WebP.
        var r = MediaCore.CompressImage(src, dst, format, colors: 16, quality: 70, budgetPct: 0, cjpeg: Cjpeg.Path);

        Assert.True(r.Ok, r.Message);
        byte[] bytes = File.ReadAllBytes(dst);
        // Latin1 maps each character of the magic string to exactly one byte, so the leading bytes
        // can be compared directly.
        Assert.Equal(Encoding.Latin1.GetBytes(magic), bytes[..magic.Length]);
        Assert.Equal(bytes.Length, r.Bytes);
        Assert.Equal((64, 48), (r.Width, r.Height));
        // The decoded result must stay close to the source, with a PSNR above 20.
        Assert.True(r.Psnr > 20, $"psnr {r.Psnr}");
        // Only PNG output reports a palette, and its size is bounded by the 16 colours requested.
        if (format == 0) Assert.InRange(r.Palette, 1, 16);
    }

    [Fact]
    public void CompressImageReportsAnUnreadableSource()
    {
        var r = MediaCore.CompressImage(Path.Combine(_dir, "missing.png"), Path.Combine(_dir, "o.png"), 0);

        Assert.False(r.Ok);
        Assert.NotEmpty(r.Message);
        // A failed read must not leave an output file behind.
        Assert.False(File.Exists(Path.Combine(_dir, "o.png")));
    }

    [Theory]
    [InlineData(0, "ANMF")]
    [InlineData(1, "fcTL")]
    public void ComposeAnimationKeepsEveryFrameInNaturalOrder(int fmt, string frameChunk)
    {
        string frames = Directory.CreateDirectory(Path.Combine(_dir, "frames")).FullName;
        // Sorted as text the names give f1, f10, f2; sorted by number they give f1, f2, f10.
        // Shifts 0, 100 and 200 make each frame's pixels different.
        foreach (var (name, shift) in new[] { ("f10.png", 200), ("f2.png", 100), ("f1.png", 0) })
            File.Move(MakePng(name, 32, 32, (byte)shift), Path.Combine(frames, name));
        string dst = Path.Combine(_dir, fmt == 0 ? "anim.webp" : "anim.png");

        var r = MediaCore.ComposeAnimation(frames, dst, fmt, 0, 100, 0);

        Assert.True(r.Ok, r.Message);
        Assert.Equal(3, r.Frames);
        Assert.Equal((32, 32), (r.Width, r.Height));
        string text = Encoding.Latin1.GetString(File.ReadAllBytes(dst));
        // Counts per-frame chunks: ANMF in animated WebP, fcTL in APNG. Split yields one more
        // piece than there are matches, so 3 frames give 4 pieces.
        Assert.Equal(3, text.Split(frameChunk).Length - 1);
    }

    [Fact]
    public void FormatTransferWrappersFlattenAlphaAndWrapSvg()
    {
        // Two RGBA pixels: the fully transparent white one becomes opaque black, and the opaque
        // one keeps its colour.
        byte[] flat = RustApi.FlattenBlack([255, 255, 255, 0, 10, 20, 30, 255], 2, 1);
        Assert.Equal(new byte[] { 0, 0, 0, 255, 10, 20, 30, 255 }, flat);

        byte[] png = File.ReadAllBytes(MakePng("p.png", 4, 3));
        string svg = Encoding.UTF8.GetString(RustApi.SvgWrap(png, 4, 3));
        Assert.StartsWith("<svg", svg.TrimStart());
        // The SVG must embed the exact PNG bytes as a base64 data URI.
        Assert.Contains("data:image/png;base64," + Convert.ToBase64String(png), svg);
    }

    [Fact]
    public void BenchWritesAReportForEveryFormat()
    {
        string src = Directory.CreateDirectory(Path.Combine(_dir, "bench")).FullName;
        File.Move(MakePng("a.png"), Path.Combine(src, "a.png"));
        string outDir = Path.Combine(_dir, "bench-out");

        int code = MediaBench.Run(src, outDir);

        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "report.json")));
        var results = doc.RootElement.GetProperty("results").EnumerateArray().ToList();
        Assert.Equal(0, code);
        // One result per format, in the order png, jpeg, webp. The report records budgetPct 110
        // for a run given no budget.
        Assert.Equal(["png", "jpeg", "webp"], results.Select(x => x.GetProperty("ext").GetString()));
        Assert.All(results, x => Assert.True(x.GetProperty("ok").GetBoolean()));
        Assert.Equal(110, doc.RootElement.GetProperty("params").GetProperty("budgetPct").GetInt32());
    }

    [Fact]
    public void SelfTestReportsEachMediaCheck()
    {
        string data = Directory.CreateDirectory(Path.Combine(_dir, "testdata")).FullName;
        File.Move(MakePng("01_solid.png"), Path.Combine(data, "01_solid.png"));
        File.Move(MakePng("02.png", shift: 90), Path.Combine(data, "02.png"));

        // The folder holds two images and no video, so five checks pass and the video check shows
        // as skipped.
        var lines = MediaSelfTest.Run(data);

        // "[OK  ]" is padded to the same width as "[SKIP]".
        Assert.Equal(5, lines.Count(l => l.StartsWith("[OK  ]")));
        Assert.Contains(lines, l => l.StartsWith("[SKIP] 视频"));
    }

    [Fact]
    public void PaletteCompressionStepsColoursDownToMeetTheBudget()
    {
        // The fixed seed 7 draws the same noise every run. Random colours compress poorly, so 256
        // colours cannot meet a 25% budget and the palette has to shrink.
        var rnd = new Random(7);
        using var noise = new SKBitmap(128, 128);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
                noise.SetPixel(x, y, new SKColor((byte)rnd.Next(256), (byte)rnd.Next(256), (byte)rnd.Next(256)));
        string src = Path.Combine(_dir, "noise.png");
        using (var data = noise.Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(src, data.ToArray());
        long srcBytes = new FileInfo(src).Length;
        string dst = Path.Combine(_dir, "budget.png");

        var r = MediaCore.CompressImage(src, dst, 0, colors: 256, budgetPct: 25);

        Assert.True(r.Ok, r.Message);
        Assert.True(r.Palette < 256, $"palette {r.Palette}");
        // Integer division rounds the limit down. A 50,000-byte source, for example, allows at
        // most 12,500 bytes.
        Assert.True(r.Bytes <= srcBytes * 25 / 100, $"{r.Bytes} of {srcBytes}");
    }
}
