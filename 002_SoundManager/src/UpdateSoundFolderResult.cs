/*
 * Outcome of updating a sound folder: a success flag, an error, the folder and the elapsed time.
 */
using SoundManager.Model;
using System;

namespace SoundManager
{
    public struct UpdateSoundFolderResult
    {
        public bool succeed;
        public string? errorMessage;
        public SoundFolder? soundFolder;
        public TimeSpan elapsed;
    }
}
