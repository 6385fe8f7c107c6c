// Stand-in for NAudio.Vorbis (not served): VorbisWaveReader decodes Ogg Vorbis through the served
// NVorbis package and reads as 32-bit float samples.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

/// <summary>
/// Passes float reads straight to the Vorbis reader, trimming byte requests to whole frames and
/// float requests to whole channel groups. Position is the reader's sample position times
/// BlockAlign.
/// </summary>
public class VorbisWaveReader : WaveStream, ISampleProvider
{
    private readonly VorbisReader _reader;
    private float[] _floats = Array.Empty<float>();

    public VorbisWaveReader(string fileName)
    {
        _reader = new VorbisReader(fileName);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    public override WaveFormat WaveFormat { get; }

    public override long Length => _reader.TotalSamples * WaveFormat.BlockAlign;

    public override long Position
    {
        get => _reader.SamplePosition * WaveFormat.BlockAlign;
        set => _reader.SamplePosition = Math.Clamp(value / WaveFormat.BlockAlign, 0, _reader.TotalSamples);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        count -= count % WaveFormat.BlockAlign;
        int floats = count / 4;
        if (_floats.Length < floats)
        {
            _floats = new float[floats];
        }
        int read = Read(_floats, 0, floats);
        Buffer.BlockCopy(_floats, 0, buffer, offset, read * 4);
        return read * 4;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        count -= count % WaveFormat.Channels;
        return _reader.ReadSamples(buffer, offset, count);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _reader.Dispose();
        }
        base.Dispose(disposing);
    }
}
