/*
 * Keeps a list of sounds and a current index, and plays the current entry from its beginning
 * through AudioPlaybackService. Next and Previous only move the index, wrapping when IsLooping is
 * set, and report whether it moved; the caller decides whether to call PlayCurrent afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoundManager.Model;

namespace SoundManager
{
    public class PlaybackQueueService
    {
        private readonly AudioPlaybackService _audioService;
        private List<Sound> _queue = new();
        private int _currentIndex = -1;
        public bool IsLooping { get; set; }
        public bool IsShuffled { get; set; }

        public PlaybackQueueService(AudioPlaybackService audioService)
        {
            _audioService = audioService;
        }

        public void SetQueue(List<Sound> sounds, int startIndex = 0)
        {
            // The list is kept by reference and startIndex is not checked; with an out-of-range
            // index, PlayCurrent does nothing and GetCurrentSound returns null.
            _queue = sounds;
            _currentIndex = startIndex;
        }

        public void PlayCurrent()
        {
            if (_currentIndex >= 0 && _currentIndex < _queue.Count)
            {
                var sound = _queue[_currentIndex];
                _audioService.Play(sound.GetFullPath(), 0);
            }
        }

        public bool Previous()
        {
            if (_queue.Count == 0) return false;

            // At the first entry, or before it, looping jumps to the last entry; otherwise the
            // index is left unchanged and false is returned.
            if (_currentIndex <= 0)
            {
                if (IsLooping)
                    _currentIndex = _queue.Count - 1;
                else
                    return false;
            }
            else
                _currentIndex--;
            return true;
        }

        public bool Next()
        {
            if (_queue.Count == 0) return false;

            // Example: with 3 sounds at index 2, looping moves to 0; without looping, Next returns
            // false and stays at 2.
            if (_currentIndex >= _queue.Count - 1)
            {
                if (IsLooping)
                    _currentIndex = 0;
                else
                    return false;
            }
            else
                _currentIndex++;
            return true;
        }

        public Sound GetCurrentSound()
        {
            if (_currentIndex < 0 || _currentIndex >= _queue.Count) return null;
            return _queue[_currentIndex];
        }

        public int CurrentIndex => _currentIndex;
        public int QueueLength => _queue.Count;
    }
}
