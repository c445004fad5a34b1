/*
 * Wraps native image, audio, video, font, licence and file-name routines behind managed methods
 * that pin inputs, call one export and turn its result into managed values. Pixel and byte inputs
 * are pinned with fixed or GCHandle only for the call, and strings go out as UTF-16 HGlobal copies
 * or UTF-8 byte arrays with explicit lengths. Most exports return a pointer to a small native
 * struct: the wrapper reads it with PtrToStructure, copies the data it points to, then frees it in
 * a finally with the export's own free function. Feature wrappers differ in failure policy: many
 * return null, an empty value or an untouched input when the library or an entry point is absent,
 * while others throw the exception built by CoreMissing. Multi-value results arrive as packed
 * 64-bit integers, newline-separated argument text, tab-separated fields, or flat int and float
 * arrays that the wrappers unpack.
 */
using System.Runtime.InteropServices;
using System.Text;
using JallaVo.Core;

namespace JallaVo;

/// <summary>
/// Rust 核心（colorsampler.dll）的 P/Invoke 边界。DLL 缺失或老版本时，调用方应回退 C#。
/// 纯函数、不触碰 WPF/GDI。
/// </summary>
internal static class RustApi
{
    /// <summary>
    /// Codes 0 to 3 for path commands; BuildCutPath stores each command's code, the first of its
    /// five floats, in McCmd.Type, so callers can compare against these names.
    /// </summary>
    internal const int McMove = 0;
    internal const int McLine = 1;
    internal const int McQuad = 2;
    internal const int McClose = 3;

    // ── 色值取样 ──────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr cs_load(IntPtr data, nuint len);

    /// <summary>
    /// Writes one pixel into the caller's outBgra array; TryPixel counts only a return of 1 as
    /// success and treats every other value as a miss.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int cs_pixel(IntPtr img, int x, int y, byte[] outBgra);

    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void cs_free(IntPtr img);

    /// <summary>
    /// Returns three 8-bit fields packed into one integer, which the Version property prints as
    /// dotted numbers.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint cs_version();

