/*
 * Runs the video features on a real 2-second clip made by FFmpeg: info rows and cover grab, clip
 * cutting, compression, frame planning and extraction, freeze-frame extension, and progress-line
 * parsing. VideoFixture builds the clip once for the class, and each test writes its output to its
 * own temp folder. Results are checked by reading them back with VideoInfoCore.Read, whose rows
 * are label/value pairs looked up by label. The numeric part of a value is its first
 * space-separated token.
 */
using System.Globalization;
using System.Text;
using JallaVo.Core;
using Xunit;

namespace JallaVo.Tests;

/// <summary>A 2 s, 25 fps, 800×600 test video with a sine tone, made once for the class.</summary>
public sealed class VideoFixture : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("jallavo-video-").FullName;
    public string Video { get; }

    public VideoFixture()
    {
        Video = Path.Combine(Dir, "src.mp4");
        // Two lavfi sources, an 800×600 test pattern at 25 fps and a 440 Hz sine, both 2 s long,
        // are encoded as H.264 with AAC audio. The encode may take up to two minutes.
        var run = Ffmpeg.Run(Ffmpeg.FfmpegPath!, ["-v", "error", "-y",
            "-f", "lavfi", "-i", "testsrc=size=800x600:rate=25:duration=2",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=2",
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", Video],
            TimeSpan.FromMinutes(2));
        // Asserting in the fixture constructor fails every test in the class if FFmpeg cannot make
        // the clip.
        Assert.True(run.Ok, run.ErrorText);
    }

    public void Dispose() => Directory.Delete(Dir, true);
}

public class VideoTests : IClassFixture<VideoFixture>, IDisposable
{
    private readonly string _video;
    private readonly string _dir = Directory.CreateTempSubdirectory("jallavo-video-out-").FullName;

    public VideoTests(VideoFixture f) => _video = f.Video;

    public void Dispose() => Directory.Delete(_dir, true);

    private static string Value(List<(string Label, string Value)> rows, string key) =>
        rows.First(r => r.Label == key).Value;

    /// <summary>
    /// Invariant culture makes a dot decimal parse on any locale.
    /// </summary>
    private static double Number(List<(string Label, string Value)> rows, string key) =>
        double.Parse(Value(rows, key).Split(' ')[0], CultureInfo.InvariantCulture);

    private sealed class Reports : IProgress<double>
    {
        public readonly List<double> Values = [];
        /// <summary>
        /// The lock keeps the list intact if progress is reported from more than one thread.
        /// </summary>
        public void Report(double v) { lock (Values) Values.Add(v); }
    }

    [Fact]
    public void InfoReadsRowsAndGrabsTheCover()
    {
        var rows = VideoInfoCore.Read(_video);

        // 2 s at 25 fps gives 50 frames.
        Assert.Equal(2.0, Number(rows, "时长(秒)"), 2);
        Assert.Equal(25, Number(rows, "帧率"));
        Assert.Equal(50, Number(rows, "总帧数"));
        Assert.Equal("800×600", Value(rows, "分辨率"));
        Assert.StartsWith("h264", Value(rows, "视频编码"));
        Assert.StartsWith("aac", Value(rows, "音频编码"));
        // The size is formatted with N0 under the current culture, so it carries group separators.
        Assert.EndsWith($"({new FileInfo(_video).Length:N0} 字节)", Value(rows, "文件大小"));
        var cover = VideoInfoCore.GrabCover(_video);
        Assert.NotNull(cover);
        Assert.Equal("\x89PNG", Encoding.Latin1.GetString(cover, 0, 4));
    }

    [Fact]
    public void InfoReportsAMissingFile()
    {
        var missing = Path.Combine(_dir, "missing.mp4");

        var e = Assert.Throws<InvalidOperationException>(() => VideoInfoCore.Read(missing));

        Assert.StartsWith("文件不存在", e.Message);
        Assert.Null(VideoInfoCore.GrabCover(missing));
    }

