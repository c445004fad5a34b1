using System;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace JallaVo.Core;

/// <summary>
/// 给图标加背景：图标按大小百分比居中叠到背景图上，按圆角百分比裁成圆角；摆法由 Rust 核心给出。
/// </summary>
internal static class AddToBg
{
    internal sealed class Options
    {
        /// <summary>圆角：图标短边一半的百分比，100 为圆 / 胶囊。</summary>
        public int RadiusPercent { get; init; } = 100;

        /// <summary>图标长边占背景短边的百分比。</summary>
        public int IconSizePercent { get; init; } = 60;
    }

    internal sealed class Result
    {
        public required BitmapSource Preview { get; init; }
        public required byte[] Png { get; init; }
    }

    /// <summary>等比缩到长边不超过 maxSide 的新位图（已够小时为原尺寸的副本），调用方负责释放。</summary>
    public static SKBitmap Thumb(SKBitmap src, int maxSide)
    {
        double k = Math.Min(1.0, maxSide / (double)Math.Max(src.Width, src.Height));
        int w = Math.Max(1, (int)Math.Round(src.Width * k));
        int h = Math.Max(1, (int)Math.Round(src.Height * k));
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var c = new SKCanvas(bmp);
        c.Clear(SKColors.Transparent);
        using var p = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
        c.DrawBitmap(src, SKRect.Create(0, 0, w, h), p);
        return bmp;
    }

    /// <summary>SKBitmap → 冻结的 BitmapSource（预乘 BGRA）。</summary>
    public static BitmapSource ToSource(SKBitmap bmp)
    {
        using var pm = new SKBitmap(new SKImageInfo(bmp.Width, bmp.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        bmp.CopyTo(pm);
        return BitmapTools.FromPbgra(pm.Bytes, bmp.Width, bmp.Height);
    }

    /// <summary>
    /// 图标叠到背景中央。maxSide &gt; 0 时整张按长边不超过 maxSide 缩小（预览）；0 为背景原尺寸（导出）。
    /// </summary>
    public static Result Compose(SKBitmap bg, SKBitmap icon, Options opt, int maxSide)
    {
        using var outBmp = Render(bg, icon, opt, maxSide);
        return new Result { Preview = ToSource(outBmp), Png = PixelIo.EncodePng(outBmp) };
    }

    /// <summary>Compose 的合成部分（不建 WPF 预览），返回新位图，调用方负责释放。</summary>
    internal static SKBitmap Render(SKBitmap bg, SKBitmap icon, Options opt, int maxSide)
    {
        var l = RustApi.LayoutOnBackground(bg.Width, bg.Height, icon.Width, icon.Height, opt.IconSizePercent, opt.RadiusPercent)
                ?? throw RustApi.CoreMissing("bg_layout");
        double k = maxSide > 0 ? Math.Min(1.0, maxSide / (double)Math.Max(bg.Width, bg.Height)) : 1.0;
        var outBmp = Thumb(bg, maxSide > 0 ? maxSide : int.MaxValue);
        using var c = new SKCanvas(outBmp);
        using var p = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
        var rect = SKRect.Create((float)(l.X * k), (float)(l.Y * k), (float)(l.IconW * k), (float)(l.IconH * k));
        float r = (float)(l.Radius * k);
        c.ClipRoundRect(new SKRoundRect(rect, r, r), SKClipOperation.Intersect, true);
        c.DrawBitmap(icon, rect, p);
        return outBmp;
    }
}
