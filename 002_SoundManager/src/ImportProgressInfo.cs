/*
 * Progress report for an import: percent done, the current file and stage, whether to show
 * progress, and an optional signal for when the update is drawn.
 */
namespace SoundManager;


/// <summary>导入进度回调参数。</summary>
public sealed class ImportProgressInfo
{
    public int Percent { get; init; }
    public string CurrentFilePath { get; init; } = string.Empty;
    public string StageText { get; init; } = string.Empty;
    public bool ShowProgress { get; init; } = true;

    /// <summary>
    /// 可选的渲染完成等待信号。
    /// </summary>
    public TaskCompletionSource? RenderedCompletion { get; init; }
}
