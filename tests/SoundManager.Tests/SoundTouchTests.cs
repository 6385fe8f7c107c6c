/*
 * Feeds a synthetic sine into SoundTouchSampleProvider, reads the output to the end, and checks
 * its length and its measured frequency. Tone writes interleaved frames with the sine only in the
 * first channel, so the six-channel case can tell whether channels mix.
 */
using NAudio.Wave;
using SoundManager.NAudio;

namespace SoundManager.Tests;

public class SoundTouchTests
{
    /// <summary>The tone in the first channel; any other channels are silent.</summary>
    private sealed class Tone(int sampleRate, double frequency, double seconds, int channels = 1) : ISampleProvider
    {
        private long _position;
        /// <summary>
        /// Counts samples across all channels: 44100 Hz × 2.0 s × 1 channel gives 88200.
        /// </summary>
        private readonly long _total = (long)(sampleRate * seconds) * channels;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);

        public int Read(float[] buffer, int offset, int count)
        {
            // Clamps to what remains, so the last read is short and the next returns 0, which ends
            // ReadAll.
            int n = (int)Math.Min(count, _total - _position);
            for (int i = 0; i < n; i++, _position++)
            {
                // _position / channels is the frame index, so every channel of a frame shares one
                // time and only channel 0 carries the 0.5-amplitude tone.
                buffer[offset + i] = _position % channels == 0 ? (float)(0.5 * Math.Sin(2 * Math.PI * frequency * (_position / channels) / sampleRate)) : 0;
            }
            return n;
        }
    }

    private static float[] ReadAll(ISampleProvider provider)
    {
        var all = new List<float>();
        var buffer = new float[4096];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            all.AddRange(buffer.Take(read));
        }
        return all.ToArray();
    }

    /// <summary>Frequency from the upward zero crossings of the middle half.</summary>
    private static double Frequency(float[] samples, int sampleRate)
    {
        // Skipping the first and last quarter keeps start and end transients out of the count.
        int from = samples.Length / 4, to = samples.Length * 3 / 4, crossings = 0;
        for (int i = from + 1; i < to; i++)
        {
            if (samples[i - 1] < 0 && samples[i] >= 0)
            {
                crossings++;
            }
        }
        // Crossings per sample, scaled to hertz: 220 crossings over 22050 samples at 44100 Hz
        // gives 440.
        return crossings * (double)sampleRate / (to - from);
    }

    [Theory]
    [InlineData(2.0f, 1.0f, 1.0, 440)]
    [InlineData(1.0f, 2.0f, 2.0, 880)]
    public void TempoChangesLengthAndPitchChangesFrequency(float rate, float pitch, double seconds, double frequency)
    {
        const int sampleRate = 44100;
        var output = ReadAll(new SoundTouchSampleProvider(new Tone(sampleRate, 440, 2.0), rate, pitch));

        // Length may fall 5% short or run 8% over the expected seconds.
        Assert.InRange(output.Length / (double)sampleRate, seconds * 0.95, seconds * 1.08);
        Assert.InRange(Frequency(output, sampleRate), frequency * 0.97, frequency * 1.03);
    }

    [Fact]
    public void SixChannelsStayApartAtAnotherTempo()
    {
        var output = ReadAll(new SoundTouchSampleProvider(new Tone(44100, 440, 1.0, channels: 6), 2.0f, 1.0f));

        // Output holds whole six-sample frames only.
        Assert.Equal(0, output.Length % 6);
        Assert.InRange(output.Where((_, i) => i % 6 == 0).Max(Math.Abs), 0.4f, 0.6f);
        // Silent channels stay exactly zero, so nothing leaked from channel 0.
        Assert.Equal(0f, output.Where((_, i) => i % 6 != 0).Max(Math.Abs));
    }
}
