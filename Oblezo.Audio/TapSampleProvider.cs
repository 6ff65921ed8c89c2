/*
 * Forwards reads unchanged and, while Target is set, appends a raw byte copy of the same float
 * samples to that buffer, reusing one scratch array.
 */
using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Pass-through stage that copies everything it forwards into a destination buffer.
/// </summary>
public sealed class TapSampleProvider : ISampleProvider
{
    private ISampleProvider _source;
    private byte[] _bytes;

    public TapSampleProvider(ISampleProvider source)
    {
        _source = source;
        _bytes = [];
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public BufferedWaveProvider? Target { get; set; }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var target = Target;
        if (target is not null && read > 0)
        {
            // There are four bytes per float sample, and the scratch array only grows, so it is
            // reallocated only when a read is longer than every earlier one.
            var byteCount = read * sizeof(float);
            if (_bytes.Length < byteCount)
            {
                _bytes = new byte[byteCount];
            }

            Buffer.BlockCopy(buffer, offset * sizeof(float), _bytes, 0, byteCount);
            target.AddSamples(_bytes, 0, byteCount);
        }

        return read;
    }
}
