/*
 * Tests playback, effects, waveform analysis and export against sine-tone WAV files made on the
 * fly and against shipped data files. Tone writes each tone into one temporary folder shared by
 * the class. Heard sets SOUNDMANAGER_AUDIO_OUT to a fresh WAV path while an action runs, then
 * reads that file back as interleaved floats. PlayToEnd blocks until PlaybackEnded fires, so a
 * capture made through Heard covers a whole playback. Peak, SoundingFrames and Frequency turn the
 * captured samples into the numbers the asserts check.
 */
using NAudio.Wave;
using SoundManager.NAudio;
using SoundManager.Systems.SoundSystem.Waveform;

namespace SoundManager.Tests;

/// <summary>Playback on the device stand-in, effects, waveforms, export and the formats.</summary>
[Collection("app")]
public class AudioTests
{
    private static readonly string Dir = Directory.CreateTempSubdirectory("soundmanager-audio-").FullName;

    public AudioTests() => _ = TestApp.Instance;

    /// <summary>A tone file: the left (or only) channel at frequency, a right channel at half amplitude.</summary>
    internal static string Tone(string name, double seconds = 1, int channels = 2, int bits = 16, double frequency = 440, bool extensible = false)
    {
        var path = Path.Combine(Dir, name);
        using var writer = new WaveFileWriter(path, extensible ? new WaveFormatExtensible(44100, bits, channels) : new WaveFormat(44100, bits, channels));
        // Writes 44100 * seconds frames, so 0.5 s gives 22050. In stereo each frame writes the
        // left sample and then a right sample at half of it, so the peaks are 0.5 and 0.25.
        for (int i = 0; i < 44100 * seconds; i++)
        {
            float sample = (float)(0.5 * Math.Sin(2 * Math.PI * frequency * i / 44100));
            writer.WriteSample(sample);
            if (channels == 2)
            {
                writer.WriteSample(sample / 2);
            }
        }
        return path;
    }

    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>What the device played while work ran: its interleaved stereo samples.</summary>
    private static float[] Heard(Action work)
    {
        // The name is unique on each call, so successive captures within one test never read an
        // earlier file.
        var path = Path.Combine(Dir, $"heard{Guid.NewGuid():N}.wav");
        Environment.SetEnvironmentVariable("SOUNDMANAGER_AUDIO_OUT", path);
        try
        {
            work();
        }
        finally
        {
            // Cleared in finally, so an action that throws does not leave later playback writing
            // to this path.
            Environment.SetEnvironmentVariable("SOUNDMANAGER_AUDIO_OUT", null);
        }
        using var reader = new WaveFileReader(path);
        var provider = reader.ToSampleProvider();
        // SampleCount times the channel count sizes the buffer for every interleaved sample in the
        // file.
        var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
        int read = provider.Read(samples, 0, samples.Length);
        return samples[..read];
    }

    private static void PlayToEnd(AudioPlaybackService service, string path, double start = 0)
    {
        using var ended = new ManualResetEventSlim();
        service.PlaybackEnded += _ => ended.Set();
        Assert.True(service.Play(path, start));
        Assert.True(ended.Wait(TimeSpan.FromSeconds(10)));
        // Pauses briefly after the end event before the caller goes on to read the captured file.
        Thread.Sleep(100);
    }

    private static float Peak(IEnumerable<float> samples) => samples.Max(Math.Abs);

    /// <summary>
    /// Counts left-channel frames louder than 0.01. A 0.5 s tone at amplitude 0.5 falls below that
    /// only near its zero crossings (about 1.3% of frames), leaving about 21770 of 22050.
    /// </summary>
    private static int SoundingFrames(float[] stereo) =>
        Enumerable.Range(0, stereo.Length / 2).Count(i => Math.Abs(stereo[2 * i]) > 0.01f);

