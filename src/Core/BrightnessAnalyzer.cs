using System.IO;
using System.Runtime.CompilerServices;
using SkiaSharp;

namespace JallaVo.Core;

/// <summary>一张图的亮度分析结果；两个占比为百分数，Error 非空表示失败（此时其余字段无意义）。</summary>
internal sealed class BrightnessResult
{
    public string Error { get; init; } = "";
    public int Average { get; init; }
    public double BrightRatio { get; init; }
    public double NonBlackRatio { get; init; }
    /// <summary>256 级亮度直方图。</summary>
    public int[] Histogram { get; init; } = new int[256];
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
}

/// <summary>背景亮度分析：SkiaSharp 解码，统计走 Rust 核心（ib_analyze）。失败写进 Error，不抛出。</summary>
internal static class BrightnessAnalyzer
{
    /// <param name="circle">只统计图片中心的最大内切圆。</param>
    public static BrightnessResult Analyze(string path, bool circle)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec == null) return AnalyzeWpf(path, circle);
            var info = codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Unpremul);
            using var bmp = SKBitmap.Decode(codec, info);
            if (bmp == null) return Fail("无法解码 " + Path.GetFileName(path));
            return RustApi.AnalyzeBrightness(bmp.GetPixelSpan().ToArray(), bmp.Width, bmp.Height, circle)
                ?? Fail("亮度分析核心缺失，或没有可统计的像素");
        }
        catch (Exception ex)
        {
            return Fail("分析失败：" + ex.Message);
        }
    }

    /// <summary>SkiaSharp 解不了的格式（如页面列出的 TIFF）交给 WPF 解码；单独成方法，没有 WPF 的环境只在走到这里时才失败。</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static BrightnessResult AnalyzeWpf(string path, bool circle)
    {
        var src = PixelIo.Decode(path);
        if (src == null) return Fail("无法解码 " + Path.GetFileName(path));
        var bgra = PixelIo.StraightBgra(src, out int w, out int h);
        return RustApi.AnalyzeBrightness(bgra, w, h, circle) ?? Fail("亮度分析核心缺失，或没有可统计的像素");
    }

    private static BrightnessResult Fail(string message) => new() { Error = message };
}
