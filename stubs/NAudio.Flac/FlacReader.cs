// Stand-in for NAudio.Flac (not served, and no FLAC decoder is served): FlacReader refuses every
// file with a clear exception, which SoundManager's callers already handle.
using NAudio.Wave;

namespace NAudio.Flac;

public class FlacReader : WaveStream
{
    public FlacReader(string fileName)
    {
        throw new NotSupportedException($"FLAC files cannot be decoded on this build: {Path.GetFileName(fileName)}");
    }

    public override WaveFormat WaveFormat => throw new NotSupportedException();

    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