    /// <summary>
    /// Drops exact zeros (silence), counts upward zero crossings of the left channel and divides by
    /// the remaining duration. For example, 88 crossings over 8820 samples (0.2 s) gives 440 Hz.
    /// </summary>
    private static double Frequency(float[] stereo)
    {
        var left = Enumerable.Range(0, stereo.Length / 2).Select(i => stereo[2 * i]).Where(s => s != 0).ToArray();
        int crossings = Enumerable.Range(1, left.Length - 1).Count(i => left[i - 1] < 0 && left[i] >= 0);
        return crossings * 44100.0 / left.Length;
    }

    [Fact]
    public void PlaybackRunsInRealTimePausesSeeksAndEndsOnce()
    {
        var path = Tone("play.wav", seconds: 2);
        using var service = new AudioPlaybackService();
        int ends = 0;
        double endedAt = 0;
        service.PlaybackEnded += at => { ends++; endedAt = at; };

        Assert.True(service.Play(path, 0));
        Thread.Sleep(600);
        Assert.InRange(service.CurrentTime, 0.35, 0.9);

        service.Pause();
        var paused = service.CurrentTime;
        Thread.Sleep(400);
        Assert.InRange(service.CurrentTime, paused - 0.01, paused + 0.05);
        service.Resume();
        Thread.Sleep(400);
        Assert.True(service.CurrentTime > paused + 0.2);

        // A second Play replaces the running one before it ends. The following asserts require one
        // end event in total, reported at the range end of 1.6 rather than the file end of 2.
        Assert.True(service.Play(path, 1.2, 1.6));
        Assert.InRange(service.CurrentTime, 1.2, 1.4);
        Thread.Sleep(1200);
        Assert.Equal(1, ends);
        Assert.Equal(1.6, endedAt);
    }

    [Fact]
    public void MonoPitchSpeedAndVolumeChangeWhatIsHeard()
    {
        var path = Tone("effects.wav", seconds: 0.5);
        using var service = new AudioPlaybackService();
        var plain = Heard(() => PlayToEnd(service, path));
        // The plain tone's left channel peaks at its written amplitude of 0.5.
        Assert.InRange(Peak(plain), 0.45f, 0.55f);
        Assert.InRange(SoundingFrames(plain), 20000, 23000);

        service.Volume = 0.5f;
        // Volume 0.5 halves the 0.5 peak to about 0.25.
        Assert.InRange(Peak(Heard(() => PlayToEnd(service, path))), 0.2f, 0.28f);
        service.Volume = 1f;

        service.IsMonoMode = true;
        var mono = Heard(() => PlayToEnd(service, path));
        service.IsMonoMode = false;
        // Each channel is scaled by 0.707 before the average: (0.5 + 0.25) * 0.707 / 2.
        int loud = Array.FindIndex(mono, s => Math.Abs(s) > 0.2f) & ~1;
        // & ~1 rounds the index down to an even one, the left sample of its frame, so the two
        // values compared are one frame's left and right.
        Assert.Equal(mono[loud], mono[loud + 1]);
        Assert.InRange(Peak(mono), 0.25f, 0.28f);

        service.Rate = 2f;
        // Rate 2 plays the 22050 frames in about half the time, so about 11000 sound.
        Assert.InRange(SoundingFrames(Heard(() => PlayToEnd(service, path))), 10000, 12500);
        service.Rate = 1f;

        service.Pitch = 2f;
        // Pitch 2 doubles 440 Hz to about 880 Hz, within the 800 to 960 range.
        Assert.InRange(Frequency(Heard(() => PlayToEnd(service, path))), 800, 960);
        service.Pitch = 1f;
    }

