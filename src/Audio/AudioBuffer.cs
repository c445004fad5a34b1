/*
 * Holds decoded audio as one float array per channel with its sample rate; frame count comes from
 * the first channel, and frame count and duration are zero when there are no channels or no rate.
 */
namespace JallaVo.Audio;

/// <summary>解码后的音频：按声道分开存放的 f32 PCM。</summary>
public sealed class AudioBuffer
{
    public int SampleRate { get; init; }

    public int ChannelCount => Channels.Length;

    /// <summary>每个声道的采样帧数。</summary>
    public int SampleCount => ChannelCount != 0 ? Channels[0].Length : 0;

    /// <summary>时长（秒）。</summary>
    public double Duration => SampleRate > 0 ? (double)SampleCount / SampleRate : 0;

    public float[][] Channels { get; init; } = Array.Empty<float[]>();
}
