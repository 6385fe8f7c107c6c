/*
 * Wraps a sample source with a SoundTouch processor to change tempo and pitch while keeping the
 * source's format. Read feeds whole frames from the source into the processor and drains processed
 * frames into the caller's buffer, looping until the request is filled or the source has ended and
 * the processor has nothing more to give. At rate 1.0 and pitch 1.0 Read bypasses the processor
 * entirely. Changing Rate or Pitch clears audio held in the processor and clears the end-of-source
 * flag. Dispose drops the processor, after which a non-bypass Read returns 0.
 */
namespace SoundManager.NAudio
{
    using global::NAudio.Wave;
	using SoundTouch;
    using System;
    public class SoundTouchSampleProvider : ISampleProvider
    {
        private float rate = 1.0f;
        private float pitch = 1.0f;
        private readonly ISampleProvider source;
        private SoundTouchProcessor? soundTouchProcessor;
        private readonly float[] sourceBuffer;
        private float[]? receiveBuffer;

        private bool sourceEnded = false;


        public float Rate
        {
            get => rate;
            set
            {
                if (rate == value){
                    return;
                }
                rate = value;
                // Clearing drops audio still queued at the old setting, and resetting sourceEnded
                // lets reading resume after the source had ended.
                soundTouchProcessor?.Clear();
                sourceEnded = false;
                soundTouchProcessor!.Tempo = rate;
            }
        }

        public float Pitch
        {
            get => pitch;
            set
            {
                if (pitch == value){
                    return;
                }
                pitch = value;
                soundTouchProcessor?.Clear();
                sourceEnded = false;
                soundTouchProcessor!.Pitch = pitch;
            }
        }

        /// <summary>
        /// Tempo changes only the number of samples produced, not the channels or the sample rate.
        /// </summary>
        public WaveFormat WaveFormat => source.WaveFormat;

        public SoundTouchSampleProvider(ISampleProvider source, float rate, float pitch, int bufferSize = 4096)
        {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            // bufferSize caps how many source samples are read per loop pass.
            this.sourceBuffer = new float[bufferSize];

            soundTouchProcessor = new SoundTouchProcessor();
            soundTouchProcessor.SampleRate = source.WaveFormat.SampleRate;
            soundTouchProcessor.Channels = source.WaveFormat.Channels;
            soundTouchProcessor.SetSetting(SettingId.UseAntiAliasFilter, 1);
            soundTouchProcessor.SetSetting(SettingId.AntiAliasFilterLength, 64);
            soundTouchProcessor.SetSetting(SettingId.UseQuickSeek, 0);

            // The fields start at 1.0, so an argument of 1.0 makes the setter return early and
            // leaves the processor at its own setting.
            this.Rate = rate;
            this.Pitch = pitch;


        }

        public int Read(float[] buffer, int offset, int count)
        {
            // Checked on every call, so setting both values back to 1.0 switches to direct reads
            // and leaves any queued audio in the processor.
            if (Rate == 1.0f && Pitch == 1.0f){
                return source.Read(buffer, offset, count);
            }
            int samplesWritten = 0;

            while (samplesWritten < count){
                // The processor is null only after Dispose.
                if (soundTouchProcessor == null){
                    return 0;
                }

                // Never reads more than the scratch buffer holds or more than is still needed, and
                // only whole frames, so no channel's sample is left over: 4096 in six channels
                // reads 4092.
                int sourceRequest = Math.Min(sourceBuffer.Length, count - samplesWritten) / WaveFormat.Channels * WaveFormat.Channels;
                int sourceSamples = 0;

                // 1. 喂入数据 (如果源还没结束)
                if (!sourceEnded && sourceRequest > 0){
                    sourceSamples = source.Read(sourceBuffer, 0, sourceRequest);
                    if (sourceSamples > 0){
                        int sourceFrames = sourceSamples / WaveFormat.Channels;
                        soundTouchProcessor.PutSamples(sourceBuffer.AsSpan(), sourceFrames);
                    }
                    else{
                        // A zero-length read marks the end, and Flush pushes out the audio the
                        // processor still holds.
                        sourceEnded = true;
                        soundTouchProcessor.Flush();
                    }
                }

                // With a count that is not a multiple of the channel count, the remaining partial
                // frame is left unwritten and the loop stops.
                int framesRequested = (count - samplesWritten) / WaveFormat.Channels;
                if (framesRequested <= 0){
                    break;
                }

                int maxSamplesNeeded = framesRequested * WaveFormat.Channels;
                // The receive buffer grows to the largest request seen and is never shrunk.
                if (receiveBuffer == null || receiveBuffer.Length < maxSamplesNeeded){
                    receiveBuffer = new float[maxSamplesNeeded];
                }


                // Can return fewer frames than requested, or none while the processor is still
                // gathering input, in which case the loop feeds more source data.
                int framesReceived = soundTouchProcessor.ReceiveSamples(receiveBuffer.AsSpan(), framesRequested);
                if (framesReceived > 0){
                    int samplesReceived = framesReceived * WaveFormat.Channels;
                    // 再次防御：确保 samplesReceived 不超过 receiveBuffer 长度(不应该发生)
                    int actualSamples = Math.Min(samplesReceived, receiveBuffer.Length);
                    // 防止覆盖 buffer 外部内存
                    actualSamples = Math.Min(actualSamples, buffer.Length - (offset + samplesWritten));
                    if (actualSamples > 0){
                        int bytesToCopy = actualSamples * sizeof(float);
                        // BlockCopy works in bytes, so the sample counts and the destination
                        // offset are multiplied by sizeof(float).
                        Buffer.BlockCopy(receiveBuffer, 0, buffer, (offset + samplesWritten) * sizeof(float), bytesToCopy);
                        samplesWritten += actualSamples;
                    }
                }
                else if (sourceEnded){
                    // Ends the read once the source is exhausted and the processor is drained, so
                    // the call can return fewer than count samples.
                    break;
                }
            }
            return samplesWritten;
        }

        public void Dispose()
        {
            soundTouchProcessor?.Clear();
            soundTouchProcessor = null;
        }
    }
} 
