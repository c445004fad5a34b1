/*
 * Converts audio between files and a per-channel float buffer. Decode reads a file through NAudio
 * into an AudioBuffer. Slice, Concat, ComputePeaks and the encoders first interleave that buffer
 * into one frame-ordered array and pass it to RustApi, then split any returned samples back into
 * channels. A null result from RustApi becomes the exception that RustApi.CoreMissing builds,
 * named after the native entry point. Encoding runs buffer → 16-bit PCM bytes from RustApi →
 * container, with WAV and AIFF built by RustApi and MP3 by LAME.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Lame;
using NAudio.Wave;

namespace JallaVo.Audio;

/// <summary>
/// 解码 / 切片 / 合并 / 编码。内部统一为 f32 PCM，按声道分开存储；
/// 交给原生核心处理时再临时交织。
/// 输入经 NAudio 的 AudioFileReader 解码；导出是 wav / aiff / mp3。
/// </summary>
public static class AudioEngine
{
    /// <summary>
    /// One row per export format, holding key, label, extension and a flag that is set only for
    /// MP3. ExtOf looks up the extension here, so a format without a row makes First throw.
    /// </summary>
    public static IReadOnlyList<(AudioExportFormat Fmt, string Key, string Name, string Ext, bool NeedsDialog)> ExportFormats { get; } = new (AudioExportFormat Fmt, string Key, string Name, string Ext, bool NeedsDialog)[]
    {
        (AudioExportFormat.Wav,  "wav",  "WAV",  "wav",  false),
        (AudioExportFormat.Mp3,  "mp3",  "MP3",  "mp3",  true),
        (AudioExportFormat.Aiff, "aiff", "AIFF", "aiff", false),
    };

    public static string ExtOf(AudioExportFormat fmt) => ExportFormats.First(x => x.Fmt == fmt).Ext;

    /// <summary>音频文件 → 内部表示（原声道、原采样率）。</summary>
    public static AudioBuffer Decode(string path)
    {
        // A missing file is reported before decoding starts, and the catch below lets this
        // exception pass unwrapped.
        if (!File.Exists(path)) throw new FileNotFoundException($"文件不存在：{path}");
        try
        {
            using var reader = new AudioFileReader(path);
            var channels = reader.WaveFormat.Channels;
            var sampleRate = reader.WaveFormat.SampleRate;
            if (channels <= 0) throw new InvalidDataException("无法识别声道数");
            if (sampleRate <= 0) throw new InvalidDataException("无法识别采样率");

            // Samples are first gathered interleaved because the total length is unknown until the
            // reader is drained; 1 << 14 is only the starting capacity.
            var interleaved = new List<float>(1 << 14);
            var buf = new float[channels * 1024];   // 整帧：3、5、6 声道时 4096 不是声道数的整数倍
            int read;
            while ((read = reader.Read(buf, 0, buf.Length)) > 0)
                for (var i = 0; i < read; i++) interleaved.Add(buf[i]);

            // Integer division drops a trailing partial frame: 10 samples on 3 channels give 3
            // frames, and one sample is discarded.
            var frames = interleaved.Count / channels;
            var chans = new float[channels][];
            for (var c = 0; c < channels; c++) chans[c] = new float[frames];
            for (var f = 0; f < frames; f++)
                for (var c = 0; c < channels; c++) chans[c][f] = interleaved[f * channels + c];

            // The length check runs after splitting, so an empty file first gets zero-length
            // channel arrays; this exception is then wrapped by the catch below like any other
            // decoding error.
            if (frames == 0) throw new InvalidDataException("音频长度为 0（可能是不支持的格式或已损坏）");
            return new AudioBuffer { Channels = chans, SampleRate = sampleRate };
        }
        catch (Exception ex) when (ex is not FileNotFoundException)
        {
            // Every failure except the missing-file case, including the InvalidDataException
            // checks above, surfaces as InvalidOperationException, with the original kept as
            // InnerException.
            throw new InvalidOperationException($"解码失败：{ex.Message ?? "未知错误"}\n建议先转成 MP3 / WAV 再试。", ex);
        }
    }

    /// <summary>
    /// Builds the frame-ordered layout that the native calls take. Its length is frames × channels,
    /// and frames come from channel 0, so every channel must be at least that long.
    /// </summary>
    internal static float[] Interleave(AudioBuffer buf)
    {
        var ch = buf.ChannelCount;
        var frames = buf.SampleCount;
        var interleaved = new float[frames * ch];
        for (var f = 0; f < frames; f++)
            for (var c = 0; c < ch; c++) interleaved[f * ch + c] = buf.Channels[c][f];
        return interleaved;
    }

    internal static AudioBuffer FromInterleaved(float[] data, int channels, int sampleRate)
    {
        // Samples past the last whole frame are ignored: 7 values on 2 channels give 3 frames.
        // Zero channels give zero frames and an empty buffer.
        var frames = channels <= 0 ? 0 : data.Length / channels;
        var chans = new float[channels][];
        for (var c = 0; c < channels; c++) chans[c] = new float[frames];
        for (var f = 0; f < frames; f++)
            for (var c = 0; c < channels; c++) chans[c][f] = data[f * channels + c];
        return new AudioBuffer { Channels = chans, SampleRate = sampleRate };
    }

    // ------------------------------------------------------------- 切片 / 合并
    public static AudioBuffer Slice(AudioBuffer buf, double startSec, double endSec) =>
        FromInterleaved(
            RustApi.Slice(Interleave(buf), buf.SampleCount, buf.ChannelCount, buf.SampleRate, startSec, endSec)
                ?? throw RustApi.CoreMissing("au_slice"),
            buf.ChannelCount, buf.SampleRate);

    /// <summary>
    /// Joins buffers end to end. Null and empty inputs are skipped, the first remaining buffer
    /// fixes the channel count and sample rate, and buffers with another channel count are left
    /// out. Returns null when nothing has samples; a single remaining buffer still goes through the
    /// native call.
    /// </summary>
    public static AudioBuffer? Concat(params AudioBuffer[] bufs)
    {
        var real = bufs.Where(b => b is not null && b.SampleCount > 0).ToArray();
        if (real.Length == 0) return null;
        var channels = real[0].ChannelCount;
        var rate = real[0].SampleRate;
        AudioBuffer[] usable = real.Where(b => b.ChannelCount == channels).ToArray();
        if (usable.Length == 0) return real[0];

        // The flat samples and the per-buffer frame counts are passed together, both in input
        // order.
        var interleaved = new List<float>();
        var frames = new List<int>();
        foreach (var b in usable) { interleaved.AddRange(Interleave(b)); frames.Add(b.SampleCount); }
        return FromInterleaved(
            RustApi.Concat(interleaved.ToArray(), frames.ToArray(), channels) ?? throw RustApi.CoreMissing("au_concat"),
            channels, rate);
    }

    /// <summary>为波形每列算 [min, max]（多声道在列内合并）。</summary>
    public static void ComputePeaks(AudioBuffer buf, int columnCount, double viewStartSec, double viewSeconds, out float[] mins, out float[] maxs)
    {
        // The out arrays start zero-filled with columnCount entries, so when there are no channels
        // the caller still gets arrays of that length.
        mins = new float[columnCount];
        maxs = new float[columnCount];
        if (buf.ChannelCount == 0 || columnCount <= 0) return;
        var interleaved = Interleave(buf);
        if (RustApi.Peaks(interleaved, buf.SampleCount, buf.ChannelCount, columnCount, buf.SampleRate, viewStartSec, viewSeconds) is not { } peaks)
            throw RustApi.CoreMissing("au_peaks");
        // On success the arrays returned by RustApi replace the zero-filled defaults.
        mins = peaks.mins;
        maxs = peaks.maxs;
    }

    // ------------------------------------------------------------- 编码
    /// <summary>bitrate：仅 Mp3 使用。</summary>
    public static byte[] Encode(AudioBuffer buf, AudioExportFormat fmt, int bitrate = 192) => fmt switch
    {
        AudioExportFormat.Wav => EncodeWav(buf),
        AudioExportFormat.Aiff => EncodeAiff(buf),
        AudioExportFormat.Mp3 => EncodeMp3(buf, bitrate),
        _ => throw new ArgumentOutOfRangeException(nameof(fmt)),
    };

    /// <summary>
    /// Encode builds the whole file in memory before anything is written, so an encoding failure
    /// leaves outPath untouched.
    /// </summary>
    public static void EncodeToFile(AudioBuffer buf, string outPath, AudioExportFormat fmt, int bitrate = 192)
        => File.WriteAllBytes(outPath, Encode(buf, fmt, bitrate));

    /// <summary>
    /// Every encoder uses this step: the native call turns interleaved floats into 16-bit PCM
    /// bytes.
    /// </summary>
    private static byte[] ToPcm16(AudioBuffer buf) =>
        RustApi.Pcm16(Interleave(buf), buf.SampleCount, buf.ChannelCount)
            ?? throw RustApi.CoreMissing("au_pcm16");

    private static byte[] EncodeWav(AudioBuffer buf) =>
        RustApi.Wav(ToPcm16(buf), buf.ChannelCount, buf.SampleRate)
            ?? throw RustApi.CoreMissing("au_wav");

    /// <summary>
    /// AIFF also receives the frame count, which the WAV call does not take.
    /// </summary>
    private static byte[] EncodeAiff(AudioBuffer buf) =>
        RustApi.Aiff(ToPcm16(buf), buf.ChannelCount, buf.SampleRate, buf.SampleCount)
            ?? throw RustApi.CoreMissing("au_aiff");

    private static byte[] EncodeMp3(AudioBuffer buf, int bitrate)
    {
        var i16 = ToPcm16(buf);
        // This format must match the ToPcm16 output: 16-bit samples at the buffer's rate and
        // channel count.
        var fmt = new WaveFormat(buf.SampleRate, 16, buf.ChannelCount);
        using var ms = new MemoryStream();
        // The writer is disposed when this block ends, before ToArray, so its final frames are
        // already in ms when the bytes are copied out.
        using (var w = new LameMP3FileWriter(ms, fmt, bitrate))
        {
            w.Write(i16, 0, i16.Length);
        }
        return ms.ToArray();
    }
}
