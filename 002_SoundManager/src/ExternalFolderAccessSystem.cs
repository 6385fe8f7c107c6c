/*
 * Answers whether a folder has a saved access bookmark and hands out disposable access scopes for
 * folders and files. The bookmark map is read once, when the type is first used, from the
 * persisted folder-access state, or starts empty when none is saved. Reads of the map are taken
 * under a lock. Open*Scope calls return one shared scope whose Dispose has no effect, so callers
 * can wrap file work in using blocks the same way everywhere.
 */
namespace SoundManager;

public static class ExternalFolderAccessSystem
{
    private static readonly IDisposable _noopScope = new NoopAccessScope();
    private static readonly object _lock = new();
    private static MacFolderAccessState _state = LoadState();

    public static void RegisterFolderAccess(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return;
        var fullPath = NormalizePath(folderPath);
    }

    public static IDisposable OpenFolderScope(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return _noopScope;
        var fullPath = NormalizePath(folderPath);
        return _noopScope;
    }

    public static IDisposable OpenFileScope(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return _noopScope;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var fullPath = NormalizePath(filePath);
        return _noopScope;
    }
    public static bool HasRegisteredFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return false;

        var fullPath = NormalizePath(folderPath);

        lock (_lock)
        {
            return _state.BookmarksByFolderPath.ContainsKey(fullPath);
        }
    }

    private static MacFolderAccessState LoadState()
    {
        return FileSaveSystem.Get<MacFolderAccessState>() ?? new MacFolderAccessState();
    }

    private static void SaveState()
    {
        FileSaveSystem.Save(_state);
    }

    /// <summary>
    /// Makes the path absolute and drops trailing separators, so 'C:\Music\' and 'C:\Music' give
    /// the same key; a root such as 'C:\' becomes 'C:'.
    /// </summary>
    private static string NormalizePath(string path)
    {
        var full = Path.GetFullPath(path);
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Equal paths count as inside, ignoring case. Otherwise the folder plus a separator must
    /// prefix the file, so 'C:\Music2\a.wav' is not under 'C:\Music'.
    /// </summary>
    private static bool IsPathUnderFolder(string filePath, string folderPath)
    {
        if (filePath.Equals(folderPath, StringComparison.OrdinalIgnoreCase))
            return true;

        var folderWithSep = folderPath + Path.DirectorySeparatorChar;
        return filePath.StartsWith(folderWithSep, StringComparison.OrdinalIgnoreCase);
    }

    // 通用的无操作访问范围。
    private sealed class NoopAccessScope : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
