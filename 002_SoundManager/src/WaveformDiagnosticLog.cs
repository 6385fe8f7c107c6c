/*
 * Writes waveform diagnostics to the main log under a fixed prefix, reports operations only past a
 * time threshold, and summarizes file paths without letting logging failures escape.
 */
using System;
using System.Diagnostics;
using System.IO;
using MiniaudioSharp;
using PortAudioSharp;

namespace SoundManager
{
    internal static class WaveformDiagnosticLog
    {
        public const string Prefix = "[WaveformDiag]";
        /// <summary>
        /// Default threshold in milliseconds for Slow; VerySlowMs can be passed for stricter
        /// filtering.
        /// </summary>
        public const long SlowMs = 300;
        public const long VerySlowMs = 1000;

        /// <summary>
        /// Any exception from logging is swallowed so diagnostics never break the caller.
        /// </summary>
        public static void Info(string message)
        {
            try
            {
                Log.Info(Prefix + " " + message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs only when elapsed time reaches the threshold; a 250 ms stopwatch with the default
        /// 300 stays silent.
        /// </summary>
        public static void Slow(string operation, Stopwatch stopwatch, string details, long thresholdMs = SlowMs)
        {
            if (stopwatch.ElapsedMilliseconds < thresholdMs)
                return;
            Info($"{operation} slow elapsedMs:{stopwatch.ElapsedMilliseconds}; {details}");
        }

        /// <summary>
        /// Reports the file's existence and size, with size 0 for missing files; an invalid path
        /// gives the exception type name instead.
        /// </summary>
        public static string DescribePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "path:<empty>";
            try
            {
                var info = new FileInfo(path);
                var exists = info.Exists ? "true" : "false";
                var bytes = info.Exists ? info.Length.ToString() : "0";
                return $"file:{info.Name}; ext:{info.Extension.ToLowerInvariant()}; exists:{exists}; bytes:{bytes}";
            }
            catch (Exception ex)
            {
                return "pathDescribeFailed:" + ex.GetType().Name;
            }
        }
    }
}