    [Theory]
    [InlineData(VideoClip.ModeTime, 0.5, 1.5, 13ul, 38ul)]
    [InlineData(VideoClip.ModeFrame, 10, 20, 10ul, 20ul)]
    public void ClipCutsTheResolvedFrames(int mode, double a, double b, ulong startFrame, ulong endFrame)
    {
        // The cases are consistent with frame = floor(t × 25) + 1: 0.5 s gives 13 and 1.5 s gives
        // 38. Frame mode takes 10 and 20 as they are.
        var clip = VideoClip.Resolve(mode, a, b, 2, 25, 50, out var error);
        Assert.Null(error);
        Assert.Equal((startFrame, endFrame), (clip!.StartFrame, clip.EndFrame));
        // Start snaps to the start frame's time, (13 − 1) / 25 = 0.48 s.
        Assert.Equal((startFrame - 1) / 25.0, clip.Start, 6);
        string output = Path.Combine(_dir, RustApi.ClipFileName(RustApi.Stem("src.mp4")));
        var progress = new List<double>();

        VideoClip.Cut(_video, clip, true, output, progress.Add);

        var rows = VideoInfoCore.Read(output);
        // The cut output must hold exactly the resolved frames and duration, keep its audio, and
        // end with progress at 1.
        Assert.Equal(clip.Frames, (ulong)Number(rows, "总帧数"));
        Assert.Equal(clip.Seconds, Number(rows, "时长(秒)"), 2);
        Assert.Contains("音频编码", rows.Select(r => r.Label));
        Assert.Equal(1, progress.Last(), 1);
    }

    [Theory]
    [InlineData(VideoClip.ModeTime, -1, 9, 1ul, 50ul)]
    [InlineData(VideoClip.ModeFrame, 0, 99, 1ul, 50ul)]
    public void ClipRangesAreClampedToTheVideo(int mode, double a, double b, ulong startFrame, ulong endFrame)
    {
        var clip = VideoClip.Resolve(mode, a, b, 2, 25, 50, out _);

        // Out-of-range inputs are clamped to 0–2 s and to frames 1–50.
        Assert.Equal((0.0, 2.0, startFrame, endFrame), (clip!.Start, clip.End, clip.StartFrame, clip.EndFrame));
    }

