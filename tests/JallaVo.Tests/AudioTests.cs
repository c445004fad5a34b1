/*
 * Checks AudioEngine's path from a file to per-channel float buffers and back. Decode, Slice and
 * Concat cover crop and delete, ComputePeaks covers the waveform view, and EncodeToFile and Encode
 * cover WAV, AIFF and MP3. Each test writes its input with MakeWav, whose one-second stereo tone
 * follows a known formula, so expected samples are computed from Left rather than stored. Error
 * cases check both the exception type and a fragment of its message.
 */
using JallaVo.Audio;
using NAudio.Wave;
using Xunit;

namespace JallaVo.Tests;

public class AudioTests : IDisposable
{
    private const int Rate = 44100;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, and Dispose
    /// removes it along with everything written inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("jallavo-audio-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Left channel: a 440 Hz tone fading in for 0.75 s; right: the left at -0.5; then silence to 1 s. Float WAV.</summary>
    private static float Left(int i) => i < Rate * 3 / 4 ? 0.8f * i / Rate * MathF.Sin(2 * MathF.PI * 440 * i / Rate) : 0f;

    /// <summary>
    /// Writes frames interleaved left, right. The default of Rate frames makes one second, and
    /// frames = 0 gives a file with a header but no audio.
    /// </summary>
    private string MakeWav(string name = "tone.wav", int frames = Rate)
    {
        string path = Path.Combine(_dir, name);
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2));
        for (int i = 0; i < frames; i++) w.WriteSamples(new[] { Left(i), -0.5f * Left(i) }, 0, 2);
        return path;
    }

    [Fact]
    public void DecodeThenCropAndDeleteKeepTheRightSamples()
    {
        var buf = AudioEngine.Decode(MakeWav());
        Assert.Equal((2, Rate, Rate), (buf.ChannelCount, buf.SampleRate, buf.SampleCount));
        // Exact equality holds because the source is 32-bit float, so decoding must return the
        // written values unchanged.
        Assert.Equal(Left(12345), buf.Channels[0][12345]);
        Assert.Equal(-0.5f * Left(12345), buf.Channels[1][12345]);

        // Crop to 0.25–0.5 s.
        var crop = AudioEngine.Slice(buf, 0.25, 0.5);
        // 0.25 s and 0.5 s land on samples 11025 and 22050. The end is exclusive, so the crop
        // holds 11025 samples and its last one is source index 22049.
        Assert.Equal(Rate / 4, crop.SampleCount);
        Assert.Equal(buf.Channels[0][11025], crop.Channels[0][0]);
        Assert.Equal(buf.Channels[1][22049], crop.Channels[1][^1]);

        // Delete 0.25–0.5 s: head and tail joined.
        var head = AudioEngine.Slice(buf, 0, 0.25);
        var tail = AudioEngine.Slice(buf, 0.5, buf.Duration);
        var joined = AudioEngine.Concat(new[] { head, tail })!;
        // Head 0..11025 plus tail 22050..44100 gives 11025 + 22050 = 33075 samples. Joined index
        // 11024 is the head's last sample, and 11025 is the tail's first, source 22050.
        Assert.Equal(Rate - Rate / 4, joined.SampleCount);
        Assert.Equal(buf.Channels[0][11024], joined.Channels[0][11024]);
        Assert.Equal(buf.Channels[1][22050], joined.Channels[1][11025]);

        // A selection that starts at 0 leaves an empty head, not a failure.
        Assert.Equal(0, AudioEngine.Slice(buf, 0, 0).SampleCount);
    }

    [Fact]
    public void PeaksSpanEachColumnOfTheView()
    {
        var buf = AudioEngine.Decode(MakeWav());

        // 0.5–0.9 s in four 0.1 s columns: tone, tone, tone then silence from 0.75 s, silence.
        AudioEngine.ComputePeaks(buf, 4, 0.5, 0.4, out var mins, out var maxs);

        Assert.Equal(4, mins.Length);
        // Each column covers 0.1 s = 4410 samples, so column 0 is source 22050..26460; peaks are
        // compared against channel 0 only.
        Assert.Equal(buf.Channels[0][22050..26460].Min(), mins[0]);
        Assert.Equal(buf.Channels[0][22050..26460].Max(), maxs[0]);
        // Column 2 spans 30870..35280, but samples from 33075 on are zero and the tone's maximum
        // is positive, so the tone part alone gives the same maximum.
        Assert.Equal(buf.Channels[0][30870..33075].Max(), maxs[2]);
        Assert.Equal((0f, 0f), (mins[3], maxs[3]));
    }

    [Theory]
    [InlineData(AudioExportFormat.Wav, "RIFF")]
    [InlineData(AudioExportFormat.Aiff, "FORM")]
    public void EncodedPcmDecodesBack(AudioExportFormat fmt, string magic)
    {
        var buf = AudioEngine.Decode(MakeWav());
        string path = Path.Combine(_dir, "out." + AudioEngine.ExtOf(fmt));

        AudioEngine.EncodeToFile(buf, path, fmt);

        // The first four bytes are the container tag: RIFF for WAV and FORM for AIFF.
        Assert.Equal(magic, System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
        var back = AudioEngine.Decode(path);
        Assert.Equal((2, Rate, Rate), (back.ChannelCount, back.SampleRate, back.SampleCount));
        // Every seventh sample is compared within 1e-4, which allows for rounding to integer PCM
        // samples.
        for (int c = 0; c < 2; c++)
            for (int i = 0; i < Rate; i += 7)
                Assert.True(Math.Abs(buf.Channels[c][i] - back.Channels[c][i]) < 1e-4, $"ch{c}[{i}]");
    }

    [Fact]
    public void Mp3HasCbrFramesOfTheChosenBitrateAndLength()
    {
        var buf = AudioEngine.Decode(MakeWav());

        byte[] mp3 = AudioEngine.Encode(buf, AudioExportFormat.Mp3, 320);

        // An MP3 frame header starts with the sync byte 0xFF, so the output must begin with a
        // frame rather than a tag.
        Assert.Equal(0xFF, mp3[0]);
        using var ms = new MemoryStream(mp3);
        double seconds = 0;
        while (Mp3Frame.LoadFromStream(ms) is { } f)
        {
            Assert.Equal((Rate, 320000, ChannelMode.JointStereo), (f.SampleRate, f.BitRate, f.ChannelMode));
            seconds += (double)f.SampleCount / f.SampleRate;
        }
        // Ending exactly at the stream's length means the bytes are frames only, with nothing
        // after the last one.
        Assert.Equal(mp3.Length, ms.Position);
        Assert.InRange(seconds, 1.0, 1.1);   // plus the encoder's delay and padding
    }

    [Fact]
    public void MultichannelAudioDecodesWholeFramesAndMp3RefusesMoreThanTwoChannels()
    {
        AudioBuffer Tone(int channels) => new()
        {
            SampleRate = Rate,
            Channels = Enumerable.Range(0, channels).Select(c => Enumerable.Range(0, Rate).Select(i => Left(i) / (c + 1)).ToArray()).ToArray(),
        };
        string path = Path.Combine(_dir, "six.aiff");
        AudioEngine.EncodeToFile(Tone(6), path, AudioExportFormat.Aiff);

        var six = AudioEngine.Decode(path);

        Assert.Equal((6, Rate), (six.ChannelCount, six.SampleCount));
        // Channel c of Tone holds Left divided by c + 1, so channel 5 carries a sixth of the tone.
        Assert.True(Math.Abs(Left(12345) / 6 - six.Channels[5][12345]) < 1e-4);
        // Four channels are more than the MP3 path accepts, and the message must name the channel
        // count.
        var ex = Assert.ThrowsAny<Exception>(() => AudioEngine.Encode(Tone(4), AudioExportFormat.Mp3));
        Assert.Contains("4 声道", ex.Message);
    }

    [Theory]
    [InlineData("missing", "文件不存在")]
    [InlineData("empty", "解码失败")]
    [InlineData("no-frames", "音频长度为 0")]
    public void DecodeRejectsMissingAndEmptyFiles(string kind, string message)
    {
        string path = Path.Combine(_dir, kind + ".wav");
        if (kind == "empty") File.WriteAllBytes(path, Array.Empty<byte>());
        // A WAV written with zero frames has a header but no samples, unlike the zero-byte file.
        if (kind == "no-frames") MakeWav(kind + ".wav", 0);

        var ex = Assert.ThrowsAny<Exception>(() => AudioEngine.Decode(path));

        // Only the missing file gives FileNotFoundException; an undecodable or zero-length file
        // gives InvalidOperationException.
        Assert.IsType(kind == "missing" ? typeof(FileNotFoundException) : typeof(InvalidOperationException), ex);
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void ConcatDropsPartsWithOtherChannelCounts()
    {
        var stereo = AudioEngine.Decode(MakeWav());
        var mono = new AudioBuffer { Channels = new[] { new float[100] }, SampleRate = Rate };

        var joined = AudioEngine.Concat(stereo, mono)!;

        // The 100-sample mono part is left out, so the result keeps two channels, the stereo
        // length and the stereo's last sample.
        Assert.Equal((2, stereo.SampleCount), (joined.ChannelCount, joined.SampleCount));
        Assert.Equal(stereo.Channels[1][^1], joined.Channels[1][^1]);
    }
}
