/*
 * Links a history entry id to the Sound it refers to; Sound may be null.
 */
using SoundManager.Model;

namespace SoundManager.Systems
{
    public sealed class PlaybackHistoryEntry
    {
        public long EntryId { get; set; }
        public Sound? Sound { get; set; }
    }
}
