/*
 * Picks a WaveStream reader from the file extension after lowercasing it, so ".WAV" matches too.
 * WAV, RF64, MP3 and AIFF use the project's Large readers, while FLAC and Ogg use library readers.
 * Blank paths and unknown extensions return null instead of throwing.
 */
using NAudio.Flac;
using NAudio.Vorbis;
using NAudio.Wave;
using System;
using System.IO;

namespace SoundManager.Systems.SoundSystem
{
    internal static class AudioReaderFactory
    {
        public static WaveStream? CreateReader(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }

            var extension = Path.GetExtension(filePath)?.ToLowerInvariant();
            return extension switch
            {
                ".wav" or ".wave" or ".rf64" => new SoundManager.NAudio.LargeWaveFileReader(filePath),
                ".mp3" => new SoundManager.NAudio.LargeMp3FileReader(filePath),
                ".aif" or ".aiff" => new SoundManager.NAudio.LargeAiffFileReader(filePath),
                ".flac" => new FlacReader(filePath),
                ".ogg" => new VorbisWaveReader(filePath),
                _ => null
            };
        }
    }
}
