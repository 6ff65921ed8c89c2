using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Lowers the sounds to DuckedGain while the voice speaks and brings them back once it stops.
/// The gain moves in a short linear ramp, never in a jump, so the change does not click.
/// </summary>
public sealed class DuckingSampleProvider : ISampleProvider
{
    /// <summary>Voice level (peak, 0-1) above which the user counts as talking.</summary>
    private const float TalkThreshold = 0.05f;

    /// <summary>Time for the gain to fall all the way from 1 to 0.</summary>
    private const float AttackSeconds = 0.08f;

    /// <summary>Time for the gain to rise all the way from 0 to 1.</summary>
    private const float ReleaseSeconds = 0.4f;

    /// <summary>How long the sounds stay down after the voice falls silent, so pauses between
    /// words don't make them pump.</summary>
    private const float HoldSeconds = 0.3f;

    private readonly ISampleProvider _source;
    private float _gain = 1f;
    private int _holdFramesLeft;

    public DuckingSampleProvider(ISampleProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool Enabled { get; set; }

    /// <summary>Gain applied to the sounds while the voice speaks, 0-1.</summary>
    public float DuckedGain { get; set; } = 0.5f;

    /// <summary>Reads the voice's current level; null means no voice.</summary>
    public Func<float>? TalkLevel { get; set; }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var channels = WaveFormat.Channels;
        var rate = WaveFormat.SampleRate;
        var frames = read / channels;

        // The level is read once per block and holds for all of it; the hold counts down in
        // frames once a block finds the voice silent.
        var talking = Enabled && (TalkLevel?.Invoke() ?? 0f) > TalkThreshold;
        var hold = (int)(HoldSeconds * rate);

        var fall = 1f / (AttackSeconds * rate);
        var rise = 1f / (ReleaseSeconds * rate);
        var ducked = Math.Clamp(DuckedGain, 0f, 1f);
        for (var f = 0; f < frames; f++)
        {
            _holdFramesLeft = talking ? hold : Math.Max(0, _holdFramesLeft - 1);
            var down = Enabled && _holdFramesLeft > 0;

            var target = down ? ducked : 1f;
            _gain = _gain > target ? Math.Max(target, _gain - fall) : Math.Min(target, _gain + rise);
            if (_gain == 1f)
            {
                continue;
            }

            var start = offset + (f * channels);
            for (var c = 0; c < channels; c++)
            {
                buffer[start + c] *= _gain;
            }
        }

        return read;
    }
}
