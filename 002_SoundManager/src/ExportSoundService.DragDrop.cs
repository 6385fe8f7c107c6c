/*
 * Holds the inputs for a drag-out export as init-only properties: source and time range, playback
 * adjustments, naming, and temp location.
 */
namespace SoundManager;

public sealed class ExportDragRequest {
    public nint WindowHandle { get; init; }
    public string SourceFilePath { get; init; }
    public double SelectStartSeconds { get; init; }
    public double SelectEndSeconds { get; init; }
    /// <summary>
    /// Pitch, Rate and Volume default to 1, not 0.
    /// </summary>
    public float Pitch { get; init; } = 1f;
    public float Rate { get; init; } = 1f;
    public float Volume { get; init; } = 1f;
    public bool IsMono { get; init; }
    public string SuggestedFileName { get; init; }
    public string TempDirectory { get; init; }
    public string? PrebuiltFilePath { get; init; }
    public IReadOnlyList<string> SourceFilePaths { get; init; } = Array.Empty<string>();
    public bool IsSourceFileDrag { get; init; }
}
