/*
 * Prunes export backups in a folder, matched by file-name prefix and ordered oldest first by
 * creation and then last-write time. It first trims them to a file count and then to a total size,
 * and both limits are clamped to at least 1. A missing folder is ignored, and file errors are
 * swallowed.
 */
namespace SoundManager;

public static class ExportBackupRetention {
    public const string BackupFilePrefix = "SoundManage_Export_";

    public static void Enforce(string exportPath, int maxCount, int maxSizeMb) {
        if (string.IsNullOrWhiteSpace(exportPath) || !Directory.Exists(exportPath)) {
            return;
        }

        maxCount = Math.Max(1, maxCount);
        maxSizeMb = Math.Max(1, maxSizeMb);
        // Long arithmetic keeps large limits from overflowing int: 4096 MB is 4,294,967,296 bytes.
        var maxBytes = maxSizeMb * 1024L * 1024L;
        var files = Directory.EnumerateFiles(exportPath, $"{BackupFilePrefix}*")
            .Select(TryCreateFileInfo)
            .Where(file => file != null)
            .OrderBy(file => file!.CreationTimeUtc)
            .ThenBy(file => file!.LastWriteTimeUtc)
            .ToList();

        TrimByCount(files!, maxCount);
        TrimBySize(files!, maxBytes);
    }

    private static FileInfo? TryCreateFileInfo(string path) {
        try {
            return new FileInfo(path);
        }
        catch {
            return null;
        }
    }

    private static void TrimByCount(List<FileInfo> files, int maxCount) {
        // The oldest entry leaves the list whether or not its delete worked, so the loop always
        // ends.
        while (files.Count > maxCount) {
            DeleteOldest(files);
        }
    }

    private static void TrimBySize(List<FileInfo> files, long maxBytes) {
        var totalBytes = files.Sum(file => SafeLength(file));
        // Only successful deletes lower the total, but failed files are still dropped from the
        // list. A single file larger than the limit is deleted as well.
        while (files.Count > 0 && totalBytes > maxBytes) {
            var file = files[0];
            var length = SafeLength(file);
            if (TryDelete(file)) {
                totalBytes -= length;
            }

            files.RemoveAt(0);
        }
    }

    private static void DeleteOldest(List<FileInfo> files) {
        TryDelete(files[0]);
        files.RemoveAt(0);
    }

    private static long SafeLength(FileInfo file) {
        try {
            file.Refresh();
            return file.Exists ? file.Length : 0;
        }
        catch {
            return 0;
        }
    }

    private static bool TryDelete(FileInfo file) {
        try {
            file.Refresh();
            if (file.Exists) {
                file.Delete();
            }

            // A file that is already gone counts as deleted.
            return true;
        }
        catch {
            return false;
        }
    }
}
