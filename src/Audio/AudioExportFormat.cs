/*
 * Lists the audio file formats an export can produce: WAV, MP3 or AIFF.
 */
using NAudio.Lame;
using NAudio.Wave;

namespace JallaVo.Audio
{
    public enum AudioExportFormat { Wav, Mp3, Aiff }
}
