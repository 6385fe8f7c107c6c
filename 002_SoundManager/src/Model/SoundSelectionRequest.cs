/*
 * Carries a chosen sound and its source, with an optional history entry and seek ratio.
 */
using SoundManager.Model;

namespace SoundManager.Model
{
    public sealed class SoundSelectionRequest
    {
        public Sound? Sound { get; set; }

        public SoundSelectionSource Source { get; set; }

        public long? HistoryEntryId { get; set; }

        public double? SeekRatio { get; set; }
    }
}
