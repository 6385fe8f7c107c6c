/*
 * Outcome of a main waveform build: Ready on success, Missing for absent, unreadable or empty
 * files, and Failed for decoding errors.
 */
namespace SoundManager.Systems.SoundSystem.Waveform
{
    public enum MainWaveformBuildStatus
    {
        /// <summary>成功生成波形。</summary>
        Ready = 0,

        /// <summary>文件不存在、不可访问或为空文件。</summary>
        Missing = 1,

        /// <summary>解码或峰值计算失败。</summary>
        Failed = 2,
    }
}
