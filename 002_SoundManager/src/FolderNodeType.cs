/// <summary>
/// Distinguishes a library root from an ordinary disk subfolder.
/// </summary>
public enum FolderNodeType
{
    /// <summary>
    /// 库根节点。
    /// </summary>
    LibraryRoot,

    /// <summary>
    /// 普通文件夹节点：对应磁盘一个子目录。
    /// </summary>
    Folder
}
