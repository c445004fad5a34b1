/*
 * Cuts a section of video: the core resolves the clip window and builds the ffmpeg arguments, then
 * Ffmpeg.Run executes them. Resolve comes first, because its Clip supplies the start, end and
 * length that Cut needs.
 */
using System.IO;
using System.Threading;

namespace JallaVo.Core;

/// <summary>
/// 视频剪辑引擎（Windows）：剪辑窗口与 ffmpeg 参数由 core 算定，交给 Ffmpeg 执行。
/// </summary>
internal static class VideoClip
{
    public const int ModeTime = 0;
    public const int ModeFrame = 1;

    /// <summary>把用户输入解析成钉死的剪辑窗口（帧边界由 core 算定）。</summary>
    public static Clip? Resolve(int mode, double a, double b, double duration,
                                double fps, int total, out string? error)
    {
        // A null range means the input was rejected and error holds the reason.
        var range = RustApi.ClipRange(mode, a, b, duration, fps, total, out error);
        return range.HasValue ? new Clip(range.Value.Start, range.Value.End, range.Value.StartFrame, range.Value.EndFrame) : null;
    }

    /// <summary>执行剪辑（阻塞；在后台线程调用）。</summary>
    public static void Cut(string input, Clip clip, bool hasAudio, string outPath,
                           Action<double>? progress = null, CancellationToken ct = default)
    {
        var exe = Ffmpeg.FfmpegPath ?? throw new InvalidOperationException(Ffmpeg.MissingHint);
        var args = RustApi.ClipArgs(input, clip.Start, clip.End, hasAudio, outPath);
        if (args.Length == 0) throw RustApi.CoreMissing("vc_encode_args");
        var total = clip.Seconds;
        // Progress is output time divided by clip length, clamped to 0..1, so 15 s into a 60 s
        // clip reports 0.25. A zero-length clip reports no progress, and the run is limited to 20
        // minutes.
        var result = Ffmpeg.Run(exe, args, TimeSpan.FromMinutes(20), ct, null, line =>
        {
            if (progress == null || total <= 0) return;
            var seconds = Ffmpeg.ParseProgressSeconds(line);
            if (seconds != null) progress(Math.Clamp(seconds.Value / total, 0, 1));
        });
        // A canceled run throws here, before the cleanup below.
        if (result.Canceled) throw new OperationCanceledException(ct);
        if (!result.Ok)
        {
            // Errors while deleting the partial file are ignored, so the ffmpeg error text is what
            // surfaces.
            try { if (File.Exists(outPath)) File.Delete(outPath); } catch { }
            throw new InvalidOperationException("剪辑失败：" + result.ErrorText);
        }
        // A successful exit still counts as a failure if the file is missing or empty.
        if (!File.Exists(outPath) || new FileInfo(outPath).Length == 0)
            throw new InvalidOperationException("剪辑失败：没有产生输出文件");
    }

    /// <summary>
    /// 解析出的剪辑窗口（秒）及起止帧号。
    /// </summary>
    public sealed record Clip(double Start, double End, ulong StartFrame, ulong EndFrame)
    {
        /// <summary>
        /// A reversed window yields 0 instead of a negative length.
        /// </summary>
        public double Seconds => Math.Max(0, End - Start);
        /// <summary>预期输出帧数（StartFrame..=EndFrame）。</summary>
        public ulong Frames => EndFrame >= StartFrame ? EndFrame - StartFrame + 1 : 0;
    }
}