    /// <summary>
    /// Writes the signature text into outBuf; SignV2 turns any nonzero return code into an
    /// exception.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int ty_sign_v2(
        byte* preimage, nuint preimageLen, byte* nonce, nuint nonceLen, byte* outBuf, nuint outLen);

    /// <summary>
    /// Produces two outputs from one call, one for the header bytes and one for the body bytes,
    /// using the same nonce for both.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int ty_seal_v3(
        byte* hdr, nuint hdrLen, byte* body, nuint bodyLen, byte* nonce, nuint nonceLen,
        byte* outH, nuint outHLen, byte* outB, nuint outBLen);

    /// <summary>
    /// Fills two caller-owned buffers that DeviceInfo reads up to their first zero byte, and
    /// reports a strength value through the out parameter.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int ty_device_info(
        byte* outBuf, nuint outLen, byte* srcBuf, nuint srcLen, out int strength);

    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int ty_device_code(byte* outBuf, nuint outLen, out int strength);

    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int ty_body_sha256(byte* body, nuint bodyLen, byte* outBuf, nuint outLen);

    /// <summary>
    /// Frees the string structs returned by ty_api_call, ty_license_evaluate and ty_license_load;
    /// TakeString calls it only after copying the text out.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ty_free_rs(IntPtr p);

    /// <summary>
    /// Every argument goes over as a UTF-8 byte pointer plus length, not a terminated string; the
    /// result is an RsString pointer, or zero, which ApiCall turns into an exception.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe IntPtr ty_api_call(
        byte* op, nuint opLen, byte* payload, nuint payloadLen,
        byte* token, nuint tokenLen, byte* appVersion, nuint appVersionLen);

    /// <summary>
    /// The state goes over as UTF-8 bytes with an explicit length, and the result is an RsString
    /// pointer released with ty_free_rs.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe IntPtr ty_license_evaluate(byte* state, nuint stateLen, long lastCheckMs);

    /// <summary>
    /// Takes no input and returns an RsString pointer; LicenseLoad maps a zero pointer to the empty
    /// string.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ty_license_load();

    /// <summary>
    /// Receives UTF-8 JSON bytes with an explicit length; LicenseSave passes the return code
    /// through unchanged.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int ty_license_save(byte* json, nuint jsonLen);

    /// <summary>
    /// Its return code is passed straight to the caller by LicenseClear.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ty_license_clear();

    /// <summary>
    /// Reads srcW*srcH BGRA pixels from src and returns an IrCanvas pointer, or zero when it cannot
    /// compose; that pointer must go back through ir_free.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ir_compose(
        IntPtr src, uint srcW, uint srcH, uint canvasW, uint canvasH,
        int dstX, int dstY, int dstW, int dstH,
        byte bgR, byte bgG, byte bgB, byte bgA);

    /// <summary>
    /// Releases both the IrCanvas header and its pixel data; Compose calls it in a finally after
    /// copying.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ir_free(IntPtr canvas);

    /// <summary>
    /// 调整大小：把 BGRA32 源图（stride=srcW*4）缩放成 w×h 放到画布 (x,y)，其余为背景色。
    /// 返回画布的预乘 BGRA（stride=canvasW*4）；null = DLL 没装或尺寸不合法。
    /// </summary>
    public static byte[]? Compose(byte[] bgra, int srcW, int srcH, int canvasW, int canvasH,
        int x, int y, int w, int h, byte bgR, byte bgG, byte bgB, byte bgA)
    {
        // Assigned inside the try so that a missing library or entry point can return null before
        // any native result exists to free.
        IntPtr res;
        try
        {
            unsafe
            {
                // Pins the managed array so the native code sees a stable address; it is released
                // as soon as ir_compose returns.
                fixed (byte* p = bgra)
                {
                    // Widths and heights are cast to uint, so a negative value arrives as a very
                    // large unsigned number; destination offsets and sizes stay signed.
                    res = ir_compose((IntPtr)p, (uint)srcW, (uint)srcH, (uint)canvasW, (uint)canvasH,
                        x, y, w, h, bgR, bgG, bgB, bgA);
                }
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        // A zero result means the native side rejected the sizes, so there is nothing to free.
        if (res == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // Reads only the header (width, height, data pointer); the pixels stay in native
            // memory until copied.
            var c = Marshal.PtrToStructure<IrCanvas>(res);
            // The product is computed in uint before the cast; a 100×50 canvas gives 5000 pixels
            // and a 20000-byte buffer.
            var outBuf = new byte[(int)(c.Width * c.Height) * 4];
            Marshal.Copy(c.Data, outBuf, 0, outBuf.Length);
            return outBuf;
        }
        finally
        {
            // Runs even if the copy throws, so the native canvas is never leaked.
            ir_free(res);
        }
    }

    /// <summary>
    /// Managed copy of the transparency analysis, with both pixel buffers already copied out of
    /// native memory.
    /// </summary>
    internal sealed class TransparentResult
    {
        public required byte[] Bgra { get; init; }
        /// <summary>
        /// One byte per pixel, Width*Height bytes, copied from the native Kept buffer.
        /// </summary>
        public required byte[] Kept { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        /// <summary>
        /// 64-bit pixel counts copied from the native result.
        /// </summary>
        public required long TransCount { get; init; }
        public required long FullCount { get; init; }
        public required int RegionCount { get; init; }
        public required int IgnoredRegions { get; init; }
        /// <summary>
        /// Set from a nonzero native int.
        /// </summary>
        public required bool HasAlpha { get; init; }
    }

    // ── 图标切 ────────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ic_apply_chain(
        IntPtr src, int w, int h, IcStep[] steps, int count, float corner, byte cornerMask);

    /// <summary>
    /// Frees an IcBitmap returned by ic_apply_chain, including its data.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ic_free(IntPtr bmp);

    /// <summary>
    /// 按比例步骤链裁剪直通 BGRA32（stride=w*4），再给结果外接四角加圆角（mask：TL=1 TR=2 BL=4 BR=8）。
    /// 返回预乘 BGRA + 新宽高；null = DLL 没装或结果为空。
    /// </summary>
    public static unsafe byte[]? ApplyClipChain(byte[] straightBgra, int w, int h, IcStep[] steps,
        double corner, byte cornerMask, out int nw, out int nh)
    {
        // Zero sizes are reported on every null path, including the early input check.
        nw = 0;
        nh = 0;
        // The byte requirement is computed in long so that large dimensions cannot overflow int; a
        // 50000×50000 image needs 10,000,000,000 bytes, which only fits in a long.
        if (w <= 0 || h <= 0 || straightBgra.Length < (long)w * h * 4)
        {
            return null;
        }
        IntPtr res;
        try
        {
            fixed (byte* p = straightBgra)
            {
                // The step array is marshalled by value for the call and its length is passed
                // separately; corner is narrowed to float.
                res = ic_apply_chain((IntPtr)p, w, h, steps, steps.Length, (float)corner, cornerMask);
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        // A zero pointer means no bitmap was produced, so nothing is freed.
        if (res == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var b = Marshal.PtrToStructure<IcBitmap>(res);
            // A header with a non-positive size or no data counts as an empty result; the finally
            // still frees it.
            if (b.Width <= 0 || b.Height <= 0 || b.Data == IntPtr.Zero)
            {
                return null;
            }
            // Output dimensions come from the native header and can differ from w and h, because
            // the chain crops.
            var outBuf = new byte[b.Width * b.Height * 4];
            Marshal.Copy(b.Data, outBuf, 0, outBuf.Length);
            nw = b.Width;
            nh = b.Height;
            return outBuf;
        }
        finally
        {
            // Frees the native bitmap whether the copy succeeded or the method returned null
            // early.
            ic_free(res);
        }
    }

    // ── 背景分析 ──────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ib_analyze(IntPtr src, int w, int h, int ignoreOutsideCircle);

    /// <summary>
    /// Frees the IbResult and the histogram it points to; the histogram must be copied first.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ib_free(IntPtr result);

    /// <summary>背景亮度分析（bgra 为直通 BGRA32，stride=w*4）。DLL 没装或没有参与统计的像素时返回 null。</summary>
    public static BrightnessResult? AnalyzeBrightness(byte[] bgra, int w, int h, bool ignoreOutsideCircle)
    {
        // Rejects bad sizes and short buffers before pinning; the length check uses long
        // arithmetic to avoid overflow.
        if (w <= 0 || h <= 0 || bgra.Length < (long)w * h * 4)
        {
            return null;
        }
        IntPtr res;
        try
        {
            unsafe
            {
                fixed (byte* p = bgra)
                {
                    // The bool goes over as 1 or 0.
                    res = ib_analyze((IntPtr)p, w, h, ignoreOutsideCircle ? 1 : 0);
                }
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        if (res == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // The Counted field is read with the rest of the struct but not copied into
            // BrightnessResult.
            var r = Marshal.PtrToStructure<IbResult>(res);
            // The native histogram is taken to hold exactly 256 ints, one per brightness level,
            // and is copied before ib_free releases it.
            var hist = new int[256];
            Marshal.Copy(r.Histogram, hist, 0, hist.Length);
            return new BrightnessResult
            {
                Average = r.Average, BrightRatio = r.BrightRatio, NonBlackRatio = r.NonBlackRatio,
                Histogram = hist, SourceWidth = w, SourceHeight = h
            };
        }
        finally
        {
            // Frees the native result after the histogram has been copied or the copy has thrown.
            ib_free(res);
        }
    }

    // ── 文件名规则 / 是否透明图 ─────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr rn_apply(
        IntPtr name, int nameLen, IntPtr op, int opLen, int n,
        IntPtr prefix, int prefixLen, IntPtr suffix, int suffixLen,
        IntPtr find, int findLen, IntPtr replace, int replaceLen);

    /// <summary>
    /// Nonzero means the name contains a character the native rule rejects; HasInvalidFileNameChar
    /// maps that to true.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rn_has_invalid(IntPtr name, int len);

    /// <summary>
    /// Frees an RsString returned by rn_apply.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void rn_free_string(IntPtr s);

    /// <summary>
    /// Every flag goes over as an int 1 or 0, and the stroke colour bytes are widened to int.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr it_analyze(
        IntPtr data, int w, int h, int threshold, int minArea,
        int scheme, int deep, int baseKind, int dim,
        int strokeOn, int strokeR, int strokeG, int strokeB, int strokeW);

    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void it_free(IntPtr result);

    /// <summary>
    /// Writes legend pixels straight into the managed array, which is marshalled for the call.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void it_build_legend(byte[] outBytes, int w, int h, int scheme, int deep);

    /// <summary>
    /// 透明区域检测：alpha &lt; threshold 的像素分区、小于 minArea 的区域忽略，其余按配色标在底图上。
    /// bgra 为直通 BGRA32，stride=w*4。DLL 没装或参数无效返回 null。
    /// </summary>
    public static TransparentResult? AnalyzeTransparent(byte[] bgra, int w, int h, int threshold, int minArea,
        int scheme, bool deep, int baseKind, bool dim, bool strokeOn, byte r, byte g, byte b, int strokeW)
    {
        // Same input check as the other image entry points: positive sizes and at least w*h*4
        // bytes.
        if (w <= 0 || h <= 0 || bgra.Length < (long)w * h * 4)
        {
            return null;
        }
        IntPtr res;
        try
        {
            unsafe
            {
                fixed (byte* p = bgra)
                {
                    // Booleans become 1 or 0; the byte colour components widen to int without
                    // change.
                    res = it_analyze((IntPtr)p, w, h, threshold, minArea, scheme, deep ? 1 : 0, baseKind,
                        dim ? 1 : 0, strokeOn ? 1 : 0, r, g, b, strokeW);
                }
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        if (res == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // The header carries two separate native buffers, Bgra and Kept, both sized from its
            // Width and Height.
            var it = Marshal.PtrToStructure<ItResult>(res);
            var px = new byte[it.Width * it.Height * 4];
            // One byte per pixel, so a 10×4 result gives a 160-byte image and a 40-byte keep mask.
            var kept = new byte[it.Width * it.Height];
            Marshal.Copy(it.Bgra, px, 0, px.Length);
            Marshal.Copy(it.Kept, kept, 0, kept.Length);
            return new TransparentResult
            {
                Bgra = px, Kept = kept, Width = it.Width, Height = it.Height,
                TransCount = it.TransCount, FullCount = it.FullCount,
                RegionCount = it.RegionCount, IgnoredRegions = it.IgnoredRegions, HasAlpha = it.HasAlpha != 0
            };
        }
        finally
        {
            // Frees the native result, including both buffers, after copying or after a failed
            // copy.
            it_free(res);
        }
    }

    // ── 九宫格 9-Patch ────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ap_parse9(IntPtr src, int w, int h, int[] outBuf, int cap);

    /// <summary>
    /// The guides array and its length are passed separately; RenderPadded sends a length of 0 when
    /// it has no guides.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ap_render(
        IntPtr src, int sw, int sh, int canvasW, int canvasH, int padding,
        int keepRatio, int bgR, int bgG, int bgB, double opacity,
        int[] guides, int guidesLen);

    /// <summary>
    /// Frees an ApResult returned by ap_render.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ap_free(IntPtr result);

    // ── 图标转换 ──────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ift_quality_level(double quality);

    /// <summary>
    /// Returns an IfBlob pointer that TakeIfBlob copies and then frees.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ift_flatten_black(IntPtr src, uint w, uint h);

    /// <summary>
    /// The PNG length goes over as a 64-bit unsigned value.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ift_svg_wrap(IntPtr png, ulong pngLen, uint w, uint h);

    /// <summary>
    /// Frees IfBlob results; used only through TakeIfBlob.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ift_free_blob(IntPtr blob);

    // ── 九宫格编辑 ────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr np_detect(IntPtr src, uint w, uint h);

    /// <summary>
    /// Returns an NpBlob whose bytes ParseNinePatchSource reads as 32-bit ints.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr np_parse(IntPtr src, uint w, uint h);

    /// <summary>
    /// The four marker arrays go over as raw pointers, so each must be at least as long as the
    /// native side reads for the given sizes.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr np_render_single(IntPtr src, uint sw, uint sh, int nine,
        IntPtr top, IntPtr left, IntPtr bottom, IntPtr right,
        int insetL, int insetR, int insetT, int insetB, int tw, int th, int withBorder);

    /// <summary>
    /// Segment arrays are passed by value with separate counts, hn for horizontal and vn for
    /// vertical.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr np_nineslice(IntPtr src, uint sw, uint sh, NpSeg[] hsegs, int hn,
        NpSeg[] vsegs, int vn, int dstW, int dstH, double fit);

    /// <summary>
    /// Returns an NpCanvas pointer that TakeCanvas copies and frees with np_free.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr np_build(IntPtr src, uint sw, uint sh, int baseW, int baseH,
        NpSeg[] hsegs, int hn, NpSeg[] vsegs, int vn, int padL, int padR, int padT, int padB,
        double exportScale, int padMode, double padValue);

    /// <summary>
    /// Frees NpCanvas results, used through TakeCanvas.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void np_free(IntPtr canvas);

    /// <summary>
    /// Frees NpBlob results, used through TakeBlob.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void np_free_blob(IntPtr blob);

    /// <summary>
    /// [In, Out] copies the array back after the call, so clamped values land in the managed array
    /// that ClampSegs reads.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int np_clamp_segs([In, Out] NpSeg[] segs, int n, int total);

    /// <summary>
    /// [In, Out] brings the clamped left, right, top and bottom values back into the managed array.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int np_clamp_pad([In, Out] int[] pad, int w, int h);

    /// <summary>
    /// Returns width in the high 32 bits and height in the low 32 bits; TargetSize splits them.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern long np_target_size(int w, int h, int mode, double mult);

    /// <summary>
    /// Returns A in the high 32 bits and B in the low 32 bits; InitSegment splits them.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern long np_init_seg(int len);

    // ── 音频 ──────────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr au_pcm16(IntPtr src, uint frames, uint channels);

    /// <summary>
    /// Takes signed 16-bit PCM bytes and returns an AuBlob holding a complete WAV file.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr au_wav(IntPtr pcm, ulong len, uint channels, uint sampleRate);

    /// <summary>
    /// Like au_wav but also takes the frame count, and returns an AIFF file.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr au_aiff(IntPtr pcm, ulong len, uint channels, uint sampleRate, uint frames);

    /// <summary>
    /// Returns an AuBlob of floats: every column's minimum followed by every column's maximum.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr au_peaks(IntPtr src, uint frames, uint channels, uint columns,
        uint sampleRate, double viewStartSec, double viewSeconds);

    /// <summary>
    /// Returns an AuBlob of interleaved floats covering the requested time span.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr au_slice(IntPtr src, uint frames, uint channels, uint sampleRate,
        double startSec, double endSec);

    /// <summary>
    /// segs holds one frame count per part; count is the number of parts, not the total number of
    /// frames.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr au_concat(IntPtr src, uint[] segs, uint count, uint channels);

    /// <summary>
    /// Returns the sample position for a time; SampleIndex passes it through unchanged.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int au_sample_index(double sec, uint sampleRate, uint frames);

    /// <summary>
    /// Frees AuBlob results, used only through TakeAu.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void au_free_blob(IntPtr blob);

    // ── 纯色图生成 ────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr sc_generate(
        int width, int height, byte r, byte g, byte b, byte a,
        int rtl, int rtr, int rbr, int rbl,
        byte bgR, byte bgG, byte bgB, byte bgA);

    /// <summary>
    /// Frees the ScCanvas returned by sc_generate.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sc_free(IntPtr canvas);

    // ── 图片格式信息 ──────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr rg_detect(IntPtr data, nuint len);

    /// <summary>
    /// Frees the result of rg_detect.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void rg_free(IntPtr info);

    // ── 数字图标（layout + filename）───────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ni_layout(uint ch, int width, int height, float size, float gapPercent,
        int square, float ascent, float descent, out NiLayout layout);

    /// <summary>
    /// The background text goes over as UTF-16 with its length in chars; the result is an RsString
    /// pointer.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ni_filename(uint ch, int square, int gapPercent, IntPtr bg, int bgLen);

    /// <summary>
    /// Frees the RsString returned by ni_filename.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ni_free_string(IntPtr s);

    // ── 图片分色：recolor / 取色盘 ─────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr rc_recolor(IntPtr src, int w, int h, int mode,
        int r, int g, int b, float a, RcMap[] maps, int n);

    /// <summary>
    /// Writes up to cap bytes of r,g,b triples into outBuf and returns how many triples it wrote.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rc_palette(IntPtr src, int w, int h, byte[] outBuf, int cap);

    /// <summary>
    /// Frees the RcCanvas returned by rc_recolor.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void rc_free(IntPtr canvas);

    /// <summary>
    /// 改色：mode 0=纯色替换，1=保留明暗，2=按映射替换；a 为目标不透明度（0–1）。
    /// bgra 为直通 BGRA32，stride=w*4，结果同格式。DLL 没装或参数无效返回 null。
    /// </summary>
    public static byte[]? Recolor(byte[] bgra, int w, int h, int mode, byte r, byte g, byte b, float a, RcMap[] maps)
    {
        // Rejects non-positive sizes and short buffers before any native call.
        if (w <= 0 || h <= 0 || bgra.Length < (long)w * h * 4)
        {
            return null;
        }
        IntPtr res;
        try
        {
            unsafe
            {
                fixed (byte* p = bgra)
                {
                    // The maps array is marshalled by value with its length; mode and alpha go
                    // over unchanged.
                    res = rc_recolor((IntPtr)p, w, h, mode, r, g, b, a, maps, maps.Length);
                }
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        if (res == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // Width and Height come from the native header, and the copy reads Width*Height*4
            // bytes from Data.
            var c = Marshal.PtrToStructure<RcCanvas>(res);
            var outBuf = new byte[c.Width * c.Height * 4];
            Marshal.Copy(c.Data, outBuf, 0, outBuf.Length);
            return outBuf;
        }
        finally
        {
            // Frees the native canvas after the copy, or after a failed one.
            rc_free(res);
        }
    }

    /// <summary>主色（最多 8 个，像素多的在前）。DLL 没装返回 null。</summary>
    public static List<(byte r, byte g, byte b)>? RecolorPalette(byte[] bgra, int w, int h)
    {
        if (w <= 0 || h <= 0 || bgra.Length < (long)w * h * 4)
        {
            return null;
        }
        // Room for eight r,g,b triples, 24 bytes; the capacity passed to rc_palette is this
        // length.
        var buf = new byte[8 * 3];
        int n;
        try
        {
            unsafe
            {
                fixed (byte* p = bgra)
                {
                    // n is the number of triples written, not the number of bytes.
                    n = rc_palette((IntPtr)p, w, h, buf, buf.Length);
                }
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        var list = new List<(byte r, byte g, byte b)>();
        // A non-positive n leaves the list empty; null is returned only when the library or entry
        // point is missing.
        for (int i = 0; i < n; i++)
        {
            // Triple i sits at bytes 3i to 3i+2 in r,g,b order; with n = 2 the colours are
            // buf[0..3] and buf[3..6].
            list.Add((buf[i * 3], buf[i * 3 + 1], buf[i * 3 + 2]));
        }
        return list;
    }

    // ── 图标导入 / 背景 ───────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int bg_layout(int bgW, int bgH, int iconW, int iconH,
        float sizePercent, float radiusPercent, out BgLayout layout);

    // ── 加水印的打点 ──────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr wm_plan(int width, int height, float densityPercent, float opacityPercent);

    /// <summary>
    /// Frees a WmPlan, including its point array.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void wm_free_plan(IntPtr plan);

    // ── 主色切 ────────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr mc_path(IntPtr pts, int n, int close);

    /// <summary>
    /// Frees a McPath, including its command array.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void mc_free_path(IntPtr path);

    /// <summary>
    /// Returns a McCut pointer holding the result pixels and the number of kept pixels.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr mc_color_cut(IntPtr src, int w, int h,
        int r, int g, int b, float tol);

    /// <summary>
    /// Frees a McCut returned by mc_color_cut.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void mc_free_cut(IntPtr cut);

    /// <summary>
    /// Counts over px pixels; AlphaKept passes the pixel count, not the byte count.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int mc_alpha_kept(IntPtr src, int px);

    // ── 自动 / 点击抠图 ───────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr icu_auto(IntPtr src, int w, int h, int threshold,
        double minArea, int dilate, int bgType, int r, int g, int b);

    /// <summary>
    /// seeds points at 2*n ints laid out as x,y pairs.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr icu_click(IntPtr src, int w, int h, IntPtr seeds, int n,
        int tolerance, int bgType, int r, int g, int b);

    /// <summary>
    /// Frees McCut results from icu_auto and icu_click; ReadCut calls it.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void icu_free(IntPtr cut);

    // ── 动图预览 ──────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr fp_plan(IntPtr data, int len);

    /// <summary>
    /// Frees the FpPlanRaw returned by fp_plan along with its arrays.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void fp_free_plan(IntPtr plan);

    /// <summary>
    /// loopMode goes over as 1 or 0; the result is the next position as computed natively.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int fp_next(int cur, int len, int step, int loopMode);

    /// <summary>
    /// delta is the signed step the user asked for.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int fp_step(int cur, int len, int step, int delta);

    /// <summary>
    /// percent is narrowed to float by SeekFrame.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int fp_seek(float percent, int len);

    /// <summary>
    /// Returns two ints packed in a long, high half first; ShownFrame splits them.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern long fp_shown(int cur, int len, int step);

    /// <summary>
    /// Reads len ints from nums and returns an FpStatsRaw pointer.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr fp_stats(IntPtr nums, int len);

    /// <summary>
    /// Frees FpStatsRaw results and their gap arrays.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void fp_free_stats(IntPtr stats);

    // ── 字库编辑器：TTF 生成 ──────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ttf_new(int upm, int ascent, int descent,
        int margin, int threshold, float approx, float minArea);

    /// <summary>
    /// Adds one image to the builder behind h; FontAdd always passes hasAlpha as 1.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ttf_add(IntPtr h, uint ch, IntPtr rgba, int w, int ht, int hasAlpha);

    /// <summary>
    /// Read through FontCount, which returns 0 for a zero handle.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ttf_count(IntPtr h);

    /// <summary>
    /// Read through FontSkipped, which returns 0 for a zero handle.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ttf_skipped(IntPtr h);

    /// <summary>
    /// Returns a pointer to the font bytes and their length through outLen; both must go back to
    /// ttf_free_bytes.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ttf_build(IntPtr h, IntPtr family, uint familyLen, out uint outLen);

    /// <summary>
    /// Takes the length as well as the pointer, so FontBuild passes back the same len it received.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ttf_free_bytes(IntPtr p, uint len);

    /// <summary>
    /// Releases the builder handle; FontFree skips zero handles.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ttf_free(IntPtr h);

    /// <summary>
    /// Returns UTF-16 text whose length in chars comes back through outLen.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ttf_file_name(IntPtr family, uint familyLen, out uint outLen);

    /// <summary>
    /// Frees a string from ttf_file_name; needs the same length.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ttf_free_string(IntPtr p, uint len);

    // ── 视频编辑 ──────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr fv_probe_args(IntPtr path, uint pathLen, out uint outLen);

    /// <summary>
    /// flat and fileName go over as UTF-16 with char lengths; the result is tab-and-newline text
    /// freed with fv_free_string.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr fv_info_rows(IntPtr flat, uint flatLen, IntPtr fileName, uint nameLen,
        long fileSize, out uint outLen);

    /// <summary>
    /// Returns newline-separated argument text with its length in chars through lenOut.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr fv_thumb_args_at(IntPtr input, uint inputLen, IntPtr output,
        uint outputLen, double time, out uint lenOut);

    /// <summary>
    /// Frees strings from every fv_ export; callers pass the pointer and length they received.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void fv_free_string(IntPtr p, uint len);

    // ── 视频抽帧 ──────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr vf_plan(uint mode, double p1, double p2, double p3, double duration,
        double fps, uint total, ulong seed, out uint outLen);

    /// <summary>
    /// Returns newline-separated argument text; quality arrives already clamped to 0–100 by
    /// FrameArgs.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr vf_frame_args(IntPtr input, uint inputLen, double time,
        IntPtr format, uint formatLen, uint quality, IntPtr output, uint outputLen, out uint lenOut);

    /// <summary>
    /// Returns the file name as UTF-16 text with its length in chars through lenOut.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr vf_file_name(IntPtr videoName, uint nameLen, double time, ulong index,
        IntPtr format, uint formatLen, out uint lenOut);

    /// <summary>
    /// Returns the stem as UTF-16 text with its length in chars.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr vf_stem(IntPtr name, uint nameLen, out uint lenOut);

    /// <summary>
    /// Frees strings from every vf_ export, pointer and length together.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void vf_free_string(IntPtr p, uint len);

    // ── 视频拆切 ──────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr vc_resolve(uint mode, double a, double b, double duration,
        double fps, uint total, out uint outLen);

    /// <summary>
    /// hasAudio goes over as 1 or 0; the result is newline-separated argument text.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr vc_encode_args(IntPtr input, uint inputLen, double start, double end,
        int hasAudio, IntPtr output, uint outputLen, out uint lenOut);

    /// <summary>
    /// Returns the output name as UTF-16 text with its char length.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr vc_file_name(IntPtr stem, uint stemLen, out uint lenOut);

    /// <summary>
    /// Frees strings from every vc_ export.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void vc_free_string(IntPtr p, uint len);

    // ── 视频延长 ──────────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr vw_resolve(int byFrames, double frameTime, double insertTime,
        double extendValue, double duration, double fps, uint totalFrames, out uint outLen);

    /// <summary>
    /// Three UTF-16 paths go over with their char lengths alongside the same numeric plan inputs
    /// that vw_resolve takes.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr vw_extend_args(IntPtr input, uint inputLen, IntPtr framePng,
        uint framePngLen, IntPtr output, uint outputLen, int byFrames, double frameTime,
        double insertTime, double extendValue, double duration, double fps, uint totalFrames,
        out uint lenOut);

    /// <summary>
    /// Returns the output name as UTF-16 text with its char length.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr vw_file_name(IntPtr stem, uint stemLen, out uint lenOut);

    /// <summary>
    /// Frees strings from every vw_ export.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void vw_free_string(IntPtr p, uint len);

    // ── 图片导出为 PDF ────────────────────────────────────────────────────
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr px_order(IntPtr nameData, int nameLen, IntPtr sizes, int n);

    /// <summary>
    /// Frees the PxOrderRaw returned by px_order along with its index array.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void px_free_order(IntPtr p);

    /// <summary>
    /// Returns the page height as a float; PdfPageHeightMm passes it through.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern float px_page_height(float imgW, float imgH, float pageW);

    /// <summary>
    /// baseLen counts UTF-16 chars; the result is an RsString pointer freed with px_free_string.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr px_pdf_name(IntPtr baseName, int baseLen, int count);

    /// <summary>
    /// Same convention as px_pdf_name, with a page number instead of a count.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr px_page_name(IntPtr baseName, int baseLen, int page);

    /// <summary>
    /// Frees RsString results from px_pdf_name and px_page_name.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern void px_free_string(IntPtr s);

    /// <summary>
    /// Returns width in the high 32 bits and height in the low 32 bits.
    /// </summary>
    [DllImport("colorsampler", CallingConvention = CallingConvention.Cdecl)]
    private static extern long px_raster(float wPt, float hPt, float scale);

    /// <summary>DLL 缺失或老版本时统一抛出的异常。</summary>
    internal static InvalidOperationException CoreMissing(string entry)
    {
        // Builds the exception but does not throw it, so callers write throw CoreMissing(...) or
        // use it after ?? throw.
        return new InvalidOperationException("Rust 核心不可用（" + entry + "）：colorsampler.dll 缺失或版本过旧。");
    }

    // ── 授权 / 签名 ───────────────────────────────────────────────────────

    /// <summary>设备信息（两段 ASCII 文本 + 强度）。失败时抛异常。</summary>
    internal static unsafe (string, string, int) DeviceInfo()
    {
        // Fixed buffer sizes of 64 and 32 bytes go over as the limits the native side may write.
        byte[] info = new byte[64];
        byte[] source = new byte[32];
        int strength;
        // Both buffers stay pinned until ty_device_info returns.
        fixed (byte* pi = info)
        {
            fixed (byte* ps = source)
            {
                // strength is only meaningful when rc is 0; any other code throws before it is
                // used.
                int rc = ty_device_info(pi, (nuint)info.Length, ps, (nuint)source.Length, out strength);
                if (rc != 0)
                {
                    throw CoreMissing($"ty_device_info rc={rc}");
                }
            }
        }
        // Each buffer is cut at its first zero byte, so unused tail bytes do not reach the
        // returned strings.
        return (AsciiZ(info), AsciiZ(source), strength);
    }

    /// <summary>
    /// Reads ASCII up to the first zero byte, or the whole buffer when it has no zero byte.
    /// </summary>
    private static string AsciiZ(byte[] buf)
    {
        // With bytes 65,66,0,67 the index is 2 and the result is "AB"; with no zero byte the index
        // is -1 and the full length is used.
        int end = Array.IndexOf(buf, (byte)0);
        return Encoding.ASCII.GetString(buf, 0, end < 0 ? buf.Length : end);
    }

    /// <summary>V3 签名：返回 (header 签名, body 签名)，各 64 个 ASCII 字符。失败时抛异常。</summary>
    internal static unsafe (string, string) SealV3(string headerPreimage, string bodyPreimage, string nonceHex)
    {
        // The two preimages are UTF-8 encoded, while the nonce below is encoded as ASCII.
        byte[] hdr = Encoding.UTF8.GetBytes(headerPreimage);
        byte[] body = Encoding.UTF8.GetBytes(bodyPreimage);
        // ASCII encoding replaces any non-ASCII character with '?', so the nonce is expected to
        // hold plain hex digits.
        byte[] nonce = Encoding.ASCII.GetBytes(nonceHex);
        // Each output buffer is 65 bytes, but only the first 64 are turned into text after the
        // call.
        byte[] outH = new byte[65];
        byte[] outB = new byte[65];
        fixed (byte* ph = hdr)
        {
            fixed (byte* pb = body)
            {
                fixed (byte* pn = nonce)
                {
                    fixed (byte* poh = outH)
                    {
                        fixed (byte* pob = outB)
                        {
                            // All five buffers stay pinned through the call; any nonzero rc
                            // throws, so no partial output is returned.
                            int rc = ty_seal_v3(ph, (nuint)hdr.Length, pb, (nuint)body.Length, pn, (nuint)nonce.Length,
                                poh, (nuint)outH.Length, pob, (nuint)outB.Length);
                            if (rc != 0)
                            {
                                throw CoreMissing($"ty_seal_v3 rc={rc}");
                            }
                        }
                    }
                }
            }
        }
        // Exactly 64 ASCII characters are taken from each buffer, whatever the 65th byte holds.
        return (Encoding.ASCII.GetString(outH, 0, 64), Encoding.ASCII.GetString(outB, 0, 64));
    }

    /// <summary>V2 签名：64 个 ASCII 字符。失败时抛异常。</summary>
    internal static unsafe string SignV2(string preimage, string nonceHex)
    {
        // The preimage is UTF-8 while the nonce is ASCII, the same split as SealV3.
        byte[] pre = Encoding.UTF8.GetBytes(preimage);
        byte[] nonce = Encoding.ASCII.GetBytes(nonceHex);
        // 65 bytes are offered to the native side, and 64 are read back.
        byte[] outBuf = new byte[65];
        fixed (byte* pp = pre)
        {
            fixed (byte* pn = nonce)
            {
                fixed (byte* po = outBuf)
                {
                    int rc = ty_sign_v2(pp, (nuint)pre.Length, pn, (nuint)nonce.Length, po, (nuint)outBuf.Length);
                    if (rc != 0)
                    {
                        throw CoreMissing($"ty_sign_v2 rc={rc}");
                    }
                }
            }
        }
        // Returns the first 64 ASCII characters; the 65th byte is ignored.
        return Encoding.ASCII.GetString(outBuf, 0, 64);
    }

    /// <summary>
    /// A zero pointer from the native side becomes the empty string instead of null.
    /// </summary>
    internal static string LicenseLoad() => TakeString(ty_license_load(), ty_free_rs) ?? "";

    /// <summary>
    /// Passes the native return code through unchanged; callers interpret it.
    /// </summary>
    internal static int LicenseClear() => ty_license_clear();

    /// <summary>
    /// The JSON goes over as UTF-8 bytes with an explicit length, not a terminated string.
    /// </summary>
    internal static unsafe int LicenseSave(string json)
    {
        byte[] b = Encoding.UTF8.GetBytes(json);
        fixed (byte* p = b)
        {
            return ty_license_save(p, (nuint)b.Length);
        }
    }

    /// <summary>本地到期判定：返回判定 JSON。</summary>
    internal static unsafe string LicenseEvaluate(string stateJson, long lastCheckMs)
    {
        // Encoded to UTF-8 before pinning; an empty string gives a zero-length array.
        byte[] b = Encoding.UTF8.GetBytes(stateJson);
        fixed (byte* p = b)
        {
            // A zero pointer means no result and is turned into an exception; otherwise the
            // RsString text is copied and then freed.
            return TakeString(ty_license_evaluate(p, (nuint)b.Length, lastCheckMs), ty_free_rs)
                ?? throw CoreMissing("ty_license_evaluate");
        }
    }

    /// <summary>授权服务调用：返回响应 JSON；'!' 开头的结果（服务不可达等）抛异常。</summary>
    internal static unsafe string ApiCall(string op, string payloadJson, string? token, string appVersion)
    {
        // All four strings are sent as UTF-8 bytes with lengths, so none needs a terminator.
        byte[] o = Encoding.UTF8.GetBytes(op);
        byte[] pl = Encoding.UTF8.GetBytes(payloadJson);
        // A null token is sent as zero bytes, the same as an empty token.
        byte[] t = Encoding.UTF8.GetBytes(token ?? "");
        byte[] v = Encoding.UTF8.GetBytes(appVersion);
        string? text;
        // Stacked fixed statements keep all four arrays pinned for the single call.
        fixed (byte* po = o)
        fixed (byte* pp = pl)
        fixed (byte* pt = t)
        fixed (byte* pv = v)
        {
            // TakeString copies the response and frees it with ty_free_rs before the arrays are
            // unpinned.
            text = TakeString(ty_api_call(po, (nuint)o.Length, pp, (nuint)pl.Length, pt, (nuint)t.Length,
                pv, (nuint)v.Length), ty_free_rs);
        }
        // Zero from the native side means no response object at all, reported as the core-missing
        // error.
        if (text is null)
        {
            throw CoreMissing("ty_api_call");
        }
        // A leading '!' marks an error whose text follows: "!abc" throws with message "abc", while
        // any other text is returned whole.
        return text.StartsWith('!') ? throw new InvalidOperationException(text[1..]) : text;
    }

    /// <summary>空串不分配，返回 IntPtr.Zero。</summary>
    private static IntPtr AllocUtf16(string s)
    {
        // Copies the string into unmanaged memory as UTF-16 with a terminator; the caller must
        // release it with Marshal.FreeHGlobal.
        if (!string.IsNullOrEmpty(s))
        {
            return Marshal.StringToHGlobalUni(s);
        }
        // An empty or null string yields no allocation, so callers send a zero pointer with a
        // length of 0 and must skip freeing it.
        return IntPtr.Zero;
    }

    // ── 规则改名 ──────────────────────────────────────────────────────────

    /// <summary>规则改名的字符串运算。返回 null = DLL 没装（老 DLL 也一样），调用方走 C# 本体。</summary>
    public static string? ApplyNameRule(string name, string op, int n, string prefix, string suffix,
        string find, string replace)
    {
        // All pointers start at zero so the finally can free only what was actually allocated,
        // even if an allocation throws part-way.
        IntPtr pin = IntPtr.Zero, pop = IntPtr.Zero, ppre = IntPtr.Zero, psuf = IntPtr.Zero;
        IntPtr pfind = IntPtr.Zero, prep = IntPtr.Zero;
        try
        {
            // Each length passed below is the string's Length in UTF-16 chars, matching the Uni
            // allocation.
            pin = AllocUtf16(name); pop = AllocUtf16(op); ppre = AllocUtf16(prefix);
            psuf = AllocUtf16(suffix); pfind = AllocUtf16(find); prep = AllocUtf16(replace);
            // n goes over unchanged; an empty argument arrives as a zero pointer with length 0.
            IntPtr r = rn_apply(pin, name.Length, pop, op.Length, n, ppre, prefix.Length,
                psuf, suffix.Length, pfind, find.Length, prep, replace.Length);
            // Zero from the native side is treated like a missing library: null, so the caller
            // takes the managed path.
            if (r == IntPtr.Zero) return null;
            try
            {
                // RsString gives a data pointer and a length in UTF-16 chars.
                RsString v = Marshal.PtrToStructure<RsString>(r);
                // A non-positive length or a zero data pointer gives the empty string, not null,
                // so an empty rename result is kept apart from a failed call.
                return v.Len <= 0 || v.Data == IntPtr.Zero ? "" : Marshal.PtrToStringUni(v.Data, v.Len);
            }
            finally { rn_free_string(r); }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        finally
        {
            // Frees every buffer that was allocated, including after an exception or an early
            // return.
            foreach (IntPtr p in new[] { pin, pop, ppre, psuf, pfind, prep })
                if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
        }
    }

    /// <summary>名字里有非法字符吗。DLL 没装返回 false。</summary>
    public static bool HasInvalidFileNameChar(string name)
    {
        // Starts at zero so the finally knows whether there is anything to free.
        IntPtr pin = IntPtr.Zero;
        try
        {
            // An empty name sends a zero pointer with length 0.
            pin = AllocUtf16(name);
            // Any nonzero native result means at least one invalid character.
            return rn_has_invalid(pin, name.Length) != 0;
        }
        catch (EntryPointNotFoundException) { return false; }
        catch (DllNotFoundException) { return false; }
        finally { if (pin != IntPtr.Zero) Marshal.FreeHGlobal(pin); }
    }

    /// <summary>图例像素（w×h×4）。DLL 没装时返回全零缓冲。</summary>
    public static byte[] BuildLegend(int w, int h, int scheme, bool deep)
    {
        // Each dimension is raised to at least 1 for the buffer size only; w = 0 and h = 5 give
        // 1*5*4 = 20 bytes, while the native call still receives 0 and 5.
        var buf = new byte[Math.Max(1, w) * Math.Max(1, h) * 4];
        // If the library is missing, the zero-filled buffer is returned unchanged.
        try { it_build_legend(buf, w, h, scheme, deep ? 1 : 0); }
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
        return buf;
    }

    /// <summary>
    /// Returns the guide values parsed from a .9.png border, or null when the image is smaller than
    /// 3×3, the native side finds nothing, or the library is missing.
    /// </summary>
    public static int[]? ParseNinePatch(byte[] bgra, int w, int h)
    {
        // A border needs at least one content pixel between the two border pixels, so both sides
        // must be at least 3.
        if (w < 3 || h < 3)
        {
            return null;
        }
        // Capacity grows with the perimeter plus a margin of 32; a 20×10 image gives (20+10)*2+32
        // = 92 ints.
        int[] output = new int[(w + h) * 2 + 32];
        int count;
        try
        {
            // GCHandle pins the array without an unsafe block, and the pin is released in the
            // finally below.
            GCHandle pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            try
            {
                // The return value is how many ints were written into output.
                count = ap_parse9(pin.AddrOfPinnedObject(), w, h, output, output.Length);
            }
            finally
            {
                pin.Free();
            }
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        // Zero or a negative count means no guides were found.
        if (count <= 0)
        {
            return null;
        }
        // Trims the buffer to the written count so callers see only valid entries.
        var segs = new int[count];
        Array.Copy(output, segs, count);
        return segs;
    }

    /// <summary>
    /// 图片放进带内边距与背景色的画布（预乘 BGRA）；guides 为 <see cref="ParseNinePatch"/> 的结果时按 .9.png
    /// 处理（输出多 1px 标记边框）。DLL 缺失时为 null。
    /// </summary>
    public static unsafe PaddedResult? RenderPadded(byte[] bgra, int w, int h, int canvasW, int canvasH, int padding,
        bool keepRatio, byte r, byte g, byte b, double opacity, int[]? guides)
    {
        // Assigned only inside the try; a missing library returns before any result needs freeing.
        IntPtr res;
        try
        {
            fixed (byte* p = bgra)
            {
                // A null guides array is sent with length 0, which selects the plain padded
                // render; ParseNinePatch output selects the .9.png path.
                res = ap_render((IntPtr)p, w, h, canvasW, canvasH, padding, keepRatio ? 1 : 0, r, g, b, opacity,
                    guides!, guides?.Length ?? 0);
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        if (res == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // EffectivePadding is the padding the native side actually used, which callers receive
            // beside the pixels.
            var ap = Marshal.PtrToStructure<ApResult>(res);
            var bytes = new byte[ap.Width * ap.Height * 4];
            Marshal.Copy(ap.Data, bytes, 0, bytes.Length);
            // The pixels are premultiplied BGRA, Width*Height*4 bytes.
            return new PaddedResult { PremultipliedBgra = bytes, Width = ap.Width, Height = ap.Height, EffectivePadding = ap.EffectivePadding };
        }
        finally
        {
            ap_free(res);
        }
    }

    // ── 图标转换：质量等级 ────────────────────────────────────────────────

    /// <summary>质量 → 等级。DLL 无则 null。</summary>
    public static int? QualityLevel(double quality)
    {
        // Passes the native value through; only a missing library gives null.
        try { return ift_quality_level(quality); }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>
    /// 透明像素压到黑底上（JPG 无透明通道）：输入输出都是 w×h 的直通 BGRA32，输出 alpha 全为 255。DLL 无则抛异常。
    /// </summary>
    public static unsafe byte[] FlattenBlack(byte[] bgra, int w, int h)
    {
        // Every failure route ends in CoreMissing, so callers never see a null or a raw interop
        // exception here.
        try
        {
            fixed (byte* p = bgra)
            {
                // A zero result from the native side also throws, so a failed flatten and a
                // missing library look the same to callers.
                return TakeIfBlob(ift_flatten_black((IntPtr)p, (uint)w, (uint)h)) ?? throw CoreMissing("ift_flatten_black");
            }
        }
        catch (EntryPointNotFoundException) { throw CoreMissing("ift_flatten_black"); }
        catch (DllNotFoundException) { throw CoreMissing("ift_flatten_black"); }
    }

    /// <summary>把 PNG 字节包成 w×h 的 SVG 文本（UTF-8，内嵌 base64 图片）。DLL 无则抛异常。</summary>
    public static unsafe byte[] SvgWrap(byte[] png, int w, int h)
    {
        try
        {
            fixed (byte* p = png)
            {
                return TakeIfBlob(ift_svg_wrap((IntPtr)p, (ulong)png.Length, (uint)w, (uint)h)) ?? throw CoreMissing("ift_svg_wrap");
            }
        }
        catch (EntryPointNotFoundException) { throw CoreMissing("ift_svg_wrap"); }
        catch (DllNotFoundException) { throw CoreMissing("ift_svg_wrap"); }
    }

    /// <summary>
    /// Copies an IfBlob's bytes and frees it; zero gives null, and a zero-length blob gives an
    /// empty array, not null.
    /// </summary>
    private static byte[]? TakeIfBlob(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // The blob header holds a data pointer and a 64-bit length.
            var blob = Marshal.PtrToStructure<IfBlob>(handle);
            // The 64-bit length is cast to int for the array size.
            var bytes = new byte[(int)blob.Len];
            // Skips the copy for an empty blob, so a zero Data pointer with length 0 is never
            // read.
            if (blob.Len > 0)
            {
                Marshal.Copy(blob.Data, bytes, 0, bytes.Length);
            }
            return bytes;
        }
        finally
        {
            // Always frees the blob, including when the allocation or copy throws.
            ift_free_blob(handle);
        }
    }

    /// <summary>一个 Rust 字节体：内容复制一份再交还释放。</summary>
    private static byte[]? TakeBlob(IntPtr handle, out int len)
    {
        // len stays 0 on every null path, so callers can rely on it without checking the result
        // first.
        len = 0;
        if (handle == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var blob = Marshal.PtrToStructure<NpBlob>(handle);
            // Unlike TakeIfBlob, an empty blob is reported as null; DetectMarkers uses that to
            // mean "no markers".
            if (blob.Len == 0 || blob.Data == IntPtr.Zero)
            {
                return null;
            }
            // The 64-bit length is narrowed to int before allocating.
            len = (int)blob.Len;
            var bytes = new byte[len];
            Marshal.Copy(blob.Data, bytes, 0, len);
            return bytes;
        }
        finally
        {
            // The blob is freed on every path after a non-zero handle, even when it is empty.
            np_free_blob(handle);
        }
    }

    /// <summary>
    /// Copies an NpCanvas into an NpPixels and frees it with np_free; zero gives null.
    /// </summary>
    private static NpPixels? TakeCanvas(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var canvas = Marshal.PtrToStructure<NpCanvas>(handle);
            // Computed in uint and then cast; a 64×32 canvas gives 8192 bytes.
            int len = (int)(canvas.Width * canvas.Height) * 4;
            var bytes = new byte[len];
            Marshal.Copy(canvas.Data, bytes, 0, len);
            return new NpPixels { PremultipliedBgra = bytes, Width = (int)canvas.Width, Height = (int)canvas.Height };
        }
        finally
        {
            np_free(handle);
        }
    }

    // ── 九宫格 9-Patch ────────────────────────────────────────────────────

    /// <summary>
    /// 拉伸段夹回 1..total-1。DLL 缺失 / 老版本时原样不动。
    /// </summary>
    public static void ClampSegs(IReadOnlyList<StretchSegment> segs, int total)
    {
        // With no segments there is nothing to clamp, so the native call is skipped.
        if (segs.Count == 0)
        {
            return;
        }
        // Copies each segment's A and B into a blittable array the native side can change in
        // place.
        var raw = segs.Select(s => new NpSeg { A = s.A, B = s.B }).ToArray();
        try
        {
            // A return of 0 means nothing is written back, so the original segments stay exactly
            // as they were.
            if (np_clamp_segs(raw, raw.Length, total) == 0)
            {
                return;
            }
            // Writes the clamped values back into the same segment objects, in the same order as
            // the copied array.
            for (int i = 0; i < segs.Count; i++)
            {
                segs[i].A = raw[i].A;
                segs[i].B = raw[i].B;
            }
        }
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
    }

    /// <summary>内容边距夹回图内。DLL 缺失时原样不动。</summary>
    public static void ClampPad(ContentPadding p, int w, int h)
    {
        // Index order matters: 0 left, 1 right, 2 top, 3 bottom, matching the write-back below.
        var pad = new[] { p.Left, p.Right, p.Top, p.Bottom };
        try
        {
            // A return of 0 leaves the padding object untouched.
            if (np_clamp_pad(pad, w, h) == 0)
            {
                return;
            }
            // The four assignments mirror the array order built above.
            p.Left = pad[0];
            p.Right = pad[1];
            p.Top = pad[2];
            p.Bottom = pad[3];
        }
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
    }

    /// <summary>
    /// 目标尺寸预览。DLL 缺失时为 null（调用方回退 C#）。
    /// </summary>
    public static (int W, int H)? TargetSize(int w, int h, int mode, double mult)
    {
        try
        {
            // The native result packs two 32-bit values into one long.
            long packed = np_target_size(w, h, mode, mult);
            // Splits the halves: 0x000002800000_01E0 gives W = 640 and H = 480; the low half is
            // cast to int, so a value with bit 31 set would come out negative.
            return ((int)(packed >> 32), (int)(packed & 0xFFFFFFFFL));
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>初始拉伸段。DLL 缺失时为 null（调用方回退 C#）。</summary>
    public static (int A, int B)? InitSegment(int len)
    {
        try
        {
            // Packed the same way as TargetSize: A in the high half, B in the low half.
            long packed = np_init_seg(len);
            return ((int)(packed >> 32), (int)(packed & 0xFFFFFFFFL));
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>
    /// 边框标记：上、左、下、右各一组 0/1（长度 w-2、h-2、w-2、h-2）。边框上没有标记或 DLL 缺失时为 null。
    /// </summary>
    public static unsafe NpMarkers? DetectMarkers(byte[] bgra, int w, int h)
    {
        byte[]? m;
        try
        {
            fixed (byte* p = bgra)
            {
                // Only the blob bytes are kept; their length is ignored because the slices below
                // are computed from w and h.
                m = TakeBlob(np_detect((IntPtr)p, (uint)w, (uint)h), out _);
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        // Null covers a zero pointer, an empty blob or a zero data pointer from TakeBlob.
        if (m == null)
        {
            return null;
        }
        // Marker arrays exclude the two corner pixels of each edge, so they are w-2 and h-2 long.
        int cw = w - 2, ch = h - 2;
        // The blob is cut as top, left, bottom, right: w = 10 and h = 6 give cw = 8 and ch = 4, so
        // the slices are [0..8], [8..12], [12..20] and [20..].
        return new NpMarkers { Top = m[..cw], Left = m[cw..(cw + ch)], Bottom = m[(cw + ch)..(2 * cw + ch)], Right = m[(2 * cw + ch)..] };
    }

    /// <summary>
    /// 单图渲染成 tw×th（预乘 BGRA）。nine 时源图带 1px 边框、按标记拉伸；否则四边 inset 固定、中部拉伸。
    /// withBorder 时外加 1px 标记边框。DLL 缺失时为 null。
    /// </summary>
    public static unsafe NpPixels? RenderNinePatchSingle(byte[] bgra, int sw, int sh, bool nine,
        byte[] top, byte[] left, byte[] bottom, byte[] right,
        int insetL, int insetR, int insetT, int insetB, int tw, int th, bool withBorder)
    {
        try
        {
            // One fixed statement pins the image and all four marker arrays together for the
            // single render call.
            fixed (byte* p = bgra, t = top, l = left, b = bottom, r = right)
            {
                return TakeCanvas(np_render_single((IntPtr)p, (uint)sw, (uint)sh, nine ? 1 : 0,
                    (IntPtr)t, (IntPtr)l, (IntPtr)b, (IntPtr)r, insetL, insetR, insetT, insetB, tw, th, withBorder ? 1 : 0));
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>
    /// Copies segment endpoints into the blittable NpSeg form the native calls take.
    /// </summary>
    private static NpSeg[] ToNpSegs(IReadOnlyList<StretchSegment> segs) => segs.Select(s => new NpSeg { A = s.A, B = s.B }).ToArray();

    /// <summary>普通图按拉伸段排成 dstW×dstH，再缩放 fit 倍（预乘 BGRA）。DLL 缺失时为 null。</summary>
    public static unsafe NpPixels? RenderNineSlice(byte[] bgra, int sw, int sh, IReadOnlyList<StretchSegment> hSegs,
        IReadOnlyList<StretchSegment> vSegs, int dstW, int dstH, double fit)
    {
        // Both segment lists are converted before pinning so the arrays exist for the whole call.
        var hs = ToNpSegs(hSegs);
        var vs = ToNpSegs(vSegs);
        try
        {
            fixed (byte* p = bgra)
            {
                // hs.Length and vs.Length go over as hn and vn; fit goes over unchanged.
                return TakeCanvas(np_nineslice((IntPtr)p, (uint)sw, (uint)sh, hs, hs.Length, vs, vs.Length, dstW, dstH, fit));
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>
    /// 生成 .9.png 像素（含 1px 标记边框）：按 exportScale 缩放，拉伸段与内边距以 baseW×baseH 为准映射到本图；
    /// padMode 0 不留白、1 按比例（padValue %）、2 固定像素。DLL 缺失时为 null。
    /// </summary>
    public static unsafe NpPixels? BuildNinePatch(byte[] bgra, int sw, int sh, int baseW, int baseH,
        IReadOnlyList<StretchSegment> hSegs, IReadOnlyList<StretchSegment> vSegs, ContentPadding pad,
        double exportScale, int padMode, double padValue)
    {
        // Converted before the fixed block, as in RenderNineSlice.
        var hs = ToNpSegs(hSegs);
        var vs = ToNpSegs(vSegs);
        try
        {
            fixed (byte* p = bgra)
            {
                // Padding values go over in left, right, top, bottom order; padMode and padValue
                // go over unchanged.
                return TakeCanvas(np_build((IntPtr)p, (uint)sw, (uint)sh, baseW, baseH, hs, hs.Length, vs, vs.Length,
                    pad.Left, pad.Right, pad.Top, pad.Bottom, exportScale, padMode, padValue));
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>解析源 .9.png 的拉伸段与内边距（坐标不含边框）。DLL 缺失时为 null。</summary>
    public static unsafe NinePatchStretch? ParseNinePatchSource(byte[] bgra, int w, int h)
    {
        byte[]? raw;
        try
        {
            fixed (byte* p = bgra)
            {
                // The blob's length is discarded; the int values it holds describe how far to
                // read.
                raw = TakeBlob(np_parse((IntPtr)p, (uint)w, (uint)h), out _);
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        if (raw == null)
        {
            return null;
        }
        // Layout: baseW, baseH, padL, padR, padT, padB, hn, (a, b)×hn, vn, (a, b)×vn.
        var v = MemoryMarshal.Cast<byte, int>(raw).ToArray();
        // Cast reinterprets the bytes as 32-bit ints in machine byte order; the first six ints are
        // the base size and four paddings.
        var st = new NinePatchStretch
        {
            BaseW = v[0],
            BaseH = v[1],
            Pad = new ContentPadding { Left = v[2], Right = v[3], Top = v[4], Bottom = v[5] }
        };
        // The segment section starts after the six header ints.
        int i = 6;
        // Horizontal segments are read first, then vertical, with one shared cursor: if hn is 1,
        // v[6] is hn, v[7..8] is its pair, v[9] is vn, and vertical pairs start at v[10].
        foreach (var segs in new[] { st.HSegs, st.VSegs })
        {
            // Each list begins with its own count, read before its pairs.
            int n = v[i++];
            // Each step consumes two ints, the start and end of one segment.
            for (int k = 0; k < n; k++, i += 2)
            {
                segs.Add(new StretchSegment { A = v[i], B = v[i + 1] });
            }
        }
        return st;
    }

    // ── 音频 ──────────────────────────────────────────────────────────────

    private static byte[]? TakeAu(IntPtr handle)
    {
        // Zero means no result, so there is nothing to free.
        if (handle == IntPtr.Zero) return null;
        try
        {
            var blob = Marshal.PtrToStructure<AuBlob>(handle);
            // Empty blobs are reported as null, but freed first by the finally.
            if (blob.Len == 0 || blob.Data == IntPtr.Zero) return null;
            var bytes = new byte[(int)blob.Len];
            Marshal.Copy(blob.Data, bytes, 0, bytes.Length);
            return bytes;
        }
        finally { au_free_blob(handle); }
    }

    /// <summary>秒→采样位置。DLL 没装返回 null。</summary>
    public static int? SampleIndex(double sec, int sampleRate, int frames)
    {
        // Negative rates or frame counts become very large uint values after the cast.
        try { return au_sample_index(sec, (uint)sampleRate, (uint)frames); }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>
    /// Turns an audio blob into floats; a missing or empty blob becomes an empty array, never null.
    /// </summary>
    private static float[] AuFloats(IntPtr handle)
    {
        // Null from TakeAu becomes an empty array, so the conversion below always has something to
        // work on.
        var bytes = TakeAu(handle) ?? Array.Empty<byte>();
        // Trailing bytes that do not fill a whole float are dropped; 10 bytes give 2 floats.
        var floats = new float[bytes.Length / sizeof(float)];
        Buffer.BlockCopy(bytes, 0, floats, 0, floats.Length * sizeof(float));
        return floats;
    }

    /// <summary>切出 [start, end) 秒的交织 PCM（可为空）。DLL 没装返回 null。</summary>
    public static unsafe float[]? Slice(float[] interleaved, int frames, int channels, int rate, double start, double end)
    {
        try
        {
            // The samples stay pinned only while au_slice runs; the result is already copied when
            // AuFloats returns.
            fixed (float* p = interleaved)
                return AuFloats(au_slice((IntPtr)p, (uint)frames, (uint)channels, (uint)rate, start, end));
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>按 framesPerPart 依次接起首尾相连的各段交织 PCM。DLL 没装返回 null。</summary>
    public static unsafe float[]? Concat(float[] interleaved, int[] framesPerPart, int channels)
    {
        try
        {
            // framesPerPart is converted to a uint array, and its length tells the native side how
            // many parts to join.
            fixed (float* p = interleaved)
                return AuFloats(au_concat((IntPtr)p, Array.ConvertAll(framesPerPart, n => (uint)n), (uint)framesPerPart.Length, (uint)channels));
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>视窗内每列的 [min, max]（各声道合并）。DLL 没装返回 null。</summary>
    public static unsafe (float[] mins, float[] maxs)? Peaks(float[] interleaved, int frames, int channels, int columns,
        int rate, double viewStart, double viewSeconds)
    {
        try
        {
            float[] all;
            fixed (float* p = interleaved)
                all = AuFloats(au_peaks((IntPtr)p, (uint)frames, (uint)channels, (uint)columns, (uint)rate, viewStart, viewSeconds));
            // The native side returns every column's min, then every column's max.
            int n = all.Length / 2;
            // With 3 columns the array holds 6 floats: mins are [0..3] and maxs are [3..6]; an odd
            // length would put its extra value at the end of maxs.
            return (all[..n], all[n..]);
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>交织 f32 → s16 小端字节。DLL 没装返回 null。</summary>
    public static unsafe byte[]? Pcm16(float[] interleaved, int frames, int channels)
    {
        try
        {
            // An empty native result becomes an empty array, so null means only a missing library
            // or entry point.
            fixed (float* p = interleaved)
                return TakeAu(au_pcm16((IntPtr)p, (uint)frames, (uint)channels)) ?? Array.Empty<byte>();
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>s16 PCM → 完整 WAV 文件。DLL 没装返回 null。</summary>
    public static unsafe byte[]? Wav(byte[] pcm, int channels, int rate)
    {
        try
        {
            // The PCM byte count goes over as a 64-bit length; an empty result becomes an empty
            // array.
            fixed (byte* p = pcm)
                return TakeAu(au_wav((IntPtr)p, (ulong)pcm.Length, (uint)channels, (uint)rate)) ?? Array.Empty<byte>();
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>s16 PCM → 完整 AIFF 文件。DLL 没装返回 null。</summary>
    public static unsafe byte[]? Aiff(byte[] pcm, int channels, int rate, int frames)
    {
        try
        {
            // Unlike Wav, the frame count is passed as well; an empty result becomes an empty
            // array.
            fixed (byte* p = pcm)
                return TakeAu(au_aiff((IntPtr)p, (ulong)pcm.Length, (uint)channels, (uint)rate, (uint)frames)) ?? Array.Empty<byte>();
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>生成纯色图。DLL 没装或生成失败返回 null。</summary>
    public static NpPixels? SolidGenerate(int width, int height, byte r, byte g, byte b, byte a,
        int rtl, int rtr, int rbr, int rbl, byte bgR, byte bgG, byte bgB, byte bgA)
    {
        IntPtr h;
        try
        {
            // Rounding radii for the four corners are passed in the order top-left, top-right,
            // bottom-right, bottom-left, as the parameter names read.
            h = sc_generate(width, height, r, g, b, a, rtl, rtr, rbr, rbl, bgR, bgG, bgB, bgA);
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        if (h == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var c = Marshal.PtrToStructure<ScCanvas>(h);
            // Computed in uint and cast to int; a 200×100 canvas needs 80000 bytes.
            int n = (int)(c.Width * c.Height) * 4;
            var data = new byte[n];
            Marshal.Copy(c.Data, data, 0, n);
            return new NpPixels { PremultipliedBgra = data, Width = (int)c.Width, Height = (int)c.Height };
        }
        finally
        {
            sc_free(h);
        }
    }

    /// <summary>数字图标的版式。排不出或 DLL 没装返回 null。</summary>
    public static NiLayout? LayoutNumIcon(char ch, int width, int height, double size,
        double gapPercent, bool square, float ascent, float descent)
    {
        try
        {
            // A return of 0 from ni_layout means no layout, which becomes null; otherwise the
            // struct filled through out is returned.
            return ni_layout(ch, width, height, (float)size, (float)gapPercent, square ? 1 : 0,
                ascent, descent, out NiLayout l) == 0 ? null : l;
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>数字图标的文件名。DLL 没装返回 null。</summary>
    public static string? NumIconFileName(char ch, bool square, int gapPercent, string bgHex)
    {
        IntPtr pb = IntPtr.Zero;
        try
        {
            // The hex string is copied to UTF-16; an empty one goes over as a zero pointer with
            // length 0.
            pb = AllocUtf16(bgHex);
            // TakeString copies the native text and then frees it with ni_free_string; a zero
            // pointer gives null.
            return TakeString(ni_filename(ch, square ? 1 : 0, gapPercent, pb, bgHex.Length), ni_free_string);
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        finally { if (pb != IntPtr.Zero) Marshal.FreeHGlobal(pb); }
    }

    /// <summary>
    /// Copies an RsString and releases it through the given free function; zero gives null, and an
    /// empty string gives "".
    /// </summary>
    private static string? TakeString(IntPtr handle, Action<IntPtr> free)
    {
        if (handle == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var v = Marshal.PtrToStructure<RsString>(handle);
            // Len counts UTF-16 chars, matching PtrToStringUni; Cap is not read.
            return v.Len <= 0 || v.Data == IntPtr.Zero ? "" : Marshal.PtrToStringUni(v.Data, v.Len);
        }
        finally
        {
            // Frees with whichever function the caller passed, because each native module frees
            // its own strings.
            free(handle);
        }
    }

    // ── 图标导入 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 图块在背景图上的摆法。null = 排不出或 DLL 没装（老 DLL 也一样），调用方走本体。
    /// </summary>
    public static BgLayout? LayoutOnBackground(int bgW, int bgH, int iconW, int iconH,
        double sizePercent, double radiusPercent)
    {
        try
        {
            // 0 from bg_layout means no layout could be placed, which the caller sees as null.
            return bg_layout(bgW, bgH, iconW, iconH, (float)sizePercent, (float)radiusPercent, out BgLayout l) == 0
                ? null
                : l;
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    // ── 加水印 ────────────────────────────────────────────────────────────

    /// <summary>
    /// 加水印的打点：返回点坐标，alpha 由 Rust 给出。
    /// null = DLL 没装（老 DLL 也一样），调用方走本体。
    /// </summary>
    public static List<(float X, float Y)>? WatermarkPoints(int width, int height,
        double densityPercent, double opacityPercent, out double alpha)
    {
        // alpha is 1.0 on every path that returns before reading the plan.
        alpha = 1.0;
        IntPtr h;
        try
        {
            h = wm_plan(width, height, (float)densityPercent, (float)opacityPercent);
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        if (h == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var p = Marshal.PtrToStructure<WmPlan>(h);
            // Alpha is taken from the plan even when it holds no points.
            alpha = p.Alpha;
            // A plan with no points yields an empty list, not null, so callers can tell it apart
            // from a missing library.
            if (p.Count <= 0 || p.Points == IntPtr.Zero)
            {
                return [];
            }
            // Points arrive as a flat array of x,y float pairs, two floats per point.
            var buf = new float[p.Count * 2];
            Marshal.Copy(p.Points, buf, 0, buf.Length);
            var pts = new List<(float, float)>(p.Count);
            for (int i = 0; i < p.Count; i++)
            {
                // Point i uses floats 2i and 2i+1; 3 points read 6 floats.
                pts.Add((buf[i * 2], buf[i * 2 + 1]));
            }
            return pts;
        }
        finally
        {
            wm_free_plan(h);
        }
    }

    /// <summary>主色切：点 → 路径命令；无点返回空表。
    /// null = DLL 没装（老 DLL 也一样），调用方走本体。</summary>
    public static List<McCmd>? BuildCutPath(IReadOnlyList<(float X, float Y)> points, bool close)
    {
        // An empty input gives an empty command list without calling the native side.
        if (points.Count == 0)
        {
            return [];
        }
        // Flattens the points into x,y pairs so they can be pinned as one float array.
        var flat = new float[points.Count * 2];
        for (int i = 0; i < points.Count; i++)
        {
            flat[i * 2] = points[i].Item1;
            flat[i * 2 + 1] = points[i].Item2;
        }
        IntPtr h;
        try
        {
            unsafe
            {
                fixed (float* p = flat)
                {
                    // The count sent is the number of points, not the number of floats.
                    h = mc_path((IntPtr)p, points.Count, close ? 1 : 0);
                }
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        if (h == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var r = Marshal.PtrToStructure<McPath>(h);
            // No commands gives an empty list; null is kept for a missing library or a zero
            // pointer.
            if (r.Count <= 0 || r.Cmds == IntPtr.Zero)
            {
                return [];
            }
            // Each command takes five floats: the type code followed by two coordinate pairs.
            var buf = new float[r.Count * 5];
            Marshal.Copy(r.Cmds, buf, 0, buf.Length);
            var list = new List<McCmd>(r.Count);
            for (int i = 0; i < r.Count; i++)
            {
                int k = i * 5;
                // The type is stored as a float and cast back to int; the remaining four floats
                // are X1, Y1, X2 and Y2.
                list.Add(new McCmd((int)buf[k], buf[k + 1], buf[k + 2], buf[k + 3], buf[k + 4]));
            }
            return list;
        }
        finally
        {
            mc_free_path(h);
        }
    }

    /// <summary>
    /// 主色切：按主色 + 容差把图压成主色区保留、其余透明的图。
    /// bgra 为 BGRA32，stride=w*4；kept = 保留像素数。
    /// null = DLL 没装（老 DLL 也一样），调用方走本体。
    /// </summary>
    public static byte[]? ColorCut(byte[] bgra, int w, int h, byte r, byte g, byte b, double tolerance,
        out int kept)
    {
        kept = 0;
        // Rejects bad sizes and short buffers before any native call; kept stays 0.
        if (w <= 0 || h <= 0 || bgra.Length < (long)w * h * 4)
        {
            return null;
        }
        IntPtr res;
        try
        {
            unsafe
            {
                fixed (byte* p = bgra)
                {
                    // Tolerance is narrowed to float; the colour bytes widen to int.
                    res = mc_color_cut((IntPtr)p, w, h, r, g, b, (float)tolerance);
                }
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        if (res == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var c = Marshal.PtrToStructure<McCut>(res);
            if (c.Width <= 0 || c.Height <= 0 || c.Data == IntPtr.Zero)
            {
                return null;
            }
            var outBuf = new byte[c.Width * c.Height * 4];
            Marshal.Copy(c.Data, outBuf, 0, outBuf.Length);
            // kept is set only once the pixels have been copied, so it stays 0 on every null path.
            kept = c.Kept;
            return outBuf;
        }
        finally
        {
            mc_free_cut(res);
        }
    }

    /// <summary>alpha&gt;0 的像素数（DLL 没装返回 0）。</summary>
    public static int AlphaKept(byte[] bgra, int pixelCount)
    {
        // Checks the buffer holds pixelCount*4 bytes, computed in long to avoid overflow.
        if (pixelCount <= 0 || bgra.Length < (long)pixelCount * 4)
        {
            return 0;
        }
        try
        {
            unsafe
            {
                fixed (byte* p = bgra)
                {
                    // The native count goes out as returned; only a missing library maps to 0.
                    return mc_alpha_kept((IntPtr)p, pixelCount);
                }
            }
        }
        catch (EntryPointNotFoundException) { return 0; }
        catch (DllNotFoundException) { return 0; }
    }

    /// <summary>
    /// 自动抠图。输入 BGRA32，stride=w*4。
    /// 返回结果 BGRA + kept 像素数；null = DLL 没装。
    /// </summary>
    public static byte[]? CutoutAuto(byte[] bgra, int w, int h, int threshold, double minArea,
        bool dilate, int bgType, int r, int g, int b, out int kept)
    {
        kept = 0;
        if (w <= 0 || h <= 0 || bgra.Length < (long)w * h * 4)
        {
            return null;
        }
        IntPtr res;
        try
        {
            unsafe
            {
                fixed (byte* p = bgra)
                {
                    // dilate goes over as 1 or 0; minArea stays a double.
                    res = icu_auto((IntPtr)p, w, h, threshold, minArea, dilate ? 1 : 0, bgType, r, g, b);
                }
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        // ReadCut frees the native result and fills kept; a zero result gives null.
        return ReadCut(res, w, h, out kept);
    }

    /// <summary>
    /// 点击抠图。seeds 为图像像素坐标。
    /// 返回结果 BGRA + kept 像素数；null = DLL 没装。
    /// </summary>
    public static unsafe byte[]? CutoutClick(byte[] bgra, int w, int h, IReadOnlyList<(int X, int Y)> seeds,
        int tolerance, int bgType, int r, int g, int b, out int kept)
    {
        kept = 0;
        if (w <= 0 || h <= 0 || bgra.Length < (long)w * h * 4)
        {
            return null;
        }
        // Seeds are flattened into x,y int pairs; two seeds give four ints.
        var flat = new int[seeds.Count * 2];
        for (int i = 0; i < seeds.Count; i++)
        {
            flat[i * 2] = seeds[i].X;
            flat[i * 2 + 1] = seeds[i].Y;
        }
        IntPtr res;
        try
        {
            fixed (byte* p = bgra)
            {
                fixed (int* sp = flat)
                {
                    // The count sent is the number of seeds, not the number of ints.
                    res = icu_click((IntPtr)p, w, h, (IntPtr)sp, seeds.Count, tolerance, bgType, r, g, b);
                }
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        return ReadCut(res, w, h, out kept);
    }

    /// <summary>抠图结果指针 → 复制出的 BGRA + kept 像素数；结果为空返回 null，但仍释放。</summary>
    private static byte[]? ReadCut(IntPtr p, int w, int h, out int kept)
    {
        // Reads a McCut from icu_auto or icu_click and always frees it with icu_free.
        kept = 0;
        if (p == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // The result size comes from the native header, not from the w and h parameters.
            var c = Marshal.PtrToStructure<McCut>(p);
            if (c.Width <= 0 || c.Height <= 0 || c.Data == IntPtr.Zero)
            {
                return null;
            }
            var outBuf = new byte[c.Width * c.Height * 4];
            Marshal.Copy(c.Data, outBuf, 0, outBuf.Length);
            kept = c.Kept;
            return outBuf;
        }
        finally
        {
            // Frees with icu_free because these results come from the cutout exports, not
            // mc_color_cut.
            icu_free(p);
        }
    }

    // ── 动图预览 ──────────────────────────────────────────────────────────

    /// <summary>播放计划：帧顺序、编号与缺帧统计。</summary>
    internal sealed class FramePlan
    {
        /// <summary>
        /// Indices into the caller's name list, in playback order.
        /// </summary>
        public required int[] Order { get; init; }
        /// <summary>
        /// The frame number read from each name, copied alongside Order with the same length.
        /// </summary>
        public required int[] Numbers { get; init; }
        public int Min { get; init; }
        public int Max { get; init; }
        /// <summary>
        /// Missing, Unnumbered and PadWidth are copied straight from the native plan.
        /// </summary>
        public int Missing { get; init; }
        public int Unnumbered { get; init; }
        public int PadWidth { get; init; }
        /// <summary>
        /// Each gap is a From, To, Missing triple read from the native gap array.
        /// </summary>
        public required IReadOnlyList<FrameGap> Gaps { get; init; }
        /// <summary>
        /// Always equals Order.Length; Numbers has the same length.
        /// </summary>
        public int Count => Order.Length;
    }

    /// <summary>
    /// One run of missing frame numbers, built from three consecutive native ints.
    /// </summary>
    internal readonly record struct FrameGap(int From, int To, int Missing);

    /// <summary>统计模式用：不含 Order / Numbers，其余字段与 FramePlan 同义。</summary>
    internal sealed class FrameStats
    {
        public int Min { get; init; }
        public int Max { get; init; }
        public int Missing { get; init; }
        public int Unnumbered { get; init; }
        public int PadWidth { get; init; }
        public required IReadOnlyList<FrameGap> Gaps { get; init; }
    }

    /// <summary>按文件名排出播放计划。DLL 缺失或老版本时抛异常。</summary>
    public static unsafe FramePlan PlanFrames(IReadOnlyList<string> names)
    {
        // Sizes the buffer as the total UTF-8 length plus one zero separator between names: ["a",
        // "bc"] gives 3 + 1 = 4 bytes, 'a',0,'b','c', with no trailing zero.
        var nameBytes = new byte[names.Sum(n => Encoding.UTF8.GetByteCount(n)) + Math.Max(0, names.Count - 1)];
        int pos = 0;
        for (int i = 0; i < names.Count; i++)
        {
            if (i > 0)
            {
                // The separator is written before every name except the first.
                nameBytes[pos++] = 0;
            }
            // pos advances by the bytes written, so the separators land exactly between names.
            pos += Encoding.UTF8.GetBytes(names[i], 0, names[i].Length, nameBytes, pos);
        }
        IntPtr h;
        try
        {
            fixed (byte* p = nameBytes)
            {
                // An empty list gives a zero-length array; fixed then yields a null pointer and
                // the native side gets length 0.
                h = fp_plan((IntPtr)p, nameBytes.Length);
            }
        }
        catch (EntryPointNotFoundException) { throw CoreMissing("fp_plan"); }
        catch (DllNotFoundException) { throw CoreMissing("fp_plan"); }
        // Unlike the image wrappers, a zero plan is an error here rather than a null result.
        if (h == IntPtr.Zero)
        {
            throw CoreMissing("fp_plan");
        }
        try
        {
            var raw = Marshal.PtrToStructure<FpPlanRaw>(h);
            // A negative count is treated as zero.
            int n = Math.Max(0, raw.Count);
            var order = new int[n];
            var numbers = new int[n];
            if (n > 0)
            {
                // Each array is copied only when its pointer is non-zero; otherwise the
                // zero-filled managed array stays as it is.
                if (raw.Order != IntPtr.Zero)
                {
                    Marshal.Copy(raw.Order, order, 0, n);
                }
                if (raw.Numbers != IntPtr.Zero)
                {
                    Marshal.Copy(raw.Numbers, numbers, 0, n);
                }
            }
            // The capacity is clamped to zero because List rejects a negative capacity.
            var gaps = new List<FrameGap>(Math.Max(0, raw.GapCount));
            if (raw.GapCount > 0 && raw.Gaps != IntPtr.Zero)
            {
                // Three ints per gap; two gaps read six ints.
                var buf = new int[raw.GapCount * 3];
                Marshal.Copy(raw.Gaps, buf, 0, buf.Length);
                for (int i = 0; i < raw.GapCount; i++)
                {
                    gaps.Add(new FrameGap(buf[i * 3], buf[i * 3 + 1], buf[i * 3 + 2]));
                }
            }
            return new FramePlan
            {
                Order = order, Numbers = numbers, Min = raw.Min, Max = raw.Max,
                Missing = raw.Missing, Unnumbered = raw.Unnumbered, PadWidth = raw.PadWidth, Gaps = gaps
            };
        }
        finally
        {
            // Frees the plan and its arrays after all copies, or after a failed one.
            fp_free_plan(h);
        }
    }

    /// <summary>统计模式：只按已读出的编号统计。DLL 缺失或老版本时抛异常。</summary>
    public static FrameStats AnalyzeFrames(IReadOnlyList<int> numbers)
    {
        // Copies the list into an array that can be pinned.
        var buf = new int[numbers.Count];
        for (int i = 0; i < buf.Length; i++)
        {
            buf[i] = numbers[i];
        }
        IntPtr h;
        try
        {
            unsafe
            {
                fixed (int* p = buf)
                {
                    // The count sent is the number of frame numbers.
                    h = fp_stats((IntPtr)p, buf.Length);
                }
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("fp_stats"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("fp_stats"); }
        if (h == IntPtr.Zero)
        {
            throw RustApi.CoreMissing("fp_stats");
        }
        try
        {
            var raw = Marshal.PtrToStructure<FpStatsRaw>(h);
            var gaps = new List<FrameGap>(Math.Max(0, raw.GapCount));
            if (raw.GapCount > 0 && raw.Gaps != IntPtr.Zero)
            {
                var g = new int[raw.GapCount * 3];
                Marshal.Copy(raw.Gaps, g, 0, g.Length);
                for (int i = 0; i < raw.GapCount; i++)
                {
                    gaps.Add(new FrameGap(g[i * 3], g[i * 3 + 1], g[i * 3 + 2]));
                }
            }
            return new FrameStats
            {
                Min = raw.Min, Max = raw.Max, Missing = raw.Missing,
                Unnumbered = raw.Unnumbered, PadWidth = raw.PadWidth, Gaps = gaps
            };
        }
        finally
        {
            fp_free_stats(h);
        }
    }

    /// <summary>播放的下一帧。DLL 缺失或老版本时抛异常。</summary>
    public static int NextFrame(int cur, int len, int step, bool loop)
    {
        // Passes loop as 1 or 0 and returns the native answer unchanged.
        try { return fp_next(cur, len, step, loop ? 1 : 0); }
        catch (EntryPointNotFoundException) { throw CoreMissing("fp_next"); }
        catch (DllNotFoundException) { throw CoreMissing("fp_next"); }
    }

    /// <summary>手动前后步进。DLL 缺失或老版本时抛异常。</summary>
    public static int StepFrame(int cur, int len, int step, int delta)
    {
        // Returns the position computed natively for the step.
        try { return fp_step(cur, len, step, delta); }
        catch (EntryPointNotFoundException) { throw CoreMissing("fp_step"); }
        catch (DllNotFoundException) { throw CoreMissing("fp_step"); }
    }

    /// <summary>按百分比定位帧。DLL 缺失或老版本时抛异常。</summary>
    public static int SeekFrame(double percent, int len)
    {
        // percent is narrowed to float.
        try { return fp_seek((float)percent, len); }
        catch (EntryPointNotFoundException) { throw CoreMissing("fp_seek"); }
        catch (DllNotFoundException) { throw CoreMissing("fp_seek"); }
    }

    /// <summary>当前显示的帧位置（两个 int 打包）。DLL 缺失或老版本时抛异常。</summary>
    public static (int, int) ShownFrame(int cur, int len, int step)
    {
        long packed;
        try
        {
            packed = fp_shown(cur, len, step);
        }
        catch (EntryPointNotFoundException) { throw CoreMissing("fp_shown"); }
        catch (DllNotFoundException) { throw CoreMissing("fp_shown"); }
        // The high 32 bits become the first item and the low 32 bits the second;
        // 0x0000000500000007 gives (5, 7).
        return ((int)(packed >> 32), (int)(packed & 0xFFFFFFFFL));
    }

    /// <summary>
    /// 字库编辑器 TTF 生成：新建句柄。DLL 没装抛异常。
    /// </summary>
    public static IntPtr FontCreate(int upm, int ascent, int descent, int margin, int threshold,
        float approx, float minArea)
    {
        // The handle belongs to the caller: add glyphs with FontAdd, produce bytes with FontBuild,
        // and release it with FontFree.
        try { return ttf_new(upm, ascent, descent, margin, threshold, approx, minArea); }
        catch (EntryPointNotFoundException) { throw CoreMissing("ttf_new"); }
        catch (DllNotFoundException) { throw CoreMissing("ttf_new"); }
    }

    /// <summary>加一张字模（带 alpha）。DLL 没装抛异常。</summary>
    public static int FontAdd(IntPtr h, uint ch, byte[] rgba, int w, int ht)
    {
        // A zero handle means FontCreate produced nothing, so adding is refused up front.
        if (h == IntPtr.Zero)
        {
            throw CoreMissing("ttf_add");
        }
        // Pinned here and released in the finally, whether the call succeeds or throws.
        var pin = GCHandle.Alloc(rgba, GCHandleType.Pinned);
        // hasAlpha is always 1, so the native side reads the buffer as four channels per pixel.
        try { return ttf_add(h, ch, pin.AddrOfPinnedObject(), w, ht, 1); }
        catch (EntryPointNotFoundException) { throw CoreMissing("ttf_add"); }
        catch (DllNotFoundException) { throw CoreMissing("ttf_add"); }
        finally { pin.Free(); }
    }

    /// <summary>
    /// Both counters read 0 for a zero handle without calling the native side.
    /// </summary>
    public static int FontCount(IntPtr h) => h == IntPtr.Zero ? 0 : ttf_count(h);
    public static int FontSkipped(IntPtr h) => h == IntPtr.Zero ? 0 : ttf_skipped(h);

    /// <summary>烤出 TTF 字节；没有结果时返回 null。</summary>
    public static byte[]? FontBuild(IntPtr h, string family)
    {
        // A zero handle throws instead of returning null.
        if (h == IntPtr.Zero)
        {
            throw CoreMissing("ttf_build");
        }
        // Allocated before the try; an empty family name goes over as a zero pointer with length
        // 0.
        IntPtr fam = AllocUtf16(family);
        try
        {
            IntPtr p = ttf_build(h, fam, (uint)family.Length, out uint len);
            // A zero pointer or zero length is the "no font" case and returns null.
            if (p == IntPtr.Zero || len == 0)
            {
                return null;
            }
            try
            {
                var bytes = new byte[(int)len];
                Marshal.Copy(p, bytes, 0, (int)len);
                return bytes;
            }
            finally
            {
                // Frees with the same pointer and length that ttf_build returned.
                ttf_free_bytes(p, len);
            }
        }
        catch (EntryPointNotFoundException) { throw CoreMissing("ttf_build"); }
        catch (DllNotFoundException) { throw CoreMissing("ttf_build"); }
        finally
        {
            if (fam != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(fam);
            }
        }
    }

    /// <summary>释放句柄。</summary>
    public static void FontFree(IntPtr h)
    {
        // Zero handles are ignored, so calling it twice on the same zero value does nothing.
        if (h == IntPtr.Zero)
        {
            return;
        }
        // A missing library is ignored here, so cleanup never throws for that reason.
        try { ttf_free(h); }
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
    }

    /// <summary>
    /// 字库文件名。DLL 缺失或老版本时抛异常。
    /// </summary>
    public static string FontFileName(string family)
    {
        IntPtr fam = AllocUtf16(family);
        try
        {
            IntPtr buf = ttf_file_name(fam, (uint)family.Length, out uint n);
            // An empty name from the native side is treated as an error, not returned as "".
            if (buf == IntPtr.Zero || n == 0)
            {
                throw CoreMissing("ttf_file_name");
            }
            try
            {
                var chars = new char[(int)n];
                // n counts chars, so exactly n UTF-16 units are copied.
                Marshal.Copy(buf, chars, 0, (int)n);
                return new string(chars);
            }
            finally
            {
                ttf_free_string(buf, n);
            }
        }
        catch (EntryPointNotFoundException) { throw CoreMissing("ttf_file_name"); }
        catch (DllNotFoundException) { throw CoreMissing("ttf_file_name"); }
        finally
        {
            if (fam != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(fam);
            }
        }
    }

    /// <summary>
    /// 取视频首帧参数。
    /// DLL 缺失或老版本时抛异常。
    /// </summary>
    public static string[] ThumbArgs(string input, string output)
    {
        // Time 0 asks for the frame at the start of the video.
        return ThumbArgsAt(input, output, 0);
    }

    /// <summary>
    /// 取指定时间点的画面参数。
    /// DLL 缺失或老版本时抛异常。
    /// </summary>
    public static string[] ThumbArgsAt(string input, string output, double time)
    {
        IntPtr inPtr = AllocUtf16(input);
        IntPtr outPtr = AllocUtf16(output);
        try
        {
            // String lengths are in UTF-16 chars, matching the Uni allocation.
            IntPtr p = fv_thumb_args_at(inPtr, (uint)input.Length, outPtr, (uint)output.Length, time, out uint len);
            if (p == IntPtr.Zero || len == 0)
            {
                return [];
            }
            try
            {
                var text = Marshal.PtrToStringUni(p, (int)len) ?? "";
                // One argument per line; an argument that contains a newline would be split in
                // two.
                return text.Split('\n');
            }
            finally
            {
                fv_free_string(p, len);
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("fv_thumb_args_at"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("fv_thumb_args_at"); }
        finally
        {
            if (inPtr != IntPtr.Zero) Marshal.FreeHGlobal(inPtr);
            if (outPtr != IntPtr.Zero) Marshal.FreeHGlobal(outPtr);
        }
    }

    /// <summary>
    /// 取 ffprobe 详情参数。
    /// DLL 缺失或老版本时抛异常。
    /// </summary>
    public static string[] ProbeArgs(string path)
    {
        IntPtr p = AllocUtf16(path);
        try
        {
            // An empty result gives an empty argument list rather than an error.
            IntPtr result = fv_probe_args(p, (uint)path.Length, out uint len);
            if (result == IntPtr.Zero || len == 0)
            {
                return [];
            }
            try
            {
                var text = Marshal.PtrToStringUni(result, (int)len) ?? "";
                return text.Split('\n');
            }
            finally
            {
                fv_free_string(result, len);
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("fv_probe_args"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("fv_probe_args"); }
        finally
        {
            if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
        }
    }

    /// <summary>
    /// 视频详情文本行。返回 (Key, Value) 列表。
    /// DLL 缺失或老版本时抛异常。
    /// </summary>
    public static List<(string Key, string Value)> VideoRows(string flat, string fileName, long fileSize)
    {
        IntPtr flatPtr = AllocUtf16(flat);
        IntPtr namePtr = AllocUtf16(fileName);
        try
        {
            // The file size goes over unchanged as a 64-bit value.
            IntPtr rows = fv_info_rows(flatPtr, (uint)flat.Length, namePtr, (uint)fileName.Length,
                fileSize, out uint len);
            if (rows == IntPtr.Zero || len == 0)
            {
                return [];
            }
            try
            {
                var text = Marshal.PtrToStringUni(rows, (int)len) ?? "";
                var result = new List<(string, string)>();
                foreach (var line in text.Split('\n'))
                {
                    // Only the first tab splits, so a value may contain further tabs.
                    int tab = line.IndexOf('\t');
                    // Lines without a tab, or starting with one, are skipped: "a\tb" gives ("a",
                    // "b"), while "\tb" is dropped.
                    if (tab > 0)
                    {
                        // Key is the text before the tab and Value everything after it.
                        result.Add((line[..tab], line[(tab + 1)..]));
                    }
                }
                return result;
            }
            finally
            {
                fv_free_string(rows, len);
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("fv_info_rows"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("fv_info_rows"); }
        finally
        {
            if (flatPtr != IntPtr.Zero) Marshal.FreeHGlobal(flatPtr);
            if (namePtr != IntPtr.Zero) Marshal.FreeHGlobal(namePtr);
        }
    }

    /// <summary>抽帧计划 (time, index)。
    /// error 非空时为越界错误文案。DLL 缺失或老版本时抛异常。</summary>
    public static List<(double Time, ulong Index)> VideoFramePlan(int mode, double p1, double p2,
        double p3, double duration, double fps, int total, ulong seed, out string? error)
    {
        error = null;
        try
        {
            // A negative total is raised to 0 before the uint cast; -5 becomes 0.
            IntPtr result = vf_plan((uint)mode, p1, p2, p3, duration, fps, (uint)Math.Max(0, total), seed,
                out uint len);
            if (result == IntPtr.Zero || len == 0)
            {
                return [];
            }
            try
            {
                var text = Marshal.PtrToStringUni(result, (int)len) ?? "";
                // A leading '!' marks an error message: it goes to error and the plan is empty.
                if (text.StartsWith('!'))
                {
                    error = text[1..];
                    return [];
                }
                var list = new List<(double, ulong)>();
                foreach (var line in text.Split('\n'))
                {
                    int tab = line.IndexOf('\t');
                    // Each line is time, tab, index; times parse with the invariant culture so '.'
                    // is always the decimal point.
                    if (tab > 0 && double.TryParse(line[..tab], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double t)
                        && ulong.TryParse(line[(tab + 1)..], out ulong idx))
                    {
                        list.Add((t, idx));
                    }
                }
                return list;
            }
            finally
            {
                vf_free_string(result, len);
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("vf_plan"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("vf_plan"); }
    }

    /// <summary>抽帧编码参数。quality 夹到 0-100。</summary>
    public static string[] FrameArgs(string input, double time, string format, int quality, string output)
    {
        IntPtr inPtr = AllocUtf16(input);
        IntPtr fmtPtr = AllocUtf16(format);
        IntPtr outPtr = AllocUtf16(output);
        try
        {
            // Quality is clamped before the cast: 150 becomes 100 and -3 becomes 0.
            IntPtr p = vf_frame_args(inPtr, (uint)input.Length, time, fmtPtr, (uint)format.Length,
                (uint)Math.Clamp(quality, 0, 100), outPtr, (uint)output.Length, out uint len);
            if (p == IntPtr.Zero || len == 0)
            {
                return [];
            }
            try
            {
                var text = Marshal.PtrToStringUni(p, (int)len) ?? "";
                return text.Split('\n');
            }
            finally
            {
                vf_free_string(p, len);
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("vf_frame_args"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("vf_frame_args"); }
        finally
        {
            if (inPtr != IntPtr.Zero) Marshal.FreeHGlobal(inPtr);
            if (fmtPtr != IntPtr.Zero) Marshal.FreeHGlobal(fmtPtr);
            if (outPtr != IntPtr.Zero) Marshal.FreeHGlobal(outPtr);
        }
    }

    /// <summary>抽帧输出文件名。</summary>
    public static string FrameFileName(string videoName, double time, ulong index, string format)
    {
        IntPtr namePtr = AllocUtf16(videoName);
        IntPtr fmtPtr = AllocUtf16(format);
        try
        {
            // An empty name from the native side throws instead of returning "".
            IntPtr p = vf_file_name(namePtr, (uint)videoName.Length, time, index, fmtPtr,
                (uint)format.Length, out uint len);
            if (p == IntPtr.Zero || len == 0)
            {
                throw RustApi.CoreMissing("vf_file_name");
            }
            try
            {
                return Marshal.PtrToStringUni(p, (int)len) ?? "";
            }
            finally
            {
                vf_free_string(p, len);
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("vf_file_name"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("vf_file_name"); }
        finally
        {
            if (namePtr != IntPtr.Zero) Marshal.FreeHGlobal(namePtr);
            if (fmtPtr != IntPtr.Zero) Marshal.FreeHGlobal(fmtPtr);
        }
    }

    /// <summary>取文件名主干。</summary>
    public static string Stem(string name)
    {
        IntPtr p = AllocUtf16(name);
        try
        {
            // An empty stem from the native side counts as a failure and throws.
            IntPtr r = vf_stem(p, (uint)name.Length, out uint len);
            if (r == IntPtr.Zero || len == 0)
            {
                throw RustApi.CoreMissing("vf_stem");
            }
            try
            {
                return Marshal.PtrToStringUni(r, (int)len) ?? "";
            }
            finally
            {
                vf_free_string(r, len);
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("vf_stem"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("vf_stem"); }
        finally
        {
            if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
        }
    }

    /// <summary>拆切区间 (start, end, startFrame, endFrame)。</summary>
    public static (double Start, double End, ulong StartFrame, ulong EndFrame)? ClipRange(
        int mode, double a, double b, double duration, double fps, int total, out string? error)
    {
        error = null;
        IntPtr result;
        uint len = 0;
        try
        {
            // len starts at 0 and is set only by a successful call.
            result = vc_resolve((uint)mode, a, b, duration, fps, (uint)Math.Max(0, total), out len);
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("vc_resolve"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("vc_resolve"); }
        // A zero pointer or zero length gives null without setting error.
        if (result == IntPtr.Zero || len == 0)
        {
            return null;
        }
        try
        {
            var text = Marshal.PtrToStringUni(result, (int)len) ?? "";
            if (text.StartsWith('!'))
            {
                error = text[1..];
                return null;
            }
            // The result must be exactly four tab-separated fields: start, end, start frame,
            // end frame. Parse throws on a malformed number, and the string is still freed.
            var p = text.Split('\t');
            if (p.Length != 4)
            {
                return null;
            }
            return (double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                    ulong.Parse(p[2]), ulong.Parse(p[3]));
        }
        finally
        {
            vc_free_string(result, len);
        }
    }

    /// <summary>拆切编码参数。</summary>
    public static string[] ClipArgs(string input, double start, double end, bool hasAudio, string output)
    {
        IntPtr inPtr = AllocUtf16(input);
        IntPtr outPtr = AllocUtf16(output);
        try
        {
            IntPtr p = vc_encode_args(inPtr, (uint)input.Length, start, end, hasAudio ? 1 : 0,
                outPtr, (uint)output.Length, out uint len);
            if (p == IntPtr.Zero || len == 0)
            {
                return [];
            }
            try
            {
                var text = Marshal.PtrToStringUni(p, (int)len) ?? "";
                return text.Split('\n');
            }
            finally
            {
                vc_free_string(p, len);
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("vc_encode_args"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("vc_encode_args"); }
        finally
        {
            if (inPtr != IntPtr.Zero) Marshal.FreeHGlobal(inPtr);
            if (outPtr != IntPtr.Zero) Marshal.FreeHGlobal(outPtr);
        }
    }

    /// <summary>拆切输出文件名。</summary>
    public static string ClipFileName(string stem)
    {
        IntPtr p = AllocUtf16(stem);
        try
        {
            IntPtr r = vc_file_name(p, (uint)stem.Length, out uint len);
            if (r == IntPtr.Zero || len == 0)
            {
                throw RustApi.CoreMissing("vc_file_name");
            }
            try
            {
                return Marshal.PtrToStringUni(r, (int)len) ?? "";
            }
            finally
            {
                vc_free_string(r, len);
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("vc_file_name"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("vc_file_name"); }
        finally
        {
            if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
        }
    }

    /// <summary>延长计划 (frameTime, insertTime, insertFrame, extendSecs, extendFrames, newDuration, newFrames)。
    /// 越界时 error 非空并返回 null；结果取不到也返回 null。</summary>
    public static (double FrameTime, double InsertTime, ulong InsertFrame, double ExtendSecs,
        ulong ExtendFrames, double NewDuration, ulong NewFrames)? ExtendPlan(
        bool byFrames, double frameTime, double insertTime, double extendValue,
        double duration, double fps, int totalFrames, out string? error)
    {
        error = null;
        IntPtr result;
        uint len = 0;
        try
        {
            // byFrames goes over as 1 or 0, and a negative frame count is raised to 0.
            result = vw_resolve(byFrames ? 1 : 0, frameTime, insertTime, extendValue,
                duration, fps, (uint)Math.Max(0, totalFrames), out len);
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("vw_resolve"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("vw_resolve"); }
        if (result == IntPtr.Zero || len == 0)
        {
            return null;
        }
        try
        {
            var text = Marshal.PtrToStringUni(result, (int)len) ?? "";
            if (text.StartsWith('!'))
            {
                error = text[1..];
                return null;
            }
            // Fields are frame time, insert time, insert frame, extend seconds, extend frames, new
            // duration and new frames, in that order.
            var p = text.Split('\t');
            if (p.Length != 7)
            {
                return null;
            }
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Doubles use the invariant culture; the ulong fields use the current culture.
            return (double.Parse(p[0], inv), double.Parse(p[1], inv), ulong.Parse(p[2]),
                    double.Parse(p[3], inv), ulong.Parse(p[4]), double.Parse(p[5], inv), ulong.Parse(p[6]));
        }
        finally
        {
            vw_free_string(result, len);
        }
    }

    /// <summary>延长编码参数。</summary>
    public static string[] ExtendArgs(string input, string framePng, string output, bool byFrames,
        double frameTime, double insertTime, double extendValue, double duration, double fps, int totalFrames)
    {
        IntPtr inPtr = AllocUtf16(input);
        IntPtr framePtr = AllocUtf16(framePng);
        IntPtr outPtr = AllocUtf16(output);
        try
        {
            // The frame image path goes over as a third UTF-16 string beside input and output.
            IntPtr p = vw_extend_args(inPtr, (uint)input.Length, framePtr, (uint)framePng.Length,
                outPtr, (uint)output.Length, byFrames ? 1 : 0, frameTime, insertTime, extendValue,
                duration, fps, (uint)Math.Max(0, totalFrames), out uint len);
            if (p == IntPtr.Zero || len == 0)
            {
                return [];
            }
            try
            {
                var text = Marshal.PtrToStringUni(p, (int)len) ?? "";
                return text.Split('\n');
            }
            finally
            {
                vw_free_string(p, len);
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("vw_extend_args"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("vw_extend_args"); }
        finally
        {
            if (inPtr != IntPtr.Zero) Marshal.FreeHGlobal(inPtr);
            if (framePtr != IntPtr.Zero) Marshal.FreeHGlobal(framePtr);
            if (outPtr != IntPtr.Zero) Marshal.FreeHGlobal(outPtr);
        }
    }

    /// <summary>延长输出文件名。</summary>
    public static string ExtendFileName(string stem)
    {
        IntPtr p = AllocUtf16(stem);
        try
        {
            IntPtr r = vw_file_name(p, (uint)stem.Length, out uint len);
            if (r == IntPtr.Zero || len == 0)
            {
                throw RustApi.CoreMissing("vw_file_name");
            }
            try
            {
                return Marshal.PtrToStringUni(r, (int)len) ?? "";
            }
            finally
            {
                vw_free_string(r, len);
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("vw_file_name"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("vw_file_name"); }
        finally
        {
            if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
        }
    }

    /// <summary>
    /// 图片导出为 PDF 的排序：files = [(文件名, 大小)] → 重排后下标。
    /// DLL 缺失或老版本时抛异常。
    /// </summary>
    public static int[] OrderPdfImages(IReadOnlyList<(string Name, long Size)> files)
    {
        // Names are joined with NUL separators before encoding, with no trailing NUL: ["a", "b"]
        // gives 'a',0,'b'.
        var nameBytes = Encoding.UTF8.GetBytes(string.Join('\0', files.Select(f => f.Name)));
        var sizes = new double[files.Count];
        for (int i = 0; i < files.Count; i++)
        {
            // Sizes are sent as doubles, so a file size above 2^53 bytes loses precision.
            sizes[i] = files[i].Size;
        }

        IntPtr orderPtr;
        try
        {
            unsafe
            {
                fixed (byte* nameData = nameBytes)
                {
                    fixed (double* sizeData = sizes)
                    {
                        // The name byte count and the file count go over separately; the native
                        // side splits names on the zero bytes.
                        orderPtr = px_order((IntPtr)nameData, nameBytes.Length, (IntPtr)sizeData,
                            files.Count);
                    }
                }
            }
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("px_order"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("px_order"); }

        if (orderPtr == IntPtr.Zero)
        {
            throw RustApi.CoreMissing("px_order");
        }
        try
        {
            var raw = Marshal.PtrToStructure<PxOrderRaw>(orderPtr);
            // A negative count gives an empty order.
            int n = Math.Max(0, raw.Count);
            var order = new int[n];
            if (n > 0 && raw.Order != IntPtr.Zero)
            {
                Marshal.Copy(raw.Order, order, 0, n);
            }
            return order;
        }
        finally
        {
            px_free_order(orderPtr);
        }
    }

    /// <summary>
    /// 图片导出为 PDF：页高。
    /// DLL 缺失或老版本时抛异常。
    /// </summary>
    public static float PdfPageHeightMm(double imgW, double imgH, double pageW)
    {
        try
        {
            // All three inputs are narrowed to float.
            return px_page_height((float)imgW, (float)imgH, (float)pageW);
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("px_page_height"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("px_page_height"); }
    }

    /// <summary>
    /// 单文件输出名。
    /// DLL 缺失、老版本或取不到名字时抛异常。
    /// </summary>
    public static string PdfOutputName(string baseName, int count)
    {
        IntPtr baseNamePtr = IntPtr.Zero;
        try
        {
            baseNamePtr = AllocUtf16(baseName);
            // A zero string pointer from px_pdf_name throws; an empty native string is returned as
            // "".
            return TakeString(px_pdf_name(baseNamePtr, baseName.Length, count), px_free_string)
                   ?? throw RustApi.CoreMissing("px_pdf_name");
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("px_pdf_name"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("px_pdf_name"); }
        finally
        {
            if (baseNamePtr != IntPtr.Zero) Marshal.FreeHGlobal(baseNamePtr);
        }
    }

    /// <summary>
    /// 每页名。
    /// DLL 缺失、老版本或取不到名字时抛异常。
    /// </summary>
    public static string PdfPageName(string baseName, int page)
    {
        IntPtr baseNamePtr = IntPtr.Zero;
        try
        {
            baseNamePtr = AllocUtf16(baseName);
            // Same handling as PdfOutputName, with a page number.
            return TakeString(px_page_name(baseNamePtr, baseName.Length, page), px_free_string)
                   ?? throw RustApi.CoreMissing("px_page_name");
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("px_page_name"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("px_page_name"); }
        finally
        {
            if (baseNamePtr != IntPtr.Zero) Marshal.FreeHGlobal(baseNamePtr);
        }
    }

    /// <summary>PDF 页面栅格化的像素尺寸 (w,h)。</summary>
    public static (int W, int H) PdfRasterSize(double wPt, double hPt, double scale)
    {
        try
        {
            long r = px_raster((float)wPt, (float)hPt, (float)scale);
            // Width in the high 32 bits, height in the low 32 bits.
            return ((int)(r >> 32), (int)(r & 0xFFFFFFFFL));
        }
        catch (EntryPointNotFoundException) { throw RustApi.CoreMissing("px_raster"); }
        catch (DllNotFoundException) { throw RustApi.CoreMissing("px_raster"); }
    }

    /// <summary>
    /// 把图片文件字节解码为不透明句柄；空输入或解码失败返回 null。
    /// </summary>
    public static unsafe RustImage Load(byte[] fileBytes)
    {
        // An empty array returns before any native call.
        if (fileBytes.Length == 0)
        {
            return null;
        }
        nint h;
        // The bytes are pinned only while cs_load runs.
        fixed (byte* p = fileBytes)
        {
            h = cs_load((IntPtr)p, (nuint)fileBytes.Length);
        }
        // A zero handle gives null; any other handle is wrapped in a RustImage.
        return h == IntPtr.Zero ? null : new RustImage(h);
    }

    public static string Version
    {
        get
        {
            // No catch here, so a missing library reaches the caller as a DllNotFoundException.
            uint v = cs_version();
            // Shift binds tighter than &, so v = 0x00010203 prints "1.2.3".
            return $"{v >> 16 & 0xFF}.{v >> 8 & 0xFF}.{v & 0xFF}";
        }
    }

    // ── 句柄操作（RustImage 用）────────────────────────────────────────────

    internal static void Free(IntPtr handle) => cs_free(handle);

    /// <summary>
    /// The caller supplies outBgra and receives the pixel in it when the result is true.
    /// </summary>
    internal static bool TryPixel(IntPtr handle, int x, int y, byte[] outBgra)
        => cs_pixel(handle, x, y, outBgra) == 1;

    /// <summary>
    /// Reads the CsImage header at the start of the handle: width, height and a data pointer.
    /// </summary>
    internal static CsImage Meta(IntPtr handle) => Marshal.PtrToStructure<CsImage>(handle);

    /// <summary>
    /// Result of RenderPadded, with the pixels already copied to managed memory.
    /// </summary>
    internal sealed class PaddedResult
    {
        public required byte[] PremultipliedBgra { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        /// <summary>
        /// Padding the native side actually applied, which can differ from the requested padding.
        /// </summary>
        public required int EffectivePadding { get; init; }
    }

    /// <summary>
    /// One 0/1 byte per border pixel on each side, corners excluded.
    /// </summary>
    internal sealed class NpMarkers
    {
        public required byte[] Top { get; init; }
        public required byte[] Left { get; init; }
        public required byte[] Bottom { get; init; }
        public required byte[] Right { get; init; }
    }

    /// <summary>
    /// Premultiplied BGRA pixels of Width*Height*4 bytes, copied from a native canvas.
    /// </summary>
    internal sealed class NpPixels
    {
        public required byte[] PremultipliedBgra { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
    }

    /// <summary>
    /// One path command: the type code and two points, read from five consecutive floats.
    /// </summary>
    internal readonly record struct McCmd(int Type, float X1, float Y1, float X2, float Y2);

    /// <summary>
    /// Mirrors the native ap_render result; field order must match the native layout.
    /// </summary>
    private struct ApResult
    {
        public IntPtr Data;
        public int Width;
        public int Height;
        public int EffectivePadding;
    }

    /// <summary>
    /// Native audio blob header; Len is in bytes.
    /// </summary>
    private struct AuBlob
    {
        public IntPtr Data;
        public ulong Len;
    }

    /// <summary>
    /// Filled by bg_layout through an out parameter; the field order must match the native struct.
    /// </summary>
    internal struct BgLayout
    {
        public float IconW;
        public float IconH;
        public float X;
        public float Y;
        public float Radius;
    }

    /// <summary>
    /// Header at the start of a cs_load handle; read by Meta.
    /// </summary>
    internal struct CsImage
    {
        public uint Width;
        public uint Height;
        public IntPtr Data;
    }

    /// <summary>
    /// Mirrors the native plan: Order and Numbers each point to Count ints, and Gaps points to
    /// GapCount triples.
    /// </summary>
    private struct FpPlanRaw
    {
        public int Count;
        public IntPtr Order;
        public IntPtr Numbers;
        public int Min;
        public int Max;
        public int Missing;
        public int Unnumbered;
        public int PadWidth;
        public int GapCount;
        public IntPtr Gaps;
    }

    /// <summary>
    /// Same statistics as FpPlanRaw, without the Count, Order and Numbers fields.
    /// </summary>
    private struct FpStatsRaw
    {
        public int Min;
        public int Max;
        public int Missing;
        public int Unnumbered;
        public int PadWidth;
        public int GapCount;
        public IntPtr Gaps;
    }

    /// <summary>
    /// 紧凑 recolor map：
    /// SrcR,SrcG,SrcB; Tol(float); Shade; FollowMain(0/1); TgtR,TgtG,TgtB; TgtA（float）。
    /// </summary>
    internal struct RcMap
    {
        /// <summary>
        /// Marshalled by value in rc_recolor's map array; field order and types must match the
        /// native struct.
        /// </summary>
        public int SrcR, SrcG, SrcB;
        public float Tol;
        public int Shade;
        public int FollowMain;
        public int TgtR, TgtG, TgtB;
        public float TgtA;
    }

    /// <summary>
    /// 背景分析结果。Histogram 指向 Rust 侧内存；Counted 是参与统计的像素数。
    /// </summary>
    internal struct IbResult
    {
        public int Average;
        public double BrightRatio;
        public double NonBlackRatio;
        /// <summary>
        /// Read from native memory but not passed on by AnalyzeBrightness.
        /// </summary>
        public long Counted;
        /// <summary>
        /// Points to 256 ints that are valid only until ib_free.
        /// </summary>
        public IntPtr Histogram;
    }

    internal struct IcBitmap
    {
        public int Width;
        public int Height;
        public IntPtr Data;
    }

    /// <summary>
    /// One step in ApplyClipChain's chain, sent by value.
    /// </summary>
    internal struct IcStep
    {
        public float X, Y, W, H;
        /// <summary>
        /// An int flag, since a C# bool would not marshal as a single byte in an array of structs.
        /// </summary>
        public int Remove;
    }

    /// <summary>
    /// IfBlob header: data pointer and byte length.
    /// </summary>
    private struct IfBlob
    {
        public IntPtr Data;
        public ulong Len;
    }

    /// <summary>
    /// Header returned by ir_compose, followed by Width*Height*4 bytes at Data.
    /// </summary>
    internal struct IrCanvas
    {
        public uint Width;
        public uint Height;
        public IntPtr Data;
    }

    /// <summary>
    /// Mirrors the native transparency result; Bgra and Kept point to separate native buffers.
    /// </summary>
    private struct ItResult
    {
        public IntPtr Bgra;
        /// <summary>
        /// One byte per pixel, Width*Height bytes in total.
        /// </summary>
        public IntPtr Kept;
        public int Width;
        public int Height;
        public long TransCount;
        public long FullCount;
        public int RegionCount;
        public int IgnoredRegions;
        public int HasAlpha;
    }

    /// <summary>
    /// Shared by mc_color_cut and the icu exports; Kept is the count of retained pixels.
    /// </summary>
    private struct McCut
    {
        public int Width;
        public int Height;
        public int Kept;
        public IntPtr Data;
    }

    /// <summary>
    /// Count is the number of commands; Cmds points to Count*5 floats.
    /// </summary>
    private struct McPath
    {
        public int Count;
        public IntPtr Cmds;
    }

    /// <summary>
    /// Filled by ni_layout through an out parameter; the field order must match the native struct.
    /// </summary>
    internal struct NiLayout
    {
        public int Kind;
        public float Cx;
        public float Baseline;
        public float AX;
        public float AY;
        public float AR;
        public float BX;
        public float BY;
        public float BR;
    }

    /// <summary>
    /// NpBlob header; a zero Len counts as an empty result in TakeBlob.
    /// </summary>
    private struct NpBlob
    {
        public IntPtr Data;
        public ulong Len;
    }

    private struct NpCanvas
    {
        public uint Width;
        public uint Height;
        public IntPtr Data;
    }

    /// <summary>
    /// A segment's two endpoints, laid out as two ints for native arrays.
    /// </summary>
    internal struct NpSeg
    {
        public int A;
        public int B;
    }

    /// <summary>
    /// Count ints at Order give the new position of each input file.
    /// </summary>
    private struct PxOrderRaw
    {
        public int Count;
        public IntPtr Order;
    }

    private struct RcCanvas
    {
        public int Width;
        public int Height;
        public IntPtr Data;
    }

    /// <summary>
    /// Six int fields; the order must match the native struct.
    /// </summary>
    internal struct RgInfo
    {
        public int IsRgba32;
        public int Format;
        public int BitDepth;
        public int ColorType;
        public int Channels;
        public int Note;
    }

    /// <summary>
    /// Native string header shared by every TakeString caller and by rn_apply.
    /// </summary>
    private struct RsString
    {
        public IntPtr Data;
        /// <summary>
        /// Length in UTF-16 chars, not bytes.
        /// </summary>
        public int Len;
        /// <summary>
        /// Read with the struct but not used on the managed side.
        /// </summary>
        public int Cap;
    }

    private struct ScCanvas
    {
        public uint Width;
        public uint Height;
        public IntPtr Data;
    }

    /// <summary>
    /// Count points at Points, two floats each; Alpha is valid even when Count is 0.
    /// </summary>
    private struct WmPlan
    {
        public int Count;
        public float Alpha;
        /// <summary>
        /// Points to Count*2 floats laid out as x,y pairs.
        /// </summary>
        public IntPtr Points;
    }
}
