/*
 * Lengthens a video by holding one frame as a still picture for a set time at an insertion point.
 * Resolve sends the user's values to RustApi.ExtendPlan and copies the returned values into a
 * Plan, or returns null with the core's error text. Extend needs that Plan. It grabs the frame at
 * Plan.FrameTime through GrabFrame, writes it to a temp PNG and builds the ffmpeg arguments from
 * the core using that file. It then runs ffmpeg, reporting progress against Plan.NewDuration. The
 * temp PNG is deleted in finally whether the run succeeds, fails or is canceled.
 */
using System.IO;

namespace JallaVo.Core;

/// <summary>
/// 视频延长：抽取一帧作为固定帧画面，在插入点插入一段静止画面（命令在 Rust 核心 vw_extend_args）。
/// </summary>
internal static class VideoWider
{
    /// <summary>一次延长的计划：取帧时间、插入时间/帧、延长秒数/帧数、新总时长/总帧数。</summary>
    public sealed record Plan(double FrameTime, double InsertTime, ulong InsertFrame,
        double ExtendSecs, ulong ExtendFrames, double NewDuration, ulong NewFrames);

    /// <summary>计算本次处理的各时间点与延长长度（Rust 核心 vw_resolve）。返回 null 表示输入非法，error 给原因。</summary>
    public static Plan? Resolve(bool byFrames, double frameTime, double insertTime,
        double extendValue, double duration, double fps, int totalFrames, out string? error)
    {
        var r = RustApi.ExtendPlan(byFrames, frameTime, insertTime, extendValue,
            duration, fps, totalFrames, out error);
        // The core returns a nullable value, so r.Value is read only after the null check.
        return r == null ? null : new Plan(r.Value.FrameTime, r.Value.InsertTime, r.Value.InsertFrame,
            r.Value.ExtendSecs, r.Value.ExtendFrames, r.Value.NewDuration, r.Value.NewFrames);
    }

    /// <summary>截取视频第 <paramref name="time"/> 秒的一帧（PNG 字节）；取不到时依次往前退半帧、一帧再试，都取不到返回 null。</summary>
    public static byte[]? GrabFrame(string input, double time, double fps)
    {
        // step is one frame's length, or 0.04 s when fps is unknown; e.g. at 30 fps and time 5.0,
        // the tries are 5.0, about 4.983 and about 4.967.
        var step = fps > 0 ? 1.0 / fps : 0.04;
        // Math.Max keeps every try at 0 or later, so a request at time 0 tries 0 three times.
        foreach (var t in new[] { time, Math.Max(0, time - step / 2), Math.Max(0, time - step) })
        {
            // Each try is a separate ffmpeg run; GrabCoverAt returns null for any failure, so the
            // loop just moves on.
            var png = VideoInfoCore.GrabCoverAt(input, t);
            if (png != null)
            {
                return png;
            }
        }

        return null;
    }

    /// <summary>生成延长后的视频：先把固定帧存成临时 PNG，再交给 ffmpeg；进度按新总时长计算。</summary>
    public static void Extend(string input, Plan plan, bool byFrames, double extendValue,
        double duration, double fps, int totalFrames, string outPath,
        Action<double>? progress = null, CancellationToken ct = default)
    {
        var ffmpeg = Ffmpeg.FfmpegPath ?? throw new InvalidOperationException(Ffmpeg.MissingHint);
        // Getting the frame first means a bad FrameTime fails before any temp file or long ffmpeg
        // run exists.
        var png = GrabFrame(input, plan.FrameTime, fps)
                  ?? throw new InvalidOperationException("抽不出固定帧画面（这个时间点没有可解码的画面）");
        var tmp = Path.Combine(Path.GetTempPath(), $"rustlab-wider-{Guid.NewGuid():N}.png");
        try
        {
            File.WriteAllBytes(tmp, png);

            // ExtendArgs gets the raw byFrames, extendValue, duration, fps and totalFrames rather
            // than the Plan's resolved lengths, so these need to be the values the Plan was
            // resolved from.
            var args = RustApi.ExtendArgs(input, tmp, outPath, byFrames,
                plan.FrameTime, plan.InsertTime, extendValue, duration, fps, totalFrames);
            if (args.Length == 0)
            {
                throw RustApi.CoreMissing("vw_extend_args");
            }

            // Allows up to 30 minutes for the ffmpeg run and passes the token through for
            // cancellation.
            var run = Ffmpeg.Run(ffmpeg, args, TimeSpan.FromMinutes(30), ct,
                onStdoutLine: line =>
                {
                    // Progress is skipped when no one listens or when the plan's new duration is
                    // not positive, which would make the division meaningless.
                    if (progress == null || plan.NewDuration <= 0)
                    {
                        return;
                    }

                    var seconds = Ffmpeg.ParseProgressSeconds(line);
                    if (seconds != null)
                    {
                        // Seconds over total seconds, clamped to 0..1; e.g. 15 s into a 20 s result
                        // reports 0.75.
                        progress(Math.Clamp(seconds.Value / plan.NewDuration, 0, 1));
                    }
                });

            // Checked before Ok so cancellation is reported as such and not as a generation error.
            if (run.Canceled)
            {
                throw new OperationCanceledException(ct);
            }

            if (!run.Ok)
            {
                // The partial output is removed before throwing, so a failed run leaves no
                // truncated video behind.
                TryDelete(outPath);
                throw new InvalidOperationException("生成失败：" + run.ErrorText);
            }

            if (!File.Exists(outPath) || new FileInfo(outPath).Length == 0)
            {
                throw new InvalidOperationException("生成失败：没有产生输出文件");
            }
        }
        finally
        {
            TryDelete(tmp);
        }
    }

    /// <summary>
    /// Only I/O and access errors are ignored; any other exception propagates.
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
}
