/*
 * Drag effect flags that combine bitwise, with Copy, Move and Link on bits 0 to 2.
 */
namespace SoundManager.WinUI
{
    /// <summary>
    /// 拖拽效果值。
    /// </summary>
    public enum DropEffect : uint
    {
        None = 0,
        Copy = 1u << 0,
        Move = 1u << 1,
        Link = 1u << 2,
        Scroll = 0x80000000
    }
}
