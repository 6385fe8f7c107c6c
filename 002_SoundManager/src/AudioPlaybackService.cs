/*
 * Plays one audio file at a time through a PortAudioPlayer, normally routing samples from a file
 * reader through a trim, volume, SoundTouch and mono stage before output. Play builds a fresh
 * PlaybackResources set under playbackLock and starts it. It then swaps the new set in as the
 * active one and hands the previous set to a delayed background release; Stop and failed plays
 * detach the active set the same way. The active chain's stages are mirrored into fields so the
 * Pitch, Rate, Volume and IsMonoMode setters can change live playback. When nothing is playing,
 * those setters only store values for the next Play.
 */
using SoundManager.Model;
using SoundManager.NAudio;
using System;
using System.Diagnostics;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundManager.Systems;

namespace SoundManager
{
    public class AudioPlaybackService : IDisposable
    {
        /// <summary>
        /// Groups everything one Play call creates, so a whole chain can be detached and released
        /// together while a newer chain is already playing.
        /// </summary>
        private sealed class PlaybackResources : IDisposable
        {
            public WaveStream Reader { get; set; }
            public SoundPlayer SoundProcessor { get; set; }
            public VolumeSampleProvider VolumeProvider { get; set; }
            public SoundTouchSampleProvider SoundTouchProvider { get; set; }
            public MultichannelToMonoProvider MonoProvider { get; set; }
            public IDisposable FileScope { get; set; }
            public string FilePath { get; set; }

            /// <summary>
            /// Disposes the SoundTouch stage, the reader and the file scope, then nulls every
            /// reference, so a repeated call finds nothing left to dispose.
            /// </summary>
            public void Dispose()
            {
                SoundTouchProvider?.Dispose();
                Reader?.Dispose();
                FileScope?.Dispose();
                SoundTouchProvider = null;
                Reader = null;
                FileScope = null;
                SoundProcessor = null;
                VolumeProvider = null;
                MonoProvider = null;
                FilePath = null;
            }
        }

        private readonly PortAudioPlayer player = new PortAudioPlayer();
        private readonly object playbackLock = new object();
        /// <summary>
        /// The chain currently feeding the player, or null when stopped. The fields after it mirror
        /// its members and are set and cleared with it by SetActiveResources and
        /// DetachActiveResources.
        /// </summary>
        private PlaybackResources activeResources;
        private WaveStream reader;
        private SoundPlayer soundProcessor;
        private VolumeSampleProvider volumeProvider;
        private SoundTouchSampleProvider soundTouchProvider;
        private MultichannelToMonoProvider monoProvider;
        /// <summary>
        /// File position in seconds that player time zero corresponds to; Rate changes rebase it so
        /// CurrentTime does not jump.
        /// </summary>
        private double startTime = 0;
        /// <summary>
        /// End asked for by the last successful Play, with double.MaxValue meaning the end of the
        /// file; kept apart from the settable PlayEnd for the value reported by PlaybackEnded.
        /// </summary>
        private double requestedEnd = double.MaxValue;
        public double PlayEnd { get; set; } = double.MaxValue;
        private string currentFilePath;

        // Effect properties
        private float _pitch = 1.0f;
        private float _rate = 1.0f;
        private float _volume = 1.0f;

        // Audio mode
        private bool _isMonoMode = false;

        /// <summary>
        /// Raised from the player's end notification with the position, in file seconds, at which
        /// playback ended.
        /// </summary>
        public event Action<double> PlaybackEnded;

        public AudioPlaybackService()
        {
            // The reported end is the requested end when one was given, otherwise the reader's
            // total length. Only with no active reader is it estimated from player time: e.g.
            // start 10 s plus 4 s of player time at rate 1.5 gives 16 s.
            player.PlaybackEnded += () =>
            {
                PlaybackResources resources = activeResources;
                double naturalEnd = resources?.Reader != null
                    ? resources.Reader.TotalTime.TotalSeconds
                    : startTime + player.CurrentTime * _rate;
                double playbackEnd = requestedEnd != double.MaxValue ? requestedEnd : naturalEnd;
                PlaybackEnded?.Invoke(playbackEnd);
            };
        }

