using System.IO;
using System.Windows.Media;
using SkiaSharp;

namespace JallaVo.Core;

/// <summary>图片生成字体：每张字符图交给 Rust 核心描成轮廓，合成 TrueType 字体。</summary>
internal static class PngToTtf
{
    /// <summary>可用作字符图的扩展名（小写，带点）。</summary>
    public static readonly string[] Exts = { ".png", ".jpg", ".jpeg", ".bmp", ".webp" };

    /// <summary>字体参数：字体单位、上升/下降、四周留白、墨迹阈值、轮廓化简容差（像素）、最小面积（像素²）、家族名。</summary>
    public sealed class Options
    {
        public int Upm { get; init; } = 1000;
        public int Ascent { get; init; } = 800;
        public int Descent { get; init; } = -200;
        public int Margin { get; init; } = 40;
        public int Threshold { get; init; } = 128;
        public float Approx { get; init; } = 0.6f;
        public float MinArea { get; init; } = 4f;
        public string Family { get; init; } = "MyImageFont";
    }

    /// <summary>一个字符（码点）与它的图片。</summary>
    public sealed class Item
    {
        public uint Char { get; init; }
        public string Path { get; init; } = "";
        public string Name { get; init; } = "";
    }

    /// <summary>字体字节、收下的字形数、没能用上的图片名。</summary>
    public sealed record Result(byte[] Ttf, int Used, IReadOnlyList<string> Missed);

    /// <summary>逐张描字形并生成 TTF；一个字形都没有时抛 InvalidOperationException。</summary>
    public static Result Build(List<Item> items, Options opt)
    {
        var h = RustApi.FontCreate(opt.Upm, opt.Ascent, opt.Descent, opt.Margin, opt.Threshold, opt.Approx, opt.MinArea);
        if (h == IntPtr.Zero)
            throw new InvalidOperationException("字体参数无效：UPM 须大于 0，上升须高于下降");
        try
        {
            var missed = new List<string>();
            foreach (var item in items)
            {
                // 解码成非预乘 RGBA；读不了或描不出轮廓的记为跳过。
                using var codec = SKCodec.Create(item.Path);
                using var bmp = codec is null ? null
                    : SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
                if (bmp is null || RustApi.FontAdd(h, item.Char, bmp.Bytes, bmp.Width, bmp.Height) <= 0)
                    missed.Add(item.Name);
            }
            var ttf = RustApi.FontBuild(h, opt.Family)
                ?? throw new InvalidOperationException("没有描出任何字形：检查图片里是否有字（阈值、最小面积）");
            return new Result(ttf, RustApi.FontCount(h), missed);
        }
        finally
        {
            RustApi.FontFree(h);
        }
    }

    /// <summary>把字体写进临时文件夹并按家族名加载，供预览；加载不了返回 null。</summary>
    public static FontFamily? Register(byte[] ttf, string family, string tag)
    {
        try
        {
            // 每次一个新文件夹：WPF 按位置缓存字体，同一路径会一直显示旧字形。
            var dir = Directory.CreateTempSubdirectory("jallavo-font-" + tag + "-").FullName;
            var file = Path.Combine(dir, RustApi.FontFileName(family));
            File.WriteAllBytes(file, ttf);
            _ = new GlyphTypeface(new Uri(file)); // 不是可用字体时抛异常
            return new FontFamily(new Uri(dir + Path.DirectorySeparatorChar), "./#" + family);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
