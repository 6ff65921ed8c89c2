/*
 * Performs an in-place complex FFT on caller-owned real and imaginary arrays of a fixed
 * power-of-two size. The constructor precomputes the twiddle tables and the bit-reversal
 * permutation once. `Transform` reorders the input and then runs the butterfly stages. `Forward`
 * and `Inverse` differ only in the sign of the sine term, and `Inverse` additionally scales by
 * 1/N. Each array must hold at least `size` entries.
 */
using System.Numerics;

namespace Oblezo.Audio;

/// <summary>
/// Iterative radix-2 FFT over separate real/imaginary buffers. `size` must be a power of two.
/// </summary>
internal sealed class Fft
{
    private readonly int _size;
    private readonly float[] _cos;
    private readonly float[] _sin;
    private readonly int[] _reversed;

    public Fft(int size)
    {
        _size = size;
        // The half-size tables hold cos and sin of 2πi/N for the largest stage. Smaller stages
        // stride through them by `step`.
        _cos = new float[size / 2];
        _sin = new float[size / 2];
        for (var i = 0; i < size / 2; i++)
        {
            _cos[i] = MathF.Cos((2f * MathF.PI * i) / size);
            _sin[i] = MathF.Sin((2f * MathF.PI * i) / size);
        }

        // For size 8, bits = 3, so index 1 (001) maps to 4 (100) and index 3 (011) maps to 6
        // (110).
        var bits = BitOperations.Log2((uint)size);
        _reversed = new int[size];
        for (var i = 0; i < size; i++)
        {
            var reversed = 0;
            for (var b = 0; b < bits; b++)
            {
                if ((i & (1 << b)) != 0)
                {
                    reversed |= 1 << (bits - 1 - b);
                }
            }
            _reversed[i] = reversed;
        }
    }

    // Sign convention picks which call also divides by N — Inverse normalizes so forward→inverse round-trips to identity.
    public void Forward(float[] re, float[] im) => Transform(re, im, sign: -1f);

    public void Inverse(float[] re, float[] im)
    {
        Transform(re, im, sign: 1f);
        var scale = 1f / _size;
        for (var i = 0; i < _size; i++)
        {
            re[i] *= scale;
            im[i] *= scale;
        }
    }

    private void Transform(float[] re, float[] im, float sign)
    {
        for (var i = 0; i < _size; i++)
        {
            var j = _reversed[i];
            // Swapping only when j > i exchanges each pair once; swapping in both directions would
            // undo the exchange.
            if (j > i)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        for (var len = 2; len <= _size; len <<= 1)
        {
            var halfLen = len / 2;
            // For example, with size 8 and len 4, step is 2, so k = 0 and k = 1 read table entries
            // 0 and 2, which are angles 0 and π/2.
            var step = _size / len;
            for (var i = 0; i < _size; i += len)
            {
                for (var k = 0; k < halfLen; k++)
                {
                    var cos = _cos[k * step];
                    var sin = sign * _sin[k * step];

                    var evenIndex = i + k;
                    var oddIndex = evenIndex + halfLen;

                    // Multiplies the odd element by cos + i·sin. The sign makes this e^(−iθ) for
                    // `Forward` and e^(+iθ) for `Inverse`.
                    var oddRe = re[oddIndex] * cos - im[oddIndex] * sin;
                    var oddIm = re[oddIndex] * sin + im[oddIndex] * cos;

                    // The odd slot is written from the old even value before the even slot is
                    // updated, so the even value is still intact when the odd result is computed.
                    re[oddIndex] = re[evenIndex] - oddRe;
                    im[oddIndex] = im[evenIndex] - oddIm;
                    re[evenIndex] += oddRe;
                    im[evenIndex] += oddIm;
                }
            }
        }
    }
}