        public double PlayStart { get; set; } = 0;
        public bool IsPlaying => player.IsPlaying;
        /// <summary>
        /// Player time is multiplied by Rate to get file seconds, e.g. start 5 s plus 2 s played at
        /// rate 2 gives 9 s; the result is capped at PlayEnd.
        /// </summary>
        public double CurrentTime => Math.Min(startTime + player.CurrentTime * _rate, PlayEnd);

        public double GetRawCurrentTime()
        {
            return startTime + player.CurrentTime; // 返回原始时间（考虑startTime，但不经过速率拉伸）
        }

        // Effect operations
        public float Pitch
        {
            get => _pitch;
            set
            {
                if (_pitch != value)
                {
                    _pitch = value;
                    UpdatePitch();
                }
            }
        }

        public float Rate
        {
            get => _rate;
            set
            {
                if (_rate != value)
                {
                    // Worked case: start 10, player time 4 and rate 1 give 14. Setting rate 2
                    // rebases startTime to 14 - 4*2 = 6, so the position stays at 14 and then
                    // advances 2 s per player second. The value read here is already capped at
                    // PlayEnd.
                    double currentTime = CurrentTime;
                    _rate = value;
                    UpdateRate();
                    // Adjust startTime so CurrentTime stays continuous after rate change
                    startTime = currentTime - player.CurrentTime * _rate;
                }
            }
        }

        public float Volume
        {
            get => _volume;
            set
            {
                if (_volume != value)
                {
                    _volume = value;
                    UpdateVolume();
                }
            }
        }

