/*
 * Plays sample streams through a PortAudio output stream, reads embedded cover art for display,
 * and applies the app theme. PortAudioPlayer keeps one open stream per sample rate and swaps in a
 * new playback session on each Play. The real-time callback pulls samples from that session, while
 * Pause, Stop and end-of-source reach it through volatile flags and a generation counter.
 * PortAudio's process-wide initialization is reference counted across player instances.
 * SoundSystem holds shared player and writer instances and turns a file's cover picture into a
 * small JPEG data URI, one decode at a time. ThemeSystem stores the chosen theme and pushes it to
 * the title bar and app before notifying listeners.
 */
using NAudio.Utils;
using NAudio.Wave;
using PortAudioSharp;
using SixLabors.ImageSharp.Processing;
using SoundManager;
using SoundManager.NAudio;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SoundManager
{
    public class PortAudioPlayer : IDisposable
    {
        /// <summary>
        /// Frames per callback requested from PortAudio; it also sizes the buffers, so 1024 stereo
        /// frames need 2048 floats.
        /// </summary>
        private const int FramesPerBuffer = 1024;
        /// <summary>
        /// Shared by every instance: the lock guards portAudioUserCount, the number of instances
        /// that currently hold PortAudio initialized.
        /// </summary>
        private static readonly object portAudioLifetimeLock = new();
        private static int portAudioUserCount;
        /// <summary>
        /// The callback writes each frame to indices i*2 and i*2+1, so output is interleaved
        /// stereo; Play resets this to 2 before any stream is opened.
        /// </summary>
        private int outputChannelCount = 2;
        private string diagnosticContext = string.Empty;

        /// <summary>
        /// Per-Play state read on the callback thread; replacing the whole object lets the callback
        /// take one consistent snapshot through currentSession.
        /// </summary>
        private sealed class PlaybackSession
        {
            /// <summary>
            /// Compared against playbackGeneration so notifications queued for a replaced or
            /// stopped session are dropped.
            /// </summary>
            public int Generation;
            public ISampleProvider Source = null!;
            public int ChannelCount;
            public int SampleRate;
            /// <summary>
            /// Frames consumed from Source; written by the callback and read by CurrentTime on
            /// other threads, hence Interlocked access.
            /// </summary>
            public long FramePosition;
            public double StartTimeSeconds;
            public volatile bool IsActive;
            /// <summary>
            /// A 0/1 flag swapped with Interlocked.Exchange so the end of one session is announced
            /// at most once.
            /// </summary>
            public int EndedNotified;
            public float[]? SourceBuffer;
            public string DiagnosticContext = string.Empty;
        }

        private PlaybackSession? currentSession;
        private PortAudioSharp.Stream? audioStream;
        private int streamSampleRate;
        private float[]? buffer;
        private volatile bool isPaused;
        private volatile bool isDisposed;
        /// <summary>
        /// Bumped by Play, StopSession and Dispose; queued thread-pool work compares its captured
        /// generation against this to detect that playback has moved on.
        /// </summary>
        private int playbackGeneration;
        /// <summary>
        /// Makes each instance add at most one to portAudioUserCount, however many times Play is
        /// called.
        /// </summary>
        private bool ownsPortAudioInitialization;

        /// <summary>
        /// Callback health counters for the current window of about one second; they are summarized
        /// and reset in TrackCallbackDiagnostics.
        /// </summary>
        private long diagnosticWindowStartTicks;
        private int diagnosticCallbacks;
        private int diagnosticSlowReads;
        private int diagnosticPartialReads;
        private int diagnosticStatusFlags;
        private double diagnosticMaxReadMs;

        public string DiagnosticContext
        {
            get => diagnosticContext;
            set => diagnosticContext = value ?? string.Empty;
        }

        public event Action? PlaybackEnded;
        /// <summary>
        /// Derived from frames pulled from the source, not from device output: starting at 10 s at
        /// 44100 Hz with 88200 frames read gives 10 + 2 = 12 s.
        /// </summary>
        public double CurrentTime
        {
            get
            {
                PlaybackSession? session = currentSession;
                if (session == null || session.SampleRate <= 0)
                {
                    return 0;
                }

                double playbackTime = Interlocked.Read(ref session.FramePosition) / (double)session.SampleRate;
                return session.StartTimeSeconds + playbackTime;
            }
        }

        public bool IsPlaying
        {
            get
            {
                PlaybackSession? session = currentSession;
                return session != null && session.IsActive && !isPaused;
            }
        }

        /// <summary>
        /// The previous session is replaced, not stopped, so a PlaybackEnded already queued for it
        /// is discarded by the generation check.
        /// </summary>
        public void Play(ISampleProvider source, double startTimeSeconds)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            EnsurePortAudioInitialized();

            int generation = Interlocked.Increment(ref playbackGeneration);

            PlaybackSession session = new PlaybackSession
            {
                Generation = generation,
                Source = source,
                ChannelCount = source.WaveFormat.Channels,
                SampleRate = source.WaveFormat.SampleRate,
                StartTimeSeconds = startTimeSeconds,
                IsActive = true,
                SourceBuffer = new float[FramesPerBuffer * source.WaveFormat.Channels],
                DiagnosticContext = diagnosticContext
            };

            outputChannelCount = 2;
            // This must run before the new session is published: if the rate changed,
            // CloseOutputStream clears currentSession, which would otherwise drop the new session.
            EnsureOutputStream(session.SampleRate);

            isPaused = false;
            // The swap makes the callback see the new session on its next run; the old one is
            // marked inactive in case a callback still holds it.
            PlaybackSession? previous = Interlocked.Exchange(ref currentSession, session);
            if (previous != null)
            {
                previous.IsActive = false;
            }

            ResetCallbackDiagnostics();
        }

        /// <summary>
        /// While paused the callback emits silence without reading the source, so CurrentTime stops
        /// advancing.
        /// </summary>
        public void Pause()
        {
            isPaused = true;
        }

        /// <summary>
        /// Ignored when nothing is playing, so a late Resume cannot leave isPaused cleared with no
        /// session.
        /// </summary>
        public void Resume()
        {
            if (currentSession == null)
            {
                return;
            }

            isPaused = false;
        }

        public void Stop()
        {
            StopSession();
        }

        /// <summary>
        /// The stream stays open; with no session the callback keeps outputting silence until the
        /// next Play.
        /// </summary>
        private void StopSession()
        {
            Interlocked.Increment(ref playbackGeneration);
            isPaused = false;

            PlaybackSession? session = Interlocked.Exchange(ref currentSession, null);
            if (session != null)
            {
                session.IsActive = false;
            }
        }

        /// <summary>
        /// The stream runs at the source's own rate, with no resampling here; a source at a
        /// different rate forces the stream to be closed and reopened.
        /// </summary>
        private void EnsureOutputStream(int sampleRate)
        {
            if (audioStream != null && streamSampleRate == sampleRate)
            {
                return;
            }

            if (audioStream != null)
            {
                CloseOutputStream();
            }

            int outputDevice = PortAudio.DefaultOutputDevice;
            // PortAudio reports -1 when there is no default output device.
            if (outputDevice == -1)
            {
                throw new InvalidOperationException("No PortAudio output device is available.");
            }

            PortAudioSharp.DeviceInfo outputInfo = PortAudio.GetDeviceInfo(outputDevice);
            StreamParameters outputParameters = new StreamParameters
            {
                device = outputDevice,
                channelCount = outputChannelCount,
                sampleFormat = SampleFormat.Float32,
                suggestedLatency = outputInfo.defaultLowOutputLatency
            };

            buffer = new float[FramesPerBuffer * outputChannelCount];

            audioStream = new PortAudioSharp.Stream(
                inParams: null,
                outParams: outputParameters,
                sampleRate: sampleRate,
                framesPerBuffer: FramesPerBuffer,
                streamFlags: StreamFlags.NoFlag,
                callback: OnPortAudioStreamCallback,
                userData: null);

            // Started at once; the callback returns Continue even when idle, so the stream keeps
            // running across sessions.
            audioStream.Start();
            streamSampleRate = sampleRate;
            ResetCallbackDiagnostics();
        }

        /// <summary>
        /// Also ends the current session, since that session was bound to the stream being closed.
        /// </summary>
        private void CloseOutputStream()
        {
            PlaybackSession? session = Interlocked.Exchange(ref currentSession, null);
            if (session != null)
            {
                session.IsActive = false;
            }

            PortAudioSharp.Stream? stream = audioStream;
            audioStream = null;
            streamSampleRate = 0;
            ResetCallbackDiagnostics();

            if (stream == null)
            {
                return;
            }

            // A failed dispose is only logged, so the player state is still cleared and the caller
            // does not see an exception.
            try
            {
                stream.Dispose();
            }
            catch (Exception ex)
            {
                Log.Info($"PortAudio stream dispose failed, message:{ex.Message}");
            }

            // Released only once the stream is closed, so a callback still running cannot find it gone.
            buffer = null;
        }

        /// <summary>
        /// Runs on PortAudio's audio thread and always fills exactly frameCount frames of output,
        /// with silence wherever no samples are available.
        /// </summary>
        private StreamCallbackResult OnPortAudioStreamCallback(
            IntPtr input,
            IntPtr output,
            uint frameCount,
            ref StreamCallbackTimeInfo timeInfo,
            StreamCallbackFlags statusFlags,
            IntPtr userDataPtr)
        {
            // Read once so the whole callback works on one session even if Play or Stop swaps it
            // meanwhile.
            PlaybackSession? playbackSession = currentSession;
            int framesRequested = (int)frameCount;
            int requestedSampleCount = framesRequested * outputChannelCount;

            // Re-created when PortAudio asks for more frames than the buffer holds, or after
            // CloseOutputStream released it.
            if (buffer == null || buffer.Length < requestedSampleCount)
            {
                buffer = new float[requestedSampleCount];
            }

            if (playbackSession == null || !playbackSession.IsActive || isPaused)
            {
                buffer.AsSpan(0, requestedSampleCount).Clear();
                System.Runtime.InteropServices.Marshal.Copy(buffer, 0, output, requestedSampleCount);
                return StreamCallbackResult.Continue;
            }

            int sourceChannelCount = playbackSession.Source.WaveFormat.Channels;
            // For a stereo source and 1024 frames this requests 2048 samples.
            int requiredSourceSamples = framesRequested * sourceChannelCount;

            if (playbackSession.SourceBuffer == null || playbackSession.SourceBuffer.Length < requiredSourceSamples)
            {
                playbackSession.SourceBuffer = new float[requiredSourceSamples];
            }

            long readStartedAt = Stopwatch.GetTimestamp();
            int samplesRead = playbackSession.Source.Read(
                playbackSession.SourceBuffer,
                0,
                requiredSourceSamples);
            double readMs = GetElapsedMilliseconds(readStartedAt);
            TrackCallbackDiagnostics(
                playbackSession,
                framesRequested,
                sourceChannelCount,
                samplesRead,
                readMs,
                statusFlags);

            // A read of zero or fewer samples ends the session; the callback still writes silence
            // and keeps the stream alive.
            if (samplesRead <= 0)
            {
                playbackSession.IsActive = false;
                // Clears currentSession only if it still holds this session, so a newer Play is
                // not undone.
                Interlocked.CompareExchange(ref currentSession, null, playbackSession);

                if (Interlocked.Exchange(ref playbackSession.EndedNotified, 1) == 0)
                {
                    int completedGeneration = playbackSession.Generation;
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // Raised on the thread pool, never on the audio thread, and only if no
                        // Play, Stop or Dispose has happened since this session started.
                        if (!isDisposed && completedGeneration == playbackGeneration)
                        {
                            PlaybackEnded?.Invoke();
                        }
                    });
                }

                buffer.AsSpan(0, requestedSampleCount).Clear();
                System.Runtime.InteropServices.Marshal.Copy(buffer, 0, output, requestedSampleCount);
                return StreamCallbackResult.Continue;
            }

            // Integer division drops a trailing partial frame: 1500 stereo samples give 750
            // frames.
            int sourceFrames = samplesRead / sourceChannelCount;

            for (int i = 0; i < sourceFrames; i++)
            {
                // Mono is copied to both output channels; with more than two source channels only
                // the first two are kept.
                if (sourceChannelCount == 1)
                {
                    float monoSample = playbackSession.SourceBuffer[i];
                    buffer[i * 2] = monoSample;
                    buffer[i * 2 + 1] = monoSample;
                }
                else
                {
                    buffer[i * 2] = playbackSession.SourceBuffer[i * sourceChannelCount];
                    buffer[i * 2 + 1] = playbackSession.SourceBuffer[i * sourceChannelCount + 1];
                }
            }

            int writtenSampleCount = sourceFrames * outputChannelCount;

            // Zeroes the tail after a short read, so 750 of 1024 frames leave 274 frames, or 548
            // samples, of silence.
            if (writtenSampleCount < requestedSampleCount)
            {
                buffer.AsSpan(writtenSampleCount, requestedSampleCount - writtenSampleCount).Clear();
            }

            // Advances by frames actually delivered, which keeps CurrentTime in step with partial
            // reads.
            Interlocked.Add(ref playbackSession.FramePosition, sourceFrames);

            System.Runtime.InteropServices.Marshal.Copy(buffer, 0, output, requestedSampleCount);
            return StreamCallbackResult.Continue;
        }

        private void ResetCallbackDiagnostics()
        {
            diagnosticWindowStartTicks = Stopwatch.GetTimestamp();
            diagnosticCallbacks = 0;
            diagnosticSlowReads = 0;
            diagnosticPartialReads = 0;
            diagnosticStatusFlags = 0;
            diagnosticMaxReadMs = 0;
        }

        /// <summary>
        /// Counts slow, partial and flagged callbacks and, about once a second, logs a summary if
        /// any occurred.
        /// </summary>
        private void TrackCallbackDiagnostics(
            PlaybackSession session,
            int framesRequested,
            int currentChannelCount,
            int samplesRead,
            double readMs,
            StreamCallbackFlags statusFlags)
        {
            diagnosticCallbacks++;
            diagnosticMaxReadMs = Math.Max(diagnosticMaxReadMs, readMs);

            double bufferMs = session.SampleRate > 0
                ? framesRequested * 1000.0 / session.SampleRate
                : 0;

            // Slow means at least half a buffer's duration with an 8 ms floor: 1024 frames at
            // 48000 Hz last about 21.3 ms, so reads of 10.7 ms or more count, while at 192000 Hz
            // the 8 ms floor applies.
            if (readMs >= Math.Max(8, bufferMs * 0.5))
            {
                diagnosticSlowReads++;
            }

            // Only non-empty short reads count here; an empty read ends the session instead.
            if (samplesRead > 0 && samplesRead < framesRequested * currentChannelCount)
            {
                diagnosticPartialReads++;
            }

            if (!statusFlags.Equals(default(StreamCallbackFlags)))
            {
                diagnosticStatusFlags++;
            }

            // Keeps accumulating until the window reaches 1000 ms.
            if (GetElapsedMilliseconds(diagnosticWindowStartTicks) < 1000)
            {
                return;
            }

            // A quiet window is discarded without logging.
            if (diagnosticSlowReads <= 0 &&
                diagnosticPartialReads <= 0 &&
                diagnosticStatusFlags <= 0)
            {
                ResetCallbackDiagnostics();
                return;
            }

            // Values are copied into locals before the reset below, so the queued log reports this
            // window and not the next.
            int completedGeneration = session.Generation;
            string context = session.DiagnosticContext;
            int callbacks = diagnosticCallbacks;
            int slowReads = diagnosticSlowReads;
            int partialReads = diagnosticPartialReads;
            int statusFlagCount = diagnosticStatusFlags;
            double maxReadMs = diagnosticMaxReadMs;
            long currentFramePosition = Interlocked.Read(ref session.FramePosition);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Logging is skipped if the player was disposed or playback moved on; any
                    // exception from logging is swallowed so it cannot reach the thread pool.
                    if (isDisposed || completedGeneration != playbackGeneration)
                    {
                        return;
                    }

                    Log.Info(
                        $"PortAudio callback health {context}; " +
                        $"sampleRate:{session.SampleRate}; " +
                        $"framesPerBuffer:{framesRequested}; " +
                        $"bufferMs:{bufferMs:F1}; " +
                        $"callbacks:{callbacks}; " +
                        $"maxReadMs:{maxReadMs:F1}; " +
                        $"slowReads:{slowReads}; " +
                        $"partialReads:{partialReads}; " +
                        $"statusFlags:{statusFlagCount}; " +
                        $"framePosition:{currentFramePosition}; " +
                        $"{WaveformPreviewBackgroundQueue.GetDiagnosticSnapshot()}");
                }
                catch
                {
                }
            });

            ResetCallbackDiagnostics();
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds using Stopwatch.Frequency, which is hardware
        /// dependent.
        /// </summary>
        private static double GetElapsedMilliseconds(long startTicks)
        {
            return (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Marks the player disposed first so queued PlaybackEnded and log work is suppressed, then
        /// ends the session, closes the stream and gives up this instance's PortAudio reference.
        /// </summary>
        public void Dispose()
        {
            isDisposed = true;
            Interlocked.Increment(ref playbackGeneration);
            StopSession();
            CloseOutputStream();
            ReleasePortAudioInitialization();
        }

        /// <summary>
        /// The first instance to initialize calls PortAudio.Initialize; later instances only raise
        /// the count.
        /// </summary>
        private void EnsurePortAudioInitialized()
        {
            if (ownsPortAudioInitialization)
            {
                return;
            }

            lock (portAudioLifetimeLock)
            {
                if (portAudioUserCount == 0)
                {
                    PortAudio.Initialize();
                }

                portAudioUserCount++;
                ownsPortAudioInitialization = true;
            }
        }

        /// <summary>
        /// Terminate runs only when the last holding instance releases; a failure there is
        /// swallowed so Dispose completes.
        /// </summary>
        private void ReleasePortAudioInitialization()
        {
            if (!ownsPortAudioInitialization)
            {
                return;
            }

            lock (portAudioLifetimeLock)
            {
                ownsPortAudioInitialization = false;
                if (portAudioUserCount > 0)
                {
                    portAudioUserCount--;
                }

                if (portAudioUserCount != 0)
                {
                    return;
                }

                try
                {
                    PortAudio.Terminate();
                }
                catch
                {
                }
            }
        }
    }
    public static class SoundSystem
    {
        /// <summary>
        /// Shared instances created when SoundSystem is first used.
        /// </summary>
        public static SoundPlayer soundPlayer { get; private set; } = new SoundPlayer();
        public static SoundFileWriter soundFileWriter { get; private set; } = new SoundFileWriter();

        /// <summary>
        /// Case-insensitive, so ".RF64" also matches ".rf64".
        /// </summary>
        public static readonly HashSet<string> SupportedFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            ".wav", ".wave", ".mp3", ".aiff", ".aif", ".flac", ".RF64", ".ogg"
        };

        private const int DisplayCoverMaxWidth = 256;
        private const int DisplayCoverMaxHeight = 256;
        private const float DisplayCoverJpegQuality = 0.82f;

        /// <summary>
        /// A single slot, so covers are decoded one at a time however many callers ask at once.
        /// </summary>
        private static readonly SemaphoreSlim CoverDecodeGate = new(1, 1);

        /// <summary>
        /// Prefers a picture typed as front cover, else the first one; any read or parse failure
        /// returns null rather than throwing.
        /// </summary>
        public static byte[]? GetCoverImage(string filePath)
        {
            try
            {
                using var file = TagLib.File.Create(filePath);
                if (file.Tag.Pictures == null || file.Tag.Pictures.Length == 0)
                    return null;

                var picture = file.Tag.Pictures
                              .FirstOrDefault(p => p.Type == TagLib.PictureType.FrontCover)
                              ?? file.Tag.Pictures[0];

                return picture.Data.Data;
            }
            catch
            {
                return null;
            }
        }

        public static async Task<string?> GetCoverImageAsDataUriAsync(
            string filePath,
            CancellationToken cancellationToken = default)
        {
            // Waited on outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await CoverDecodeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The scope returned by ExternalFolderAccessSystem.OpenFileScope stays open
                    // for the whole tag read.
                    using var _ = ExternalFolderAccessSystem.OpenFileScope(filePath);

                    var imageData = GetCoverImage(filePath);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (imageData == null || imageData.Length == 0)
                        return null;

                    var resizedImage = ResizeDisplayCoverToJpeg(imageData, cancellationToken);
                    if (resizedImage == null || resizedImage.Length == 0)
                        return null;

                    // Always labelled JPEG because ResizeDisplayCoverToJpeg re-encodes every
                    // cover, whatever its source format.
                    return "data:image/jpeg;base64," + Convert.ToBase64String(resizedImage);
                }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                CoverDecodeGate.Release();
            }
        }

        private static byte[]? ResizeDisplayCoverToJpeg(byte[] imageData, CancellationToken cancellationToken)
        {
            // Cancellation is rethrown so callers see it; any other failure, such as an
            // undecodable image, yields null.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var image = SixLabors.ImageSharp.Image.Load(imageData);
                // Fits within 256 by 256, keeping the picture's aspect ratio.
                image.Mutate(x => x.Resize(new ResizeOptions { Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max, Size = new SixLabors.ImageSharp.Size(DisplayCoverMaxWidth, DisplayCoverMaxHeight) }));

                using var stream = new MemoryStream();
                // Quality is Math.Round(0.82 * 100) = 82.
                image.Save(
                    stream,
                    new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder
                    {
                        Quality = (int)Math.Round(DisplayCoverJpegQuality * 100)
                    });

                return stream.ToArray();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Scripted playback run: after a one second delay it sets rate, volume, pitch and mono,
        /// plays a fixed file, then changes settings and toggles pause and resume at timed
        /// intervals before stopping and playing again.
        /// </summary>
        public static async void Test()
        {
            await Task.Delay(1000);
            soundPlayer.Rate = 1.0f;
            soundPlayer.Volume = 0.5f;
            soundPlayer.Pitch = 1.0f;
            soundPlayer.IsMono = false;
            await soundPlayer.Play("/Users/evvodor/Album/Containers/com.soundmanager.soundmanager/Data/Album/一罐土.wav", 0f, 10f, 0d);
            await Task.Delay(6000);
            soundPlayer.Volume = 1f;
            soundPlayer.Rate = 1.0f;
            soundPlayer.IsMono = true;
            await Task.Delay(3000);
            soundPlayer.Pause();
            await Task.Delay(2000);
            soundPlayer.Resume();
            await Task.Delay(2000);
            soundPlayer.Pause();
            await Task.Delay(2000);
            soundPlayer.Resume();
            await Task.Delay(2000);
            soundPlayer.Pause();
            await Task.Delay(2000);
            soundPlayer.Resume();
            soundPlayer.Pitch = 1.2f;
            await Task.Delay(1000);
            soundPlayer.Stop();
            await Task.Delay(1000);
            await soundPlayer.Play("/Users/evvodor/Album/Containers/com.soundmanager.soundmanager/Data/Album/一罐土.wav", 0f, -1f, 0d);
        }
    }
    public static class ThemeSystem
    {
        public static event Action? onThemeChange;
        public static ThemeType ThemeType { get; private set; }

        /// <summary>
        /// ThemeType is set before the event so listeners read the new value.
        /// </summary>
        public static void SetTheme(ThemeType themeType)
        {
            ThemeType = themeType;
            // A light theme gets dark title bar content, and any other theme gets light content.
            MauiBlazorToolkit.Platform.TitleBar.SetStyle(ThemeType == ThemeType.Light ? MauiBlazorToolkit.TitleBarStyle.DarkContent : MauiBlazorToolkit.TitleBarStyle.LightContent);
            WinUI.App.SetTheme(themeType);
            onThemeChange?.Invoke();
        }
    }
}
