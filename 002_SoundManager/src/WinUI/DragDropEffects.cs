namespace SoundManager.WinUI
{
    /// <summary>
    /// 拖拽允许的操作。
    /// 文件拖出只允许 Copy。
    /// </summary>
    public enum DragDropEffects
    {
        /// <summary>
        /// Only Copy is offered, so a drop target cannot move or delete the source file.
        /// </summary>
        None = 0,
        Copy = 1
    }
}
