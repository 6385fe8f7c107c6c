/*
 * Contract for building a sound's main waveform from its audio file; the caller passes the sound
 * id, path, target point count and a request sequence number, and implementations must honour
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SoundManager.Systems.SoundSystem.Waveform
{
    public interface IMainWaveformService
    {
        /// <summary>
        /// 基于原始音频构建主波形结果。
        /// 实现必须支持取消（cancellationToken）。
        /// </summary>
        Task<MainWaveformBuildResult> BuildAsync(
            int soundId,
            string audioPath,
            int targetPoints,
            long requestSequence,
            CancellationToken cancellationToken = default);
    }
}