    [Theory]
    [InlineData(VideoClip.ModeTime, 1.5, 0.5, 25)]
    [InlineData(VideoClip.ModeFrame, 30, 20, 25)]
    [InlineData(VideoClip.ModeTime, 0, 1, 0)]
    public void ClipRejectsAnEmptyRangeOrUnknownRate(int mode, double a, double b, double fps)
    {
        // An end before the start in either mode, or an fps of 0, gives null and a message.
        Assert.Null(VideoClip.Resolve(mode, a, b, 2, fps, 50, out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void CompressDownscalesToH264AndReportsProgress()
    {
        string output = Path.Combine(_dir, "small.mp4");
        var reports = new Reports();

        // The result is read back as 640×480 H.264, and the returned size must equal the file
        // length.
        long size = VideoCompress.Compress(_video, output, 4, 3, progress: reports);

        Assert.Equal(new FileInfo(output).Length, size);
        var rows = VideoInfoCore.Read(output);
        Assert.Equal("640×480", Value(rows, "分辨率"));
        Assert.StartsWith("h264", Value(rows, "视频编码"));
        Assert.NotEmpty(reports.Values);
        // Order() sorts ascending, so it equals the list only if progress never went down.
        Assert.Equal(reports.Values.Order(), reports.Values);
        Assert.True(reports.Values[^1] > 0.9, $"last {reports.Values[^1]}");
    }

    [Theory]
    [InlineData(2, "libx265", "hev1")]
    [InlineData(1, "libx264", "2000k")]
    [InlineData(3, "libx264", "30")]
    public void CompressPresetsPickTheirEncoder(int mode, string encoder, string mark)
    {
        // ScaleFor(1) gives scale=-2:720, where -2 is FFmpeg's request for an even width that
        // keeps the aspect ratio. Mode 2 adds libx265 with the hev1 tag, mode 1 the 2000k value
        // and mode 3 the value 30. The output path is the last argument.
        var args = MediaCore.VideoArgs("in.mov", "out.mp4", mode, VideoCompress.ScaleFor(1), "hev1");

        Assert.Equal(encoder, args[Array.IndexOf(args, "-c:v") + 1]);
        Assert.Contains(mark, args);
        Assert.Equal("scale=-2:720,setsar=1", args[Array.IndexOf(args, "-vf") + 1]);
        Assert.Equal("out.mp4", args[^1]);
    }

    [Fact]
    public void SelfTestPassesItsVideoLinesOnAFolderWithAVideo()
    {
        string data = Directory.CreateDirectory(Path.Combine(_dir, "testdata")).FullName;
        File.Copy(_video, Path.Combine(data, "clip.mp4"));

        var lines = MediaSelfTest.Run(data);

        Assert.Contains(lines, l => l.StartsWith("[OK  ] 视频参数"));
        Assert.Contains(lines, l => l.StartsWith("[OK  ] 视频压缩"));
    }

    [Theory]
    [InlineData("png", "\x89PNG")]
    [InlineData("jpeg", "\xFF\xD8\xFF")]
    [InlineData("webp", "RIFF")]
    public void FramePlanPicksEvenFramesAndExtractsThem(string format, string magic)
    {
        var picks = VideoFrame.Plan(VideoFrame.ModeEven, 0, 2, 5, 2, 25, 50, out var error);
        Assert.Null(error);
        // Times 0, 0.5, 1, 1.5 and 2 s give frames 1, 13, 26, 38 and 51, which is clamped to 50.
        // The last frame's time is (50 − 1) / 25 = 1.96 s.
        Assert.Equal(new ulong[] { 1, 13, 26, 38, 50 }, picks.Select(p => p.Index));
        Assert.Equal(49 / 25.0, picks[^1].Time, 6);

        string path = VideoFrame.ExtractTo(_video, picks[^1], format, 80, _dir, "src");

        Assert.Equal(_dir, Path.GetDirectoryName(path));
        // The file name starts with the stem and the frame index.
        Assert.StartsWith("src_50_", Path.GetFileName(path));
        Assert.Equal(Encoding.Latin1.GetBytes(magic), File.ReadAllBytes(path)[..magic.Length]);
    }

    [Fact]
    public void FramePlanRandomPicksDistinctFramesInTheRange()
    {
        // 0.4–0.8 s covers frames 11 (floor(10) + 1) to 21, eleven frames, from which eight
        // distinct ones are drawn.
        var picks = VideoFrame.Plan(VideoFrame.ModeRandom, 0.4, 0.8, 8, 2, 25, 50, out var error);

        Assert.Null(error);
        Assert.Equal(8, picks.Select(p => p.Index).Distinct().Count());
        Assert.All(picks, p => Assert.InRange(p.Index, 11ul, 21ul));
        Assert.All(picks, p => Assert.Equal((p.Index - 1) / 25.0, p.Time, 6));
    }

    [Theory]
    [InlineData(VideoFrame.ModeSingle, 2.5, 0)]
    [InlineData(VideoFrame.ModeNumber, 51, 0)]
    [InlineData(VideoFrame.ModeRange, 1.5, 0.5)]
    public void FramePlanRejectsOutOfRangeInput(int mode, double p1, double p2)
    {
        // A single time of 2.5 s is past the 2-s end, frame 51 is past 50, and the range ends
        // before it starts.
        Assert.Empty(VideoFrame.Plan(mode, p1, p2, 1, 2, 25, 50, out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Theory]
    [InlineData(0.0, 0ul)]
    [InlineData(1.0, 25ul)]
    [InlineData(2.0, 50ul)]
    public void WiderFreezesAFrameAndExtendsTheVideo(double insertTime, ulong insertFrame)
    {
        // Frame 1.0 s is frozen for 0.8 s, which is 20 frames, giving 70 frames and 2.8 s. Insert
        // times 0, 1 and 2 s map to insert frames 0, 25 and 50.
        var plan = VideoWider.Resolve(false, 1.0, insertTime, 0.8, 2, 25, 50, out var error);
        Assert.Null(error);
        Assert.Equal((insertFrame, 20ul, 70ul), (plan!.InsertFrame, plan.ExtendFrames, plan.NewFrames));
        Assert.Equal(1.0, plan.FrameTime, 6);
        Assert.Equal(2.8, plan.NewDuration, 6);
        string output = Path.Combine(_dir, RustApi.ExtendFileName("src"));

        VideoWider.Extend(_video, plan, false, 0.8, 2, 25, 50, output);

        var rows = VideoInfoCore.Read(output);
        Assert.Equal(70, Number(rows, "总帧数"));
        Assert.Equal(2.8, Number(rows, "时长(秒)"), 2);
        // The container duration from the probe must also read 2.8 s, to one decimal.
        Assert.Equal(2.8, VideoCompress.ProbeDuration(output), 1);
    }

    [Fact]
    public void WiderExtendsASilentMkvAtAnNtscRate()
    {
        string mkv = Path.Combine(_dir, "ntsc.mkv");
        // A 1-s silent clip at 30000/1001 fps in an MKV tests a non-integer rate and missing
        // audio.
        Assert.True(Ffmpeg.Run(Ffmpeg.FfmpegPath!, ["-v", "error", "-y", "-f", "lavfi",
            "-i", "testsrc=size=160x120:rate=30000/1001:duration=1", "-c:v", "libx264", "-preset", "ultrafast", mkv],
            TimeSpan.FromMinutes(1)).Ok);
        var rows = VideoInfoCore.Read(mkv);
        double fps = Number(rows, "帧率"), duration = Number(rows, "时长(秒)");
        int total = (int)Number(rows, "总帧数");
        // In frame mode the extension is 10 frames, so the output must have exactly total + 10
        // frames and no audio row.
        var plan = VideoWider.Resolve(true, 0.5, 0.5, 10, duration, fps, total, out _);
        string output = Path.Combine(_dir, "ntsc_wide.mp4");

        VideoWider.Extend(mkv, plan!, true, 10, duration, fps, total, output);

        var wide = VideoInfoCore.Read(output);
        Assert.Equal(total + 10, Number(wide, "总帧数"));
        Assert.DoesNotContain("音频编码", wide.Select(r => r.Label));
    }

    [Theory]
    [InlineData(false, 2.5, 1.0, 1.0)]
    [InlineData(false, 1.0, -1.0, 1.0)]
    [InlineData(true, 1.0, 1.0, 0.0)]
    public void WiderRejectsOutOfRangeInput(bool byFrames, double frameTime, double insertTime, double extend)
    {
        // Frame time 2.5 s is past the end, an insert time of −1 s is before the start, and an
        // extension of 0 frames adds nothing.
        Assert.Null(VideoWider.Resolve(byFrames, frameTime, insertTime, extend, 2, 25, 50, out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Theory]
    [InlineData("out_time_us=1500000", 1.5)]
    [InlineData("out_time_ms=2000000", 2.0)]
    [InlineData("out_time=00:00:01.500000", null)]
    [InlineData("out_time_us=N/A", null)]
    public void ParseProgressReadsMicroseconds(string line, double? seconds)
    {
        // Both out_time_us and out_time_ms carry microseconds in FFmpeg progress output, so
        // 2000000 reads as 2.0 s. The clock form and N/A give null.
        Assert.Equal(seconds, Ffmpeg.ParseProgressSeconds(line));
    }
}
