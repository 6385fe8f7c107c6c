/*
 * Keeps export temporary files in one folder under the app cache directory and deletes them by age
 * or all at once. A missing folder is skipped, subfolders are not searched, and a file that cannot
 * be read or deleted is passed over.
 */
namespace SoundManager;

/// <summary>
/// 导出临时文件统一目录与清理策略：
/// - 就绪：仅保留最近一份
/// - 空闲：清理超过指定时长的过期文件
/// </summary>
public static class ExportTempCleanup
{
    public static string GetTempDirectory() =>
        Path.Combine(FileSystem.CacheDirectory, "ExportTemp");

    /// <summary>清理临时目录中超过指定时长的导出文件。</summary>
    public static void CleanupOldFiles(TimeSpan maxAge)
    {
        var dir = GetTempDirectory();
        if (!Directory.Exists(dir)) return;
        var threshold = DateTime.UtcNow - maxAge;
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                // A file last written exactly at the threshold counts as old, so with a maxAge of
                // 10 minutes a file written 10 minutes ago is removed.
                if (File.GetLastWriteTimeUtc(file) <= threshold)
                    File.Delete(file);
            }
            catch { }
        }
    }

    /// <summary>清空临时目录中的全部导出产物。</summary>
    public static void CleanupAll()
    {
        var dir = GetTempDirectory();
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly))
        {
            try { File.Delete(file); }
            catch { }
        }
    }
}
