/*
 * Plays a time region of an in-memory AudioBuffer through a WaveOutEvent, which pulls interleaved
 * floats from a nested ISampleProvider that walks the buffer's per-channel arrays. Each Play
 * disposes the previous output and builds a new provider. The provider runs from the given start,
 * or RegionStart, to RegionEnd, and may loop. Pause and Stop mark the stop as requested, so
 * OnStopped raises PlaybackFinished only when the provider runs out of samples. Seek moves the
 * live provider while one exists, otherwise it moves RegionStart.
 */
using System;
using NAudio.Wave;

namespace JallaVo.Audio;

/// <summary>
/// NAudio.Wave.WaveOutEvent + 自前 ISampleProvider で区間再生。
/// </summary>
public sealed class AudioPlayer : IDisposable
{
    private readonly AudioBuffer _buffer;
    private WaveOutEvent? _out;
    private RegionSampleProvider? _provider;
    /// <summary>
    /// Set before every requested stop and cleared only when Play starts new output, so OnStopped
    /// can tell a requested stop from the region running out.
    /// </summary>
    private bool _stoppedByUser;

    public bool IsPlaying { get; private set; }
    public bool LoopSelection { get; set; }
    public double RegionStart { get; set; }
    public double RegionEnd { get; set; }

    /// <summary>再生が最後まで行った時に呼ばれる。ユーザー停止では呼ばれない。</summary>
    public event Action? PlaybackFinished;

    public AudioPlayer(AudioBuffer buffer)
    {
        _buffer = buffer;
        RegionStart = 0;
        // By default the region covers the whole buffer.
        RegionEnd = buffer.Duration;
    }

    public double Duration => _buffer.Duration;

    public void Play(double? fromSec = null)
    {
        // The old output is disposed first; any late PlaybackStopped it raises is dropped by the
        // sender check in OnStopped.
        Stop();
        var s = fromSec ?? RegionStart;
        var e = RegionEnd;
        // Regions of 2 ms or less start nothing; at 44100 Hz that is about 88 frames. The player
        // is already stopped at this point.
        if (e - s <= 0.002 || _buffer.SampleCount == 0) return;

        _provider = new RegionSampleProvider(_buffer, s, e, LoopSelection);
        _out = new WaveOutEvent();
        _out.Init(_provider);
        _out.PlaybackStopped += OnStopped;
        // Stop above set the flag to true, so it must be cleared here or the natural end would
        // never be reported.
        _stoppedByUser = false;
        IsPlaying = true;
        _out.Play();
    }

    public void Pause()
    {
        if (_out != null && IsPlaying)
        {
            _stoppedByUser = true; // Pause は「意図した停止」
            // This stops output rather than pausing it, but the provider is kept, so PositionSec
            // still reports where playback halted; the next Play builds a fresh provider.
            _out.Stop();
        }
    }

    public void Stop()
    {
        if (_out != null)
        {
            _stoppedByUser = true;
            // Exceptions from Stop are swallowed so the device is still disposed.
            try { _out.Stop(); } catch { }
            _out.Dispose();
            _out = null;
        }
        _provider = null;
        IsPlaying = false;
    }

    /// <summary>
    /// Reports 0 after Stop, because Stop clears the provider.
    /// </summary>
    public double PositionSec => _provider?.PositionAbsoluteSec ?? 0;

    public void Seek(double sec)
    {
        if (_provider != null)
            _provider.SeekAbsolute(sec);
        else
            RegionStart = Math.Max(0, Math.Min(sec, Duration));
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        // PlaybackFinished fires only when the stop was not requested by Pause or Stop.
        // Stop events from an earlier, already replaced output are ignored.
        if (!ReferenceEquals(sender, _out)) return;
        var notify = !_stoppedByUser;
        IsPlaying = false;
        if (notify)
            PlaybackFinished?.Invoke();
    }

    public void Dispose() => Stop();

    private sealed class RegionSampleProvider : ISampleProvider
    {
        private readonly AudioBuffer _buffer;
        private readonly int _channels;
        private readonly int _startSample;
        private readonly int _endSample; // exclusive
        private int _pos; // absolute
        private bool _loop;

        public RegionSampleProvider(AudioBuffer b, double startSec, double endSec, bool loop)
        {
            _buffer = b;
            _channels = b.ChannelCount;
            int sr = b.SampleRate;
            // Seconds become frame indices by truncation, clamped to the buffer; for example, 1.5
            // s at 48000 Hz gives 72000.
            _startSample = Clamp((int)(startSec * sr), 0, b.SampleCount);
            _endSample = Clamp((int)(endSec * sr), 0, b.SampleCount);
            _pos = _startSample;
            _loop = loop;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sr, _channels);
        }

        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// Each frame writes one float per channel, then advances _pos. Returning fewer than count
        /// floats lets NAudio end playback, which raises PlaybackStopped.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int written = 0;
            while (written < count)
            {
                if (_pos >= _endSample)
                {
                    // An empty region is not looped, because resetting _pos would leave it at the
                    // end and this loop would never finish.
                    if (!_loop || _endSample <= _startSample) break;
                    _pos = _startSample;
                }
                for (int c = 0; c < _channels; c++)
                {
                    if (written >= count) break;
                    buffer[offset + written] = _buffer.Channels[c][_pos];
                    written++;
                }
                _pos++;
            }
            return written;
        }

        public double PositionAbsoluteSec => (double)_pos / WaveFormat.SampleRate;
        public void SeekAbsolute(double sec)
        {
            int sr = WaveFormat.SampleRate;
            // Clamped to the whole buffer, not to the region; a position at or past _endSample
            // ends playback, or restarts it when looping, on the next Read.
            _pos = Clamp((int)(sec * sr), 0, _buffer.SampleCount);
        }

        private static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);
    }
}
