/*
 * Builds the detailed waveform for one sound by running WaveformAnalyzer.AnalyzePeaks on a
 * thread-pool thread. A one-permit semaphore lets each service instance run only one analysis at a
 * time. A missing file, a missing directory or an empty file yields Missing; denied access and any
 * other exception yield Failed; cancellation is rethrown. Every non-success outcome except
 * cancellation is logged with the sound id, the request sequence (used only for logging) and the
 * elapsed time.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SoundManager.Systems.SoundSystem.Waveform;

public sealed class MainWaveformService : IMainWaveformService
{
    /// <summary>
    /// One permit: concurrent BuildAsync calls queue here in turn. A caller cancelled while waiting
    /// throws from WaitAsync without taking the permit, which is why the wait sits outside the try
    /// whose finally releases it.
    /// </summary>
    private readonly SemaphoreSlim _analyzeGate = new(1, 1);

    public async Task<MainWaveformBuildResult> BuildAsync(
        int soundId,
        string audioPath,
        int targetPoints,
        long requestSequence,
        CancellationToken cancellationToken = default)
    {
        Stopwatch totalWatch = Stopwatch.StartNew();
        try
        {
            // This is checked before taking the gate, so a missing or empty file returns Missing
            // without waiting behind another analysis.
            if (!File.Exists(audioPath) || new FileInfo(audioPath).Length == 0)
            {
                WaveformDiagnosticLog.Info($"MainWaveformMissing soundId:{soundId}; seq:{requestSequence}; elapsedMs:{totalWatch.ElapsedMilliseconds}; {WaveformDiagnosticLog.DescribePath(audioPath)}");
                return MainWaveformBuildResult.Missing();
            }

            await _analyzeGate.WaitAsync(cancellationToken);
            try
            {
                // Checked again because the wait for the gate may have been long.
                cancellationToken.ThrowIfCancellationRequested();
                // 给 WaveformPreviewBackgroundQueue 一个「前台分析中」信号：主波形与预览都会读
                // 同一个源文件，文件可能位于网络盘，OS 文件 cache 容量小，后台
                // 预览在转码时会把刚被主波形读进来的数据踢掉 → 主波形重读。背景 scope 让
                // 预览拿到「请让路」的提示并让出磁盘。
                using var _ = WaveformPreviewBackgroundQueue.EnterForegroundActivity("main-waveform");
                // Passing the token to Task.Run means a token already cancelled before the
                // delegate starts skips the decoding entirely.
                var points = await Task.Run(
                    () =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // 双道峰值：左右声道分别对应 Left/Right 数组
                        return SoundManager.Systems.SoundSystem.Waveform.WaveformAnalyzer.AnalyzePeaks(
                            audioPath,
                            targetPoints,
                            cancellationToken);
                    },
                    cancellationToken);
                return MainWaveformBuildResult.Ready(points);
            }
            finally
            {
                // Released on success, failure and cancellation alike, so one bad file does not
                // block later requests.
                _analyzeGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // Without this clause the general catch below would report cancellation as Failed
            // instead of letting the caller see it.
            throw;
        }
        catch (FileNotFoundException)
        {
            // Also covers a file removed between the existence check above and the read, since
            // AnalyzePeaks throws FileNotFoundException in that case.
            WaveformDiagnosticLog.Info($"MainWaveformFileNotFound soundId:{soundId}; seq:{requestSequence}; elapsedMs:{totalWatch.ElapsedMilliseconds}; {WaveformDiagnosticLog.DescribePath(audioPath)}");
            return MainWaveformBuildResult.Missing();
        }
        catch (DirectoryNotFoundException)
        {
            WaveformDiagnosticLog.Info($"MainWaveformDirectoryNotFound soundId:{soundId}; seq:{requestSequence}; elapsedMs:{totalWatch.ElapsedMilliseconds}; {WaveformDiagnosticLog.DescribePath(audioPath)}");
            return MainWaveformBuildResult.Missing();
        }
        catch (UnauthorizedAccessException e)
        {
            WaveformDiagnosticLog.Info($"MainWaveformUnauthorized soundId:{soundId}; seq:{requestSequence}; elapsedMs:{totalWatch.ElapsedMilliseconds}; message:{e.Message}; {WaveformDiagnosticLog.DescribePath(audioPath)}");
            // The file exists but cannot be read, so this is Failed rather than Missing.
            return MainWaveformBuildResult.Failed();
        }
        catch (Exception e)
        {
            // 文件可能正在被另一个进程写入 / 格式无法识别 / 磁盘损坏
            WaveformDiagnosticLog.Info($"MainWaveformException soundId:{soundId}; seq:{requestSequence}; elapsedMs:{totalWatch.ElapsedMilliseconds}; type:{e.GetType().Name}; message:{e.Message}; {WaveformDiagnosticLog.DescribePath(audioPath)}");
            return MainWaveformBuildResult.Failed();
        }
    }
}
