/*
 * Builds and owns the sample chain used for playback and export: reader, then skip/take trim, then
 * SoundTouch tempo and pitch, then volume, then an optional mono downmix. Pitch, Rate, Volume and
 * IsMono are kept in fields and also pushed into the live providers when they exist. SkipTime and
 * TakeTime are only stored, so they take effect on the next BuildProcessingChain. Stop releases
 * the reader and the SoundTouch provider.
 */
namespace SoundManager.NAudio
{
    using global::NAudio.Wave;
    using global::NAudio.Wave.SampleProviders;
    using SoundManager.Systems;

    public abstract class SoundProcessingChainBase
    {
        protected float pitch = 1.0f;
        protected float playbackRate = 1.0f;
        protected float volume = 1.0f;
        protected bool isMono = false;
        /// <summary>
        /// -1.0 means take to the end of the file.
        /// </summary>
        protected double takeTime = -1.0;
        protected double skipTime = 0.0;

        protected WaveStream? waveStream;
        protected VolumeSampleProvider? volumeSampleProvider;
        protected SoundTouchSampleProvider? soundTouchSampleProvider;
        protected MultichannelToMonoProvider? multichannelToMonoProvider;
        protected OffsetSampleProvider? offsetSampleProvider;

        public float Pitch {
            get{return pitch;}
            set{
                pitch = value;
                if (soundTouchSampleProvider != null){
                    soundTouchSampleProvider!.Pitch = pitch;
                }
            }
        }

        public float Rate {
            get {return playbackRate;}
            set{
                playbackRate = value;
                if (soundTouchSampleProvider != null){
                    soundTouchSampleProvider!.Rate = playbackRate;
                }
            }
        }

        public float Volume {
            get {return volume;}
            set{
                volume = value;
                if (volumeSampleProvider != null){
                    volumeSampleProvider!.Volume = volume;
                }
            }
        }

        public virtual bool IsMono{
            get{return isMono;}
            set{
                isMono = value;
                multichannelToMonoProvider?.SetEnable(isMono);
            }
        }

        /// <summary>
        /// Changing this does not affect a chain that is already built.
        /// </summary>
        public double SkipTime {
            get{return skipTime;}
            set {skipTime = value;}
        }

        public double TakeTime {
            get{return takeTime;}
            set {takeTime = value;}
        }

        /// <summary>
        /// Opens a new reader and replaces waveStream, so an earlier reader has to be released
        /// through Stop before a rebuild.
        /// </summary>
        protected ISampleProvider? BuildProcessingChain(string filePath)
        {
            waveStream = CreateReader(filePath);
            // When the factory gives no reader, no providers are rebuilt and the caller gets null.
            if (waveStream == null){
                return null;
            }

            var source = waveStream.ToSampleProvider();
            
            // Skip 2 s and take 5 s plays source seconds 2 to 7; takeTime -1.0 takes the reader's
            // whole TotalTime.
            offsetSampleProvider = new OffsetSampleProvider(source)
            {
                SkipOver = TimeSpan.FromSeconds(skipTime),
                Take = takeTime == -1.0 ? waveStream.TotalTime : TimeSpan.FromSeconds(takeTime)
            };


            // At rate 1.0 and pitch 1.0 this stage passes samples through unchanged.
            soundTouchSampleProvider = new SoundTouchSampleProvider(
                offsetSampleProvider,
                playbackRate,
                pitch);

            volumeSampleProvider = new VolumeSampleProvider(soundTouchSampleProvider)
            {
                Volume = volume
            };

            // The downmix comes last, so it averages samples after volume and tempo processing.
            multichannelToMonoProvider = new MultichannelToMonoProvider(volumeSampleProvider);

            multichannelToMonoProvider?.SetEnable(isMono);
            return multichannelToMonoProvider;
        }

        protected WaveStream? CreateReader(string filePath)
        {
            return Systems.SoundSystem.AudioReaderFactory.CreateReader(filePath);
        }


        /// <summary>
        /// Only the SoundTouch provider and the reader are released; the nulled field makes the
        /// Pitch and Rate setters skip the processor until the next build.
        /// </summary>
        public virtual void Stop(){
            soundTouchSampleProvider?.Dispose();
            soundTouchSampleProvider = null;
            waveStream?.Dispose();
            waveStream = null;
        }
    }
}
