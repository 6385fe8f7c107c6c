/*
 * Outcome of building a main waveform: Status is Ready, Missing or Failed, and of the three
 * factories only Ready sets Data, so callers check Status before reading Data. Init-only
 * properties leave a result unchanged after it is created.
 */
namespace SoundManager.Systems.SoundSystem.Waveform;

public sealed class MainWaveformBuildResult
{
    public MainWaveformBuildStatus Status { get; init; }

    public WaveformData? Data { get; init; }

    public static MainWaveformBuildResult Ready(WaveformData data)
    {
        return new MainWaveformBuildResult
        {
            Status = MainWaveformBuildStatus.Ready,
            Data = data
        };
    }

    public static MainWaveformBuildResult Missing()
    {
        return new MainWaveformBuildResult
        {
            Status = MainWaveformBuildStatus.Missing
        };
    }

    public static MainWaveformBuildResult Failed()
    {
        return new MainWaveformBuildResult
        {
            Status = MainWaveformBuildStatus.Failed
        };
    }
}
