/*
 * Reads metadata and still images for a single video file. IsVideo checks the path's extension
 * against Exts. Read runs ffprobe with arguments from the core. It hands ffprobe's stdout, the
 * file name and the file size to RustApi.VideoRows, which returns label/value rows; an empty row
 * list is reported as a file with no video track. GrabCover and GrabCoverAt have ffmpeg write a
 * PNG to a uniquely named temp file, read its bytes and try to delete the file in finally. They
 * return null instead of throwing when ffmpeg or the core arguments are missing, or on I/O and
 * access errors.
 */
using System.IO;

namespace JallaVo.Core;

/// <summary>
/// 单个视频文件的信息读取：用 ffprobe 读取，信息行由 Rust 核心整理；另提供按时间点抽取画面。
/// </summary>
internal static class VideoInfoCore
{
    /// <summary>视频扩展名。</summary>
    public static readonly string[] Exts =
        [".mp4", ".mov", ".m4v", ".m4a", ".3gp", ".webm", ".mkv", ".avi", ".flv", ".wmv", ".ts", ".ogv"];

    private const int TimeoutSeconds = 90;

    /// <summary>扩展名属于 <see cref="Exts"/>（大小写不敏感）。</summary>
    public static bool IsVideo(string path)
    {
        // Lower-casing lets ".MP4" match; a path with no extension yields an empty string, which
        // is not in the list.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return Exts.Contains(ext);
    }

    /// <summary>读取视频信息行（名称, 值）。ffprobe 失败时区分文件不存在与读取失败；没有视频轨时报错。</summary>
    public static List<(string Label, string Value)> Read(string path)
    {
        var ffprobe = Ffmpeg.FfprobePath;
        if (ffprobe == null)
        {
            throw new InvalidOperationException(Ffmpeg.MissingHint);
        }

        // 探测参数与信息行整理都在 Rust 核心
        var args = RustApi.ProbeArgs(path);
        if (args.Length == 0)
        {
            throw RustApi.CoreMissing("fv_probe_args");
        }

        // ffprobe gets up to TimeoutSeconds, 90 seconds.
        var run = Ffmpeg.Run(ffprobe, args, TimeSpan.FromSeconds(TimeoutSeconds));
        if (!run.Ok)
        {
            // Existence is checked only after a failed run, to tell a missing file apart from one
            // that could not be read.
            if (!File.Exists(path))
            {
                throw new InvalidOperationException("文件不存在：" + path);
            }

            throw new InvalidOperationException("读取失败：" + run.ErrorText);
        }

        var fi = new FileInfo(path);
        // The size is passed as 0 if the file has disappeared since the probe.
        var result = RustApi.VideoRows(run.Stdout, Path.GetFileName(path), fi.Exists ? fi.Length : 0);
        if (result.Count == 0)
        {
            throw new InvalidOperationException("这个文件里没有视频轨（可能是纯音频或已损坏）");
        }

        return result;
    }

    /// <summary>取第 0 秒的画面作为预览图。</summary>
    public static byte[]? GrabCover(string path) => GrabCoverAt(path, 0);

    /// <summary>按秒抽取视频画面（PNG 字节）；失败返回 null</summary>
    public static byte[]? GrabCoverAt(string path, double time)
    {
        var ffmpeg = Ffmpeg.FfmpegPath;
        if (ffmpeg == null)
        {
            return null;
        }

        // The GUID in "N" form makes each temp name distinct, so concurrent grabs do not write the
        // same file.
        var png = Path.Combine(Path.GetTempPath(), $"rustlab-video-cover-{Guid.NewGuid():N}.png");
        try
        {
            var args = RustApi.ThumbArgsAt(path, png, time);
            if (args.Length == 0)
            {
                return null;
            }

            // Null is returned when ffmpeg fails or leaves no PNG behind.
            return Ffmpeg.Run(ffmpeg, args, TimeSpan.FromSeconds(30)).Ok && File.Exists(png)
                ? File.ReadAllBytes(png)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            // Cleanup errors are ignored so they cannot replace the returned bytes or null.
            try
            {
                if (File.Exists(png))
                {
                    File.Delete(png);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

}
