/*
 * Compresses one video with ffmpeg and reports progress as it runs. Compress turns the resolution
 * choice into a scale filter through ScaleFor (any value other than 1, 2 or 3 gives an empty
 * filter and keeps the source size) and gets the rest of the argument list from MediaCore. It then
 * appends progress output and runs ffmpeg, turning each progress line into a 0..1 fraction of the
 * total duration. That total comes from the caller or, when it is zero or less, from
 * ProbeDuration, which returns 0 on any failure; a 0 only silences progress. A failed run removes
 * the partial output and throws with ffmpeg's error text; a successful run returns the output
 * file's size.
 */
using System.Globalization;
using System.IO;

namespace JallaVo.Core;

/// <summary>
/// 视频压缩的核心：码率档位、分辨率。
/// </summary>
internal static class VideoCompress
{
    /// <summary>resolution: 1=720P,2=1080P,3=480P；其他=原尺寸</summary>
    public static string ScaleFor(int resolution) => resolution switch
    {
        1 => "scale=-2:720,setsar=1",
        2 => "scale=-2:1080,setsar=1",
        3 => "scale=-2:480,setsar=1",
        _ => "",
    };

    /// <summary>档位目录：(编码族常量, 标题, 简介)。</summary>
    public static readonly (int Mode, string Title, string Note)[] Modes =
    [
        (4, "兼容压缩（H.264 CRF23，默认）", "画质/体积最均衡，四端通吃。"),
        (3, "强调体积（H.264 CRF30）", "体积更小，细节略糊，适合纯色/动效素材。"),
        (1, "固定码率（H.264 2000k）", "码率恒定，体积可预估；高动态素材可能糊。"),
        (2, "进阶压缩（H.265 CRF28）", "画质/体积最优，但部分老设备不支持 H.265。"),
    ];

    /// <summary>探测视频总时长（秒）。失败返回 0（进度条退化为不确定态，不影响压缩本身）。</summary>
    public static double ProbeDuration(string input)
    {
        // A missing ffprobe means no known duration, so progress stays indeterminate instead of
        // the job failing.
        var ffprobe = Ffmpeg.FfprobePath;
        if (ffprobe == null)
        {
            return 0;
        }

        try
        {
            // Asks only for the container duration, printed as a bare number with no key or
            // section wrapper, and allows up to 20 seconds.
            var run = Ffmpeg.Run(ffprobe,
                ["-v", "error", "-show_entries", "format=duration",
                 "-of", "default=nw=1:nk=1", input],
                TimeSpan.FromSeconds(20));
            // Parsed with the invariant culture so "12.5" reads the same on any system locale;
            // unparsable output falls back to 0.
            return double.TryParse(run.Stdout.Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var d) ? d : 0;
        }
        catch (Exception)
        {
            // Probe errors are swallowed so the compression itself can still go ahead.
            return 0;
        }
    }

    /// <summary>执行压缩。成功返回输出文件大小；失败抛出带原因的异常。</summary>
    /// <param name="h265Tag">H.265 档位使用的标签（hvc1 / hev1）。</param>
    /// <param name="progress">0~1 的进度；duration 为 0 时自行探测时长，探测失败则不报进度。</param>
    public static long Compress(string input, string output, int mode, int resolution,
        string h265Tag = "hvc1", IProgress<double>? progress = null,
        CancellationToken ct = default, double duration = 0)
    {
        var ffmpeg = Ffmpeg.FfmpegPath ?? throw new InvalidOperationException(Ffmpeg.MissingHint);
        // ToList gives a mutable list so the progress options can be appended below.
        var args = MediaCore.VideoArgs(input, output, mode, ScaleFor(resolution), h265Tag).ToList();
        if (args.Count == 0)
        {
            throw RustApi.CoreMissing("vcp_args");
        }

        // -progress pipe:1 makes ffmpeg write key=value progress lines to stdout, which reach
        // onStdoutLine; -nostats turns off the periodic status line.
        args.AddRange(["-progress", "pipe:1", "-nostats"]);

        // A caller that already knows the duration passes it and saves a second ffprobe run.
        var total = duration > 0 ? duration : ProbeDuration(input);

        var run = Ffmpeg.Run(ffmpeg, args, TimeSpan.FromMinutes(60), ct,
            onStdoutLine: line =>
            {
                if (progress == null || total <= 0)
                {
                    return;
                }

                var seconds = Ffmpeg.ParseProgressSeconds(line);
                if (seconds != null)
                {
                    // Progress is seconds over total seconds, clamped because the last reports can
                    // exceed the probed duration; e.g. 30 s into a 60 s file reports 0.5.
                    progress.Report(Math.Clamp(seconds.Value / total, 0, 1));
                }
            });

        // Checked before Ok so a canceled run surfaces as OperationCanceledException rather than
        // as a failure message.
        if (run.Canceled)
        {
            throw new OperationCanceledException(ct);
        }

        if (!run.Ok)
        {
            // A failed delete of the partial output is ignored so that ffmpeg's own error is the
            // one thrown.
            try
            {
                if (File.Exists(output))
                {
                    File.Delete(output);
                }
            }
            catch (Exception)
            {
            }

            throw new InvalidOperationException("压缩失败：" + run.ErrorText);
        }

        // A clean exit can still leave no file or an empty one; both count as failure.
        if (!File.Exists(output) || new FileInfo(output).Length == 0)
        {
            throw new InvalidOperationException("压缩失败：没有产生输出文件");
        }

        return new FileInfo(output).Length;
    }
}
