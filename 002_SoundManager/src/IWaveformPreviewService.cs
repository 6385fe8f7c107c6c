/*
 * Contract for waveform previews: one method returns preview bytes for an audio path, while the
 * others generate and store previews by sound id, one at a time reporting success or in a batch
 * returning a count.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SoundManager
{
    public interface IWaveformPreviewService
    {
        Task<byte[]> GeneratePreviewAsync(string audioPath, CancellationToken cancellationToken = default);
        Task<bool> GenerateAndStoreAsync(int soundId, CancellationToken cancellationToken = default);
        Task<int> GenerateAndStoreBatchAsync(IEnumerable<int> soundIds, CancellationToken cancellationToken = default);
    }
}
