using Oblezo.Core.Models;

namespace Oblezo.App.ViewModels;

/// <summary>
/// Dibuja la "firma" de un preajuste: la forma de onda procedural que resulta al aplicarle sus
/// parámetros a una señal base de 5 Hz, y la devuelve como geometría WPF congelada (StreamGeometry).
/// </summary>
/// <remarks>
/// Es un helper estático de solo-UI, sin estado.
/// <para>
/// La semilla del ruido se deriva del nombre del preajuste con <see cref="StableHash"/> (el hash de
/// cadenas aleatorizado de .NET cambiaría la firma entre ejecuciones) y el generador se recrea en
/// cada llamada, de modo que cada preajuste produce siempre la misma forma.
/// </para>
/// </remarks>
internal static class VoiceSignature
{
    /// <summary>Puntos de muestreo de la onda.</summary>
    private const int Points = 90;

    /// <summary>Ancho total del trazo en píxeles.</summary>
    public const double Width = 120;

    /// <summary>Alto total del trazo: la onda oscila 16 px a cada lado de la línea central y 1 px de margen.</summary>
    public const double Height = 34;

    /// <summary>
    /// Construye la forma de onda del preajuste como geometría congelada de <see cref="Points"/>
    /// puntos, colocada en el lienzo de <see cref="Width"/> × <see cref="Height"/>.
    /// </summary>
    /// <param name="voice">Preajuste cuya firma se dibuja.</param>
    /// <remarks>
    /// Cada llamada es <b>independiente</b>: abre su propio <c>StreamGeometry</c>, lo puebla y llama a
    /// <c>Freeze()</c>. La semilla del ruido procede del nombre mediante <see cref="StableHash"/>.
    /// </remarks>
    /// <returns>La geometría ya <b>congelada</b>, apta para enlazarse directamente a un <c>Path</c>.
    /// <b>Efecto secundario</b>: ninguno, salvo la creación del objeto.</returns>
    public static System.Windows.Media.Geometry For(Oblezo.Core.Models.VoiceEffect voice)
    {
        // A fixed seed gives the same draw sequence. Draws happen only for Whisper and the Static
        // filter, always in the same sample order, so the noise repeats exactly.
        var random = new System.Random(StableHash(voice.Name));

        var geometry = new System.Windows.Media.StreamGeometry();
        using (var context = geometry.Open())
        {
            for (int k = 0; k < Points; k++)
            {
                // t runs from 0 to 1 inclusive, so the last point lands exactly on Width.
                double t = k / (double)(Points - 1);
                // Clamping keeps y between 1 and 33, inside the 34 px canvas.
                double value = System.Math.Clamp(Sample(voice, t, random), -1, 1);
                var point = new System.Windows.Point(t * Width, 17 - value * 16);
                if (k == 0)
                {
                    context.BeginFigure(point, isFilled: false, isClosed: false);
                }
                else
                {
                    context.LineTo(point, isStroked: true, isSmoothJoin: false);
                }
            }
        }

        // Freezing makes the geometry immutable, so it can be shared and used from any thread.
        geometry.Freeze();
        return geometry;
    }

