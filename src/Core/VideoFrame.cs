/*
 * Picks frame time points through the core and saves each one as an image with ffmpeg. Plan passes
 * the mode, its three parameters, the duration, fps, frame total and the current clock ticks to
 * RustApi.VideoFramePlan, then wraps each returned (time, index) pair in a Pick. ExtractTo handles
 * one Pick at a time. It gets the file name and ffmpeg arguments from the core and runs ffmpeg.
 * When the run succeeds but writes no image, it moves the time back 50 ms and tries again, up to
 * six attempts. A failed decode or a cancellation ends the loop at once.
 */
using System.IO;

namespace JallaVo.Core;

/// <summary>
/// 按时间点抽取视频帧：单帧 / 范围 / 序号 / 随机 / 等分 / 全部 六种挑帧方式，
/// 挑帧逻辑全部走 Rust 核心；ffmpeg 只负责一次次解码。
/// </summary>
internal static class VideoFrame
{
    public const int ModeSingle = 0;  // 单个时间点
    public const int ModeRange = 1;   // 范围内每帧
    public const int ModeNumber = 2;  // 指定帧序号
    public const int ModeRandom = 3;  // 范围内随机多帧
    public const int ModeEven = 4;    // 范围内等分多帧
    public const int ModeAll = 5;     // 每一帧

    /// <summary>一次挑帧的结果：时间点（秒）+ 帧编号。</summary>
    public sealed record Pick(double Time, ulong Index);

    /// <summary>挑帧（Rust 核心）。</summary>
    public static List<Pick> Plan(int mode, double p1, double p2, double p3,
        double duration, double fps, int total, out string? error)
    {
        var raw = RustApi.VideoFramePlan(mode, p1, p2, p3, duration, fps, total,
            (ulong)DateTime.Now.Ticks, out error);
        // Capacity is preset to the core's count because every raw pair becomes exactly one Pick.
        var result = new List<Pick>(raw.Count);
        foreach (var (t, idx) in raw)
        {
            result.Add(new Pick(t, idx));
        }

        return result;
    }

    /// <summary>抽帧到 dir，文件名走 Rust 核心。
    /// 没有产生画面时时间点每次往前退 50ms 重试，最多 6 次。
    /// 返回保存后的完整文件路径（重名由 ExportTarget.UniqueFilePath 处理）。</summary>
    public static string ExtractTo(string input, Pick pick, string format, int quality,
        string dir, string videoName, CancellationToken ct = default)
    {
        var ffmpeg = Ffmpeg.FfmpegPath ?? throw new InvalidOperationException(Ffmpeg.MissingHint);
        // CreateDirectory does nothing if the folder already exists, so repeated extractions into
        // one folder are fine.
        Directory.CreateDirectory(dir);
        // t is the working time that moves back on each retry; pick.Time stays unchanged for the
        // error messages.
        var t = pick.Time;
        for (var attempt = 0; attempt < 6; attempt++)
        {
            // 每次按当前时间点重新生成文件名（编号不变）
            var name = RustApi.FrameFileName(videoName, t, pick.Index, format);
            var path = ExportTarget.UniqueFilePath(dir, name);
            var args = RustApi.FrameArgs(input, t, format, quality, path);
            if (args.Length == 0)
            {
                throw RustApi.CoreMissing("vf_frame_args");
            }

            var run = Ffmpeg.Run(ffmpeg, args, TimeSpan.FromSeconds(120), ct: ct);
            if (run.Canceled)
            {
                throw new OperationCanceledException(ct);
            }

            // Success needs a clean exit and a non-empty file; a clean exit with no picture falls
            // through to the retry.
            if (run.Ok && File.Exists(path) && new FileInfo(path).Length > 0)
            {
                return path;
            }

            // The empty or partial file is removed before deciding whether to retry or throw.
            TryDelete(path);
            // 真正的解码失败（非画面问题）直接抛出，不浪费重试
            if (!run.Ok)
            {
                throw new InvalidOperationException($"第 {pick.Index} 帧（{pick.Time:0.###}s）抽帧失败：{run.ErrorText}");
            }

            // At 0 s there is no earlier time to try, so the loop stops before its six attempts
            // are used up.
            if (t <= 0)
            {
                break;
            }

            // Example: a pick at 10.12 s is tried at 10.12, 10.07, 10.02, 9.97, 9.92 and 9.87; a
            // pick at 0.08 s is tried at 0.08, 0.03 and 0, then stops.
            t = Math.Max(0, t - 0.05);
        }

        throw new InvalidOperationException(
            $"第 {pick.Index} 帧（{pick.Time:0.###}s）没有可用的画面，可能超出了视频最后一帧");
    }

    /// <summary>
    /// Only I/O and access errors are ignored; any other exception still propagates.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>抽帧输出格式。</summary>
    public static readonly string[] Formats = ["png", "jpeg", "webp"];
}
