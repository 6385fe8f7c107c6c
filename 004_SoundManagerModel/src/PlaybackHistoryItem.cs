/*
 * Records plays of one sound, keyed by SoundId, with a UTC play time and a play count.
 */
using System;

namespace SoundManager.Model
{
    public class PlaybackHistoryItem
    {
        public long Id { get; set; }
        public int SoundId { get; set; }
        public Sound? Sound { get; set; }
        public DateTime PlayedAtUtc { get; set; }
        public int PlayCount { get; set; }
    }
}
