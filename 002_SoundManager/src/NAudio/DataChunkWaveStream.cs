using System;
using System.IO;
using global::NAudio.Wave;

namespace SoundManager.NAudio
{
    /// <summary>
    /// A file whose samples lie in one data chunk: the derived reader finds the chunk and the format;
    /// this reads and seeks within it, in whole blocks.
    /// </summary>
    public abstract class DataChunkWaveStream : WaveStream
    {
        protected readonly Stream stream;
        protected long dataStart;
        protected long dataLength;
        protected WaveFormat waveFormat = null!;

        protected DataChunkWaveStream(string fileName)
        {
            stream = File.OpenRead(fileName);
        }

        public override WaveFormat WaveFormat => waveFormat;

        public override long Length => dataLength;

        public override long Position
        {
            get => stream.Position - dataStart;
            set
            {
                long position = Math.Clamp(value, 0, dataLength);
                stream.Position = dataStart + position - position % waveFormat.BlockAlign;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int toRead = (int)Math.Min(count - count % waveFormat.BlockAlign, Math.Max(0, dataLength - Position));
            int read = 0;
            while (read < toRead)
            {
                int n = stream.Read(buffer, offset + read, toRead - read);
                if (n == 0)
                {
                    break;
                }
                read += n;
            }
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                stream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
