/*
 * Outcome of deleting a sound library, with flags for deleted data and a missing target.
 */
using System;

namespace SoundManager
{
    public struct DeleteSoundLibraryResult
    {
        public bool succeed;
        public bool dataDeleted;
        public bool targetMissing;
        public string? errorMessage;
        public TimeSpan elapsed;
    }
}