    private static double Sample(Oblezo.Core.Models.VoiceEffect v, double t, System.Random random)
    {
        // Pitch is clamped to ±100 and maps to a factor of 2^(pitch/60). Pitch 60 doubles the
        // frequency to 10 cycles. Pitch 100 gives about 15.9 cycles across the width.
        double frequency = 5.0 * System.Math.Pow(2, System.Math.Clamp(v.Pitch, -100, 100) / 60.0);
        double phase = 2 * System.Math.PI * frequency * t
                       + (v.Vibrato / 100.0) * 2.2 * System.Math.Sin(2 * System.Math.PI * (v.VibratoHz / 1.5) * t);
        double s = System.Math.Sin(phase);
        if (v.Timbre != 0) s += System.Math.Clamp(v.Timbre, -60, 60) / 120.0 * System.Math.Sin(phase * 3);
        if (v.Sub > 0) s = s * 0.6 + (v.Sub / 100.0) * 0.7 * System.Math.Sin(phase / 2);
        if (v.Robot > 0) { double sq = System.Math.Sign(System.Math.Sin(2 * System.Math.PI * (v.RobotHz / 19.0) * t)); s += (sq - s) * v.Robot / 100.0; }
        if (v.Metal > 0) s += (s * System.Math.Sin(2 * System.Math.PI * (2 + v.MetalHz / 30.0) * t) - s) * v.Metal / 100.0;
        // This consumes one random draw per sample. Reordering it against the Static draw would
        // change the shape.
        if (v.Whisper > 0) s += (random.NextDouble() * 2 - 1 - s) * v.Whisper / 100.0;
        if (v.Wobble > 0) s *= 1 - (v.Wobble / 100.0) * 0.7 * (0.5 + 0.5 * System.Math.Sin(2 * System.Math.PI * 16 * t));
        // Tanh keeps the driven signal inside (-1, 1) however high Drive goes.
        if (v.Drive > 0) s = System.Math.Tanh(s * (1 + v.Drive / 100.0 * 4));

        double pure = s;
        double filterLayer;
        switch (v.Filter)
        {
            case Oblezo.Core.Models.VoiceFilter.Static: filterLayer = (random.NextDouble() - 0.5) * 0.5; break;
            case Oblezo.Core.Models.VoiceFilter.Glitch: filterLayer = -s + 0.55 * System.Math.Sin(phase * 2.6); break;
            case Oblezo.Core.Models.VoiceFilter.Whisper: filterLayer = 0; break;
            case Oblezo.Core.Models.VoiceFilter.Bit: filterLayer = 0.3 * System.Math.Sin(phase * 2); break;
            default: filterLayer = 0; break;
        }
        s = pure + filterLayer;
        if (v.Filter == Oblezo.Core.Models.VoiceFilter.Whisper) s = System.Math.Clamp(s * 2.2, -0.75, 0.75);
        // Radio discards everything computed above and replaces it with a plain sine.
        if (v.Filter == Oblezo.Core.Models.VoiceFilter.Radio) s = 0.7 * System.Math.Sin(phase * 0.45);

        // The envelope is 0.3 at t=0, peaks at 1.0 at t=0.3125, and falls back to 0.3 from t=0.625
        // on.
        double amplitude = 0.3 + 0.7 * System.Math.Sin(System.Math.PI * System.Math.Min(1, t * 1.6));
        if (v.Choir > 0) s = (s + System.Math.Sin(phase * 1.07 + 1) * v.Choir / 100.0 + System.Math.Sin(phase * 0.93 + 2) * v.Choir / 100.0) / (1 + v.Choir / 60.0);
        if (v.Echo > 0)
        {
            // With EchoMs 250, progress reaches 4.8 at t=1. The floor of 4 gives a repeat level of
            // 0.65^4 ≈ 0.18, and the fractional part makes each repeat decay linearly.
            double progress = t * (1000.0 / System.Math.Clamp(v.EchoMs, 100, 800)) * 1.2;
            double repeatFraction = progress - System.Math.Floor(progress);
            double repeatLevel = System.Math.Pow(0.65, System.Math.Floor(progress));
            amplitude = amplitude * (1 - v.Echo / 100.0) + repeatLevel * (1 - repeatFraction) * v.Echo / 100.0;
        }
        if (v.Space > 0) amplitude = amplitude * (1 - v.Space / 100.0 * 0.7) + System.Math.Exp(-t * 2.2) * v.Space / 100.0 * 0.9;
        // Neutral presets skip the envelope and use a flat 0.45 gain.
        if (v.IsNeutral) return s * 0.45;

        return s * amplitude;
    }

    /// <summary>
    /// Hash determinista de 32 bits (polinómico sobre el orden ordinal de caracteres), usado para
    /// sembrar el ruido con una firma estable entre ejecuciones.
    /// </summary>
    /// <remarks>
    /// El <c>GetHashCode</c> estándar de .NET está aleatorizado por proceso, cambiaría la firma entre
    /// ejecuciones y rompería la promesa de "cada preajuste tiene siempre su misma forma".
    /// </remarks>
    private static int StableHash(string text)
    {
        int hash = 17;
        // Overflow wraps silently in the default unchecked context, so long names still give a
        // hash. An empty name returns 17.
        foreach (char c in text) hash = (hash * 31) + c;
        return hash;
    }
}
