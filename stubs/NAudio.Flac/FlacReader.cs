// Stand-in for NAudio.Flac (not served): FlacReader decodes FLAC through the served
// SoundFlow.Codecs.FFMpeg package and reads as 32-bit float samples. The decoder's own seek lands
// on frame boundaries, so a seek decodes forward from the start or from where it stands.
using NAudio.Wave;
using SoundFlow.Codecs.FFMpeg;
using SoundFlow.Interfaces;

namespace NAudio.Flac;

/// <summary>
/// Backs Position with a running count of decoded floats, so Position and Length are float counts
/// times four bytes. Any seek reads and discards samples through Read until that count reaches the
/// target frame.
/// </summary>
public class FlacReader : WaveStream
{
    private static readonly FFmpegCodecFactory Codecs = new();
    private readonly FileStream _file;
    private ISoundDecoder _decoder;
    private long _sample;
    private float[] _floats = Array.Empty<float>();

    public FlacReader(string fileName)
    {
        _file = File.OpenRead(fileName);
        _decoder = Open();
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_decoder.SampleRate, _decoder.Channels);
    }

    public override WaveFormat WaveFormat { get; }

    public override long Length => _decoder.Length * 4L;

    public override long Position
    {
        get => _sample * 4;
        set
        {
            long target = Math.Clamp(value / WaveFormat.BlockAlign * WaveFormat.Channels, 0, _decoder.Length);
            if (target < _sample)
            {
                _decoder.Dispose();
                _decoder = Open();
                _sample = 0;
            }
            var skip = new byte[WaveFormat.AverageBytesPerSecond];
            while (_sample < target && Read(skip, 0, (int)Math.Min(skip.Length, (target - _sample) * 4)) > 0)
            {
            }
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int floats = (count - count % WaveFormat.BlockAlign) / 4;
        if (_floats.Length < floats)
        {
            _floats = new float[floats];
        }
        int read = _decoder.Decode(_floats.AsSpan(0, floats));
        Buffer.BlockCopy(_floats, 0, buffer, offset, read * 4);
        _sample += read;
        return read * 4;
    }

    private ISoundDecoder Open()
    {
        _file.Position = 0;
        return Codecs.TryCreateDecoder(_file, out _, null)
            ?? throw new InvalidDataException($"Not a FLAC file: {Path.GetFileName(_file.Name)}");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _decoder.Dispose();
            _file.Dispose();
        }
        base.Dispose(disposing);
    }
}