        // Audio mode property
        public bool IsMonoMode
        {
            get => _isMonoMode;
            set
            {
                if (_isMonoMode != value)
                {
                    _isMonoMode = value;
                    // With no active chain the flag is only stored, and GetProcessedSource applies
                    // it on the next Play.
                    if (monoProvider != null)
                    {
                        monoProvider.SetEnable(value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when no reader can be created for the file, and rethrows if the player
        /// fails to start. In both cases the previous chain is stopped and released and the play
        /// window is reset. playEnd is in file seconds, with double.MaxValue meaning to the end.
        /// </summary>
        public bool Play(string filePath, double startTimeSeconds, double playEnd = double.MaxValue)
        {
            PlaybackResources oldResources = null;
            lock (playbackLock)
            {
                Stopwatch playStopwatch = Stopwatch.StartNew();
                long scopeElapsedMilliseconds = 0;
                long readerElapsedMilliseconds = 0;
                string pathDescription = WaveformDiagnosticLog.DescribePath(filePath);
                Stopwatch phaseStopwatch = Stopwatch.StartNew();
                using (WaveformPreviewBackgroundQueue.EnterForegroundActivity("playback"))
                {
                    PlaybackResources resources = new PlaybackResources();
                    phaseStopwatch.Restart();
                    // The file scope is stored in the resource set, so it stays open until that
                    // set is disposed.
                    resources.FileScope = ExternalFolderAccessSystem.OpenFileScope(filePath);
                    scopeElapsedMilliseconds = phaseStopwatch.ElapsedMilliseconds;
                    resources.FilePath = filePath;
                    phaseStopwatch.Restart();
                    resources.Reader = Systems.SoundSystem.AudioReaderFactory.CreateReader(filePath);
                    readerElapsedMilliseconds = phaseStopwatch.ElapsedMilliseconds;
                    // A null reader stops whatever was playing rather than leaving the previous
                    // file running.
                    if (resources.Reader == null)
                    {
                        resources.Dispose();
                        player.Stop();
                        oldResources = DetachActiveResources();
                        startTime = 0;
                        PlayStart = 0;
                        PlayEnd = double.MaxValue;
                        requestedEnd = double.MaxValue;
                        Log.Info(
                            $"AudioPlaybackService play reader null elapsedMs:{playStopwatch.ElapsedMilliseconds}; scopeMs:{scopeElapsedMilliseconds}; readerMs:{readerElapsedMilliseconds}; {pathDescription}");
                        ReleaseResourcesLater(oldResources);
                        return false;
                    }

                    // PlayStart and PlayEnd must be set before GetProcessedSource, which reads
                    // them to size the trim.
                    startTime = startTimeSeconds;
                    PlayStart = startTimeSeconds;
                    PlayEnd = playEnd;
                    requestedEnd = playEnd;
                    currentFilePath = filePath;

                    // Set starting position if startTimeSeconds > 0
                    if (startTimeSeconds > 0)
                    {
                        // Because the reader is seeked here, the trim stage needs no SkipOver and
                        // the player is started at 0: player time counts from this position, and
                        // startTime adds it back.
                        resources.Reader.CurrentTime = TimeSpan.FromSeconds(startTimeSeconds);
                    }

                    // 构建处理链
                    BuildProcessingChain(resources);
                    // BuildProcessingChain must run first, because GetProcessedSource returns null
                    // without a SoundProcessor, and playback then falls back to the bare reader
                    // with no effects.
                    var processedSource = GetProcessedSource(resources);
                    player.DiagnosticContext =
                        $"{pathDescription}; start:{startTimeSeconds:F3}; end:{(playEnd == double.MaxValue ? "max" : playEnd.ToString("F3"))}; rate:{_rate:F3}; pitch:{_pitch:F3}";

                    try
                    {
                        if (processedSource != null)
                        {
                            // 使用自定义处理链播放
                            player.Play(processedSource, 0);
                        }
                        else
                        {
                            // 直接播放WAV文件
                            player.Play(resources.Reader.ToSampleProvider(), 0);
                        }
                    }
                    catch
                    {
                        // The new set was never made active, so it is disposed at once; the
                        // previously active set is detached and released as on Stop.
                        resources.Dispose();
                        player.Stop();
                        oldResources = DetachActiveResources();
                        startTime = 0;
                        PlayStart = 0;
                        PlayEnd = double.MaxValue;
                        requestedEnd = double.MaxValue;
                        ReleaseResourcesLater(oldResources);
                        throw;
                    }

                    // The swap happens only after player.Play succeeds, so the setters keep
                    // targeting the old chain until the new one is playing.
                    oldResources = activeResources;
                    SetActiveResources(resources);
                }
            }

            // Release of the replaced chain is scheduled after the lock has been left.
            ReleaseResourcesLater(oldResources);
            return true;
        }

        public void Pause() => player.Pause();

        public void Resume() => player.Resume();

        public void Stop()
        {
            lock (playbackLock)
            {
                StopCore();
            }
        }

        /// <summary>
        /// Caller must hold playbackLock. Besides detaching the active chain, this resets the play
        /// window and the file path.
        /// </summary>
        private void StopCore()
        {
            player.Stop();
            PlaybackResources oldResources = DetachActiveResources();
            startTime = 0;
            PlayStart = 0;
            PlayEnd = double.MaxValue;
            requestedEnd = double.MaxValue;
            currentFilePath = null;
            ReleaseResourcesLater(oldResources);
        }

        public void Dispose()
        {
            Stop();
            // 确保PortAudioPlayer被正确释放，以避免流未关闭错误
            player.Dispose();
        }

        /// <summary>
        /// Leaves SoundProcessor unset when the reader or path is missing, which later makes
        /// GetProcessedSource return null.
        /// </summary>
        private void BuildProcessingChain(PlaybackResources resources)
        {
            if (resources?.Reader == null || resources.FilePath == null) return;

            resources.SoundProcessor = new SoundPlayer();
            resources.SoundProcessor.Pitch = _pitch;
            resources.SoundProcessor.Rate = _rate;
            resources.SoundProcessor.Volume = _volume;
        }

        /// <summary>
        /// The chain runs reader, optional trim, volume, SoundTouch, mono. The mono stage is always
        /// returned, and its SetEnable decides whether it is switched on. Each stage is stored in
        /// the resource set so the live setters can reach it.
        /// </summary>
        private ISampleProvider GetProcessedSource(PlaybackResources resources)
        {
            if (resources?.Reader == null || resources.SoundProcessor == null) return null;

            var source = resources.Reader.ToSampleProvider();

            // 应用播放区间
            if (PlayEnd != double.MaxValue)
            {
                // The trim sits before SoundTouch, so its length is in file seconds whatever the
                // Rate: e.g. start 5 and end 12 take 7 s, and an end before the start takes
                // nothing.
                double playLength = Math.Max(0, PlayEnd - PlayStart);
                var trimmed = new OffsetSampleProvider(source)
                {
                    SkipOver = TimeSpan.Zero,
                    Take = TimeSpan.FromSeconds(playLength)
                };
                source = trimmed;
            }

            resources.VolumeProvider = new VolumeSampleProvider(source) { Volume = _volume };
            resources.SoundTouchProvider = new SoundTouchSampleProvider(resources.VolumeProvider, _rate, _pitch, 4096);
            resources.MonoProvider = new MultichannelToMonoProvider(resources.SoundTouchProvider);
            resources.MonoProvider.SetEnable(_isMonoMode);

            return resources.MonoProvider;
        }

        /// <summary>
        /// Called with playbackLock held; from here on the setters act on this set's stages.
        /// </summary>
        private void SetActiveResources(PlaybackResources resources)
        {
            activeResources = resources;
            reader = resources.Reader;
            soundProcessor = resources.SoundProcessor;
            volumeProvider = resources.VolumeProvider;
            soundTouchProvider = resources.SoundTouchProvider;
            monoProvider = resources.MonoProvider;
            currentFilePath = resources.FilePath;
        }

        /// <summary>
        /// Returns the detached set, or null, so the caller can release it; the mirrored fields are
        /// cleared so the setters stop touching the detached stages.
        /// </summary>
        private PlaybackResources DetachActiveResources()
        {
            PlaybackResources resources = activeResources;
            activeResources = null;
            reader = null;
            soundProcessor = null;
            volumeProvider = null;
            soundTouchProvider = null;
            monoProvider = null;
            currentFilePath = null;
            return resources;
        }

        /// <summary>
        /// Disposal waits 250 ms on the thread pool, and any exception from it is swallowed; a null
        /// set is ignored.
        /// </summary>
        private static void ReleaseResourcesLater(PlaybackResources resources)
        {
            if (resources == null) return;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(250);
                    resources.Dispose();
                }
                catch
                {
                }
            });
        }

        private void UpdatePitch()
        {
            if (soundTouchProvider != null)
            {
                soundTouchProvider.Pitch = _pitch;
            }
        }

        private void UpdateRate()
        {
            if (soundTouchProvider != null)
            {
                soundTouchProvider.Rate = _rate;
            }
        }

        /// <summary>
        /// The clamped value overwrites _volume, so setting Volume to 1.5 reads back as 1.0; both
        /// the volume stage and the SoundProcessor receive it.
        /// </summary>
        private void UpdateVolume()
        {
            // 确保音量值在有效范围内
            _volume = Math.Max(0.0f, Math.Min(1.0f, _volume));
            if (volumeProvider != null)
            {
                volumeProvider.Volume = _volume;
            }
            if (soundProcessor != null)
            {
                soundProcessor.Volume = _volume;
            }
        }

        /// <summary>
        /// Replays the current file from CurrentTime through Play, which builds a new chain from
        /// the current effect values; acts only while playing.
        /// </summary>
        private void UpdateProcessingChain()
        {
            if (IsPlaying && currentFilePath != null)
            {
                var currentPos = CurrentTime;
                Play(currentFilePath, currentPos);
            }
        }
    }
}
