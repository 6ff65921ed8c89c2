/*
 * Provides two reverb building blocks, a damped feedback comb filter and an all-pass filter. Each
 * keeps a circular delay buffer and takes one sample per `Process` call, returning the value
 * delayed by the buffer length.
 */
namespace Oblezo.Audio;

internal sealed class CombFilter
{
    private readonly float[] _buffer;
    private readonly float _feedback;
    private readonly float _damp1;
    private readonly float _damp2;
    private float _filterStore;
    private int _index;

    public CombFilter(int delaySamples, float feedback, float damp)
    {
        _feedback = feedback;
        // `Math.Max(1, …)` keeps a zero or negative delay from creating an empty buffer, which
        // would break the modulo step.
        _buffer = new float[Math.Max(1, delaySamples)];
        _damp1 = damp;
        _damp2 = 1f - damp;
    }

    public float Process(float input)
    {
        var output = _buffer[_index];
        // One-pole lowpass in the feedback path — each echo trip gets darker, like a real room.
        _filterStore = (output * _damp2) + (_filterStore * _damp1);
        _buffer[_index] = input + (_filterStore * _feedback);
        _index = (_index + 1) % _buffer.Length;
        return output;
    }
}

internal sealed class AllPassFilter
{
    private readonly float[] _buffer;
    private readonly float _feedback;
    private int _index;

    public AllPassFilter(int delaySamples, float feedback)
    {
        _feedback = feedback;
        _buffer = new float[Math.Max(1, delaySamples)];
    }

    public float Process(float input)
    {
        var buffered = _buffer[_index];
        // The output is the delayed value minus the input, and the input plus scaled feedback is
        // stored for the next pass.
        var output = -input + buffered;
        _buffer[_index] = input + (buffered * _feedback);
        _index = (_index + 1) % _buffer.Length;
        return output;
    }
}
