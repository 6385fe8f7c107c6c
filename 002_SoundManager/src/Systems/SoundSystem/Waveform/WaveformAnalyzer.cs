/*
 * Decodes an audio file through NAudio's sample-provider interface and reduces it to a fixed
 * number of points, each the largest absolute sample value in its slice of time. AnalyzePeaks
 * splits the estimated frame count into targetPoints equal buckets and reads each bucket in chunks
 * of at most 16384 frames. AnalyzePreviewPeaks reuses it and folds both channels into one 0–100
 * byte per point. Only the first two channels contribute; any further channels are read but
 * ignored.
 */
using System.IO;
using NAudio.Wave;

namespace SoundManager.Systems.SoundSystem.Waveform;

/// <summary>
/// 波形数据：左右声道的峰值（绝对值最大值）序列
/// </summary>
public class WaveformData
{
    /// <summary>
    /// For mono input Right is the same array instance as Left.
    /// </summary>
    public float[] Left { get; init; }
    public float[] Right { get; init; }

    /// <summary>
    /// Can be smaller than the array lengths when the stream ends early; entries past it stay 0.
    /// </summary>
    public int PointCount { get; init; }
    public int SampleRate { get; init; }
    public double DurationSeconds { get; init; }
}

public static class WaveformAnalyzer
{
    /// <summary>
    /// Caps the read buffer: a stereo file uses at most 32768 floats per read.
    /// </summary>
    private const int MaxAnalysisBufferFrames = 16384;

    /// <summary>
    /// 分析音频峰值数据，每个点保存该区间内各声道采样绝对值的最大值
    /// </summary>
    /// <param name="audioPath">音频文件路径</param>
    /// <param name="targetPoints">目标波形点数</param>
    /// <param name="cancellationToken"></param>
    /// <returns>波形数据</returns>
    public static WaveformData AnalyzePeaks(
        string audioPath,
        int targetPoints,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(audioPath))
        {
            throw new ArgumentException("audioPath is null or empty");
        }

        if (targetPoints <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetPoints));
        }

        // The scope is opened before the existence check and is held by using for the whole
        // decode.
        using var audioScope = ExternalFolderAccessSystem.OpenFileScope(audioPath);
        if (!File.Exists(audioPath))
        {
            throw new FileNotFoundException("Audio file not found", audioPath);
        }

        using var reader = AudioReaderFactory.CreateReader(audioPath);
        if (reader is null)
        {
            throw new NotSupportedException("Unsupported audio format: " + Path.GetExtension(audioPath));
        }

        // 使用 ISampleProvider 接口避免手动处理多种采样格式的复杂性
        var sampleProvider = reader.ToSampleProvider();
        // Clamped to at least 1 so the frame arithmetic below never divides by zero.
        var channels = Math.Max(1, sampleProvider.WaveFormat.Channels);

        // 计算每个点对应的采样数（尾期采样可能在此处安全丢弃）
        var sampleRate = sampleProvider.WaveFormat.SampleRate;
        var totalDurationSeconds = reader.TotalTime.TotalSeconds;
        // For example, 44100 Hz over 10 s gives 441000 frames; with 1000 points, framesPerPoint is
        // 441. With 441001 frames the ceiling makes it 442, so the last buckets get fewer frames
        // or none at all.
        var estimatedTotalSamples = sampleRate * totalDurationSeconds;
        // Saturates rather than overflowing the cast, and a zero or negative duration still gives
        // 1 frame.
        var estimatedTotalFrames = estimatedTotalSamples >= long.MaxValue
            ? long.MaxValue
            : (long)Math.Max(1d, Math.Ceiling(estimatedTotalSamples));

        var framesPerPoint = Math.Max(1L, (long)Math.Ceiling((double)estimatedTotalFrames / targetPoints));
        var leftPoints = new float[targetPoints];
        var rightPoints = channels > 1 ? new float[targetPoints] : null;

        // 防止大文件导致峰值分析的临时缓冲过大
        // 这里使用 16384 帧为单次读取的限制
        var maxBufferFrames = (int)Math.Min(framesPerPoint, MaxAnalysisBufferFrames);
        // Checked, so a product that overflows int throws OverflowException instead of allocating
        // a wrong size.
        var floatBuffer = new float[checked(maxBufferFrames * channels)];

        // 精确展示：每个点仅保存绝对值最大值（不做任何归一化）
        var i = 0;
        for (; i < targetPoints; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var leftMax = 0f;
            var rightMax = 0f;
            var remaining = framesPerPoint;
            var readAny = false;
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Always a whole number of frames, so each read starts on a frame boundary.
                var framesThisRead = checked((int)Math.Min(maxBufferFrames, remaining) * channels);
                var totalFloats = sampleProvider.Read(floatBuffer, 0, framesThisRead);
                // A read of 0 floats marks the end of the stream.
                if (totalFloats == 0)
                {
                    break;
                }

                readAny = true;
                // The bound skips a trailing partial frame. Index s holds the left sample and s +
                // 1 the right.
                for (var s = 0; s + channels <= totalFloats; s += channels)
                {
                    var l = Math.Abs(floatBuffer[s]);
                    if (l > leftMax)
                    {
                        leftMax = l;
                    }

                    if (channels > 1)
                    {
                        var r = Math.Abs(floatBuffer[s + 1]);
                        if (r > rightMax)
                        {
                            rightMax = r;
                        }
                    }
                }

                // Counts whole frames read. The minimum of 1 guarantees progress when a read
                // returns fewer floats than one frame.
                remaining -= Math.Max(1, totalFloats / channels);
            }

            // A bucket that read nothing ends the analysis, and i then counts the filled points.
            if (!readAny)
            {
                break;
            }

            leftPoints[i] = leftMax;
            if (channels > 1)
            {
                rightPoints![i] = rightMax;
            }
        }

        return new WaveformData
        {
            Left = leftPoints,
            Right = rightPoints ?? leftPoints,
            PointCount = i,
            SampleRate = sampleRate,
            DurationSeconds = reader.TotalTime.TotalSeconds
        };
    }

    /// <summary>
    /// 列表预览波形峰值：将双声道绝对值最大值合并后换算为 0–100。
    /// </summary>
    public static byte[] AnalyzePreviewPeaks(
        string audioPath,
        int targetPoints,
        CancellationToken cancellationToken = default)
    {
        // Throws the same argument, missing-file and unsupported-format exceptions as
        // AnalyzePeaks.
        var data = AnalyzePeaks(audioPath, targetPoints, cancellationToken);

        var result = new byte[targetPoints];
        for (var i = 0; i < targetPoints; i++)
        {
            // Points past PointCount hold 0 in the arrays and therefore produce 0.
            var left = i < data.Left.Length ? Math.Abs(data.Left[i]) : 0f;
            var right = i < data.Right.Length ? Math.Abs(data.Right[i]) : left;
            // 双声道分别取绝对值后再取较大者，与主波形同源峰值一致
            // 这样同一段音频在两张图上显示出来的最大振幅永远相同
            var magnitude = Math.Max(left, right);
            // For example, a peak of 0.734 becomes 73. A peak of 0.125 gives 12.5, which rounds to
            // even and becomes 12. Float samples above 1.0 clamp to 100.
            result[i] = (byte)Math.Clamp((int)Math.Round(magnitude * 100), 0, 100);
        }

        return result;
    }
}