    [Fact]
    public async Task WaveformsAreBuiltForEachFormat()
    {
        // Four WAV variants (16-bit, 24-bit, mono, 24-bit extensible) plus an mp3 and an ogg data
        // file. Each is expected to last about 1 s and peak near 0.5.
        string[] files =
        [
            Tone("w16.wav"), Tone("w24.wav", bits: 24), Tone("mono.wav", channels: 1), Tone("x24.wav", bits: 24, extensible: true),
            Data("tone.mp3"), Data("tone.ogg"),
        ];
        foreach (var file in files)
        {
            var data = WaveformAnalyzer.AnalyzePeaks(file, 100);
            Assert.Equal(100, data.PointCount);
            Assert.InRange(data.DurationSeconds, 0.95, 1.1);
            Assert.InRange(data.Left.Max(), 0.4f, 0.6f);
        }

        var preview = await new WaveformPreviewService().GeneratePreviewAsync(files[0]);
        Assert.Equal(50, preview.Length);
        Assert.InRange((int)preview.Max(), 40, 60);

        var main = await new MainWaveformService().BuildAsync(1, files[1], 300, 1);
        Assert.Equal(MainWaveformBuildStatus.Ready, main.Status);
        Assert.Equal(300, main.Data!.PointCount);
        // A path that does not exist yields the Missing status instead of an exception.
        Assert.Equal(MainWaveformBuildStatus.Missing, (await new MainWaveformService().BuildAsync(1, files[1] + ".gone", 300, 2)).Status);
    }

    [Fact]
    public void ExportWritesTheSelectedRangeWithItsEffects()
    {
        var source = Tone("export.wav", seconds: 2);
        var target = Path.Combine(Dir, "out", "export.wav");
        // Takes 0.5 s starting at 0.5 s. The mono mix of 0.5 and 0.25 is about 0.265, and volume
        // 0.5 halves that to about 0.133, hence the 0.125 to 0.14 range.
        new SoundFileWriter { SkipTime = 0.5, TakeTime = 0.5, Volume = 0.5f, IsMono = true, Rate = 1, Pitch = 1 }
            .Save(source, target);
        using (var reader = new WaveFileReader(target))
        {
            Assert.Equal(1, reader.WaveFormat.Channels);
            Assert.InRange(reader.TotalTime.TotalSeconds, 0.49, 0.51);
            var samples = new float[reader.SampleCount];
            reader.ToSampleProvider().Read(samples, 0, samples.Length);
            Assert.InRange(Peak(samples), 0.125f, 0.14f);
        }

        var manager = new ExportManager();
        // The 1-second selection from 0.25 to 1.25 is expected to build, with these effect values,
        // to about half a second.
        var snapshot = new ExportSelectionSnapshot(source, 0.25, 1.25, false, 1f, 2f, 1f, "export.wav");
        manager.SchedulePrebuild(snapshot);
        var prebuilt = TestApp.WaitFor(() => manager.GetPrebuiltPath(snapshot));
        using var built = new WaveFileReader(prebuilt);
        Assert.InRange(built.TotalTime.TotalSeconds, 0.45, 0.56);
        // A snapshot that differs only in its end time finds no prebuilt file.
        Assert.Null(manager.GetPrebuiltPath(new ExportSelectionSnapshot(source, 0.25, 1.5, false, 1f, 2f, 1f, "export.wav")));
    }

    [Fact]
    public async Task FlacPlaysItsToneFromTheStartOrAPointAndDrawsItsPreview()
    {
        var flac = Data("tone.flac");
        using var service = new AudioPlaybackService();
        var heard = Heard(() => PlayToEnd(service, flac));
        // The frame counts put the sounding part of this file at about 0.2 s. Starting at 0.1 s
        // halves the count.
        Assert.InRange(SoundingFrames(heard), 8400, 9200);
        Assert.InRange(Frequency(heard), 400, 480);
        Assert.InRange(Peak(heard), 0.65f, 0.75f);
        Assert.InRange(SoundingFrames(Heard(() => PlayToEnd(service, flac, 0.1))), 4200, 4700);

        var preview = await new WaveformPreviewService().GeneratePreviewAsync(flac);
        Assert.InRange((int)preview.Max(), 60, 80);
    }
}
