using SoundManager.Model;

/// <summary>
/// A node of the folder tree: a library's root or one of its folders. Children stay null until the
/// node is first expanded.
/// </summary>
public class FolderNode
{
    public FolderNodeType Type { get; set; }

    /// <summary>The SoundFolder Id (for a library root, its root folder's).</summary>
    public int Id { get; set; }

    public string Title { get; set; } = string.Empty;

    /// <summary>Set on library roots only.</summary>
    public SoundLibrary? Library { get; set; }

    public bool HasChildren { get; set; }

    public List<FolderNode>? Children { get; set; }

    public bool IsLibraryRoot => Type == FolderNodeType.LibraryRoot;
}
