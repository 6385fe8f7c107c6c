using System;
using System.IO;
using System.Text;
using global::NAudio.Wave;

namespace SoundManager.NAudio
{
    /// <summary>
    /// Reads AIFF and uncompressed AIFF-C ('NONE' big-endian, 'sowt' little-endian) PCM files; the
    /// big-endian samples are turned little-endian as they are read.
    /// </summary>
    public class LargeAiffFileReader : DataChunkWaveStream
    {
        private readonly bool bigEndian = true;

        public LargeAiffFileReader(string fileName) : base(fileName)
        {
            try
            {
                var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
                if (new string(reader.ReadChars(4)) != "FORM")
                {
                    throw new FormatException("Not an AIFF file: no FORM header.");
                }
                ReadBigEndian(reader, 4);
                string formType = new(reader.ReadChars(4));
                if (formType != "AIFF" && formType != "AIFC")
                {
                    throw new FormatException("Not an AIFF file: no AIFF header.");
                }

                WaveFormat? format = null;
                dataStart = -1;
                while (stream.Position + 8 <= stream.Length)
                {
                    string id = new(reader.ReadChars(4));
                    long size = ReadBigEndian(reader, 4);
                    long position = stream.Position;
                    if (id == "COMM")
                    {
                        int channels = (int)ReadBigEndian(reader, 2);
                        ReadBigEndian(reader, 4);
                        int bits = (int)ReadBigEndian(reader, 2);
                        int sampleRate = (int)ReadExtended(reader.ReadBytes(10));
                        if (formType == "AIFC")
                        {
                            string compression = new(reader.ReadChars(4));
                            if (compression == "sowt")
                            {
                                bigEndian = false;
                            }
                            else if (compression != "NONE")
                            {
                                throw new NotSupportedException($"Compressed AIFF-C ({compression}) is not supported.");
                            }
                        }
                        format = new WaveFormat(sampleRate, bits, channels);
                    }
                    else if (id == "SSND")
                    {
                        long offset = ReadBigEndian(reader, 4);
                        ReadBigEndian(reader, 4);
                        dataStart = position + 8 + offset;
                        dataLength = Math.Min(size - 8 - offset, stream.Length - dataStart);
                    }
                    long next = position + size;
                    stream.Position = next + (next & 1);
                }
                if (format == null || dataStart < 0)
                {
                    throw new FormatException("Not an AIFF file: no COMM or SSND chunk.");
                }
                waveFormat = format;
                dataLength -= dataLength % waveFormat.BlockAlign;
                stream.Position = dataStart;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        private static long ReadBigEndian(BinaryReader reader, int bytes)
        {
            long value = 0;
            foreach (byte b in reader.ReadBytes(bytes))
            {
                value = (value << 8) | b;
            }
            return value;
        }

        /// <summary>The 80-bit IEEE extended float of the sample rate.</summary>
        private static double ReadExtended(byte[] bytes)
        {
            int exponent = ((bytes[0] & 0x7F) << 8) | bytes[1];
            ulong mantissa = 0;
            for (int i = 2; i < 10; i++)
            {
                mantissa = (mantissa << 8) | bytes[i];
            }
            return mantissa * Math.Pow(2, exponent - 16383 - 63);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = base.Read(buffer, offset, count);
            if (bigEndian)
            {
                int bytesPerSample = waveFormat.BitsPerSample / 8;
                for (int i = 0; i + bytesPerSample <= read; i += bytesPerSample)
                {
                    Array.Reverse(buffer, offset + i, bytesPerSample);
                }
            }
            return read;
        }
    }
}
