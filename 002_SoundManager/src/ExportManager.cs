namespace SoundManager;

/// <summary>导出预构建 + 临时文件管理。</summary>
public sealed class ExportManager
{
    private CancellationTokenSource? _prepCts;
    private ExportSelectionSnapshot _lastSnapshot;
    private string? _prebuiltPath;
    private readonly object _sync = new();

    /// <summary>
    /// 调度预构建：选区裁剪+参数处理后写入临时系统缓存目录。
    /// </summary>
    public void SchedulePrebuild(ExportSelectionSnapshot snapshot)
    {
        // Invalid selections (no source path, or end not after start) schedule nothing and leave
        // any earlier build in place.
        if (!snapshot.IsValid) return;

        lock (_sync)
        {
            // The same snapshot with its file still on disk is reused, and no rebuild starts.
            if (snapshot.Equals(_lastSnapshot) && !string.IsNullOrWhiteSpace(_prebuiltPath) && File.Exists(_prebuiltPath))
                return;
            // Cancels a pending build so only the latest selection publishes a result. A build
            // already inside Save is not interrupted by this token, but it publishes nothing.
            _prepCts?.Cancel();
            _prepCts = new CancellationTokenSource();
        }
        // Clears export files left from earlier; the published file, a drag's file and a build in
        // progress are newer and stay.
        ExportTempCleanup.CleanupOldFiles(TimeSpan.FromMinutes(10));
        var token = _prepCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // The 250 ms wait absorbs rapid selection changes: a newer request cancels it
                // before any file work starts.
                await Task.Delay(250, token);
                await BuildPrebuiltAsync(snapshot, token);
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    /// <summary>取已完成的预构建结果。需传入当前的快照比对，避免用到旧结果。</summary>
    public string? GetPrebuiltPath(ExportSelectionSnapshot snapshot)
    {
        lock (_sync)
        {
            if (snapshot.Equals(_lastSnapshot) && !string.IsNullOrWhiteSpace(_prebuiltPath) && File.Exists(_prebuiltPath))
                return _prebuiltPath;
        }
        return null;
    }

    private async Task BuildPrebuiltAsync(ExportSelectionSnapshot snapshot, CancellationToken token)
    {
        if (!snapshot.IsValid) return;
        var tempDir = ExportTempCleanup.GetTempDirectory();
        Directory.CreateDirectory(tempDir);
        var baseName = string.IsNullOrWhiteSpace(snapshot.SuggestedFileName)
            ? "Export" : Path.GetFileNameWithoutExtension(snapshot.SuggestedFileName);
        // The timestamp and GUID make every build's name unique, so a new build never overwrites a
        // file that was published earlier.
        var outputFileName = $"SoundManage_Export_{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.wav";
        var tempPath = Path.Combine(tempDir, outputFileName);
        var writer = new SoundManager.NAudio.SoundFileWriter
        {
            Pitch = snapshot.Pitch,
            Rate = snapshot.Rate,
            Volume = snapshot.Volume,
            IsMono = snapshot.IsMono,
            SkipTime = snapshot.SelectStart,
            TakeTime = Math.Max(0, snapshot.SelectEnd - snapshot.SelectStart),
        };
        await Task.Run(() => writer.Save(snapshot.SourceFilePath, tempPath), token);
        // If Save left no file, the earlier result stays published.
        if (!File.Exists(tempPath)) return;
        string? oldPath;
        // Path and snapshot are swapped together so GetPrebuiltPath never pairs a file with
        // another selection's settings.
        lock (_sync)
        {
            // A newer selection was scheduled while Save ran: this file is stale and is dropped.
            if (token.IsCancellationRequested)
            {
                try { File.Delete(tempPath); } catch { }
                return;
            }
            oldPath = _prebuiltPath;
            _prebuiltPath = tempPath;
            _lastSnapshot = snapshot;
        }
        // Only the replaced file is deleted. Delete failures are ignored and left to directory
        // cleanup.
        if (!string.IsNullOrWhiteSpace(oldPath)
            && File.Exists(oldPath)
            && !string.Equals(oldPath, tempPath, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(oldPath); } catch { }
        }
    }
}
