/*
 * Plain data types for dragging audio out as an export: a request naming one or more source files,
 * a result giving the status and the temporary file produced, and a snapshot of the selection and
 * playback settings to export. The snapshot is a readonly struct, so its default equality compares
 * every field, which lets a caller tell whether anything in the selection changed.
 */
namespace SoundManager;

/// <summary>源文件拖拽请求。</summary>
public sealed class SourceFileDragRequest
{
    public string SourceFilePath { get; init; }
    public string? SuggestedFileName { get; init; }

    /// <summary>批量导出时的源文件列表，默认为空列表。</summary>
    public IReadOnlyList<SourceFileDragItem> SourceFiles { get; init; } = Array.Empty<SourceFileDragItem>();
}

/// <summary>批量导出中的单个源文件条目。</summary>
public sealed class SourceFileDragItem
{
    public string SourceFilePath { get; init; }
    public string? SuggestedFileName { get; init; }
}

/// <summary>导出拖拽结果：临时文件路径和状态。</summary>
public sealed class ExportDragResult
{
    public ExportDragStatus Status { get; init; }
    public string? TempFilePath { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>选区快照。</summary>
public readonly struct ExportSelectionSnapshot
{
    public readonly string SourceFilePath;
    public readonly double SelectStart;
    public readonly double SelectEnd;
    public readonly bool IsMono;
    public readonly float Pitch;
    public readonly float Rate;
    public readonly float Volume;
    public readonly string? SuggestedFileName;

    /// <summary>
    /// A snapshot is valid only with a non-blank path and a positive-length range; for example,
    /// start 2.0 with end 2.0 gives false, as does any end before start.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(SourceFilePath) && SelectEnd > SelectStart;

    public ExportSelectionSnapshot(
        string sourceFilePath,
        double selectStart,
        double selectEnd,
        bool isMono,
        float pitch,
        float rate,
        float volume,
        string? suggestedFileName)
    {
        SourceFilePath = sourceFilePath;
        SelectStart = selectStart;
        SelectEnd = selectEnd;
        IsMono = isMono;
        Pitch = pitch;
        Rate = rate;
        Volume = volume;
        SuggestedFileName = suggestedFileName;
    }
}
