// Stand-in for the SoundTouch .NET wrapper (not served): SoundTouchProcessor with the members
// SoundManager calls, doing the real work small. Tempo changes the duration and keeps the pitch;
// Pitch changes the pitch and keeps the duration. It time-stretches by overlap-add (Hann windows,
// half-window hop) by Tempo / Pitch, then resamples linearly by Pitch.
namespace SoundTouch;

public enum SettingId
{
    UseAntiAliasFilter,
    AntiAliasFilterLength,
    UseQuickSeek,
}

public sealed class SoundTouchProcessor
{
    private readonly Dictionary<SettingId, int> _settings = new();
    private readonly List<float> _input = new();
    private readonly List<float> _stretched = new();
    private readonly List<float> _output = new();
    private float[] _overlap = Array.Empty<float>();
    private long _inputBase;
    private double _nominalStart;
    private long _previousStart = -1;
    private double _resamplePosition;

    public int SampleRate { get; set; } = 44100;
    public int Channels { get; set; } = 2;
    public double Tempo { get; set; } = 1.0;
    public double Pitch { get; set; } = 1.0;

    private int WindowFrames => Math.Max(64, SampleRate / 25) & ~1;

    public void SetSetting(SettingId id, int value) => _settings[id] = value;

    public void PutSamples(ReadOnlySpan<float> samples, int frames)
    {
        foreach (var sample in samples[..(frames * Channels)])
        {
            _input.Add(sample);
        }
        Process();
    }

    public int ReceiveSamples(Span<float> destination, int maxFrames)
    {
        int frames = Math.Min(maxFrames, _output.Count / Channels);
        int count = frames * Channels;
        for (int i = 0; i < count; i++)
        {
            destination[i] = _output[i];
        }
        _output.RemoveRange(0, count);
        return frames;
    }

    /// <summary>Pushes out what is still held, padding the input with silence.</summary>
    public void Flush()
    {
        _input.AddRange(new float[WindowFrames * Channels]);
        Process();
        _input.Clear();
        _inputBase = 0;
        _nominalStart = 0;
        _previousStart = -1;
    }

    public void Clear()
    {
        _input.Clear();
        _stretched.Clear();
        _output.Clear();
        _overlap = Array.Empty<float>();
        _inputBase = 0;
        _nominalStart = 0;
        _previousStart = -1;
        _resamplePosition = 0;
    }

    private void Process()
    {
        int channels = Channels;
        int window = WindowFrames;
        int hopOut = window / 2;
        int search = SampleRate / 200;
        double hopIn = hopOut * Tempo / Pitch;
        if (_overlap.Length != window * channels)
        {
            _overlap = new float[window * channels];
        }

        // Overlap-add time-stretch (WSOLA): each window of input, taken where it best continues
        // the previous one within a few milliseconds of its nominal place, adds into the overlap
        // buffer, whose first half is then final.
        while (true)
        {
            long nominal = (long)_nominalStart;
            long low = Math.Max(_inputBase, nominal - search);
            long high = nominal + search;
            if (high + window > _inputBase + _input.Count / channels)
            {
                break;
            }
            long start = _previousStart < 0 ? nominal : BestStart(_previousStart + hopOut, low, high, hopOut);
            for (int n = 0; n < window; n++)
            {
                float w = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * n / window));
                int at = (int)(start - _inputBase + n) * channels;
                for (int c = 0; c < channels; c++)
                {
                    _overlap[n * channels + c] += w * _input[at + c];
                }
            }
            _stretched.AddRange(_overlap.AsSpan(0, hopOut * channels));
            Array.Copy(_overlap, hopOut * channels, _overlap, 0, (window - hopOut) * channels);
            Array.Clear(_overlap, (window - hopOut) * channels, hopOut * channels);
            _previousStart = start;
            _nominalStart += hopIn;

            long keep = Math.Min((long)_nominalStart - search, start + hopOut);
            if (keep > _inputBase)
            {
                int drop = (int)Math.Min(keep - _inputBase, _input.Count / channels);
                _input.RemoveRange(0, drop * channels);
                _inputBase += drop;
            }
        }

        // Linear resampling by Pitch.
        int stretchedFrames = _stretched.Count / channels;
        while (_resamplePosition + 1 < stretchedFrames)
        {
            int i = (int)_resamplePosition;
            float t = (float)(_resamplePosition - i);
            for (int c = 0; c < channels; c++)
            {
                _output.Add(_stretched[i * channels + c] * (1 - t) + _stretched[(i + 1) * channels + c] * t);
            }
            _resamplePosition += Pitch;
        }
        int used = Math.Min((int)_resamplePosition, stretchedFrames);
        _stretched.RemoveRange(0, used * channels);
        _resamplePosition -= used;
    }

    /// <summary>The start in [low, high] whose frames best match those at reference.</summary>
    private long BestStart(long reference, long low, long high, int length)
    {
        int channels = Channels;
        long best = low;
        double bestScore = double.MinValue;
        for (long candidate = low; candidate <= high; candidate++)
        {
            double dot = 0, energy = 1e-9;
            for (int n = 0; n < length; n += 4)
            {
                int a = (int)(reference - _inputBase + n) * channels, b = (int)(candidate - _inputBase + n) * channels;
                for (int c = 0; c < channels; c++)
                {
                    dot += _input[a + c] * _input[b + c];
                    energy += _input[b + c] * _input[b + c];
                }
            }
            double score = dot / Math.Sqrt(energy);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        return best;
    }
}
