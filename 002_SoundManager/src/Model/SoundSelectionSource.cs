/*
 * Records how a sound became selected: by click, double-click, hover or waveform preview.
 */
namespace SoundManager.Model
{
    public enum SoundSelectionSource
    {
        Click,        // 普通单击文件卡片
        DoubleClick,  // 双击文件卡片
        Hover,        // 鼠标悬浮同步选中
        WaveformPreview, // 历史卡片波形预览同步主波形
    }
}
