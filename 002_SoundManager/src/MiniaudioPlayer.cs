/*
 * Plays an ISampleProvider through a miniaudio playback device opened as 32-bit float stereo at
 * the source's sample rate. Play tears down any previous device and opens a new one. Its data
 * callback pulls interleaved samples from the source on the device's thread, converts them to two
 * output channels and copies them to the native buffer. Play, Pause, Resume and Stop serialize on
 * _lockObject, while the callback takes no lock and relies on the volatile _isPlaying and
 * _isPaused flags.
 */
using NAudio.Wave;
using System;
using System.Runtime.InteropServices;
using SoundManager.Model;
using MiniaudioSharp;

namespace SoundManager
{
    /// <summary>
    /// 基于Miniaudio低级API的播放器实现
    /// </summary>
    public class MiniaudioPlayer : IDisposable
    {
        private ISampleProvider _source;
        private unsafe ma_device* _device;
        private ma_device_config _config;
        private int _channelCount;
        private int _sampleRate;
        /// <summary>
        /// Channel count the device is opened with; the callback converts every source layout to
        /// this count.
        /// </summary>
        private int _outputChannelCount = 2; // Hardware usually prefers stereo
        /// <summary>
        /// Both buffers are allocated in the callback, grown only when too small and reused across
        /// callbacks; StopInternal drops them.
        /// </summary>
        private float[] _readBuffer;
        private float[] _outputBuffer;
        /// <summary>
        /// Counts interleaved source samples consumed by the callback since the last Play, not
        /// frames.
        /// </summary>
        private long _samplePosition;
        private long _startSampleOffset;
        private volatile bool _isPaused;
        private volatile bool _isPlaying;
        private readonly object _lockObject = new object();
        private ma_device_data_proc _dataCallback;

        public unsafe MiniaudioPlayer()
        {
            // 固定委托引用，避免GC回收
            _dataCallback = DeviceCallback;
        }

        public double CurrentTime
        {
            get
            {
                if (_sampleRate <= 0) return 0;
                // Example: a 44100 Hz stereo source started at 2.5 s has an offset of 220500;
                // after 88200 more samples the time is (88200 + 220500) / 88200 = 3.5 s.
                return (double)(_samplePosition + _startSampleOffset) / (_sampleRate * _channelCount);
            }
        }

        /// <summary>
        /// Turns false on its own when the callback finds the source exhausted.
        /// </summary>
        public unsafe bool IsPlaying => _isPlaying && !_isPaused && _device != null;

        /// <summary>
        /// StopInternal runs first because it resets the offset, position and buffers, so the new
        /// values are set after it. If the device cannot be allocated, initialized or started, this
        /// returns with _isPlaying false and no exception reaches the caller.
        /// </summary>
        public unsafe void Play(ISampleProvider source, double startTimeSeconds)
        {
            lock (_lockObject)
            {
                StopInternal();

                _source = source;
                _channelCount = source.WaveFormat.Channels;
                _sampleRate = source.WaveFormat.SampleRate;
                // CurrentTime counts from the start time, in interleaved samples like the position.
                _startSampleOffset = (long)(startTimeSeconds * _sampleRate * _channelCount);

                try
                {
                    // 分配ma_device内存
                    _device = (ma_device*)Marshal.AllocHGlobal(sizeof(ma_device));
                    if (_device == null) return;

                    // 初始化设备配置
                    ma_device_config config = Miniaudio.ma_device_config_init(ma_device_type.ma_device_type_playback);
                    config.playback.format = ma_format.ma_format_f32;
                    config.playback.channels = (uint)_outputChannelCount;
                    config.sampleRate = (uint)_sampleRate;
                    config.dataCallback = Marshal.GetFunctionPointerForDelegate(_dataCallback);
                    // The callback reads instance fields directly, so no user data pointer is
                    // passed.
                    config.pUserData = null;

                    // 初始化设备
                    if (Miniaudio.ma_device_init(null, &config, _device) != ma_result.MA_SUCCESS)
                    {
                        Marshal.FreeHGlobal((IntPtr)_device);
                        _device = null;
                        return;
                    }

                    // 启动设备
                    if (Miniaudio.ma_device_start(_device) != ma_result.MA_SUCCESS)
                    {
                        // A device that was initialized but failed to start is uninitialized
                        // before its memory is freed.
                        Miniaudio.ma_device_uninit(_device);
                        Marshal.FreeHGlobal((IntPtr)_device);
                        _device = null;
                        return;
                    }

                    _isPlaying = true;
                    _isPaused = false;
                }
                catch (Exception)
                {
                    StopInternal();
                }
            }
        }

        public unsafe void Pause()
        {
            lock (_lockObject)
            {
                if (_device == null || !_isPlaying) return;

                // The flag is set before the device stops, so a callback already running outputs
                // silence.
                _isPaused = true;
                Miniaudio.ma_device_stop(_device);
            }
        }

        public unsafe void Resume()
        {
            lock (_lockObject)
            {
                if (_device == null || !_isPlaying) return;

                _isPaused = false;
                Miniaudio.ma_device_start(_device);
            }
        }

        public void Stop()
        {
            lock (_lockObject)
            {
                StopInternal();
            }
        }

