using System;
using global::NAudio.Wave;
using NLayer;

namespace SoundManager.NAudio
{
    /// <summary>
    /// Decodes MP3 (MPEG 1 and 2, layers 1 to 3) through NLayer, fully managed, and reads as
    /// 32-bit float samples.
    /// </summary>
    public class LargeMp3FileReader : WaveStream, ISampleProvider
    {
        private readonly MpegFile mpegFile;
        private readonly WaveFormat waveFormat;

        public LargeMp3FileReader(string fileName)
        {
            mpegFile = new MpegFile(fileName);
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mpegFile.SampleRate, mpegFile.Channels);
        }

        public override WaveFormat WaveFormat => waveFormat;

        public override long Length => mpegFile.Length;

        public override long Position
        {
            get => mpegFile.Position;
            set => mpegFile.Position = Math.Clamp(value - value % waveFormat.BlockAlign, 0, Length);
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            mpegFile.ReadSamples(buffer, offset, count - count % waveFormat.BlockAlign);

        public int Read(float[] buffer, int offset, int count) =>
            mpegFile.ReadSamples(buffer, offset, count - count % waveFormat.Channels);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                mpegFile.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
