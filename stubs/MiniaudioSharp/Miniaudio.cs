// Stand-in for MiniaudioSharp (not served, and no sound device here): the low-level device calls
// SoundManager makes, played by the shared real-time output stand-in (see AudioDevice/RealTimeOutput.cs).
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SoundManager.Stubs.AudioDevice;

namespace MiniaudioSharp;

public enum ma_result
{
    MA_SUCCESS = 0,
    MA_ERROR = -1,
}

public enum ma_device_type
{
    ma_device_type_playback = 1,
}

public enum ma_format
{
    ma_format_f32 = 5,
}

public unsafe delegate void ma_device_data_proc(ma_device* pDevice, void* pOutput, void* pInput, uint frameCount);

public struct ma_device
{
    internal int handle;
}

public struct ma_device_config_playback
{
    public ma_format format;
    public uint channels;
}

public unsafe struct ma_device_config
{
    public ma_device_type deviceType;
    public uint sampleRate;
    public IntPtr dataCallback;
    public void* pUserData;
    public ma_device_config_playback playback;
}

public static unsafe class Miniaudio
{
    private static readonly ConcurrentDictionary<int, RealTimeOutput> Devices = new();
    private static int _lastHandle;

    public static ma_device_config ma_device_config_init(ma_device_type deviceType) => new() { deviceType = deviceType };

    public static ma_result ma_device_init(void* pContext, ma_device_config* pConfig, ma_device* pDevice)
    {
        // Only f32 playback is accepted here, unlike miniaudio, which also opens devices in other
        // sample formats; pContext is ignored.
        if (pConfig->playback.format != ma_format.ma_format_f32 || pConfig->dataCallback == IntPtr.Zero)
        {
            return ma_result.MA_ERROR;
        }
        var proc = Marshal.GetDelegateForFunctionPointer<ma_device_data_proc>(pConfig->dataCallback);
        var device = (IntPtr)pDevice;
        int handle = Interlocked.Increment(ref _lastHandle);
        pDevice->handle = handle;
        // The callback is always driven with 1024 frames at a time, whereas miniaudio picks the
        // period size from the config or the backend.
        Devices[handle] = new RealTimeOutput((int)pConfig->sampleRate, (int)pConfig->playback.channels, 1024,
            (buffer, frames) => proc((ma_device*)device, (void*)buffer, null, (uint)frames));
        return ma_result.MA_SUCCESS;
    }

    public static ma_result ma_device_start(ma_device* pDevice) => Run(pDevice, output => output.Start());

    public static ma_result ma_device_stop(ma_device* pDevice) => Run(pDevice, output => output.Stop());

    public static void ma_device_uninit(ma_device* pDevice)
    {
        if (Devices.TryRemove(pDevice->handle, out var output))
        {
            output.Dispose();
        }
    }

    private static ma_result Run(ma_device* pDevice, Action<RealTimeOutput> action)
    {
        if (!Devices.TryGetValue(pDevice->handle, out var output))
        {
            return ma_result.MA_ERROR;
        }
        action(output);
        return ma_result.MA_SUCCESS;
    }
}
