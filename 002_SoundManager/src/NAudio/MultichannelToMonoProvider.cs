/*
 * Downmixes interleaved multichannel float audio to one channel by averaging each frame, but only
 * while enabled; when it is disabled, or the source already has one channel, Read passes straight
 * through. WaveFormat follows the enable flag and reports mono IEEE float at the source's sample
 * rate while enabled, so anything that reads the format must read it after SetEnable. A scratch
 * buffer for the source samples is reused across reads and only grows.
 */
using NAudio.Wave;

namespace SoundManager.NAudio
{
    public class MultichannelToMonoProvider:ISampleProvider
    {
        private readonly ISampleProvider source;
        private readonly int inputChannels;
        private bool isEnable;
        private float[] sourceBuffer;

        public WaveFormat WaveFormat {
            get{
                if (!isEnable){
                    return source.WaveFormat;
                }
                // A mono source also gets this format while enabled, which matches Read passing
                // its samples through unchanged.
                return WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate,1);
            }
        }

        public MultichannelToMonoProvider(ISampleProvider source)
        {
            this.source = source;
            inputChannels = source.WaveFormat.Channels;
            isEnable = false;
        }


        public void SetEnable(bool enable){
            if (enable!=isEnable){
                isEnable = enable;
                // The buffer is null until the first downmixing Read allocates it.
                if (sourceBuffer!=null){
                    Array.Clear(sourceBuffer, 0, sourceBuffer.Length);
                }
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            if (!isEnable || inputChannels == 1){
                return source.Read(buffer, offset, count);
            }
            int channels = source.WaveFormat.Channels;
            // count is taken as output frames; for example, 1024 requested from a stereo source
            // reads up to 2048 source samples.
            int totalSourceSamples = count * channels;
            if (sourceBuffer == null || sourceBuffer.Length < totalSourceSamples){
                sourceBuffer = new float[totalSourceSamples];
            }
            // Integer division keeps only whole frames, so a trailing partial frame from the
            // source is dropped.
            int samplesRead = source.Read(sourceBuffer, 0, totalSourceSamples) / channels;
            // 对每帧多声道平均值合并为单声道
            for (int i = 0; i < samplesRead; i++)
            {
                float sum = 0f;
                int baseIndex = i * channels;
                for (int ch = 0; ch < channels; ch++){
                    // Each sample is scaled by 0.707 before the average: a stereo frame of 1.0 and
                    // 1.0 gives 1.414 / 2 = 0.707.
                    sum += sourceBuffer[baseIndex + ch]*0.707f;
                }
                buffer[offset + i] = sum / channels;
            }
            return samplesRead;
        }
    }
}
