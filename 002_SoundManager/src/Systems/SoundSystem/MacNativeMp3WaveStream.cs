/*
 * Decodes an audio file with AVFoundation and exposes it to NAudio as a seekable stream of
 * interleaved 32-bit float PCM. The constructor opens the file in non-interleaved float format and
 * derives the wave format and byte length. It also allocates one reusable decode buffer and one
 * scratch array per channel. Read decodes up to 8192 frames per pass and interleaves the channels
 * into the caller's bytes, while Position converts between bytes and the file's frame position.
 */
using System.Runtime.InteropServices;
using AVFoundation;
using Foundation;
using NAudio.Wave;

namespace SoundManager.Systems.SoundSystem;

internal sealed class MacNativeMp3WaveStream : WaveStream
{
    /// <summary>
    /// Frames per decode pass, which sizes both the PCM buffer and each channel's scratch array.
    /// </summary>
    private const uint BufferFrameCapacity = 8192;

    private readonly AVAudioFile _audioFile;
    private readonly AVAudioFormat _processingFormat;
    private readonly AVAudioPcmBuffer _pcmBuffer;
    private readonly WaveFormat _waveFormat;
    private readonly float[][] _channelScratch;
    private readonly int _channels;
    private readonly int _bytesPerFrame;
    private readonly long _frameLength;
    private readonly long _length;
    private bool _disposed;

    public MacNativeMp3WaveStream(string filePath)
    {
        using var fileUrl = NSUrl.CreateFileUrl(filePath, false, null);
        // The false argument asks for non-interleaved output, so each channel arrives in its own
        // array, as CopyBufferToInterleavedBytes expects.
        _audioFile = new AVAudioFile(
            fileUrl,
            AVAudioCommonFormat.PCMFloat32,
            false,
            out NSError? openError);

        if (openError is not null || _audioFile is null || !_audioFile.IsOpen)
        {
            _audioFile?.Dispose();
            throw new IOException($"AVFoundation failed to open MP3 file: {openError?.LocalizedDescription ?? "unknown error"}");
        }

        _processingFormat = _audioFile.ProcessingFormat
            ?? throw new IOException("AVFoundation did not return a processing format.");
        // Channels and sample rate are kept at least 1, so the frame size is never zero. Stereo
        // float gives a BlockAlign of 2 × 4 = 8 bytes per frame.
        _channels = Math.Max(1, (int)_processingFormat.ChannelCount);
        int sampleRate = Math.Max(1, (int)Math.Round(_processingFormat.SampleRate));
        _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, _channels);
        _bytesPerFrame = _waveFormat.BlockAlign;
        _frameLength = Math.Max(0, _audioFile.Length);
        // The length in bytes is frames × frame size. For example, 44100 stereo frames give 352800
        // bytes.
        _length = _frameLength * _bytesPerFrame;

        _pcmBuffer = new AVAudioPcmBuffer(_processingFormat, BufferFrameCapacity);
        _channelScratch = new float[_channels][];
        for (int i = 0; i < _channelScratch.Length; i++)
        {
            _channelScratch[i] = new float[BufferFrameCapacity];
        }
    }

    public override WaveFormat WaveFormat => _waveFormat;

    public override long Length => _length;

    public override long Position
    {
        get
        {
            return _audioFile.FramePosition * _bytesPerFrame;
        }
        set
        {
            ThrowIfDisposed();
            // A byte offset is truncated to a whole frame and clamped to the file. With 8-byte
            // frames, a value of 13 seeks to frame 1.
            long framePosition = value / _bytesPerFrame;
            _audioFile.FramePosition = Math.Clamp(framePosition, 0, _frameLength);
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        // The request is trimmed to whole frames, so 1001 bytes of stereo yields at most 1000. A
        // count smaller than one frame returns 0.
        int bytesToWrite = count - (count % _bytesPerFrame);
        int bytesWritten = 0;

        while (bytesWritten < bytesToWrite)
        {
            int framesRemaining = (bytesToWrite - bytesWritten) / _bytesPerFrame;
            uint framesToRead = (uint)Math.Min(BufferFrameCapacity, framesRemaining);
            if (framesToRead == 0)
            {
                break;
            }

            // A false result without an error ends the read like end of file, while a reported
            // error throws.
            if (!_audioFile.ReadIntoBuffer(_pcmBuffer, framesToRead, out NSError? readError))
            {
                if (readError is not null)
                {
                    throw new IOException($"AVFoundation failed to decode MP3 frames: {readError.LocalizedDescription ?? "unknown error"}");
                }
                break;
            }

            // FrameLength is the number of frames actually decoded in this pass, and 0 means end
            // of file.
            uint framesRead = _pcmBuffer.FrameLength;
            if (framesRead == 0)
            {
                break;
            }

            CopyBufferToInterleavedBytes(_pcmBuffer, framesRead, buffer, offset + bytesWritten);
            // The checked conversion throws on overflow instead of wrapping the byte count.
            bytesWritten += checked((int)framesRead * _bytesPerFrame);
        }

        return bytesWritten;
    }

    protected override void Dispose(bool disposing)
    {
        // Resources are released once, and the file is closed before it is disposed.
        if (!_disposed && disposing)
        {
            _pcmBuffer?.Dispose();
            _audioFile?.Close();
            _audioFile?.Dispose();
            _disposed = true;
        }

        base.Dispose(disposing);
    }

    private void CopyBufferToInterleavedBytes(
        AVAudioPcmBuffer pcmBuffer,
        uint framesRead,
        byte[] target,
        int targetOffset)
    {
        // FloatChannelData points to an array of per-channel float pointers, one IntPtr-sized slot
        // per channel.
        IntPtr channelData = pcmBuffer.FloatChannelData;
        if (channelData == IntPtr.Zero)
        {
            throw new IOException("AVFoundation returned no float channel data.");
        }

        int framesReadInt = checked((int)framesRead);
        for (int channel = 0; channel < _channels; channel++)
        {
            IntPtr channelPointer = Marshal.ReadIntPtr(channelData, channel * IntPtr.Size);
            if (channelPointer == IntPtr.Zero)
            {
                throw new IOException("AVFoundation returned an empty audio channel.");
            }

            // Each channel is copied into managed scratch first so the loop below can interleave
            // it.
            Marshal.Copy(channelPointer, _channelScratch[channel], 0, framesReadInt);
        }

        for (int frame = 0; frame < framesReadInt; frame++)
        {
            // The sample for channel c of frame f lands at targetOffset + f × frameSize + c × 4.
            // In stereo, frame 2's second channel starts at offset + 20.
            int destination = targetOffset + (frame * _bytesPerFrame);
            for (int channel = 0; channel < _channels; channel++)
            {
                float sample = _channelScratch[channel][frame];
                MemoryMarshal.Write(target.AsSpan(destination + (channel * sizeof(float)), sizeof(float)), in sample);
            }
        }
    }

    /// <summary>
    /// Guards Read and the Position setter once Dispose has run.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MacNativeMp3WaveStream));
        }
    }
}
