namespace JallaVo.Core;

/// <summary>
/// 剩余时间估算：按像素数给出基础耗时，再乘上每类任务从实测耗时学到的修正系数；
/// 另有「已用」时钟文字和「大约还要」的中文文字。
/// </summary>
internal static class EtaModel
{
    /// <summary>Weight of one new observation in the smoothed correction factor.</summary>
    private const double Alpha = 0.3;

    private static readonly object Gate = new();
    /// <summary>Learned factor actual/base for each kind ("png", "jpeg", "webp", "anim"); 1 when unseen.</summary>
    private static readonly Dictionary<string, double> Factor = new();
    /// <summary>
    /// Factor in effect when the last estimate of each kind was given. A batch gets all its
    /// estimates before its first observation, so each observation is measured against this
    /// value, and several observations in one batch do not multiply the correction.
    /// </summary>
    private static readonly Dictionary<string, double> Issued = new();

    /// <summary>单张图片压缩的估计秒数。<paramref name="fmt"/>：0 PNG，1 JPEG，2 WebP。</summary>
    public static double ImageSeconds(long px, int fmt)
    {
        double mp = Math.Max(0, px) / 1e6;
        // Base seconds per megapixel: PNG quantises and searches the palette, JPEG is the cheapest.
        double perMp = fmt switch { 1 => 0.15, 2 => 0.4, _ => 0.6 };
        return Corrected(ImageKind(fmt), 0.05 + mp * perMp);
    }

    /// <summary>
    /// 合成动图的估计秒数。<paramref name="px"/> 为每帧像素数；<paramref name="fmt"/>：0 WebP，1 APNG；
    /// <paramref name="mode"/>：0 自动，1 无损，2 有损。
    /// </summary>
    public static double AnimSeconds(int frames, long px, int fmt, int mode)
    {
        double mp = Math.Max(0, px) / 1e6;
        double perMp = fmt == 1 ? 0.5 : 0.3;
        // Auto tries both lossless and lossy encodings for each frame.
        if (mode == 0) perMp *= 1.8;
        return Corrected("anim", 0.2 + Math.Max(1, frames) * (0.02 + mp * perMp));
    }

    /// <summary>
    /// 用实测耗时修正同类任务之后的估算：系数向 实测/估计 平滑靠拢。
    /// 非正数或非有限值忽略。
    /// </summary>
    public static void Observe(string kind, double estimate, double actual)
    {
        if (!(estimate > 0) || !(actual > 0) || double.IsInfinity(estimate) || double.IsInfinity(actual)) return;
        // One outlier (a cold start, a busy disk) can move the factor at most 5x.
        double ratio = Math.Clamp(actual / estimate, 0.2, 5);
        lock (Gate)
        {
            double cur = Factor.GetValueOrDefault(kind, 1);
            double target = Issued.GetValueOrDefault(kind, cur) * ratio;
            Factor[kind] = Math.Clamp((1 - Alpha) * cur + Alpha * target, 0.05, 20);
        }
    }

    /// <summary>「已用」时钟：m:ss，超过一小时 h:mm:ss。</summary>
    public static string Clock(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Floor(Clean(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>「大约还要」文字：不到 1 秒 / 12 秒 / 3 分 5 秒 / 1 小时 20 分。</summary>
    public static string Human(double seconds)
    {
        double s = Clean(seconds);
        if (s < 1) return "不到 1 秒";
        long total = (long)Math.Ceiling(s);
        if (total < 60) return $"{total} 秒";
        if (total < 3600) return total % 60 == 0 ? $"{total / 60} 分" : $"{total / 60} 分 {total % 60} 秒";
        long m = (total + 59) / 60;
        return m % 60 == 0 ? $"{m / 60} 小时" : $"{m / 60} 小时 {m % 60} 分";
    }

    private static string ImageKind(int fmt) => fmt switch { 1 => "jpeg", 2 => "webp", _ => "png" };

    private static double Corrected(string kind, double baseSeconds)
    {
        lock (Gate)
        {
            double f = Factor.GetValueOrDefault(kind, 1);
            Issued[kind] = f;
            return baseSeconds * f;
        }
    }

    /// <summary>NaN, infinity and negatives count as 0; the cap keeps TimeSpan in range.</summary>
    private static double Clean(double seconds) => double.IsFinite(seconds) ? Math.Clamp(seconds, 0, 1e7) : 0;
}
