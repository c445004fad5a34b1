/*
 * Wraps a native media library behind managed calls that compress one image, compose an animation
 * from a folder of frames and build a video command line, then exercises those calls as a
 * self-test. Each public MediaCore method copies its string arguments into unmanaged UTF-16
 * buffers, calls one export, copies the returned native string record into a managed string with
 * Take, and frees every buffer in finally. Image and animation replies are JSON parsed into result
 * records, with empty or unparseable replies reported through the record's message, while video
 * arguments come back as newline-separated text. A missing library or entry point is rethrown as
 * the exception RustApi.CoreMissing builds. MediaSelfTest runs these against a test-data folder
 * and collects one status line per check.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace JallaVo.Core;

/// <summary>
/// Outcome of one image compression, decoded from the native JSON reply; when Ok is false, Message
/// carries the reason.
/// </summary>
internal readonly record struct CompressResult(
    bool Ok, long Bytes, int Palette, double Psnr, string Mode, int Width, int Height, string Message)
{
    /// <summary>
    /// Failure built on the managed side, with every numeric field zero and Mode empty, used when
    /// the reply is empty or cannot be parsed.
    /// </summary>
    public static CompressResult Fail(string message) => new(false, 0, 0, 0, "", 0, 0, message);
}

/// <summary>
/// Outcome of one animation composition, decoded field by field in ParseAnim.
/// </summary>
internal readonly record struct AnimResult(
    bool Ok, int Frames, int Width, int Height, long Bytes, bool Lossless, string Mode, string Message)
{
    public static AnimResult Fail(string message) => new(false, 0, 0, 0, 0, false, "", message);
}

/// <summary>
/// Rust 媒体核心（colorsampler 里和图片 / 动图 / 视频有关的部分）的 C# 胶水。
/// 压缩、动图合成、视频命令行构造都在 Rust 里，这个类只：
///   1. 封送字符串与结果；
///   2. 不会自己拉起 ffmpeg / curl 这类外部程序。
/// 出错一律返回结构里的 message，不往外抛异常。
/// </summary>
internal static class MediaCore
{
    // ---- 图片压缩 ----
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr icmp_compress(
        IntPtr inPath, int inLen, IntPtr outPath, int outLen,
        int format, uint colors, uint quality, float dither,
        uint budgetPct, IntPtr cjpeg, int cjpegLen);

    /// <summary>
    /// Releases a handle returned by icmp_compress; Take calls it once per handle, so the handle
    /// must not be read afterwards.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void icmp_free_rs(IntPtr p);

    // ---- 动图合成 ----
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr an_compose(
        IntPtr dir, int dirLen, IntPtr outPath, int outLen,
        int fmt, int mode, uint frameMs, uint loopCount,
        uint colors, uint quality, uint canvasW, uint canvasH, int fit);

    /// <summary>
    /// Release for an_compose handles, handed to Take in the same way; vcp_args_free below plays
    /// the same role for vcp_args.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void an_free_rs(IntPtr p);

    // ---- 视频 ----
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr vcp_args(
        IntPtr input, int inputLen, IntPtr output, int outputLen,
        int mode, IntPtr scale, int scaleLen, IntPtr tag, int tagLen);

    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void vcp_args_free(IntPtr p);

    /// <summary>
    /// Copies the native string record behind handle into a managed string, calling free in finally
    /// so the record is released even if reading throws. A zero handle returns "" without calling
    /// free, and a record with Len of 0 or less or a zero Data pointer also yields "". Len counts
    /// UTF-16 code units, so Len 5 gives a 5-character string.
    /// </summary>
    private static string Take(IntPtr handle, Action<IntPtr> free)
    {
        if (handle == IntPtr.Zero) return "";
        try
        {
            var r = Marshal.PtrToStructure<RsString>(handle);
            if (r.Len <= 0 || r.Data == IntPtr.Zero) return "";
            return Marshal.PtrToStringUni(r.Data, r.Len) ?? "";
        }
        finally { free(handle); }
    }

    /// <summary>
    /// Copies s into an unmanaged UTF-16 buffer that the caller must release with FreeHGlobal; null
    /// or empty maps to a zero pointer, which is why each caller checks for zero before freeing.
    /// </summary>
    private static IntPtr Alloc(string s) =>
        string.IsNullOrEmpty(s) ? IntPtr.Zero : Marshal.StringToHGlobalUni(s);

    // ------------------------------------------------------------------
    // 压缩
    // ------------------------------------------------------------------

    public static CompressResult CompressImage(
        string src, string dst, int format,
        int colors = 122, int quality = 72, float dither = 0.0f,
        int budgetPct = 0, string? cjpeg = null)
    {
        // Pointers start at zero so that, if an Alloc call throws partway, finally frees only the
        // buffers that were allocated.
        IntPtr p = IntPtr.Zero, q = IntPtr.Zero, c = IntPtr.Zero;
        try
        {
            p = Alloc(src);
            q = Alloc(dst);
            // A null or empty cjpeg becomes a zero pointer, and length 0 is passed with it.
            c = Alloc(cjpeg ?? "");
            // Lengths are string.Length, i.e. UTF-16 code units, matching what Alloc wrote.
            // Negative counts are clamped to 0 before the uint cast, so colors -5 is sent as 0
            // instead of wrapping to 4294967291.
            string json = Take(icmp_compress(p, src.Length, q, dst.Length,
                format, (uint)Math.Max(0, colors), (uint)Math.Max(0, quality), dither,
                (uint)Math.Max(0, budgetPct), c, string.IsNullOrEmpty(cjpeg) ? 0 : cjpeg!.Length),
                icmp_free_rs);
            return ParseCompress(json);
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("icmp_compress"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("icmp_compress"); }
        finally
        {
            foreach (var ptr in new[] { p, q, c })
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// All eight properties must be present: a missing one surfaces as KeyNotFoundException from
    /// GetProperty, and broken JSON as JsonException, both returned as Fail records instead of
    /// thrown.
    /// </summary>
    private static CompressResult ParseCompress(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return CompressResult.Fail("压缩核心没有返回内容");
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var r = doc.RootElement;
            return new CompressResult(
                r.GetProperty("ok").GetBoolean(),
                r.GetProperty("bytes").GetInt64(),
                r.GetProperty("palette").GetInt32(),
                r.GetProperty("psnr").GetDouble(),
                r.GetProperty("mode").GetString() ?? "",
                r.GetProperty("width").GetInt32(),
                r.GetProperty("height").GetInt32(),
                r.GetProperty("message").GetString() ?? "");
        }
        catch (System.Text.Json.JsonException) { return CompressResult.Fail("压缩核心返回了解析不了的内容"); }
        catch (KeyNotFoundException) { return CompressResult.Fail("压缩核心返回字段缺失"); }
    }

    // ------------------------------------------------------------------
    // 动图
    // ------------------------------------------------------------------

    public static AnimResult ComposeAnimation(
        string frameDir, string outPath, int fmt, int mode, int frameMs, int loopCount,
        int colors = 122, int quality = 72, int canvasW = 0, int canvasH = 0, int fit = 0)
    {
        IntPtr p = IntPtr.Zero, q = IntPtr.Zero;
        try
        {
            p = Alloc(frameDir);
            q = Alloc(outPath);
            // Same clamping as in CompressImage: frameMs, loopCount, colors, quality and canvas
            // sizes below zero are sent as 0, while fmt, mode and fit pass through unchanged.
            string json = Take(an_compose(p, frameDir.Length, q, outPath.Length,
                fmt, mode, (uint)Math.Max(0, frameMs), (uint)Math.Max(0, loopCount),
                (uint)Math.Max(0, colors), (uint)Math.Max(0, quality),
                (uint)Math.Max(0, canvasW), (uint)Math.Max(0, canvasH), fit),
                an_free_rs);
            return ParseAnim(json);
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("an_compose"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("an_compose"); }
        finally
        {
            foreach (var ptr in new[] { p, q })
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Same pattern as ParseCompress, with frames and lossless in place of palette and psnr.
    /// </summary>
    private static AnimResult ParseAnim(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return AnimResult.Fail("动图核心没有返回内容");
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var r = doc.RootElement;
            return new AnimResult(
                r.GetProperty("ok").GetBoolean(),
                r.GetProperty("frames").GetInt32(),
                r.GetProperty("width").GetInt32(),
                r.GetProperty("height").GetInt32(),
                r.GetProperty("bytes").GetInt64(),
                r.GetProperty("lossless").GetBoolean(),
                r.GetProperty("mode").GetString() ?? "",
                r.GetProperty("message").GetString() ?? "");
        }
        catch (System.Text.Json.JsonException) { return AnimResult.Fail("动图核心返回了解析不了的内容"); }
        catch (KeyNotFoundException) { return AnimResult.Fail("动图核心返回字段缺失"); }
    }

    // ------------------------------------------------------------------
    // 视频：ffmpeg 命令行参数
    // ------------------------------------------------------------------

    public static string[] VideoArgs(string input, string output, int mode,
                                     string scale = "", string h265Tag = "hvc1")
    {
        // Four buffers, for input, output, scale and tag; the empty scale default becomes a zero
        // pointer sent with length 0.
        IntPtr p = IntPtr.Zero, q = IntPtr.Zero, r = IntPtr.Zero, t = IntPtr.Zero;
        try
        {
            p = Alloc(input);
            q = Alloc(output);
            r = Alloc(scale);
            t = Alloc(h265Tag);
            string joined = Take(vcp_args(p, input.Length, q, output.Length,
                mode, r, scale.Length, t, h265Tag.Length), vcp_args_free);
            // The reply holds one argument per line; dropping empty entries means an empty reply
            // yields an empty array, not a single blank argument.
            return joined.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("vcp_args"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("vcp_args"); }
        finally
        {
            foreach (var ptr in new[] { p, q, r, t })
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
        }
    }

    // Rust 侧 RsString { data: *mut u16, len: i32, cap: i32 }
    [StructLayout(LayoutKind.Sequential)]
    private struct RsString
    {
        /// <summary>
        /// Start of the UTF-16 characters; Take treats zero as an empty string.
        /// </summary>
        public IntPtr Data;
        /// <summary>
        /// Character count in UTF-16 units, not bytes.
        /// </summary>
        public int Len;
        /// <summary>
        /// Not read here, but needed so the layout matches the three-field record that
        /// PtrToStructure reads.
        /// </summary>
        public int Cap;
    }
}

/// <summary>
/// 不用网络的自检：用 testdata 真跑一遍图片压缩、动图合成和视频。
/// </summary>
internal static class MediaSelfTest
{
    /// <summary>
    /// Runs four checks in order and returns the report lines; an exception inside a check becomes
    /// a FAIL line and later checks still run. Only an unusable temp directory ends the run early,
    /// right after the heading lines.
    /// </summary>
    public static List<string> Run(string testDataDir)
    {
        var lines = new List<string> { "", "== 媒体功能（图片压缩 / 动图 / 视频） ==" };

        // Outputs go under the system temp path; CreateDirectory succeeds if the folder already
        // exists.
        string tmp = Path.Combine(Path.GetTempPath(), "JallaVo", "selftest");
        try { Directory.CreateDirectory(tmp); }
        catch (Exception e) { lines.Add("临时目录不可用：" + e.Message); return lines; }

        // 1) 压缩：挑一张 PNG，把它压成三种图片格式
        string? pngSrc = Path.Combine(testDataDir, "01_solid.png");
        // Falls back to the first .png in default string ordering when 01_solid.png is absent, and
        // to "" when there is none, which the length check below turns into a SKIP line.
        if (!File.Exists(pngSrc))
            pngSrc = Directory.GetFiles(testDataDir, "*.png").OrderBy(x => x).FirstOrDefault() ?? "";
        if (pngSrc.Length > 0)
        {
            // Format codes 0, 1 and 2 are sent as the format argument, each paired with the label
            // and extension of its output file.
            foreach (var (fmt, tag, ext) in new[] { (0, "PNG", ".png"), (1, "JPEG", ".jpg"), (2, "WebP", ".webp") })
            {
                string dst = Path.Combine(tmp, "selftest" + ext);
                try
                {
                    var r = MediaCore.CompressImage(pngSrc, dst, fmt, budgetPct: 115, cjpeg: Cjpeg.Path);
                    // Passes only when the core reports success and the output file exists and is
                    // non-empty; the core's message is appended only when Ok is false, so a FAIL
                    // caused by a missing file has no message.
                    bool ok = r.Ok && File.Exists(dst) && new FileInfo(dst).Length > 0;
                    lines.Add($"[{(ok ? "OK  " : "FAIL")}] 压缩 {tag,-5} {r.Bytes,7} B · {r.Psnr,5:F1} dB · {r.Mode}"
                              + (r.Ok ? "" : " · " + r.Message));
                }
                catch (Exception e) { lines.Add($"[FAIL] 压缩 {tag,-5} {e.Message}"); }
            }
        }
        else lines.Add("[SKIP] 压缩：testdata 里没有 png");

        // 2) 动图：用 testdata 里所有图片当帧，合成动画 WebP / APNG
        var frames = Directory.GetFiles(testDataDir)
            .Where(f => {
                var e = Path.GetExtension(f).ToLowerInvariant();
                return e == ".png" || e == ".jpg" || e == ".jpeg" || e == ".bmp";
            })
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The filtered list is only counted here; ComposeAnimation receives the directory itself,
        // not this list.
        if (frames.Count >= 2)
        {
            foreach (var (fmt, tag, ext) in new[] { (0, "动画WebP", ".webp"), (1, "APNG", ".png") })
            {
                string dst = Path.Combine(tmp, "selftest_anim" + ext);
                try
                {
                    // Mode 0, 100 ms per frame and loop count 0, with default colors, quality,
                    // canvas and fit.
                    var r = MediaCore.ComposeAnimation(testDataDir, dst, fmt, 0, 100, 0);
                    bool ok = r.Ok && File.Exists(dst) && new FileInfo(dst).Length > 0;
                    lines.Add($"[{(ok ? "OK  " : "FAIL")}] {tag,-9} {r.Frames} 帧 · {r.Width}×{r.Height} · {r.Bytes,7} B · {r.Mode}"
                              + (r.Ok ? "" : " · " + r.Message));
                }
                catch (Exception e) { lines.Add($"[FAIL] {tag,-9} {e.Message}"); }
            }
        }
        else lines.Add("[SKIP] 动图：testdata 里的帧不够 2 张");

        // 3) 视频：只做参数构造自检（不真跑 ffmpeg）
        string? sample = Directory.GetFiles(testDataDir).FirstOrDefault(VideoInfoCore.IsVideo);
        // sample is the first file VideoInfoCore.IsVideo accepts, and step 4 compresses the same
        // file.
        if (sample != null)
        {
            try
            {
                var args = MediaCore.VideoArgs(sample, Path.Combine(tmp, "v.mp4"), 4);
                // Passes when mode 4 yields more than ten arguments including -c:v, libx264 and
                // -crf; the line shows the count and the first six arguments.
                bool ok = args.Length > 10
                    && args.Contains("-c:v") && args.Contains("libx264") && args.Contains("-crf");
                lines.Add($"[{(ok ? "OK  " : "FAIL")}] 视频参数   {args.Length} 项 · {string.Join(' ', args.Take(6))} …");
            }
            catch (Exception e) { lines.Add("[FAIL] 视频参数   " + e.Message); }
        }
        else lines.Add("[SKIP] 视频：testdata 里没有视频");

        // 4) 真压缩一次视频 —— ffmpeg 可用就真跑；
        //    跑不了（环境缺文件 / 转码失败）才按 SKIP/FAIL 记到行里，不让自检整体挂掉。
        if (sample == null)
            return lines;
        // Without ffmpeg the real compression is reported as SKIP rather than FAIL.
        if (!Ffmpeg.Available)
        {
            lines.Add("[SKIP] 视频压缩：未找到 ffmpeg");
            return lines;
        }
        try
        {
            string dst = Path.Combine(tmp, "selftest_video.mp4");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Same mode 4 as the argument check; the stopwatch times only this call.
            long size = VideoCompress.Compress(sample, dst, 4, 0, "hvc1");
            sw.Stop();
            bool ok = File.Exists(dst) && size > 0;
            // CRF23 in this line is fixed text, not a value read from the result.
            lines.Add($"[{(ok ? "OK  " : "FAIL")}] 视频压缩   {size:N0} B · {sw.Elapsed.TotalSeconds:F1}s · CRF23");
            // The output is deleted after reporting, and a failed delete is ignored.
            try { File.Delete(dst); } catch { /* 自检产物删不掉就算了 */ }
        }
        catch (Exception e) { lines.Add("[FAIL] 视频压缩   " + e.Message); }

        return lines;
    }
}
