// 代用品（stand-in）：NuGet 在这里拿不到 NAudio.Lame。只写 AudioEngine 调用的
// LameMP3FileWriter(Stream, WaveFormat, int bitRate)、Write、Dispose：经 P/Invoke 调系统的 libmp3lame
// （Debian 包 libmp3lame0 的 libmp3lame.so.0；Windows 上为程序旁的 libmp3lame.dll）编码 CBR MP3。
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame;

/// <summary>把 16 位 PCM 编码成 MP3 写进流；Dispose 时冲出剩余帧（不关闭流）。</summary>
public sealed unsafe class LameMP3FileWriter : IDisposable
{
    private static IntPtr _lib;
    private readonly Stream _out;
    private readonly int _channels;
    private IntPtr _gf;

    public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate)
    {
        _out = outStream;
        _channels = format.Channels;
        _gf = ((delegate* unmanaged[Cdecl]<IntPtr>)Fn("lame_init"))();
        int Set(string name, int value) => ((delegate* unmanaged[Cdecl]<IntPtr, int, int>)Fn(name))(_gf, value);
        // Each setter returns a negative code when LAME refuses the value (more than 2 channels, for one).
        // No Xing/Info frame: it would need rewriting at the stream's start after the last frame.
        int rc = new[]
        {
            Set("lame_set_num_channels", format.Channels), Set("lame_set_in_samplerate", format.SampleRate),
            Set("lame_set_brate", bitRate), Set("lame_set_bWriteVbrTag", 0),
        }.Min();
        if (rc >= 0) rc = ((delegate* unmanaged[Cdecl]<IntPtr, int>)Fn("lame_init_params"))(_gf);
        if (rc < 0)
        {
            Dispose();
            throw new ArgumentException($"LAME 不支持该格式：{format.Channels} 声道、{format.SampleRate} Hz、{bitRate} kbps（{rc}）");
        }
    }

    /// <summary>写入 16 位小端交织 PCM（整帧）。</summary>
    public void Write(byte[] buffer, int offset, int count)
    {
        int frames = count / (2 * _channels);
        var mp3 = new byte[frames * 5 / 4 + 7200];   // LAME 建议的最坏情况大小
        int n;
        fixed (byte* b = buffer)
        fixed (byte* m = mp3)
        {
            var pcm = (short*)(b + offset);
            n = _channels == 1
                ? ((delegate* unmanaged[Cdecl]<IntPtr, short*, short*, int, byte*, int, int>)Fn("lame_encode_buffer"))(_gf, pcm, pcm, frames, m, mp3.Length)
                : ((delegate* unmanaged[Cdecl]<IntPtr, short*, int, byte*, int, int>)Fn("lame_encode_buffer_interleaved"))(_gf, pcm, frames, m, mp3.Length);
        }
        if (n < 0) throw new IOException($"MP3 编码失败（LAME {n}）");
        _out.Write(mp3, 0, n);
    }

    public void Dispose()
    {
        if (_gf == IntPtr.Zero) return;
        var mp3 = new byte[7200];
        int n;
        fixed (byte* m = mp3)
            n = ((delegate* unmanaged[Cdecl]<IntPtr, byte*, int, int>)Fn("lame_encode_flush"))(_gf, m, mp3.Length);
        if (n > 0) _out.Write(mp3, 0, n);
        ((delegate* unmanaged[Cdecl]<IntPtr, int>)Fn("lame_close"))(_gf);
        _gf = IntPtr.Zero;
    }

    private static IntPtr Fn(string name)
    {
        if (_lib == IntPtr.Zero)
        {
            foreach (var lib in new[] { "libmp3lame.so.0", "libmp3lame", "mp3lame" })
                if (NativeLibrary.TryLoad(lib, typeof(LameMP3FileWriter).Assembly, null, out _lib)) break;
            if (_lib == IntPtr.Zero) throw new DllNotFoundException("找不到 libmp3lame（Debian：apt install libmp3lame0；Windows：把 libmp3lame.dll 放在程序旁）");
        }
        return NativeLibrary.GetExport(_lib, name);
    }
}
