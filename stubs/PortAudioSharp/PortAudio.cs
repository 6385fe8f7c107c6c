// Stand-in for PortAudioSharp (not served, and no sound device here): one default output device,
// played by the shared real-time output stand-in (see AudioDevice/RealTimeOutput.cs).
using SoundManager.Stubs.AudioDevice;

namespace PortAudioSharp;

/// <summary>
/// Drives a stream's callback from a real-time output object instead of a sound device. Initialize
/// and Terminate do nothing, device 0 is the only default, its latency is fixed at 0.01 s, and the
/// callback always gets a null input pointer and empty time info.
/// </summary>
public static class PortAudio
{
    public static void Initialize() { }

    public static void Terminate() { }

    public static int DefaultOutputDevice => 0;

    public static DeviceInfo GetDeviceInfo(int device) => new() { defaultLowOutputLatency = 0.01 };
}

public struct DeviceInfo
{
    public double defaultLowOutputLatency;
}

public enum SampleFormat : uint
{
    Float32 = 1,
}

[Flags]
public enum StreamFlags : uint
{
    NoFlag = 0,
}

[Flags]
public enum StreamCallbackFlags : uint
{
}

public enum StreamCallbackResult
{
    Continue = 0,
}

public struct StreamCallbackTimeInfo
{
}

public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;
    public double suggestedLatency;
}

public sealed class Stream : IDisposable
{
    public delegate StreamCallbackResult Callback(IntPtr input, IntPtr output, uint frameCount,
        ref StreamCallbackTimeInfo timeInfo, StreamCallbackFlags statusFlags, IntPtr userDataPtr);

    private readonly RealTimeOutput _output;

    public Stream(StreamParameters? inParams, StreamParameters? outParams, double sampleRate, uint framesPerBuffer,
        StreamFlags streamFlags, Callback callback, object? userData)
    {
        var parameters = outParams ?? throw new ArgumentException("An output stream needs output parameters.");
        _output = new RealTimeOutput((int)sampleRate, parameters.channelCount, (int)framesPerBuffer, (buffer, frames) =>
        {
            var timeInfo = new StreamCallbackTimeInfo();
            callback(IntPtr.Zero, buffer, (uint)frames, ref timeInfo, default, IntPtr.Zero);
        });
    }

    public void Start() => _output.Start();

    public void Dispose() => _output.Dispose();
}
