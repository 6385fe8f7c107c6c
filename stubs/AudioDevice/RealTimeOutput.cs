// Shared by the PortAudioSharp and MiniaudioSharp stand-ins: the default output device. It pulls
// interleaved float frames from its callback at real-time pace on its own thread, and appends
// what it plays to the 32-bit float WAV file named by SOUNDMANAGER_AUDIO_OUT when that is set.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SoundManager.Stubs.AudioDevice;

internal sealed class RealTimeOutput(int sampleRate, int channels, int framesPerBuffer, Action<IntPtr, int> fill) : IDisposable
{
    private static readonly object FileGate = new();
    private Thread? _thread;
    private volatile bool _running;

    public void Start()
    {
        if (_running)
        {
            return;
        }
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "Audio output stand-in" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        if (_thread != null && _thread != Thread.CurrentThread)
        {
            _thread.Join();
        }
        _thread = null;
    }

    public void Dispose() => Stop();

    private void Run()
    {
        int samples = framesPerBuffer * channels;
        IntPtr native = Marshal.AllocHGlobal(samples * sizeof(float));
        var managed = new float[samples];
        var clock = Stopwatch.StartNew();
        long framesPlayed = 0;
        try
        {
            while (_running)
            {
                // Keep one buffer ahead of the clock, like a device's queue.
                double due = (double)(framesPlayed - framesPerBuffer) / sampleRate;
                double wait = due - clock.Elapsed.TotalSeconds;
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                    continue;
                }
                // The callback's samples reach only the optional WAV file below and never any
                // sound hardware, unlike a real PortAudio or miniaudio output stream.
                fill(native, framesPerBuffer);
                Marshal.Copy(native, managed, 0, samples);
                framesPlayed += framesPerBuffer;
                Append(managed);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(native);
        }
    }

    private void Append(float[] frames)
    {
        var path = Environment.GetEnvironmentVariable("SOUNDMANAGER_AUDIO_OUT");
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        lock (FileGate)
        {
            using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            using var writer = new BinaryWriter(file);
            if (file.Length < 44)
            {
                file.SetLength(0);
                writer.Write("RIFF"u8);
                writer.Write(36);
                writer.Write("WAVEfmt "u8);
                writer.Write(16);
                writer.Write((short)3);
                writer.Write((short)channels);
                writer.Write(sampleRate);
                writer.Write(sampleRate * channels * sizeof(float));
                writer.Write((short)(channels * sizeof(float)));
                writer.Write((short)32);
                writer.Write("data"u8);
                writer.Write(0);
            }
            file.Seek(0, SeekOrigin.End);
            foreach (var sample in frames)
            {
                writer.Write(sample);
            }
            long dataBytes = file.Length - 44;
            file.Seek(4, SeekOrigin.Begin);
            writer.Write((int)(dataBytes + 36));
            file.Seek(40, SeekOrigin.Begin);
            writer.Write((int)dataBytes);
        }
    }
}
