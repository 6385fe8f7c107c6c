/*
 * Defines the waveform density levels, a container that owns a collection of audio term items, and
 * the user settings record, whose initializers give each option its default when a new instance is
 * made.
 */
using System.Collections.Generic;

namespace SoundManager.Model
{
    /// <summary>
    /// Numbers are set explicitly, so each level keeps its stored value; user settings default to
    /// High.
    /// </summary>
    public enum WaveformDensityLevel
    {
        Low = 0,
        Medium = 1,
        High = 2
    }

    public class AudioTermSettings
    {
        public int Id { get; set; }
        /// <summary>
        /// Starts as an empty list so items can be added without a null check.
        /// </summary>
        public ICollection<AudioTermItem> Items { get; set; } = new List<AudioTermItem>();
    }

    public class AudioUserSettings
    {
        public int Id { get; set; }
        public bool AutoStartEnabled { get; set; }
        public string TriggerPlayMode { get; set; } = "鼠标双击播放";
        public string PlaybackDevice { get; set; } = "默认";
        public int HistoryLimit { get; set; } = 100;
        public bool ExportSaveEnabled { get; set; } = true;
        public int ExportBackupMaxCount { get; set; } = 10;
        public int ExportBackupMaxSizeMb { get; set; } = 50;
        public string ExportFormat { get; set; } = "WAV";
        public int ExportBit { get; set; } = 24;
        public string ExportHz { get; set; } = "48kHz";
        public string ExportPath { get; set; } = string.Empty;
        public string UserDataPath { get; set; } = string.Empty;
        public string SkinStyle { get; set; } = "默认";
        public WaveformDensityLevel WaveformDensityLevel { get; set; } = WaveformDensityLevel.High;

        /// <summary>
        /// VIP标识显示开关
        /// </summary>
        public bool VipBadgeEnabled { get; set; } = true;
    }
}
