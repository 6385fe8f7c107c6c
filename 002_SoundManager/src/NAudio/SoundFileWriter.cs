/*
 * Renders an audio file through the shared processing chain into a WAV file at saveTo, writing
 * float samples in blocks of up to 65536. Progress is the fraction of samples written against an
 * estimate taken from the source's full length. If anything throws before the file is complete,
 * the partial output is deleted and onError runs. Stop releases the reader and tempo processor
 * after both success and failure.
 */
namespace SoundManager.NAudio
{
    using global::NAudio.Wave;
    using global::NAudio.Wave.SampleProviders;
    using System;
    using System.IO;

    public class SoundFileWriter : SoundProcessingChainBase
    {
        public void Save(
            string originalFilePath,
            string saveTo,
            Action? onSuccessfully = null,
            Action? onError = null,
            Action<double>? onProgressChanged = null)
        {
            string fileName = Path.GetFileNameWithoutExtension(originalFilePath);
            bool written = false;
            try
            {
                // 构建处理链
                var sampleProvider = BuildProcessingChain(originalFilePath);
                // Creates the target folder if needed, so a path with missing folders can still be
                // saved.
                Directory.CreateDirectory(Path.GetDirectoryName(saveTo)!);
                using var writer = new WaveFileWriter(saveTo, sampleProvider!.WaveFormat);

                float[] buffer = new float[65536];
                int samplesRead;
                long totalSamplesWritten = 0;
                // Uses the untrimmed source length and the output format; for example, 10 s, 44100
                // Hz and two channels expect 882000 samples, so a trim or rate change moves the
                // final value away from 1.
                long totalSamplesExpected =
                    (long)(sampleProvider.WaveFormat.SampleRate *
                           sampleProvider.WaveFormat.Channels *
                           waveStream!.TotalTime.TotalSeconds);

                while ((samplesRead = sampleProvider.Read(buffer, 0, buffer.Length)) > 0)
                {
                    writer.WriteSamples(buffer, 0, samplesRead);
                    totalSamplesWritten += samplesRead;

                    double progress = (double)totalSamplesWritten / totalSamplesExpected;
                    onProgressChanged?.Invoke(progress);
                }
                // Closing here, before written is set, makes a failure while finishing the file
                // count as a failed write, so the file is deleted.
                writer.Dispose();
                written = true;
                onSuccessfully?.Invoke();
            }
            catch (Exception ex)
            {
                // 发生异常时尝试删除未完成的输出文件
                // A file written in full stays, even when the success callback throws.
                if (!written){
                    if (File.Exists(saveTo)){
                        File.Delete(saveTo);
                    }
                    onError?.Invoke();
                }
            }
            Stop();
        }
    }
}
