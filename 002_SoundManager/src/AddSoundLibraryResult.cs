/*
 * Holds the outcome of adding a sound library: a success flag, an optional error and library, the
 * elapsed time and the number of generated previews.
 */
using SoundManager.Model;
using System;

namespace SoundManager
{
    public struct AddSoundLibraryResult
    {
        public bool succeed;
        public string? errorMessage;
        public SoundLibrary? soundLibrary;
        public TimeSpan elapsed;
        public int generatedPreviewCount;
    }
}