        /// <summary>
        /// Returns early when already stopped. Otherwise it stops, uninitializes and frees the
        /// device in that order, then clears the source, buffers and position so CurrentTime
        /// restarts from the next Play's offset.
        /// </summary>
        private unsafe void StopInternal()
        {
            if (_device == null && !_isPlaying) return;

            _isPlaying = false;
            _isPaused = false;

            if (_device != null)
            {
                try
                {
                    Miniaudio.ma_device_stop(_device);
                    Miniaudio.ma_device_uninit(_device);
                    Marshal.FreeHGlobal((IntPtr)_device);
                    _device = null;
                }
                catch (Exception)
                {
                }
            }

            _source = null;
            _readBuffer = null;
            _outputBuffer = null;
            _samplePosition = 0;
            _startSampleOffset = 0;
        }

        /// <summary>
        /// 设备数据回调函数，处理缓冲区和异常
        /// </summary>
        private unsafe void DeviceCallback(ma_device* pDevice, void* pOutput, void* pInput, uint frameCount)
        {
            try
            {
                if (!_isPlaying || pDevice == null || pOutput == null)
                {
                    uint silentCount = frameCount * (uint)_outputChannelCount;
                    new Span<float>(pOutput, (int)silentCount).Clear();
                    return;
                }

                int frames = (int)frameCount;
                if (frames <= 0 || frames > 10000) // 防止异常大的请求
                {
                    uint silentCount = frameCount * (uint)_outputChannelCount;
                    new Span<float>(pOutput, (int)silentCount).Clear();
                    return;
                }

                int outputSamples = frames * _outputChannelCount;
                if (_outputBuffer == null || _outputBuffer.Length < outputSamples)
                {
                    _outputBuffer = new float[outputSamples];
                }

                // While paused the source is not read, so the position does not advance.
                if (_isPaused)
                {
                    _outputBuffer.AsSpan(0, outputSamples).Clear();
                    Marshal.Copy(_outputBuffer, 0, (IntPtr)pOutput, outputSamples);
                    return;
                }

                // The read size is in source samples: e.g. 512 frames is 512 samples from a mono
                // source and 3072 from a 6-channel source.
                int requestedSamples = frames * _channelCount;
                if (_readBuffer == null || _readBuffer.Length < requestedSamples)
                {
                    _readBuffer = new float[requestedSamples];
                }

                int samplesRead = 0;
                if (_source != null)
                {
                    samplesRead = _source.Read(_readBuffer, 0, requestedSamples);
                }

                // An empty read marks playback finished, and later callbacks then take the silent
                // path at the top.
                if (samplesRead <= 0)
                {
                    _isPlaying = false;
                    _outputBuffer.AsSpan(0, outputSamples).Clear();
                    Marshal.Copy(_outputBuffer, 0, (IntPtr)pOutput, outputSamples);
                    return;
                }

                // Integer division drops a trailing partial frame, so only whole frames are
                // written and counted.
                int framesRead = samplesRead / _channelCount;

                // Channel conversion and upmixing for compatibility with poor hardware
                if (_channelCount == 1 && _outputChannelCount == 2)
                {
                    // Mono to Stereo conversion
                    for (int i = 0; i < framesRead; i++)
                    {
                        float sample = _readBuffer[i];
                        _outputBuffer[i * 2] = sample;     // Left
                        _outputBuffer[i * 2 + 1] = sample; // Right
                    }
                }
                else if (_channelCount == 2 && _outputChannelCount == 2)
                {
                    // Direct copy for stereo
                    Array.Copy(_readBuffer, 0, _outputBuffer, 0, framesRead * 2);
                }
                else
                {
                    // Handle other channel configurations
                    for (int f = 0; f < framesRead; f++)
                    {
                        // For layouts other than mono or stereo, the first two channels are kept
                        // and the rest are dropped; with a 6-channel source, frame f copies inputs
                        // f*6 and f*6+1 to outputs f*2 and f*2+1.
                        for (int c = 0; c < Math.Min(_channelCount, _outputChannelCount); c++)
                        {
                            _outputBuffer[f * _outputChannelCount + c] = _readBuffer[f * _channelCount + c];
                        }
                        // If source has fewer channels than output, fill remaining with 0
                        for (int c = _channelCount; c < _outputChannelCount; c++)
                        {
                            _outputBuffer[f * _outputChannelCount + c] = 0;
                        }
                    }
                }

                int outputPopulated = framesRead * _outputChannelCount;
                // A short read near the end leaves a tail to clear, e.g. 300 of 512 requested
                // stereo frames fill 600 floats and the remaining 424 are cleared.
                if (outputPopulated < outputSamples)
                {
                    _outputBuffer.AsSpan(outputPopulated, outputSamples - outputPopulated).Clear();
                }

                // Advanced by source samples, the same unit CurrentTime divides by.
                _samplePosition += framesRead * _channelCount;

                Marshal.Copy(_outputBuffer, 0, (IntPtr)pOutput, outputSamples);
            }
            catch (Exception)
            {
                if (pOutput != null)
                {
                    uint totalSamples = frameCount * (uint)_outputChannelCount;
                    new Span<float>(pOutput, (int)totalSamples).Clear();
                }
            }
        }

        public void Dispose()
        {
            lock (_lockObject)
            {
                StopInternal();
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Releases the native device if Dispose was never called.
        /// </summary>
        ~MiniaudioPlayer()
        {
            StopInternal();
        }
    }
}
